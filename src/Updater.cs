/*
 * Checks a remote version manifest, downloads the installer and hands over to it. CheckAsync reads
 * version.json under Base, requires version and url, and resolves a relative url against Base. It
 * returns an UpdateInfo only when Compare finds the manifest newer than the running assembly.
 * DownloadAsync streams that URL into the temp folder with progress, and LaunchAndExit then starts
 * it silently and ends the application. All requests share one HttpClient with a 20-second
 * timeout.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZipClean;

/// <summary>自动更新 · 从更新站拉版本清单 (version.json)。</summary>
public sealed class UpdateInfo
{
    public string Version = "";
    public string Url = "";   // 指向公开安装包 (绝对 URL 或以 / 开头的相对路径)
    public string Notes = "";
}

public static class Updater
{
    /// <summary>
    /// The environment variable wins only when it is set and non-empty.
    /// </summary>
    public static readonly string Base = Environment.GetEnvironmentVariable("ZC_UPDATE_BASE") is { Length: > 0 } b ? b : "https://updates.example/dl";  // 更新站, ZC_UPDATE_BASE 可改
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>当前运行版本 (取程序集版本)。</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>拉 version.json; 有新版返回 UpdateInfo, 已是最新返回 null;
    /// 连不上或清单读不懂就抛异常 (由调用方决定要不要提示)。
    /// 清单里 url 缺 host (以 / 开头) 时按当前 Base 补全。</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var url = $"{Base}/version.json?t={DateTime.Now.Ticks}"; // 带时间戳参数绕过 CDN 缓存
        var json = await Http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // Missing or null fields become empty strings; a non-string value makes GetString throw.
        var ver = r.TryGetProperty("version", out var a) ? (a.GetString() ?? "") : "";
        var u = r.TryGetProperty("url", out var b) ? (b.GetString() ?? "") : "";
        var notes = r.TryGetProperty("notes", out var c) ? (c.GetString() ?? "") : "";
        if (ver.Length == 0 || u.Length == 0) throw new FormatException("版本清单缺少 version 或 url");
        // Example: Base ".../dl/" and url "/a.exe" give ".../dl/a.exe", because the trailing slash
        // is trimmed first.
        if (u.StartsWith("/")) u = Base.TrimEnd('/') + u; // 相对路径补 host (跟随 Base)
        return Compare(ver, CurrentVersion) > 0 ? new UpdateInfo { Version = ver, Url = u, Notes = notes } : null;
    }

    /// <summary>语义化版本比较: a>b 返回正数, a&lt;b 返回负数。1.37.4 vs 1.37.3 → 1。</summary>
    public static int Compare(string a, string b)
    {
        var pa = a.Split('.'); var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing or non-numeric segments count as 0, so "1.2" equals "1.2.0". Comparison is
            // numeric: "1.10" beats "1.9".
            int x = i < pa.Length && int.TryParse(pa[i], out var xa) ? xa : 0;
            int y = i < pb.Length && int.TryParse(pb[i], out var yb) ? yb : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>流式下载到临时目录, 进度回调 0-100; isCancelled 返 true 时中止。</summary>
    public static async Task<string> DownloadAsync(string url, IProgress<(int pct, long read)>? prog = null, Func<bool>? isCancelled = null)
    {
        // The file name comes from the URL path only, so any query string is ignored.
        var name = Path.GetFileName(new Uri(url).AbsolutePath);
        if (name.Length == 0) name = "selneRo-setup.exe";
        var dest = Path.Combine(Path.GetTempPath(), "七亿压缩更新_" + name);
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // With no Content-Length the total is −1 and no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        using var s = await resp.Content.ReadAsStreamAsync();
        using var f = File.Create(dest);
        var buf = new byte[65536]; long read = 0; int n;
        while ((n = await s.ReadAsync(buf)) > 0)
        {
            // Cancellation is checked after each read; the partly written file stays in the temp
            // folder.
            if (isCancelled?.Invoke() == true) throw new OperationCanceledException();
            await f.WriteAsync(buf.AsMemory(0, n));
            read += n;
            // Example: 250,000 of 1,000,000 bytes reports 25.
            if (total > 0) prog?.Report(((int)(read * 100 / total), read));
        }
        return dest;
    }

    /// <summary>静默安装 (/S) 并退出本进程, 让安装器覆盖程序文件。安装器起不来就告诉用户, 不退出。</summary>
    public static void LaunchAndExit(string setupPath)
    {
        // UseShellExecute launches the installer through the shell rather than as a direct child
        // process.
        try { Process.Start(new ProcessStartInfo(setupPath, "/S") { UseShellExecute = true }); }
        catch (Exception ex)
        {
            MessageBox.Show("启动安装程序失败: " + ex.Message, "七亿压缩", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Application.Exit(); // 退出, 避免文件锁妨碍安装器覆盖
    }
}
