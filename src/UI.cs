/*
 * Custom WinForms controls and helpers that draw themselves with colors from Theme and shapes from
 * Gfx. FlatButton picks its fill, text and icon colors from its kind, hover, pressed, enabled and
 * selected state. It then paints in one of four layouts: tile, left-aligned with an optional
 * caption and bar, centered icon plus text, or text only. It implements IButtonControl so a form
 * can use it as accept or cancel button and receive its DialogResult. FlatMenuColors feeds theme
 * colors into the menu renderer that Ui builds, and Ui also renders glyphs to bitmaps. Shell sends
 * existing paths to the recycle bin, while RoundFlow, SearchBox and UpdateDialog combine these
 * pieces into rounded containers and an update prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZipClean;

/// <summary>扁平按钮, 带 hover / 软金选中。</summary>
[DesignerCategory("")]
public sealed class FlatButton : Control, IButtonControl
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Tint { get; set; } = Color.Empty; // 图标色, 空 = 跟主题强调色
    private BtnKind _kind = BtnKind.Secondary;
    private bool _hover, _down;
    private int _radius = 9, _iconSize = 18;
    private Glyph _glyph = Glyph.None; // 可选前置图标
    private bool _sel;                 // 工具条选中态
    private string? _cap;              // 右侧小字 cap
    private int _barv = -1;            // 底部进度条 0-100, -1=无

    public FlatButton()
    {
        // UserPaint with double buffering means OnPaint draws everything, background included,
        // without flicker; ResizeRedraw matters because every layout below depends on Width and
        // Height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Font = new Font("Microsoft YaHei UI", 9.5f);
        Cursor = Cursors.Hand;
        Height = 34;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public BtnKind Kind
    {
        get => _kind;
        // There is no change check here, so every assignment triggers a repaint.
        set { _kind = value; Invalidate(); }
    }

    /// <summary>前置图标。设置后控件里居中排 [图标][文字]。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Glyph Icon { get => _glyph; set { _glyph = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get => _radius; set { _radius = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int IconSize { get => _iconSize; set { _iconSize = value; Invalidate(); } }

    /// <summary>竖排: 图标在上, 文字在下居中。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Tile { get; set; }

    /// <summary>图标靠左、文字左对齐 (列表顶栏按钮专用)。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AlignLeft { get; set; }

    /// <summary>工具条选中态: 软金底 + 金字。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected
    {
        get => _sel;
        // The setter compares first, so assigning the same value again costs no repaint.
        set { if (_sel != value) { _sel = value; Invalidate(); } }
    }

    /// <summary>若设置, AlignLeft 时右侧小字显示, 居右对齐。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Caption
    {
        get => _cap;
        set { if (_cap != value) { _cap = value; Invalidate(); } }
    }

    /// <summary>0-100 有效时底部画进度条。-1 隐藏。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int BarValue
    {
        get => _barv;
        set { if (_barv != value) { _barv = value; Invalidate(); } }
    }

    /// <summary>按图标 + 文字总宽度自动定宽。</summary>
    public void Fit(int padX = 14, int gap = 6)
    {
        int tw = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
        // Example: text 50 px wide, an icon of size 18, padX 14, gap 6 gives 28 + 50 + 18 + 6 =
        // 102; in tile mode it gives max(64, 66) = 66. The final width never drops below 40.
        int w = Tile ? Math.Max(64, tw + 16)
                     : padX * 2 + tw + (Icon == Glyph.None ? 0 : IconSize + (tw > 0 ? gap : 0));
        Width = Math.Max(w, 40);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DialogResult DialogResult { get; set; } // IButtonControl

    /// <summary>
    /// Empty body: becoming the form's default button does not change how the control looks.
    /// </summary>
    public void NotifyDefault(bool value) { }
    /// <summary>
    /// Routing through OnClick means AcceptButton and CancelButton keyboard presses also push
    /// DialogResult to the form; a disabled button ignores the call.
    /// </summary>
    public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

    // IButtonControl.DialogResult 只是记着给外部 Form 检查,
    // 控件自己默认的 OnClick 啥也不做 —— 必须显式送回 ParentForm,
    // 否则 ShowDialog 收到的永远是 None。像标准 Button 一样先送结果再触发 Click。
    protected override void OnClick(EventArgs e)
    {
        // Only non-None results are copied, so a plain button leaves the form's current result
        // alone.
        if (DialogResult != System.Windows.Forms.DialogResult.None)
        {
            var f = FindForm();
            if (f != null) f.DialogResult = DialogResult;
        }
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed flag, so dragging out while held does not leave the button
    /// drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>图标块的浅底色 (暗色 mix 向黑)。</summary>
    private static Color Soft(Color c)
        => Theme.Dark ? Gfx.Mix(c, Color.Black, 0.72) : Gfx.Mix(c, Color.White, 0.86);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The parent's back color is painted first so the area outside the rounded corners blends
        // into the container; Theme.Bg is used when there is no parent.
        using (var bg = new SolidBrush(Parent?.BackColor ?? Theme.Bg))
            g.FillRectangle(bg, ClientRectangle);

        bool en = Enabled;
        var tint = Tint.IsEmpty ? Theme.Accent : Tint; // 未指定用主题强调色
        Color fill, fg, iconTint;
        var bord = Color.Empty;

        // The selected state overrides Kind completely, including the disabled colors.
        if (_sel)
        {
            fill = Theme.AccentSoft;   // 选中: 软金底 + 金字
            fg = Theme.Accent; iconTint = Theme.Accent;
        }
        else switch (_kind)
        {
            case BtnKind.Primary:
                // Primary: Track when disabled, AccentHi while hovered or pressed, otherwise
                // Accent.
                fill = !en ? Theme.Track : (_hover || _down) ? Theme.AccentHi : Theme.Accent;
                fg = en ? Color.White : Theme.Light; iconTint = fg;
                break;
            case BtnKind.Danger:
                fill = !en ? Theme.Track : (_hover || _down) ? Gfx.Mix(Theme.Danger, Color.Black, 0.12) : Theme.Danger;
                fg = en ? Color.White : Theme.Light; iconTint = fg;
                break;
            case BtnKind.Ghost:
                // Ghost has no fill unless hovered, and pressing alone does not change it; the
                // transparent fill is skipped at the alpha check below.
                fill = _hover ? Theme.AccentSoft : Color.Transparent;
                fg = en ? Theme.ButtonText : Theme.Light; iconTint = en ? Theme.Accent : Theme.Light;
                break;
            default:
                // Secondary and any Kind not listed above land here; this is the only branch that
                // sets a border.
                fill = (_hover || _down) ? Theme.AccentSoft : Theme.ButtonBg;
                bord = Theme.ButtonBrd;
                fg = en ? Theme.ButtonText : Theme.Light; iconTint = en ? Theme.Accent : Theme.Light;
                break;
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel smaller than the client area so the 1 px border stays visible on the right and
        // bottom edges.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);

        // Tile mode ignores the fill, border and text colors chosen above; it uses tint for the
        // block and glyph and Theme.Text for the label.
        if (Tile)
        {
            // 圆角图标块 + 矢量图标 + 文字居中于方块下
            int side = Math.Min(38, Width - 12);
            // Example: Width 64 gives side min(38, 52) = 38 and bx = 13, centering the block.
            int bx = (Width - side) / 2, by = 6;
            using (var gp = Gfx.Rounded(new Rectangle(bx, by, side, side), 11))
            using (var sb = new SolidBrush(_hover || _down ? Gfx.Mix(Soft(tint), tint, 0.18) : Soft(tint)))
                g.FillPath(sb, gp);
            // The glyph takes the middle 48% of the block, inset 26% on each side: a 38 px block
            // gives a glyph about 18 px wide, inset about 10 px.
            Gfx.DrawGlyph(g, _glyph, new RectangleF(bx + side * 0.26f, by + side * 0.26f, side * 0.48f, side * 0.48f), tint);
            const TextFormatFlags tBottom = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // The label area starts 3 px below the block and takes the rest of the height.
            TextRenderer.DrawText(g, Text, Font,
                new Rectangle(0, by + side + 3, Width, Height - (by + side + 3)), en ? Theme.Text : Theme.Light, tBottom);
            return;
        }

        using (var gp = Gfx.Rounded(rect, _radius))
        {
            // The alpha checks skip transparent fills and the Color.Empty border left for every
            // kind except the default branch.
            if (fill.A > 0) using (var b = new SolidBrush(fill)) g.FillPath(b, gp);
            if (bord.A > 0) using (var p = new Pen(bord, 1f)) g.DrawPath(p, gp);
        }

        string text = Text ?? "";

        if (AlignLeft)
        {
            // 左图标 + 间距 9 + 左对齐文字; 若设 Caption, 右侧追加小字右对齐。
            const TextFormatFlags tLeft = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            const TextFormatFlags tRight = TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

            int sz = _iconSize;
            if (_glyph != Glyph.None)
                Gfx.DrawGlyph(g, _glyph, new RectangleF(11, (Height - sz) / 2f - 1, sz, sz), iconTint);
            // Example: with an 18 px icon the text starts at 11 + 18 + 9 = 38; without an icon it
            // starts at 12.
            int tx = _glyph != Glyph.None ? 11 + sz + 9 : 12;
            // A caption reserves the right 44 px: its box runs from Width − 44 and is 36 px wide.
            // The text box never shrinks below 10 px.
            int textW = _cap != null && _cap.Length > 0 ? Width - tx - 44 : Width - tx - 8;
            TextRenderer.DrawText(g, text, Font,
                new Rectangle(tx, 0, Math.Max(10, textW), Height), fg, tLeft);

            // 右侧 cap
            if (_cap != null && _cap.Length > 0)
                using (var capFont = new Font(Font.FontFamily, Font.Size - 1.5f))
                    TextRenderer.DrawText(g, _cap, capFont, new Rectangle(Width - 44, 0, 36, Height), Theme.Light, tRight);

            // 底部进度条
            if (_barv >= 0)
            {
                // The track is 3 px tall, sits 5 px above the bottom, and is inset 11 px on each
                // side.
                var bar = new Rectangle(11, Height - 5, Width - 22, 3);
                using (var bp = Gfx.Rounded(bar, 2))
                using (var bb = new SolidBrush(Theme.Track)) g.FillPath(bb, bp);
                // Example: Width 200 gives a 178 px track; a value of 50 fills 89 px. Values above
                // 100 clamp to a full bar.
                int fillW = (int)(bar.Width * Math.Clamp(_barv, 0, 100) / 100.0);
                // Fills of 1 px or less are skipped, since a rounded path that narrow has nothing
                // to show.
                if (fillW > 1)
                    using (var fp = Gfx.Rounded(new Rectangle(bar.X, bar.Y, fillW, bar.Height), 2))
                    using (var fb = new SolidBrush(_barv >= 80 ? Theme.Warn : Theme.Accent)) g.FillPath(fb, fp);
            }
            return;
        }

        const TextFormatFlags tCenter = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        const TextFormatFlags tL = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        if (Icon != Glyph.None)
        {
            // 图标 + 文字整体居中
            int tw = text.Length == 0 ? 0 : TextRenderer.MeasureText(text, Font).Width;
            // Example: an 18 px icon plus a 7 px gap plus 60 px of text gives 85; with Width 120,
            // lx = 17 and the text starts at 42.
            int total = _iconSize + (tw > 0 ? 7 + tw : 0);
            int lx = (Width - total) / 2;
            Gfx.DrawGlyph(g, Icon, new RectangleF(lx, (Height - _iconSize) / 2f, _iconSize, _iconSize), iconTint);
            if (tw > 0)
                TextRenderer.DrawText(g, text, Font, new Rectangle(lx + _iconSize + 7, 0, tw + 2, Height), fg, tL);
        }
        else if (text.Length > 0)
        {
            TextRenderer.DrawText(g, text, Font, new Rectangle(0, 0, Width, Height), fg, tCenter);
        }
    }
}

/// <summary>
/// Begin and end gradients share one color, so selected and pressed items show a flat AccentSoft,
/// and the image margin matches the panel so it doesn't stand out. Each value is read from Theme
/// when the renderer asks for it.
/// </summary>
public sealed class FlatMenuColors : ProfessionalColorTable
{
    public override Color MenuItemSelected => Theme.AccentSoft;
    public override Color MenuItemSelectedGradientBegin => Theme.AccentSoft;
    public override Color MenuItemSelectedGradientEnd => Theme.AccentSoft;
    public override Color MenuItemPressedGradientBegin => Theme.AccentSoft;
    public override Color MenuItemPressedGradientEnd => Theme.AccentSoft;
    public override Color MenuItemBorder => Theme.Accent;
    public override Color MenuBorder => Theme.Border;
    public override Color ToolStripDropDownBackground => Theme.Panel;
    public override Color ImageMarginGradientBegin => Theme.Panel;
    public override Color ImageMarginGradientMiddle => Theme.Panel;
    public override Color ImageMarginGradientEnd => Theme.Panel;
    public override Color SeparatorDark => Theme.Divider;
    public override Color SeparatorLight => Theme.Divider;
}

/// <summary>菜单渲染器与图标位图生成。</summary>
public static class Ui
{
    /// <summary>菜单渲染器: 走 ProfessionalRenderer 但上接主题色。</summary>
    public static ToolStripRenderer MenuRenderer()
        => new ToolStripProfessionalRenderer(new FlatMenuColors()) { RoundedEdges = true };

    /// <summary>图标位图 (chip 时带浅底), 给菜单 / 列表 header 用。</summary>
    public static Image GlyphImage(Glyph g, Color color, int size = 20, bool chip = true)
    {
        // The caller owns the returned bitmap and must dispose it; only the Graphics is disposed
        // here.
        var bmp = new Bitmap(size, size);
        using var gg = Graphics.FromImage(bmp);
        gg.SmoothingMode = SmoothingMode.AntiAlias;
        if (chip)
        {
            // Same blend as FlatButton's private Soft helper, repeated because that helper is not
            // reachable from here.
            var soft = Theme.Dark ? Gfx.Mix(color, Color.Black, 0.72) : Gfx.Mix(color, Color.White, 0.86);
            // The corner radius scales with size: 20 px gives (int)(5.8) = 5.
            using (var gp = Gfx.Rounded(new Rectangle(0, 0, size - 1, size - 1), (int)(size * 0.29f)))
            using (var b = new SolidBrush(soft))
                gg.FillPath(b, gp);
            var pad = size * 0.25f;
            Gfx.DrawGlyph(gg, g, new RectangleF(pad, pad, size - pad * 2, size - pad * 2), color);
        }
        else
        {
            Gfx.DrawGlyph(gg, g, new RectangleF(size * 0.08f, size * 0.08f, size * 0.84f, size * 0.84f), color);
        }
        return bmp;
    }
}

/// <summary>把文件/文件夹移进回收桶。走 shell32!SHFileOperation + FOF_ALLOWUNDO。</summary>
public static class Shell
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// Sequential layout with Unicode strings; the field order and types mirror the native
    /// structure, so none may be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    public static void DeleteToRecycleBin(IEnumerable<string> paths)
    {
        // Paths that no longer exist are dropped; if none remain, the shell is never called.
        var existing = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (existing.Count == 0) return;
        // The native call wants a list where paths are separated by single nulls and the list ends
        // with a double null: "a" and "b" become "a\0b\0\0". With no hwnd there is no owner
        // window.
        var op = new SHFILEOPSTRUCT
        {
            hwnd = IntPtr.Zero, wFunc = 3 /* FO_DELETE */,
            pFrom = string.Join("\0", existing) + "\0\0",
            fFlags = 0x0450, // FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI
            lpszProgressTitle = null,
        };
        // The native return code is discarded as well, so callers get no result from this method.
        try { SHFileOperation(ref op); } catch { /* 回收桶失败则文件保留, 不抛 */ }
    }
}

