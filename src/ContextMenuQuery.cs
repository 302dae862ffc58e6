using Microsoft.Win32;

namespace ZipClean;

/// <summary>
/// Checks whether the per-user "*\shell" context-menu entry is registered.
/// </summary>
public static class ContextMenuQuery
{
    /// <summary>
    /// Any registry error counts as not installed.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\ZipClean");
            return rk != null;
        }
        catch { return false; }
    }
}
