using Microsoft.Win32;

namespace ZipClean;

/// <summary>资源管理器右键菜单: 用户级的「七亿压缩」子菜单 (文件 / 文件夹), 以及机器级的右键处理程序登记。</summary>
public static class ShellMenu
{
    public const string HandlerClsid = "{7E9B2A61-5C4D-4E8F-B3A0-9D2E1F5C8A7B}";
    private const string Verb = "ZipClean";

    // (子键名, 菜单文字, 模式) —— 每个选中项各起一个进程, 由 SingleInstance 合并
    private static readonly (string Key, string Text, string Mode)[] FileItems =
    {
        ("01add", "添加到压缩包...", "add"),
        ("02quick", "压缩为 zip", "quick"),
        ("03smart", "智能解压", "extract-smart"),
        ("04here", "解压到当前文件夹", "extract-here"),
        ("05auto", "解压到同名文件夹", "extract-auto"),
        ("06to", "解压到...", "extract-to"),
        ("07open", "用七亿压缩打开", "open"),
        ("08shred", "文件粉碎", "shred"),
    };
    /// <summary>
    /// Uses the same keys as the file items, so shared entries keep their names.
    /// </summary>
    private static readonly (string Key, string Text, string Mode)[] FolderItems =
    {
        ("01add", "添加到压缩包...", "add"),
        ("02quick", "压缩为 zip", "quick"),
        ("08shred", "文件粉碎", "shred"),
    };

    /// <summary>
    /// The exe path is quoted wherever it is written to the registry.
    /// </summary>
    internal static string ExePath => Application.ExecutablePath;

    /// <summary>on: 写入用户级子菜单; off: 全部删掉。</summary>
    public static bool Apply(bool on)
    {
        try
        {
            // "*" is every file and "Directory" is every folder.
            foreach (var (host, items) in new[] { ("*", FileItems), ("Directory", FolderItems) })
            {
                string root = $@"Software\Classes\{host}\shell\{Verb}";
                // Always deleted first, so entries dropped from the arrays do not linger, and off
                // needs no separate path.
                Registry.CurrentUser.DeleteSubKeyTree(root, false);
                if (!on) continue;
                using var k = Registry.CurrentUser.CreateSubKey(root);
                k.SetValue("MUIVerb", "七亿压缩");
                k.SetValue("Icon", "\"" + ExePath + "\",0");
                // An empty SubCommands makes the entries come from the shell subkey below.
                k.SetValue("SubCommands", "");
                foreach (var (key, text, mode) in items)
                {
                    using var it = k.CreateSubKey(@"shell\" + key);
                    it.SetValue("MUIVerb", text);
                    using var cmd = it.CreateSubKey("command");
                    // Every selected item runs its own process with one quoted path.
                    // SingleInstance merges them.
                    cmd.SetValue(null, $"\"{ExePath}\" --{mode} \"%1\"");
                }
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>机器级: 登记右键处理程序 (CLSID + 各位置的 ContextMenuHandlers + Approved), 需要管理员。</summary>
    public static bool MachineExt(bool on)
    {
        try
        {
            // Writes to HKLM need administrator rights. Failures return false and may leave some
            // keys written.
            using var classes = Registry.LocalMachine.CreateSubKey(@"Software\Classes");
            using var approved = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved");
            // Directory\Background is the empty area inside a folder window.
            string[] hosts = { "*", "Directory", "Directory\\Background" };
            if (!on)
            {
                // The per-location entries are removed before the CLSID they refer to.
                foreach (var h in hosts) classes.DeleteSubKeyTree($@"{h}\shellex\ContextMenuHandlers\7eZip", false);
                classes.DeleteSubKeyTree(@"CLSID\" + HandlerClsid, false);
                approved.DeleteValue(HandlerClsid, false);
                return true;
            }
            // The DLL is expected beside the exe, and "." is used when the exe path has no
            // directory.
            string dll = Path.Combine(Path.GetDirectoryName(ExePath) ?? ".", "7eZipShell.dll");
            using (var ck = classes.CreateSubKey(@"CLSID\" + HandlerClsid))
            {
                ck.SetValue(null, "七亿压缩 右键菜单");
                using var ip = ck.CreateSubKey("InprocServer32");
                ip.SetValue(null, dll);
                ip.SetValue("ThreadingModel", "Apartment");
            }
            foreach (var h in hosts)
            {
                using var hk = classes.CreateSubKey($@"{h}\shellex\ContextMenuHandlers\7eZip");
                hk.SetValue(null, HandlerClsid);
            }
            approved.SetValue(HandlerClsid, "七亿压缩 右键菜单");
            return true;
        }
        catch { return false; }
    }
}