/// <summary>圆角卡片容器: 圆角描边。</summary>
public sealed class RoundFlow : FlowLayoutPanel
{
    public RoundFlow()
    {
        // ResizeRedraw repaints the whole panel on resize so the border is redrawn at the new size
        // instead of only in newly exposed strips.
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = 9;

    protected override void OnPaint(PaintEventArgs e)
    {
        // Children and background are painted by the base first, then the border is drawn over the
        // edge.
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var gp = Gfx.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var p = new Pen(Theme.Border, 1);
        g.DrawPath(p, gp);
    }
}

/// <summary>搜索框容器 (圆角 + 🔍 图标 + TextBox)。</summary>
public sealed class SearchBox : Panel
{
    /// <summary>
    /// The TextBox has no border of its own; the panel's rounded outline serves as its frame.
    /// </summary>
    private readonly TextBox _tb = new() { BorderStyle = BorderStyle.None };

    public SearchBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Colors are taken from Theme once, at construction.
        _tb.BackColor = Theme.ControlBg;
        _tb.ForeColor = Theme.Text;
        _tb.Font = new Font("Microsoft YaHei UI", 10);
        _tb.Click += (_, _) => _tb.Focus();
        // Focus changes invalidate the panel so its frame is repainted.
        _tb.GotFocus += (_, _) => Invalidate();
        _tb.LostFocus += (_, _) => Invalidate();
        Controls.Add(_tb);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = 10;

