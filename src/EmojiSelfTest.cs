/*
 * Runs a console self-test that draws the same emoji string through the app's two text paths,
 * TextRenderer (GDI) on the left and Graphics.DrawString (GDI+) on the right, on one borderless
 * top-most window. ProbeBoth shows the window and waits for it to paint. It then captures the
 * window with PrintWindow once per Measure call and once more for Save. Measure scores each emoji
 * rectangle by how many sampled pixels have strong chroma, and Run turns those counts into
 * pass/fail lines and a return code.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GalriTro;

/// <summary>
/// Auto-test pentru emoji: --emoji-selftest
///
/// Desenează exact aceleași emoji-uri pe cele DOUĂ căi folosite de aplicație
/// (TextRenderer/GDI pentru reacții, Graphics.DrawString/GDI+ pentru mesaje),
/// le capturează cu PrintWindow, și testează că pixelii sunt
/// COLORAȚI. O emoji desenată în alb negru aici e exact bug-ul raportat.
/// </summary>
public static class EmojiSelfTest
{
    /// <summary>
    /// PrintWindow flag that asks for the window's full rendered content; Measure and Save both
    /// pass it.
    /// </summary>
    private const uint PW_RENDERFULLCONTENT = 0x00000002;
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    /// <summary>
    /// Both paths draw this same string, so their scores can be compared directly.
    /// </summary>
    private const string Sample = "😀👍🔥😂😊😢";
    /// <summary>
    /// Size of one half of the panel; the window is two halves plus 20 pixels wide, so 620 by 130.
    /// </summary>
    private const int PanelW = 300, PanelH = 130;

    public static int Run()
    {
        int pass=0, fail=0;
        var (a, b) = ProbeBoth(out var saved);
        Console.WriteLine("  info  captura: " + saved);
        Console.WriteLine($"  info  croma GDI  (TextRenderer) = {a.chroma,6:F1}  (pixeli colorati: {a.colored})");
        Console.WriteLine($"  info  croma GDI+ (DrawString)    = {b.chroma,6:F1}  (pixeli colorati: {b.colored})");
        // A path passes only with more than 200 colored samples. Measure reads every second pixel,
        // so a 290 by 80 emoji rectangle gives 145 times 40, or 5800 samples.
        if (a.colored > 200) { pass++; Console.WriteLine("  OK   emoji-urile ies colorate pe calea TextRenderer (reactii)"); }
        else { fail++; Console.WriteLine($"  FAIL TextRenderer: doar {a.colored} pixeli colorati"); }
        if (b.colored > 200) { pass++; Console.WriteLine("  OK   emoji-urile ies colorate pe calea DrawString (mesaje)"); }
        else { fail++; Console.WriteLine($"  FAIL DrawString: doar {b.colored} pixeli colorati"); }
        Console.WriteLine($"[emoji-selftest] {pass} pass / {fail} fail");
        // The result is nonzero when either path failed, so a caller can use it as a process exit
        // code.
        return fail > 0 ? 1 : 0;
    }

    struct Result { public string label; public double chroma; public int colored; }

    /// <summary>Masoara AMBELE cai intr-un singur panel.</summary>
    static (Result a, Result b) ProbeBoth(out string saved)
    {
        var panel = new Form
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true,
            StartPosition = FormStartPosition.Manual, Location = new Point(40, 40),
            Size = new Size(PanelW * 2 + 20, PanelH), BackColor = Theme.BgDark,
        };
        // The window has no border, so its client area starts at the window's top-left. These
        // client rectangles can therefore be used directly as coordinates in the PrintWindow
        // bitmap.
        var leftLabel  = new Rectangle(6, 4, PanelW, 20);
        var rightLabel = new Rectangle(PanelW + 16, 4, PanelW, 20);
        var leftEmoji  = new Rectangle(10, 34, PanelW - 10, 80);
        var rightEmoji = new Rectangle(PanelW + 20, 34, PanelW - 10, 80);
        panel.Paint += (_, e) =>
        {
            // Fonts and the brush are created on each paint and disposed when the handler ends.
            using var lf = new Font("Segoe UI", 8f);
            TextRenderer.DrawText(e.Graphics, "TextRenderer (reacții)", lf, leftLabel, Color.Gainsboro,
                TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, "Graphics.DrawString (mesaje)", lf, rightLabel, Color.Gainsboro,
                TextFormatFlags.NoPadding);
            using var font = new Font("Segoe UI Emoji", 28f);
            // White text matters here: a monochrome white glyph has equal R, G and B, i.e. zero
            // chroma, so it cannot add colored samples on its own.
            TextRenderer.DrawText(e.Graphics, Sample, font, leftEmoji, Color.White,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            using var sb = new SolidBrush(Color.White);
            // DrawString gets only the rectangle's corner, so its text is not clipped to
            // rightEmoji the way TextRenderer's is. Measure still reads only inside that
            // rectangle.
            e.Graphics.DrawString(Sample, font, sb, new PointF(rightEmoji.X, rightEmoji.Y));
        };
        // Refresh paints synchronously. DoEvents handles pending messages, DwmFlush waits for
        // composition, and the sleeps give the window more time to appear before the first
        // capture.
        panel.Show(); panel.BringToFront(); panel.Refresh();
        Application.DoEvents(); DwmFlush();
        Thread.Sleep(900); Application.DoEvents(); DwmFlush(); Thread.Sleep(300);

        // Each Measure call takes its own fresh capture of the same window.
        var aa = Measure(panel, leftEmoji);
        var bb = Measure(panel, rightEmoji);
        // The saved image is captured before the window is closed and disposed.
        saved = Save(panel, leftEmoji, rightEmoji);
        panel.Close(); panel.Dispose();
        return (new Result { label="GDI", chroma=aa.chroma, colored=aa.colored },
                new Result { label="GDI+", chroma=bb.chroma, colored=bb.colored });
    }

    /// <summary>Salveaza captura pe disc ca sa se poata verifica vizual.</summary>
    private static string Save(Form form, Rectangle a, Rectangle b)
    {
        // Any failure while capturing or writing is swallowed and reported as an empty path, so a
        // save error never changes the pass/fail result.
        try
        {
            using var full = new Bitmap(form.Width, form.Height);
            using (var g = Graphics.FromImage(full))
            {
                var hdc = g.GetHdc();
                try { PrintWindow(form.Handle, hdc, PW_RENDERFULLCONTENT); }
                finally { g.ReleaseHdc(hdc); }
            }
            // The same file name under the temp folder is used on every run, so each run
            // overwrites the previous image.
            var dir  = Path.Combine(Path.GetTempPath(), "callatec-emoji");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "ambele-cai.png");
            full.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            return file;
        } catch { return ""; }
    }

    /// <summary>Numara pixelii colorati (saturati) din zona respectiva.</summary>
    static (double chroma, int colored) Measure(Form form, Rectangle client)
    {
        using var bmp = new Bitmap(form.Width, form.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            var hdc = g.GetHdc();
            try { PrintWindow(form.Handle, hdc, PW_RENDERFULLCONTENT); }
            finally { g.ReleaseHdc(hdc); }
        }
        // Samples every second pixel in both directions. Points outside the bitmap are skipped and
        // not counted.
        double sum = 0; int count = 0, colored = 0;
        for (int y = client.Top; y < client.Bottom; y += 2)
            for (int x = client.Left; x < client.Right; x += 2)
            {
                if (x < 0 || y < 0 || x >= bmp.Width || y >= bmp.Height) continue;
                Color c = bmp.GetPixel(x, y);
                int max = Math.Max(c.R, Math.Max(c.G, c.B));
                int min = Math.Min(c.R, Math.Min(c.G, c.B));
                // Chroma is the highest channel minus the lowest: (230, 180, 40) gives 190 and
                // counts as colored, while grey (200, 200, 200) gives 0.
                int chroma = max - min;
                sum += chroma;
                if (chroma > 60) colored++;
                count++;
            }
        // Returns the mean chroma of the counted samples and how many exceeded 60. A rectangle
        // that lies wholly outside the bitmap gives (0, 0).
        return count == 0 ? (0, 0) : (sum / count, colored);
    }
}
