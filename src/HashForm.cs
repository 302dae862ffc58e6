/*
 * Lets the user pick a file, hashes it with MD5, SHA1 and SHA256 on a worker thread, and checks a
 * pasted hash against the three results. The constructor lays out the controls from top to bottom
 * using a running y offset. Choosing a file or pressing the compute button calls ComputeAsync,
 * which fills the read-only boxes and then calls DoCompare. DoCompare also runs on every edit of
 * the paste box, so a hash pasted either before or after computing gets checked.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZipClean;

/// <summary>计算 MD5 / SHA1 / SHA256 并与粘贴的哈希比对。</summary>
public sealed class HashForm : Form
{
    readonly TextBox _path = new(), _md5 = new(), _sha1 = new(), _sha256 = new(), _paste = new();
    readonly Label _match = new();
    readonly FlatButton _calc = new(), _browse;

    public HashForm(string? initialFile = null)
    {
        Text = "校验 (MD5 / SHA1 / SHA256)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(640, 372);
        Font = new Font("Microsoft YaHei UI", 9F);
        // Uses the executable's own associated icon, and any failure leaves the default form icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        // m is the left margin, labelW the label column width and w the width of the input area,
        // so controls right of the labels start at 14 + 52 = 66.
        int m = 14, y = 14, labelW = 52, w = 560;
        Controls.Add(new Label { Text = "文件", Left = m, Top = y + 3, Width = labelW });
        _path.Left = m + labelW; _path.Top = y; _path.Width = w - 88;
        Controls.Add(_path);
        // Its right edge lines up with the input area: 14 + 52 + 560 − 84 = 542, just past the
        // path box, which ends at 66 + 472 = 538.
        _browse = new FlatButton { Text = "浏览...", Left = m + labelW + w - 84, Top = y - 1, Width = 84, Height = 28, Kind = BtnKind.Secondary };
        _browse.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Title = "选择文件" };
            // Picking a file starts hashing right away; the task is discarded rather than awaited,
            // and ComputeAsync catches failures in the hashing itself.
            if (d.ShowDialog(this) == DialogResult.OK) { _path.Text = d.FileName; _ = ComputeAsync(); }
        };
        Controls.Add(_browse);

        y += 34;
        _calc.Text = "计算"; _calc.Left = m + labelW; _calc.Top = y; _calc.Width = 92; _calc.Height = 30; _calc.Kind = BtnKind.Primary;
        _calc.Click += async (_, _) => await ComputeAsync();
        Controls.Add(_calc);
        _match.Left = m + labelW + 100; _match.Top = y + 4; _match.Width = w - 100; _match.Height = 20;
        Controls.Add(_match);

        y += 40;
        y = AddRow(y, "MD5", _md5);
        y = AddRow(y, "SHA1", _sha1);
        y = AddRow(y, "SHA256", _sha256);
        y += 6;
        Controls.Add(new Label { Text = "对比", Left = m, Top = y + 3, Width = labelW });
        _paste.Left = m + labelW; _paste.Top = y; _paste.Width = w - labelW; _paste.Height = 26;
        _paste.PlaceholderText = "把网盘/对方给的哈希粘到这里, 自动比对";
        _paste.TextChanged += (_, _) => DoCompare();
        Controls.Add(_paste);

        y += 40;
        var close = new FlatButton { Text = "关闭", Left = m + labelW + w - 90, Top = y, Width = 90, Height = 32, Kind = BtnKind.Secondary, DialogResult = DialogResult.OK };
        Controls.Add(close);
        // Enter starts a computation and Escape closes the dialog.
        AcceptButton = _calc; CancelButton = close;
        // Runs after every control is added, because it only recolors controls already in
        // Controls.
        ApplyTheme();
        // Only fills in the path; hashing waits for the compute button or a browse.
        if (!string.IsNullOrEmpty(initialFile)) _path.Text = initialFile;
    }

    /// <summary>
    /// The hard-coded 66 and 476 match the constructor's m + labelW and w − 84, and each row
    /// advances y by 36 so rows stack.
    /// </summary>
    int AddRow(int y, string name, TextBox box)
    {
        Controls.Add(new Label { Text = name, Left = 14, Top = y + 3, Width = 52 });
        box.Left = 66; box.Top = y; box.Width = 476;
        box.ReadOnly = true; box.BackColor = Theme.InputBg; box.ForeColor = Theme.Text;
        box.Font = new Font("Consolas", 9F);
        Controls.Add(box);
        var copy = new FlatButton { Text = "复制", Left = 548, Top = y - 1, Width = 60, Height = 28, Kind = BtnKind.Secondary };
        // Empty boxes copy nothing, and clipboard errors are swallowed.
        copy.Click += (_, _) => { try { if (box.Text.Length > 0) Clipboard.SetText(box.Text); } catch { } };
        Controls.Add(copy);
        return y + 36;
    }

    void ApplyTheme()
    {
        BackColor = Theme.Bg; ForeColor = Theme.Text;
        foreach (Control c in Controls)
        {
            if (c is Label l) l.BackColor = Color.Transparent;
            if (c is TextBox t) { t.BackColor = Theme.InputBg; t.ForeColor = Theme.Text; }
        }
    }

    async Task ComputeAsync()
    {
        // Surrounding quotes are trimmed, so a path pasted with quote marks around it still
        // resolves.
        string p = _path.Text.Trim().Trim('"');
        if (!File.Exists(p)) { MessageBox.Show(this, "文件不存在。", "提示"); return; }
        // Both buttons stay disabled until the finally block, which blocks a second overlapping run
        // from the compute button or from picking another file.
        _calc.Enabled = _browse.Enabled = false;
        _match.Text = "计算中..."; _match.ForeColor = Theme.Sub;
        try
        {
            // Reading and hashing run on the thread pool, and the await resumes on the UI thread
            // so the boxes can be set directly.
            var (md5, sha1, sha256) = await Task.Run(() => ComputeAll(p));
            _md5.Text = md5; _sha1.Text = sha1; _sha256.Text = sha256;
            _match.Text = ""; DoCompare();
        }
        catch (Exception ex) { _match.Text = "失败: " + ex.Message; _match.ForeColor = Color.Firebrick; }
        finally { _calc.Enabled = _browse.Enabled = true; }
    }

    void DoCompare()
    {
        // Spaces and dashes are stripped, so "AB-CD EF" becomes "ABCDEF", and case is ignored
        // below, since the computed hex is lowercase.
        string want = _paste.Text.Trim().Replace(" ", "").Replace("-", "");
        if (want.Length == 0) { _match.Text = ""; return; }
        (string name, string val)[] all = { ("MD5", _md5.Text), ("SHA1", _sha1.Text), ("SHA256", _sha256.Text) };
        foreach (var (name, val) in all)
        {
            if (val.Length > 0 && string.Equals(val, want, StringComparison.OrdinalIgnoreCase))
            {
                _match.Text = "✔ 匹配 (" + name + ")"; _match.ForeColor = Color.FromArgb(20, 140, 70); return;
            }
        }
        // No match while MD5 and SHA1 are still empty means nothing has been computed yet, so a
        // hint replaces the mismatch message.
        if (_md5.Text.Length == 0 && _sha1.Text.Length == 0)
        { _match.Text = "(先点「计算」)"; _match.ForeColor = Theme.Sub; return; }
        _match.Text = "✘ 不匹配"; _match.ForeColor = Color.Firebrick;
    }

    static (string md5, string sha1, string sha256) ComputeAll(string path)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var fs = File.OpenRead(path);
        // The file is read in 1 << 20 = 1,048,576 byte chunks, and each chunk feeds all three
        // hashes, so the file is read only once.
        var buf = new byte[1 << 20];
        int read;
        while ((read = fs.Read(buf, 0, buf.Length)) > 0)
        {
            md5.TransformBlock(buf, 0, read, null, 0);
            sha1.TransformBlock(buf, 0, read, null, 0);
            sha256.TransformBlock(buf, 0, read, null, 0);
        }
        // An empty final block finishes each hash; Hash is only set after TransformFinalBlock.
        md5.TransformFinalBlock(buf, 0, 0);
        sha1.TransformFinalBlock(buf, 0, 0);
        sha256.TransformFinalBlock(buf, 0, 0);
        // Convert.ToHexString returns uppercase, which is lowered here, giving 32, 40 and 64
        // characters for MD5, SHA1 and SHA256.
        static string Hex(byte[] h) => Convert.ToHexString(h).ToLowerInvariant();
        return (Hex(md5.Hash!), Hex(sha1.Hash!), Hex(sha256.Hash!));
    }
}