    /// <summary>
    /// Exposes the inner TextBox so callers can wire events such as TextChanged.
    /// </summary>
    public TextBox Inner => _tb;
    public string Query => _tb.Text;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Placeholder { get => _tb.PlaceholderText; set => _tb.PlaceholderText = value; }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int th = _tb.PreferredHeight;
        // The box sits after a 30 px left gutter plus 1 px, keeps an 8 px right margin and is
        // centered vertically. Example: Width 200, Height 34 and a preferred height of 24 give
        // bounds (31, 5, 161, 24).
        _tb.SetBounds(30 + 1, Math.Max(0, (Height - th) / 2), Math.Max(10, Width - 30 - 8 - 1), th);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var gp = Gfx.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
        using (var p = new Pen(Theme.Border, 1))
            g.DrawPath(p, gp);
        // The 15 px search glyph is drawn at x = 10, inside the gutter left free by OnLayout.
        Gfx.DrawGlyph(g, Glyph.Search, new RectangleF(10, (Height - 15) / 2f, 15, 15), Theme.Light);
    }
}

/// <summary>发现新版本对话框。
/// "立即更新"⇒DialogResult.OK (调用方下载并安装), "稍后"⇒Cancel。</summary>
public sealed class UpdateDialog : Form
{
    public UpdateDialog(UpdateInfo info)
    {
        Text = "发现新版本"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(462, 216);
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = new Font("Microsoft YaHei UI", 9f);
        // Icon extraction failures are ignored and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        var logo = new PictureBox { Left = 20, Top = 22, Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        // Tries the theme logo first, then the executable's icon; any failure just leaves the
        // picture box empty.
        try { logo.Image = Theme.LoadLogo(48) ?? Icon.ExtractAssociatedIcon(Environment.ProcessPath!)?.ToBitmap(); } catch { }
        Controls.Add(logo);
        Controls.Add(new Label { Text = "发现新版本  v" + info.Version, Left = 84, Top = 24, Width = 360, Height = 26, ForeColor = Theme.Text, Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold) });
        Controls.Add(new Label { Text = "当前版本 v" + Updater.CurrentVersion, Left = 86, Top = 52, Width = 360, Height = 20, ForeColor = Theme.Sub });
        var notes = string.IsNullOrWhiteSpace(info.Notes) ? "点「立即更新」下载并安装最新版, 装完自动重开。" : info.Notes;
        Controls.Add(new Label { Text = notes, Left = 20, Top = 88, Width = 422, Height = 64, ForeColor = Theme.Sub });

        var ok = new FlatButton { Text = "立即更新", Left = 240, Top = 166, Width = 104, Height = 34, Kind = BtnKind.Primary };
        // The accept button sets the form's result directly in its Click handler, which closes the
        // modal dialog with OK.
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; };
        // The cancel button relies on FlatButton.OnClick copying its DialogResult to the form.
        var no = new FlatButton { Text = "稍后", Left = 350, Top = 166, Width = 96, Height = 34, Kind = BtnKind.Secondary, DialogResult = DialogResult.Cancel };
        Controls.Add(ok); Controls.Add(no);
        // Enter and Escape reach the buttons through PerformClick, so both keys close the dialog
        // with the matching result.
        AcceptButton = ok; CancelButton = no;
    }
}
