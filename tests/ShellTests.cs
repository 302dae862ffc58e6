/*
 * Each test drives the app's shell-integration code against a sandboxed registry, then reads the
 * raw keys back to check what was written, restored or left alone. The constructor resets the
 * sandbox before every test. The Value and Set helpers open and dispose a subkey on each call. The
 * menu, association and classic-menu tests check both applying and undoing. The CtxMenu tests seed
 * machine- or user-level entries and switch them off and on, either through CtxMenu.SetEnabled or
 * through the manager window. They check that switching writes user-level keys while the seeded
 * machine keys stay as they were.
 */
using Microsoft.Win32;

namespace ZipClean.Tests;

/// <summary>Shell integration against Mono's registry (HKCU under the test HOME, HKLM under MONO_REGISTRY_PATH).</summary>
public class ShellTests
{
    /// <summary>
    /// xUnit creates a fresh instance for every test method, so Sandbox.Init runs ahead of each
    /// test.
    /// </summary>
    public ShellTests() => Sandbox.Init();

    /// <summary>
    /// Returns null both when the subkey is missing and when the value is missing. A null name
    /// reads the key's default value, which is how most assertions here check a key's unnamed
    /// entry.
    /// </summary>
    static object? Value(RegistryKey root, string key, string? name = null)
    {
        using var k = root.OpenSubKey(key);
        return k?.GetValue(name);
    }

    /// <summary>
    /// Creates the subkey if needed and writes a string value. A null value is stored as an empty
    /// string, and a null name targets the default value, so Set(root, key, "x") makes "x" the
    /// key's default.
    /// </summary>
    static void Set(RegistryKey root, string key, string? value, string? name = null)
    {
        using var k = root.CreateSubKey(key);
        k.SetValue(name, value ?? "");
    }

