/*
 * Shows every entry returned by CtxMenu.Manageable as a card with a toggle switch, grouped under
 * one header per HostLabel. Single toggles, the bulk buttons and the one-click clean all write
 * through CtxMenu.SetEnabled and then call Mark, which keeps each matching row's item and switch
 * in step. The _rows list is the shared state: it ties each card to its item and name label, and
 * the filter, the status line and the background name fill-in all walk it. Any successful change
 * sets _dirty, which enables the Explorer restart button until a restart succeeds or the list is
 * reloaded.
 */
namespace ZipClean;

public sealed class CtxMenuForm : Form
{
    /// <summary>
    /// True once a change has been written since the last load or successful restart; it adds the
    /// restart hint to the status line and enables the restart button.
    /// </summary>
    private bool _dirty;

    private readonly FlowLayoutPanel _list = new();
    private readonly SearchBox _search = new();
    private readonly Label _status = new();
    private readonly FlatButton _btnReload = new();
    /// <summary>
    /// Holds cards only, in display order. Headers are in _list but not here, so UpdateStatus
    /// counts cards and not headers.
    /// </summary>
    private readonly List<(Control Row, CtxItem Item, Label NameLbl)> _rows = new();

    public CtxMenuForm()
    {
        Text = "右键菜单管理";
        ClientSize = new Size(880, 620);
        MinimumSize = new Size(700, 460);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft YaHei UI", 9f);
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        var title = new Label { Text = "右键菜单管理", Left = 18, Top = 14, AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), ForeColor = Theme.Text };
        var sub = new Label { Text = "关掉用不上的右键项 —— 菜单不再拖老长。「显示更多选项」里那些也管。免提权，随时可还原。",
            Left = 20, Top = 46, AutoSize = true, ForeColor = Theme.Sub };
        Controls.Add(title);
        Controls.Add(sub);

        // 工具行：搜索 + 操作按钮
        _search.Placeholder = "搜索名称 / 软件…";
        _search.Left = 20; _search.Top = 76; _search.Width = 260; _search.Height = 32;
        _search.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // Refilters on every keystroke; ApplyFilter reads the query from _search itself.
        _search.Inner.TextChanged += (_, _) => ApplyFilter();
        Controls.Add(_search);

