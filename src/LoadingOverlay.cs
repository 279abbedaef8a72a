/*
 * Draws an animated loading screen as a child control that fills its parent: a radial backdrop, a
 * bobbing and tilting logo with a glow, a wordmark, a sliding indeterminate bar and an uppercase
 * status line. Start resets the animation clock, shows the control, brings it to the front and
 * starts a timer. Each tick advances the clock and invalidates, and OnPaint derives every moving
 * position from that one clock. Stop halts the timer and hides the control, and Dispose releases
 * the timer.
 */
using System.ComponentModel;

namespace GalriTro;

/// <summary>
/// Full loading screen with the Bubu logo + wordmark and a progress
/// bar. Drawn centered over whatever control contains it (it dock-fills
/// its parent). Has no shell window of its own — drawn as a child control.
/// </summary>
public class LoadingOverlay : Control
{
    private readonly System.Windows.Forms.Timer _animTimer;
    /// <summary>
    /// Animation clock in arbitrary units, advanced by 0.05 per tick; all motion in OnPaint is a
    /// sine of this value.
    /// </summary>
    private float _animTime = 0f;
    private string _statusText = "Se conectează...";

    /// <summary>
    /// Hidden from designer serialization so the runtime status is not written into designer code;
    /// setting it repaints at once.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string StatusText { get => _statusText; set { _statusText = value; Invalidate(); } }

    public LoadingOverlay()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Fill;
        Visible = false; // hidden until Start()
        
        _animTimer = new System.Windows.Forms.Timer { Interval = 16 }; // 60fps smooth animation
        _animTimer.Tick += (_, _) =>
        {
            _animTime += 0.05f;
            Invalidate();
        };
    }

    public void Start(string initialStatus = "Se conectează la server...")
    {
        _statusText = initialStatus;
        // Resetting to zero starts every sine at phase 0, so the logo begins level and upright and
        // the bar pill begins centered.
        _animTime = 0f;
        Visible = true;
        BringToFront();
        _animTimer.Start();
    }

    public void Stop()
    {
        _animTimer.Stop();
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        Theme.SetHighQuality(g);

        int centerX = Width / 2;
        int centerY = Height / 2;

        // Paint a dark-gradient backdrop filling everything
        var gradRect = new Rectangle(centerX - Math.Max(Width, Height), centerY - Math.Max(Width, Height), Math.Max(Width, Height) * 2, Math.Max(Width, Height) * 2);
        // The ellipse has radius max(Width, Height) around the center, which is larger than the
        // half-diagonal, so the path covers every pixel of the client rectangle. A path gradient
        // paints only inside its path, so a smaller ellipse would leave the corners unpainted.
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            path.AddEllipse(gradRect);
            using var grad = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterPoint = new PointF(centerX, centerY),
                CenterColor = Color.FromArgb(30, 41, 59),
                SurroundColors = new[] { Color.FromArgb(11, 15, 25) }
            };
            g.FillRectangle(grad, ClientRectangle);
        }

        // ── Floating and rotating Bubu Logo with glowing halo ──
        float floatY = (float)Math.Sin(_animTime * 3f) * 8f;
        // Shares the phase of floatY, so the logo tilts up to 1.5 degrees while it bobs up to 8
        // pixels either way.
        float rotateDeg = (float)Math.Sin(_animTime * 3f) * 1.5f;
        int size = 100;
        // Centered on the origin so the translate and rotate below turn the logo about its own
        // center.
        var logoRect = new Rectangle(-size / 2, -size / 2, size, size);
        
        // Glowing halo behind Bubu
        var glowRect = new Rectangle(centerX - 75, (int)(centerY - 120 + floatY) - 75, 150, 150);
        // The 150-pixel glow is centered on the same moving point as the 100-pixel logo, so it
        // follows the bob.
        using (var glowPath = new System.Drawing.Drawing2D.GraphicsPath())
        {
            glowPath.AddEllipse(glowRect);
            using var glowBrush = new System.Drawing.Drawing2D.PathGradientBrush(glowPath)
            {
                CenterColor = Color.FromArgb(75, Color.FromArgb(124, 58, 237)),
                SurroundColors = new[] { Color.Transparent }
            };
            g.FillEllipse(glowBrush, glowRect);
        }

        // Saving and restoring the graphics state confines the translate and rotate to the logo,
        // so the wordmark and bar are drawn untransformed.
        var oldState = g.Save();
        g.TranslateTransform(centerX, centerY - 120 + floatY);
        g.RotateTransform(rotateDeg);
        Theme.DrawBubuLogo(g, logoRect);
        g.Restore(oldState);

        Theme.DrawWordmark(g, centerX - 68, centerY - 10, 24f);

        // ── Animated compact progress bar ──
        int barWidth = 220;
        int barHeight = 5;
        var barX = centerX - barWidth / 2;
        var barY = centerY + 45;

        // Elegant bar background track
        var barRect = new Rectangle(barX, barY, barWidth, barHeight);
        using (var trackBrush = new SolidBrush(Color.FromArgb(30, 41, 59)))
        {
            Theme.FillRoundedRect(g, trackBrush, barRect, 2);
        }

        // Sliding indeterminate gradient capsule
        float progress = (float)((Math.Sin(_animTime * 2.2f) + 1d) / 2d);
        // progress maps the sine into 0..1. With the 220-pixel bar the pill is (int)83.6 = 83
        // pixels wide and its offset runs from 0 to 137, so it stays on the track; at progress 0.5
        // the offset is 68.
        int pillWidth = (int)(barWidth * 0.38f);
        int pillX = barX + (int)((barWidth - pillWidth) * progress);
        var pillRect = new Rectangle(pillX, barY, pillWidth, barHeight);

        // Guards the gradient brush, which cannot be built from an empty rectangle.
        if (pillRect.Width > 0 && pillRect.Height > 0)
        {
            using var pillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                pillRect,
                Theme.PurpleLight,
                Theme.PinkAccent,
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            Theme.FillRoundedRect(g, pillBrush, pillRect, 2);
        }

        // ── Status text beneath the bar ──
        using var statusFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var statusBrush = new SolidBrush(Theme.TextSecondary);
        using var textSf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // Spans the full control width so the centered StringFormat centers the text horizontally,
        // 18 pixels below the bar's top edge.
        var textRect = new Rectangle(0, barY + 18, Width, 24);
        g.DrawString(_statusText.ToUpperInvariant(), statusFont, statusBrush, textRect, textSf);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a managed component, so it is disposed only on the disposing path.
        if (disposing) _animTimer.Dispose();
        base.Dispose(disposing);
    }
}
