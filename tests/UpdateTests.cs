/*
 * The tests start a Python update site that serves a version file and a 200,000-byte setup file
 * from a temporary folder, then call Updater and FeedbackDialog against it. The constructor finds
 * the script by walking up from the test output folder and publishes version 9.9. It then polls
 * CheckAsync until the server answers. Dispose kills the server, and one test calls it early so
 * that the site is down.
 */
using System.Diagnostics;

namespace ZipClean.Tests;

/// <summary>Updates and feedback against the update-site stand-in (stubs/update_site.py) on a loopback port.</summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder for the server to serve from.
    /// </summary>
    readonly string _site = Sandbox.TempDir();
    readonly Process _server;

    public UpdateTests()
    {
        Sandbox.Init();
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "update_site.py"))) root = Path.GetDirectoryName(root)!;
        File.WriteAllText(Path.Combine(_site, "setup.exe"), new string('s', 200_000));
        Publish("9.9");
        _server = Process.Start(new ProcessStartInfo("python3") { UseShellExecute = false, Arguments =
            $"\"{Path.Combine(root, "stubs", "update_site.py")}\" {Sandbox.UpdatePort} \"{_site}\"" })!;
        // Polls up to 100 times, 100 ms apart, about ten seconds in all, while the server starts
        // listening. A thrown check means the server is not up yet, and the first success ends the
        // loop.
        for (int i = 0; i < 100; i++) { try { Sandbox.Pump(Updater.CheckAsync()); break; } catch { Thread.Sleep(100); } }
    }

    /// <summary>
    /// Writes version.json with the given version, a relative download path and notes. Tests call
    /// it to change what the site advertises.
    /// </summary>
    void Publish(string version) => File.WriteAllText(Path.Combine(_site, "version.json"),
        $"{{\"version\":\"{version}\",\"url\":\"/setup.exe\",\"notes\":\"修复若干问题\"}}");

    /// <summary>
    /// Errors are ignored because Dispose may run twice: SiteDownIsAFailedCheckNotUpToDate calls it
    /// before xUnit does.
    /// </summary>
    public void Dispose() { try { _server.Kill(); _server.WaitForExit(); } catch { } }

    [Fact]
    public void NewerVersionIsFoundAndDownloadedWithProgress()
    {
        var info = Sandbox.Pump(Updater.CheckAsync());
        Assert.NotNull(info);
        Assert.Equal("9.9", info!.Version);
        // The relative url in version.json comes back resolved against Updater.Base.
        Assert.Equal(Updater.Base + "/setup.exe", info.Url);
        int pct = 0;
        string file = Sandbox.Pump(Updater.DownloadAsync(info.Url, new SyncProgress(p => pct = p.pct)));
        Assert.Equal(200_000, new FileInfo(file).Length);
        // SyncProgress runs the callback on the reporting thread, so pct holds the last report,
        // 100, once the download returns.
        Assert.Equal(100, pct);
    }

    [Fact]
    public void SameVersionMeansNoUpdate()
    {
        // Publishing the running version makes CheckAsync return null, meaning no update.
        Publish(Updater.CurrentVersion);
        Assert.Null(Sandbox.Pump(Updater.CheckAsync()));
    }

    [Fact]
    public void SiteDownIsAFailedCheckNotUpToDate() => Sandbox.OnUi(() =>
    {
        Dispose();
        // With the server gone, the check throws instead of returning null, which keeps a failed
        // check apart from being up to date.
        Assert.ThrowsAny<Exception>(() => Sandbox.Pump(Updater.CheckAsync()));
        // LastUpdateCheck is zeroed so the automatic check is due. After the failed check it must
        // still be zero, with the status text unchanged.
        AppConfig.LastUpdateCheck = 0;
        using var f = new MainForm(null);
        var status = Sandbox.Field<Label>(f, "_status");
        string before = status.Text;
        Sandbox.Pump((Task)Sandbox.Call(f, "CheckUpdatesAsync", false)!);   // the automatic check
        Assert.Equal(before, status.Text);
        Assert.Equal(0, AppConfig.LastUpdateCheck);
    });

    [Fact]
    public void CompareOrdersVersionsNumerically()
    {
        // Parts compare as numbers, so 1.10 is above 1.9 and 2 is below 10. A missing part equals
        // zero, and a non-numeric part such as x compares as zero.
        Assert.True(Updater.Compare("1.37.4", "1.37.3") > 0);
        Assert.True(Updater.Compare("1.10", "1.9") > 0);
        Assert.True(Updater.Compare("2", "10") < 0);
        Assert.Equal(0, Updater.Compare("1.2", "1.2.0"));
        Assert.Equal(0, Updater.Compare("1.x", "1.0"));
    }

    [Fact]
    public void FeedbackReachesTheSiteAndAnEmptyOneIsRefused() => Sandbox.OnUi(() =>
    {
        // SendAsync returns null on success and something non-null when it refuses, as it does for
        // the empty message.
        Assert.Null(Sandbox.Pump(FeedbackDialog.SendAsync("列表很好用", "me@example.com")));
        Assert.Contains("列表很好用", File.ReadAllText(Path.Combine(_site, "feedback.log")));
        Assert.NotNull(Sandbox.Pump(FeedbackDialog.SendAsync("", "")));

        using var dlg = new FeedbackDialog();
        dlg.Show();
        // Sending with empty fields shows a hint, keeps the dialog open and posts nothing, so the
        // log still holds only the first message.
        Sandbox.Pump((Task)Sandbox.Call(dlg, "SendClickAsync")!);
        Assert.Contains("请先写下", Sandbox.Field<Label>(dlg, "_hint").Text);
        Assert.Equal(DialogResult.None, dlg.DialogResult);
        Assert.Single(File.ReadAllLines(Path.Combine(_site, "feedback.log")));
    });

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the captured context, this calls back at once, so
    /// every report has been seen by the time the awaited download finishes.
    /// </summary>
    sealed class SyncProgress(Action<(int pct, long read)> report) : IProgress<(int pct, long read)>
    {
        public void Report((int pct, long read) value) => report(value);
    }
}
