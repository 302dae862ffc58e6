using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZipClean.Tests;

/// <summary>Shared helpers: temp folders, the machine-level registry redirected, the program started as a process.</summary>
internal static class Sandbox
{
    public static readonly int UpdatePort;
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static Sandbox()
    {
        // HKLM of Mono's registry goes to a folder of our own; HKCU follows HOME, which tests/run.sh points at a temp folder.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempDir());
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        UpdatePort = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Environment.SetEnvironmentVariable("ZC_UPDATE_BASE", $"http://127.0.0.1:{UpdatePort}");
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        // Mono's Windows Forms belongs to the thread that first used it, so every window of the tests
        // is made on one thread of our own; it binds to the display before any test hides DISPLAY.
        var jobs = UiJobs;   // the thread must not touch Sandbox's statics while this constructor runs
        new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true }.Start();
        OnUi(() => { using (new Form()) { } });
    }

    static readonly System.Collections.Concurrent.BlockingCollection<Action> UiJobs = new();

    /// <summary>Runs a test body that touches windows on the UI thread, and rethrows what it throws.</summary>
    public static void OnUi(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiJobs.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void Init() { }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "7ez-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static object? Call(object target, string name, params object?[] args)
    {
        var t = target as Type ?? target.GetType();
        var m = t.GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(target is Type ? null : target, args);
    }

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Any)!.GetValue(target)!;

    /// <summary>Starts the program itself (under mono where that is the runtime) with these arguments.</summary>
    public static Process Start(params string[] args)
    {
        string exe = typeof(Program).Assembly.Location;
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe) { UseShellExecute = false, RedirectStandardOutput = true };
        if (mono) psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>
    /// Waits for a task while pumping the window messages its continuations are posted to
    /// (a thread that has made a form carries the Windows Forms context, so .Result there would deadlock).
    /// </summary>
    public static T Pump<T>(Task<T> task)
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        bool ui = SynchronizationContext.Current is WindowsFormsSynchronizationContext;
        while (!task.IsCompleted && DateTime.UtcNow < until) { if (ui) Application.DoEvents(); Thread.Sleep(10); }
        if (!task.IsCompleted) throw new TimeoutException("task did not finish");
        return task.GetAwaiter().GetResult();
    }

    public static void Pump(Task task) => Pump(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

    public static string Run(params string[] args)
    {
        using var p = Start(args);
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), "program did not exit");
        return output;
    }
}
