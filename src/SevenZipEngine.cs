/*
 * Runs the 7-Zip command-line program as a child process for listing, compressing, extracting and
 * testing archives. Every operation builds an argument list and goes through RunAsync, which
 * starts the program, pulls percent values out of its output for the progress callback and returns
 * the exit code with the remaining output as an EngineResult. ListAsync turns the technical
 * listing into ArchiveEntry objects, and CompressAsync maps CompressOptions to switches through
 * AddArgs. The gzip, bzip2 and xz tar formats are made in two runs: a plain tar in a temporary
 * folder, then that tar compressed into the output.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace ZipClean;

public sealed class ArchiveEntry
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long Packed { get; set; }
    public bool IsDir { get; set; }
    public bool Encrypted { get; set; }
    public string Modified { get; set; } = "";
    public string Method { get; set; } = "";
}

public sealed class CompressOptions
{
    public ArchiveFormat Format;
    public CompressLevel Level = CompressLevel.Normal;
    public string? Password;
    public bool EncryptNames = true;
    public bool Solid = true;
    public string? VolumeSize;
}

public sealed class EngineResult
{
    public int ExitCode;
    public string StdOut = "";
    public string StdErr = "";
    public bool Ok => ExitCode == 0;
    /// <summary>
    /// Both streams are joined with a newline and trimmed, so an empty stdout or stderr leaves no
    /// stray blank line.
    /// </summary>
    public string Combined => (StdOut + "\n" + StdErr).Trim();
}

public enum ArchiveFormat { Zip, SevenZip, Tar, TarGz, TarBz2, TarXz, Gz, Bz2, Xz }

public enum CompressLevel { Store, Fastest, Fast, Normal, Better, Ultra }

/// <summary>7-Zip 命令行引擎: 以子进程方式调用 7z.exe / 7zz, 解析进度与输出。</summary>
public static class SevenZipEngine
{
    /// <summary>程序目录下自带的 7z.exe, 否则 PATH 上的 7zz。</summary>
    public static string EnginePath
    {
        get
        {
            // A bundled 7z.exe next to the program wins; otherwise the bare name 7zz is started
            // and resolved by the system's executable search path.
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe");
            return File.Exists(beside) ? beside : "7zz";
        }
    }

    public static string PrettySize(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double b = bytes;
        int i = 0;
        while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
        return i == 0 ? $"{b:0} {u[i]}" : $"{b:0.##} {u[i]}";
    }

    /// <summary>技术列表 (l -slt) → 条目; 失败抛 OperationFailed (引擎原话, 含 password 时调用方会要密码)。</summary>
    public static async Task<List<ArchiveEntry>> ListAsync(string archive, string? password)
    {
        // -slt prints each entry as Key = Value lines, with blank lines between entries, which the
        // loop below collects block by block.
        var res = await RunAsync(new List<string> { "l", "-slt", "-ba", "-p" + (password ?? ""), "--", archive }, null, default, null).ConfigureAwait(false);
        if (!res.Ok) throw new OperationFailed(Ops.Trim(res.Combined));
        var list = new List<ArchiveEntry>();
        var block = new Dictionary<string, string>();
        void Flush()
        {
            // bz2 / xz 不存文件名: 条目名取压缩包名去掉扩展名 (a.tar.xz → a.tar)
            if (block.Count > 0)
            {
                // Each blank line or the end of output flushes one block; a block without a Path
                // key is named after the archive without its last extension.
                string path = block.TryGetValue("Path", out var p0) ? p0 : Path.GetFileNameWithoutExtension(archive);
                string V(string k) => block.TryGetValue(k, out var v) ? v : "";
                string modified = V("Modified");
                list.Add(new ArchiveEntry
                {
                    Path = path,
                    Size = long.TryParse(V("Size"), out var s) ? s : 0,
                    Packed = long.TryParse(V("Packed Size"), out var pk) ? pk : 0,
                    IsDir = V("Folder") == "+" || V("Attributes").StartsWith("D"),
                    Encrypted = V("Encrypted") == "+",
                    Modified = modified.Length > 16 ? modified[..16] : modified,
                    Method = V("Method"),
                });
            }
            block.Clear();
        }
        foreach (var line in res.StdOut.Replace("\r", "").Split('\n'))
        {
            if (line.Trim().Length == 0) { Flush(); continue; }
            int eq = line.IndexOf(" = ", StringComparison.Ordinal);
            // Only the first " = " splits key from value, so values containing " = " stay whole; a
            // line ending in " =" stores an empty value.
            if (eq > 0) block[line[..eq]] = line[(eq + 3)..];
            else if (line.EndsWith(" =")) block[line[..^2]] = "";
        }
        Flush();
        return list;
    }

    /// <summary>压缩; tar.gz / tar.bz2 / tar.xz 先打 tar 再压一遍。输出已存在时先删 (调用方已按重名设置决定覆盖)。</summary>
    public static async Task<EngineResult> CompressAsync(List<string> inputs, string outArchive, CompressOptions options,
        Action<int>? progress = null, CancellationToken ct = default, JobController? controller = null)
    {
        var full = inputs.Select(Path.GetFullPath).ToList();
        outArchive = Path.GetFullPath(outArchive);
        // The a command adds to an existing archive, so the old file is removed first to get a
        // fresh one.
        try { if (File.Exists(outArchive)) File.Delete(outArchive); } catch { }

        string? outer = options.Format switch
        {
            ArchiveFormat.TarGz => "gzip", ArchiveFormat.TarBz2 => "bzip2", ArchiveFormat.TarXz => "xz", _ => null,
        };
        // Single-step formats are compressed directly; any unmapped format falls back to zip.
        if (outer == null)
        {
            string type = options.Format switch
            {
                ArchiveFormat.SevenZip => "7z", ArchiveFormat.Tar => "tar", ArchiveFormat.Gz => "gzip",
                ArchiveFormat.Bz2 => "bzip2", ArchiveFormat.Xz => "xz", _ => "zip",
            };
            return await RunAsync(AddArgs(type, outArchive, full, options, true), progress, ct, controller).ConfigureAwait(false);
        }

        // 第一步: tar 包放临时目录, 名字取输出名去掉最后一个扩展名 (a.tar.gz → a.tar)
        string tmpDir = Path.Combine(Path.GetTempPath(), "7eZip", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmpDir);
        // Example: output a.tar.gz gives a temporary a.tar; output a.tgz gives a, so .tar is
        // appended to make a.tar.
        string tar = Path.Combine(tmpDir, Path.GetFileNameWithoutExtension(outArchive));
        if (!tar.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) tar += ".tar";
        try
        {
            // The tar step reports 0 to 50 and the compression step 50 to 100, so 40% of step two
            // shows as 70%.
            var step1 = await RunAsync(AddArgs("tar", tar, full, options, false), progress == null ? null : p => progress(p / 2), ct, controller).ConfigureAwait(false);
            // A failed or cancelled tar step returns its own result and skips the outer
            // compression; the finally block still deletes the temporary folder.
            if (!step1.Ok || controller?.CancelRequested == true) return step1;
            return await RunAsync(AddArgs(outer, outArchive, new List<string> { tar }, options, true),
                progress == null ? null : p => progress(50 + p / 2), ct, controller).ConfigureAwait(false);
        }
        finally { try { Directory.Delete(tmpDir, true); } catch { } }
    }

    static List<string> AddArgs(string type, string outArchive, List<string> inputs, CompressOptions o, bool final)
    {
        // Store maps to 0, Fastest 1, Fast 3, Better 7, Ultra 9; Normal and anything else fall
        // through to 5.
        int mx = o.Level switch
        {
            CompressLevel.Store => 0, CompressLevel.Fastest => 1, CompressLevel.Fast => 3,
            CompressLevel.Better => 7, CompressLevel.Ultra => 9, _ => 5,
        };
        var a = new List<string> { "a", "-t" + type, "-mx=" + mx, "-y" };
        // Password and volume switches go only on the final run, so the intermediate tar is
        // written without them; header encryption is added only for the 7z type.
        if (final && !string.IsNullOrEmpty(o.Password))
        {
            a.Add("-p" + o.Password);
            if (type == "7z" && o.EncryptNames) a.Add("-mhe=on");
        }
        if (type == "7z") a.Add(o.Solid ? "-ms=on" : "-ms=off");
        if (final && !string.IsNullOrWhiteSpace(o.VolumeSize)) a.Add("-v" + o.VolumeSize!.Trim());
        // -- ends switch parsing, so an output or input path beginning with a dash is taken as a
        // name.
        a.Add("--");
        a.Add(outArchive);
        a.AddRange(inputs);
        return a;
    }

    /// <summary>解压到 outDir; overwriteSwitch 为 -aoa / -aos / -aou; entries 非空时只取这些条目。</summary>
    public static Task<EngineResult> ExtractAsync(string archive, string outDir, string? password, Action<int>? progress,
        CancellationToken ct, JobController? controller, string overwriteSwitch, IEnumerable<string>? entries = null)
    {
        var a = new List<string> { "x", "-o" + outDir, "-y", overwriteSwitch, "-p" + (password ?? "") };
        // With an entry list, -spd makes the names match literally instead of as wildcards, and
        // the names follow the archive path.
        if (entries != null) a.Add("-spd");
        a.Add("--");
        a.Add(archive);
        if (entries != null) a.AddRange(entries);
        return RunAsync(a, progress, ct, controller);
    }

    public static Task<EngineResult> TestAsync(string archive, string? password, Action<int>? progress)
        => RunAsync(new List<string> { "t", "-p" + (password ?? ""), "--", archive }, progress, default, null);

    /// <summary>
    /// 跑一次引擎。输出按 UTF-8 读; 进度 (退格分隔的 "NN%") 从标准输出摘出来,
    /// 经调用方的同步上下文回调; 取消时结束进程。标准输入立即关闭, 引擎不会停在问密码上。
    /// 内部不回到调用方上下文 (ConfigureAwait(false)), 所以 UI 线程上 GetResult() 同步等也不会死锁。
    /// </summary>
    static async Task<EngineResult> RunAsync(List<string> args, Action<int>? progress, CancellationToken ct, JobController? controller)
    {
        // The caller's context is captured before Task.Run, so progress is posted back to it, such
        // as the UI thread, and runs inline when there is none.
        var ctx = SynchronizationContext.Current;
        int last = -1;
        void Report(int p)
        {
            // Repeated values are dropped, so 7-Zip printing 45% several times produces one
            // callback.
            if (progress == null || p == last) return;
            last = p;
            if (ctx != null) ctx.Post(_ => progress(p), null); else progress(p);
        }

        var psi = new ProcessStartInfo(EnginePath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // -scc: 控制台输出用 UTF-8; -bsp1: 进度写到标准输出
        foreach (var s in new[] { args[0], "-sccUTF-8", "-bsp1", "-bso1", "-bse2" }) psi.ArgumentList.Add(s);
        foreach (var s in args.Skip(1)) psi.ArgumentList.Add(s);

        return await Task.Run(() =>
        {
            using var proc = Process.Start(psi) ?? throw new OperationFailed("无法启动压缩引擎: " + EnginePath);
            // The controller gets the live process, and a cancelled token kills the whole process
            // tree.
            if (controller != null) controller.Process = proc;
            try { proc.StandardInput.Close(); } catch { }
            using var reg = ct.Register(() => { try { proc.Kill(true); } catch { } });
            // Stderr is read in the background while stdout is read here, so a full stderr pipe
            // cannot stall the child while the loop waits on stdout.
            var errTask = proc.StandardError.ReadToEndAsync();

            var outText = new StringBuilder();
            var seg = new StringBuilder();
            var buf = new char[4096];
            int n;
            while ((n = proc.StandardOutput.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    char c = buf[i];
                    // Text is gathered until a backspace, carriage return or newline; each such
                    // character ends one segment.
                    if (c != '\b' && c != '\r' && c != '\n') { seg.Append(c); continue; }
                    // A segment that starts with optional spaces then one to three digits and % is
                    // progress, so "  45%" reports 45.
                    var m = Regex.Match(seg.ToString(), @"^\s*(\d{1,3})%");
                    if (m.Success) Report(int.Parse(m.Groups[1].Value));
                    // 进度行 (以退格收尾) 不进输出, 真正的行才留下
                    else if (c == '\n') outText.Append(seg).Append('\n');
                    // Segments ended by backspace or carriage return that are not progress are
                    // discarded, only newline-ended lines reach StdOut.
                    seg.Clear();
                }
            }
            // Text after the last terminator is kept even without a closing newline.
            outText.Append(seg);
            proc.WaitForExit();
            // By now the process has exited, so the background stderr read has finished or
            // finishes without further waiting on the child.
            return new EngineResult { ExitCode = proc.ExitCode, StdOut = outText.ToString(), StdErr = errTask.Result };
        }).ConfigureAwait(false);
    }
}
