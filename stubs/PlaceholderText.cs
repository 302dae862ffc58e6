// Stand-in for TextBox.PlaceholderText (.NET Core 3.0+), which net48 lacks and Polyfill does not supply.
// On Windows it sets the cue banner (EM_SETCUEBANNER); elsewhere a grey label inside the box shows the
// hint while the box is empty.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZipClean;

public static class PlaceholderTextExtensions
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox tb)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(tb, out var l) ? l.Text : "";
            set
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    Hints.GetValue(tb, _ => new Label()).Text = value;
                    void Cue() { try { SendMessage(tb.Handle, 0x1501, (IntPtr)1, value ?? ""); } catch { } }
                    if (tb.IsHandleCreated) Cue(); else tb.HandleCreated += (_, _) => Cue();
                    return;
                }
                var hint = Hints.GetValue(tb, t =>
                {
                    var l = new Label { AutoSize = false, Cursor = Cursors.IBeam, BackColor = Color.Transparent, Location = new Point(1, 1) };
                    l.Click += (_, _) => t.Focus();
                    void Sync() { l.ForeColor = SystemColors.GrayText; l.Font = t.Font; l.Size = new Size(Math.Max(1, t.ClientSize.Width - 2), Math.Max(1, t.ClientSize.Height - 2)); l.Visible = t.TextLength == 0; }
                    t.TextChanged += (_, _) => Sync();
                    t.Resize += (_, _) => Sync();
                    t.FontChanged += (_, _) => Sync();
                    t.Controls.Add(l);
                    Sync();
                    return l;
                });
                hint.Text = value ?? "";
            }
        }
    }
}