    [Fact]
    public void RegisterWritesMenuAndAssociationAndUnregisterRemovesThem()
    {
        // Both calls are joined with &&, so the association step runs only if the menu step
        // returned true.
        Assert.True(ShellMenu.Apply(true) && Assoc.Apply(true));
        Assert.True(ContextMenuQuery.IsInstalled());
        // The verb commands are checked only by their endings, the argument flag and the quoted %1
        // placeholder, so the executable path in front of them does not matter.
        Assert.EndsWith("--add \"%1\"", (string)Value(Registry.CurrentUser, @"Software\Classes\*\shell\ZipClean\shell\01add\command")!);
        Assert.EndsWith("--quick \"%1\"", (string)Value(Registry.CurrentUser, @"Software\Classes\Directory\shell\ZipClean\shell\02quick\command")!);
        // Only the presence of the ProgId-named value under OpenWithProgids is checked, not its
        // data.
        Assert.NotNull(Value(Registry.CurrentUser, @"Software\Classes\.7z\OpenWithProgids", Assoc.ProgId));
        Assert.EndsWith("\"%1\"", (string)Value(Registry.CurrentUser, @"Software\Classes\" + Assoc.ProgId + @"\shell\open\command")!);

        Assert.True(ShellMenu.Apply(false) && Assoc.Apply(false));
        Assert.False(ContextMenuQuery.IsInstalled());
        // Reading through a missing subkey yields null, so this checks that the ProgId's class
        // key, or at least its default value, is gone after unregistering.
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\" + Assoc.ProgId));
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\.7z\OpenWithProgids", Assoc.ProgId));
    }

    [Fact]
    public void SetDefaultKeepsWhatItReplacedAndUnregisterGivesItBack()
    {
        // Seeds a prior handler for .zip so the test can see SetDefaultSilent replace it and
        // Apply(false) put it back.
        Set(Registry.CurrentUser, @"Software\Classes\.zip", "OldZip.Handler");
        Assert.True(Assoc.SetDefaultSilent());
        // The seeded handler is overwritten with the app's ProgId, and .rar, which had nothing,
        // gets the same ProgId.
        Assert.Equal(Assoc.ProgId, Value(Registry.CurrentUser, @"Software\Classes\.zip"));
        Assert.Equal(Assoc.ProgId, Value(Registry.CurrentUser, @"Software\Classes\.rar"));
        Assert.True(Assoc.Apply(false));
        Assert.Equal("OldZip.Handler", Value(Registry.CurrentUser, @"Software\Classes\.zip"));
        // .rar had no prior value, so undoing must leave nothing there rather than an empty or
        // leftover value.
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\.rar"));
    }

    [Fact]
    public void ClassicMenuIsAppliedRemovedAndRepairedOnStart()
    {
        // Apply(true) is expected to leave this subkey with an empty default value, and
        // Apply(false) to remove it.
        const string key = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";
        Assert.True(ClassicMenu.Apply(true, out var diag));
        // The diagnostic text returned through the out parameter names the subkey that was
        // written.
        Assert.Contains("InprocServer32", diag);
        Assert.Equal("", Value(Registry.CurrentUser, key));
        Assert.True(ClassicMenu.Apply(false, out _));
        Assert.Null(Value(Registry.CurrentUser, key));
        // The key was removed by the previous step, and with the setting on, Ensure must recreate
        // it. The finally block resets the setting even if Ensure throws, since AppConfig is
        // static state shared with other tests.
        AppConfig.ClassicMenu = true;
        try { ClassicMenu.Ensure(); } finally { AppConfig.ClassicMenu = false; }
        Assert.Equal("", Value(Registry.CurrentUser, key));
        // Removes the key again. Its result is not checked here.
        ClassicMenu.Apply(false, out _);
        Assert.False(ClassicMenu.RestartExplorer());   // no Explorer here
    }

    [Fact]
    public void MachineHandlerIsRegisteredAndCountsAsOurs()
    {
        // MachineExt registers the app's own handler at machine level: a ContextMenuHandlers entry
        // naming HandlerClsid, plus that CLSID's InprocServer32 key.
        Assert.True(ShellMenu.MachineExt(true));
        Assert.Equal(ShellMenu.HandlerClsid, Value(Registry.LocalMachine, @"Software\Classes\*\shellex\ContextMenuHandlers\7eZip"));
        Assert.NotNull(Value(Registry.LocalMachine, @"Software\Classes\CLSID\" + ShellMenu.HandlerClsid + @"\InprocServer32"));
        // Enumerate lists the handler flagged IsOurs and Machine. Manageable, the list the other
        // tests switch items from, excludes it.
        Assert.Contains(CtxMenu.Enumerate(), i => i.IsOurs && i.Machine && i.Clsid == ShellMenu.HandlerClsid);
        Assert.DoesNotContain(CtxMenu.Manageable(), i => i.Clsid == ShellMenu.HandlerClsid);
        // Unregistering removes the CLSID key itself, not just its InprocServer32 subkey.
        Assert.True(ShellMenu.MachineExt(false));
        Assert.Null(Value(Registry.LocalMachine, @"Software\Classes\CLSID\" + ShellMenu.HandlerClsid));
    }

    [Fact]
    public void MachineVerbIsBlockedAtUserLevelAndFoundAgainBySig()
    {
        // Seeds a machine-level verb with a display name and a command whose quoted executable
        // path yields the Owner.
        Set(Registry.LocalMachine, @"Software\Classes\*\shell\FooOpen", "用 Foo 打开");
        Set(Registry.LocalMachine, @"Software\Classes\*\shell\FooOpen\command", "\"/opt/foo/foo.exe\" \"%1\"");
        // The match ignores case because the registry here may return key names in lower case.
        var it = CtxMenu.Manageable().Single(i => i.SubName.Equals("FooOpen", StringComparison.OrdinalIgnoreCase));
        Assert.True(it.Machine && it.Enabled && !it.IsSystem);
        // Owner is the file name of the command's executable: foo.exe, taken from
        // "/opt/foo/foo.exe".
        Assert.Equal("foo.exe", it.Owner);
        // An unknown signature yields null instead of an item.
        Assert.Null(CtxMenu.Find("hklm-nosuch"));

        // Finding the item again by Sig shows that the signature alone identifies it. Switching a
        // machine verb off writes a LegacyDisable value into a user-level key at the same path.
        Assert.True(CtxMenu.SetEnabled(CtxMenu.Find(it.Sig)!, false, out _));
        Assert.NotNull(Value(Registry.CurrentUser, @"Software\Classes\*\shell\FooOpen", "LegacyDisable"));
        Assert.NotNull(Value(Registry.LocalMachine, @"Software\Classes\*\shell\FooOpen\command"));   // system key untouched
        // Find reflects the current registry state, so the item now comes back disabled.
        Assert.False(CtxMenu.Find(it.Sig)!.Enabled);
        // ListForScript emits each item's signature and state separated by a tab, with off for a
        // disabled item.
        Assert.Contains($"{it.Sig}\toff", CtxMenu.ListForScript());

        Assert.True(CtxMenu.SetEnabled(it, true, out _));
        // Switching back on clears the user-level entry, so reading it finds nothing.
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\*\shell\FooOpen"));
        Assert.True(CtxMenu.Find(it.Sig)!.Enabled);
    }

    [Fact]
    public void HandlerIsBlankedEverywhereWithABackupAndRestored()
    {
        // A handler registered at machine level with a display name and a DLL path, and the same
        // CLSID registered once more per user under a different host key.
        const string clsid = "{11111111-2222-3333-4444-555555555555}";
        const string machineRel = @"Software\Classes\*\shellex\ContextMenuHandlers\CloudDrive";
        const string userRel = @"Software\Classes\Directory\shellex\ContextMenuHandlers\CloudDrive";
        Set(Registry.LocalMachine, machineRel, clsid);
        Set(Registry.LocalMachine, @"Software\Classes\CLSID\" + clsid, "CloudDrive 扩展");
        Set(Registry.LocalMachine, @"Software\Classes\CLSID\" + clsid + @"\InprocServer32", "/opt/cloud/cloud.dll");
        Set(Registry.CurrentUser, userRel, clsid);   // the same handler registered once more, per user
        // The machine row is picked. Its Display comes from the CLSID key's default value.
        var it = CtxMenu.Manageable().Single(i => i.Machine && i.Clsid == clsid);
        Assert.Equal("CloudDrive 扩展", it.Display);
        // Dump lists each item under its signature in square brackets.
        Assert.Contains($"[{it.Sig}]", CtxMenu.Dump());

        Assert.True(CtxMenu.SetEnabled(it, false, out var note));
        // The note reports the number of entries blanked, 2 here: the machine entry shadowed at
        // user level, plus the existing per-user entry.
        Assert.Contains("2", note);
        // The machine entry is shadowed by an empty default value at the same path in the user
        // hive.
        Assert.Equal("", Value(Registry.CurrentUser, machineRel));
        Assert.Equal("", Value(Registry.CurrentUser, userRel));
        Assert.Equal(clsid, Value(Registry.LocalMachine, machineRel));   // system key untouched
        Assert.False(CtxMenu.Find(it.Sig)!.Enabled);

        Assert.True(CtxMenu.SetEnabled(it, true, out _));
        Assert.Null(Value(Registry.CurrentUser, machineRel));              // had no user value: removed
        Assert.Equal(clsid, Value(Registry.CurrentUser, userRel));         // had one: restored from the backup
        Assert.True(CtxMenu.Find(it.Sig)!.Enabled);
        // Backups of replaced user values are kept under this key and must all be gone once
        // everything is restored. A missing key counts as empty.
        using var backups = Registry.CurrentUser.OpenSubKey(@"Software\7eZip\CtxMenu");
        Assert.Empty(backups?.GetSubKeyNames() ?? Array.Empty<string>());
    }

    [Fact]
    public void UserHandlerStillListsWhenOffAndComesBack()
    {
        const string clsid = "{AAAAAAAA-1111-2222-3333-444444444444}";
        const string rel = @"Software\Classes\*\shellex\ContextMenuHandlers\FooShare";
        // A handler registered only per user, with a CLSID display name and a DLL path.
        Set(Registry.CurrentUser, rel, clsid);
        Set(Registry.CurrentUser, @"Software\Classes\CLSID\" + clsid, "FooShare 共享");
        Set(Registry.CurrentUser, @"Software\Classes\CLSID\" + clsid + @"\InprocServer32", "/opt/foo/share.dll");
        var it = CtxMenu.Manageable().Single(i => i.Clsid == clsid);
        Assert.True(CtxMenu.SetEnabled(it, false, out _));

        // The item is found again while off, to check that it stays listed with the same display
        // name and owner.
        var off = CtxMenu.Find(it.Sig)!;
        Assert.False(off.Enabled);
        Assert.Equal(("FooShare 共享", "share.dll"), (off.Display, off.Owner));
        Assert.Contains($"{it.Sig}\toff", CtxMenu.ListForScript());
        Assert.True(CtxMenu.SetEnabled(off, true, out _));
        // Switching on writes the CLSID back into the per-user entry.
        Assert.Equal(clsid, Value(Registry.CurrentUser, rel));
        Assert.True(CtxMenu.Find(it.Sig)!.Enabled);
    }

    [Fact]
    public void HandlerNamedByItsClsidIsOnUntilBlockedAndKeepsItsKey()
    {
        const string clsid = "{cccccccc-1111-2222-3333-444444444444}";   // Mono keeps key names in lower case
        const string rel = @"Software\Classes\Directory\shellex\ContextMenuHandlers\" + clsid;
        const string blocked = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
        using (Registry.CurrentUser.CreateSubKey(rel)) { }   // registered by its key name, with no default value
        var it = CtxMenu.Manageable().Single(i => i.Clsid == clsid);
        // A handler known only by its key name, with no default value, counts as on.
        Assert.True(it.Enabled);

        // For this kind of handler, switching off adds the CLSID as a named value under the
        // Blocked key.
        Assert.True(CtxMenu.SetEnabled(it, false, out _));
        Assert.NotNull(Value(Registry.CurrentUser, blocked, clsid));   // a blank default would not stop the shell
        Assert.False(CtxMenu.Find(it.Sig)!.Enabled);
        Assert.True(CtxMenu.SetEnabled(it, true, out _));
        Assert.Null(Value(Registry.CurrentUser, blocked, clsid));
        Assert.True(CtxMenu.Find(it.Sig)!.Enabled);
        using var k = Registry.CurrentUser.OpenSubKey(rel);
        Assert.NotNull(k);   // the user's own registration stays
    }

    [Fact]
    public void HandlerOnTwoPlacesSwitchesAllRowsAndSurvivesASecondBlock() => Sandbox.OnUi(() =>
    {
        const string clsid = "{BBBBBBBB-1111-2222-3333-444444444444}";
        // The same CLSID is registered at machine level under two host keys, giving two rows in
        // the window.
        foreach (var host in new[] { "*", "Directory" })
            Set(Registry.LocalMachine, $@"Software\Classes\{host}\shellex\ContextMenuHandlers\BarExt", clsid);
        using var f = new CtxMenuForm();
        // The form's private row list is read through Sandbox.Field and filtered to this CLSID's
        // rows.
        var rows = Sandbox.Field<List<(Control Row, CtxItem Item, Label NameLbl)>>(f, "_rows").Where(r => r.Item.Clsid == clsid).ToList();
        Assert.Equal(2, rows.Count);
        var sw = rows[0].Row.Controls.OfType<ToggleSwitch>().Single();
        // The switch is flipped first and OnToggle is then invoked directly, as a click would. The
        // other row's switch must follow, because both rows share one CLSID.
        sw.On = false;
        Sandbox.Call(f, "OnToggle", rows[0].Item, sw);
        Assert.False(rows[1].Row.Controls.OfType<ToggleSwitch>().Single().On);

        // The handler is blocked a second time while already off. Switching it on must still clear
        // the user-level entries on both hosts.
        Assert.True(CtxMenu.SetEnabled(rows[1].Item, false, out _));   // blocked once more
        Assert.True(CtxMenu.SetEnabled(rows[0].Item, true, out _));
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\*\shellex\ContextMenuHandlers\BarExt"));
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\Directory\shellex\ContextMenuHandlers\BarExt"));
    });

    [Fact]
    public void CtxSetFromTheCommandLineReportsItsResult()
    {
        // Seeds a machine verb on drives to switch through the command-line entry points.
        Set(Registry.LocalMachine, @"Software\Classes\Drive\shell\BarScan", "Bar 扫描");
        Set(Registry.LocalMachine, @"Software\Classes\Drive\shell\BarScan\command", "bar.exe %1");
        string sig = CtxMenu.Manageable().Single(i => i.SubName.Equals("BarScan", StringComparison.OrdinalIgnoreCase)).Sig;
        // Sandbox.Run runs the app with the given arguments and returns its output. A successful
        // set prints OK, the new state and the signature.
        Assert.StartsWith("OK off " + sig, Sandbox.Run("--ctx-set", sig, "off").Trim());
        Assert.Contains(sig + "\toff", Sandbox.Run("--ctx-list"));
        // An unknown signature is reported with NOTFOUND.
        Assert.StartsWith("NOTFOUND", Sandbox.Run("--ctx-set", "hkcu-0000000000", "on").Trim());
        Assert.Equal("", Sandbox.Run("--ctx-names", "{11111111-2222-3333-4444-555555555555}|/tmp").Trim());   // no COM here
    }

    [Fact]
    public void ManagerWindowSearchesAndSwitchesTheVisibleRows() => Sandbox.OnUi(() =>
    {
        // Two per-user folder verbs: one matched by the search text and one not.
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\BazTerm", "在此打开 Baz 终端");
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\BazTerm\command", "\"/opt/baz/baz\" \"%V\"");
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\QuxSync", "Qux 同步");
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\QuxSync\command", "/opt/qux/qux %1");
        using var f = new CtxMenuForm();
        // Show and DoEvents let the form process its pending window messages before its rows are
        // read.
        f.Show(); Application.DoEvents();
        var rows = Sandbox.Field<List<(Control Row, CtxItem Item, Label NameLbl)>>(f, "_rows");
        Assert.Contains(rows, r => r.Item.Display == "Qux 同步");
        // Only the Baz row stays visible for the search text "baz", so the match ignores case.
        Sandbox.Field<SearchBox>(f, "_search").Inner.Text = "baz";
        Assert.Equal(new[] { "在此打开 Baz 终端" }, rows.Where(r => r.Row.Visible).Select(r => r.Item.Display));

        Sandbox.Call(f, "Bulk", false);   // 全部关闭: only the rows the search shows
        Assert.NotNull(Value(Registry.CurrentUser, @"Software\Classes\Directory\shell\BazTerm", "LegacyDisable"));
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\Directory\shell\QuxSync", "LegacyDisable"));
        // The status line ends with the count switched off, 1 here.
        Assert.EndsWith("关闭 1 项", Sandbox.Field<Label>(f, "_status").Text);
        Sandbox.Call(f, "Clean");          // 一键清爽: third-party items, whatever the search
        Assert.NotNull(Value(Registry.CurrentUser, @"Software\Classes\Directory\shell\QuxSync", "LegacyDisable"));
        // Bulk(true) turns the visible rows back on, so BazTerm loses its LegacyDisable value.
        Sandbox.Call(f, "Bulk", true);
        Assert.Null(Value(Registry.CurrentUser, @"Software\Classes\Directory\shell\BazTerm", "LegacyDisable"));
    });
}
