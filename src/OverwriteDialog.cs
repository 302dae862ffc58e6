/*
 * Modal choice among overwrite (1), skip (2) and rename (3) when extraction would hit existing
 * files. Each mode button stores its number in Mode and closes with OK; Cancel or Esc closes with
 * Cancel. Ask returns the mode, or null on anything but OK. When the checkbox is ticked, Ask first
 * saves the mode to AppConfig.OverwriteMode. That is the setting ResolveOverwrite reads, so a
 * saved non-zero mode stops later extractions from asking.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZipClean;

/// <summary>解压时发现目标文件夹里已有同名文件的三指令菜单 (可记住选择)。</summary>
public sealed class OverwriteDialog : Form
{
    public bool Remember { get; private set; }
    /// <summary>
    /// Mode is read only after OK, and only the mode buttons set OK, so the default value is never
    /// returned by itself.
    /// </summary>
    public int Mode { get; private set; } = 1;

    OverwriteDialog(int collisions)
    {
        Text = "文件已存在";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(430, 196);
        Font = new Font("Microsoft YaHei UI", 9f);
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        Controls.Add(new Label
        {
            Text = $"目标位置已有 {collisions} 个同名文件, 你想怎么处理?",
            Left = 16, Top = 16, Width = 398, Height = 22, Font = new Font("Microsoft YaHei UI", 10f),
        });

        var btnOverwrite = ModeButton("覆盖所有", 1, 16,  52);
        var btnSkip      = ModeButton("跳过已存在", 2, 154, 52);
        var btnRename    = ModeButton("自动重命名", 3, 292, 52);
        Controls.Add(btnOverwrite); Controls.Add(btnSkip); Controls.Add(btnRename);

        var chk = new CheckBox { Text = "记住我的选择(可在「设置」里改)", Left = 16, Top = 96, Width = 398 };
        // Remember follows the checkbox live, so its state when the dialog closes is what counts.
        chk.CheckedChanged += (_, _) => Remember = chk.Checked;
        Controls.Add(chk);

        var btnCancel = new FlatButton { Text = "取消", Left = 292, Top = 126, Width = 122, Height = 34, Kind = BtnKind.Secondary, DialogResult = DialogResult.Cancel };
        Controls.Add(btnCancel); CancelButton = btnCancel;
        ApplyTheme();
    }

    FlatButton ModeButton(string text, int mode, int left, int top)
    {
        var b = new FlatButton { Text = text, Left = left, Top = top, Width = 132, Height = 34, Kind = BtnKind.Secondary };
        // Each button captures its own mode value and closes the dialog in a single click.
        b.Click += (_, _) => { Mode = mode; DialogResult = DialogResult.OK; };
        return b;
    }

    /// <summary>
    /// Only labels and checkboxes are recolored here; the FlatButtons keep their own styling.
    /// </summary>
    void ApplyTheme()
    {
        BackColor = Theme.Bg; ForeColor = Theme.Text;
        foreach (Control c in Controls)
        {
            if (c is Label l) { l.ForeColor = Theme.Text; l.BackColor = Color.Transparent; }
            if (c is CheckBox b) { b.ForeColor = Theme.Text; b.BackColor = Color.Transparent; }
        }
    }

    /// <summary>返回选中的覆盖模式 (勾选记住时写入设置); null=取消。</summary>
    public static int? Ask(IWin32Window? owner, int collisions)
    {
        // The using declaration disposes the form when Ask returns, after Mode and Remember have
        // been read.
        using var dlg = new OverwriteDialog(collisions);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        if (dlg.Remember)
        {
            // The setting is saved immediately. Cancel never gets here, so nothing is remembered
            // for a cancelled dialog.
            AppConfig.OverwriteMode = dlg.Mode;
            AppConfig.Save();
        }
        return dlg.Mode;
    }
}
