using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZipClean;

/// <summary>文件关联: 用户级 ProgId, 列进各压缩扩展名的「打开方式」; 设为默认时备份原值, 卸载时还原。</summary>
public static class Assoc
{
    public const string ProgId = "7eZip.Archive";
    private const string BackupKey = @"Software\7eZip\AssocBackup";
    /// <summary>
    /// Stored in the backup when an extension had no default value. A missing backup value means
    /// "not backed up yet", so the two cases must stay distinct.
    /// </summary>
    private const string None = "\x01NOTEXIST";   // 原来没有默认值

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>on: 建 ProgId 并挂到每个扩展名的 OpenWithProgids; off: 还原默认值并删掉这一切。</summary>
    public static bool Apply(bool on)
    {
        // Any registry error returns false, and writes already made stay in place.
        try
        {
            var cu = Registry.CurrentUser;
            if (on)
            {
                // Everything goes under HKCU Software\Classes, so no administrator rights are
                // needed.
                using (var p = cu.CreateSubKey(@"Software\Classes\" + ProgId))
                {
                    p.SetValue(null, "七亿压缩 压缩文件");
                    using (var icon = p.CreateSubKey("DefaultIcon")) icon.SetValue(null, "\"" + ShellMenu.ExePath + "\",0");
                    using var cmd = p.CreateSubKey(@"shell\open\command");
                    cmd.SetValue(null, $"\"{ShellMenu.ExePath}\" \"%1\"");
                }
                foreach (var ext in MainForm.ArchiveExts)
                {
                    using var owp = cu.CreateSubKey($@"Software\Classes\{ext}\OpenWithProgids");
                    // Only the value name counts here. This lists the ProgId under Open with
                    // without taking over the extension's default.
                    owp.SetValue(ProgId, "", RegistryValueKind.String);
                }
            }
            else
            {
                // Restore the defaults first, so no extension is left pointing at the ProgId
                // deleted below.
                RestoreDefaults();
                foreach (var ext in MainForm.ArchiveExts)
                    using (var owp = cu.OpenSubKey($@"Software\Classes\{ext}\OpenWithProgids", true))
                        owp?.DeleteValue(ProgId, false);
                cu.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
            }
            // Runs on both branches, so Explorer picks up additions and removals alike.
            Notify();
            return true;
        }
        catch { return false; }
    }

    /// <summary>静默设为默认: 每个扩展名的默认值改成我们的 ProgId, 原值先备份 (只备份第一次的)。</summary>
    public static bool SetDefaultSilent()
    {
        // The ProgId must exist before any extension's default is pointed at it.
        if (!Apply(true)) return false;
        try
        {
            using var backup = Registry.CurrentUser.CreateSubKey(BackupKey);
            foreach (var ext in MainForm.ArchiveExts)
            {
                using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext);
                string? old = k.GetValue(null) as string;
                // Already ours. Skipping keeps a second call from backing up our own ProgId as the
                // original.
                if (old == ProgId) continue;
                // Only the first original per extension is kept. An absent default is saved as
                // None.
                if (backup.GetValue(ext) == null) backup.SetValue(ext, old ?? None);
                k.SetValue(null, ProgId);
            }
            Notify();
            return true;
        }
        catch { return false; }
    }

    /// <summary>先问 (OfferDefaultDialog), 点「设为默认」才改。</summary>
    public static bool OfferDefault(IWin32Window? owner)
    {
        using var dlg = new OfferDefaultDialog();
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
        return SetDefaultSilent();
    }

    /// <summary>打开 Windows 的「默认应用」设置页。</summary>
    public static void OpenDefaultApps()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Puts back each backed-up default, but only where the default is still our ProgId.
    /// </summary>
    private static void RestoreDefaults()
    {
        using var backup = Registry.CurrentUser.OpenSubKey(BackupKey);
        if (backup != null)
            foreach (var ext in backup.GetValueNames())
            {
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext, true);
                if (k == null || (k.GetValue(null) as string) != ProgId) continue;   // 用户后来自己改过的不动
                // A missing or non-string backup counts as None, so the default value is removed.
                string old = backup.GetValue(ext) as string ?? None;
                if (old == None) k.DeleteValue("", false); else k.SetValue(null, old);
            }
        // The whole backup goes, including skipped extensions, so a later SetDefaultSilent records
        // fresh originals.
        Registry.CurrentUser.DeleteSubKeyTree(BackupKey, false);
    }

    // SHCNE_ASSOCCHANGED: 让资源管理器刷新图标与关联
    private static void Notify() { try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { } }
}
