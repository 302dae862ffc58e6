/*
 * A self-painted on/off switch: OnPaint fills a rounded track in Theme.Success or Theme.Track and
 * draws a white knob at the right or left end. A mouse press on an enabled switch flips On and
 * then raises Changed. Setting On from code only repaints and never raises Changed, so callers can
 * sync or revert it without triggering their own handlers.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ZipClean;

/// <summary>精美的开关按钮（iOS / macOS 风）。</summary>
public sealed class ToggleSwitch : Control
{
    private bool _on;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool On
    {
        get => _on;
        set { if (_on != value) { _on = value; Invalidate(); } }
    }

    public event EventHandler? Changed;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(40, 22);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var path = Gfx.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Height))
        using (var track = new SolidBrush(_on ? Theme.Success : Theme.Track))
            g.FillPath(track, path);

        // The knob fills the height minus a 3 px inset on each side. At the default 40×22 it is 16
        // px wide and sits at x=21 when on and x=3 when off.
        var d = Height - 6;
        int left = _on ? Width - d - 3 : 3;
        using var knob = new SolidBrush(Color.White);
        g.FillEllipse(knob, left, 3, d, d);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Enabled) return;
        On = !On;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
