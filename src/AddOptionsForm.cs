/*
 * Modal dialog that collects the archive format, compression level, password, name-encryption
 * flag, volume size and output path. The constructor restores the last format and level from
 * AppConfig and proposes an output path from the given base name. Changing the format rewrites the
 * path's extension. On 确定, Commit checks the path, adds the extension, settles any existing-file
 * conflict through Ops.ResolveArchiveConflict, fills Options and OutputPath, and saves the chosen
 * format and level. Callers should read Options and OutputPath only after the dialog returns OK.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZipClean;

public sealed class AddOptionsForm : Form
{
    public CompressOptions Options { get; private set; } = new();
    public string OutputPath { get; private set; } = "";

    /// <summary>
    /// Each entry pairs the combo text with its format and extension. Combo indexes match array
    /// indexes, so the order here is the order of the drop-down.
    /// </summary>
    private static readonly (string Name, ArchiveFormat Fmt, string Ext)[] Formats =
    {
        ("ZIP  (.zip) — 兼容最好", ArchiveFormat.Zip, ".zip"),
        ("7z  (.7z) — 压缩比更高", ArchiveFormat.SevenZip, ".7z"),
        ("tar  (.tar)", ArchiveFormat.Tar, ".tar"),
        ("tar.gz  (.tar.gz)", ArchiveFormat.TarGz, ".tar.gz"),
        ("tar.bz2  (.tar.bz2)", ArchiveFormat.TarBz2, ".tar.bz2"),
        ("tar.xz  (.tar.xz)", ArchiveFormat.TarXz, ".tar.xz"),
        ("gzip  (.gz)", ArchiveFormat.Gz, ".gz"),
        ("bzip2  (.bz2)", ArchiveFormat.Bz2, ".bz2"),
        ("xz  (.xz)", ArchiveFormat.Xz, ".xz"),
    };

    /// <summary>
    /// Indexed the same way as the level combo; AppConfig.LastLevel stores an index into this
    /// array, not the enum value.
    /// </summary>
    private static readonly (string Name, CompressLevel Lv)[] Levels =
    {
        ("仅存储 (最快, 不压缩)", CompressLevel.Store),
        ("最快", CompressLevel.Fastest),
        ("较快", CompressLevel.Fast),
        ("标准", CompressLevel.Normal),
        ("较好", CompressLevel.Better),
        ("极限 (最慢, 最小)", CompressLevel.Ultra),
    };

    private readonly ComboBox _fmt = new();
    private readonly ComboBox _lvl = new();
    private readonly TextBox _pwd = new();
    private readonly CheckBox _encNames = new();
    private readonly TextBox _out = new();
    private readonly TextBox _vol = new();
    private readonly ComboBox _volPreset = new();

    public AddOptionsForm(string defaultBase)
    {
        Text = "添加到压缩包";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(470, 312);
        Font = new Font("Microsoft YaHei UI", 9F);
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        int x = 14, y = 18, labW = 76, cw = 360;

        Controls.Add(new Label { Text = "压缩格式", Left = x, Top = y + 3, Width = labW });
        _fmt.Left = x + labW; _fmt.Top = y; _fmt.Width = cw;
        _fmt.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var f in Formats) _fmt.Items.Add(f.Name);
        // FindIndex gives -1 when the saved name matches no format, for example the default empty
        // LastFormat, and Math.Max turns that into 0, which is ZIP.
        _fmt.SelectedIndex = Math.Max(0, Array.FindIndex(Formats, f => f.Fmt.ToString() == AppConfig.LastFormat));
        Controls.Add(_fmt);
        y += 32;

        Controls.Add(new Label { Text = "压缩级别", Left = x, Top = y + 3, Width = labW });
        _lvl.Left = x + labW; _lvl.Top = y; _lvl.Width = cw;
        _lvl.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var l in Levels) _lvl.Items.Add(l.Name);
        // A stored level outside 0..5 is clamped; the default LastLevel of 3 selects 标准 (Normal).
        _lvl.SelectedIndex = Math.Clamp(AppConfig.LastLevel, 0, Levels.Length - 1);
        Controls.Add(_lvl);
        y += 32;

        Controls.Add(new Label { Text = "密码", Left = x, Top = y + 3, Width = labW });
        _pwd.Left = x + labW; _pwd.Top = y; _pwd.Width = cw;
        _pwd.UseSystemPasswordChar = true;
        _pwd.PlaceholderText = "(留空 = 不加密)";
        Controls.Add(_pwd);
        y += 28;

        _encNames.Text = "同时加密文件名 (仅 7z 格式有效)";
        _encNames.Left = x + labW; _encNames.Top = y; _encNames.Width = cw;
        _encNames.Checked = true;
        Controls.Add(_encNames);
        y += 32;

        Controls.Add(new Label { Text = "分卷大小", Left = x, Top = y + 3, Width = labW });
        _volPreset.Left = x + labW; _volPreset.Top = y; _volPreset.Width = 130;
        _volPreset.DropDownStyle = ComboBoxStyle.DropDownList;
        _volPreset.Items.AddRange(new object[] { "不分卷", "10m", "100m", "650m", "1g" });
        _volPreset.SelectedIndex = 0;
        _vol.Left = x + labW + 138; _vol.Top = y; _vol.Width = cw - 138;
        _vol.PlaceholderText = "自定义如 200m";
        Controls.Add(_volPreset); Controls.Add(_vol);
        y += 32;

        Controls.Add(new Label { Text = "保存到", Left = x, Top = y + 3, Width = labW });
        _out.Left = x + labW; _out.Top = y; _out.Width = cw - 56;
        Controls.Add(_out);
        // Left = 14 + 76 + 360 - 52 = 398, so the button's right edge at 450 lines up with the
        // combo boxes. The path box, 304 wide, ends at 394.
        var browse = new FlatButton { Text = "...", Left = x + labW + cw - 52, Top = y - 2, Width = 52, Height = 29, Kind = BtnKind.Secondary };
        browse.Click += (_, _) =>
        {
            using var dlg = new SaveFileDialog
            {
                FileName = Path.GetFileName(_out.Text),
                InitialDirectory = Path.GetDirectoryName(_out.Text) ?? "",
                Filter = "压缩包|*" + CurrentExt() + "|所有文件|*.*",
            };
            // The filter offers the extension of the format selected when the dialog opens.
            if (dlg.ShowDialog(this) == DialogResult.OK) _out.Text = dlg.FileName;
        };
        Controls.Add(browse);
        y += 44;

        var ok = new FlatButton { Text = "确定", Left = x + cw - 172, Top = y, Width = 88, Height = 32, Kind = BtnKind.Primary };
        var cancel = new FlatButton { Text = "取消", Left = x + cw - 74, Top = y, Width = 88, Height = 32, Kind = BtnKind.Secondary, DialogResult = DialogResult.Cancel };
        // OK is given only after validation and the conflict prompt pass; a modal form closes as
        // soon as it has a result (at once under Mono), so a failed 确定 leaves the dialog open.
        ok.Click += (_, _) => { if (Commit()) DialogResult = DialogResult.OK; };
        Controls.Add(ok); Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;

        // For a base of C:\data\photos, dir is C:\data and stem is photos, giving
        // C:\data\photos.zip under ZIP. A root such as C:\ has no file name, so the stem falls
        // back to "archive".
        string dir = Path.GetDirectoryName(defaultBase) is { Length: > 0 } d ? d : Environment.CurrentDirectory;
        string stem = Path.GetFileName(defaultBase);
        if (string.IsNullOrEmpty(stem)) stem = "archive";
        _out.Text = Path.Combine(dir, stem + CurrentExt());
        // Subscribed after the initial selection and path are set, so the restored format does not
        // trigger a rename.
        _fmt.SelectedIndexChanged += (_, _) =>
        {
            // When the current path has no directory part (null), the directory from the
            // constructor is reused.
            var d2 = Path.GetDirectoryName(_out.Text) ?? dir;
            // The whole format extension is swapped, longest first, so "a.tar.gz" becomes "a" and not
            // "a.tar"; a name without a format extension keeps its name and gets the new one.
            var s = Path.GetFileName(_out.Text);
            var old = Formats.Select(f => f.Ext).OrderByDescending(e => e.Length).FirstOrDefault(e => s.EndsWith(e, StringComparison.OrdinalIgnoreCase));
            if (old != null) s = s.Substring(0, s.Length - old.Length);
            // A name that was only an extension, such as ".zip", falls back to the constructor's
            // stem.
            if (string.IsNullOrEmpty(s)) s = stem;
            _out.Text = Path.Combine(d2, s + CurrentExt());
            _encNames.Enabled = Formats[_fmt.SelectedIndex].Fmt == ArchiveFormat.SevenZip;
        };

        ApplyTheme();
    }

    /// <summary>
    /// Only direct children of the form are recolored; the FlatButtons match none of the cases and
    /// keep their own colors.
    /// </summary>
    private void ApplyTheme()
    {
        BackColor = Theme.Bg; ForeColor = Theme.Text;
        foreach (Control c in Controls)
        {
            if (c is Label l) { l.ForeColor = Theme.Text; l.BackColor = Color.Transparent; }
            else if (c is TextBox t) { t.BackColor = Theme.InputBg; t.ForeColor = Theme.Text; }
            else if (c is ComboBox cb) { cb.BackColor = Theme.InputBg; cb.ForeColor = Theme.Text; }
            else if (c is CheckBox ch) { ch.ForeColor = Theme.Text; ch.BackColor = Color.Transparent; }
        }
    }

    /// <summary>
    /// Depends on _fmt having a valid selection, which the constructor sets before the first call.
    /// </summary>
    private string CurrentExt() => Formats[_fmt.SelectedIndex].Ext;

    /// <summary>
    /// Returns false without touching Options or OutputPath when the path is empty or the conflict
    /// prompt is cancelled.
    /// </summary>
    private bool Commit()
    {
        var path = _out.Text.Trim();
        if (string.IsNullOrEmpty(path)) { MessageBox.Show(this, "请填写保存路径。", "提示"); return false; }
        // If the path cannot be expanded, the trimmed text is kept as typed.
        try { path = Path.GetFullPath(path); } catch { }
        var ext = CurrentExt();
        // Only the current format's extension is tested: "out" becomes "out.7z", and "a.zip" under
        // 7z becomes "a.zip.7z".
        if (!path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) path += ext;
        // A null result aborts the commit; otherwise the returned path replaces the one built
        // here.
        var resolved = Ops.ResolveArchiveConflict(this, path);
        if (resolved is null) return false;
        path = resolved;
        OutputPath = path;
        // A preset volume size wins over the custom box. With "100m" picked, a typed "200m" is
        // ignored. With 不分卷 picked, the trimmed custom text is used, or null if it is blank.
        Options = new CompressOptions
        {
            Format = Formats[_fmt.SelectedIndex].Fmt,
            Level = Levels[_lvl.SelectedIndex].Lv,
            Password = string.IsNullOrWhiteSpace(_pwd.Text) ? null : _pwd.Text,
            EncryptNames = _encNames.Checked,
            VolumeSize = _volPreset.SelectedIndex > 0 ? _volPreset.SelectedItem!.ToString() :
                         (string.IsNullOrWhiteSpace(_vol.Text) ? null : _vol.Text.Trim()),
            Solid = true,
        };
        // Stored as the enum name so that the FindIndex in the constructor can match it by
        // ToString.
        AppConfig.LastFormat = Formats[_fmt.SelectedIndex].Fmt.ToString();
        AppConfig.LastLevel = _lvl.SelectedIndex;
        AppConfig.Save();
        return true;
    }
}
