using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ZipClean;

/// <summary>细进度条: Value 0-100, Unknown 时一段色块来回走。</summary>
[DesignerCategory("")]
public sealed class FlatBar : Control
{
    private int _value;
    private bool _unknown;
    private int _phase;   // 不定进度的动画位置 0-99
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 30 };

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color BarColor { get; set; } = Color.Goldenrod;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color BarColor2 { get; set; } = Color.DeepSkyBlue;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color TrackColor { get; set; } = Color.Gainsboro;

    public FlatBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 6;
        // 2 per 30 ms tick, so one sweep takes 50 ticks, about 1.5 s.
        _anim.Tick += (_, _) => { _phase = (_phase + 2) % 100; Invalidate(); };
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value
    {
        get => _value;
        // Out-of-range values are clamped (150 becomes 100, -5 becomes 0). It repaints only on a
        // real change.
        set { value = Math.Clamp(value, 0, 100); if (_value != value) { _value = value; Invalidate(); } }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Unknown
    {
        get => _unknown;
        set
        {
            if (_unknown == value) return;
            _unknown = value;
            // The timer runs only while Unknown is true.
            if (value) _anim.Start(); else _anim.Stop();
            Invalidate();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _anim.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Painted with the parent's background so the rounded corners blend in.
        using (var bg = new SolidBrush(Parent?.BackColor ?? BackColor)) g.FillRectangle(bg, ClientRectangle);
        // Reduced by 1 so the path's right and bottom edges stay inside the client area.
        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        if (track.Width <= 0 || track.Height <= 0) return;
        int r = Height / 2;
        using (var tp = Gfx.Rounded(track, r))
        using (var tb = new SolidBrush(TrackColor)) g.FillPath(tb, tp);

        // 不定进度: 占 30% 宽的色块从左到右循环
        int x = 0, w = (int)(track.Width * _value / 100.0);
        // For a track width of 200: w = 60, and x runs from -60 (phase 0) to 194 (phase 98).
        // Intersect clips the part outside.
        if (_unknown) { w = track.Width * 3 / 10; x = (int)((track.Width + w) * _phase / 100.0) - w; }
        var fill = Rectangle.Intersect(track, new Rectangle(x, 0, w, track.Height));
        // Nothing is drawn below 2 px, e.g. at Value 0.
        if (fill.Width < 2) return;
        using var fp = Gfx.Rounded(fill, r);
        // The gradient spans the whole track, so a given position keeps its colour as the fill
        // grows. Max(2) keeps the brush rectangle from having zero width.
        using var fb = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(2, track.Width), track.Height + 1), BarColor, BarColor2, 0f);
        g.FillPath(fb, fp);
    }
}
