/*
 * Gives WinForms menus a dark palette. The color table maps menu, hover, pressed, image-margin and
 * separator colors to Theme values. The renderer installs that table and sets each item's text
 * color before the base class draws it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalriTro;

public class ModernDarkColorTable : ProfessionalColorTable {
    public override Color ToolStripDropDownBackground => Theme.BgCard;
    public override Color MenuBorder => Theme.BorderSubtle;
    public override Color MenuItemBorder => Theme.PurpleGlow;
    /// <summary>
    /// Alpha 50 out of 255 gives a faint tint of PurpleGlow. The selected color and both hover
    /// gradient ends use this same value, so hover draws as a flat fill.
    /// </summary>
    public override Color MenuItemSelected => Color.FromArgb(50, Theme.PurpleGlow.R, Theme.PurpleGlow.G, Theme.PurpleGlow.B);
    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(50, Theme.PurpleGlow.R, Theme.PurpleGlow.G, Theme.PurpleGlow.B);
    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(50, Theme.PurpleGlow.R, Theme.PurpleGlow.G, Theme.PurpleGlow.B);
    public override Color MenuItemPressedGradientBegin => Theme.PurpleGlow;
    public override Color MenuItemPressedGradientEnd => Theme.PurpleDark;
    public override Color ImageMarginGradientBegin => Theme.BgCard;
    public override Color ImageMarginGradientMiddle => Theme.BgCard;
    public override Color ImageMarginGradientEnd => Theme.BgCard;
    public override Color SeparatorDark => Theme.BorderSubtle;
    public override Color SeparatorLight => Theme.BorderSubtle;
}

public class ModernDarkMenuRenderer : ToolStripProfessionalRenderer {
    public ModernDarkMenuRenderer() : base(new ModernDarkColorTable()) {}
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        // Hovered or selected items switch to pure white. All other items use Theme.TextWhite.
        e.TextColor = e.Item.Selected ? Color.White : Theme.TextWhite;
        base.OnRenderItemText(e);
    }
}
