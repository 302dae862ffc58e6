/*
 * Starts the program as separate processes at the same moment, the way Explorer does for a
 * multi-selection, and checks that one selection becomes one request while later starts are
 * handled on their own. One test drives SingleInstance directly in a fresh AppDomain to hold the
 * serve loop back through its Gate. The rest check the archives written by the compress and
 * extract verbs, and the shredder. Sandbox supplies the temp folder, file writing and process
 * starts.
 */
using System.IO.Pipes;

namespace ZipClean.Tests;

/// <summary>Explorer starts one process per selected item; these start the program the same way.</summary>
public class ExplorerVerbTests
{
    readonly string _dir = Sandbox.TempDir();

    public ExplorerVerbTests() => Sandbox.Init();

    /// <summary>
    /// Starts every process before waiting on any, so they race for the primary role; standard
    /// output is read to the end before WaitForExit so a full output pipe cannot stall a child.
    /// </summary>
    static void RunTogether(params string[][] argLists)
    {
        var ps = argLists.Select(a => Sandbox.Start(a)).ToList();
        foreach (var p in ps) { p.StandardOutput.ReadToEnd(); Assert.True(p.WaitForExit(60000)); p.Dispose(); }
    }

    /// <summary>
    /// Backslashes become slashes and the list is sorted, so assertions depend on neither separator
    /// nor entry order.
    /// </summary>
    static List<string> Names(string archive) =>
        SevenZipEngine.ListAsync(archive, null).Result.Select(e => e.Path.Replace('\\', '/')).OrderBy(n => n).ToList();

    [Fact]
    public void QuickJoinsTheProcessesOfOneSelectionAndALateOneMakesItsOwn()
    {
        string work = Path.Combine(_dir, "work");
        string a = Sandbox.Write(Path.Combine(work, "a.txt"), "a");
        string b = Sandbox.Write(Path.Combine(work, "b.txt"), "b");
        Sandbox.Write(Path.Combine(work, "fold", "c.txt"), "c");
        string d = Sandbox.Write(Path.Combine(work, "d.txt"), "d");
        // The three starts must merge into one archive named after their common folder; d, started
        // alone later, gets its own d.zip.
        RunTogether(new[] { "--quick", a }, new[] { "--quick", b }, new[] { "--quick", Path.Combine(work, "fold") });
        Assert.Equal(new[] { "a.txt", "b.txt", "fold", "fold/c.txt" }, Names(Path.Combine(work, "work.zip")));
        RunTogether(new[] { "--quick", d });
        Assert.Equal(new[] { "d.txt" }, Names(Path.Combine(work, "d.zip")));
        // The spawned processes never hand a path to this test process, so its late queue stays
        // empty.
        Assert.Empty(SingleInstance.DrainLate(50));
    }

    [Fact]
    public void APathHandedOverAfterTheLastBatchIsNotLost()
    {
        string a = Sandbox.Write(Path.Combine(_dir, "a.txt"), "a"), late = Sandbox.Write(Path.Combine(_dir, "late.txt"), "late");
        // this process is the first start: it collects, compresses, finds no late path and then lives on
        Sandbox.OnUi(() => Sandbox.Call(typeof(Program), "RunMain", (object)new[] { "--quick", a }));
        Assert.Equal(new[] { "a.txt" }, Names(Path.Combine(_dir, "a.zip")));
        RunTogether(new[] { "--quick", late });
        // The later start must still produce its own archive; its path must not vanish into a
        // primary that no longer reads.
        Assert.Equal(new[] { "late.txt" }, Names(Path.Combine(_dir, "late.zip")));
    }

    [Fact]
    public void APathQueuedWhileTheOnlyConnectionIsReadIsNotLost()
    {
        // a domain of its own gives SingleInstance fresh statics, whatever the other tests left in them
        var domain = AppDomain.CreateDomain("collect", null, AppDomain.CurrentDomain.SetupInformation);
        // The callback runs inside the new domain, and the outcome comes back through domain data
        // as a joined string.
        try { domain.DoCallBack(CollectWhileTheNextInstanceIsHeldBack); Assert.Equal("a|b", domain.GetData("paths")); }
        finally { AppDomain.Unload(domain); }
    }

