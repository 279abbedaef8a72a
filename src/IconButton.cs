using System.Drawing.Drawing2D;

namespace GalriTro;

/// <summary>
/// Owner-drawn rounded button: an Icons glyph followed by a label. Text always holds the label.
/// Styles, strongest first: Danger (red, or Accent when set), Primary (purple gradient),
/// CustomBg, Active, otherwise the control's own BackColor with a hover fill.
/// </summary>
public class IconButton : Control
{
    private string _icon = "";
    private bool _danger, _primary, _active, _hover, _down;
    /// <summary>Made by Create: a secondary button, outlined even when it has no fill.</summary>
    private bool _outlined;
    private Color _customBg = Color.Empty, _customBorder = Color.Empty, _accent = Color.Empty;
    private int _radius = 10;

    public IconButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9f);
        Size = new Size(120, 34);
    }

    public static IconButton Create(string icon, string label, int width, int height, bool isDanger = false)
        => new() { Icon = icon, Label = label, Size = new Size(width, height), Danger = isDanger, _outlined = true };

    public static IconButton CreatePrimary(string icon, string label, int width, int height)
        => new() { Icon = icon, Label = label, Size = new Size(width, height), Primary = true };

    public string Icon { get => _icon; set { _icon = value ?? ""; Invalidate(); } }
    public string Label { get => Text; set => Text = value ?? ""; }
    public Color CustomBg { get => _customBg; set { _customBg = value; Invalidate(); } }
    public Color CustomBorder { get => _customBorder; set { _customBorder = value; Invalidate(); } }
    public bool Danger { get => _danger; set { _danger = value; Invalidate(); } }
    public bool Primary { get => _primary; set { _primary = value; Invalidate(); } }
    public Color Accent { get => _accent; set { _accent = value; Invalidate(); } }
    public bool Active { get => _active; set { _active = value; Invalidate(); } }
    public int Radius { get => _radius; set { _radius = value; Invalidate(); } }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.SetHighQuality(g);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        bool on = Enabled;

        // fill and border
        Color fore = ForeColor, border = Color.Empty;
        Brush? fill = null;
        if (_danger)
        {
            var c = _accent.IsEmpty ? Theme.StatusBusy : _accent;
            fill = new SolidBrush(_hover && on ? ControlPaint.Light(c, 0.2f) : c);
            fore = Color.White;
        }
        else if (_primary)
        {
            fill = _hover && on
                ? new LinearGradientBrush(r, Theme.PurpleLight, Theme.PurpleGlow, 90f)
                : new LinearGradientBrush(r, Theme.PurpleGlow, Theme.PurpleDark, 90f);
            fore = Color.White;
        }
        else if (!_customBg.IsEmpty)
        {
            fill = new SolidBrush(_hover && on ? Blend(_customBg, Theme.TextWhite, 0.06f) : _customBg);
            border = _customBorder.IsEmpty ? Theme.BorderSubtle : _customBorder;
        }
        else if (_active)
        {
            fill = new SolidBrush(Theme.BgCardInput);
            border = Theme.BorderSubtle;
        }
        else if (!_accent.IsEmpty)
        {
            fill = new SolidBrush(Color.FromArgb(_hover && on ? 60 : 30, _accent));
            border = Color.FromArgb(140, _accent);
        }
        else if (_hover && on)
        {
            fill = new SolidBrush(Theme.BgCardInput);
            border = Theme.BorderLight;
        }
        else if (BackColor.A > 0 && Parent != null && BackColor != Parent.BackColor)
        {
            fill = new SolidBrush(BackColor);
        }
        else if (_outlined)
        {
            border = Theme.BorderSubtle;
        }
        if (!_customBorder.IsEmpty && !_danger && !_primary) border = _customBorder;
        if (_hover && on && (_primary || _danger)) border = Color.FromArgb(120, 255, 255, 255);

        if (fill != null) { Theme.FillRoundedRect(g, fill, r, _radius); fill.Dispose(); }
        if (!border.IsEmpty) using (var pen = new Pen(border)) Theme.DrawRoundedRect(g, pen, r, _radius);
        if (_down && on) using (var dark = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) Theme.FillRoundedRect(g, dark, r, _radius);

        if (!on) fore = Theme.TextMuted;

        // glyph and label, centred together; a label that does not fit gets a smaller font first
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        using var iconFont = Icons.IconFontOf(Font.Size + 1.5f);
        var iconSize = _icon.Length > 0 ? TextRenderer.MeasureText(g, _icon, iconFont, Size.Empty, flags) : Size.Empty;
        int gap = iconSize.Width > 0 && Text.Length > 0 ? 5 : 0;
        int room = Math.Max(0, Width - 8 - iconSize.Width - gap);
        var style = _primary ? FontStyle.Bold : Font.Style;
        float size = Font.Size;
        var textFont = new Font(Font.FontFamily, size, style);
        var textSize = Text.Length > 0 ? TextRenderer.MeasureText(g, Text, textFont, Size.Empty, flags) : Size.Empty;
        while (textSize.Width > room && size > 7f)
        {
            textFont.Dispose();
            size -= 0.5f;
            textFont = new Font(Font.FontFamily, size, style);
            textSize = TextRenderer.MeasureText(g, Text, textFont, Size.Empty, flags);
        }
        int textW = Math.Min(textSize.Width, room);
        int x = Math.Max(4, (Width - iconSize.Width - gap - textW) / 2);
        if (iconSize.Width > 0)
        {
            TextRenderer.DrawText(g, _icon, iconFont, new Rectangle(x, 0, iconSize.Width, Height), fore,
                flags | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            x += iconSize.Width + gap;
        }
        if (textW > 0)
            TextRenderer.DrawText(g, Text, textFont, new Rectangle(x, 0, textW, Height), fore,
                flags | TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        textFont.Dispose();
    }

    private static Color Blend(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
