using System.Runtime.InteropServices;
using System.Text;

namespace ZipClean;

/// <summary>
/// --ctx-names 子进程: 对每个 "CLSID|路径" 真的加载那个右键处理程序, 让它往空菜单里加项,
/// 读出第一项的文字, 打印 "CLSID&lt;TAB&gt;名称"。加载不了的什么也不打印 (父进程最多等 6 秒)。
/// </summary>
public static class ShellNameProbe
{
    [ComImport, Guid("000214E8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellExtInit
    {
        [PreserveSig] int Initialize(IntPtr pidlFolder, IntPtr pdtobj, IntPtr hkeyProgId);
    }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(IntPtr pici);
        [PreserveSig] int GetCommandString(UIntPtr idCmd, uint uType, IntPtr pReserved, IntPtr pszName, uint cchMax);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);
    [DllImport("shell32.dll")]
    private static extern int SHCreateDataObject(IntPtr pidlFolder, uint cidl, IntPtr[] apidl, IntPtr pdtInner, ref Guid riid, out IntPtr ppv);
    [DllImport("shell32.dll")]
    private static extern IntPtr ILFindLastID(IntPtr pidl);
    [DllImport("shell32.dll")]
    private static extern IntPtr ILClone(IntPtr pidl);
    [DllImport("shell32.dll")]
    private static extern bool ILRemoveLastID(IntPtr pidl);
    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr pv);
    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr hMenu);
    [DllImport("user32.dll")]
    private static extern int GetMenuItemCount(IntPtr hMenu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMenuString(IntPtr hMenu, uint uIDItem, StringBuilder lpString, int nMaxCount, uint uFlag);

    /// <summary>
    /// MF_BYPOSITION makes GetMenuString take an item index, not a command id.
    /// </summary>
    private const uint MF_BYPOSITION = 0x400, CMF_NORMAL = 0;

    public static void Run(List<string> args)
    {
        foreach (var a in args)
        {
            int bar = a.IndexOf('|');
            // Skips entries with no '|' or an empty CLSID part.
            if (bar <= 0) continue;
            // Split at the first '|' only, so the path part is kept whole.
            string clsid = a[..bar], path = a[(bar + 1)..];
            string? name = null;
            // One handler that throws does not stop the rest.
            try { name = Probe(clsid, path); } catch { }
            if (!string.IsNullOrWhiteSpace(name))
                try { Console.WriteLine(clsid + "\t" + name); } catch { }
        }
    }

    private static string? Probe(string clsid, string path)
    {
        // Braces are optional. A malformed CLSID throws here, and Run skips that entry.
        var type = Type.GetTypeFromCLSID(new Guid(clsid.Trim('{', '}')), false);
        if (type == null) return null;
        object? obj = null;
        IntPtr pidl = IntPtr.Zero, parent = IntPtr.Zero, dataObj = IntPtr.Zero, menu = IntPtr.Zero;
        try
        {
            // This loads the handler into this process, which is why probing runs in a separate
            // child process.
            obj = Activator.CreateInstance(type);
            // Both interfaces are needed. An object without one of them yields no name.
            if (obj is not IShellExtInit init || obj is not IContextMenu cm) return null;
            if (SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out _) != 0) return null;
            // parent is a copy of the full pidl with its last id removed, i.e. the containing
            // folder.
            parent = ILClone(pidl);
            ILRemoveLastID(parent);
            var iidDataObject = new Guid("0000010e-0000-0000-C000-000000000046");
            // A data object for the single item: the folder plus the item's last id, which still
            // points into pidl.
            if (SHCreateDataObject(parent, 1, new[] { ILFindLastID(pidl) }, IntPtr.Zero, ref iidDataObject, out dataObj) != 0) return null;
            if (init.Initialize(parent, dataObj, IntPtr.Zero) < 0) return null;
            menu = CreatePopupMenu();
            // Command ids 1 to 0x7FFF are offered to the handler.
            if (cm.QueryContextMenu(menu, 0, 1, 0x7FFF, CMF_NORMAL) < 0) return null;
            // A failed count returns -1, so the loop does not run.
            for (int i = 0; i < GetMenuItemCount(menu); i++)
            {
                var sb = new StringBuilder(256);
                if (GetMenuString(menu, (uint)i, sb, sb.Capacity, MF_BYPOSITION) <= 0) continue;
                // Removes '&' mnemonic markers and the text after a tab, e.g. "&Scan\tCtrl+S"
                // becomes "Scan".
                string text = sb.ToString().Replace("&", "").Trim();
                int tab = text.IndexOf('\t');
                if (tab >= 0) text = text[..tab].Trim();
                // The first item with any text wins. Separators read as empty and are passed over.
                if (text.Length > 0) return text;
            }
            return null;
        }
        finally
        {
            // Everything is freed even on an early return. The pidls came from shell32 and are
            // released with CoTaskMemFree.
            if (menu != IntPtr.Zero) DestroyMenu(menu);
            if (dataObj != IntPtr.Zero) Marshal.Release(dataObj);
            if (parent != IntPtr.Zero) CoTaskMemFree(parent);
            if (pidl != IntPtr.Zero) CoTaskMemFree(pidl);
            if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
        }
    }
}