        var btnClean = new FlatButton { Text = "一键清爽", Left = 366, Top = 76, Width = 96, Height = 32,
            Kind = BtnKind.Primary, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var btnAllOn = new FlatButton { Text = "全部开启", Left = 470, Top = 76, Width = 96, Height = 32,
            Kind = BtnKind.Secondary, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var btnAllOff = new FlatButton { Text = "全部关闭", Left = 572, Top = 76, Width = 96, Height = 32,
            Kind = BtnKind.Secondary, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var btnRestore = new FlatButton { Text = "恢复默认", Left = 674, Top = 76, Width = 96, Height = 32,
            Kind = BtnKind.Ghost, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnClean.Click += (_, _) => Clean();
        btnAllOn.Click += (_, _) => Bulk(true);
        btnAllOff.Click += (_, _) => Bulk(false);
        btnRestore.Click += (_, _) => Bulk(true);
        Controls.Add(btnClean);
        Controls.Add(btnAllOn);
        Controls.Add(btnAllOff);
        Controls.Add(btnRestore);

        _list.Left = 12;
        _list.Top = 118;
        // Keeps 12 px on each side and 56 px at the bottom for the status line and restart button.
        // With the 880×620 client size that is 856×446, and anchoring keeps these margins on
        // resize.
        _list.Width = ClientSize.Width - 24;
        _list.Height = ClientSize.Height - 118 - 56;
        _list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _list.FlowDirection = FlowDirection.TopDown;
        _list.WrapContents = false;
        _list.AutoScroll = true;
        _list.BackColor = Theme.Panel;
        _list.Padding = new Padding(6, 6, 6, 6);
        Controls.Add(_list);

        _status.Left = 20; _status.Top = ClientSize.Height - 44; _status.Width = 520; _status.Height = 24; _status.AutoSize = false;
        _status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _status.ForeColor = Theme.Sub;
        Controls.Add(_status);

        _btnReload.Text = "重启资源管理器";
        _btnReload.Width = 150;
        _btnReload.Height = 32;
        _btnReload.Kind = BtnKind.Secondary;
        _btnReload.Left = ClientSize.Width - 170;
        _btnReload.Top = ClientSize.Height - 48;
        _btnReload.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _btnReload.Click += (_, _) => DoReload();
        Controls.Add(_btnReload);

        // Builds the cards once at construction; LoadItems clears and rebuilds them and resets
        // _dirty.
        LoadItems();
    }

    private void LoadItems()
    {
        List<CtxItem> items;
        // If reading fails, the existing cards and _dirty stay as they were.
        try { items = CtxMenu.Manageable(); }
        catch (Exception e) { MessageBox.Show("读取右键菜单失败: " + e.Message, "七亿压缩", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

        // Suspended so that the panel lays out once at ResumeLayout instead of once per added
        // card.
        _list.SuspendLayout();
        _list.Controls.Clear();
        _rows.Clear();

        // Groups are sorted by key. Within a group, OrderBy(IsSystem) puts false first, so
        // third-party entries come before built-in ones, each part then sorted by Display.
        var groups = items.GroupBy(i => i.HostLabel).OrderBy(g => g.Key);
        foreach (var g in groups)
        {
            var ordered = g.OrderBy(i => i.IsSystem).ThenBy(i => i.Display).ToList();
            // The header reads like "key · 5 项". GroupHeader tags it "hdr", and ApplyFilter uses
            // that tag to find group boundaries.
            _list.Controls.Add(GroupHeader($"{g.Key}  ·  {ordered.Count} 项"));
            foreach (var it in ordered)
            {
                var row = BuildRow(it, out var nameLbl);
                _rows.Add((row, it, nameLbl));
                _list.Controls.Add(row);
            }
        }
        // Shown only when nothing was read. Its Tag is null, so ApplyFilter never hides it.
        if (items.Count == 0)
            _list.Controls.Add(new Label { Text = "没读到可管理的右键项。", AutoSize = true, ForeColor = Theme.Sub, Margin = new Padding(8) });
        _list.ResumeLayout();
        _dirty = false;
        UpdateStatus();

        // 卡片名称在后台解析，解析完再回填，别卡界面。
        ResolveNamesInBackground(items);
    }

    /// <summary>后台补全未命名右键项的名称（如 shellex 下的网盘控件），回 UI 线程更新卡片。</summary>
    private void ResolveNamesInBackground(List<CtxItem> items)
    {
        // Resolution runs off the UI thread and its errors are swallowed, so on failure the cards
        // keep the names they already show.
        Task.Run(() =>
        {
            try { CtxMenu.ResolveShellExNames(items); } catch { }
        }).ContinueWith(_ =>
        {
            try
            {
                // The form may have closed while the task ran, and BeginInvoke needs a live
                // handle; the surrounding try drops anything BeginInvoke throws.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // Updates the labels in place instead of rebuilding the cards, so switch and
                    // filter state are kept. Items with still-empty names are skipped.
                    foreach (var (_, it, nameLbl) in _rows)
                    {
                        if (string.IsNullOrEmpty(it.Display)) continue;
                        if (nameLbl.Text != it.Display) nameLbl.Text = it.Display;
                    }
                }));
            }
            catch { }
        });
    }

    private static Control GroupHeader(string text) => new Label
    {
        Text = text, AutoSize = true,
        Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
        ForeColor = Theme.Sub,
        Margin = new Padding(8, 12, 0, 4),
        Tag = "hdr",
    };

    private Control BuildRow(CtxItem it, out Label nameLbl)
    {
        // Tag holds the item, and ApplyFilter reads it back to match the card against the query.
        var row = new Panel { Width = _list.Width - 34, Height = 46, BackColor = Theme.ListBg, Margin = new Padding(6, 2, 6, 2), Tag = it };

        // The badge colour is hashed from Owner+Display. Its letter is the first character of
        // Owner, or of Display when Owner is empty, uppercased, and "?" if both are empty.
        var icon = new Label
        {
            Left = 10, Top = 10, Width = 26, Height = 26, TextAlign = ContentAlignment.MiddleCenter,
            BackColor = ColorFor(it.Owner + it.Display), ForeColor = Color.White,
            Text = First(it.Owner.Length > 0 ? it.Owner : it.Display),
            Font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold),
        };

        nameLbl = new Label
        {
            Left = 46, Top = 7, AutoSize = true,
            Text = it.Display,
            ForeColor = Theme.Text,
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
        };
        var where = (it.Machine ? "机器级 " : "用户级 ") + (it.IsSystem ? "· 系统自带" : "· 第三方");
        var owner = new Label
        {
            Left = 46, Top = 25, AutoSize = true,
            Text = it.Owner + "    " + where,
            ForeColor = Theme.Light,
            Font = new Font("Microsoft YaHei UI", 8f),
        };

        // Placed 56 px from the row's right edge (822 - 56 = 766 for an 856 px list); the Resize
        // handler below reapplies the same offset.
        var sw = new ToggleSwitch { On = it.Enabled, Top = 12, Left = row.Width - 56, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // ToggleSwitch flips On before raising Changed, so sw.On is already the requested state
        // here.
        sw.Changed += (_, _) => OnToggle(it, sw);

        row.Controls.Add(icon);
        row.Controls.Add(nameLbl);
        row.Controls.Add(owner);
        row.Controls.Add(sw);
        row.Resize += (_, _) => sw.Left = row.Width - 56;

        return row;
    }

    private void OnToggle(CtxItem it, ToggleSwitch sw)
    {
        // err is passed to the status line even on success, so any note returned with a successful
        // change is still shown.
        if (CtxMenu.SetEnabled(it, sw.On, out var err))
        {
            Mark(it, sw.On);
            _dirty = true;
            UpdateStatus(err);
        }
        else
        {
            // Flips the switch back to the item's unchanged state. Setting On does not raise
            // Changed, so this does not call OnToggle again.
            sw.On = !sw.On;
            UpdateStatus("改不了: " + err);
        }
    }

    /// <summary>
    /// Acts only on visible rows, meaning those matching the current search. Rows already in the
    /// target state are skipped, so ok counts real changes; a shellex row already updated through
    /// Mark for a shared CLSID is skipped the same way.
    /// </summary>
    private void Bulk(bool on)
    {
        Cursor = Cursors.WaitCursor;
        int ok = 0, fail = 0;
        foreach (var (row, it, _) in _rows)
        {
            if (!row.Visible) continue;
            if (it.Enabled == on) continue;
            if (CtxMenu.SetEnabled(it, on, out _)) { Mark(it, on); ok++; }
            else fail++;
        }
        Cursor = Cursors.Default;
        // The restart hint only appears when at least one entry actually changed.
        if (ok > 0) _dirty = true;
        UpdateStatus($"{(on ? "开启" : "关闭")} {ok} 项" + (fail > 0 ? $"，{fail} 项失败" : ""));
    }

    /// <summary>
    /// A shellex switch acts on every registration of its CLSID, so every row of that handler is
    /// updated with it.
    /// </summary>
    private void Mark(CtxItem it, bool on)
    {
        // Matches by reference, or for shellex items by CLSID ignoring case; && binds tighter than
        // ||, so the CLSID test applies only when both items are shellex.
        foreach (var (row, other, _) in _rows)
            if (other == it || it.Kind == "shellex" && other.Kind == "shellex" && other.Clsid.Equals(it.Clsid, StringComparison.OrdinalIgnoreCase))
            { other.Enabled = on; SyncToggle(row, on); }
    }

    /// <summary>
    /// Only the first ToggleSwitch in the row is set. Setting On does not raise Changed, so no
    /// further write happens.
    /// </summary>
    private static void SyncToggle(Control row, bool on)
    {
        foreach (Control c in row.Controls)
            if (c is ToggleSwitch t) { t.On = on; break; }
    }

    // ---------------- 清单 ----------------
    private static readonly HashSet<string> NeverClose = new(StringComparer.OrdinalIgnoreCase)
    {
        "open", "explore", "opennewprocess", "opennewtab", "opennewwindow", "play", "print", "printto", "runas",
        "New", "{D969A300-E7FF-11d0-A93B-00A0C90F2719}", "SendTo", "{7BA4C740-9E81-11CF-99D3-00AA004AE837}",
        "Open With", "{09799AFB-AD67-11d1-ABCD-00C04FC30936}", "CopyAsPathMenu", "{f3d06e7c-1e45-4a26-847e-f9fcdee59be0}",
        "EncryptionMenu", "Open With EncryptionMenu", "{A470F8CF-A1E8-4f65-8335-227475AA5C46}",
    };
    /// <summary>
    /// Built-in entries that Clean turns off, matched like NeverClose against the trimmed subkey
    /// name or the CLSID, ignoring case.
    /// </summary>
    private static readonly HashSet<string> SystemClutter = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sharing", "ModernSharing", "{f81e9010-6ea4-11ce-a7ff-00aa003ca9f6}", "{e2bf9676-5f8f-435c-97eb-11607a5bedf7}",
        "Library Location", "{3dad6c5d-2167-4cae-9914-f99e41c12cfa}", "PintoStartScreen",
        "{470C0EBD-5D73-4d58-9CED-E91E22E23282}", "{a2a9545d-a0c2-42b4-9708-a0b2badd77c8}", "pintohome",
        "Offline Files", "{474C98EE-CF3D-41f5-80E3-4AAB0AB04301}", "WorkFolders",
        "{E61BF828-5E63-4287-BEF1-60B1A4FDE0E3}", "LaunchWorkfoldersControl", "OfflineFilesLaunchSyncCenter",
    };

    /// <summary>
    /// Checks in this order: our own entries are never cleaned, then anything in NeverClose by name
    /// or CLSID is kept, then every third-party entry is cleaned, and built-in ones only if listed
    /// in SystemClutter. A third-party entry named "open" is therefore kept, because NeverClose is
    /// checked before IsSystem.
    /// </summary>
    private static bool ShouldClean(CtxItem it)
    {
        if (it.IsOurs) return false;
        var name = it.SubName.Trim();
        if (NeverClose.Contains(name) || NeverClose.Contains(it.Clsid)) return false;
        if (!it.IsSystem) return true;
        return SystemClutter.Contains(name) || SystemClutter.Contains(it.Clsid);
    }

    private void Clean()
    {
        Cursor = Cursors.WaitCursor;
        int ok = 0, fail = 0;
        // Unlike Bulk, this walks every row whether or not the search filter hides it.
        foreach (var (row, it, _) in _rows)
        {
            if (!it.Enabled) continue;                 // 已经关着的不用动
            if (!ShouldClean(it)) continue;
            if (CtxMenu.SetEnabled(it, false, out _)) { Mark(it, false); ok++; }
            else fail++;
        }
        Cursor = Cursors.Default;
        if (ok > 0) _dirty = true;
        UpdateStatus($"一键清爽: 关了 {ok} 项" + (fail > 0 ? $", {fail} 项没动成" : ""));
    }

    private void ApplyFilter()
    {
        var key = _search.Query.Trim();
        _list.SuspendLayout();
        Label? headerOfGroup = null;
        bool groupHasVisible = false;
        // Controls are walked in display order. A header's visibility is set only when the next
        // header or the end is reached, because only then is it known whether any row in its group
        // matched.
        foreach (Control c in _list.Controls)
        {
            if ((c.Tag as string) == "hdr")
            {
                if (headerOfGroup != null) headerOfGroup.Visible = groupHasVisible;
                headerOfGroup = (Label)c;
                groupHasVisible = false;
            }
            else
            {
                var it = c.Tag as CtxItem;
                // An empty query matches everything. Controls whose Tag is not a CtxItem, such as
                // the "nothing found" label, are always shown.
                var hit = it == null || (key.Length == 0 ||
                          it.Display.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                          it.Owner.Contains(key, StringComparison.OrdinalIgnoreCase));
                c.Visible = hit;
                if (hit) groupHasVisible = true;
            }
        }
        // Settles the last group, which has no following header to trigger the update.
        if (headerOfGroup != null) headerOfGroup.Visible = groupHasVisible;
        _list.ResumeLayout();
    }

    private void UpdateStatus(string? extra = null)
    {
        // With 40 cards, 6 of them off, this gives "共 40 项 · 已关闭 6 项".
        int off = _rows.Count(r => !r.Item.Enabled);
        var text = $"共 {_rows.Count} 项 · 已关闭 {off} 项";
        if (_dirty) text += " · 改完点右边「重启资源管理器」生效";
        if (!string.IsNullOrEmpty(extra)) text += "  ·  " + extra;
        _status.Text = text;
        // The restart button stays enabled only while there are changes that have not been
        // applied.
        _btnReload.Enabled = _dirty;
    }

    private void DoReload()
    {
        if (MessageBox.Show("临时重启一下资源管理器，让改动生效？（桌面会闪一下，属正常）",
                "七亿压缩", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        // On failure _dirty stays true, so the restart button stays enabled for another try.
        if (ClassicMenu.RestartExplorer())
        {
            _dirty = false;
            UpdateStatus("已重启资源管理器，改动已生效");
        }
        else
        {
            UpdateStatus("重启失败；可手动重启资源管理器或注销后生效");
        }
    }

    private static readonly Color[] Palette = new[]
    {
        Color.FromArgb(47, 107, 255), Color.FromArgb(18, 183, 106), Color.FromArgb(14, 165, 233),
        Color.FromArgb(139, 92, 246), Color.FromArgb(245, 158, 11), Color.FromArgb(239, 68, 68),
        Color.FromArgb(100, 116, 139), Color.FromArgb(42, 157, 143),
    };

    /// <summary>
    /// The uint cast keeps the index in 0..7 even for negative hash codes. String hash codes are
    /// randomised per process on .NET, so a given item's colour can differ between runs.
    /// </summary>
    private static Color ColorFor(string? s) => Palette[(uint)(s ?? "").GetHashCode() % Palette.Length];
    /// <summary>
    /// Returns the first character uppercased, or "?" for an empty string.
    /// </summary>
    private static string First(string s) => s.Length == 0 ? "?" : s.Substring(0, 1).ToUpperInvariant();
}
