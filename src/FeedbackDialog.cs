using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZipClean;

/// <summary>反馈建议: 写下意见 (可留联系方式), 「发送」提交到更新站的 /feedback。</summary>
public sealed class FeedbackDialog : Form
{
    /// <summary>
    /// One client shared by all dialogs. A 15 s timeout surfaces as an exception message from
    /// SendAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly TextBox _msg = new();
    private readonly TextBox _contact = new();
    private readonly Label _hint = new();
    private readonly FlatButton _send = new();

    public FeedbackDialog()
    {
        Text = "反馈建议";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(440, 300);
        BackColor = Theme.Bg; ForeColor = Theme.Text;
        Font = new Font("Microsoft YaHei UI", 9F);
        // Failing to get the icon just leaves the default one.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        Controls.Add(new Label { Text = "遇到的问题或想要的功能:", Left = 16, Top = 14, Width = 400, Height = 20, ForeColor = Theme.Sub });
        _msg.Left = 16; _msg.Top = 38; _msg.Width = 408; _msg.Height = 140;
        _msg.Multiline = true; _msg.ScrollBars = ScrollBars.Vertical;
        _msg.BackColor = Theme.InputBg; _msg.ForeColor = Theme.Text;
        Controls.Add(_msg);
        Controls.Add(new Label { Text = "联系方式 (可不填)", Left = 16, Top = 192, Width = 120, Height = 20, ForeColor = Theme.Sub });
        _contact.Left = 136; _contact.Top = 189; _contact.Width = 288;
        _contact.BackColor = Theme.InputBg; _contact.ForeColor = Theme.Text;
        Controls.Add(_contact);

        _hint.Left = 16; _hint.Top = 224; _hint.Width = 408; _hint.Height = 20; _hint.ForeColor = Theme.Sub;
        Controls.Add(_hint);

        _send.Text = "发送"; _send.Kind = BtnKind.Primary; _send.Left = 236; _send.Top = 252; _send.Width = 88; _send.Height = 32;
        _send.Click += async (_, _) => await SendClickAsync();
        var cancel = new FlatButton { Text = "取消", Kind = BtnKind.Secondary, Left = 334, Top = 252, Width = 88, Height = 32, DialogResult = DialogResult.Cancel };
        Controls.Add(_send); Controls.Add(cancel);
        CancelButton = cancel;
    }

    private async Task SendClickAsync()
    {
        // A whitespace-only message is rejected before any network call.
        if (_msg.Text.Trim().Length == 0)
        {
            _hint.ForeColor = Theme.Danger; _hint.Text = "请先写下你的问题或建议。";
            _msg.Focus();
            return;
        }
        // Disabled while the request is in flight so it cannot be sent twice. It is re-enabled
        // only on failure.
        _send.Enabled = false;
        _hint.ForeColor = Theme.Sub; _hint.Text = "正在发送...";
        string? err = await SendAsync(_msg.Text.Trim(), _contact.Text.Trim());
        if (err == null)
        {
            MessageBox.Show(this, "已收到, 谢谢你的反馈!", "反馈建议", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
            return;
        }
        _send.Enabled = true;
        _hint.ForeColor = Theme.Danger; _hint.Text = "发送失败: " + err;
    }

    /// <summary>POST {Updater.Base}/feedback; 成功返回 null, 否则返回原因。</summary>
    public static async Task<string?> SendAsync(string message, string contact)
    {
        try
        {
            // The contact may be an empty string. The version is sent with every message.
            var json = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["message"] = message, ["contact"] = contact, ["version"] = Updater.CurrentVersion,
            });
            // TrimEnd keeps exactly one slash whether or not Base ends with '/'.
            using var resp = await Http.PostAsync(Updater.Base.TrimEnd('/') + "/feedback",
                new StringContent(json, Encoding.UTF8, "application/json"));
            // Only the status code is reported, e.g. 500; the response body is not read.
            return resp.IsSuccessStatusCode ? null : "服务器返回 " + (int)resp.StatusCode;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
