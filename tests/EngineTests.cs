/*
 * Runs the archive jobs end to end on real files in a fresh temp folder. Each test builds a small
 * tree with Tree and packs it through Ops.RunCompress via Pack. It then lists, extracts, tests or
 * updates the archive with SevenZipEngine and checks the results on disk. The constructor clears
 * DISPLAY and resets the two AppConfig settings the tests change; Dispose puts DISPLAY back and
 * resets them again, so a failed test does not pass its settings on. Private members such as
 * Ops.LooksLikePassword are reached by reflection through Sandbox.Call.
 */
namespace ZipClean.Tests;

/// <summary>The archive jobs through Ops and the 7-Zip engine; Ops runs unattended (no display) so no window opens.</summary>
public class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string _dir = Sandbox.TempDir();
    /// <summary>
    /// Kept so Dispose can restore DISPLAY after the constructor clears it.
    /// </summary>
    readonly string? _display = Environment.GetEnvironmentVariable("DISPLAY");

    public EngineTests()
    {
        // Touching Sandbox runs its static constructor, which binds the UI thread to the display
        // before the next line hides DISPLAY; Init itself does nothing.
        Sandbox.Init();
        Environment.SetEnvironmentVariable("DISPLAY", null);
        AppConfig.OverwriteMode = 0; AppConfig.DeleteSourceAfterCompress = false;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DISPLAY", _display);
        AppConfig.OverwriteMode = 0; AppConfig.DeleteSourceAfterCompress = false;
    }

    /// <summary>
    /// Gives the archives a nested folder and non-ASCII names. It returns the proj folder, which
    /// becomes the top entry inside each archive.
    /// </summary>
    string Tree()
    {
        string root = Path.Combine(_dir, "proj");
        Sandbox.Write(Path.Combine(root, "a.txt"), "alpha");
        Sandbox.Write(Path.Combine(root, "子目录", "深", "中文名.txt"), "中文内容");
        return root;
    }

    /// <summary>
    /// Writes the archive into the test folder and fails the test at once if the compress job
    /// reports failure; no owner window is passed.
    /// </summary>
    string Pack(string name, CompressOptions o, params string[] inputs)
    {
        string path = Path.Combine(_dir, name);
        Assert.True(Ops.RunCompress(null!, inputs.ToList(), path, o, "t"));
        return path;
    }

    [Fact]
    public void ListsFoldersFilesAndChineseNames()
    {
        var zip = Pack("p.zip", new CompressOptions { Format = ArchiveFormat.Zip }, Tree());
        var list = SevenZipEngine.ListAsync(zip, null).Result;
        // Paths are normalised to forward slashes because the engine may report them with
        // backslashes.
        Assert.Contains(list, e => e.IsDir && e.Path.Replace('\\', '/') == "proj/子目录/深");
        var f = list.Single(e => e.Path.Replace('\\', '/') == "proj/子目录/深/中文名.txt");
        Assert.False(f.IsDir);
        // 12 is the UTF-8 size of "中文内容": four characters of three bytes each.
        Assert.Equal(12, f.Size);
        Assert.False(f.Encrypted);
        Assert.Equal(16, f.Modified.Length);   // yyyy-MM-dd HH:mm
    }

    [Fact]
    public void EncryptedEntriesAndEncryptedNamesAskForThePassword()
    {
        string tree = Tree();
        var zip = Pack("e.zip", new CompressOptions { Format = ArchiveFormat.Zip, Password = "pw" }, tree);
        // A zip password encrypts only the file data. Listing therefore works without it, and
        // every file entry carries the Encrypted flag.
        Assert.True(SevenZipEngine.ListAsync(zip, null).Result.Where(e => !e.IsDir).All(e => e.Encrypted));

        var he = Pack("he.7z", new CompressOptions { Format = ArchiveFormat.SevenZip, Password = "pw", EncryptNames = true }, tree);
        // The failure is read through .Result, so the OperationFailed arrives wrapped in an
        // AggregateException.
        var ex = Assert.Throws<AggregateException>(() => SevenZipEngine.ListAsync(he, null).Result).InnerException;
        Assert.IsType<OperationFailed>(ex);
        Assert.True((bool)Sandbox.Call(typeof(MainForm), "IsPasswordError", ((OperationFailed)ex!).Text)!);
        // 2 counts a.txt and 中文名.txt; folder entries are left out.
        Assert.Equal(2, SevenZipEngine.ListAsync(he, "pw").Result.Count(e => !e.IsDir));

        // extracting without, then with the password
        string outDir = Path.Combine(_dir, "out");
        // "-aoa" is the 7-Zip switch that overwrites existing files without asking.
        var res = SevenZipEngine.ExtractAsync(zip, outDir, null, null, default, null, "-aoa").Result;
        Assert.False(res.Ok);
        // Without the password the run fails, and its output must read as a password error to
        // Ops.LooksLikePassword.
        Assert.True((bool)Sandbox.Call(typeof(Ops), "LooksLikePassword", res.Combined)!);
        Assert.True(Ops.RunExtract(null!, zip, outDir, "pw", "t"));
        Assert.Equal("中文内容", File.ReadAllText(Path.Combine(outDir, "proj", "子目录", "深", "中文名.txt")));
    }

    [Fact]
    public void CompressesEveryFormatAndLevel()
    {
        string tree = Tree();
        string one = Path.Combine(tree, "a.txt");
        var formats = new (ArchiveFormat F, string Ext, string Input)[]
        {
            (ArchiveFormat.Zip, ".zip", tree), (ArchiveFormat.SevenZip, ".7z", tree), (ArchiveFormat.Tar, ".tar", tree),
            (ArchiveFormat.TarGz, ".tar.gz", tree), (ArchiveFormat.TarBz2, ".tar.bz2", tree), (ArchiveFormat.TarXz, ".tar.xz", tree),
            (ArchiveFormat.Gz, ".gz", one), (ArchiveFormat.Bz2, ".bz2", one), (ArchiveFormat.Xz, ".xz", one),
        };
        int level = 0;
        foreach (var (f, ext, input) in formats)
        {
            // The modulo cycles the level through 0 to 5 across the nine formats: Zip 0 … TarXz 5,
            // then Gz 0, Bz2 1, Xz 2.
            var o = new CompressOptions { Format = f, Level = (CompressLevel)(level++ % 6) };
            var path = Pack("all" + ext, o, input);
            var names = SevenZipEngine.ListAsync(path, null).Result.Select(e => e.Path.Replace('\\', '/')).ToList();
            // Gz, bz2 and xz compress a single stream, so they get one file and list one entry.
            if (input == one) Assert.Single(names);
            else if (ext.StartsWith(".tar.")) Assert.Equal(new[] { "all.tar" }, names);   // the tar inside
            else Assert.Contains("proj/子目录/深/中文名.txt", names);
        }
    }

    [Fact]
    public void SplitsVolumes()
    {
        // The empty write only creates the big folder; the next line fills the file with 300,000
        // bytes.
        string src = Sandbox.Write(Path.Combine(_dir, "big", "r.bin"), "");
        File.WriteAllBytes(src, Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7919 >> 3)).ToArray());
        Pack("v.zip", new CompressOptions { Format = ArchiveFormat.Zip, Level = CompressLevel.Store, VolumeSize = "100k" }, Path.GetDirectoryName(src)!);
        // Store does not shrink the data, and 7-Zip reads "100k" as 102,400 bytes. The 300,000
        // bytes therefore need three volumes, .001 to .003.
        Assert.True(File.Exists(Path.Combine(_dir, "v.zip.001")) && File.Exists(Path.Combine(_dir, "v.zip.003")));
    }

    [Fact]
    public void SameNameRulesForArchivesAndExtraction()
    {
        var zip = Pack("s.zip", new CompressOptions { Format = ArchiveFormat.Zip }, Tree());
        // Mode 1 reuses the existing path, mode 2 gives null to skip, and mode 3 picks a free name
        // "s (2).zip".
        AppConfig.OverwriteMode = 1; Assert.Equal(zip, Ops.ResolveArchiveConflict(null, zip));
        AppConfig.OverwriteMode = 2; Assert.Null(Ops.ResolveArchiveConflict(null, zip));
        AppConfig.OverwriteMode = 3; Assert.Equal(Path.Combine(_dir, "s (2).zip"), Ops.ResolveArchiveConflict(null, zip));

        string outDir = Path.Combine(_dir, "x");
        string a = Sandbox.Write(Path.Combine(outDir, "proj", "a.txt"), "mine");
        // Mode 2 leaves the existing a.txt alone. Mode 3 keeps it and writes the incoming copy as
        // a_1.txt, a different pattern from the " (2)" used for archives.
        AppConfig.OverwriteMode = 2; Assert.True(Ops.RunExtract(null!, zip, outDir, null, "t"));
        Assert.Equal("mine", File.ReadAllText(a));
        AppConfig.OverwriteMode = 3; Assert.True(Ops.RunExtract(null!, zip, outDir, null, "t"));
        Assert.Equal("mine", File.ReadAllText(a));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(outDir, "proj", "a_1.txt")));
        // Mode 1 overwrites the existing file with the archived "alpha".
        AppConfig.OverwriteMode = 1; Assert.True(Ops.RunExtract(null!, zip, outDir, null, "t"));
        Assert.Equal("alpha", File.ReadAllText(a));
    }

    [Fact]
    public void TestPassesOnGoodArchivesAndReportsDamage()
    {
        var zip = Pack("t.7z", new CompressOptions { Format = ArchiveFormat.SevenZip }, Tree());
        int last = -1;
        Assert.True(SevenZipEngine.TestAsync(zip, null, p => last = p).Result.Ok);
        var bytes = File.ReadAllBytes(zip);
        // XOR with 0x5A flips bits in every byte except the first and last 40, damaging the packed
        // data.
        for (int i = 40; i < bytes.Length - 40; i++) bytes[i] ^= 0x5A;
        File.WriteAllBytes(zip, bytes);
        var bad = SevenZipEngine.TestAsync(zip, null, null).Result;
        Assert.False(bad.Ok);
        // Trim keeps error lines, so "ERROR" must survive the trimming.
        Assert.Contains("ERROR", Ops.Trim(bad.Combined), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ViewedEntryIsExtractedAloneAndWrittenBack()
    {
        var zip = Pack("w.zip", new CompressOptions { Format = ArchiveFormat.Zip }, Tree());
        string view = Path.Combine(_dir, "view");
        // The last argument limits extraction to that single entry.
        Assert.True(SevenZipEngine.ExtractAsync(zip, view, null, null, default, null, "-aoa", new[] { "proj/a.txt" }).Result.Ok);
        Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(Path.Combine(view, "proj")).Select(Path.GetFileName));
        Assert.False(Directory.Exists(Path.Combine(view, "proj", "子目录")));

        File.WriteAllText(Path.Combine(view, "proj", "a.txt"), "changed!");
        // Runs on Sandbox's UI thread because the update goes through a MainForm instance.
        Sandbox.OnUi(() => { using var f = new MainForm(null); Sandbox.Call(f, "UpdateBackToArchive", zip, view, "proj/a.txt", null); });
        // 8 is the length of "changed!", so the entry in the archive was replaced.
        Assert.Equal(8, SevenZipEngine.ListAsync(zip, null).Result.Single(e => e.Path.Replace('\\', '/') == "proj/a.txt").Size);
    }

    [Fact]
    public void ViewedEntryGoesBackIntoAnEncryptedArchiveWithItsPassword()
    {
        var he = Pack("he.7z", new CompressOptions { Format = ArchiveFormat.SevenZip, Password = "pw", EncryptNames = true }, Tree());
        string view = Path.Combine(_dir, "view");
        Assert.True(SevenZipEngine.ExtractAsync(he, view, "pw", null, default, null, "-aoa", new[] { "proj/a.txt" }).Result.Ok);
        File.WriteAllText(Path.Combine(view, "proj", "a.txt"), "changed!");
        Sandbox.OnUi(() => { using var f = new MainForm(null); Sandbox.Call(f, "UpdateBackToArchive", he, view, "proj/a.txt", "pw"); });
        Assert.Equal(8, SevenZipEngine.ListAsync(he, "pw").Result.Single(e => e.Path.Replace('\\', '/') == "proj/a.txt").Size);
        // The update keeps the names encrypted, so listing without the password still fails.
        Assert.Throws<AggregateException>(() => SevenZipEngine.ListAsync(he, null).Result);   // names still hidden
    }

    [Fact]
    public void CancelEndsTheEngineRun()
    {
        string big = Path.Combine(_dir, "big.bin");
        // Forty million seeded random bytes at Ultra level keep the engine busy long enough to
        // cancel it mid-run.
        var rnd = new Random(1); var buf = new byte[40_000_000]; rnd.NextBytes(buf); File.WriteAllBytes(big, buf);
        var ctl = new JobController();
        var task = SevenZipEngine.CompressAsync(new List<string> { big }, Path.Combine(_dir, "c.7z"),
            new CompressOptions { Format = ArchiveFormat.SevenZip, Level = CompressLevel.Ultra }, null, default, ctl);
        while (ctl.Process == null) Thread.Sleep(20);
        // ctl.Process is set once the engine process starts; the extra 300 ms lets the cancel land
        // during compression.
        Thread.Sleep(300);
        ctl.Cancel();
        // The cancel must end the task within 15 seconds and report failure.
        Assert.True(task.Wait(15000));
        Assert.False(task.Result.Ok);
    }

    [Fact]
    public void SmartExtractDirKeepsOneTopFolderInPlace()
    {
        string arc = Path.Combine(_dir, "pics.zip");
        ArchiveEntry E(string p, bool dir = false) => new() { Path = p, IsDir = dir };
        // When every entry lies under one top folder, with either slash, the archive extracts
        // beside itself into _dir.
        Assert.Equal(_dir, Ops.SmartExtractDir(arc, new[] { E("top", true), E("top/a.txt"), E("top\\b\\c.txt") }));
        // A loose file, two top folders or an empty list all give a folder named after the archive
        // without its extension.
        Assert.Equal(Path.Combine(_dir, "pics"), Ops.SmartExtractDir(arc, new[] { E("top/a.txt"), E("x.txt") }));
        Assert.Equal(Path.Combine(_dir, "pics"), Ops.SmartExtractDir(arc, new[] { E("a/x.txt"), E("b/y.txt") }));
        Assert.Equal(Path.Combine(_dir, "pics"), Ops.SmartExtractDir(arc, Array.Empty<ArchiveEntry>()));
    }

    [Fact]
    public void TrimKeepsErrorLinesElseTheLastTen()
    {
        // Thirty plain lines plus one ERROR line ending in \r\n: only the error line is kept,
        // without its carriage return.
        string log = string.Join("\n", Enumerable.Range(1, 30).Select(i => "line " + i)) + "\nERROR: Wrong password : a.txt\r\n";
        Assert.Equal("ERROR: Wrong password : a.txt", Ops.Trim(log));
        Assert.Equal(string.Join("\n", Enumerable.Range(21, 10).Select(i => "line " + i)), Ops.Trim(string.Join("\n", Enumerable.Range(1, 30).Select(i => "line " + i))));
        // Forty lines of over 200 characters each exceed the length Trim keeps, so the result is
        // cut and marked " ...".
        Assert.EndsWith(" ...", Ops.Trim(string.Join("\n", Enumerable.Range(1, 40).Select(i => "错误 " + new string('x', 200)))));
        // 1536 bytes is 1.5 × 1024.
        Assert.Equal("1.5 KB", SevenZipEngine.PrettySize(1536));
    }

}
