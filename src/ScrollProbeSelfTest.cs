/*
 * Runs a console self-test that renders a native AutoScroll panel and a DarkScrollPanel to bitmaps
 * and counts bright pixels in the rightmost 14-pixel strip, then times repeated repaints of a
 * DarkScrollPanel holding 40 rows. Results accumulate through the local Ok callback, which
 * HangGuard also receives, and HangGuard disposes the first two panels through its cleanup action
 * after its own check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalriTro;

/// <summary>
/// Verifies DarkScrollPanel's scroll bar actually renders, and survives repeated repaints.
/// </summary>
public static class ScrollProbeSelfTest
{
    /// <summary>
    /// Returns a process-style exit code: 0 when every check passed, 1 otherwise.
    /// </summary>
    public static int Run()
    {
        int pass = 0, fail = 0;
        // Local function closing over pass and fail; it is handed to HangGuard as a delegate so
        // that check counts toward the same totals.
        void Ok(string what, bool good, string detail = "")
        {
            if (good) { pass++; Console.WriteLine("  OK   " + what); }
            else { fail++; Console.WriteLine("  FAIL " + what + " - " + detail); }
        }

        // --- the bar actually draws
        var native = new System.Windows.Forms.Panel();
        native.Size = new Size(320, 200);
        native.AutoScroll = true;
        native.BackColor = Color.FromArgb(11, 15, 25);
        // The 900-pixel-tall child inside a 200-pixel-tall panel overflows, so a vertical bar is
        // needed.
        native.Controls.Add(new System.Windows.Forms.Panel{ Width = 300, Height = 900, BackColor = Color.FromArgb(20,26,48)});
        int nativeLight = Render(native);

        var ours = new DarkScrollPanel { Size = new Size(320, 200) };
        var inner = new System.Windows.Forms.Panel{ Width = 300, Height = 900, BackColor = Color.FromArgb(20,26,48)};
        ours.Content = inner;
        int ourLight = Render(ours);

        Console.WriteLine($"  info  AutoScroll -> {nativeLight} pixeli luminosi in zona barei");
        Console.WriteLine($"  info  DarkScroll  -> {ourLight} pixeli luminosi in zona barei");
        Ok("bara noastra este vizibila", ourLight > 50, "doar " + ourLight + " pixeli — nu se deseneaza");
        // This check probes DrawToBitmap itself, and its failure detail attributes a low count to
        // the native bar not being captured rather than to DarkScrollPanel.
        Ok("bara nativa s-ar vedea daca DrawToBitmap o deseneaza", nativeLight > 50,
           "DrawToBitmap NU deseneaza bara nativa, deci masuratorile mele  anterioare pe aceasta culoare masurau marginea ferestrei");

        // Both panels stay alive until HangGuard finishes its timing check and calls this cleanup.
        HangGuard(Ok, () => { native.Dispose(); ours.Dispose(); });

        Console.WriteLine($"[scrollprobe] {pass} pass / {fail} fail");
        return fail == 0 ? 0 : 1;
    }

    private static void HangGuard(System.Action<string, bool, string> ok, System.Action cleanup)
    {
        var bar = new DarkScrollPanel { Size = new Size(300, 200) };
        var inner = new System.Windows.Forms.Panel{ Dock = DockStyle.None, BackColor = Color.FromArgb(20, 26, 48)};
        bar.Content = inner;

        // Keeps every row as wide as the content's client area after each resize, and ignores any
        // exception.
        inner.Resize += (_, _) =>
        {
            try { foreach (System.Windows.Forms.Control row in inner.Controls) row.Width = inner.ClientSize.Width; }
            catch { }
        };
        for (int i = 0; i < 40; i++)
        {
            var row = new System.Windows.Forms.Panel{ BackColor = Color.FromArgb(30, 36, 60)};
            // Rows are 58 pixels apart, so 40 rows span 40 × 58 = 2320 pixels, matching the height
            // set below.
            row.Bounds = new Rectangle(0, i * 58, inner.ClientSize.Width, 58);
            row.Paint += (s, e) => e.Graphics.FillRectangle(Brushes.SlateBlue, 4, 4, 40, 40);
            inner.Controls.Add(row);
        }
        inner.Height = 2320;

        const double perPaintMs = 100;

        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 12; i++)
        {
            // Refresh repaints synchronously and DoEvents pumps pending messages, so each pass
            // goes through the full paint path.
            bar.Refresh();
            Application.DoEvents();
        }
        sw.Stop();

        // The limit is perPaintMs × 40 = 4000 ms for all 12 repaints together.
        ok("pictarea repetata nu se blocheaza", sw.ElapsedMilliseconds < perPaintMs * 40,
           $"a durat {sw.ElapsedMilliseconds} ms pe 12 pictari");
        bar.Dispose();
        cleanup();
    }

    private static int Render(Control c)
    {
        int light = 0;
        // A control with zero width or height makes the Bitmap constructor throw.
        using var bmp = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
        // Only the rightmost 14 columns are scanned, where a vertical bar sits; a 320×200 control
        // gives 14 × 200 = 2800 pixels at most.
        for (int y = 0; y < bmp.Height; y++)
            for (int x = bmp.Width - 14; x < bmp.Width; x++)
            {
                var px = bmp.GetPixel(x, y);
                // Weighted luminance with a threshold of 70: the background 11,15,25 gives about
                // 14 and the content colour 20,26,48 about 26, so only brighter bar pixels count.
                if ((int)(0.299 * px.R + 0.587 * px.G + 0.114 * px.B) > 70) light++;
            }
        return light;
    }
}
