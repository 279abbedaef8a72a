/*
 * Builds a window showing one user's profile, all at construction time: a painted header with a
 * gradient banner and avatar, name and status labels, a row of action buttons, a table of
 * filled-in details and the user's wall posts, inside a scrolling panel above a bottom bar with a
 * close button. Whether the profile belongs to the logged-in user picks between chat and call
 * buttons or an edit button. Wall posts come from the list passed in, filtered by wall owner and
 * sorted newest first. Author names are resolved from the current user, then from the supplied
 * profiles. Post images are downloaded synchronously while each card is built.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;

namespace GalriTro;

/// <summary>Fereastră cu profilul detaliat al unui utilizator (ca Profile info din Discord).</summary>
public class UserProfileForm : Form
{
    /// <summary>
    /// Used for the current-user check, for starting calls and for the edit dialog.
    /// </summary>
    private readonly ApiClient _api;
    private readonly UserProfile _profile;
    private readonly Action<UserProfile>? _onOpenChat;
    /// <summary>
    /// Read only by NameOf, to turn post author ids into display names.
    /// </summary>
    private readonly List<UserProfile> _allProfiles;
    /// <summary>
    /// May hold posts from any wall; only those whose owner id matches this profile are shown.
    /// </summary>
    private readonly List<WallPostItem> _wallPosts;

    /// <summary>
    /// Missing lists become empty lists, so the LINQ queries later need no null checks; the whole
    /// UI is built here, before the form is shown.
    /// </summary>
    public UserProfileForm(ApiClient api, UserProfile profile, Action<UserProfile>? onOpenChat = null, List<UserProfile>? allProfiles = null, List<WallPostItem>? wallPosts = null)
    {
        _api = api;
        _profile = profile;
        _onOpenChat = onOpenChat;
        _allProfiles = allProfiles ?? new List<UserProfile>();
        _wallPosts = wallPosts ?? new List<WallPostItem>();
        InitializeUi();
    }

    private void InitializeUi()
    {
        // False when nobody is logged in; it decides the action buttons and the empty-wall
        // message.
        bool isMe = _api.CurrentUser != null && _api.CurrentUser.Id == _profile.Id;
        Text = "Profil — " + _profile.DisplayName;
        ClientSize = new Size(560, 760);
        MinimumSize = new Size(480, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        // A missing or unreadable icon file is logged and ignored, so the form keeps its default
        // icon.
        try
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
            }
        }
        catch (Exception ex)
        {
            Caught.Note("UserProfileForm.cs:52", ex);
        }

        var scroll = new DarkScrollPanel { Dock = DockStyle.Fill, BackColor = Theme.BgDark };
        var layout = new FlowLayoutPanel { Width = 520, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(16, 8, 16, 16) };
        // The flow layout grows with its children, and the scroll panel hosts it as its content.
        scroll.Content = layout;

        // ----- HEADER -----
        var header = new Panel { Width = 528, Height = 150, BackColor = Theme.BgCard };
        Theme.EnableDoubleBuffering(header);
        // Runs on every repaint: the banner fills the top 96 px, and the 88 px avatar is centred
        // horizontally with its top at 52, overlapping the banner; with a 528 px header the
        // avatar's x is 264 - 44 = 220.
        header.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            // Both gradient colours are partly transparent (alpha 70 and 40), so the card
            // background shows through the banner.
            using (var banner = new LinearGradientBrush(new Rectangle(0, 0, header.Width, 96), Color.FromArgb(70, 124, 58, 237), Color.FromArgb(40, 236, 72, 153), LinearGradientMode.ForwardDiagonal))
            {
                g.FillRectangle(banner, new Rectangle(0, 0, header.Width, 96));
            }
            var avatarRect = new Rectangle(header.Width / 2 - 44, 52, 88, 88);
            // True for two fixed unique ids, compared case-insensitively; the flag is passed on to
            // the avatar drawing.
            bool isSystem = _profile.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase) || _profile.UniqueId.Equals("yapbot", StringComparison.OrdinalIgnoreCase);
            // The last argument is a callback that invalidates the header, so the avatar drawing
            // can ask for a repaint later.
            Theme.DrawModernAvatar(g, avatarRect, _profile.DisplayName, _profile.PresenceStatus, isSystem, 18, _profile.AvatarUrl, () => header.Invalidate());
            // Mood badge inside/over the avatar corner (like in Facebook avatar frames)
            string mood = !string.IsNullOrWhiteSpace(_profile.Mood) ?_profile.Mood : "";
            // A whitespace-only mood was reduced to an empty string just above, so no badge is
            // drawn for it.
            if (!string.IsNullOrEmpty(mood))
            {
                using var small = new Font("Segoe UI", 8f, FontStyle.Bold);
                SizeF msz = g.MeasureString(mood, small);
                // Badge width is the measured text width plus 14 px; it starts 16 px left of the
                // avatar's right edge and 18 px above its bottom. With the avatar at 220..308 by
                // 52..140, it sits at x 292, y 122.
                int badgeW = (int)msz.Width + 14;
                int badgeH = 20;
                var moodRect = new Rectangle(avatarRect.Right - 16, avatarRect.Bottom - 18, badgeW, badgeH);
                Theme.DrawBadge(g, moodRect, mood, Theme.PurpleGlow, Color.White);
            }
            // Drawn at Height - 1 so the separator falls on the last visible pixel row.
            using (var p = new Pen(Theme.BorderSubtle)) g.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        layout.Controls.Add(header);
        layout.Controls.Add(new Label { Text = _profile.DisplayName, Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 14, 0, 2) });
        // Only the exact, case-sensitive role "admin" gets the administrator label; any other role
        // shows the member label.
        layout.Controls.Add(new Label { Text = "@" + _profile.UniqueId + "  •  " + (_profile.Role == "admin" ? "Administrator" : "Membru Bubu"), Font = new Font("Segoe UI", 9.5F), ForeColor = Theme.PurpleLight, AutoSize = true, Margin = new Padding(0, 0, 0, 10) });
        // Status message (like YM status)
        layout.Controls.Add(new Label { Text = string.IsNullOrEmpty(_profile.StatusMessage) ? "Niciun mesaj de stare setat." : _profile.StatusMessage, Font = new Font("Segoe UI", 10F, FontStyle.Italic), ForeColor = Theme.TextSecondary, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 0, 0, 14) });

        // Action buttons row
        var actionsRow = new FlowLayoutPanel { Width = 528, Height = 46, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
        // Other users get chat, audio and video buttons; the user's own profile gets only the edit
        // button.
        if (!isMe)
        {
            var chat = IconButton.Create(Icons.Message, "Conversație", 140, 36);
            chat.Primary = true;
            chat.Margin = new Padding(0, 0, 8, 0);
            // The profile window closes first, then the callback gets the profile; with no
            // callback the button only closes the window.
            chat.Click += (_, _) => { Close(); _onOpenChat?.Invoke(_profile); };
            actionsRow.Controls.Add(chat);
            var audioBtn = IconButton.Create(Icons.Phone, "Audio", 108, 36);
            audioBtn.CustomBg = Theme.BgCardInput;
            audioBtn.Margin = new Padding(0, 0, 8, 0);
            audioBtn.Click += async (_, _) =>
            {
                // The owner is read before closing; when this form has no owner, the form itself
                // is passed as the call's owner.
                var owner = this.Owner ?? this;
                Close();
                // The audio and video handlers differ only in this last flag: false here, true for
                // video.
                await OwnCallHelper.StartOwnCallAsync(owner, _api, _profile, false);
            };
            actionsRow.Controls.Add(audioBtn);
            var videoBtn = IconButton.Create(Icons.Video, "Video", 108, 36);
            videoBtn.CustomBg = Theme.BgCardInput;
            videoBtn.Margin = new Padding(0, 0, 8, 0);
            videoBtn.Click += async (_, _) =>
            {
                var owner = this.Owner ?? this;
                Close();
                await OwnCallHelper.StartOwnCallAsync(owner, _api, _profile, true);
            };
            actionsRow.Controls.Add(videoBtn);
        }
        else
        {
            var editBtn = IconButton.Create(Icons.Edit, "Editează Profilul", 160, 36);
            editBtn.Primary = true;
            editBtn.Margin = new Padding(0, 0, 8, 0);
            // Closes the profile, then opens the edit dialog modally with this form as its owner.
            editBtn.Click += (_, _) => { Close(); new EditProfileForm(_api).ShowDialog(this); };
            actionsRow.Controls.Add(editBtn);
        }
        layout.Controls.Add(actionsRow);

        // ----- INFO ROWS -----
        var rows = new List<(string icon, string label, string? value)>
        {
            (Icons.Calendar, "Vârstă", _profile.Age > 0 ?_profile.Age + " ani" : ""),
            (Icons.Person, "Sex", GenderLabel(_profile.Gender)),
            (Icons.Location, "Localitate", Join(_profile.City, _profile.Country)),
            (Icons.Home, "Oraș natal", _profile.Hometown),
            (Icons.Mail, "Cod poștal", _profile.ZipCode),
            (Icons.Heart, "Stare relațională", RelLabel(_profile.RelationshipStatus)),
            (Icons.Search, "Caut", LookingLabel(_profile.LookingFor)),
            (Icons.Clipboard, "Ocupație", _profile.Occupation),
            (Icons.Tag, "Școală", _profile.School),
            (Icons.Smiley, "Animale", _profile.Pets),
            (Icons.Headphones, "Muzică", _profile.Interests?.Music),
            (Icons.Video, "Filme", _profile.Interests?.Movies),
            (Icons.Document, "Cărți", _profile.Interests?.Books),
            (Icons.Game, "Jocuri", _profile.Interests?.Games),
            (Icons.Sliders, "Hobby", _profile.Interests?.Hobbies),
            (Icons.Sport, "Sport", _profile.Interests?.Sports),
            (Icons.Headphones, "Piesă preferată", _profile.Favourites?.Song),
            (Icons.Video, "Film preferat", _profile.Favourites?.Movie),
            (Icons.Document, "Carte preferată", _profile.Favourites?.Book),
            (Icons.Coffee, "Băutură preferată", _profile.Favourites?.Drink),
            (Icons.Warning, "Tutun", _profile.Favourites?.Smoke),
            (Icons.Smiley, "Animal preferat", _profile.Favourites?.Pet),
        };
        // Drops every row whose value is null, empty or whitespace, so unset fields, an age of 0
        // or less and unknown codes (the label mappers return "") never show; Age 25 keeps the row
        // as "25 ani".
        rows.RemoveAll(r => string.IsNullOrWhiteSpace(r.value));

        // The about section appears only when the text is not blank.
        if (!string.IsNullOrWhiteSpace(_profile.AboutMe))
        {
            layout.Controls.Add(MakeSection("Despre mine"));
            layout.Controls.Add(new Label { Text = _profile.AboutMe, ForeColor = Theme.TextWhite, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 0, 0, 14) });
        }

        // With no surviving rows, the whole details heading and table are skipped.
        if (rows.Count > 0)
        {
            layout.Controls.Add(MakeSection("Detalii"));
            // A fixed 190 px label column, with the value column taking the rest; value labels
            // wrap at 300 px.
            var table = new TableLayoutPanel { Width = 500, ColumnCount = 2, AutoSize = true, BackColor = Color.Transparent };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            foreach (var r in rows)
            {
                var labelPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4), BackColor = Color.Transparent };
                labelPanel.Controls.Add(new Label { Text = r.icon, Font = Icons.IconFontOf(10F), ForeColor = Theme.PurpleLight, Size = new Size(22, 18), Margin = new Padding(0, 0, 4, 0) });
                labelPanel.Controls.Add(new Label { Text = r.label, Font = new Font("Segoe UI", 9F), ForeColor = Theme.TextMuted, AutoSize = true, Margin = new Padding(0) });
                // Both cells go into row RowCount, which is then incremented, so rows stack in
                // list order starting at row 0.
                table.Controls.Add(labelPanel, 0, table.RowCount);
                table.Controls.Add(new Label { Text = r.value!, Font = new Font("Segoe UI", 9F), ForeColor = Theme.TextWhite, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(0, 4, 0, 4) }, 1, table.RowCount);
                table.RowCount++;
            }
            layout.Controls.Add(table);
        }

        // ----- WALL POSTS Section -----
        var myPosts = _wallPosts
            .Where(p => p.WallOwnerId == _profile.Id)
            .OrderByDescending(p => p.CreatedAt)
            .ToList();

        // The heading always shows the count, even at zero, such as "Wall (0)".
        layout.Controls.Add(MakeSection($"Wall ({myPosts.Count})"));

        if (myPosts.Count == 0)
        {
            layout.Controls.Add(new Label
            {
                Text = isMe ? "Nicio postare pe zidul tău. Deschide Wall-ul din meniu pentru a scrie." : "Nicio postare pe acest zid.",
                ForeColor = Theme.TextMuted,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 14)
            });
        }
        else
        {
            foreach (var post in myPosts)
            {
                layout.Controls.Add(BuildWallPost(post));
            }
        }

        // The fill panel is added before the bottom-docked bar. WinForms docks later-added
        // controls first, so the bar takes its strip and the scroll panel fills what remains
        // instead of running under the bar.
        Controls.Add(scroll);

        var close = IconButton.Create(Icons.Close, "Închide", 110, 32);
        close.CustomBg = Theme.BgCard;
        close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        close.Click += (_, _) => Close();
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Theme.BgCard };
        // The button is kept 126 px from the bar's right edge; the Resize handler repeats this
        // because docking sets the bar's width and changes it with the window.
        close.Location = new Point(bar.Width - 126, 7);
        bar.Resize += (_, _) => close.Location = new Point(bar.Width - 126, 7);
        bar.Controls.Add(close);
        Controls.Add(bar);
    }

    /// <summary>
    /// Builds a new bold section heading each call, with a 12 px top margin that separates
    /// sections.
    /// </summary>
    private Label MakeSection(string title) => new Label { Text = title, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Theme.PurpleLight, AutoSize = true, Margin = new Padding(0, 12, 0, 8) };

    /// <summary>
    /// Builds a fixed 96 px high card: a 52 px text area at the top, a meta line at y 68 and,
    /// optionally, a 64 px thumbnail on the right.
    /// </summary>
    private Control BuildWallPost(WallPostItem p)
    {
        var card = new Panel { Width = 500, Height = 96, BackColor = Theme.BgCard, Margin = new Padding(0, 0, 0, 8) };
        Theme.EnableDoubleBuffering(card);
        card.Paint += (_, e) =>
        {
            Theme.SetHighQuality(e.Graphics);
            // The border rectangle is one pixel smaller than the card, so its right and bottom
            // edges stay visible.
            using (var pen = new Pen(Theme.BorderSubtle)) Theme.DrawRoundedRect(e.Graphics, pen, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10);
        };

        var content = new Label
        {
            Location = new Point(12, 10),
            Size = new Size(476, 52),
            ForeColor = Theme.TextWhite,
            AutoSize = false,
            Font = new Font("Segoe UI", 9F)
        };
        // The mood, if any, is prefixed with two spaces. Text over 180 characters is cut to 177
        // plus an ellipsis, so a 200-character post shows 178 characters.
        string txt = (string.IsNullOrEmpty(p.Mood) ? "" : p.Mood + "  ") + p.Content;
        if (txt.Length > 180)
        {
            txt = txt.Substring(0, 177) + "…";
        }
        content.Text = txt;
        card.Controls.Add(content);

        var meta = new Label
        {
            Location = new Point(12, 68),
            Size = new Size(476, 18),
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Font = new Font("Segoe UI", 8F),
            Text = $"de {NameOf(p.AuthorId)}  •  {When(p.CreatedAt)}  •  aprecieri: {p.Likes.Count}  •  comentarii: {p.Comments.Count}"
        };
        card.Controls.Add(meta);

        // A thumbnail is added only for a non-empty image URL, placed at x = 500 - 74 = 426.
        if (!string.IsNullOrEmpty(p.ImageUrl))
        {
            var thumb = new PictureBox
            {
                Location = new Point(card.Width - 74, 8),
                Size = new Size(64, 64),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(10, 15, 25),
                Cursor = Cursors.Hand
            };
            // If loading fails, the box stays empty and a click does nothing, because OpenImage
            // returns on a null image.
            TryLoadImage(thumb, p.ImageUrl!);
            thumb.Click += (_, _) => OpenImage(thumb.Image);
            card.Controls.Add(thumb);
            thumb.BringToFront();   // added after the text label, which it overlaps
        }

        return card;
    }

    /// <summary>
    /// Checks the logged-in user first, then the supplied profiles by id, and falls back to the raw
    /// id when neither matches.
    /// </summary>
    private string NameOf(string id)
    {
        if (_api.CurrentUser != null && _api.CurrentUser.Id == id) return _api.CurrentUser.DisplayName;
        return _allProfiles.FirstOrDefault(p => p.Id == id)?.DisplayName ?? id;
    }

    /// <summary>
    /// Under 60 minutes gives minutes, at least 1, so 20 seconds or a future time shows "acum 1
    /// min"; under a day gives whole hours (5 h 40 min shows "acum 5 h"); under 7 days gives whole
    /// days; anything older is a local dd.MM.yyyy date.
    /// </summary>
    private static string When(string iso)
    {
        // An unparseable timestamp leaves the age part of the meta line empty instead of throwing.
        // A zoned timestamp is kept in UTC, to compare with UtcNow.
        if (!DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal, out var d)) return "";
        var diff = DateTime.UtcNow - d;
        if (diff.TotalMinutes < 60) return "acum " + Math.Max(1, (int)diff.TotalMinutes) + " min";
        if (diff.TotalDays < 1) return "acum " + (int)diff.TotalHours + " h";
        if (diff.TotalDays < 7) return "acum " + (int)diff.TotalDays + " z";
        return d.ToLocalTime().ToString("dd.MM.yyyy");
    }

    /// <summary>
    /// Nulls become empty strings; when one side is blank the other is returned alone, so ("A",
    /// null) gives "A" and ("A", "B") gives "A, B".
    /// </summary>
    private static string Join(string? a, string? b)
    {
        a = a ?? "";
        b = b ?? "";
        if (string.IsNullOrWhiteSpace(a)) return b;
        if (string.IsNullOrWhiteSpace(b)) return a;
        return a + ", " + b;
    }

    /// <summary>
    /// Codes match exactly and case-sensitively; null or unknown codes give "", which removes the
    /// row from the details table.
    /// </summary>
    private static string GenderLabel(string? g) => g switch
    {
        "male" => "Bărbat",
        "female" => "Femeie",
        "other" => "Altul",
        _ => ""
    };

    private static string RelLabel(string? r) => r switch
    {
        "single" => "Singur/ă",
        "complicated" => "Complicat",
        "engaged" => "Logodit/ă",
        "married" => "Căsătorit/ă",
        "divorced" => "Divorțat/ă",
        "widowed" => "Văduv/ă",
        _ => ""
    };

    private static string LookingLabel(string? l) => l switch
    {
        "friendship" => "Prietenii",
        "dating" => "Întâlniri",
        "relationship" => "O relație",
        "networking" => "Contacte de afaceri",
        "a_partner" => "Un partener",
        _ => ""
    };

    private static void TryLoadImage(PictureBox box, string url)
    {
        try
        {
            // A path starting with "/" is prefixed with the server address, trimmed of its
            // trailing slash so the join has a single slash.
            if (url.StartsWith("/")) url = ApiClient.DiscoverServerUrl().TrimEnd('/') + url;
            // Anything not starting with "http", which also covers "https", is skipped without an
            // image.
            if (!url.StartsWith("http")) return;
            using (var wc = new WebClient())
            {
                var data = wc.DownloadData(url);
                // GDI+ reads from the stream for the bitmap's whole life, so the stream stays open.
                box.Image = new Bitmap(new MemoryStream(data));
            }
        }
        catch (Exception ex)
        {
            Caught.Note("UserProfileForm.cs:447", ex);
        }
    }

    /// <summary>
    /// Shows the image zoomed in a fixed-size 880 x 680 dialog; the using statement disposes the
    /// dialog once it closes.
    /// </summary>
    private static void OpenImage(Image? img)
    {
        if (img == null) return;
        using var f = new Form { ClientSize = new Size(880, 680), BackColor = Color.Black, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog };
        f.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = img });
        f.ShowDialog();
    }

    /// <summary>
    /// The dark title bar needs a window handle, so it is applied after the base class creates one,
    /// and again if the handle is recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }
}
