/*
 * Runs archive compression and extraction through SevenZipEngine in one of two ways. When Session
 * is not interactive, the engine call blocks directly and any exception becomes false. Otherwise a
 * ProgressForm's Shown handler awaits the engine and stores the outcome in captured locals, and
 * the caller reads them once ShowDialogNonModal returns. Extraction first turns the overwrite
 * setting into a 7-Zip switch or a "cancel" sentinel, counting collisions and asking
 * OverwriteDialog when needed. It then loops with PasswordPrompt while the engine output mentions
 * a password. Trim and IsErrorLine cut the engine output down to the lines worth showing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZipClean;

/// <summary>通用操作(单文件/多文件都走这里): 带进度窗的压缩/解压。</summary>
public static class Ops
{
    /// <summary>压缩多个输入到 outArchive; 成功返回 true。</summary>
    public static bool RunCompress(IWin32Window owner, List<string> inputs, string outArchive, CompressOptions opt, string title)
    {
        // Unattended runs have no progress window and no cancelling. They also skip the error box
        // and the delete-source step below.
        if (!Session.Interactive)
        {
            try { return SevenZipEngine.CompressAsync(inputs, outArchive, opt).GetAwaiter().GetResult().Ok; }
            catch { return false; }
        }
        var pf = new ProgressForm(title);
        // The input size is summed once, before starting, and passed to the progress window.
        long totalIn = TotalBytes(inputs);
        pf.SetTotalInput(totalIn);
        var ctl = new JobController(); pf.Controller = ctl;
        bool ok = false, cancelled = false; string msg = "";
        // Polls the growing archive's size every 300 ms. A WinForms timer ticks on the UI thread,
        // so the progress form is updated there. A missing or locked output file is simply skipped
        // that tick.
        var outTimer = new System.Windows.Forms.Timer { Interval = 300 };
        outTimer.Tick += (_, _) =>
        {
            try { if (File.Exists(outArchive)) pf.SetOutputBytes(new FileInfo(outArchive).Length); } catch { }
        };
        // The work starts only once the window is shown. The outcome goes into ok, cancelled and
        // msg, which the code after ShowDialogNonModal reads.
        pf.Shown += async (_, _) =>
        {
            outTimer.Start();
            try
            {
                var res = await SevenZipEngine.CompressAsync(inputs, outArchive, opt, p => pf.SetProgress(p), default, ctl);
                // Cancellation is checked before res.Ok, so a stopped job reports "已取消" rather
                // than the engine's failure text.
                if (ctl.CancelRequested) { cancelled = true; msg = "已取消"; }
                else if (!res.Ok)        { msg = Trim(res.Combined); }
                else                     { ok = true; msg = "压缩完成: " + Path.GetFileName(outArchive); }
            }
            catch (Exception ex) { msg = ex.Message; }
            finally { outTimer.Stop(); }
            pf.Finish(msg, ok, true);
        };
        pf.ShowDialogNonModal(owner);
        // 取消: 删半成品
        if (cancelled)
        {
            // A cancelled job leaves a partial archive, so it is deleted. If deletion fails, the
            // method still returns false.
            try { if (File.Exists(outArchive)) File.Delete(outArchive); } catch { }
            return false;
        }
        if (!ok) MessageBox.Show(owner, msg, "压缩失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else if (AppConfig.DeleteSourceAfterCompress)
        {
            string fullOut = Path.GetFullPath(outArchive);
            foreach (var src in inputs)
            {
                try
                {
                    // Example: for output C:\A\b.zip and source C:\A, "C:\A\" is a prefix of the
                    // output path, so C:\A is kept. For source C:\AB, "C:\AB\" is not a prefix, so
                    // it is deleted. Adding the separator stops sibling names from matching.
                    string fullSrc = Path.GetFullPath(src);
                    // 压缩包就在这个源文件夹里 → 不删
                    if (fullOut.StartsWith(fullSrc + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    // Folders are deleted recursively. Each source's failure is swallowed on its
                    // own, so the remaining sources are still processed.
                    if (Directory.Exists(src)) Directory.Delete(src, true);
                    else if (File.Exists(src)) File.Delete(src);
                }
                catch { }
            }
        }
        return ok;
    }

    /// <summary>带进度解压到 outDir; 密码错误时可重输重试。</summary>
    public static bool RunExtract(IWin32Window owner, string archive, string outDir, string? password, string title)
    {
        // This runs before the interactive check because ResolveOverwrite handles the unattended
        // case itself, falling back to "-aoa" when mode 0 would have asked.
        var ao = ResolveOverwrite(owner, archive, outDir, password);
        if (ao == "cancel") return false;
        if (!Session.Interactive)
        {
            // Unattended extraction gets no password retry and does not open the folder.
            try { return SevenZipEngine.ExtractAsync(archive, outDir, password, null, default, null, ao).GetAwaiter().GetResult().Ok; }
            catch { return false; }
        }
        // Each pass builds a fresh progress window and controller. Only password carries over from
        // one pass to the next.
        for (;;) // 密码错误/未输入时可重输重试
        {
            var pf = new ProgressForm(title);
            var ctl = new JobController(); pf.Controller = ctl;
            bool ok = false, cancelled = false, needPwd = false; string msg = "";
            pf.Shown += async (_, _) =>
            {
                try
                {
                    var res = await SevenZipEngine.ExtractAsync(archive, outDir, password, p => pf.SetProgress(p), default, ctl, ao);
                    if (ctl.CancelRequested) { cancelled = true; msg = "已取消"; }
                    else if (!res.Ok)
                    {
                        msg = Trim(res.Combined);
                        // Output that looks password-related replaces the trimmed message and sets
                        // needPwd, which leads to a prompt instead of an error box.
                        if (LooksLikePassword(res.Combined)) { needPwd = true; msg = "需要密码"; }
                    }
                    else
                    {
                        ok = true;
                        msg = "解压完成";
                    }
                }
                catch (Exception ex) { msg = ex.Message; }
                pf.Finish(msg, ok, true);
            };
            pf.ShowDialogNonModal(owner);
            // The output folder is opened only after a successful extraction, and only if the
            // setting allows it.
            if (ok) { if (AppConfig.OpenFolderAfterExtract) OpenInExplorer(outDir); return true; }
            if (cancelled) return false;
            if (!needPwd) { MessageBox.Show(owner, msg, "解压失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
            // 密码错了 → 重输
            string? np = PasswordPrompt.Show(owner, "需要密码",
                "「" + Path.GetFileName(archive) + "」已加密, 请输入密码:");
            // A cancelled prompt returns null and an empty entry returns "", and both end the loop
            // with false and no error box.
            if (string.IsNullOrEmpty(np)) return false;
            password = np;
        }
    }

    // 7-Zip 的 "Wrong password" / Data errors on encrypted entry / encrypted header
    static bool LooksLikePassword(string s) =>
        s.Contains("Wrong password", StringComparison.OrdinalIgnoreCase) ||
        s.Contains("password", StringComparison.OrdinalIgnoreCase) ||
        s.Contains("encrypted", StringComparison.OrdinalIgnoreCase);

    /// <summary>按 设置 → 常规 → 重名 执行: 返回要写到磁盘的路径(可能是改名后的新路径);
    /// null = 取消或跳过。</summary>
    public static string? ResolveArchiveConflict(IWin32Window? owner, string outArchive)
    {
        // The method returns immediately when no file of that name exists. Otherwise it follows
        // the configured mode: 1 overwrites, 2 skips with null, and 3 renames.
        if (!File.Exists(outArchive)) return outArchive;         // 没有同名文件 → 直接压, 不打扰
        int mode = AppConfig.OverwriteMode;                      // 选项 → 常规 → 同名
        if (mode == 1) return outArchive;                        // 直接压缩: 压过原压缩包
        if (mode == 2) return null;                              // 跳过
        if (mode == 3) return AutoRenameArchive(outArchive);     // 全部重命名
        // Mode 0 and any value outside 1–3 reach this point. Unattended runs overwrite;
        // interactive runs ask with Yes, No or Cancel.
        if (!Session.Interactive) return outArchive;     // 无人值守 → 不弹窗死等, 直接压
        var r = MessageBox.Show(owner,
            "输出文件「" + Path.GetFileName(outArchive) + "」已存在。\n\n[是] 覆盖    [否] 保存为新名称    [取消] 停止",
            "遇到同名文件 - 七亿压缩",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (r == DialogResult.Cancel) return null;
        if (r == DialogResult.No) return AutoRenameArchive(outArchive);
        return outArchive;                                       // Yes → 直接压: 压过原压缩包
    }

    static string AutoRenameArchive(string path)
    {
        string dir = Path.GetDirectoryName(path) ?? ".";
        string baseName = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Example: if "out.zip" and "out (2).zip" exist, this returns "out (3).zip". Only the last
        // extension is split off, so "a.tar.gz" becomes "a.tar (2).gz".
        int i = 2;
        for (;;)
        {
            string cand = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(cand)) return cand;
            i++;
        }
    }

    /// <summary>选项 → 解压 → 重名: 0=用时询问 1=覆盖 2=跳过 3=相当于 -aou</summary>
    static string ResolveOverwrite(IWin32Window? owner, string archive, string outDir, string? password)
    {
        // These are 7-Zip overwrite switches: 2 gives -aos (skip existing) and 3 gives -aou
        // (rename the extracted file). Mode 1 and any unknown value give -aoa (overwrite all).
        // Only mode 0 goes on to count collisions and ask.
        switch (AppConfig.OverwriteMode)
        {
            case 2: return "-aos";
            case 3: return "-aou";
            case 0: break;
            default: return "-aoa";
        }
        // Unattended mode 0 overwrites without asking.
        if (!Session.Interactive) return "-aoa";
        int collisions;
        // Listing needs the password for encrypted headers. If listing throws, the method falls
        // back to overwriting instead of asking.
        try { collisions = CountCollisions(SevenZipEngine.ListAsync(archive, password).GetAwaiter().GetResult(), outDir); }
        catch { return "-aoa"; }
        if (collisions <= 0) return "-aoa";
        var mode = OverwriteDialog.Ask(owner, collisions);
        // RunExtract checks for "cancel" and stops before any extraction.
        if (mode == null) return "cancel";
        return mode.Value switch
        {
            2 => "-aos",
            3 => "-aou",
            _ => "-aoa",
        };
    }

    static int CountCollisions(IReadOnlyList<ArchiveEntry> entries, string outDir)
    {
        int n = 0;
        foreach (var e in entries)
        {
            if (e.IsDir) continue;
            // Entry paths are converted to backslashes and leading separators are dropped so
            // Path.Combine does not treat them as rooted. Example: "/docs/a.txt" becomes
            // outDir\docs\a.txt. Folders and empty names are not counted, and a path that throws
            // is ignored.
            var rel = e.Path.Replace('/', '\\').TrimStart('\\');
            if (rel.Length == 0) continue;
            try { if (File.Exists(Path.Combine(outDir, rel))) n++; } catch { }
        }
        return n;
    }

    /// <summary>"搞一下": 条目全在同一个顶层文件夹里 → 原地解压(不新建目录); 否则新建文件夹 = 压缩包名。</summary>
    public static string SmartExtractDir(string archive, IReadOnlyList<ArchiveEntry> entries)
    {
        string parent = Path.GetDirectoryName(archive) ?? Environment.CurrentDirectory;
        string? top = null; bool single = true;
        foreach (var e in entries)
        {
            // Example: entries "proj", "proj/a.txt" and "proj/src/b.cs" all share the top folder
            // "proj", so they are extracted next to the archive. "proj" itself has no slash and is
            // a folder, so it is skipped. Adding a root file "a.txt" sets single to false, which
            // gives parent\<archive name>. An empty listing leaves top as null, which also creates
            // a new folder. Top folders are compared case-insensitively.
            var p = e.Path.Replace('\\', '/').Trim('/');
            if (p.Length == 0) continue;
            int i = p.IndexOf('/');
            if (i < 0) { if (e.IsDir) continue; single = false; break; }
            var seg = p[..i];
            if (top == null) top = seg;
            else if (!string.Equals(top, seg, StringComparison.OrdinalIgnoreCase)) { single = false; break; }
        }
        if (single && top != null) return parent;
        string baseName = Path.GetFileNameWithoutExtension(archive);
        return Path.Combine(parent, baseName);
    }

    /// <summary>阻塞: 先枚举决定目标目录(原地 or 新建) 再解压。</summary>
    public static bool RunSmartExtract(IWin32Window owner, string archive, string title)
    {
        string dest;
        try
        {
            // The listing runs without a password. If it throws, extraction goes into a new folder
            // named after the archive. RunExtract then starts with a null password, so the retry
            // loop can ask for one.
            var entries = SevenZipEngine.ListAsync(archive, null).GetAwaiter().GetResult();
            dest = SmartExtractDir(archive, entries);
        }
        catch { dest = Path.Combine(Path.GetDirectoryName(archive) ?? ".", Path.GetFileNameWithoutExtension(archive)); }
        return RunExtract(owner, archive, dest, null, title);
    }

    /// <summary>
    /// The path is quoted so that spaces survive the explorer command line. A launch failure is
    /// ignored.
    /// </summary>
    public static void OpenInExplorer(string dir) { try { Process.Start(new ProcessStartInfo("explorer.exe", '"' + dir + '"') { UseShellExecute = true }); } catch { } }

    /// <summary>所有输入的物理大小之和。</summary>
    public static long TotalBytes(IEnumerable<string> paths)
    {
        // Paths that do not exist add nothing. An unreadable file or folder is skipped, and the
        // rest are still counted.
        long total = 0;
        foreach (var p in paths)
        {
            try
            {
                if (File.Exists(p)) total += new FileInfo(p).Length;
                else if (Directory.Exists(p))
                    foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                    { try { total += new FileInfo(f).Length; } catch { } }
            }
            catch { }
        }
        return total;
    }

    // 让进度窗只看到关键的几行
    public static string Trim(string s)
    {
        // Keeps non-blank lines with trailing whitespace removed. Up to 16 error lines are shown;
        // if there are none, the last 10 lines are shown instead. Example: 40 lines with 20 errors
        // give the first 16 errors, and text over 1800 characters is cut there with " ..."
        // appended.
        var lines = s.Replace("\r", "").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0).ToList();
        var errs  = lines.Where(l => IsErrorLine(l)).ToList();
        var keep  = errs.Count > 0 ? errs.Take(16).ToList() : lines.TakeLast(10).ToList();
        var r = string.Join("\n", keep);
        return r.Length <= 1800 ? r : r[..1800] + " ...";
    }

    static bool IsErrorLine(string l)
    {
        // Matches English and Chinese keywords as case-insensitive substrings, and the first hit
        // marks the line as an error.
        foreach (var key in new[] { "ERROR", "Cannot", "Can not", "not enough space", "Wrong password", "Data Error", "Access is denied", "is opened",
                                    "拒绝访问", "错误", "失败", "空间不足", "磁盘", "占用", "找不到", "无法" })
        {
            if (l.Contains(key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
