/*
 * Drives the program's windows on Sandbox's single UI thread. Each test builds a form, reaches its
 * private fields and methods by reflection through Sandbox.Field and Sandbox.Call, and checks what
 * the controls show or what lands on disk. Async handlers are awaited with Sandbox.Pump, so their
 * continuations posted to the window context can run. The settings, add-dialog and delete-source
 * tests put the AppConfig values they change back afterwards.
 */
namespace ZipClean.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Ensures Sandbox's static setup has run before the test body.
    /// </summary>
    public MainWindowTests() => Sandbox.Init();

    [Fact]
    public void BrowsesFoldersWithHistorySearchAndUp() => Sandbox.OnUi(() =>
    {
        string dir = Sandbox.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        Sandbox.Write(Path.Combine(dir, "a.txt"), "a");
        Sandbox.Write(Path.Combine(dir, "b.zip"), "b");
        using var f = new MainForm(null);
        f.Show(); Application.DoEvents();
        var list = Sandbox.Field<ListView>(f, "_list");
        Assert.Equal(8, Sandbox.Field<List<FlatButton>>(f, "_buttons").Count);   // seven tools + 更多

        Sandbox.Call(f, "NavigateTo", dir, true);
        var names = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
        Assert.Equal("sub", names[0]);   // folders first
        Assert.Equal(new[] { "a.txt", "b.zip" }, names.Skip(1).OrderBy(n => n));
        // b.zip holds only the text "b", yet it is shown as 压缩文件; the type column is not based on
        // its contents.
        Assert.Equal("压缩文件", list.Items.Cast<ListViewItem>().First(i => i.Text == "b.zip").SubItems[2].Text);
        // Three items: sub, a.txt and b.zip.
        Assert.Contains("3 项", Sandbox.Field<Label>(f, "_status").Text);

        // Typing "a.t" narrows the list at once to a.txt; clearing the box brings back the full
        // list for the next steps.
        Sandbox.Field<SearchBox>(f, "_search").Inner.Text = "a.t";
        Assert.Equal(new[] { "a.txt" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Sandbox.Field<SearchBox>(f, "_search").Inner.Text = "";

        list.Items[0].Selected = true;
        Sandbox.Call(f, "OnItemActivate", null, EventArgs.Empty);   // double-click the folder
        Assert.Equal(Path.Combine(dir, "sub"), Sandbox.Field<string>(f, "_browsePath"));
        // Go(-1) steps back through history to dir; GoUp then moves to its parent whatever the
        // history holds.
        Sandbox.Call(f, "Go", -1);
        Assert.Equal(dir, Sandbox.Field<string>(f, "_browsePath"));
        Sandbox.Call(f, "GoUp");
        Assert.Equal(Path.GetDirectoryName(dir), Sandbox.Field<string>(f, "_browsePath"));
        f.Close();
    });

    [Fact]
    public void ViewedEntryUsesTheArchivePasswordAndStaysInTheTempFolder() => Sandbox.OnUi(() =>
    {
        // name is based on the unique temp folder name, so no other run shares it.
        string dir = Sandbox.TempDir(), name = Path.GetFileName(dir) + ".txt", zip = Path.Combine(dir, "up.zip"), he = Path.Combine(dir, "he.7z");
        string outside = Sandbox.Write(Path.Combine(Path.GetTempPath(), "7eZip", name), "mine");   // beside the view folder
        Sandbox.Write(Path.Combine(dir, "sub", "x"), "x");
        Sandbox.Write(Path.Combine(dir, name), "theirs");
        var psi = new System.Diagnostics.ProcessStartInfo(SevenZipEngine.EnginePath) { WorkingDirectory = Path.Combine(dir, "sub"), UseShellExecute = false };
        // -spf stores the path as given, so the entry is named ../name and points out of the
        // folder it is extracted into.
        foreach (var a in new[] { "a", "-spf", zip, "../" + name }) psi.ArgumentList.Add(a);   // stored as ../name
        using (var p = System.Diagnostics.Process.Start(psi)!) p.WaitForExit();
        using var f = new MainForm(null);
        f.Show();
        var status = Sandbox.Field<Label>(f, "_status");
        Sandbox.Pump((Task)Sandbox.Call(f, "OpenArchiveAsync", zip)!);
        var ent = (ArchiveEntry)Sandbox.Field<ListView>(f, "_list").Items.Cast<ListViewItem>().Single().Tag;
        Sandbox.Pump((Task)Sandbox.Call(f, "ViewArchiveEntryAsync", ent)!);
        // Viewing that entry must fail with this status, leaving the file beside the view folder
        // as "mine" rather than "theirs".
        Assert.Equal("取出文件失败。", status.Text);
        Assert.Equal("mine", File.ReadAllText(outside));
        File.Delete(outside);

        // an archive with hidden names, opened with its password
        Assert.True(Sandbox.Pump(SevenZipEngine.CompressAsync(new List<string> { Path.Combine(dir, "sub") }, he,
            new CompressOptions { Format = ArchiveFormat.SevenZip, Password = "pw", EncryptNames = true })).Ok);
        // The archive path and password are set directly on the form; viewing must then pass _pwd
        // to the engine, since the names are hidden.
        foreach (var (field, value) in new[] { ("_archivePath", he), ("_pwd", "pw") })
            typeof(MainForm).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(f, value);
        Sandbox.Pump((Task)Sandbox.Call(f, "ViewArchiveEntryAsync", new ArchiveEntry { Path = "sub/x" })!);
        Assert.NotEqual("取出文件失败。", status.Text);
    });

    [Fact]
    public void WindowBoundsAreSavedOnCloseAndRestored() => Sandbox.OnUi(() =>
    {
        var f = new MainForm(null);
        f.Show(); Application.DoEvents();
        // Closing saves these bounds; AppConfig.Load rereads them, and the next MainForm must open
        // with exactly the same rectangle.
        f.SetBounds(120, 80, 1000, 700);
        f.Close(); Application.DoEvents();
        AppConfig.Load();
        using var g = new MainForm(null);
        Assert.Equal(new Rectangle(120, 80, 1000, 700), g.Bounds);
    });

    [Fact]
    public void SettingsAreSavedAndReadBack() => Sandbox.OnUi(() =>
    {
        AppConfig.OpenFolderAfterExtract = true;
        AppConfig.OverwriteMode = 3;
        AppConfig.AutoCheckUpdate = false;
        AppConfig.Save();
        // The values are scrambled in memory, so the assertions can pass only if Load reads back
        // the saved ones.
        AppConfig.OpenFolderAfterExtract = false; AppConfig.OverwriteMode = 0; AppConfig.AutoCheckUpdate = true;
        AppConfig.Load();
        using var s = new SettingsForm();
        Assert.True(s.OpenAfter);
        Assert.Equal(3, s.OverwriteMode);
        Assert.False(s.CheckUpdate);
        // Saves the defaults again so later tests start from them.
        AppConfig.OpenFolderAfterExtract = false; AppConfig.OverwriteMode = 0; AppConfig.AutoCheckUpdate = true; AppConfig.Save();
    });

    [Fact]
    public void AddDialogStaysOpenWhenItsOkFails() => Sandbox.OnUi(() =>
    {
        string dir = Sandbox.TempDir();
        string zip = Sandbox.Write(Path.Combine(dir, "a.zip"), "old");
        AppConfig.OverwriteMode = 2;   // the same name is skipped, as 取消 in the same-name box
        using var d = new AddOptionsForm(Path.Combine(dir, "a"));
        int closings = 0, closingsAfterFail = -1;
        d.FormClosing += (_, _) => closings++;
        // Both clicks run inside Shown, while the modal dialog is up. The first hits the existing
        // a.zip under mode 2, so OK must fail without starting to close (closings stays 0). Once
        // a.zip is deleted, the second click closes the dialog with OK.
        d.Shown += (_, _) =>
        {
            var ok = (IButtonControl)d.AcceptButton!;
            ok.PerformClick();
            closingsAfterFail = closings;
            File.Delete(zip);
            ok.PerformClick();
        };
        try { Assert.Equal(DialogResult.OK, d.ShowDialog()); } finally { AppConfig.OverwriteMode = 0; }
        Assert.Equal(0, closingsAfterFail);
        // The output path is the input "a" with the default .zip extension.
        Assert.Equal(zip, d.OutputPath);
    });

    [Fact]
    public void AddDialogSwapsTheWholeFormatExtension() => Sandbox.OnUi(() =>
    {
        string dir = Sandbox.TempDir();
        using var d = new AddOptionsForm(Path.Combine(dir, "folderA"));
        var fmt = Sandbox.Field<ComboBox>(d, "_fmt");
        var path = Sandbox.Field<TextBox>(d, "_out");
        // Switching format replaces the whole extension, so .tar.bz2 becomes .tar.gz rather than
        // .tar.bz2.tar.gz.
        foreach (var (i, name) in new[] { (4, "folderA.tar.bz2"), (3, "folderA.tar.gz"), (1, "folderA.7z"), (0, "folderA.zip") })
        {
            fmt.SelectedIndex = i;
            Assert.Equal(Path.Combine(dir, name), path.Text);
        }
        // ".v2" is not a format extension, so it is kept and .7z is appended.
        path.Text = Path.Combine(dir, "notes.v2");
        fmt.SelectedIndex = 1;
        Assert.Equal(Path.Combine(dir, "notes.v2.7z"), path.Text);
    });

    [Fact]
    public void HashFormComputesAndComparesPastedHashes() => Sandbox.OnUi(() =>
    {
        string file = Sandbox.Write(Path.Combine(Sandbox.TempDir(), "h.txt"), "hello\n");
        using var h = new HashForm(file);
        h.Show();
        Sandbox.Pump((Task)Sandbox.Call(h, "ComputeAsync")!);
        // MD5 and SHA-256 of the six bytes "hello\n".
        Assert.Equal("b1946ac92492d2347c6235b4d2611184", Sandbox.Field<TextBox>(h, "_md5").Text);
        Assert.Equal("5891b5b522d5df086d0ff0b110fbd9d21bb4fc7163af34d08286a2e846f6be03", Sandbox.Field<TextBox>(h, "_sha256").Text);
        var paste = Sandbox.Field<TextBox>(h, "_paste");
        // Upper case with dashes still matches, so the comparison ignores case and these
        // separators.
        paste.Text = "B1946AC9-2492D234-7C6235B4-D2611184";
        Assert.StartsWith("✔", Sandbox.Field<Label>(h, "_match").Text);
        paste.Text = "0000";
        Assert.StartsWith("✘", Sandbox.Field<Label>(h, "_match").Text);
    });

    [Fact]
    public void CompressWithProgressWindowDeletesSourcesWhenSetTo() => Sandbox.OnUi(() =>
    {
        string dir = Sandbox.TempDir();
        string src = Sandbox.Write(Path.Combine(dir, "src", "f.txt"), "data");
        string zip = Path.Combine(dir, "out.zip");
        AppConfig.DeleteSourceAfterCompress = true;
        // Default options with deletion on: afterwards the zip must hold src/f.txt and the src
        // folder must be gone.
        try { Assert.True(Ops.RunCompress(null!, new List<string> { Path.GetDirectoryName(src)! }, zip, new CompressOptions(), "正在压缩")); }
        finally { AppConfig.DeleteSourceAfterCompress = false; }
        Assert.Contains(SevenZipEngine.ListAsync(zip, null).Result, e => e.Path.Replace('\\', '/') == "src/f.txt");
        Assert.False(Directory.Exists(Path.GetDirectoryName(src)));
    });
}
