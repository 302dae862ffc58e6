/*
 * Decides, from the parsed command line, what one run of the process does. Main installs crash
 * logging for UI-thread and unhandled exceptions, then RunMain repairs the classic menu and
 * dispatches. Registry modes, settings modes, the plain window and the harness modes all finish in
 * the first switch without touching SingleInstance. Every other mode goes through
 * SingleInstance.Collect, which either returns null, after which this process exits without a
 * window, or returns the aggregated request this primary instance serves. The batch modes keep
 * pulling late-arriving paths through SingleInstance.DrainLate after their first paths, so paths
 * that come in while a batch runs are handled by the same process.
 */
using System.Text;

namespace ZipClean;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        CliTrace.Log("START argv=[" + string.Join(" ", args) + "]");
        try
        {
            // CatchException sends exceptions from the UI message loop to the ThreadException
            // handler below instead of the default error dialog; the AppDomain handler only covers
            // exceptions thrown on other paths.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => CrashLog.Write("ThreadException", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write("Unhandled", e.ExceptionObject as Exception);
            ApplicationConfiguration.Initialize();
            // Anything escaping RunMain, including from Application.Run, is logged by the catch
            // below and the process then ends quietly.
            RunMain(args);
        }
        catch (Exception ex) { CrashLog.Write("Main", ex); }
    }

    private static void RunMain(string[] args)
    {
        CliRequest req = Cli.Parse(args);

        // Do the idempotent classic-menu repair on *every* invocation so a user who
        // upgrades us without re-running /register still gets it repaired.
        try { ClassicMenu.Ensure(); } catch { }

        // Each case in this switch returns, so only modes not listed here reach the
        // single-instance collection further down.
        switch (req.Mode)
        {
            case CliMode.Register:
                ShellMenu.Apply(true);
                Assoc.Apply(true);
                return;

            case CliMode.Unregister:
                ShellMenu.Apply(false);
                Assoc.Apply(false);
                return;

            case CliMode.RegisterExt:
                ShellMenu.MachineExt(true);
                return;

            case CliMode.UnregisterExt:
                ShellMenu.MachineExt(false);
                return;

            case CliMode.OpenDefaults:
                Assoc.OpenDefaultApps();
                return;

            case CliMode.SetDefault:
                Assoc.SetDefaultSilent();
                return;

            case CliMode.Normal:
                Application.Run(new MainForm(null));
                return;

            // ---- rebuilt-menu service modes (dev harness) ----
            case CliMode.CtxDump:
                RunCtxDump();
                return;

            case CliMode.CtxList:
                RunCtxList();
                return;

            case CliMode.CtxSet:
                RunCtxSet(req);
                return;

            case CliMode.CtxUi:
                // End-user context-menu manager.
                Application.Run(new CtxMenuForm());
                return;

            case CliMode.CtxNames:
                ShellNameProbe.Run(req.Paths);
                return;

            case CliMode.SetClassicMenu:
                // Dev harness: persist AppConfig.ClassicMenu and apply it.
                AppConfig.ClassicMenu = req.Paths.Count > 0 && req.Paths[0].Equals("on", StringComparison.OrdinalIgnoreCase);
                AppConfig.Save();
                ClassicMenu.Apply(AppConfig.ClassicMenu, out string diag);
                try { Console.WriteLine("classic-menu=" + AppConfig.ClassicMenu + " " + diag); } catch { }
                return;
        }

        // A null result means this process does not serve the request; the trace below logs it as
        // a forwarder.
        var agg = SingleInstance.Collect(req);
        if (agg == null)
        {
            CliTrace.Log("EXIT: forwarder (no window)");
            return;
        }
        CliTrace.Log($"primary: mode={agg.Mode} paths={agg.Paths.Count}");

        switch (agg.Mode)
        {
            case CliMode.Add:
            {
                var form = new MainForm(agg);
                // Paths that arrive after the window opened are marshalled onto the UI thread;
                // before the handle exists BeginInvoke would throw, so such arrivals wait in the
                // late queue and join when the handle is created.
                SingleInstance.LateArrival += p =>
                {
                    try
                    {
                        if (form.IsHandleCreated)
                            form.BeginInvoke(new Action(() => form.AddPending(new[] { p })));
                    }
                    catch { }
                };
                // Paths that arrived before the handle existed are drained once the handle is
                // created, then later ones go through the BeginInvoke handler above.
                form.HandleCreated += (_, _) => form.AddPending(SingleInstance.DrainLate(0));
                Application.Run(form);
                return;
            }

            case CliMode.OfferDefault:
            case CliMode.ExtractTo:
            case CliMode.Open:
                Application.Run(new MainForm(agg));
                return;

            case CliMode.Quick:
                RunQuick(agg);
                return;

            case CliMode.ExtractHere:
                RunExtractEach(agg, toSub: false);
                return;

            case CliMode.ExtractAuto:
                RunExtractEach(agg, toSub: true);
                return;

            case CliMode.ExtractSmart:
                // TakeAll is lazy, so late paths are only pulled after the archives before them
                // have been extracted, and the File.Exists filter drops folders.
                foreach (var p in TakeAll(agg).Where(File.Exists))
                    Ops.RunSmartExtract(null, p, "正在解压  " + Path.GetFileName(p));
                return;

            case CliMode.Shred:
                RunShred(agg);
                return;
        }
    }

    /// <summary>Dev harness: print the rebuilt context-menu dump to stdout and a temp file.</summary>
    private static void RunCtxDump()
    {
        string text;
        try { text = CtxMenu.Dump(); } catch (Exception ex) { text = "ERR: " + ex; }
        try { Console.WriteLine(text); } catch { }
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "7ezip-ctx-dump.txt"), text, Encoding.UTF8); } catch { }
    }

    /// <summary>Dev harness: print the manager's item list to stdout and a temp file.</summary>
    private static void RunCtxList()
    {
        string text;
        try { text = CtxMenu.ListForScript(); } catch (Exception ex) { text = "ERR: " + ex; }
        try { Console.WriteLine(text); } catch { }
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "7ezip-ctx-list.txt"), text, Encoding.UTF8); } catch { }
    }

    /// <summary>Dev harness: --ctx-set &lt;label&gt; &lt;on|off&gt; switches one manager item without a dialog.</summary>
    private static void RunCtxSet(CliRequest req)
    {
        string text;
        try
        {
            string key = req.Paths.Count > 0 ? req.Paths[0] : "";
            bool on = req.Paths.Count > 1 && req.Paths[1].Equals("on", StringComparison.OrdinalIgnoreCase);
            var it = CtxMenu.Find(key);
            if (it == null) { text = "NOTFOUND " + key; }
            else
            {
                bool ok = CtxMenu.SetEnabled(it, on, out var why);
                text = (ok ? "OK" : "FAIL") + " " + (on ? "on" : "off") + " " + key + " " + why;
            }
        }
        catch (Exception ex) { text = "ERR: " + ex; }
        try { Console.WriteLine(text); } catch { }
    }

    private static void RunQuick(CliRequest agg)
    {
        // Each pass compresses one batch into its own archive, then waits for more paths; only
        // paths that still exist start another pass, and an empty drain ends the loop.
        var list = agg.Paths;
        while (true)
        {
            CompressOneBatch(list);
            var more = SingleInstance.DrainLate(600, stop: true).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            if (more.Count == 0) break;
            list = more;
        }
    }

    private static void CompressOneBatch(List<string> paths)
    {
        // Assumes a non-empty list; the first path alone decides the folder the archive is written
        // to.
        string first = paths[0];
        string parent = Directory.Exists(first)
            ? (Directory.GetParent(first)?.FullName ?? first)
            : (Path.GetDirectoryName(first) ?? Environment.CurrentDirectory);

        // Example: C:\Work\a.txt plus C:\Work\b.txt gives parent C:\Work and C:\Work\Work.zip; a
        // single folder C:\Work\Photos gives C:\Work\Photos.zip. For C:\ itself GetParent returns
        // null, so parent and name are both C:\ and the rooted check below yields C:\archive.zip.
        string baseName = paths.Count > 1
            ? new DirectoryInfo(parent).Name  // several items: named after the first one's parent folder
            : (Directory.Exists(first) ? new DirectoryInfo(first).Name : Path.GetFileNameWithoutExtension(first));
        // A drive root such as C:\ names itself by its path ("C:\"), so a fixed fallback is used.
        if (string.IsNullOrEmpty(baseName) || Path.IsPathRooted(baseName)) baseName = "archive";

        string output = Path.Combine(parent, baseName + ".zip");
        // A null result stops this batch without compressing, but RunQuick still goes on to wait
        // for late paths.
        output = Ops.ResolveArchiveConflict(null, output);
        if (output == null) return; // 用户选择取消
        var opt = new CompressOptions { Format = ArchiveFormat.Zip, Level = CompressLevel.Normal, Solid = true };
        Ops.RunCompress(null, paths, output, opt, "正在压缩  " + Path.GetFileName(output));
    }

    private static IEnumerable<string> TakeAll(CliRequest agg)
    {
        // The initial paths are passed through unfiltered; only late arrivals are checked for
        // existence here.
        foreach (string p in agg.Paths)
            yield return p;
        while (true)
        {
            // Each drain is requested with 500 and stop set; an empty result ends the sequence for
            // good.
            var more = SingleInstance.DrainLate(500, stop: true);
            if (more.Count == 0) break;
            foreach (var p in more.Where(p => File.Exists(p) || Directory.Exists(p)))
                yield return p;
        }
    }

    private static void RunExtractEach(CliRequest agg, bool toSub)
    {
        foreach (string archive in TakeAll(agg).Where(File.Exists))
        {
            string dir = Path.GetDirectoryName(archive)!;
            // With toSub, D:\dl\pics.zip extracts into D:\dl\pics; otherwise into D:\dl beside the
            // archive.
            string target = toSub ? Path.Combine(dir, Path.GetFileNameWithoutExtension(archive)) : dir;
            string title = (toSub ? "正在解压到 " : "正在解压  ") + Path.GetFileName(archive);
            // A false result from RunExtract ends the whole run, so the remaining and late
            // archives are not extracted.
            bool stopAll = !Ops.RunExtract(null, archive, target, null, title);
            if (stopAll) return;
        }
    }

    private static void RunShred(CliRequest agg)
    {
        // Without an interactive session nothing is shredded, since the step below needs a
        // confirmation dialog.
        if (!Session.Interactive) return; // 绝不在服务/无头场景下无确认地粉碎
        var paths = agg.Paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        while (paths.Count > 0)
        {
            // At most eight paths are listed; with twelve, eight lines appear followed by a line
            // giving the total of 12.
            string desc = string.Join("\n", paths.Take(8).Select(p => "  " + p))
                          + (paths.Count > 8 ? $"\n  … 等共 {paths.Count} 项" : "");
            var r = MessageBox.Show("将彻底粉碎以下内容(3 遍覆写后删除, 无法恢复):\n\n" + desc + "\n\n确定继续?",
                "文件粉碎 - 七亿压缩", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Any answer other than Yes ends shredding, including for late paths not yet
            // confirmed.
            if (r != DialogResult.Yes) return;

            int n = 0;
            using (var prog = new ProgressForm($"正在粉碎 {paths.Count} 项..."))
            {
                prog.Show();
                Application.DoEvents();          // 先让进度窗口画出来，避免"无响应"观感
                n = Shredder.Shred(paths, null);
                prog.Finish($"已粉碎 {n} 项", true, true);
                Application.DoEvents();
            }
            // Paths that arrived during shredding are not shredded directly; the loop shows a
            // fresh confirmation for them, and an empty result ends it.
            paths = SingleInstance.DrainLate(500, stop: true).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        }
    }
}

internal static class CrashLog
{
    /// <summary>
    /// Called from the exception handlers, so any failure to write the log is swallowed rather than
    /// raising a second exception there.
    /// </summary>
    public static void Write(string tag, Exception? ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "zipclean-crash.log"),
                $"{DateTime.Now:HH:mm:ss} [{tag}] {ex}\n\n");
        }
        catch { }
    }
}
