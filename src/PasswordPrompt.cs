/*
 * Builds a one-off modal form with a masked text box and returns what was typed, or null if it was
 * cancelled or closed. The text may be empty; Ops treats both null and empty as giving up.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZipClean;

internal static class PasswordPrompt
{
    public static string? Show(IWin32Window? owner, string title, string label)
    {
        using var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(374, 140),
            MaximizeBox = false, MinimizeBox = false, BackColor = Theme.Bg, ForeColor = Theme.Text, Font = new Font("Microsoft YaHei UI", 9f) };
        try { f.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        f.Controls.Add(new Label { Text = label, Left = 16, Top = 16, Width = 342, Height = 36, ForeColor = Theme.Sub, BackColor = Color.Transparent });
        var tb = new TextBox { Left = 16, Top = 56, Width = 342, UseSystemPasswordChar = true, BackColor = Theme.InputBg, ForeColor = Theme.Text };
        var ok = new FlatButton { Text = "确定", Left = 186, Top = 96, Width = 84, Height = 32, Kind = BtnKind.Primary, DialogResult = DialogResult.OK };
        var cancel = new FlatButton { Text = "取消", Left = 276, Top = 96, Width = 84, Height = 32, Kind = BtnKind.Secondary, DialogResult = DialogResult.Cancel };
        f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
        f.AcceptButton = ok; f.CancelButton = cancel;
        // Focus goes to the box once the form is visible, so the password can be typed straight
        // away and Enter confirms it.
        f.Shown += (_, _) => tb.Focus();
        // Enter presses OK through AcceptButton and Esc presses Cancel through CancelButton. The
        // box's text is read before the using block disposes the form.
        return f.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
    }
}
