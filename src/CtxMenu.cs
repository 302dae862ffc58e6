/*
 * Lists the context-menu entries registered under a fixed set of class locations, a set of ProgIDs
 * and each SystemFileAssociations type, in both the user and machine Classes hives, and turns them
 * off or on by writing only under HKCU. Hosts builds the location list. Enumerate walks that list
 * once per hive and passes each location to ScanVerbs and ScanShellEx, which build CtxItem records
 * with owner, display name, system flag and enabled state. SetEnabled applies or undoes the
 * user-level marks; for handlers it uses RegistrationsOf to find every registration of a CLSID and
 * SHA-1-named backups under BackupRoot, which ScanShellEx and RegistrationsOf also read back. Dump
 * and ListForScript turn the enumeration into text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace ZipClean;

/// <summary>
/// 右键菜单项的总览与开关.
///
/// 扫描所有能挂右键菜单的位置:
///  - 各类型 shell 动词     <X>\shell\<动词>
///  - 各类型处理程序        <X>\shellex\ContextMenuHandlers\<名>
/// 对每项判定它是谁的: 解析命令行 / InprocServer32 指向的文件 -> 程序名.
///
/// "关掉"只在用户级打标记, 不动系统键:
///  - 动词      在 HKCU 的同名动词键写 LegacyDisable, 打开时删掉该值.
///  - 处理程序  把该 CLSID 的所有登记处在 HKCU 写成空白默认值, 原值备份在 BackupRoot 下, 打开时按备份还原;
///              登记名本身就是 CLSID 的 (外壳按键名认, 空白挡不住), 在 HKCU 的 Blocked 名单里记下, 打开时删掉.
/// </summary>
public static class CtxMenu
{
    /// <summary>
    /// BlockedClsids treats value names under this key, in either hive, as disabled CLSIDs;
    /// SetEnabled adds and removes user-level entries here only for registrations named by the
    /// CLSID itself.
    /// </summary>
    const string BlockedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
    /// <summary>
    /// Relative to HKCU. Each blanked handler registration gets a subkey named by Hash of its
    /// Classes-relative path, and that subkey holds the original default value in "orig".
    /// </summary>
    const string BackupRoot = @"Software\7eZip\CtxMenu";

    /// <summary>
    /// Returns an HRESULT; ResolveIndirect accepts the buffer only when the result is 0 (S_OK).
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, uint cchOutBuf, nint ppvReserved);


    // ---------- 枚举 ----------

    static List<(string rel, string label)> Hosts()
    {
        // List order: fixed locations first, then ProgIDs, then the SystemFileAssociations types
        // found below.
        var list = new List<(string, string)>();
        list.AddRange(FixedHosts.Select(h => (h.rel, h.label)));
        list.AddRange(ProgIdHosts.Select(h => (h.rel, h.label)));
        // SystemFileAssociations 下各类型: 只收有 shell 树或处理程序的
        var ext = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The user hive is scanned first, then the machine hive; the ext set stops a type present
        // in both from being listed twice.
        foreach (bool machine in new[] { false, true })
        using (var classes = RegistryKey.OpenBaseKey(machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(@"Software\Classes"))
        using (var sfa = classes?.OpenSubKey("SystemFileAssociations"))
        {
            if (sfa is null) continue;
            foreach (string n in sfa.GetSubKeyNames())
            using (var k = sfa.OpenSubKey(n))
            {
                if (k is null) continue;
                // A type is kept only if it has a shell subkey or a ContextMenuHandlers subkey;
                // both probe keys are closed before the continue or the add.
                using (var sh = k.OpenSubKey("shell"))
                using (var hx = k.OpenSubKey(@"shellex\ContextMenuHandlers"))
                    if (sh is null && hx is null) continue;
                // For example, a subkey named .txt gives rel SystemFileAssociations\.txt and the
                // label "类型 .txt".
                string rel = @"SystemFileAssociations\" + n;
                if (ext.Add(rel)) list.Add((rel, "类型 " + n));
            }
        }
        return list;
    }

    /// <summary>枚举全部右键项 (用户级与机器级各扫一遍).</summary>
    public static List<CtxItem> Enumerate()
    {
        var items = new List<CtxItem>();
        // 先取完位置再开键: Mono 的注册表模拟里同一路径的键关掉一个, 别的句柄也跟着失效
        var hosts = Hosts();
        // Both Classes roots stay open for the whole scan: the user one is passed in for
        // user-level overrides, and the machine one for CLSID name lookups.
        using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(@"Software\Classes");
        using var hklmAll = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"Software\Classes");
        // Each location is scanned once per hive, so an entry registered in both hives yields two
        // items, one with Machine false and one with Machine true.
        foreach (bool machine in new[] { false, true })
        {
            var classes = machine ? hklmAll : hkcu;
            if (classes is null) continue;
            foreach (var (rel, label) in hosts)
            {
                // Skips locations missing from this hive; the probe key is closed before the scans
                // open their own subkeys.
                using (var hk = classes.OpenSubKey(rel)) if (hk is null) continue;
                ScanVerbs(classes, hkcu, rel, label, machine, items);
                ScanShellEx(classes, hkcu, hklmAll, rel, label, machine, items);
            }
        }
        return items;
    }

    /// <summary>可管理项: 全部右键项里除去我们自己的. 查看/开关/查找都走这套.</summary>
    public static List<CtxItem> Manageable() => Enumerate().Where(i => !i.IsOurs).ToList();

    /// <summary>
    /// Adds one "verb" item per subkey of host\shell in the given hive. The enabled state comes
    /// from LegacyDisable on the key itself or, for machine entries, on the same path under the
    /// user hive.
    /// </summary>
    static void ScanVerbs(RegistryKey classes, RegistryKey? hkcuClasses, string host, string label, bool machine, List<CtxItem> items)
    {
        using var shell = classes.OpenSubKey(host + @"\shell");
        if (shell is null) return;
        foreach (string verb in shell.GetSubKeyNames())
        {
            using var vk = shell.OpenSubKey(verb);
            if (vk is null) continue;
            // So a verb must have some subkey, such as command, or a SubCommands value to be
            // listed; values such as MUIVerb alone are not enough.
            if (vk.GetSubKeyNames().Length == 0 && vk.GetValue("SubCommands") is null) continue; // 既无子键也无子命令的空键
            using var cmdKey = vk.OpenSubKey("command");
            // A missing command key or value gives an empty cmd; Owner then becomes the no-command
            // label and OwnerPath stays empty.
            string cmd = (cmdKey?.GetValue(null) as string)?.Trim() ?? "";
            string exe = cmd.Length > 0 ? ExtractExe(cmd) : "";
            // Only the presence of LegacyDisable counts, not its data; SetEnabled writes it as an
            // empty string.
            bool disabled = vk.GetValue("LegacyDisable") is not null;
            // 机器级的, 看用户级有没有屏蔽
            if (!disabled && machine)
            {
                using var ov = hkcuClasses?.OpenSubKey(host + @"\shell\" + verb);
                disabled = ov?.GetValue("LegacyDisable") is not null;
            }
            // IsSystem falls back to the key's owner when the command path is not under the
            // Windows folder, and this also covers verbs with no command.
            items.Add(new CtxItem
            {
                Host = host, HostLabel = label, Kind = "verb", SubName = verb,
                RelPath = host + @"\shell\" + verb,
                Display = ParseVerb(verb, vk), Owner = cmd.Length > 0 ? OwnerOfExe(exe) : "(无命令)",
                OwnerPath = exe, Machine = machine, Enabled = !disabled,
                IsOurs = IsOursName(verb), IsSystem = IsSystemExe(exe) || KeyOwnerIsSystem(vk),
            });
        }
    }

    /// <summary>
    /// Adds one "shellex" item per registration under host\shellex\ContextMenuHandlers whose name
    /// or default value starts with a brace. The Blocked set is read once per call.
    /// </summary>
    static void ScanShellEx(RegistryKey classes, RegistryKey? hkcuClasses, RegistryKey? hklmClasses, string host, string label, bool machine, List<CtxItem> items)
    {
        using var sx = classes.OpenSubKey(host + @"\shellex\ContextMenuHandlers");
        if (sx is null) return;
        var blocked = BlockedClsids();
        foreach (string name in sx.GetSubKeyNames())
        {
            using var k = sx.OpenSubKey(name);
            // The value is trimmed, so a blank written by SetEnabled and a whitespace-only value
            // both read as empty.
            string dv = (k?.GetValue(null) as string ?? "").Trim();
            // 用户级被我们写成空白的登记处, 按备份里的原值认 (同 RegistrationsOf), 关着也列出来才开得回去
            if (dv.Length == 0 && !machine)
                using (var b = Registry.CurrentUser.OpenSubKey(BackupRoot + "\\" + Hash(host + @"\shellex\ContextMenuHandlers\" + name)))
                    if ((b?.GetValue("orig") as string)?.Trim() is { } o && o.StartsWith("{")) dv = o;
            // The name wins over the default value: a registration named {X} with default {Y} gets
            // Clsid {X}.
            string clsid = name.StartsWith("{") ? name : (dv.StartsWith("{") ? dv : "");
            if (clsid.Length == 0) continue; // 名和默认值都不是 CLSID 的项, 不碰
            if (!clsid.StartsWith("{")) clsid = "{" + clsid + "}";
            // 显示名优先用 CLSID 的默认值, 先查用户级再查机器级, 找到第一处就停
            string display = name;
            string owner = "", ownerPath = "";
            // The first hive that has a CLSID key settles both display and owner, even when that
            // key has no InprocServer32; the machine hive is not checked after that.
            foreach (var candidate in new[] { hkcuClasses, hklmClasses })
            {
                using var ck = candidate?.OpenSubKey(@"CLSID\" + clsid);
                if (ck is null) continue;
                if (ck.GetValue(null) is string nm && nm.Trim().Length > 0) display = nm.Trim();
                using var ip = ck.OpenSubKey("InprocServer32");
                if (ip?.GetValue(null) is string dll)
                {
                    // OwnerPath keeps the raw InprocServer32 value; OwnerOfExe strips quotes only
                    // for its own lookup and cache key.
                    ownerPath = dll; owner = OwnerOfExe(dll);
                }
                break;
            }
            // 已知的内建处理程序用中文常用名; 否则登记名的默认值是可读文字时用它
            if (KnownCtxNames.TryGetValue(clsid, out var builtin)) display = builtin;
            else if (display == name && dv.Length > 0 && !dv.StartsWith("{")) display = dv;
            // 屏蔽判定: Blocked 黑名单 (机器级或用户级) 里有, 或用户级同名登记的默认值写成了空白 (我们的用户级屏蔽);
            // 没有默认值不算空白: 登记名就是 CLSID 的处理程序本来就不写默认值
            bool userBlank = false; using (var hk = hkcuClasses?.OpenSubKey(host + @"\shellex\ContextMenuHandlers\" + name))
                userBlank = hk is not null && hk.GetValue(null) is string ub && ub.Length == 0;
            // An item counts as ours by its name, or when its CLSID equals ShellMenu.HandlerClsid
            // ignoring case.
            bool ours = IsOursName(name) || clsid.Equals(ShellMenu.HandlerClsid, StringComparison.OrdinalIgnoreCase);
            // Enabled is false when the CLSID is in either Blocked list or the user-level
            // registration of this name has an empty-string default. IsSystem is also true when no
            // InprocServer32 default was read, because owner and ownerPath then both stay empty.
            items.Add(new CtxItem
            {
                Host = host, HostLabel = label, Kind = "shellex", SubName = name,
                RelPath = host + @"\shellex\ContextMenuHandlers\" + name,
                Display = display, Owner = owner, OwnerPath = ownerPath, Machine = machine, Clsid = clsid, Enabled = !blocked.Contains(clsid.ToUpperInvariant()) && !userBlank,
                IsOurs = ours,
                IsSystem = IsSystemExe(ownerPath) || ownerPath.Length == 0 && owner.Length == 0,
            });
        }
    }

    /// <summary>是不是我们自己起的名 (7eZip... / 旧名 ZipClean...). 用它来滤掉自己的项.</summary>
    static bool IsOursName(string n) => n.Contains("7eZip", StringComparison.OrdinalIgnoreCase) || n.Contains("ZipClean", StringComparison.OrdinalIgnoreCase);

    /// <summary>命令/处理程序 指向 Windows 目录下的文件 = 系统内建功能.</summary>
    static bool IsSystemExe(string path)
    {
        // Blank paths never count as system.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (win.Length == 0) return false;   // 没有 Windows 目录 (Mono) 时不能拿空前缀去比
            // Quotes are stripped and the path is made absolute. Adding the separator after the
            // Windows folder stops a sibling folder whose name only begins with the Windows
            // folder's name from matching.
            string full = Path.GetFullPath(path.Trim().Trim('"'));
            // Any exception while normalizing the path counts as not system.
            return full.StartsWith(win + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>没有可判定的 exe 路径时, 用注册表键的属主兜底: TrustedInstaller 或 SYSTEM 所有 = 系统内建的.</summary>
    static bool KeyOwnerIsSystem(RegistryKey k)
    {
        try
        {
            // Reading the ACL can throw, for example when access is denied; that case counts as
            // not system.
            var acl = k.GetAccessControl();
            // The owner SID is translated to an account name, so the test matches names such as NT
            // SERVICE\TrustedInstaller or NT AUTHORITY\SYSTEM.
            string owner = acl.GetOwner(typeof(NTAccount))?.Value ?? "";
            return owner.Contains("TrustedInstaller", StringComparison.OrdinalIgnoreCase)
                || owner.EndsWith(@"\SYSTEM", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the union of value names from the machine and user Blocked keys, compared ignoring
    /// case; the unnamed default value is skipped.
    /// </summary>
    static HashSet<string> BlockedClsids()
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If a read fails partway, the names collected before the failure are still returned.
        try
        {
            // 机器级的, 加上用户级的 (登记名就是 CLSID 的处理程序由我们记在这里)
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using var bl = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(BlockedKey);
                if (bl is not null)
                    foreach (string v in bl.GetValueNames()) if (v.Length > 0) s.Add(v);
            }
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Matches against Manageable, so our own items can never be found by signature, and every call
    /// enumerates the registry again.
    /// </summary>
    public static CtxItem? Find(string sig)
        => Manageable().FirstOrDefault(i => string.Equals(i.Sig, sig, StringComparison.OrdinalIgnoreCase));

    /// <summary>对不在已知表里的处理程序, 起本程序的子进程 (--ctx-names) 按 CLSID 探出菜单上的真名并替换显示名.
    /// 文件夹类位置用临时目录探, 其余用临时文件探; 子进程最多等 6 秒, 超时就结束它.</summary>
    public static void ResolveShellExNames(List<CtxItem> items)
    {
        // Probes only handlers that have a brace CLSID and no entry in KnownCtxNames, so the
        // built-in names set by ScanShellEx are never overwritten.
        var todo = items.Where(i => i.Kind == "shellex" && !i.IsOurs && i.Clsid.StartsWith("{") && !KnownCtxNames.ContainsKey(i.Clsid)).ToList();
        if (todo.Count == 0) return;
        string probeFile, probeDir;
        try
        {
            // GetTempFileName creates an empty file, which is deleted in finally; the probe
            // directory is created or reused and is left in place.
            probeFile = Path.GetTempFileName();
            probeDir = Path.Combine(Path.GetTempPath(), "7eZipCtxProbe");
            Directory.CreateDirectory(probeDir);
        }
        catch { return; }
        try
        {
            // Runs this same executable, with no window, passing --ctx-names and one "CLSID|path"
            // argument per handler; results come back on standard output.
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add("--ctx-names");
            foreach (var it in todo)
            {
                // Folder-type locations get the probe directory so the handler is asked about a
                // folder; every other location gets the temp file.
                bool isDir = it.Host == "Directory" || it.Host == "Folder" || it.Host == "Directory\\Background" || it.Host == "Drive";
                psi.ArgumentList.Add(it.Clsid + "|" + (isDir ? probeDir : probeFile));
            }
            using var ps = Process.Start(psi);
            if (ps is null) return;
            // Reading starts before the wait, so a child that fills the output pipe cannot block
            // before it exits.
            var readTask = ps.StandardOutput.ReadToEndAsync();
            // After 6 seconds the child and its descendants are killed; whatever it already wrote
            // is still collected, with a further 2.5-second limit on the read.
            if (!ps.WaitForExit(6000)) { try { ps.Kill(true); } catch { } }
            string outStr = readTask.Wait(2500) ? readTask.Result : "";
            var byClsid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each line is expected to be "CLSID<TAB>name". Lines with no tab, or with the tab
            // first, are ignored, and a later line for the same CLSID replaces an earlier one.
            foreach (string ln in outStr.Split('\n'))
            {
                int t = ln.IndexOf('\t');
                if (t > 0) byClsid[ln[..t].Trim()] = ln[(t + 1)..].Trim();
            }
            // An empty name leaves Display as it was; the CLSID lookup ignores case.
            foreach (var it in todo)
                if (byClsid.TryGetValue(it.Clsid, out string? nm) && nm.Length > 0) it.Display = nm;
        }
        catch { }
        finally { try { File.Delete(probeFile); } catch { } }
    }

    // ---------- 开关 ----------

    public static bool SetEnabled(CtxItem it, bool on, out string note)
    {
        // Writes only under HKCU (Software\Classes, BlockedKey and BackupRoot), whichever hive the
        // item came from. A false result always comes with an error text in note.
        note = "";
        try
        {
            using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            string keyPath = @"Software\Classes\" + it.RelPath;

            if (it.Kind == "verb")
            {
                if (!on)
                {
                    // Disabling a verb creates the user-level key if it is missing; for a machine
                    // verb this is a new key holding only LegacyDisable, which ScanVerbs reads as
                    // the override.
                    using var k = hkcu.CreateSubKey(keyPath, true);
                    if (k is null) { note = "建键失败"; return false; }
                    k.SetValue("LegacyDisable", "", RegistryValueKind.String);
                    note = it.Machine ? "已用用户级屏蔽(不动系统键)" : "";
                    return true;
                }
                using var u = hkcu.OpenSubKey(keyPath, true);
                // A missing user key means there is no user-level mark to remove.
                if (u is null) return true;
                u.DeleteValue("LegacyDisable", false);
                // The key is deleted only when it is now empty, so a user-level verb with its own
                // command or values survives; the handle is closed before the tree is deleted.
                if (u.SubKeyCount == 0 && u.ValueCount == 0) { u.Close(); hkcu.DeleteSubKeyTree(keyPath, false); }
                return true;
            }

            // shellex: 同一个 CLSID 可能挂在多处, 所有登记处一起处理
            var regs = RegistrationsOf(it.Clsid);
            if (regs.Count == 0) regs.Add(it.RelPath); // 一处都没查到就按本项自己的位置
            // 登记名本身就是该 CLSID: 外壳不看默认值, 只能靠 Blocked 名单
            bool NamedByClsid(string rel) => rel.EndsWith("\\" + it.Clsid, StringComparison.OrdinalIgnoreCase);

            if (!on)
            {
                foreach (string rel in regs)
                {
                    // A blank default would not hide a registration named {X}, so {X} is added
                    // instead as an empty-string value under the user Blocked key.
                    if (NamedByClsid(rel))
                    {
                        using var bl = hkcu.CreateSubKey(BlockedKey, true);
                        bl?.SetValue(it.Clsid, "", RegistryValueKind.String);
                        continue;
                    }
                    // The backup name depends only on rel, so one registration path present in
                    // both hives shares a single backup.
                    string backupKey = BackupRoot + "\\" + Hash(rel);
                    using (var cur = hkcu.OpenSubKey(@"Software\Classes\" + rel))
                    {
                        // Only the user-level default is read. When the user key or its default is
                        // missing, the marker is stored instead, and enabling then deletes the
                        // user key rather than writing a value back; for a registration that
                        // exists only at machine level, this removes the blank key again.
                        string orig = cur?.GetValue(null) as string ?? "\x01NOTEXIST";
                        using var b = hkcu.CreateSubKey(backupKey, true);
                        // Already blocked: the first backup is kept, or it would hold our own blank.
                        if (b?.GetValue("orig") is null) b?.SetValue("orig", orig, RegistryValueKind.String);
                    }
                    // The empty default under the user path overrides the machine default in the
                    // merged view, and ScanShellEx reports it as userBlank.
                    using var blank = hkcu.CreateSubKey(@"Software\Classes\" + rel, true);
                    blank?.SetValue(null, "", RegistryValueKind.String);
                }
                // For example, a CLSID registered under both * and Directory gives regs.Count 2,
                // and the note reports 2 places.
                note = regs.Count > 1 ? $"该扩展挂在 {regs.Count} 处, 已全部屏蔽" : "";
                return true;
            }
            // Enabling first removes any user Blocked entry for this CLSID; machine Blocked
            // entries are left untouched.
            using (var bl = hkcu.OpenSubKey(BlockedKey, true)) bl?.DeleteValue(it.Clsid, false);
            foreach (string rel in regs)
            {
                string bk = BackupRoot + "\\" + Hash(rel);
                string orig = "\x01NOTEXIST";
                // With no backup key, orig stays the sentinel, and re-enabling deletes the
                // user-level key; a registration named by the CLSID was blocked through the Blocked
                // list instead, and its user-level key, if any, is the user's own.
                using (var b = hkcu.OpenSubKey(bk))
                {
                    if (b is null && NamedByClsid(rel)) continue;
                    orig = b?.GetValue("orig") as string ?? "\x01NOTEXIST";
                }
                // The marker means no user-level value existed before disabling, so the user key
                // that was created for the blank is removed; otherwise the saved default is
                // written back.
                if (orig == "\x01NOTEXIST")
                    hkcu.DeleteSubKeyTree(@"Software\Classes\" + rel, false);
                else
                {
                    using var r = hkcu.CreateSubKey(@"Software\Classes\" + rel, true);
                    r?.SetValue(null, orig, RegistryValueKind.String);
                }
                // The backup is removed after restoring, so the next disable takes a fresh backup.
                hkcu.DeleteSubKeyTree(bk, false);
            }
            return true;
        }
        catch (UnauthorizedAccessException) { note = "权限不足"; return false; }
        catch (Exception ex) { note = ex.Message; return false; }
    }

    /// <summary>某个 CLSID 实际挂在哪些处理程序名下 (用户级与机器级 Classes 的各位置及 CLSID\* 下都查).</summary>
    static List<string> RegistrationsOf(string clsid)
    {
        // Returns Classes-relative paths without a hive, with duplicates removed, so a
        // registration present in both hives appears once.
        var res = new List<string>();
        string want = clsid.Trim();
        // A name equal to the CLSID matches without its value being read.
        bool Match(RegistryKey hs, string name, string rel)
        {
            // 处理程序名本身就是该 CLSID 时不必读值
            if (name.Equals(want, StringComparison.OrdinalIgnoreCase)) return true;
            string v;
            using (var hk = hs.OpenSubKey(name)) v = (hk?.GetValue(null) as string)?.Trim() ?? "";
            // 已被我们写成空白的登记处, 按备份里的原值认, 打开时才还原得到
            if (v.Length == 0) using (var b = Registry.CurrentUser.OpenSubKey(BackupRoot + "\\" + Hash(rel))) v = (b?.GetValue("orig") as string)?.Trim() ?? "";
            return v.Equals(want, StringComparison.OrdinalIgnoreCase);
        }
        void ScanHost(RegistryKey classes, string host)
        {
            using var k = classes.OpenSubKey(host + @"\shellex\ContextMenuHandlers");
            if (k is null) return;
            foreach (string name in k.GetSubKeyNames()) if (Match(k, name, host + @"\shellex\ContextMenuHandlers\" + name)) res.Add(host + @"\shellex\ContextMenuHandlers\" + name);
        }
        var hosts = Hosts();
        foreach (bool machine in new[] { false, true })
        using (var classes = RegistryKey.OpenBaseKey(machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(@"Software\Classes"))
        {
            if (classes is null) continue;
            foreach (var (rel, _) in hosts) ScanHost(classes, rel);
            using var clsidHk = classes.OpenSubKey("CLSID");
            // Also scans ContextMenuHandlers under every CLSID subkey, so registrations kept under
            // a class's own key are found too.
            if (clsidHk is not null) foreach (string h in clsidHk.GetSubKeyNames()) ScanHost(classes, @"CLSID\" + h);
        }
        return res.Distinct().ToList();
    }

    /// <summary>
    /// Returns 40 lowercase hex characters of the SHA-1 of the UTF-8 path, for use as a key name.
    /// Case in the path changes the result, so differently cased spellings of one path get separate
    /// backups.
    /// </summary>
    static string Hash(string s)
    {
        using var sha1 = SHA1.Create();
        return Convert.ToHexString(sha1.ComputeHash(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    // ---------- 解析 ----------

    static string ParseVerb(string name, RegistryKey vk)
    {
        // The verb's default value comes before MUIVerb; when both are missing or blank, the
        // trimmed key name is shown.
        string? mui = (vk.GetValue(null) as string)?.Trim();
        if (string.IsNullOrEmpty(mui)) mui = (vk.GetValue("MUIVerb") as string)?.Trim();
        if (string.IsNullOrEmpty(mui)) return name.Trim();
        // Values starting with @ are resource references; if resolving one fails, the key name is
        // shown instead of the raw reference.
        if (mui.StartsWith("@"))
        {
            string? r = ResolveIndirect(mui);
            return r ?? name.Trim();
        }
        return mui;
    }

    /// <summary>
    /// "C:\Tools\a.exe" "%1" gives C:\Tools\a.exe, and a.exe %1 gives a.exe. An unquoted path
    /// containing spaces is cut at the first space, and a string whose opening quote is never
    /// closed is returned whole.
    /// </summary>
    static string ExtractExe(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith("\""))
        {
            int e = cmd.IndexOf('"', 1);
            return e > 0 ? cmd.Substring(1, e - 1) : cmd;
        }
        int sp = cmd.IndexOf(' ');
        return sp > 0 ? cmd.Substring(0, sp) : cmd;
    }

    /// <summary>
    /// Maps a trimmed path to its owner name, ignoring case, and is shared by all scans; _ownerLock
    /// guards only the lookup and the store, while the file is inspected outside the lock.
    /// </summary>
    static readonly Dictionary<string, string> _ownerCache = new(StringComparer.OrdinalIgnoreCase);
    static readonly object _ownerLock = new();

    static string OwnerOfExe(string exePath)
    {
        try
        {
            string path = exePath.Trim().Trim('"');
            if (path.Length == 0) return "";
            lock (_ownerLock)
                if (_ownerCache.TryGetValue(path, out string? c)) return c;
            string owner;
            // A path that does not exist as given, for example one with unexpanded environment
            // variables, falls back to its file name, and that result is cached too.
            if (!File.Exists(path))
                owner = Path.GetFileName(path);
            else
            {
                var vi = FileVersionInfo.GetVersionInfo(path);
                // Uses FileDescription first, then ProductName, then the file name.
                owner = !string.IsNullOrWhiteSpace(vi.FileDescription) ? vi.FileDescription!.Trim()
                      : !string.IsNullOrWhiteSpace(vi.ProductName) ? vi.ProductName!.Trim()
                      : Path.GetFileName(path);
            }
            lock (_ownerLock) _ownerCache[path] = owner;
            return owner;
        }
        catch { try { return Path.GetFileName(exePath); } catch { return ""; } }
    }

    /// <summary>间接资源串 (如 "@shell32.dll,-12710") -> 实际文字; 解析不了返回 null.</summary>
    static string? ResolveIndirect(string s)
    {
        try
        {
            // The buffer holds 512 characters. A non-zero result, or any exception such as a
            // failed native call, yields null.
            var sb = new StringBuilder(512);
            if (SHLoadIndirectString(s, sb, (uint)sb.Capacity, 0) == 0) return sb.ToString();
        }
        catch { }
        return null;
    }

    // ---------- 只给脚本/报告看的文字输出 ----------

    public static string Dump()
    {
        var all = Enumerate();
        // Both counts come from the full enumeration, before our own items are removed from the
        // list that gets printed.
        int oursN = all.Count(i => i.IsOurs); int sysN = all.Count(i => !i.IsOurs && i.IsSystem);
        var items = all.Where(i => !i.IsOurs).ToList();
        var sb = new StringBuilder();
        sb.AppendLine($"# 右键项 {items.Count} 项 (Windows 自带 {sysN} 项标【系统】; 我们自己的 {oursN} 项已过滤)");
        // Groups by HostLabel in ordinal key order; each group prints a header with its item
        // count.
        foreach (var g in items.GroupBy(i => i.HostLabel).OrderBy(g => g.Key))
        {
            sb.AppendLine();
            sb.AppendLine($"== {g.Key} ({g.Count()} 项) ==");
            // Within a group, enabled items come first, then non-system before system, then by
            // owner name.
            foreach (var i in g.OrderByDescending(x => x.Enabled).ThenBy(x => x.IsSystem).ThenBy(x => x.Owner))
                sb.AppendLine($"  [{(i.Enabled ? "开" : "关")}]{(i.IsSystem ? "【系统】" : "")} {i.Display}  ←  {i.Owner}   ({i.RootLabel}·{i.Kind}{(i.Machine ? ",需管理员" : "")}) [{i.Sig}]");
        }
        return sb.ToString();
    }

    public static string ListForScript()
    {
        // sig \t on/off \t 位置 \t 显示名 \t 属主
        var sb = new StringBuilder();
        // Writes one tab-separated line per manageable item, sorted by location label, then
        // non-system first, then display name; system items get a prefix in the location column.
        foreach (var i in Manageable().OrderBy(i => i.HostLabel).ThenBy(i => i.IsSystem).ThenBy(i => i.Display))
            sb.AppendLine($"{i.Sig}\t{(i.Enabled ? "on" : "off")}\t{(i.IsSystem ? "系统·" : "")}{i.HostLabel}\t{i.Display}\t{i.Owner}");
        return sb.ToString();
    }

    // ---------- 基础数据 (单一定义) ----------
    // 已知的 Windows 内建处理程序: CLSID -> 中文常用名.

    static readonly Dictionary<string, string> KnownCtxNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["{596AB062-B4D2-4215-9F74-E9109B0A8153}"] = "还原以前的版本",
        ["{f81e9010-6ea4-11ce-a7ff-00aa003ca9f6}"] = "授予访问权限（共享）",
        ["{e2bf9676-5f8f-435c-97eb-11607a5bedf7}"] = "授予访问权限（共享）",
        ["{3dad6c5d-2167-4cae-9914-f99e41c12cfa}"] = "包含到库中",
        ["{470C0EBD-5D73-4d58-9CED-E91E22E23282}"] = "固定到「开始」",
        ["{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}"] = "固定到「开始」",
        ["{90AA3A4E-1CBA-4233-B8BB-535773D48449}"] = "固定到任务栏",
        ["{f3d06e7c-1e45-4a26-847e-f9fcdee59be0}"] = "复制文件地址",
        ["{7BA4C740-9E81-11CF-99D3-00AA004AE837}"] = "发送到",
        ["{474C98EE-CF3D-41f5-80E3-4AAB0AB04301}"] = "始终脱机可用",
        ["{09799AFB-AD67-11d1-ABCD-00C04FC30936}"] = "打开方式",
        ["{A470F8CF-A1E8-4f65-8335-227475AA5C46}"] = "加密",
        ["{D969A300-E7FF-11d0-A93B-00A0C90F2719}"] = "新建",
        ["{09A47860-11B0-4DA5-AFA5-26D86198A780}"] = "使用 Microsoft Defender 扫描",
        ["{1d27f844-3a1f-4410-85ac-14651078412d}"] = "兼容性疑难解答",
        ["{E61BF828-5E63-4287-BEF1-60B1A4FDE0E3}"] = "始终脱机可用（工作文件夹）",
    };

    // 位置 = (相对键路径, 中文标签).
    static readonly (string rel, string label)[] FixedHosts =
    {
        ("*", "所有文件"),
        ("AllFilesystemObjects", "所有文件与文件夹"),
        ("Directory", "文件夹"),
        ("Directory\\Background", "文件夹/桌面 空白处"),
        ("Folder", "文件夹(含系统)"),
        ("Drive", "磁盘驱动器"),
        ("DesktopBackground", "桌面背景"),
    };

    /// <summary>
    /// ProgID keys whose verbs and handlers apply to the file types mapped to them. Hosts always
    /// includes these and FixedHosts, and Enumerate skips any that are missing from a hive.
    /// </summary>
    static readonly (string rel, string label)[] ProgIdHosts =
    {
        ("exefile", "程序 (.exe)"),
        ("lnkfile", "快捷方式 (.lnk)"),
        ("txtfile", "文本 (.txt)"),
        ("batfile", "批处理 (.bat)"),
        ("cmdfile", "命令脚本 (.cmd)"),
        ("regfile", "注册表 (.reg)"),
        ("inifile", "配置 (.ini)"),
    };
}
