/*
 * Asks whether the user wants this program as the default opener for archives, and reports the
 * answer only through DialogResult. The caller shows the form modally and reads the result: "设为默认"
 * gives OK and "暂不", Esc or closing gives Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZipClean;

/// <summary>询问"要不要设为默认打开程序"的对话框。</summary>
public sealed class OfferDefaultDialog : Form
{
    public OfferDefaultDialog()
    {
        Text = "设为默认打开程序";
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false; ClientSize = new Size(446, 186);
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = new Font("Microsoft YaHei UI", 9f);
        // The window icon comes from the running executable; if that lookup fails, the form keeps
        // its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        var logo = new PictureBox { Left = 20, Top = 24, Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        // Uses the themed 48-pixel logo when Theme.LoadLogo returns one, and otherwise the
        // executable's icon as a bitmap; if both fail, the box stays empty.
        try { logo.Image = Theme.LoadLogo(48) ?? Icon.ExtractAssociatedIcon(Environment.ProcessPath!)?.ToBitmap(); } catch { }
        Controls.Add(logo);
        Controls.Add(new Label { Text = "把「七亿压缩」设为压缩包(.zip / .7z 等)的默认打开程序?", Left = 84, Top = 24, Width = 344, Height = 24, ForeColor = Theme.Text, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold) });
        Controls.Add(new Label { Text = "设为默认后, 双击压缩包就用七亿压缩打开, 压缩包图标也会变成我们的。\n(仅当前用户, 卸载时会还原; 你点了我们才改, 绝不偷偷改。)", Left = 84, Top = 54, Width = 344, Height = 52, ForeColor = Theme.Sub });
        // The button has no DialogResult property, so its Click handler sets the form's result to
        // OK, which closes the modal dialog.
        var yes = new FlatButton { Text = "设为默认", Left = 220, Top = 130, Width = 104, Height = 34, Kind = BtnKind.Primary }; yes.Click += (_, _) => DialogResult = DialogResult.OK;
        var no = new FlatButton { Text = "暂不", Left = 334, Top = 130, Width = 96, Height = 34, Kind = BtnKind.Secondary, DialogResult = DialogResult.Cancel };
        // Enter triggers "设为默认" and Esc triggers "暂不".
        Controls.Add(yes); Controls.Add(no); AcceptButton = yes; CancelButton = no;
    }
}
