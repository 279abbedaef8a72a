/*
 * Shows one round bubble for each user who has stories, with the current user first and the rest
 * sorted by display name, or a single composer bubble when there are no stories. SetData replaces
 * the stories and profiles, sets the current-user id that the ordering and the plus badge read,
 * and rebuilds every bubble. Each StoryBubble paints itself and loads its avatar in the background
 * into a cache shared by all bubbles. Clicking a bubble runs the action the bar gave it, which
 * opens the viewer with that user's stories or opens the composer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalriTro;

/// <summary>
/// Bara de Povesti (stories) in stil Instagram: un rand orizontal de cercuri, bordura
/// colorata pentru povestile nevizionate, gri pentru cele vazute, semnul + pe cercul tau.
/// Cercul tau e primul; daca nu exista nicio poveste, "Povestea ta" deschide compunerea.
/// </summary>
public sealed class StoryBar : FlowLayoutPanel
{
    private readonly ApiClient _api;
    private readonly Action? _onChanged;
    private readonly List<StoryItem> _stories = new();
    private readonly List<UserProfile> _profiles = new();

    /// <summary>
    /// Building here, while the lists are still empty, shows the composer bubble until SetData
    /// supplies stories.
    /// </summary>
    public StoryBar(ApiClient api, Action? onChanged = null)
    {
        _api = api;
        _onChanged = onChanged;
        AutoScroll = false;
        WrapContents = false;
        FlowDirection = FlowDirection.LeftToRight;
        Size = new Size(296, 118);
        BackColor = Theme.BgDark;
        Padding = new Padding(4, 2, 4, 2);
        Rebuild();
    }

    /// <summary>
    /// Null lists are treated as empty, which also falls back to the composer bubble.
    /// </summary>
    public void SetData(List<StoryItem>? stories, List<UserProfile>? profiles, string myId)
    {
        _stories.Clear();
        if (stories != null) _stories.AddRange(stories);
        _profiles.Clear();
        if (profiles != null) _profiles.AddRange(profiles);
        // This assigns a shared static value, so every StoryBar, and any other reader of
        // BubuIds.Me, sees the last id set here.
        BubuIds.Me = myId ?? "";
        Rebuild();
    }

    private void Rebuild()
    {
        Controls.Clear();

        // Gruparea pe artist: un cerc per artist, cu toate povestile lui.
        // In fata: povestile tale, apoi restul dupa nume.
        var byUser = new Dictionary<string, List<StoryItem>>();
        foreach (var x in _stories)
        {
            // Stories with no user id are left out; within a user, stories keep their input order.
            if (string.IsNullOrEmpty(x.UserId)) continue;
            if (!byUser.TryGetValue(x.UserId, out var list)) byUser[x.UserId] = list = new List<StoryItem>();
            list.Add(x);
        }
        // Sorting by a bool descending puts the current user first, because true sorts after
        // false; the rest follow by display name, ignoring case. For example, ids me, u2 and u3
        // named Zoe, ana and Bob come out as me, ana, Bob.
        foreach (string uid in byUser.Keys.OrderByDescending(id => id == BubuIds.Me).ThenBy(id => DisplayName(id), StringComparer.CurrentCultureIgnoreCase).ToList())
        {
            var list = byUser[uid];
            // The grey ring appears only when every one of this user's stories is seen; one unseen
            // story keeps the gradient.
            bool allSeen = list.All(s => s.SeenByMe);
            // Each iteration captures its own list, so every bubble opens only its own user's
            // stories.
            var bubble = new StoryBubble(ShortName(DisplayName(uid)), AvatarOf(uid),
                allSeen, uid == BubuIds.Me, () =>
                {
                    StoryViewerForm.Show(FindForm(), _api, list, _onChanged);
                })
            { Margin = new Padding(6, 4, 6, 4) };
            Controls.Add(bubble);
        }

        // Chiar gol: poza ta + "Povestea ta" porneste compunerea direct.
        if (Controls.Count == 0)
        {
            // Drawn as seen and with the plus badge; the composer is shown modally and disposed
            // when it closes.
            var mine = new StoryBubble("Povestea ta", AvatarOf(BubuIds.Me), true, true,
                () => { using var composer = new StoryComposerForm(_api, _onChanged); composer.ShowDialog(FindForm()); })
            { Margin = new Padding(6, 4, 6, 4) };
            Controls.Add(mine);
        }
    }

    /// <summary>
    /// Profiles match by exact, case-sensitive id; a missing profile or an empty name falls back to
    /// the raw id.
    /// </summary>
    private string DisplayName(string userId)
    {
        var p = _profiles.FirstOrDefault(x => x.Id == userId);
        if (!string.IsNullOrEmpty(p?.DisplayName)) return p!.DisplayName!;
        return userId;
    }

    /// <summary>
    /// An empty URL makes the bubble skip loading and draw the initial letter instead.
    /// </summary>
    private string AvatarOf(string userId) =>
        _profiles.FirstOrDefault(x => x.Id == userId)?.AvatarUrl ?? "";

    /// <summary>
    /// Names of up to 11 characters are kept; longer ones become 10 characters plus an ellipsis, so
    /// "Alexandrescu" becomes "Alexandres…".
    /// </summary>
    private static string ShortName(string n)
    {
        n = (n ?? "").Trim();
        return n.Length <= 11 ? n : n.Substring(0, 10) + "…";
    }
}

internal sealed class StoryBubble : Panel
{
    private readonly string _name;
    private readonly bool _seen;     // toate povestile artistului vazute => bordura gri
    private readonly bool _isMine;   // semnul + pe cerc
    private readonly Action _onClick;
    /// <summary>
    /// Static and keyed by the URL exactly as received, so bubbles rebuilt later reuse a downloaded
    /// image without fetching it again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Image> _avatarCache = new();
    private Image? _avatar;

    public StoryBubble(string displayName, string avatarUrl, bool seen, bool isMine, Action onClick)
    {
        _name = displayName;
        _seen = seen;
        _isMine = isMine;
        _onClick = onClick;
        Size = new Size(72, 102);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // Exceptions from the click action are recorded through Caught.Note instead of escaping
        // the event handler.
        Click += (_, _) => { try { _onClick(); } catch (Exception e) { Caught.Note("StoryBar.cs:131", e); } };
        _ = LoadAvatarAsync(avatarUrl);
    }

    private async Task LoadAvatarAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (_avatarCache.TryGetValue(url!, out var cached)) { _avatar = cached; Invalidate(); return; }
        // A failed download or an image that cannot be decoded is ignored, leaving the letter
        // placeholder.
        try
        {
            // A path starting with / is joined to the discovered server URL; anything that still
            // does not start with http is ignored.
            string full = url!.StartsWith("/") ? ApiClient.DiscoverServerUrl().TrimEnd('/') + url : url!;
            if (!full.StartsWith("http")) return;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            byte[] data = await http.GetByteArrayAsync(full);
            // GDI+ reads from the stream for the bitmap's whole life, so the stream stays open.
            var img = new Bitmap(new MemoryStream(data));
            _avatarCache[url!] = img;
            _avatar = img;
            if (!IsDisposed)
            {
                // BeginInvoke queues the repaint on the control's UI thread; if that fails, the
                // failure is recorded instead of thrown.
                try { BeginInvoke(new Action(Invalidate)); }
                catch (Exception e) { Caught.Note("StoryBar.cs:153", e); }
            }
        }
        catch (Exception) { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.BgDark);

        var ring = new Rectangle(14, 8, 44, 44);

        // Bordura
        using (var pathRing = new GraphicsPath())
        {
            pathRing.AddEllipse(ring);
            // When seen, only a thin grey outline is drawn. When unseen, the gradient fills the
            // whole disk, and the avatar drawn over it leaves a 3-pixel coloured band as the ring.
            if (_seen)
            {
                using var pen = new Pen(Color.FromArgb(90, 100, 120), 2.5f);
                g.DrawPath(pen, pathRing);
            }
            else
            {
                using var br = new LinearGradientBrush(ring, Theme.PinkAccent, Theme.PurpleGlow, 45f);
                g.FillPath(br, pathRing);
            }
        }

        // Avatar in interior
        var inner = new Rectangle(ring.X + 3, ring.Y + 3, ring.Width - 6, ring.Height - 6);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(inner);
            // Saving and restoring the graphics state removes the circular clip, so the badge and
            // name drawn later are not cut off.
            var state = g.Save();
            g.SetClip(path);
            if (_avatar != null)
            {
                double ar = (double)_avatar.Width / _avatar.Height, ar2 = (double)inner.Width / inner.Height;
                int dw, dh;
                // Fits the whole image inside the circle and keeps its aspect ratio. A 200x100
                // image gives ar 2 against 1, so it is drawn 38 wide and 19 high, centred at y 20;
                // the ellipse clip trims the corners.
                if (ar > ar2) { dw = inner.Width; dh = (int)(dw / ar); } else { dh = inner.Height; dw = (int)(dh * ar); }
                g.DrawImage(_avatar, new Rectangle(inner.X + (inner.Width - dw) / 2, inner.Y + (inner.Height - dh) / 2, dw, dh));
            }
            else
            {
                using var br = new LinearGradientBrush(inner, Theme.PurpleLight, Theme.PurpleDark, LinearGradientMode.ForwardDiagonal);
                g.FillEllipse(br, inner);
                string ch = _name.Length > 0 ? _name[0].ToString().ToUpper() : "?";
                using var f = new Font("Segoe UI", 12, FontStyle.Bold);
                using var b = new SolidBrush(Color.White);
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(ch, f, b, inner, sf);
            }
            g.Restore(state);
            path.Dispose();
        }

        // Inelul de separare dintre avatar si bordura (ca in Instagram)
        using (var ringPen = new Pen(Theme.BgDark, 1.5f))
            g.DrawEllipse(ringPen, inner);

        // Semnul "povestea mea" (plus in coltul din dreapta jos al cercului)
        if (_isMine)
        {
            using var dotBrush = new SolidBrush(Theme.PurpleGlow);
            // The 20-pixel badge starts at (46, 40) and overhangs the ring's lower right, ending
            // at (66, 60) inside the 72-pixel-wide control; the plus arms run 10 pixels through
            // its centre.
            var db = new Rectangle(ring.Right - 12, ring.Bottom - 12, 20, 20);
            g.FillEllipse(dotBrush, db);
            using var plus = new Pen(Color.White, 2f);
            g.DrawLine(plus, db.X + 10, db.Y + 5, db.X + 10, db.Y + 15);
            g.DrawLine(plus, db.X + 5, db.Y + 10, db.X + 15, db.Y + 10);
        }

        // Numele sub cerc
        using var nameFont = new Font("Segoe UI", 7.5f);
        using var textBrush = new SolidBrush(Theme.TextSecondary);
        var size = g.MeasureString(_name, nameFont);
        // Centred under the ring at y 58; a name wider than the control starts at 0 instead of a
        // negative x.
        g.DrawString(_name, nameFont, textBrush, Math.Max(0, (Width - size.Width) / 2f), ring.Bottom + 6);
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap belongs to the shared cache, which later bubbles draw from, so it is not
        // disposed here.
        if (disposing) _avatar = null;
        base.Dispose(disposing);
    }
}
