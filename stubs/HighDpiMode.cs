// Stand-in for Application.SetHighDpiMode and HighDpiMode (.NET Core 3.0+ WinForms), which net48 lacks.
// On Windows 10 1703+ it calls user32!SetProcessDpiAwarenessContext; elsewhere it reports false.
using System.Runtime.InteropServices;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class HighDpiModeExtensions
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            // DPI_AWARENESS_CONTEXT 取值: -1 unaware, -2 system, -3 per monitor, -4 per monitor v2, -5 gdi scaled
            IntPtr ctx = mode switch
            {
                HighDpiMode.DpiUnaware => (IntPtr)(-1),
                HighDpiMode.SystemAware => (IntPtr)(-2),
                HighDpiMode.PerMonitor => (IntPtr)(-3),
                HighDpiMode.DpiUnawareGdiScaled => (IntPtr)(-5),
                _ => (IntPtr)(-4),
            };
            try { return Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDpiAwarenessContext(ctx); }
            catch { return false; }
        }
    }
}
