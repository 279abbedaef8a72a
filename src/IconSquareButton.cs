namespace GalriTro;

/// <summary>Square icon-only button with its own tooltip (Tip).</summary>
public class IconSquareButton : Control
{
    private string _icon = "";
    private string _tipText = "";
    private ToolTip? _tip;
    private bool _hover, _down;

    public IconSquareButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(34, 32);
    }

    public string Icon { get => _icon; set { _icon = value ?? ""; Invalidate(); } }

    public string Tip
    {
        get => _tipText;
        set
        {
            _tipText = value ?? "";
            _tip ??= new ToolTip();
            _tip.SetToolTip(this, _tipText);
            AccessibleName = _tipText;
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.SetHighQuality(g);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        int radius = Math.Min(10, Height / 3);
        if (_hover && Enabled)
        {
            using (var b = new SolidBrush(_down ? Color.FromArgb(60, Theme.PurpleGlow) : Theme.BgCardInput)) Theme.FillRoundedRect(g, b, r, radius);
            using (var p = new Pen(Theme.BorderLight)) Theme.DrawRoundedRect(g, p, r, radius);
        }
        var color = !Enabled ? Theme.TextMuted : _hover ? Theme.PurpleLight : Theme.TextSecondary;
        Icons.DrawIcon(g, _icon, r, color, Math.Max(8f, Math.Min(Width, Height) * 0.36f));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _tip?.Dispose(); _tip = null; }
        base.Dispose(disposing);
    }
}
