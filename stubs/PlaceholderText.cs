// Stand-in for TextBox.PlaceholderText (.NET Core 3.0+), which net48 lacks and Polyfill does not supply.
// On Windows it sets the cue banner (EM_SETCUEBANNER); elsewhere a grey label laid over the box shows the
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
                    // 作为兄弟控件盖在文本框上 (Mono 不画文本框的子控件)
                    var l = new Label { AutoSize = true, Cursor = Cursors.IBeam };
                    l.Click += (_, _) => t.Focus();
                    void Sync()
                    {
                        if (t.Parent != null && l.Parent != t.Parent) { l.Parent?.Controls.Remove(l); t.Parent.Controls.Add(l); }
                        l.Location = new Point(t.Left + 3, t.Top + Math.Max(1, (t.Height - l.Height) / 2));
                        l.Font = t.Font; l.ForeColor = SystemColors.GrayText; l.BackColor = t.BackColor;
                        l.Visible = t.TextLength == 0;
                        if (t.TextLength == 0) l.BringToFront();
                    }
                    foreach (var ev in new Action<EventHandler>[] { h => t.TextChanged += h, h => t.ParentChanged += h, h => t.LocationChanged += h,
                                 h => t.SizeChanged += h, h => t.BackColorChanged += h })
                        ev((_, _) => Sync());
                    Sync();
                    return l;
                });
                hint.Text = value ?? "";
            }
        }
    }
}
