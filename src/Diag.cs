/*
 * Log appends lines stamped with the time and the managed thread id, using a lock to serialise
 * writers; Reset truncates the file to a start marker. Both return at once unless On, which is
 * read once at type initialisation, and both swallow I/O errors.
 */
namespace ZipClean;

/// <summary>
/// 默认关闭的诊断日志。需要排查"弹窗/打包/解压卡住"这类现象时，
/// 设置环境变量 ZC_DIAG=1 再运行，日志写到 %TEMP%\zipclean-diag.log。
/// </summary>
internal static class Diag
{
    public static readonly bool On = Environment.GetEnvironmentVariable("ZC_DIAG") == "1";
    private static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zipclean-diag.log");
    private static readonly object Gate = new();

    public static void Log(string msg)
    {
        if (!On) return;
        try
        {
            lock (Gate)
                File.AppendAllText(Path, $"{DateTime.Now:HH:mm:ss.fff} [t{Environment.CurrentManagedThreadId}] {msg}\n");
        }
        catch { }
    }

    public static void Reset()
    {
        if (!On) return;
        try { File.WriteAllText(Path, $"{DateTime.Now:HH:mm:ss.fff} --- start ---\n"); } catch { }
    }
}
