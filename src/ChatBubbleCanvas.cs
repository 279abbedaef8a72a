/*
 * Draws a chat history as a custom-painted, scrollable column of bubbles and handles the mouse for
 * selection, reactions and voice playback. Messages enter through AddMessage into one list.
 * RecalculateLayout measures each message and stores its rectangles on the item in content
 * coordinates. OnPaint, the mouse handlers and the voice timer read only those cached rectangles
 * and convert them to or from screen coordinates with the scroll bar's value, so AddMessage,
 * Reload, RecalculateLayoutNow and OnResize all call RecalculateLayout. Images download in the
 * background into caches that every instance shares, and a repaint is posted back to the UI thread
 * when each download ends. Voice notes stream through NAudio, one at a time: a stopwatch gives the
 * progress, and a 40 ms timer repaints the note that is playing.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using NAudio.Wave;

namespace GalriTro;

public class ChatBubbleCanvas : UserControl
{
    /// <summary>
    /// Docked on the right and shown only while the content is taller than the client area. Its
    /// Value is the number of content pixels scrolled off the top, and the whole class uses it to
    /// convert between content and screen coordinates.
    /// </summary>
    private readonly VScrollBar _scrollBar;
    /// <summary>
    /// Height of all laid-out content, including 12 px of top padding and 16 px of bottom padding;
    /// it becomes the scroll bar's Maximum.
    /// </summary>
    private int _totalContentHeight = 0;
    /// <summary>
    /// The message hit by the last mouse-down, or null when the click hit no message; the copy-text
    /// menu item and the double-click event both read it.
    /// </summary>
    private ChatMessageItem? _selectedMsg = null;

    /// <summary>
    /// Playback state for the single voice note that can play at a time. ToggleVoice sets these
    /// together after a successful start, and StopVoice clears them together.
    /// </summary>
    private WaveOutEvent? _voiceOut;
    private WaveStream? _voiceStream;
    private string? _voiceMsgId;
    /// <summary>
    /// Measures wall-clock time since playback started. Progress, the remaining seconds and the
    /// end-of-note check all come from it, not from the stream position.
    /// </summary>
    private readonly Stopwatch _voicePos = new();
    /// <summary>
    /// Ticks every 40 ms while a note plays, so its bars and countdown repaint.
    /// </summary>
    private readonly System.Windows.Forms.Timer _voiceTimer = new() { Interval = 40 };
    /// <summary>
    /// Height reserved below a text bubble for its row of reaction pills; layout adds 6 px of
    /// spacing to it.
    /// </summary>
    public const int ReactionRowHeight = 22;
    /// <summary>
    /// Base address for relative voice and image URLs, stored without a trailing slash by
    /// SetBaseUrlForVoice.
    /// </summary>
    private string _baseUrlForVoice = "";

    private string? _myId;

    /// <summary>
    /// Matched case-insensitively by IsImageUrl against the text from the last dot of the file
    /// name.
    /// </summary>
    internal static readonly string[] ImageExtensions =
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

    // Consideram poza doar dupa EXTENSIE.
    internal static bool IsImageUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // The query and fragment are cut first, then everything up to the last '/'. Example:
        // "a/b/photo.PNG?x=1#y" leaves "photo.PNG", and ".PNG" matches. "archive.tar.gz" yields
        // ".gz", which does not match, and a name with no dot returns false.
        string clean = url!.Split('?')[0].Split('#')[0];
        string name = clean[(clean.LastIndexOf('/') + 1)..];
        int dot = name.LastIndexOf('.');
        if (dot < 0) return false;
        return Array.Exists(ImageExtensions,
            ext => string.Equals(ext, name[dot..], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decoded bitmaps and failed loads, keyed by the message's ImageUrl as given, not by the
    /// resolved absolute URL. Both maps are static, so every canvas shares them. Nothing in this
    /// class removes entries, so a URL that failed once is not downloaded again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Image> _imageCache = new();
    private static readonly ConcurrentDictionary<string, string?> _imageErrors = new();
    /// <summary>
    /// URLs this instance has already started downloading, so that repeated paints start at most
    /// one download per URL; it is read and written only under its own lock in GetImage.
    /// </summary>
    private readonly HashSet<string?> _requestedImages = new();

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? MyUserId
    {
        get { return _myId; }
        // This only repaints. The "mine" flags on reaction pills are computed in MeasureReactions
        // during layout, so they reflect a new id only after the next RecalculateLayout.
        set { _myId = value; Invalidate(); }
    }

    /// <summary>
    /// Re-reads the theme, font size and timestamp switch from AppSettings. A null theme falls back
    /// to "space" and a font size of zero or less falls back to 10 pt. The method then lays out
    /// again, because font size and timestamps change bubble sizes.
    /// </summary>
    public void Reload()
    {
        CurrentTheme = AppSettings.Current.DefaultIMVironment ?? "space";
        FontSize = AppSettings.Current.ChatFontSize > 0 ? AppSettings.Current.ChatFontSize : 10f;
        ShowTimestamps = AppSettings.Current.ShowTimestamps;
        RecalculateLayout(); Invalidate();
    }

    /// <summary>
    /// Messages in display order. Layout and paint walk the list from top to bottom, so index order
    /// is also vertical order.
    /// </summary>
    private readonly List<ChatMessageItem> _messages = new();
    /// <summary>
    /// Index of the message under the mouse, or -1 for none. OnMouseMove compares against it so
    /// that it repaints only when the hover changes.
    /// </summary>
    private int _hoveredMsgIndex = -1;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string CurrentTheme { get; set; } = "space"; // Default Space

    /// <summary>
    /// Has the same fallback as Reload. Setting this or ShowTimestamps directly does not lay the
    /// messages out again; RecalculateLayoutNow or Reload does.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float FontSize { get; set; } = AppSettings.Current.ChatFontSize > 0 ? AppSettings.Current.ChatFontSize : 10f;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowTimestamps { get; set; } = AppSettings.Current.ShowTimestamps;

    public event EventHandler<ChatMessageItem>? MessageDoubleClicked;
    public event Action<ChatMessageItem, string>? ReactionToggled;
    public event Action<ChatMessageItem>? VoicePlayRequested;

    /// <summary>
    /// Returns the cached bitmap, or null while the image is missing, has failed or is still
    /// loading. The first call for a URL starts a background download, and a later paint picks up
    /// the result.
    /// </summary>
    private Image? GetImage(ChatMessageItem m)
    {
        if (string.IsNullOrEmpty(m.ImageUrl)) return null;
        if (_imageErrors.ContainsKey(m.ImageUrl)) return null;
        if (_imageCache.TryGetValue(m.ImageUrl, out var img)) return img;

        // The check and the add happen under one lock, so only the first call for a URL starts a
        // download; later calls return null until the cache or the error map holds the URL.
        lock (_requestedImages) { if (_requestedImages.Contains(m.ImageUrl)) return null; _requestedImages.Add(m.ImageUrl); }
        // A local copy, because a relative address is rewritten to an absolute one below while the
        // cache key must stay m.ImageUrl.
        var url = m.ImageUrl;
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // A relative URL is joined to the base with exactly one slash between them.
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    url = _baseUrlForVoice + (url.StartsWith("/") ? url : "/" + url);
                // A timeout after 20 seconds, an HTTP error or data that cannot be decoded all end
                // in the catch, which marks the URL as failed.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                // The stream is not disposed: GDI+ reads the bitmap from it for as long as the
                // bitmap lives.
                var ms = new System.IO.MemoryStream(await http.GetByteArrayAsync(url));
                var bmp = new Bitmap(ms);
                // Images wider or taller than 1400 pixels are shrunk so that their longer side is
                // 1400, with their aspect ratio kept. Example: 2800x2100 becomes 1400x1050.
                if (bmp.Width > 1400 || bmp.Height > 1400)
                {
                    double k = 1400.0 / Math.Max(bmp.Width, bmp.Height);
                    var small = new Bitmap(bmp, (int)(bmp.Width * k), (int)(bmp.Height * k));
                    bmp.Dispose(); bmp = small;
                }
                // Stored under the original ImageUrl, so layout and paint find it when they look
                // up m.ImageUrl.
                _imageCache[m.ImageUrl] = bmp;
            }
            catch { _imageErrors[m.ImageUrl] = "nu se poate incarca"; }
            finally { try { if (!IsDisposed && IsHandleCreated) this.BeginInvoke(Invalidate); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:170", ex); } }
        });
        // The first call also returns null. The image appears on the repaint that the task posts
        // to the UI thread when it ends, whatever the outcome. That repaint does not lay the
        // messages out again, so the box keeps the height from the last layout until
        // RecalculateLayout runs.
        return null;
    }

    /// <summary>
    /// User painting with double buffering draws every frame off-screen. Selectable lets the
    /// control take focus when OnMouseDown calls Focus().
    /// </summary>
    public ChatBubbleCanvas()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        // Attached once here: ToggleVoice starts the timer, and StopVoice and Dispose stop it.
        _voiceTimer.Tick += VoiceTimer_Tick;

        // ValueChanged repaints, so dragging the bar scrolls the content.
        _scrollBar = new VScrollBar { Dock = DockStyle.Right, Width = 14, Visible = false };
        _scrollBar.ValueChanged += (_, _) => Invalidate();
        Controls.Add(_scrollBar);

        var cm = new ContextMenuStrip();
        // Copies the text of the message selected by the last mouse-down. Nothing happens if no
        // message was hit or its text is empty.
        cm.Items.Add(Icons.Files + " Copiază textul", null, (_, _) => { if (_selectedMsg != null && !string.IsNullOrEmpty(_selectedMsg.Text)) Clipboard.SetText(_selectedMsg.Text); });
        // Builds one "[HH:mm] Sender: Text" line per message, skipping date headers, and leaves
        // the clipboard unchanged when the result is empty.
        cm.Items.Add(Icons.Files + " Copiază toată conversația", null, (_, _) => { var t = string.Join("\n", _messages.Where(m => !m.IsDateHeader).Select(m => $"[{m.Time:HH:mm}] {m.Sender}: {m.Text}")); if (!string.IsNullOrEmpty(t)) Clipboard.SetText(t); });
        cm.Items.Add(new ToolStripSeparator());
        cm.Items.Add(Icons.Delete + "\uFE0F Golește istoricul local", null, (_, _) => ClearMessages());
        ContextMenuStrip = cm;
    }

    /// <summary>
    /// A null argument becomes an empty string. A trailing slash is removed, so joining the base
    /// with a path that starts with '/' gives a single slash.
    /// </summary>
    public void SetBaseUrlForVoice(string url) => _baseUrlForVoice = (url ?? "").TrimEnd('/');

    /// <summary>
    /// A linear scan that returns the first message whose Id equals id; a null, empty or unknown id
    /// returns null.
    /// </summary>
    internal ChatMessageItem? FindByServerId(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < _messages.Count; i++) if (_messages[i].Id == id) return _messages[i];
        return null;
    }

    // Recalculeaza aspectul (text/imagine) fara a reincarca istoricul.
    public void RecalculateLayoutNow() { RecalculateLayout(); Invalidate(); }

    /// <summary>
    /// Returns the live list, not a copy, so changes made through it skip layout.
    /// </summary>
    internal List<ChatMessageItem> MessagesForTest => _messages;

    /// <summary>
    /// A call from another thread is re-posted to the UI thread and returns at once, so the message
    /// appears later, in posting order. Each add lays out every message again and then jumps to the
    /// bottom, even if the user had scrolled up.
    /// </summary>
    public void AddMessage(ChatMessageItem msg)
    {
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action<ChatMessageItem>(AddMessage), msg); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:270", ex); }
            return;
        }
        _messages.Add(msg);
        RecalculateLayout();
        ScrollToBottom();
    }

    /// <summary>
    /// Clamps the value to the range a WinForms scroll bar can reach, which tops out at Maximum -
    /// LargeChange + 1. Example: Maximum 1000 and LargeChange 400 give 601, so a request for 1000
    /// sets 601 and shows the last 400 px. Exceptions from the bar go to Caught.Note instead of
    /// being thrown.
    /// </summary>
    private static void SetScrollValue(VScrollBar bar, int v)
    {
        try
        {
            int min = bar.Minimum, max = Math.Max(min, bar.Maximum - bar.LargeChange + 1);
            bar.Value = Math.Max(min, Math.Min(max, v));
        }
        catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:283", ex); }
    }

    public void ClearMessages()
    {
        // Follows the same thread rule as AddMessage. The scroll value goes back to 0 before the
        // bar is hidden, so a bar shown later starts at the top.
        if (InvokeRequired) { try { BeginInvoke(new Action(ClearMessages)); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:288", ex); } return; }
        _messages.Clear(); _totalContentHeight = 0;
        SetScrollValue(_scrollBar, 0);
        _scrollBar.Visible = false;
        Invalidate();
    }

    /// <summary>
    /// Asks for Maximum and relies on SetScrollValue to clamp it to the last full page. With the
    /// bar hidden, all content already fits, so only a repaint is needed.
    /// </summary>
    public void ScrollToBottom()
    {
        if (_scrollBar.Visible)
            SetScrollValue(_scrollBar, _scrollBar.Maximum);
        Invalidate();
    }

    /// <summary>
    /// A new width rewraps every text bubble, so layout runs before the repaint.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); RecalculateLayout(); Invalidate(); }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!_scrollBar.Visible) return;
        // One wheel notch reports a Delta of 120 and moves the view 40 px; a notch away from the
        // user (+120) gives -40, toward the top. Integer division drops partial notches, so a
        // Delta of 60 gives 0.
        int delta = -e.Delta / 120 * 40;
        // Uses the same upper limit as SetScrollValue, the last full page.
        int newVal = Math.Max(0, Math.Min(_scrollBar.Maximum - _scrollBar.LargeChange + 1, _scrollBar.Value + delta));
        _scrollBar.Value = newVal;
        Invalidate();
    }

    /// <summary>
    /// Draws an 8 px triangle jutting out from the bubble's right edge for own messages, or its
    /// left edge for others, spanning from Y+4 to Y+18, in a colour chosen by the side.
    /// </summary>
    private void DrawTail(Graphics g, RectangleF r, bool right)
    {
        try
        {
            using var tail = new GraphicsPath();
            if (right)
            {
                // The two inner points sit 1 px inside the bubble's edge, so the triangle overlaps
                // the bubble by 1 px.
                tail.AddPolygon(new[] { new PointF(r.Right - 1, r.Y + 10), new PointF(r.Right - 1 + 8, r.Y + 4), new PointF(r.Right - 1, r.Y + 10 + 8) });
            }
            else
            {
                tail.AddPolygon(new[] { new PointF(r.X + 1, r.Y + 10), new PointF(r.X + 1 - 8, r.Y + 4), new PointF(r.X + 1, r.Y + 10 + 8) });
            }
            using var b = new SolidBrush(right ? Theme.PurpleLight : Theme.BgCard);
            g.FillPath(b, tail);
        }
        catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:348", ex); }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // CachedBounds are in content coordinates, so the scroll value is added to the mouse Y
        // before hit-testing. The first message whose row contains the point wins.
        int yOffset = _scrollBar.Visible ? _scrollBar.Value : 0;
        int ay = e.Y + yOffset;
        int newHovered = -1;
        for (int i = 0; i < _messages.Count; i++)
        {
            if (_messages[i].CachedBounds.Contains(e.X, ay)) { newHovered = i; break; }
        }
        // Cursor de mana pe o nota vocala - doar la hover, fara clic accidental.
        Cursor = newHovered >= 0 && _messages[newHovered].IsVoice ? Cursors.Hand : Cursors.Default;
        if (newHovered != _hoveredMsgIndex)
        {
            _hoveredMsgIndex = newHovered;
            Invalidate();
        }
    }

    /// <summary>
    /// Every click first clears the selection, so a click between bubbles leaves nothing for the
    /// copy item. A click on a reaction pill raises ReactionToggled and returns before the voice
    /// check. Otherwise a click anywhere in a voice note's row starts or stops its playback.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        int yOffset = _scrollBar.Visible ? _scrollBar.Value : 0;
        int ay = e.Y + yOffset;
        _selectedMsg = null;
        for (int i = 0; i < _messages.Count; i++)
        {
            if (_messages[i].CachedBounds.Contains(e.X, ay))
            {
                _selectedMsg = _messages[i];
                // Chips reactii: click pe pill (emoji) = toggle pe reactia asta
                foreach (var h in _messages[i].CachedReactionHit)
                {
                    if (h.Rect.Contains(e.X, ay)) { ReactionToggled?.Invoke(_messages[i], h.Emoji); return; }
                }
                break;
            }
        }

        if (_selectedMsg != null && _selectedMsg.IsVoice) { ToggleVoice(_selectedMsg); return; }
    }

    /// <summary>
    /// Clicking the note that is playing stops it. Clicking any other note first stops the current
    /// one, so at most one note plays.
    /// </summary>
    private void ToggleVoice(ChatMessageItem msg)
    {
        // Daca rulam deja ACEEASI nota -> stop. Altfel opreste ce ruleaza si porneste noua.
        if (_voiceOut != null && _voiceMsgId == msg.Id) { StopVoice(); return; }
        StopVoice();
        try
        {
            string url = msg.VoiceUrl;
            // A relative URL is joined to the base exactly as GetImage does it.
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                url = _baseUrlForVoice + (url.StartsWith("/") ? url : "/" + url);
            // MediaFoundationReader decodeaza m4a/aac/mp3/wav.
            _voiceOut = new WaveOutEvent();
            // The reader opens the URL directly and streams the note from there. A failure to open
            // it or to initialise the output lands in the catch.
            _voiceStream = new MediaFoundationReader(url);
            _voiceOut.Init(_voiceStream);
            // The id, the stopwatch and the timer are set only after Init succeeds, so a failed
            // start leaves no note marked as playing.
            _voiceMsgId = msg.Id;
            _voicePos.Restart();
            _voiceOut.Play();
            _voiceTimer.Start();
            Invalidate();
        }
        catch (Exception ex)
        {
            // Clean-up runs first, so a half-built output or stream is released. Only the first
            // line of the error text goes into the warning box.
            StopVoice();
            MessageBox.Show(this, "Nu pot reda mesajul vocal: " + ex.Message.Split('\n')[0],
                "Mesaj vocal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Works when nothing plays: the null-conditional calls skip missing objects, and the repaint
    /// happens only if a note was marked as playing. Stop, then disposal of the output, then
    /// disposal of the stream each run in their own try, so one failure does not skip the rest.
    /// </summary>
    private void StopVoice()
    {
        _voiceTimer.Stop();
        try { _voiceOut?.Stop(); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:452", ex); }
        try { _voiceOut?.Dispose(); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:453", ex); }
        try { _voiceStream?.Dispose(); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:454", ex); }
        _voiceOut = null; _voiceStream = null;
        _voicePos.Reset();
        if (_voiceMsgId != null) { _voiceMsgId = null; Invalidate(); }
    }

    /// <summary>Progresul redarii pentru o nota (0..1) sau -1 daca nu e in curs.</summary>
    private float VoiceProgress(ChatMessageItem msg)
    {
        // Uses the note's stated VoiceSeconds, or 7 s when that is zero or less. Example: a 14 s
        // note with 3.5 s elapsed gives 0.25. A value that reaches 1 returns -1, so the note is
        // drawn as idle even before the timer stops it.
        if (_voiceMsgId != msg.Id || _voiceStream == null) return -1;
        double dur = msg.VoiceSeconds > 0 ? msg.VoiceSeconds : 7;
        float p = (float)Math.Clamp(_voicePos.Elapsed.TotalSeconds / dur, 0, 1);
        return p >= 1f ? -1 : p;
    }

    /// <summary>
    /// Runs on the UI thread every 40 ms while a note plays. It stops playback once the stopwatch
    /// passes the stream's total time; otherwise it repaints just that note's row.
    /// </summary>
    private void VoiceTimer_Tick(object? sender, EventArgs e)
    {
        // Invalideaza doar zona notei vocale curente - nu tot chat-ul.
        try
        {
            // A note that has played to its end is stopped, so the next click plays it again.
            if (_voiceStream != null && _voicePos.Elapsed >= _voiceStream.TotalTime) { StopVoice(); return; }
            // Only the current note's area is repainted each 40 ms tick. The bounds are in content
            // coordinates, so the scroll offset is subtracted to get the area on screen.
            for (int i = 0; i < _messages.Count; i++)
            {
                if (_messages[i].Id != _voiceMsgId) continue;
                var b = _messages[i].CachedBounds;
                b.Y -= _scrollBar.Visible ? _scrollBar.Value : 0;
                // The repainted area is the row grown by 4 px on each side and 2 px above and
                // below.
                Invalidate(new Rectangle(b.X - 4, b.Y - 2, b.Width + 8, b.Height + 4));
                break;
            }
        }
        catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:484", ex); }
    }

    /// <summary>
    /// The tick handler is removed before StopVoice releases the audio output and stream, and the
    /// timer is disposed last.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _voiceTimer.Tick -= VoiceTimer_Tick;
            StopVoice();
            try { _voiceTimer.Dispose(); } catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:493", ex); }
        }
        base.Dispose(disposing);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Voice notes are excluded, because their single click already toggles playback.
        if (_selectedMsg != null && !_selectedMsg.IsVoice) MessageDoubleClicked?.Invoke(this, _selectedMsg);
    }

    /// <summary>
    /// Lays out messages top to bottom from y = 12. For each one it stores CachedBounds (the
    /// full-width row), CachedBubbleRect and CachedHeight in content coordinates. Every kind has a
    /// fixed height except images and plain text. The usable width leaves out the scroll bar only
    /// while the bar is visible.
    /// </summary>
    private void RecalculateLayout()
    {
        int w = ClientSize.Width - (_scrollBar.Visible ? _scrollBar.Width : 0);
        // Below 100 px nothing is recomputed, and the previous cached rectangles stay in use.
        if (w < 100) return;
        using var g = CreateGraphics();
        using var font = new Font("Segoe UI", FontSize);
        using var fontSender = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var fontTime = new Font("Segoe UI", 7.5f);
        int y = 12;
        // Text bubbles wrap at 72% of the width, never below 160 px. Example: w = 500 gives 360,
        // and the text is measured 28 px narrower, at 332.
        int maxBubbleW = Math.Max(160, (int)(w * 0.72f));

        foreach (var m in _messages)
        {
            if (m.IsDateHeader)
            {
                m.CachedHeight = 32;
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                // A 180 px pill centred in a 32 px row, followed by an 8 px gap.
                m.CachedBubbleRect = new Rectangle((w - 180) / 2, y + 4, 180, 24);
                y += m.CachedHeight + 8;
            }
            else if (m.IsBuzz)
            {
                m.CachedHeight = 44;
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                m.CachedBubbleRect = new Rectangle(20, y + 2, w - 40, 40);
                y += m.CachedHeight + 10;
            }
            else if (m.IsFile)
            {
                m.CachedHeight = 72; // chip file mai mare
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                const int chipW = 280;
                // Own chips sit 20 px from the right edge; others start at x = 50, which leaves
                // room on the left for the avatar column.
                int bw = Math.Min(chipW, w - 80), bx = m.IsSelf ? w - bw - 20 : 50;
                m.CachedBubbleRect = new Rectangle(bx, y + 2, bw, 66);
                y += m.CachedHeight + 10;
            }
            else if (m.IsImage)
            {
                int iw = Math.Min(320, w - 80);
                int ih = 200;
                // Until the bitmap is cached, the box is 200 px high. Once it is cached, the
                // height is the width divided by the aspect ratio, clamped to 90..240, and the
                // ratio is floored at 0.2. Example: with iw = 320, a 1400x700 image (ratio 2)
                // gives 160, and a square image gives 320, clamped to 240.
                var img = _imageCache.TryGetValue(m.ImageUrl ?? "", out var loaded) ? loaded : null;
                if (img != null)
                {
                    double r = (double)img.Width / img.Height;
                    ih = (int)Math.Round(Math.Max(90, Math.Min(240, iw / Math.Max(0.2, r))));
                }
                // The row is 34 px taller than the image: the bubble starts 20 px down and is 8 px
                // taller. Paint moves the frame 18 px up from this rectangle.
                m.CachedHeight = ih + 34;
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                int bx = m.IsSelf ? w - iw - 20 : 50;
                m.CachedBubbleRect = new Rectangle(bx, y + 20, iw, ih + 8);
                y += m.CachedHeight + 10;
            }
            else if (m.IsVoice)
            {
                m.CachedHeight = 58;
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                const int vw = 286;
                int bw = Math.Min(vw, w - 80), bx = m.IsSelf ? w - bw - 20 : 50;
                m.CachedBubbleRect = new Rectangle(bx, y + 2, bw, 52);
                y += m.CachedHeight + 10;
            }
            else if (m.IsAudible)
            {
                // Card colorat compact, centrat
                m.CachedHeight = 84;
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                // A centred card, at most 340 px wide, with at least 30 px of margin on each side.
                int ww = Math.Min(340, w - 60);
                int bx = (w - ww) / 2;
                m.CachedBubbleRect = new Rectangle(bx, y + 2, ww, 76);
                y += m.CachedHeight + 10;
            }
            else
            {
                var sf = new StringFormat { Trimming = StringTrimming.Word, FormatFlags = StringFormatFlags.LineLimit };
                var sz = g.MeasureString(m.Text, font, maxBubbleW - 28, sf);
                m.CachedTextSize = sz;

                // The bubble is the measured text width plus 30 px of padding, with a minimum of
                // 90 px.
                int bw = Math.Max(90, (int)Math.Ceiling(sz.Width) + 30);
                // The extra height covers padding and the time line. Others' bubbles get 12 px
                // more for the sender name drawn above the text, and hiding timestamps removes 10
                // px from both kinds. Example: 40 px of text in someone else's bubble with
                // timestamps gives a height of 78.
                int bh = (int)Math.Ceiling(sz.Height) + (ShowTimestamps ? (m.IsSelf ? 26 : 38) : (m.IsSelf ? 16 : 28));

                int bx = m.IsSelf ? w - bw - 18 : 50;

                // pre-calculate reaction hit rectangles for clicking
                int reactionsHeight = m.Reactions.Count > 0 ? (ReactionRowHeight + 6) : 0;
                var bubbleTmp = new RectangleF(bx, y + 2, bw, bh);
                // The pills are measured against the bubble here, so their hit rectangles exist
                // before the first click and before the first paint.
                MeasureReactions(g, m, bubbleTmp);

                m.CachedHeight = bh + 8 + reactionsHeight;
                m.CachedBounds = new Rectangle(0, y, w, m.CachedHeight);
                m.CachedBubbleRect = new Rectangle(bx, y + 2, bw, bh);

                // No gap is added here, because CachedHeight already includes 8 px of spacing.
                y += m.CachedHeight;
            }
        }
        // Adds 16 px of bottom padding. The bar shows only when the content is taller than the
        // client area; LargeChange is one page, so the clamp in SetScrollValue lands on the last
        // full page. Hiding the bar resets its value to the top.
        _totalContentHeight = y + 16;
        if (_totalContentHeight > ClientSize.Height)
        {
            _scrollBar.Visible = true;
            _scrollBar.Minimum = 0;
            _scrollBar.Maximum = _totalContentHeight;
            _scrollBar.LargeChange = ClientSize.Height;
            _scrollBar.SmallChange = 30;
        }
        else
        {
            _scrollBar.Visible = false;
            _scrollBar.Value = 0;
        }
    }

    /// <summary>
    /// Paints the theme background, then either the empty-state logo and text or every message that
    /// is near the view. Each cached rectangle is shifted to screen coordinates by subtracting the
    /// scroll value.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        Theme.SetHighQuality(g);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        int yOffset = _scrollBar.Visible ? _scrollBar.Value : 0;
        int w = ClientSize.Width - (_scrollBar.Visible ? _scrollBar.Width : 0);
        int h = ClientSize.Height;

        // An unknown theme id falls back to the second entry of the list.
        var t = IMVironmentSelectorForm.All.Find(t => t.Id == CurrentTheme) ?? IMVironmentSelectorForm.All[1];
        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), t.Top, t.Bottom, LinearGradientMode.Vertical))
            g.FillRectangle(bg, 0, 0, w, h);

        // Darkens the lower half, from fully transparent at the top to alpha 60 at the bottom.
        using (var lowerGrad = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(60, 0, 0, 0), LinearGradientMode.Vertical))
            g.FillRectangle(lowerGrad, 0, h / 2, w, h - h / 2);

        // Background animations
        if (CurrentTheme == "matrix")
        {
            using var gridPen = new Pen(Color.FromArgb(22, 16, 185, 129));
            for (int ly = 0; ly < h; ly += 28)
                g.DrawLine(gridPen, 0, ly, w, ly);
            using var scanPen = new Pen(Color.FromArgb(40, 16, 185, 129));
            g.DrawLine(scanPen, 0, 0, w, 0);
        }
        else if (CurrentTheme == "cyberpunk" || CurrentTheme == "space")
        {
            // The fixed seed yields the same 40 star positions and alphas on every paint, so the
            // stars stay still while the view scrolls or repaints; they move only when the
            // control's size changes.
            var rnd = new Random(1234);
            for (int j = 0; j < 40; j++)
            {
                int sx = rnd.Next(w), sy = rnd.Next(h);
                using var starBrush = new SolidBrush(Color.FromArgb(rnd.Next(18, 60), 200, 180, 255));
                g.FillEllipse(starBrush, sx, sy, 2, 2);
            }
            using var scanPen = new Pen(Color.FromArgb(30, 236, 72, 153));
            g.DrawLine(scanPen, 0, 0, w, 0);
        }
        else if (CurrentTheme == "aquarium" || CurrentTheme == "beach")
        {
            // The fixed seed, as with the stars, keeps the 18 bubble outlines in place between
            // paints.
            var rnd = new Random(777);
            for (int bk = 0; bk < 18; bk++)
            {
                int bx = rnd.Next(w), by = rnd.Next(h), br = rnd.Next(4, 12);
                using var bubblePen = new Pen(Color.FromArgb(35, 180, 220, 255));
                g.DrawEllipse(bubblePen, bx, by, br, br);
            }
        }

        // An empty list shows the logo and a prompt centred in the view, and returns before any
        // fonts for messages are created.
        if (_messages.Count == 0)
        {
            int cx = w / 2, cy = h / 2;
            // Logo Bubu grafic integrat in interfata
            var logoRect = new Rectangle(cx - 32, cy - 50, 64, 64);
            Theme.DrawBubuLogo(g, logoRect);
            using var textFont = new Font("Segoe UI", 11f, FontStyle.Bold);
            using var txtBrush = new SolidBrush(Theme.TextWhite);
            using var sfc = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString("Niciun mesaj încă", textFont, txtBrush, cx, cy + 24, sfc);
            using var sub = new Font("Segoe UI", 9f);
            using var sb = new SolidBrush(Theme.TextSecondary);
            g.DrawString("Scrie ceva sau trimite un BUZZ pentru a începe conversația!", sub, sb, cx, cy + 46, sfc);
            return;
        }

        using var font = new Font("Segoe UI", FontSize);
        using var fontSender = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var fontTime = new Font("Segoe UI", 7.5f);
        using var fontHeader = new Font("Segoe UI", 8f, FontStyle.Bold);

        for (int i = 0; i < _messages.Count; i++)
        {
            var m = _messages[i];
            int ry = m.CachedBounds.Y - yOffset;
            // Rows that lie entirely more than 20 px outside the view are skipped.
            if (ry + m.CachedHeight < -20 || ry > h + 20) continue; // early clip drawing

            var bubbleAbs = new Rectangle(m.CachedBubbleRect.X, m.CachedBubbleRect.Y - yOffset, m.CachedBubbleRect.Width, m.CachedBubbleRect.Height);

            if (m.IsDateHeader)
            {
                // Rule, dash and space characters are trimmed from the header text; if nothing
                // remains, the message's date is shown instead.
                string txt = m.Text.Trim('─', ' ', '-', '═');
                if (txt.Length == 0) txt = m.Time.ToString("dd MMMM yyyy");
                var szz = g.MeasureString(txt, fontHeader);
                float pad = 14, vpad = 5;
                var pill = new RectangleF(bubbleAbs.X + (bubbleAbs.Width - szz.Width - pad * 2) / 2,
                    bubbleAbs.Y + (bubbleAbs.Height - szz.Height - vpad * 2) / 2,
                    szz.Width + pad * 2, szz.Height + vpad * 2);
                Design.FillRounded(g, pill, 999, Color.FromArgb(22, 255, 255, 255));
                using var textBrush = new SolidBrush(Theme.TextSecondary);
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(txt, fontHeader, textBrush, pill, sf);
                continue;
            }

            if (m.IsBuzz)
            {
                using (var buzzBrush = new LinearGradientBrush(bubbleAbs, Color.FromArgb(70, 244, 63, 94), Color.FromArgb(40, 159, 18, 57), LinearGradientMode.Horizontal))
                    Theme.FillRoundedRect(g, buzzBrush, bubbleAbs, 14);
                using var buzzPen = new Pen(Color.FromArgb(244, 63, 94), 1.5f);
                Theme.DrawRoundedRect(g, buzzPen, bubbleAbs, 14);
                using var txtBrush = new SolidBrush(Color.FromArgb(255, 228, 230));
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                using var buzzFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                g.DrawString(m.Text, buzzFont, txtBrush, bubbleAbs, sf);
                continue;
            }

            if (m.IsFile)
            {
                // Zona mica de iconita, numele fisierului bold,
                // sub el dimensiunea + status.
                using var fileBrush = new SolidBrush(Theme.BgCardInput);
                Theme.FillRoundedRect(g, fileBrush, bubbleAbs, 14);
                using var bPen = new Pen(m.IsSelf ? Theme.PurpleGlow : Theme.BorderSubtle, 1.2f);
                Theme.DrawRoundedRect(g, bPen, bubbleAbs, 14);

                using (var icBrush = new SolidBrush(Theme.PurpleLight))
                using (var fIcon = Icons.IconFontOf(16f))
                    g.DrawString(Icons.Document, fIcon, icBrush, bubbleAbs.X + 14, bubbleAbs.Y + 16);

                using (var nameFont = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (var txtBrush = new SolidBrush(Theme.TextWhite))
                    g.DrawString(m.FileName, nameFont, txtBrush, bubbleAbs.X + 50, bubbleAbs.Y + 12);

                using (var sizeFont = new Font("Segoe UI", 8f))
                using (var metaBrush = new SolidBrush(Theme.TextSecondary))
                    g.DrawString($"{m.FileSize} • Trimis cu succes", sizeFont, metaBrush, bubbleAbs.X + 50, bubbleAbs.Y + 34);

                using (var timeBrush = new SolidBrush(Theme.TextMuted))
                    g.DrawString(m.Time.ToString("HH:mm"), fontTime, timeBrush, bubbleAbs.Right - 36, bubbleAbs.Bottom - 16);
                continue;
            }

            if (m.IsAutoReply)
            {
                using (var autoBrush = new SolidBrush(Color.FromArgb(30, 14, 20, 32)))
                using (var autoPath = Theme.CreateRoundedPath(bubbleAbs, 13))
                    g.FillPath(autoBrush, autoPath);
                using (var autoPen = new Pen(Color.FromArgb(46, 255, 255, 255)))
                using (var autoPath = Theme.CreateRoundedPath(bubbleAbs, 13))
                    g.DrawPath(autoPen, autoPath);
                using (var autoFont = new Font("Segoe UI", 8.5f, FontStyle.Italic))
                using (var autoBrushT = new SolidBrush(Color.FromArgb(200, 214, 224, 240)))
                using (var autoSf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                {
                    string st = "Auto-răspuns: " + m.Text;
                    g.DrawString(st, autoFont, autoBrushT, new RectangleF(bubbleAbs.X + 8, bubbleAbs.Y, bubbleAbs.Width - 16, bubbleAbs.Height), autoSf);
                }
                continue;
            }

            if (m.IsImage)
            {
                // Besides returning a cached bitmap, this call is what starts the download the
                // first time the image is painted.
                var img = GetImage(m);
                // The frame is drawn 18 px higher than the bubble rectangle from layout.
                var imgRect = new Rectangle(bubbleAbs.X, bubbleAbs.Y - 18, bubbleAbs.Width, bubbleAbs.Height);
                using (var imgBg = new SolidBrush(Theme.BgCardInput))
                    Theme.FillRoundedRect(g, imgBg, imgRect, 12);
                if (img != null)
                {
                    // Scalare cu aspect ratio in imgRect (cover, taie zonele depasite)
                    var br = new Rectangle(imgRect.X, imgRect.Y, imgRect.Width, imgRect.Height - 4);
                    // Saving the graphics state lets Restore remove the clip even if drawing
                    // throws; the clip is 4 px shorter than the frame.
                    var st = g.Save();
                    g.SetClip(br);
                    try
                    {
                        float pr = (float)img.Width / img.Height;
                        float box = (float)imgRect.Width / imgRect.Height;
                        float srcW = img.Width, srcH = img.Height;
                        // cover - taie ceea ce depaseste ratio
                        if (box > pr) srcW = img.Width * (pr / box);
                        else srcH = img.Height * (box / pr);
                        // The source rectangle is centred in the bitmap, so any cropping takes
                        // equal amounts from opposite sides.
                        float srcX = (img.Width  - srcW) / 2f;
                        float srcY = (img.Height - srcH) / 2f;

                        g.DrawImage(img,
                            new RectangleF(imgRect.X, imgRect.Y, imgRect.Width, imgRect.Height),
                            new RectangleF(srcX, srcY, srcW, srcH),
                            GraphicsUnit.Pixel);
                    }
                    finally { g.Restore(st); }
                }
                else
                {
                    // While no bitmap is available, the placeholder says whether the URL has
                    // failed or is still loading.
                    using (var emptyImgBg = new SolidBrush(Color.FromArgb(40, 60, 90)))
                        g.FillRectangle(emptyImgBg, imgRect);
                    using (var txtFont = new Font("Segoe UI", 8.5f))
                    using (var txtBrush = new SolidBrush(Theme.TextMuted))
                    using (var sfc = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(_imageErrors.ContainsKey(m.ImageUrl!) ? "Imagine indisponibila" : "Se incarca imaginea...", txtFont, txtBrush, imgRect, sfc);
                }
                using (var imgLine = new Pen(Theme.BorderSubtle, 1f))
                    Theme.DrawRoundedRect(g, imgLine, imgRect, 12);
                using (var senderFont = new Font("Segoe UI", 8f, FontStyle.Bold))
                using (var senderBrush = new SolidBrush(m.IsSelf ? Theme.TextMuted : Theme.PurpleLight))
                    g.DrawString(m.Sender, senderFont, senderBrush, imgRect.X + 4, imgRect.Y - 16);
                using (var timeBrush = new SolidBrush(Theme.TextMuted))
                    g.DrawString(m.Time.ToString("HH:mm"), fontTime, timeBrush, imgRect.Right - 40, imgRect.Y - 16);
                continue;
            }

            if (m.IsVoice)
            {
                // Chenar glass-blue + cerc play/stop + bare + durata.
                using (var vb = new LinearGradientBrush(bubbleAbs, Color.FromArgb(46, 16, 64, 92), Color.FromArgb(24, 58, 44, 96), LinearGradientMode.ForwardDiagonal))
                    Theme.FillRoundedRect(g, vb, bubbleAbs, 14);
                using (var vbPen = new Pen(Color.FromArgb(96, 165, 250), 1.2f))
                    Theme.DrawRoundedRect(g, vbPen, bubbleAbs, 14);

                float progress = VoiceProgress(m);
                bool playing = progress >= 0;
                // Example: a 286 px bubble gives (286 - 130) / 22 = 7 px per bar slot, and each
                // bar is 5 px wide. At progress 0.25, ceil(5.5) = 6 bars are drawn as played.
                int bars = 22;
                int barW = Math.Max(2, (bubbleAbs.Width - 130) / bars);
                int playedBars = playing ? (int)Math.Ceiling(progress * bars) : 0;

                // Buton play/pauza
                var circle = new Rectangle(bubbleAbs.X + 10, bubbleAbs.Y + 10, 32, 32);
                using (var pb = new SolidBrush(playing ? Color.FromArgb(16, 185, 129) : Color.FromArgb(59, 130, 246)))
                    g.FillEllipse(pb, circle);
                using (var whiteB = new SolidBrush(Color.White))
                {
                    if (playing)
                    {
                        g.FillRectangle(whiteB, circle.X + 12, circle.Y + 10, 4, 12);
                        g.FillRectangle(whiteB, circle.X + 19, circle.Y + 10, 4, 12);
                    }
                    else
                    {
                        // triunghi play (▶ point right)
                        g.FillPolygon(whiteB, new[] { new Point(circle.X + 13, circle.Y + 9),
                            new Point(circle.X + 13, circle.Y + 23), new Point(circle.X + 24, circle.Y + 16) });
                    }
                }

                // Bare: albastru deschis = deja redat (cat timp ruleaza), rest = albastru
                for (int bi = 0; bi < bars; bi++)
                {
                    // The bar heights come from a sine of the bar index offset by the note's
                    // length, so a note always draws the same pattern, 6 to 26 px tall; no audio
                    // data is read.
                    double amp = Math.Sin((bi + 1) * 1.7 + m.VoiceSeconds) * 0.5 + 0.5;
                    int barH = 6 + (int)(amp * 20);
                    int x = bubbleAbs.X + 52 + bi * barW;
                    bool played = playing && bi < playedBars;
                    using (var vb = new SolidBrush(played ? Color.FromArgb(125, 211, 252)
                        : Color.FromArgb(playing ? 71 : 147, playing ? 85 : 197, playing ? 120 : 253)))
                        g.FillRectangle(vb, x, bubbleAbs.Y + 26 - barH / 2, Math.Max(2, barW - 2), barH);
                }

                // Durata - ce mai ramane pe timpul redarii,
                // durata totala cand nu se reda.
                double left = Math.Max(0, m.VoiceSeconds - _voicePos.Elapsed.TotalSeconds);
                // While playing, this shows the remaining seconds from the stopwatch, rounded to
                // whole seconds (3.6 left shows "4s"). Idle, it shows the length with at most one
                // decimal, such as "4.5s".
                string dur = playing ? $"{left:0}s" : $"{m.VoiceSeconds:0.#}s";
                using (var durFont = new Font("Consolas", 8.5f))
                using (var durBrush = new SolidBrush(playing ? Color.FromArgb(125, 211, 252) : Color.FromArgb(191, 219, 254)))
                    g.DrawString(dur, durFont, durBrush, bubbleAbs.Right - 46, bubbleAbs.Y + 34);

                using (var senderFont = new Font("Segoe UI", 7.5f))
                using (var senderBrush = new SolidBrush(Theme.TextMuted))
                    g.DrawString(playing ? "Redare..." : "Mesaj vocal", senderFont, senderBrush, bubbleAbs.X + 52, bubbleAbs.Y + 8);
                using (var timeBrush = new SolidBrush(Theme.TextMuted))
                    g.DrawString(m.Time.ToString("HH:mm"), fontTime, timeBrush, bubbleAbs.Right - 42, bubbleAbs.Y + 8);
                continue;
            }

            if (m.IsAudible)
            {
                // Below, an AudibleIcon that is empty or longer than one UTF-16 char falls back to
                // the headphones glyph, so a character outside the basic plane, which has length
                // 2, falls back as well.
                using (var aCardBrush = new LinearGradientBrush(bubbleAbs, Color.FromArgb(60, 124, 58, 237), Color.FromArgb(30, 99, 102, 241), LinearGradientMode.ForwardDiagonal))
                    Theme.FillRoundedRect(g, aCardBrush, bubbleAbs, 14);
                using (var aCardPen = new Pen(Color.FromArgb(167, 139, 250), 1.5f))
                    Theme.DrawRoundedRect(g, aCardPen, bubbleAbs, 14);

                // Iconita
                using (var iconBrush = new SolidBrush(Theme.PurpleLight))
                using (var fAud = Icons.IconFontOf(20f))
                    g.DrawString(string.IsNullOrEmpty(m.AudibleIcon) || m.AudibleIcon.Length > 1 ? Icons.Headphones : m.AudibleIcon, fAud, iconBrush, bubbleAbs.X + 14, bubbleAbs.Y + 16);

                using (var titleFont = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (var titleBrush = new SolidBrush(Theme.TextWhite))
                {
                    string head = m.IsSelf ? "Ai trimis un Audible:" : m.Sender + " ți-a trimis:";
                    g.DrawString($"{head} {m.AudibleTitle}", titleFont, titleBrush, bubbleAbs.X + 54, bubbleAbs.Y + 12);
                }

                using (var quoteFont = new Font("Segoe UI", 8.5f, FontStyle.Italic))
                using (var quoteBrush = new SolidBrush(Color.FromArgb(249, 168, 212)))
                using (var sfq = new StringFormat { Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.LineLimit })
                {
                    // The quote gets 38 px under the title and is cut with an ellipsis at a word
                    // boundary.
                    var rcq = new Rectangle(bubbleAbs.X + 54, bubbleAbs.Y + 34, bubbleAbs.Width - 64, 38);
                    g.DrawString(m.AudibleQuote, quoteFont, quoteBrush, rcq, sfq);
                }

                using (var timeBrush = new SolidBrush(Theme.TextMuted))
                    g.DrawString(m.Time.ToString("HH:mm"), fontTime, timeBrush, bubbleAbs.Right - 36, bubbleAbs.Bottom - 16);
                continue;
            }

            // Normal Message Bubble
            if (m.IsSelf)
            {
                Design.DropShadow(g, bubbleAbs, 16, 30);
                Design.SelfBubble(g, bubbleAbs);
                DrawTail(g, bubbleAbs, true);

                // Multiline styling - lasa loc jos pentru ora + status citit.
                // Without timestamps the bubble is 10 px shorter (layout), so the text keeps its height.
                var r = new Rectangle(bubbleAbs.X + 14, bubbleAbs.Y + 8, bubbleAbs.Width - 28, bubbleAbs.Height - (ShowTimestamps ? 22 : 12));
                using (var textBrush = new SolidBrush(Color.White))
                using (var sfm = new StringFormat { Trimming = StringTrimming.Word, FormatFlags = StringFormatFlags.LineLimit })
                    g.DrawString(m.Text, font, textBrush, r, sfm);
                if (ShowTimestamps)
                using (var timeBrush = new SolidBrush(Color.FromArgb(216, 180, 254)))
                {
                    // The time and two ticks, right-aligned 12 px from the bubble edge and 16 px
                    // above its bottom.
                    var timeStr = $"{m.Time:HH:mm}  ✓✓";
                    using var sfr = new StringFormat { Alignment = StringAlignment.Far };
                    g.DrawString(timeStr, fontTime, timeBrush, bubbleAbs.Right - 12, bubbleAbs.Bottom - 16, sfr);
                }
            }
            else
            {
                // The avatar sits at x = 8, which is why others' bubbles start at x = 50. The load
                // callback repaints once the avatar image is ready.
                var avRect = new Rectangle(8, bubbleAbs.Y, 36, 36);
                Theme.DrawModernAvatar(g, avRect, m.Sender, "online", m.IsAi, radius: 12, avatarUrl: m.AvatarUrl, onAvatarLoaded: () => Invalidate());

                Design.PeerBubble(g, bubbleAbs);
                DrawTail(g, bubbleAbs, false);

                using (var senderBrush = new SolidBrush(m.IsAi ? Theme.PinkAccent : Color.FromArgb(167, 139, 250)))
                    g.DrawString(m.Sender, fontSender, senderBrush, bubbleAbs.X + 14, bubbleAbs.Y + 6);

                // The text starts 24 px down, below the sender name. The 38 or 28 px taken off
                // here match what layout added, so the box equals the measured text height plus 0
                // px of slack.
                var r = new Rectangle(bubbleAbs.X + 14, bubbleAbs.Y + 24, bubbleAbs.Width - 28, bubbleAbs.Height - (ShowTimestamps ? 38 : 28));
                using (var textBrush = new SolidBrush(Theme.TextWhite))
                using (var sfm = new StringFormat { Trimming = StringTrimming.Word, FormatFlags = StringFormatFlags.LineLimit })
                    g.DrawString(m.Text, font, textBrush, r, sfm);

                if (ShowTimestamps)
                using (var timeBrush = new SolidBrush(Theme.TextMuted))
                {
                    using var sfr = new StringFormat { Alignment = StringAlignment.Far };
                    g.DrawString(m.Time.ToString("HH:mm"), fontTime, timeBrush, bubbleAbs.Right - 12, bubbleAbs.Bottom - 16, sfr);
                }
            }
            // Only plain text bubbles reach this call, since every other kind ends its branch with
            // continue.
            DrawReactions(g, m);
        }
    }

    /// <summary>
    /// Rebuilds CachedReactionHit with one pill per distinct non-empty emoji, sorted by the emoji
    /// string. Each pill holds its rectangle in content coordinates, the emoji, its count and
    /// whether the current user used it. The list is cleared first, so a message with no reactions
    /// ends up with none.
    /// </summary>
    private void MeasureReactions(Graphics g, ChatMessageItem m, RectangleF bubbleRect)
    {
        m.CachedReactionHit.Clear();
        if (m.Reactions == null || m.Reactions.Count == 0) return;
        try
        {
            using var emojiF = new Font("Segoe UI Emoji", 10f);
            using var countF = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };

            // group emojis
            var groups = m.Reactions.Where(r => !string.IsNullOrEmpty(r.Emoji)).GroupBy(r => r.Emoji).OrderBy(gr => gr.Key).ToList();
            var ws = new List<float>();
            foreach (var gr in groups)
            {
                float ew = g.MeasureString(gr.Key, emojiF, SizeF.Empty, sf).Width;
                float cw = g.MeasureString(gr.Count().ToString(), countF).Width;
                // Pill width is 12 px of left padding, the emoji width, a 5 px gap, the count
                // width and 10 px of right padding; pills are placed 6 px apart.
                ws.Add(12 + ew + 5 + cw + 10);
            }
            float totalW = ws.Sum() + (ws.Count > 0 ? 6 * (ws.Count - 1) : 0);
            // Dreapta-aliniat sub BULA (ca in IM), in limitele ramei
            float sx = m.IsSelf ? Math.Max(bubbleRect.X, bubbleRect.Right - totalW)
                : bubbleRect.X;
            float sy = bubbleRect.Bottom + 6f;

            for (int i = 0; i < groups.Count; i++)
            {
                var gr = groups[i];
                // A pill wider than the bubble is cut to the bubble's width; the row as a whole
                // can still run past the bubble.
                float wPill = Math.Min(ws[i], bubbleRect.Width);
                var rect = new RectangleF(sx, sy, wPill, 18);
                sx += wPill + 6;
                // Mine is false whenever MyUserId is null.
                m.CachedReactionHit.Add((rect, gr.Key, gr.Count(), _myId != null && gr.Any(r => r.UserId == _myId)));
            }
        }
        catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:1130", ex); }
    }

    /// <summary>
    /// Draws the pills from the same cached hit rectangles that OnMouseDown tests, so what is drawn
    /// and what is clickable coincide; each rectangle's Y is converted to screen coordinates here.
    /// </summary>
    private void DrawReactions(Graphics g, ChatMessageItem m)
    {
        if (m.CachedReactionHit.Count == 0) return;
        try
        {
            using var emojiF = new Font("Segoe UI Emoji", 10f);
            using var countF = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };

            foreach (var h in m.CachedReactionHit)
            {
                var rect = h.Rect;
                rect.Y -= _scrollBar.Visible ? _scrollBar.Value : 0; // content → view coordinates
                string emoji = h.Emoji;
                int count = h.Count;
                bool mine = h.Mine;

                // The user's own reactions get a purple fill and a thicker glowing outline.
                Design.FillRounded(g, rect, 999, mine ? Color.FromArgb(70, 124, 58, 237) : Theme.BgCardInput);
                Design.StrokeRounded(g, rect, 999, mine ? Theme.PurpleGlow : Theme.BorderSubtle, mine ? 1.3f : 1f);

                // Emoji prin TextRenderer
                TextRenderer.DrawText(g, emoji, emojiF, new Rectangle((int)rect.X + 6, (int)rect.Y, (int)(rect.Width * 0.6f), (int)rect.Height),
                    Color.White, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                // Count
                using var countBrush = new SolidBrush(mine ? Color.White : Theme.TextSecondary);
                // The count is right-aligned 9 px inside the pill's edge, while the emoji occupies
                // the left 60% of the pill, starting 6 px in.
                var cSize = g.MeasureString(count.ToString(), countF);
                g.DrawString(count.ToString(), countF, countBrush, new RectangleF(rect.Right - cSize.Width - 9, rect.Y, cSize.Width + 4, rect.Height), sf);
            }
        }
        catch (Exception ex) { Caught.Note("ChatBubbleCanvas.cs:1171", ex); }
    }
}
