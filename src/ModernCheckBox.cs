/*
 * Draws a WinForms check box entirely by hand in the app's theme colors, while the base CheckBox
 * keeps the checked state and click handling. OnPaint fills the background and draws a rounded
 * 18-pixel box: a gradient fill with a stroked tick when checked, a flat bordered box when not. It
 * then draws the label beside the box. Each change of state, click and mouse entry or exit calls
 * Invalidate, so the next paint shows it. GetPreferredSize reports the same layout, so auto-sizing
 * matches what is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalriTro
{
    public class ModernCheckBox : CheckBox
    {
        /// <summary>
        /// Mouse enter and leave set this flag, and only OnPaint reads it, to brighten the border,
        /// outline and label.
        /// </summary>
        private bool _isHovered = false;

        public ModernCheckBox()
        {
            // UserPaint hands all drawing to OnPaint. AllPaintingInWmPaint together with
            // OptimizedDoubleBuffer paints in one buffered pass to avoid flicker, and
            // SupportsTransparentBackColor permits the transparent BackColor set below.
            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            this.BackColor = Color.Transparent;
            this.ForeColor = Theme.TextWhite;
            this.Cursor = Cursors.Hand;
            this.Font = new Font("Segoe UI", 9.5f);
        }

        protected override void OnCheckedChanged(System.EventArgs e)
        {
            base.OnCheckedChanged(e);
            Invalidate();
        }

        protected override void OnClick(System.EventArgs e)
        {
            base.OnClick(e);
            Invalidate();
        }

        protected override void OnMouseEnter(System.EventArgs e)
        {
            base.OnMouseEnter(e);
            _isHovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            base.OnMouseLeave(e);
            _isHovered = false;
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            var textSize = TextRenderer.MeasureText(Text, Font);
            // 26 is the 18-pixel box plus the 8-pixel gap used in OnPaint. For example, text
            // measuring 60 by 17 gives 86 by 24, and the height never drops below 24.
            return new Size(26 + textSize.Width, Math.Max(24, textSize.Height + 4));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);

            var bg = BackColor;
            // A transparent back color is swapped for the parent's, or for BgDark when there is no
            // parent or the parent is transparent too. This matters because the whole client area
            // is filled next.
            if (bg.A == 0) bg = Parent?.BackColor ?? Theme.BgDark;
            if (bg.A == 0) bg = Theme.BgDark;

            using (var bgBrush = new SolidBrush(bg))
            {
                g.FillRectangle(bgBrush, ClientRectangle);
            }

            var boxSize = 18;
            // This centres the box vertically and clamps it to 0 when the control is shorter than
            // 18 pixels.
            var boxY = Math.Max(0, (Height - boxSize) / 2);
            var boxRect = new Rectangle(0, boxY, boxSize, boxSize);

            if (Checked)
            {
                using (var fillBrush = new LinearGradientBrush(boxRect, Theme.PurpleLight, Theme.PurpleDark, LinearGradientMode.ForwardDiagonal))
                {
                    Theme.FillRoundedRect(g, fillBrush, boxRect, 4);
                    using (var checkPen = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // The two strokes form the tick inside the box: down from (4,9) to
                        // (7.5,13), then up to (14,5).
                        g.DrawLine(checkPen, boxRect.X + 4, boxRect.Y + 9, boxRect.X + 7.5f, boxRect.Y + 13);
                        g.DrawLine(checkPen, boxRect.X + 7.5f, boxRect.Y + 13, boxRect.X + 14, boxRect.Y + 5);
                    }
                    if (_isHovered)
                    {
                        using (var hoverPen = new Pen(Color.FromArgb(120, 255, 255, 255), 1.2f))
                            Theme.DrawRoundedRect(g, hoverPen, boxRect, 4);
                    }
                }
            }
            else
            {
                using (var borderBrush = new SolidBrush(_isHovered ? Theme.BgCard : Theme.BgCardInput))
                {
                    Theme.FillRoundedRect(g, borderBrush, boxRect, 4);
                    using (var borderPen = new Pen(_isHovered ? Theme.PurpleLight : Theme.BorderSubtle, _isHovered ? 1.5f : 1.2f))
                        Theme.DrawRoundedRect(g, borderPen, boxRect, 4);
                }
            }

            if (!string.IsNullOrEmpty(Text))
            {
                // The label starts after the box and the gap and takes the remaining width.
                var textRect = new Rectangle(boxSize + 8, 0, Width - (boxSize + 8), Height);
                using (var textBrush = new SolidBrush(_isHovered ? Color.White : ForeColor))
                using (var sf = new StringFormat
                {
                    LineAlignment = StringAlignment.Center,
                    FormatFlags = StringFormatFlags.NoWrap
                })
                {
                    g.DrawString(Text, Font, textBrush, textRect, sf);
                }
            }
        }
    }
}