    static void CollectWhileTheNextInstanceIsHeldBack()
    {
        string name = "7eZip-ExtractSmart-" + Environment.UserName;
        // ExtractSmart does not retire after collecting, so the pipe stays open for late paths.
        var collecting = Task.Run(() => SingleInstance.Collect(new CliRequest { Mode = CliMode.ExtractSmart, Paths = { "a" } })!);
        var gate = typeof(SingleInstance).GetField("Gate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        using var first = new NamedPipeClientStream(".", name, PipeDirection.Out);
        // The first connection takes the only instance, and Serve then needs Gate to open the next
        // one.
        first.Connect(5000);
        // the serve loop is held back before its next pipe instance while a second start queues its path and the first connection ends
        lock (gate)
        {
            using (var second = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                // The second start queues while Serve is blocked on Gate, so its line can only
                // arrive through a connection made before the next instance exists.
                second.Connect(5000);
                using var w = new StreamWriter(second);
                w.WriteLine("b");
            }
            first.Dispose();
            // Collect's loop also needs Gate, so the window cannot close while it is held.
            Thread.Sleep(500);
        }
        // b may land in the batch or the late queue depending on timing; appending DrainLate with
        // stop collects it either way, giving a|b.
        var paths = collecting.Result.Paths.Concat(SingleInstance.DrainLate(1000, stop: true));
        AppDomain.CurrentDomain.SetData("paths", string.Join("|", paths));
    }

    [Fact]
    public void AnArchiveOpenedAfterTheFirstWindowGetsItsOwn()
    {
        string a = Path.Combine(_dir, "a.zip"), b = Path.Combine(_dir, "b.7z");
        Sandbox.Write(Path.Combine(_dir, "f.txt"), "f");
        foreach (var archive in new[] { a, b })
            Assert.True(SevenZipEngine.CompressAsync(new List<string> { Path.Combine(_dir, "f.txt") }, archive, new CompressOptions()).Result.Ok);
        string log = Path.Combine(Path.GetTempPath(), "7ezip-cli.log");
        // A line tagged with the process id shows which process became primary and with what
        // request.
        bool Logged(System.Diagnostics.Process p, string what) => File.Exists(log) && File.ReadAllText(log).Contains($"[pid {p.Id}] {what}");
        using var first = Sandbox.Start("--open", a);
        // Polls up to 300 times 100 ms, about 30 s, for the first window to come up.
        for (int i = 0; i < 300 && !Logged(first, "primary"); i++) Thread.Sleep(100);
        using var second = Sandbox.Start(b);   // what a double-click in Explorer starts
        for (int i = 0; i < 300 && !Logged(second, "primary") && !second.HasExited; i++) Thread.Sleep(100);
        // Open retires after collecting, so the second start must become a primary with its own
        // single path.
        try { Assert.True(Logged(second, "primary: mode=Open paths=1")); }
        finally { foreach (var p in new[] { first, second }) try { p.Kill(); } catch { } }
    }

    [Fact]
    public void ExtractVerbsOnTwoArchivesAtOnce()
    {
        string src = Path.Combine(_dir, "src");
        Sandbox.Write(Path.Combine(src, "top", "in", "f.txt"), "1");
        Sandbox.Write(Path.Combine(src, "h.txt"), "3");
        Sandbox.Write(Path.Combine(src, "i.txt"), "4");
        string one = Path.Combine(_dir, "one.zip"), many = Path.Combine(_dir, "many.7z");
        Assert.True(SevenZipEngine.CompressAsync(new List<string> { Path.Combine(src, "top") }, one, new CompressOptions()).Result.Ok);
        Assert.True(SevenZipEngine.CompressAsync(new List<string> { Path.Combine(src, "h.txt"), Path.Combine(src, "i.txt") }, many,
            new CompressOptions { Format = ArchiveFormat.SevenZip }).Result.Ok);
        Directory.Delete(src, true);

        RunTogether(new[] { "--extract-smart", one }, new[] { "--extract-smart", many });
        // Smart extraction puts a single top folder in place and otherwise makes a folder named
        // after the archive.
        Assert.True(File.Exists(Path.Combine(_dir, "top", "in", "f.txt")));      // one top folder: in place
        Assert.True(File.Exists(Path.Combine(_dir, "many", "h.txt")));           // else a folder named after it

        Directory.Delete(Path.Combine(_dir, "top"), true); Directory.Delete(Path.Combine(_dir, "many"), true);
        // Auto always extracts into a folder named after the archive, even when it has a single
        // top folder.
        RunTogether(new[] { "--extract-auto", one }, new[] { "--extract-auto", many });
        Assert.True(File.Exists(Path.Combine(_dir, "one", "top", "in", "f.txt")));
        Assert.True(File.Exists(Path.Combine(_dir, "many", "i.txt")));

        Directory.Delete(Path.Combine(_dir, "many"), true);
        RunTogether(new[] { "--extract-here", one }, new[] { "--extract-here", many });
        // Here extracts straight into the archive's folder, without a subfolder.
        Assert.True(File.Exists(Path.Combine(_dir, "h.txt")) && File.Exists(Path.Combine(_dir, "i.txt")));
    }

    [Fact]
    public void ShredderOverwritesAndRemovesFilesAndFolders()
    {
        string f = Sandbox.Write(Path.Combine(_dir, "secret.txt"), "top secret");
        // The file is read-only, yet it must still be removed.
        File.SetAttributes(f, FileAttributes.ReadOnly);
        string folder = Path.Combine(_dir, "tree");
        Sandbox.Write(Path.Combine(folder, "x", "y.bin"), new string('y', 3_000_000));
        int percent = -1;
        // The missing path is skipped, so only the file and the folder count toward 2.
        int n = Shredder.Shred(new[] { f, folder, Path.Combine(_dir, "missing") }, new Progress<int>(p => percent = p));
        Assert.Equal(2, n);
        Assert.False(File.Exists(f));
        Assert.False(Directory.Exists(folder));
        // Nothing may stay behind in the test folder once the shredded items are gone.
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }
}
