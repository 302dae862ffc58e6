namespace ZipClean;

public enum CliMode
{
    /// <summary>
    /// Normal comes first, so a fresh CliRequest means "plain window".
    /// </summary>
    Normal, Open, Add, Quick, ExtractHere, ExtractAuto, ExtractSmart, ExtractTo, Shred,
    Register, Unregister, RegisterExt, UnregisterExt, SetDefault, OfferDefault, OpenDefaults,
    SetClassicMenu, CtxUi, CtxDump, CtxList, CtxSet, CtxNames,
}

/// <summary>一次启动要做的事: 模式 + 其后的路径/参数。</summary>
public sealed class CliRequest
{
    public CliMode Mode { get; set; }
    public List<string> Paths { get; set; } = new();
}

public static class Cli
{
    /// <summary>
    /// Lookup ignores case: "--ADD" and "--add" both map to Add.
    /// </summary>
    private static readonly Dictionary<string, CliMode> Flags = new(StringComparer.OrdinalIgnoreCase)
    {
        ["open"] = CliMode.Open, ["add"] = CliMode.Add, ["quick"] = CliMode.Quick,
        ["extract-here"] = CliMode.ExtractHere, ["extract-auto"] = CliMode.ExtractAuto,
        ["extract-smart"] = CliMode.ExtractSmart, ["extract-to"] = CliMode.ExtractTo, ["shred"] = CliMode.Shred,
        ["register"] = CliMode.Register, ["unregister"] = CliMode.Unregister,
        ["register-ext"] = CliMode.RegisterExt, ["unregister-ext"] = CliMode.UnregisterExt,
        ["set-default"] = CliMode.SetDefault, ["offer-default"] = CliMode.OfferDefault,
        ["open-defaults"] = CliMode.OpenDefaults, ["classic-menu"] = CliMode.SetClassicMenu,
        ["ctx-ui"] = CliMode.CtxUi, ["ctx-dump"] = CliMode.CtxDump, ["ctx-list"] = CliMode.CtxList,
        ["ctx-set"] = CliMode.CtxSet, ["ctx-names"] = CliMode.CtxNames,
    };

    /// <summary>
    /// 第一个参数去掉前导 "--" 或 "/" 后是已知模式 → 该模式, 其余为它的路径/值;
    /// 没有参数 → 普通窗口; 否则全部当作要打开的路径。从不抛异常。
    /// </summary>
    public static CliRequest Parse(string[]? args)
    {
        var req = new CliRequest();
        try
        {
            // Blank arguments are dropped before the first one is checked, so { "", "--add", "a" }
            // is Add with path "a".
            var list = (args ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            if (list.Count == 0) return req;
            string first = list[0].Trim();
            // "--add" and "/add" become "add", and a bare "add" also matches. "/tmp/x" becomes
            // "tmp/x", which is not a flag.
            string flag = first.StartsWith("--") ? first[2..] : first.StartsWith("/") ? first[1..] : first;
            if (Flags.TryGetValue(flag, out var mode)) { req.Mode = mode; list.RemoveAt(0); }
            else req.Mode = CliMode.Open;
            // Surrounding quotes are stripped, e.g. "\"C:\\a b.zip\"" becomes C:\a b.zip.
            req.Paths = list.Select(a => a.Trim().Trim('"')).ToList();
        }
        catch { req.Mode = CliMode.Normal; req.Paths = new(); }
        return req;
    }
}

/// <summary>能不能弹界面: Windows 桌面会话, 或有显示器的 X/Wayland 会话。</summary>
public static class Session
{
    /// <summary>
    /// On Windows this uses UserInteractive. Elsewhere, any non-empty DISPLAY or WAYLAND_DISPLAY
    /// counts.
    /// </summary>
    public static bool Interactive =>
        Environment.OSVersion.Platform == PlatformID.Win32NT
            ? Environment.UserInteractive
            : !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ||
              !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
}

/// <summary>命令行调用轨迹, 追加到 %TEMP%\7ezip-cli.log; 写失败不管。</summary>
internal static class CliTrace
{
    /// <summary>
    /// This field hides System.IO.Path inside the class, hence the fully qualified calls.
    /// </summary>
    private static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "7ezip-cli.log");

    public static void Log(string msg)
    {
        // The time and PID prefix separates lines from the several processes one multi-select
        // starts.
        try { File.AppendAllText(Path, $"{DateTime.Now:HH:mm:ss.fff} [pid {System.Diagnostics.Process.GetCurrentProcess().Id}] {msg}\n"); }
        catch { }
    }
}
