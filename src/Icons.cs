using System.Drawing.Text;

namespace GalriTro;

/// <summary>
/// One-character glyphs for the UI. They are plain BMP symbols, so they render in the icon font
/// (Segoe UI Symbol on Windows, DejaVu Sans elsewhere) and also inside ordinary Segoe UI text
/// through font fallback. ScreenshotHarness reads the glyph fields by reflection.
/// </summary>
public static class Icons
{
    /// <summary>The icon font: the first of the candidates that is installed.</summary>
    public static readonly string FontFamily = PickFamily("Segoe UI Symbol", "DejaVu Sans");

    public static readonly string Add = "\u271A";         // ✚
    public static readonly string Attach = "\u26AF";      // ⚯
    public static readonly string Attention = "\u203C";   // ‼
    public static readonly string Block = "\u2296";       // ⊖
    public static readonly string Buzz = "\u26A1";        // ⚡
    public static readonly string Calendar = "\u25A6";    // ▦
    public static readonly string Camera = "\u25C9";      // ◉
    public static readonly string Chat = "\u275E";        // ❞
    public static readonly string Checkmark = "\u2713";   // ✓
    public static readonly string ChevronDown = "\u25BE"; // ▾
    public static readonly string Clipboard = "\u2692";   // ⚒
    public static readonly string Clock = "\u25F7";       // ◷
    public static readonly string Close = "\u2715";       // ✕
    public static readonly string Coffee = "\u2615";      // ☕
    public static readonly string Contacts = "\u263B";    // ☻
    public static readonly string Delete = "\u2716";      // ✖
    public static readonly string Document = "\u25A4";    // ▤
    public static readonly string Doodle = "\u2710";      // ✐
    public static readonly string Door = "\u25AF";        // ▯
    public static readonly string Dot = "\u2022";         // •
    public static readonly string Edit = "\u270E";        // ✎
    public static readonly string Files = "\u2750";       // ❐
    public static readonly string Forward = "\u279C";     // ➜
    public static readonly string Game = "\u265F";        // ♟
    public static readonly string Group = "\u2687";       // ⚇
    public static readonly string GroupAdd = "\u2295";    // ⊕
    public static readonly string Headphones = "\u266B";  // ♫
    public static readonly string Heart = "\u2665";       // ♥
    public static readonly string History = "\u21BA";     // ↺
    public static readonly string Home = "\u2302";        // ⌂
    public static readonly string Image = "\u25A8";       // ▨
    public static readonly string Invite = "\u2727";      // ✧
    public static readonly string Laptop = "\u2328";      // ⌨
    public static readonly string Like = "\u2605";        // ★
    public static readonly string List = "\u2630";        // ☰
    public static readonly string Location = "\u25CE";    // ◎
    public static readonly string Lock = "\u22A0";        // ⊠
    public static readonly string Mail = "\u2709";        // ✉
    public static readonly string Message = "\u275D";     // ❝
    public static readonly string Mic = "\u266A";         // ♪
    public static readonly string Monitor = "\u25AD";     // ▭
    public static readonly string Mute = "\u2298";        // ⊘
    public static readonly string Person = "\u26A5";      // ⚥
    public static readonly string Phone = "\u260E";       // ☎
    public static readonly string Play = "\u25B6";        // ▶
    public static readonly string Refresh = "\u21BB";     // ↻
    public static readonly string Room = "\u266F";        // ♯
    public static readonly string Save = "\u2714";        // ✔
    public static readonly string Search = "\u26B2";      // ⚲
    public static readonly string Send = "\u27A4";        // ➤
    public static readonly string Settings = "\u2699";    // ⚙
    public static readonly string Sliders = "\u2263";     // ≣
    public static readonly string Smiley = "\u263A";      // ☺
    public static readonly string Sparkle = "\u2726";     // ✦
    public static readonly string Sport = "\u25D3";       // ◓
    public static readonly string Tag = "\u2691";         // ⚑
    public static readonly string Unlock = "\u22A1";      // ⊡
    public static readonly string Upload = "\u2B06";      // ⬆
    public static readonly string Video = "\u2707";       // ✇
    public static readonly string Warning = "\u26A0";     // ⚠

    /// <summary>A new Font each call: callers dispose it or keep it as a Label's Font.</summary>
    public static Font IconFontOf(float size) => new(FontFamily, size, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>Draws glyph centred in rect.</summary>
    public static void DrawIcon(Graphics g, string glyph, Rectangle rect, Color color, float size)
    {
        using var font = IconFontOf(size);
        using var brush = new SolidBrush(color);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(glyph, font, brush, rect, sf);
    }

    private static string PickFamily(params string[] names)
    {
        try
        {
            using var fonts = new InstalledFontCollection();
            foreach (var n in names)
                if (fonts.Families.Any(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase))) return n;
        }
        catch (Exception ex) { Caught.Note("Icons.cs:fonts", ex); }
        return names[0];
    }
}
