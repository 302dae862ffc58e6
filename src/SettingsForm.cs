/*
 * Settings dialog that shows the current AppConfig values and hands the user's choices back to its
 * caller. The constructor loads each check box and the overwrite list from AppConfig but never
 * writes to it; the caller reads ClassicMenu, OpenAfter, DeleteSource, CheckUpdate and
 * OverwriteMode after the OK button ends the dialog. The default-app and context-menu buttons act
 * at once through Assoc and CtxMenuForm, independent of OK or Cancel. Layout is built top-down
 * with a running y position shared by the Cb helper and the later rows.
 */
namespace ZipClean;

public sealed class SettingsForm : Form
{
    private readonly CheckBox _classic;
    private readonly CheckBox _openAfter;
    private readonly CheckBox _delSrc;
    private readonly CheckBox _upd;

    public bool ClassicMenu => _classic.Checked;
    public bool OpenAfter => _openAfter.Checked;
    public bool DeleteSource => _delSrc.Checked;
    public bool CheckUpdate => _upd.Checked;

    /// <summary>0 ask · 1 overwrite · 2 skip · 3 rename.</summary>
    public int OverwriteMode => Math.Clamp(_ovw.SelectedIndex, 0, 3);

    private readonly ComboBox _ovw = new ComboBox();

    public SettingsForm()
    {
        Text = "设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(452, 274);
        Font = new Font("Microsoft YaHei UI", 9F);
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        int y = 16;
        // Each Cb call places a box at the current y and moves y down by 30, so these four occupy
        // y = 16, 46, 76 and 106.
        _openAfter = Cb("解压后自动打开目标文件夹", ref y);
        _delSrc = Cb("压缩完成后删除源文件（谨慎）", ref y);
        _upd = Cb("启动时检查更新", ref y);
        _classic = Cb("使用经典右键菜单（Win11，免点「显示更多选项」）", ref y);
        _openAfter.Checked = AppConfig.OpenFolderAfterExtract;
        _delSrc.Checked = AppConfig.DeleteSourceAfterCompress;
        _upd.Checked = AppConfig.AutoCheckUpdate;
        _classic.Checked = AppConfig.ClassicMenu;

        // 遇到同名文件（压缩/解压）
        Controls.Add(new Label { Text = "遇到同名文件（压缩/解压）", Left = 16, Top = y + 4, Width = 176, Height = 20 });
        _ovw.Left = 196;
        _ovw.Top = y;
        _ovw.Width = 176;
        _ovw.DropDownStyle = ComboBoxStyle.DropDownList;
        _ovw.Items.AddRange(new object[] { "每次询问", "覆盖所有", "跳过已存在", "自动重命名" });
        // Out-of-range stored values are clamped into the four choices, and the OverwriteMode
        // property clamps a missing selection of -1 to 0, the ask choice.
        _ovw.SelectedIndex = Math.Clamp(AppConfig.OverwriteMode, 0, 3);
        Controls.Add(_ovw);
        y += 40;

        // 默认应用 + 右键菜单管理
        var btnDef = new FlatButton { Text = "设为默认打开程序", Icon = Glyph.Check, Kind = BtnKind.Secondary, Left = 16, Top = y, Width = 202, Height = 34 };
        // These buttons act immediately and are not undone by pressing Cancel on this dialog.
        btnDef.Click += (_, _) => Assoc.OfferDefault(this);
        var btnCtx = new FlatButton { Text = "管理右键菜单项", Icon = Glyph.Gear, Kind = BtnKind.Secondary, Left = 226, Top = y, Width = 202, Height = 34 };
        btnCtx.Click += (_, _) => { using var f = new CtxMenuForm(); f.ShowDialog(this); };
        Controls.Add(btnDef);
        Controls.Add(btnCtx);
        y += 44;

        var btnFb = new FlatButton { Text = "反馈建议", Icon = Glyph.Chat, Kind = BtnKind.Secondary, Left = 16, Top = y, Width = 118, Height = 34 };
        btnFb.Click += (_, _) => { using var f = new FeedbackDialog(); f.ShowDialog(this); };
        // The DialogResult values close a modal dialog with OK or Cancel, and AcceptButton and
        // CancelButton map Enter and Esc to them.
        var btnOk = new FlatButton { Text = "确定", Left = 256, Top = y, Width = 86, Height = 34, Kind = BtnKind.Primary, DialogResult = DialogResult.OK };
        var btnNo = new FlatButton { Text = "取消", Left = 350, Top = y, Width = 86, Height = 34, Kind = BtnKind.Secondary, DialogResult = DialogResult.Cancel };
        Controls.Add(btnFb);
        Controls.Add(btnOk);
        Controls.Add(btnNo);
        AcceptButton = btnOk;
        CancelButton = btnNo;
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        _ovw.BackColor = Theme.InputBg;
        _ovw.ForeColor = Theme.Text;
        // Only top-level labels and check boxes are recoloured here; the flat buttons are left to
        // their own styling.
        foreach (Control c in Controls)
        {
            if (c is Label lb) { lb.ForeColor = Theme.Sub; lb.BackColor = Color.Transparent; }
            if (c is CheckBox cb) { cb.ForeColor = Theme.Text; cb.BackColor = Color.Transparent; }
        }
    }

    private CheckBox Cb(string t, ref int y)
    {
        var c = new CheckBox { Text = t, Left = 16, Top = y, Width = 412 };
        y += 30;
        Controls.Add(c);
        return c;
    }
}
