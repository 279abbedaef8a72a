/*
 * Plays a list of stories one at a time in a borderless dialog, moving on by itself once a 40 ms
 * timer has added up five seconds for the current story. ShowCurrent fills the author and caption
 * labels, reports each story as viewed once, starts a background image download and invalidates
 * everything. Pic_Paint then draws the story itself on the picture box (an image, a video
 * placeholder or styled text), while the form's OnPaint draws one progress segment per story.
 * Clicks, the arrow keys and Space change the index or the paused flag that the timer reads.
 * Downloaded images go into a cache that the loader and the painter share under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalriTro;

public sealed class StoryViewerForm : Form
{
    private readonly ApiClient _api;
    private readonly List<StoryItem> _stories;
    private readonly Action? _onChanged;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Ids already reported during this dialog, so going back and forth sends each mark, and fires
    /// onChanged, only once per story.
    /// </summary>
    private readonly HashSet<string> _markedIds = new();
    /// <summary>
    /// Keyed by the story's content URL; every access locks it because both the async loader and
    /// the painter use it.
    /// </summary>
    private readonly Dictionary<string, Image> _imgCache = new();
    /// <summary>
    /// The current story's content when it is a video, otherwise empty; TryPlayVideo returns early
    /// on empty.
    /// </summary>
    private string _videoPath = "";
    private int _index;
    private bool _paused;
    private Label _caption = null!;
    private Label _authorLabel = null!;
    private Panel _progressHost = null!;
    private PictureBox _pic = null!;
    private Label _btnClose = null!;
    /// <summary>
    /// Elapsed fraction of the current story, from 0 to 1; OnPaint clamps it before drawing.
    /// </summary>
    private double _progress;
    private const double StorySeconds = 5.0;
    /// <summary>
    /// Fallback backgrounds, used when a story's Background is not a valid six-digit hex colour.
    /// </summary>
    private static readonly Color[] StoryBackgrounds =
    [
        Color.FromArgb(30, 41, 59), Color.FromArgb(76, 29, 149),
        Color.FromArgb(6, 78, 59), Color.FromArgb(127, 29, 29),
        Color.FromArgb(12, 74, 110), Color.FromArgb(59, 7, 36)
    ];

    public StoryViewerForm(ApiClient api, List<StoryItem> stories, Action? onChanged = null)
    {
        _api = api;
        _stories = stories;
        _onChanged = onChanged;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 760);
        BackColor = Color.Black;
        KeyPreview = true;
        TopMost = true;
        DoubleBuffered = true;
        Theme.EnableDarkTitleBar(Handle);
        _pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        _pic.Paint += Pic_Paint;
        Controls.Add(_pic);
        _progressHost = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.FromArgb(120, 0, 0, 0) };
        Controls.Add(_progressHost);
        // A label, not a Button: a button would take the focus and with it ←, → and Space (Space
        // clicked it), so they never reached KeyDown.
        _btnClose = new Label { Text = Icons.Close ?? "X", Font = new Font("Segoe UI", 14, FontStyle.Regular), ForeColor = Color.White, BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(40, 40), Location = new Point(ClientSize.Width - 46, 8), Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _btnClose.Click += (_, _) => Close();
        Controls.Add(_btnClose);
        _authorLabel = new Label { ForeColor = Color.White, Font = new Font("Segoe UI", 10f, FontStyle.Bold), AutoSize = false, Width = 360, Height = 22, Location = new Point(14, 24), Anchor = AnchorStyles.Left | AnchorStyles.Top };
        Controls.Add(_authorLabel);
        _caption = new Label { ForeColor = Color.White, Font = new Font("Segoe UI", 10f), AutoSize = false, Location = new Point(14, 48), Width = 360, Height = 40, Anchor = AnchorStyles.Left | AnchorStyles.Top };
        Controls.Add(_caption);
        // Added after the picture and the top panel, so brought in front of them.
        _btnClose.BringToFront(); _authorLabel.BringToFront(); _caption.BringToFront();
        // A video story's middle 30–70% opens the video. Otherwise the left 35% goes back and the
        // right 35% goes forward, and the band between toggles pause. At a width of 420, a click
        // at x = 100 (< 147) calls Prev.
        _pic.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_index < _stories.Count && _stories[_index].Type == "video" && e.X > _pic.Width * 0.3 && e.X < _pic.Width * 0.7) { TryPlayVideo(); return; }
            // ShowCurrent clears _paused, so setting it after Prev/Next leaves a clicked story
            // paused, while keyboard navigation keeps playing.
            if (e.X < _pic.Width * 0.35) { Prev(); _paused = true; }
            else if (e.X > _pic.Width * 0.65) { Next(); _paused = true; }
            else _paused = !_paused;
        };
        // 40 ms ticks: a five-second story needs about 125 of them.
        _timer = new System.Windows.Forms.Timer { Interval = 40 };
        _timer.Tick += (_, _) => Advance();
        _timer.Start();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Left) Prev();
            else if (e.KeyCode == Keys.Right) Next();
            else if (e.KeyCode == Keys.Space) _paused = !_paused;
        };
        // Deferred to Shown so the first story is marked and drawn once the window is on screen.
        Shown += (_, _) => ShowCurrent();
    }

    private void Advance()
    {
        // While paused the progress stays put but the form still repaints.
        if (_paused) { Invalidate(); return; }
        // Each 40 ms tick adds its share of StorySeconds; a timer firing late stretches this.
        _progress += _timer.Interval / 1000.0 / StorySeconds;
        // Each tick adds 0.04 / 5 = 0.008, so after about 125 ticks progress reaches 1.0 and the
        // next story starts.
        if (_progress >= 1.0) Next(); else Invalidate();
    }

    private void Next()
    {
        _progress = 0;
        // Running past the last story closes the dialog.
        if (_index < _stories.Count - 1) { _index++; ShowCurrent(); } else Close();
    }

    private void Prev()
    {
        _progress = 0;
        // On the first story there is nothing before it, so the story restarts with a sliver of
        // fill showing; the next timer tick repaints it.
        if (_index > 0) { _index--; ShowCurrent(); } else _progress = 0.02;
    }

    private void ShowCurrent()
    {
        // An index out of range, such as any index into an empty list, closes the dialog.
        if (_index < 0 || _index >= _stories.Count) { Close(); return; }
        var s = _stories[_index];
        _authorLabel.Text = $"{AuthorName(s.UserId)}  •  {s.TimeLeft} rămas";
        _caption.Text = string.IsNullOrEmpty(s.Caption) ? s.Content : s.Caption;
        // The mark is fire-and-forget, and onChanged runs at once, not after the server replies.
        if (!_markedIds.Contains(s.Id)) { _markedIds.Add(s.Id); _ = _api.MarkStoryViewedAsync(s.Id); _onChanged?.Invoke(); }
        // Only image stories whose URL is not yet cached start a download; until it lands, the
        // painter loads the image itself.
        if (s.Type == "image" && !string.IsNullOrEmpty(s.Content) && !_imgCache.ContainsKey(s.Content))
        {
            _ = LoadImageCachedAsync(s.Content);
        }
        _videoPath = s.Type == "video" ? s.Content : "";
        _progress = 0;
        _paused = false;
        // The picture box paints the story, the form the progress bars.
        Invalidate(true);
    }

    private async Task LoadImageCachedAsync(string url)
    {
        try
        {
            // The blocking download runs on the thread pool, keeping the UI responsive.
            var img = await Task.Run(() => LoadImage(url));
            if (img is null) return;
            // If another load for the same URL already stored an image, this copy is disposed, so
            // one instance per URL stays cached.
            lock (_imgCache) { if (!_imgCache.ContainsKey(url)) _imgCache[url] = img; else img.Dispose(); }
            // The repaint is posted to the UI thread; BeginInvoke can throw if the window handle
            // is already gone.
            if (!IsDisposed) try { BeginInvoke(new Action(_pic.Invalidate)); } catch (Exception ex) { Caught.Note("StoryViewerForm.cs:198", ex); }
        }
        catch (Exception) { }
    }

    private string AuthorName(string userId)
    {
        // The viewer's own stories get a fixed label; anyone else's show the raw user id.
        if (_api.CurrentUser is { } me && me.Id == userId) return "Povestea ta";
        return userId;
    }

    private void Pic_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Black);
        if (_index < 0 || _index >= _stories.Count) return;
        var s = _stories[_index];
        // Example: with no usable Background, story index 7 takes palette entry 7 % 6 = 1, the
        // second colour.
        var bg = ParseColor(s.Background, StoryBackgrounds[_index % StoryBackgrounds.Length]);
        g.FillRectangle(new SolidBrush(bg), _pic.ClientRectangle);
        if (s.Type == "image" && !string.IsNullOrEmpty(s.Content))
        {
            try
            {
                Image? img = null;
                bool cached;
                lock (_imgCache) cached = _imgCache.TryGetValue(s.Content, out img);
                // On a cache miss the image is downloaded synchronously during the paint and
                // disposed after drawing (not cached). If it still fails, control falls through to
                // the text drawing below.
                img ??= LoadImage(s.Content);
                if (img is not null)
                {
                    g.DrawImage(img, FitRect(img, _pic.ClientRectangle));
                    if (!cached) img.Dispose();
                    DrawScrimTop(g);
                    return;
                }
            }
            catch (Exception ex) { Caught.Note("StoryViewerForm.cs:235", ex); }
        }
        if (s.Type == "video" && !string.IsNullOrEmpty(s.Content))
        {
            DrawVideoPlaceholder(g, s);
            DrawScrimTop(g);
            return;
        }
        using (var font = FontFor(s))
        using (var brush = new SolidBrush(ParseColor(s.TextColor, Color.White)))
        using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            // Text sits in a band from 32% to 68% of the height, with 24 px side margins.
            var area = new RectangleF(24, _pic.Height * 0.32f, _pic.Width - 48, _pic.Height * 0.36f);
            var measured = g.MeasureString(s.Content, font, new SizeF(area.Width, 10000));
            // Text taller than the band gets one smaller font, 6 pt less but at least 12 pt ("big"
            // 40 becomes 34); there is no second shrink.
            Font fontToUse = measured.Height > area.Height
                ? new Font(font.FontFamily, Math.Max(12f, font.SizeInPoints - 6f), font.Style)
                : font;
            using var scaledFont = fontToUse;
            g.DrawString(s.Content, scaledFont, brush, area, fmt);
        }
        DrawScrimTop(g);
    }

    private void DrawVideoPlaceholder(Graphics g, StoryItem s)
    {
        using (var bg = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) g.FillRectangle(bg, _pic.ClientRectangle);
        var cx = _pic.Width / 2;
        var cy = _pic.Height / 2;
        // An 88 px circle centred horizontally, its centre 32 px above the middle (cy − 76 + 44),
        // with a white play triangle inside.
        var circle = new Rectangle(cx - 44, cy - 76, 88, 88);
        using (var cb = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) g.FillEllipse(cb, circle);
        using (var tb = new SolidBrush(Color.White))
        {
            g.FillPolygon(tb,
            [
                new Point(circle.X + 34, circle.Y + 26),
                new Point(circle.X + 34, circle.Y + 62),
                new Point(circle.X + 62, circle.Y + 44)
            ]);
        }
        using (var f1 = new Font("Segoe UI", 12f, FontStyle.Bold))
        using (var b1 = new SolidBrush(Color.White))
        {
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString("Redare video", f1, b1, new RectangleF(0, cy + 24, _pic.Width, 24), sf);
        }
        using (var f2 = new Font("Segoe UI", 8.5f))
        using (var b2 = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
        {
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString("se deschide in playerul de sistem", f2, b2, new RectangleF(0, cy + 50, _pic.Width, 20), sf);
        }
    }

    private void TryPlayVideo()
    {
        if (string.IsNullOrEmpty(_videoPath)) return;
        try
        {
            var url = _videoPath;
            // A server-relative path is joined to the server URL. Only an absolute http or https
            // URL is handed to the shell, which opens it in the system's default handler.
            if (url.StartsWith("/")) url = ApiClient.DiscoverServerUrl().TrimEnd('/') + url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nu pot deschide videoclipul: " + ex.Message, "Video", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void DrawScrimTop(Graphics g)
    {
        // At 90° the gradient runs downward from 150-alpha black to clear over the top 120 px,
        // keeping the white labels readable over bright content.
        using var bg = new LinearGradientBrush(new Rectangle(0, 0, _pic.Width, 120), Color.FromArgb(150, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90f);
        g.FillRectangle(bg, new Rectangle(0, 0, _pic.Width, 120));
    }

    private static Font FontFor(StoryItem s)
    {
        // Any unknown style, including "bold", gets 26 pt; "bold" only changes the weight below.
        float size = s.Style switch { "impact" => 30, "big" => 40, "small" => 16, "hand" => 26, _ => 26 };
        var style = s.Style == "bold" ? FontStyle.Bold : FontStyle.Regular;
        var family = s.Style == "hand" ? "Comic Sans MS" : "Segoe UI";
        // If the family cannot be created, Segoe UI at the same size and style is used instead.
        try { return new Font(family, size, style); } catch { return new Font("Segoe UI", size, style); }
    }

    private static Image? LoadImage(string url)
    {
        try
        {
            if (url.StartsWith("/")) url = ApiClient.DiscoverServerUrl().TrimEnd('/') + url;
            // After joining, anything not starting with "http" yields null, as does any download
            // or decode failure.
            if (!url.StartsWith("http")) return null;
            using var wc = new System.Net.WebClient();
            var bytes = wc.DownloadData(url);
            // GDI+ reads from the stream for the bitmap's whole life, so the stream stays open.
            return new Bitmap(new System.IO.MemoryStream(bytes));
        }
        catch { return null; }
    }

    private static Rectangle FitRect(Image img, Rectangle target)
    {
        // Letterboxes while keeping the aspect ratio: an 800×400 image (ar 2) in 420×760 (tar ≈
        // 0.55) gets w = 420, h = 210, centred at y = (760 − 210) / 2 = 275.
        double ar = (double)img.Width / img.Height, tar = (double)target.Width / target.Height;
        int w, h;
        if (ar > tar) { w = target.Width; h = (int)(w / ar); }
        else { h = target.Height; w = (int)(h * ar); }
        return new Rectangle(target.X + (target.Width - w) / 2, target.Y + (target.Height - h) / 2, w, h);
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try
        {
            hex = hex.Trim();
            if (hex.StartsWith("#")) hex = hex[1..];
            // Only RRGGBB with an optional leading '#' is read: "#FF8800" gives (255, 136, 0).
            // Other lengths, and non-hex digits via the catch, return the fallback.
            if (hex.Length != 6) return fallback;
            return Color.FromArgb(Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));
        }
        catch { return fallback; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float y = 12;
        for (int i = 0; i < _stories.Count; i++)
        {
            // Segments share the width minus 14 px margins and 4 px gaps: at 420 px with 5 stories
            // each is (420 − 28 − 16) / 5 = 75.2 px wide.
            float w = (Width - 28f - (_stories.Count - 1) * 4f) / Math.Max(1, _stories.Count);
            float x = 14 + i * (w + 4);
            using (var track = new SolidBrush(Color.FromArgb(90, 255, 255, 255))) g.FillRectangle(track, x, y, w, 3);
            // Earlier stories draw full, the current one partly, and later ones only their faint
            // track.
            if (i <= _index)
            {
                float frac = i < _index ? 1f : (float)Math.Clamp(_progress, 0, 1);
                using var fill = new SolidBrush(Color.White);
                g.FillRectangle(fill, x, y, w * frac, 3);
            }
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer first keeps ticks from calling Next or Invalidate on a closed form.
        _timer.Stop();
        _timer.Dispose();
        base.OnFormClosed(e);
    }

    public static void Show(IWin32Window owner, ApiClient api, List<StoryItem> stories, Action? onChanged)
    {
        // A form shown with ShowDialog is not disposed when it closes, so the using disposes it
        // once the dialog returns.
        using var dlg = new StoryViewerForm(api, stories, onChanged);
        dlg.ShowDialog(owner);
    }
}
