/*
 * Shows a borderless window that lists the user's direct contacts on the left and, for the
 * selected one, a read-only transcript of their one-to-one messages on the right. Contacts,
 * conversations and messages come either from the constructor's initial lists or from a background
 * sync, and are held in three fields that every render reads from. The flow for each render is
 * PopulateContactsList, then SelectContact, then ShowSelectedContactArchive, then
 * RenderMessagesForContact. Search text re-renders the same contact through a debounce timer. The
 * header badge, the transcript and the text export all reflect the last render.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;

namespace GalriTro;

// ════════════════════════════════════════════════════════════════════════════════
// HEY! BUBU — MESSAGE ARCHIVE & HISTORY FORM
// ════════════════════════════════════════════════════════════════════════════════

public class MessageArchiveForm : Form
{
    /// <summary>
    /// Upper bound on transcript lines drawn at once; when more messages match, only the newest
    /// ones are kept.
    /// </summary>
    private const int MaxRendered = 500;
    /// <summary>
    /// Window message used with wParam 0 to stop the RichTextBox from repainting during bulk
    /// appends, and with 1 to let it repaint again.
    /// </summary>
    private const int WM_SETREDRAW = 0x000B;
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

    /// <summary>
    /// ORs an extra class-style bit into the window class parameters before the handle is created.
    /// </summary>
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }

    private readonly ApiClient _api;
    /// <summary>
    /// Restarted on every keystroke, so filtering runs once, after typing pauses for 250 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchDebounce = new() { Interval = 250 };
    /// <summary>
    /// Full contact set from the last sync or the constructor; it is filtered into
    /// _displayedContacts for the sidebar.
    /// </summary>
    private List<UserProfile> _contacts = new();
    private List<ConversationItem> _conversations = new();
    /// <summary>
    /// Every known message across all conversations; RenderMessagesForContact picks out the
    /// selected contact's subset on each render.
    /// </summary>
    private List<MessageItem> _allMessages = new();
    private Panel _pnlContactList = null!;
    private DarkScrollPanel _pnlContactScroll = null!;
    private TextBox _txtSearch = null!;
    private Panel _pnlSearchBox = null!;
    private RichTextBox _rtbMessages = null!;
    private Panel _pnlMsgHeader = null!;
    private Panel _pnlTitle = null!;
    private Panel _pnlSidebar = null!;
    private Panel _pnlSearchBar = null!;
    private Panel _pnlBot = null!;
    private Panel _pnlRight = null!;
    /// <summary>
    /// Count or match summary drawn in the message header; it is set by the last render and empty
    /// until then.
    /// </summary>
    private string _badgeText = "";
    /// <summary>
    /// Index into _displayedContacts of the card under the mouse, or -1; one value is shared by all
    /// cards.
    /// </summary>
    private int _hoverContactIndex = -1;
    /// <summary>
    /// Contacts actually shown as cards, in card order; both card indices and _selectedContactIdx
    /// point into this list.
    /// </summary>
    private readonly List<UserProfile> _displayedContacts = new();
    /// <summary>
    /// May be set from the constructor before any list exists; PopulateContactsList then re-finds
    /// it by UniqueId or Id.
    /// </summary>
    private UserProfile? _selectedContact;
    /// <summary>
    /// Index of the selected card, or -1 before any selection; PaintCard compares it with each
    /// card's captured index.
    /// </summary>
    private int _selectedContactIdx = -1;

    /// <summary>
    /// Takes copies of the given lists, so a later sync that replaces the fields leaves the
    /// caller's lists alone. An empty initialContacts is ignored, but empty conversation or message
    /// lists are used as given.
    /// </summary>
    public MessageArchiveForm(ApiClient api, UserProfile? preselectContact = null,
        List<UserProfile>? initialContacts = null,
        List<ConversationItem>? initialConversations = null,
        List<MessageItem>? initialMessages = null)
    {
        _api = api;
        _selectedContact = preselectContact;

        if (initialContacts?.Count > 0)
            _contacts = new List<UserProfile>(initialContacts);
        if (initialConversations != null)
            _conversations = new List<ConversationItem>(initialConversations);
        if (initialMessages != null)
            _allMessages = new List<MessageItem>(initialMessages);

        // Controls must exist before PopulateContactsList, because it builds cards and renders
        // into the RichTextBox.
        InitializeUi();

        if (_contacts.Count > 0)
            PopulateContactsList();

        // Subscribes to a static event; Dispose unsubscribes, otherwise the static event would
        // keep this form reachable after it closes.
        SettingsForm.SettingsChanged += OnGlobalSettingsChanged;
        // Fire-and-forget sync; when it finishes, PopulateContactsList runs again with whatever
        // data is then held.
        _ = LoadArchiveData();
    }

    /// <summary>
    /// Builds the whole control tree once. The borderless form draws its own rounded border, its
    /// title bar and its caption buttons.
    /// </summary>
    private void InitializeUi()
    {
        Text = "Arhiva Mesaje - HEY! Bubu";
        Size = new Size(960, 640);
        MinimumSize = new Size(760, 500);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;
        KeyPreview = true;
        Theme.ApplyAppIcon(this);

        // Custom border + rounded corners
        Paint += (_, e) =>
        {
            Theme.SetHighQuality(e.Graphics);
            using var borderPen = new Pen(Color.FromArgb(55, 70, 110), 1.5f);
            Theme.DrawRoundedRect(e.Graphics, borderPen, new Rectangle(0, 0, Width - 1, Height - 1), 10);
        };

        // ── Title Bar ────────────────────────────────────────────────────────
        _pnlTitle = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = Theme.BgCard
        };
        Theme.EnableDoubleBuffering(_pnlTitle);
        // Dragging the title panel with the left button moves the whole form, since there is no
        // system caption.
        _pnlTitle.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) Theme.DragForm(this); };
        _pnlTitle.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var tg = new LinearGradientBrush(new Rectangle(0, 0, 200, _pnlTitle.Height), Color.FromArgb(35, 124, 58, 237), Color.Transparent, LinearGradientMode.Horizontal);
            g.FillRectangle(tg, 0, 0, 200, _pnlTitle.Height);

            Theme.DrawBubuLogo(g, new Rectangle(12, 10, 22, 22));
            using var titleFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var titleBrush = new SolidBrush(Theme.TextWhite);
            g.DrawString("HEY! Bubu", titleFont, titleBrush, 42f, 8f);

            using var subFont = new Font("Segoe UI", 8f);
            using var subBrush = new SolidBrush(Theme.PurpleLight);
            g.DrawString("Arhiva & Istoric Mesaje", subFont, subBrush, 42f, 26f);

            using var bottomLine = new Pen(Theme.BorderSubtle);
            g.DrawLine(bottomLine, 0, _pnlTitle.Height - 1, _pnlTitle.Width, _pnlTitle.Height - 1);
        };

        // Caption buttons are not docked, so RepositionTitleBtns pins them to the right edge on
        // every resize, each 42 px wide: close, then maximize, then minimize.
        var btnClose = MakeTitleBtn("✕", 9.5f, (_, _) => Close(), isClose: true);
        var btnMax = MakeTitleBtn("□", 9.5f, (_, _) => WindowState = (WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized, isClose: false);
        var btnMin = MakeTitleBtn("—", 8.5f, (_, _) => WindowState = FormWindowState.Minimized, isClose: false);
        _pnlTitle.Controls.Add(btnClose); _pnlTitle.Controls.Add(btnMax); _pnlTitle.Controls.Add(btnMin);

        void RepositionTitleBtns()
        {
            btnClose.Location = new Point(_pnlTitle.Width - 42, 0);
            btnMax.Location = new Point(_pnlTitle.Width - 84, 0);
            btnMin.Location = new Point(_pnlTitle.Width - 126, 0);
        }
        _pnlTitle.Resize += (_, _) => RepositionTitleBtns();
        _pnlTitle.DoubleClick += (_, _) => WindowState = (WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized;
        RepositionTitleBtns();

        // ── Sidebar Panel ────────────────────────────────────────────────────
        _pnlSidebar = new Panel
        {
            Dock = DockStyle.Left,
            Width = 270,
            BackColor = Theme.BgCard
        };
        // The sidebar's right-edge line separates it from the transcript side.
        Theme.EnableDoubleBuffering(_pnlSidebar);
        _pnlSidebar.Paint += (_, e) =>
        {
            using var sp = new Pen(Theme.BorderSubtle);
            e.Graphics.DrawLine(sp, _pnlSidebar.Width - 1, 0, _pnlSidebar.Width - 1, _pnlSidebar.Height);
        };

        // Header
        var pnlSideHead = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = Color.Transparent
        };
        Theme.EnableDoubleBuffering(pnlSideHead);
        pnlSideHead.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var iconFont = Icons.IconFontOf(13);
            using var hBrush = new SolidBrush(Theme.PurpleLight);
            g.DrawString(Icons.Contacts, iconFont, hBrush, 14, 16);

            using var hFont = new Font("Segoe UI", 8f, FontStyle.Bold);
            using var hTxt = new SolidBrush(Theme.TextMuted);
            g.DrawString("Conversații", hFont, hTxt, 36, 19);

            using var hLine = new Pen(Theme.BorderSubtle);
            g.DrawLine(hLine, 0, pnlSideHead.Height - 1, pnlSideHead.Width, pnlSideHead.Height - 1);
        };

        // The card host is not docked; it is the Content of the scroll panel, and
        // RebuildContactCards sets its height.
        _pnlContactList = new Panel
        {
            Dock = DockStyle.None,
            BackColor = Color.Transparent
        };
        Theme.EnableDoubleBuffering(_pnlContactList);
        // Keeps every card as wide as the list's client area when the list is resized.
        _pnlContactList.Resize += (_, _) =>
        {
            try
            {
                foreach (Control c in _pnlContactList.Controls) c.Width = _pnlContactList.ClientSize.Width;
            }
            catch (Exception ex) { Caught.Note("MessageArchiveForm.cs:154", ex); }
        };

        _pnlContactScroll = new DarkScrollPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.BgDark,
            Content = _pnlContactList,
        };
        // Header is added last, so it docks to the top first and the scroll panel fills what
        // remains below it.
        _pnlSidebar.Controls.Add(_pnlContactScroll);
        _pnlSidebar.Controls.Add(pnlSideHead);

        // ── Header Panel (Search & Actions) ──────────────────────────────────
        _pnlSearchBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = Theme.BgCard
        };
        Theme.EnableDoubleBuffering(_pnlSearchBar);
        _pnlSearchBar.Paint += (_, e) =>
        {
            using var bp = new Pen(Theme.BorderSubtle);
            e.Graphics.DrawLine(bp, 0, _pnlSearchBar.Height - 1, _pnlSearchBar.Width, _pnlSearchBar.Height - 1);
        };

        // Custom Search Box container
        _pnlSearchBox = new Panel
        {
            Size = new Size(340, 34),
            BackColor = Theme.BgCardInput
        };
        // The box's border and icon switch colour while the text box has focus; the focus handlers
        // below trigger the repaint.
        Theme.EnableDoubleBuffering(_pnlSearchBox);
        _pnlSearchBox.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var borderPen = new Pen(_txtSearch.Focused ? Theme.PurpleGlow : Theme.BorderSubtle, 1.25f);
            Theme.DrawRoundedRect(g, borderPen, new Rectangle(0, 0, _pnlSearchBox.Width - 1, _pnlSearchBox.Height - 1), 8);

            // Search Icon
            using var searchIconFont = Icons.IconFontOf(11);
            using var iconBrush = new SolidBrush(_txtSearch.Focused ? Theme.PurpleLight : Theme.TextMuted);
            g.DrawString(Icons.Search, searchIconFont, iconBrush, 10, (_pnlSearchBox.Height - 18) / 2);
        };

        // Width 340 - 58 = 282 leaves 32 px on the left for the drawn icon and room on the right
        // for the clear label at x = 316.
        _txtSearch = new TextBox
        {
            Location = new Point(32, 8),
            Size = new Size(_pnlSearchBox.Width - 58, 18),
            Font = new Font("Segoe UI", 9.5f),
            BackColor = Theme.BgCardInput,
            ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            PlaceholderText = "Caută în mesaje...  (Ctrl+F)"
        };
        _txtSearch.GotFocus += (_, _) => _pnlSearchBox.Invalidate();
        _txtSearch.LostFocus += (_, _) => _pnlSearchBox.Invalidate();

        // Clear icon (x) inside search box
        var lblClr = new Label
        {
            Text = "x",
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Theme.TextMuted,
            Size = new Size(20, 20),
            Location = new Point(_pnlSearchBox.Width - 24, 7),
            Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        lblClr.MouseEnter += (_, _) => lblClr.ForeColor = Theme.TextWhite;
        lblClr.MouseLeave += (_, _) => lblClr.ForeColor = Theme.TextMuted;
        // Clearing changes the text, which goes through the debounce and re-renders the full,
        // unfiltered transcript.
        lblClr.Click += (_, _) => { _txtSearch.Clear(); _txtSearch.Focus(); };

        _pnlSearchBox.Controls.Add(_txtSearch);
        _pnlSearchBox.Controls.Add(lblClr);
        lblClr.BringToFront();
        _pnlSearchBar.Controls.Add(_pnlSearchBox);

        // Centred both ways in the bar; with the bar 52 px tall and the box 34 px, the offset is
        // (52 - 34) / 2 = 9.
        void CenterSearchBox() => _pnlSearchBox.Location = new Point((_pnlSearchBar.Width - _pnlSearchBox.Width) / 2, (_pnlSearchBar.Height - _pnlSearchBox.Height) / 2);
        _pnlSearchBar.Resize += (_, _) => CenterSearchBox();
        CenterSearchBox();

        // Tick stops the timer first, so FilterMessages runs once per pause and not every 250 ms.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); FilterMessages(); };
        _txtSearch.TextChanged += (_, _) => { _searchDebounce.Stop(); _searchDebounce.Start(); };

        // ── Message Header Panel ──────────────────────────────────────────────
        _pnlMsgHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = Theme.BgCard
        };
        Theme.EnableDoubleBuffering(_pnlMsgHeader);
        _pnlMsgHeader.Paint += PaintMsgHeader;

        // ── Actions at Bottom ────────────────────────────────────────────────
        _pnlBot = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            BackColor = Theme.BgCard
        };
        Theme.EnableDoubleBuffering(_pnlBot);
        _pnlBot.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var topPen = new Pen(Theme.BorderSubtle);
            g.DrawLine(topPen, 0, 0, _pnlBot.Width, 0);

            using var keyHintFont = new Font("Segoe UI", 7.5f);
            using var keyHintBrush = new SolidBrush(Theme.TextMuted);
            // The hint is right-aligned by a fixed 400 px offset from the panel's right edge.
            g.DrawString("Ctrl+S — salvează  |  Ctrl+F — caută  |  F5 — actualizează  |  Esc — închide", keyHintFont, keyHintBrush, _pnlBot.Width - 400, 20);
        };

        var btnSave = IconButton.Create(Icons.Save, "Salvează conversația...", 210, 34);
        btnSave.CustomBg    = Theme.BgCardInput;
        btnSave.Location    = new Point(14, 9);
        btnSave.Click      += (_, _) => ExportCurrentConversation();
        var btnRef          = IconButton.Create(Icons.Refresh, "Actualizeaza", 140, 34);
        btnRef.CustomBg     = Theme.BgCardInput;
        btnRef.Location     = new Point(232, 9);
        // The button stays disabled while the sync is awaited, so repeated clicks cannot start
        // overlapping loads from this button.
        btnRef.Click       += async (_, _) => { btnRef.Enabled = false; await LoadArchiveData(); btnRef.Enabled = true; };
        _pnlBot.Controls.Add(btnSave);
        _pnlBot.Controls.Add(btnRef);

        // ── RichTextBox for transcripts ───────────────────────────────────────
        _rtbMessages = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.BgDark,
            ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            Font = new Font("Segoe UI", 9.5f),
            ScrollBars = RichTextBoxScrollBars.Vertical,
            HideSelection = true
        };
        // Read-only with hidden selection: the box only displays rendered transcripts, and the
        // export reads its Text.
        Theme.StyleDarkScrollbars(_rtbMessages);

        _pnlRight = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.BgDark
        };
        Theme.EnableDoubleBuffering(_pnlRight);
        _pnlRight.Controls.Add(_rtbMessages);
        _pnlRight.Controls.Add(_pnlBot);
        _pnlRight.Controls.Add(_pnlMsgHeader);
        _pnlRight.Controls.Add(_pnlSearchBar);

        // WinForms docks the last-added control first, so the title spans the full width, the
        // sidebar sits below it on the left, and the right panel fills the rest. _pnlRight uses
        // the same rule, so the search bar sits above the message header.
        Controls.Add(_pnlRight);
        Controls.Add(_pnlSidebar);
        Controls.Add(_pnlTitle);
    }

    private void PaintMsgHeader(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.SetHighQuality(g);
        using var headerBrush = new LinearGradientBrush(new Rectangle(0, 0, 200, _pnlMsgHeader.Height), Color.FromArgb(25, 124, 58, 237), Color.Transparent, LinearGradientMode.Horizontal);
        g.FillRectangle(headerBrush, 0, 0, 200, _pnlMsgHeader.Height);

        using var borderPen = new Pen(Theme.BorderSubtle);
        g.DrawLine(borderPen, 0, _pnlMsgHeader.Height - 1, _pnlMsgHeader.Width, _pnlMsgHeader.Height - 1);

        if (_selectedContact != null)
        {
            // Matches the assistant's UniqueId case-insensitively, the same test PaintCard uses to
            // style the avatar.
            bool isAi = _selectedContact.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase);
            Theme.DrawAvatar(g, new Rectangle(14, 10, 32, 32), _selectedContact.DisplayName, _selectedContact.PresenceStatus, isAi);

            using var nameFont = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var nameBrush = new SolidBrush(Theme.TextWhite);
            g.DrawString(_selectedContact.DisplayName, nameFont, nameBrush, 54f, 9f);

            using var tagFont = new Font("Segoe UI", 8f);
            using var tagBrush = new SolidBrush(Theme.TextMuted);
            g.DrawString("@" + _selectedContact.UniqueId, tagFont, tagBrush, 54f, 28f);

            if (!string.IsNullOrEmpty(_badgeText))
            {
                // A 130 px badge placed 145 px from the right leaves a 15 px margin.
                var bounds = new Rectangle(_pnlMsgHeader.Width - 145, 15, 130, 22);
                using var backBadge = new SolidBrush(Color.FromArgb(50, 124, 58, 237));
                using var path = RoundedPath(bounds, 6);
                g.FillPath(backBadge, path);

                using var badgeFont = new Font("Segoe UI", 7.75f, FontStyle.Bold);
                using var badgeBrush = new SolidBrush(Theme.PurpleLight);
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(_badgeText, badgeFont, badgeBrush, bounds, sf);
            }
        }
        else
        {
            using var hintFont = new Font("Segoe UI", 9.5f, FontStyle.Italic);
            using var hintBrush = new SolidBrush(Theme.TextMuted);
            g.DrawString("Selectează un contact din stânga pentru a vedea istoricul conversației", hintFont, hintBrush, 16f, 17f);
        }
    }

    /// <summary>
    /// Creates a flat, borderless caption button; the close button gets a red hover tint and the
    /// others a faint white one.
    /// </summary>
    private Button MakeTitleBtn(string sym, float sz, EventHandler onClick, bool isClose)
    {
        var btn = new Button
        {
            Size = new Size(42, 44),
            Text = sym,
            Font = new Font("Segoe UI", sz),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Theme.TextMuted,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = isClose
            ? Color.FromArgb(180, 196, 43, 28)
            : Color.FromArgb(40, 255, 255, 255);
        btn.MouseEnter += (_, _) => btn.ForeColor = Theme.TextWhite;
        btn.MouseLeave += (_, _) => btn.ForeColor = Theme.TextMuted;
        btn.Click += onClick;
        return btn;
    }

    /// <summary>
    /// Builds a rounded rectangle from four quarter arcs of diameter 2 * rad, running clockwise
    /// from the top-left corner. With rad 6, each corner arc sits in a 12 x 12 box.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedPath(Rectangle r, int rad)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
        path.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
        path.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
        path.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Rebuilds the sidebar from _contacts and restores the selection: the previous contact if it
    /// is still shown, otherwise the first card. When no cards are shown, nothing is selected and
    /// the transcript is left as it was.
    /// </summary>
    private void PopulateContactsList()
    {
        // Adds the assistant as the first entry when the data lacks it, so it always appears at
        // the top. This inserts into _contacts itself, so the check stops a second insert on later
        // calls.
        if (!_contacts.Any(p => p.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase)))
        {
            _contacts.Insert(0, new UserProfile
            {
                Id = "user-callatec_ai",
                UniqueId = "callatec_ai",
                DisplayName = "Bubu AI Assistant",
                PresenceStatus = "online"
            });
        }

        // Hides the signed-in user's own profile; with no signed-in UniqueId, every contact is
        // shown.
        string myUniqueId = _api.CurrentUser?.UniqueId ?? "";
        _displayedContacts.Clear();
        foreach (var c in _contacts)
        {
            if (string.IsNullOrEmpty(myUniqueId) || !c.UniqueId.Equals(myUniqueId, StringComparison.OrdinalIgnoreCase))
                _displayedContacts.Add(c);
        }

        RebuildContactCards();

        // Matching by either UniqueId or Id lets a preselected profile built from partial data
        // still find its card.
        if (_selectedContact != null)
        {
            int idx = _displayedContacts.FindIndex(p =>
                p.UniqueId.Equals(_selectedContact.UniqueId, StringComparison.OrdinalIgnoreCase) ||
                p.Id.Equals(_selectedContact.Id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) { SelectContact(idx); return; }
        }
        if (_displayedContacts.Count > 0)
            SelectContact(0);
    }

    /// <summary>
    /// Lays out one 58 px card per displayed contact, stacked from the top. Each card's handlers
    /// capture its own index, so click, hover and paint refer to the right entry in
    /// _displayedContacts.
    /// </summary>
    private void RebuildContactCards()
    {
        // The old cards are disposed so their window handles do not pile up over refreshes.
        foreach (var old in _pnlContactList.Controls.Cast<Control>().ToList()) old.Dispose();
        _pnlContactList.Controls.Clear();

        for (int i = 0; i < _displayedContacts.Count; i++)
        {
            // A per-iteration copy, so each lambda keeps its own index rather than the loop's
            // final value.
            int idx = i;
            var contact = _displayedContacts[i];

            // Card i is placed at y = i * 58; for example, the third card (i = 2) starts at 116.
            var card = new Panel
            {
                Bounds = new Rectangle(0, i * 58, _pnlContactList.ClientSize.Width, 58),
                Tag = idx,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };
            Theme.EnableDoubleBuffering(card);

            card.Paint += (s, e) =>
            {
                PaintCard(e.Graphics, contact, card.Width, card.Height, idx);
            };

            card.Click += (_, _) => SelectContact(idx);
            // Each card redraws only itself on enter and leave. Because the hover index is one
            // shared value, the card being left is redrawn with -1.
            card.MouseEnter += (_, _) => { _hoverContactIndex = idx; card.Invalidate(); };
            card.MouseLeave += (_, _) => { _hoverContactIndex = -1; card.Invalidate(); };

            _pnlContactList.Controls.Add(card);
        }

        // With no contacts the host still keeps one card's height of 58 px; with 5 contacts it is
        // 290 px.
        _pnlContactList.Height = Math.Max(58, _displayedContacts.Count * 58);
        _pnlContactScroll.Invalidate();
    }

    /// <summary>
    /// Paints one card's background by state, then the divider, avatar, name and tag. Selection
    /// wins over hover, so the selected card never shows the hover tint.
    /// </summary>
    private void PaintCard(Graphics g, UserProfile contact, int w, int h, int idx)
    {
        Theme.SetHighQuality(g);
        bool selected = (idx == _selectedContactIdx);
        bool hovered  = (idx == _hoverContactIndex) && !selected;

        if (selected)
        {
            using var lb = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(55, 124, 58, 237), Color.FromArgb(20, 99, 102, 241), LinearGradientMode.Horizontal);
            g.FillRectangle(lb, 0, 0, w, h);
            using var lp = new LinearGradientBrush(new Rectangle(0, 0, 4, h), Theme.PurpleGlow, Theme.PinkAccent, LinearGradientMode.Vertical);
            g.FillRectangle(lp, 0, 6, 3, h - 12);
        }
        else if (hovered)
        {
            using var hb = new SolidBrush(Color.FromArgb(18, 255, 255, 255));
            g.FillRectangle(hb, 0, 0, w, h);
        }
        else
        {
            // An idle card is cleared to the card colour, which wipes any earlier hover tint.
            g.Clear(Theme.BgCard);
        }

        using var divider = new Pen(Color.FromArgb(22, 255, 255, 255));
        g.DrawLine(divider, 8, h - 1, w - 8, h - 1);

        bool isAi = contact.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase);
        Theme.DrawAvatar(g, new Rectangle(12, (h - 34) / 2, 34, 34), contact.DisplayName, contact.PresenceStatus, isAi);

        using var nameFont = new Font("Segoe UI", 9.25f, selected ? FontStyle.Bold : FontStyle.Regular);
        using var nameBrush = new SolidBrush(selected ? Theme.TextWhite : Color.FromArgb(220, 230, 245));
        g.DrawString(contact.DisplayName, nameFont, nameBrush, 54f, h / 2 - 16);

        using var tagFont = new Font("Segoe UI", 7.75f);
        using var tagBrush = new SolidBrush(selected ? Theme.PurpleLight : Theme.TextMuted);
        g.DrawString("@" + contact.UniqueId, tagFont, tagBrush, 54f, h / 2 + 2);
    }

    /// <summary>
    /// idx must be a valid index into _displayedContacts. Every card is invalidated so that the
    /// previously selected card also loses its highlight.
    /// </summary>
    private void SelectContact(int idx)
    {
        _selectedContactIdx = idx;
        _selectedContact = _displayedContacts[idx];

        foreach (Control c in _pnlContactList.Controls)
            c.Invalidate();

        _pnlMsgHeader.Invalidate();
        ShowSelectedContactArchive();
    }

    /// <summary>
    /// The dark title bar needs a window handle, so it is applied once the handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }

    /// <summary>
    /// KeyPreview lets the form see these keys before the focused control does. Escape closes the
    /// form only when the search box is not focused.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Control && e.KeyCode == Keys.F) { _txtSearch.Focus(); _txtSearch.SelectAll(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.S) { ExportCurrentConversation(); e.Handled = true; }
        else if (e.KeyCode == Keys.F5) { _ = LoadArchiveData(); e.Handled = true; }
        else if (e.KeyCode == Keys.Escape && !_txtSearch.Focused) { Close(); e.Handled = true; }
    }

    /// <summary>
    /// Replaces each list only when the sync returned it; profiles are replaced only when
    /// non-empty. A failed sync is logged, and the sidebar is still rebuilt from the data already
    /// held.
    /// </summary>
    private async Task LoadArchiveData()
    {
        try
        {
            var sync = await _api.SyncAsync();
            if (sync != null)
            {
                if (sync.Profiles?.Count > 0) _contacts = sync.Profiles;
                if (sync.Conversations != null) _conversations = sync.Conversations;
                if (sync.Messages != null) _allMessages = sync.Messages;
            }
        }
        catch (Exception ex) { Caught.Note("MessageArchiveForm.cs:433", ex); }

        // Runs on both success and failure, so the last-known contacts are redisplayed and the
        // selection is re-rendered.
        PopulateContactsList();
    }

    /// <summary>
    /// Shows the transcript for the current selection with the current search text applied, so a
    /// new selection keeps any active filter.
    /// </summary>
    private void ShowSelectedContactArchive()
    {
        if (_selectedContact == null) return;
        _pnlMsgHeader.Invalidate();
        RenderMessagesForContact(_selectedContact, _txtSearch.Text.Trim());
    }

    /// <summary>
    /// Called from the debounce tick; it does nothing when no contact is selected.
    /// </summary>
    private void FilterMessages()
    {
        if (_selectedContact != null)
            RenderMessagesForContact(_selectedContact, _txtSearch.Text.Trim());
    }

    /// <summary>
    /// Picks the contact's messages, deduplicates and orders them, and applies the keyword. It then
    /// updates the badge and writes the transcript with a date separator line whenever the day
    /// changes.
    /// </summary>
    private void RenderMessagesForContact(UserProfile contact, string keyword)
    {
        _rtbMessages.Clear();
        string myId = _api.CurrentUser?.Id ?? "";
        string myUniqueId = _api.CurrentUser?.UniqueId ?? "";

        // Looks for the first non-group conversation where any member matches the contact by Id,
        // by UniqueId, or by the member profile's UniqueId.
        var conv = _conversations.FirstOrDefault(c => !c.IsGroup && c.Members != null && c.Members.Any(m =>
            m.UserId == contact.Id || m.UserId == contact.UniqueId ||
            (m.Profile != null && m.Profile.UniqueId == contact.UniqueId)));

        // The two Ids are sorted ordinally, so both sides get the same key. For example, my Id "b"
        // and the contact's Id "a" give "direct:a:b", which is then passed to ToValidUuid.
        var ids = new[] { myId, contact.Id }.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        var detId = ApiClient.ToValidUuid("direct:" + string.Join(":", ids));

        // With a known conversation, its Id or the derived Id is accepted. Without one, the
        // derived Id or any ConversationId containing the contact's UniqueId is accepted.
        var filtered = conv != null
            ? _allMessages.Where(m => m.ConversationId == conv.Id || m.ConversationId == detId).ToList()
            : _allMessages.Where(m => m.ConversationId == detId || (!string.IsNullOrEmpty(contact.UniqueId) && m.ConversationId.Contains(contact.UniqueId))).ToList();

        // Messages with the same Id are kept once, then the list is sorted by CreatedAt;
        // totalCount is taken before the keyword filter.
        filtered = filtered.DistinctBy(m => m.Id).OrderBy(m => m.CreatedAt).ToList();
        int totalCount = filtered.Count;

        // The keyword match is a case-insensitive substring of the message Content, with the text
        // already trimmed by the callers.
        if (!string.IsNullOrEmpty(keyword))
            filtered = filtered.Where(m => m.Content.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

        // For example, keyword matches 3 of 12 give "3/12 găsite", and with no keyword a single
        // message gives "1 mesaj". The counts come before the MaxRendered cut, so the badge can
        // exceed the number of lines drawn.
        _badgeText = !string.IsNullOrEmpty(keyword) ? $"{filtered.Count}/{totalCount} găsite" : $"{totalCount} {(totalCount == 1 ? "mesaj" : "mesaje")}";
        _pnlMsgHeader.Invalidate();

        // With nothing to show, a single italic placeholder is written and the method returns
        // before redraw is suspended.
        if (filtered.Count == 0)
        {
            _rtbMessages.SelectionColor = Color.FromArgb(100, 116, 139);
            _rtbMessages.SelectionFont = new Font("Segoe UI", 10f, FontStyle.Italic);
            _rtbMessages.AppendText(string.IsNullOrEmpty(keyword)
                ? "\n\n   Nu există mesaje înregistrate în arhiva pentru această conversație.\n"
                : "\n\n   Niciun mesaj găsit care să conțină textul \"" + keyword + "\".\n");
            return;
        }

        // Keeps the newest messages; for example, 750 matches skip the first 250 and render the
        // last 500.
        if (filtered.Count > MaxRendered)
            filtered = filtered.Skip(filtered.Count - MaxRendered).ToList();

        _rtbMessages.SuspendLayout();
        // Repaint is turned off for the many AppendText calls below. The finally block turns it
        // back on, so an exception cannot leave the box frozen.
        SendMessage(_rtbMessages.Handle, WM_SETREDRAW, nint.Zero, nint.Zero);
        try
        {
            string lastDate = "";
            foreach (var msg in filtered)
            {
                // An unparsable CreatedAt falls back to the current time, so that message is
                // grouped under today's date.
                if (!DateTime.TryParse(msg.CreatedAt, out var time)) time = DateTime.Now;
                string currentDate = time.ToString("dd MMMM yyyy");
                if (currentDate != lastDate)
                {
                    lastDate = currentDate;
                    _rtbMessages.SelectionColor = Color.FromArgb(60, 80, 120);
                    _rtbMessages.SelectionFont = new Font("Segoe UI", 8f, FontStyle.Bold);
                    _rtbMessages.AppendText("\n  -------  " + currentDate + "  -------\n\n");
                }

                // A message counts as mine if its sender matches either my Id or my UniqueId.
                // Empty ids are skipped so that a blank SenderId is never treated as mine. AI answers
                // are stored from my account, typed "ai"; they are the assistant's.
                bool isMine = ((!string.IsNullOrEmpty(myId) && msg.SenderId == myId) ||
                              (!string.IsNullOrEmpty(myUniqueId) && msg.SenderId == myUniqueId)) && msg.Type != "ai";
                string senderName = isMine ? (_api.CurrentUser?.DisplayName ?? "Eu") : contact.DisplayName;

                _rtbMessages.SelectionColor = Color.FromArgb(80, 95, 120);
                _rtbMessages.SelectionFont = new Font("Segoe UI", 7.75f);
                _rtbMessages.AppendText($"  {time:HH:mm:ss}  ");

                _rtbMessages.SelectionColor = isMine ? Color.FromArgb(167, 139, 250) : Color.FromArgb(56, 189, 248);
                _rtbMessages.SelectionFont = new Font("Segoe UI", 9.25f, FontStyle.Bold);
                _rtbMessages.AppendText(senderName + ":  ");

                // This exact content marker is rendered as a red buzz notice instead of the raw
                // text.
                if (msg.Content == "<BUZZ!!!>")
                {
                    _rtbMessages.SelectionColor = Color.FromArgb(244, 63, 94);
                    _rtbMessages.SelectionFont = new Font("Segoe UI", 9.25f, FontStyle.Bold);
                    _rtbMessages.AppendText("A trimis un BUZZ!\n");
                }
                else
                {
                    _rtbMessages.SelectionColor = Theme.TextWhite;
                    _rtbMessages.SelectionFont = new Font("Segoe UI", 9.25f);
                    _rtbMessages.AppendText(msg.Content + "\n");
                }
            }
        }
        finally
        {
            // Restoring redraw does not repaint by itself, so the explicit Invalidate follows.
            SendMessage(_rtbMessages.Handle, WM_SETREDRAW, (nint)1, nint.Zero);
            _rtbMessages.Invalidate();
            _rtbMessages.ResumeLayout();
        }
        // AppendText leaves the caret after the last message, so this scrolls to the newest entry.
        _rtbMessages.ScrollToCaret();
    }

    /// <summary>
    /// May be raised on another thread, so the call is marshalled to the UI thread with
    /// BeginInvoke. The disposed check comes first, so a closed form ignores it.
    /// </summary>
    private void OnGlobalSettingsChanged()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(OnGlobalSettingsChanged)); return; }

        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;
        if (_pnlSearchBox != null) _pnlSearchBox.BackColor = Theme.BgCardInput;
        if (_txtSearch != null) { _txtSearch.BackColor = Theme.BgCardInput; _txtSearch.ForeColor = Theme.TextWhite; }
        if (_rtbMessages != null) { _rtbMessages.BackColor = Theme.BgDark; _rtbMessages.ForeColor = Theme.TextWhite; }
        if (_pnlTitle != null) _pnlTitle.BackColor = Theme.BgCard;
        if (_pnlSidebar != null) _pnlSidebar.BackColor = Theme.BgCard;
        if (_pnlSearchBar != null) _pnlSearchBar.BackColor = Theme.BgCard;
        if (_pnlBot != null) _pnlBot.BackColor = Theme.BgCard;
        if (_pnlRight != null) _pnlRight.BackColor = Theme.BgDark;
        if (_pnlMsgHeader != null) _pnlMsgHeader.BackColor = Theme.BgCard;
        Invalidate(true);
    }

    /// <summary>
    /// Releases the static subscription and the debounce timer along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SettingsForm.SettingsChanged -= OnGlobalSettingsChanged;
            // A search typed just before closing must not filter into disposed controls.
            _searchDebounce.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Saves the current transcript as UTF-8 text under a short header. Nothing is written if no
    /// contact is selected or the dialog is cancelled, and write errors are shown in a message box.
    /// </summary>
    private void ExportCurrentConversation()
    {
        if (_selectedContact == null) { MessageBox.Show("Selectează mai ântâi o conversație.", "Arhiva HEY! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        using var sfd = new SaveFileDialog
        {
            Title = "Exporta Istoric - " + _selectedContact.DisplayName,
            Filter = "Fisier text (*.txt)|*.txt|Toate fisierele (*.*)|*.*",
            FileName = $"CallaTec_{_selectedContact.UniqueId}_{DateTime.Now:yyyyMMdd_HHmm}.txt"
        };

        if (sfd.ShowDialog() != DialogResult.OK) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("=================================================");
            sb.AppendLine(" HEY! BUBU - ISTORIC CONVERSATIE");
            sb.AppendLine($" Contact: {_selectedContact.DisplayName} (@{_selectedContact.UniqueId})");
            sb.AppendLine($" Exportat la: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            sb.AppendLine("=================================================");
            sb.AppendLine();
            // Uses the displayed text, so the export holds exactly what was rendered, including
            // any keyword filter and the MaxRendered cut.
            sb.Append(_rtbMessages.Text);
            File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
            MessageBox.Show("Conversația a fost salvată cu succes!\n\nLocație: " + sfd.FileName, "Export Reusit - HEY! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show("Eroare la salvare: " + ex.Message, "Eroare Export", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
