using System.Diagnostics;
using Microsoft.Win32;

namespace ZipClean;

/// <summary>Win11 经典右键菜单: 用户级给 {86ca1aa0-...} 写一个空的 InprocServer32 覆盖, 资源管理器就不加载新菜单。</summary>
public static class ClassicMenu
{
    private const string Key = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

    /// <summary>
    /// diag describes the outcome on both paths. off removes the whole user-level CLSID key, not
    /// only InprocServer32.
    /// </summary>
    public static bool Apply(bool on, out string diag)
    {
        try
        {
            if (on)
            {
                using var k = Registry.CurrentUser.CreateSubKey(Key + @"\InprocServer32");
                // Must be an empty string rather than an absent value, because Ensure checks for
                // exactly "".
                k.SetValue(null, "", RegistryValueKind.String);
                diag = "已写入 HKCU\\" + Key + "\\InprocServer32";
            }
            else
            {
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                diag = "已删除 HKCU\\" + Key;
            }
            return true;
        }
        catch (Exception ex) { diag = "失败: " + ex.Message; return false; }
    }

    /// <summary>每次启动的修复: 设置里开着而覆盖键不在 (被系统更新/清理软件删了) 就重新写上。</summary>
    public static void Ensure()
    {
        if (!AppConfig.ClassicMenu) return;
        using (var k = Registry.CurrentUser.OpenSubKey(Key + @"\InprocServer32"))
            if (k != null && (k.GetValue(null) as string) == "") return;
        Apply(true, out _);
    }

    /// <summary>结束并重新启动 explorer.exe; 返回是否重启成功。</summary>
    public static bool RestartExplorer()
    {
        try
        {
            foreach (var p in Process.GetProcessesByName("explorer"))
                using (p) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // Returns false here after the processes have already been ended.
            if (!File.Exists(exe)) return false;
            return Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }) != null;
        }
        catch { return false; }
    }
}
