/*
 * Runs the modern main window: a sidebar of contacts, rooms and recent conversations beside a pane
 * that shows either a welcome screen or the open chat. A 2.5-second timer calls PerformSync, which
 * swaps the cached lists for the server's, alerts on messages not seen before and rebuilds the
 * sidebar through RebuildDisplayList. Choosing a row sets _selectedBuddy or _selectedRoom and
 * _activeConv, and ReloadChatMessages redraws the chat from the caches; messages, buzzes,
 * audibles, files and reactions appear locally before they are sent. HideForOtherMainWindow stops
 * polling, the tray icon and the call watcher when the classic buddy list takes over.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace GalriTro;

public class MainDashboardForm : Form
{
    /// <summary>
    /// Shared client for server calls and the source of CurrentUser, BaseUrl and Token; the same
    /// instance is passed on to the dialogs and child windows that talk to the server.
    /// </summary>
    private readonly ApiClient _api;

    // core config
    private List<UserProfile> _allProfiles = new();
    /// <summary>
    /// These caches are replaced by the lists in each successful sync response rather than merged,
    /// so anything added to them locally lasts only until the next PerformSync; a dialog given one
    /// of them keeps the list object it was handed.
    /// </summary>
    private List<ConversationItem> _conversations = new();
    private List<FriendRequestItem> _pendingFriendRequests = new();
    private List<RoomItem> _rooms = new();
    private List<MessageItem> _allMessages = new();
    private List<RoomMessageItem> _allRoomMessages = new();
    /// <summary>
    /// Open popout chat windows keyed by the contact's UniqueId; PopoutCurrentChat adds an entry,
    /// the window's FormClosed handler removes it, and PerformSync looks senders up here to forward
    /// new messages.
    /// </summary>
    private readonly Dictionary<string, ChatForm> _popoutChats = new();
    /// <summary>
    /// Ids of direct and room messages already handled by PerformSync. The first sync fills it
    /// without notifying, so only ids that appear in later syncs trigger sounds, balloons or
    /// bubbles; entries are never removed.
    /// </summary>
    private readonly HashSet<string> _seenMsgIds = new();

    // ─── Cross-platform presence (MSN-style online alerts) ───
    private readonly Dictionary<string, string> _lastPresence = new();

    // ─── Stories Bar (Meta/TikTok strip) + Status-with-text (classic Yahoo!) ───
    private List<StoryItem> _stories = new();
    private List<WallPostItem> _wallPosts = new();
    private List<CustomEmoticonItem> _customEmoticons = new();
    /// <summary>
    /// Strip of stories docked above the search box; PerformSync refreshes it only when _storySig
    /// changes.
    /// </summary>
    private StoryBar _storyBar;
    private string? _storySig;                     // skip the (expensive) refresh when data is unchanged; null until the first sync fills the bar
    private Button _btnStatusMenu;
    private IconSquareButton _btnEmoticon, _btnAttach;
    private IconButton _btnSend;
    private Label _lblTyping;
    private TextBox _txtStatusMessage, _txtSearch, _txtInput;
    private IconButton _tabFriends, _tabRooms, _tabRecent, _btnBuzz;
    private IconSquareButton _btnCall, _btnVideo, _btnAudibles, _btnTheme, _btnArchive, _btnPopout, _btnVoice, _btnGames, _btnDoodle;

    // state tracking
    private UserProfile? _selectedBuddy = null;
    private RoomItem? _selectedRoom = null;
    private ConversationItem? _activeConv = null;
    private string _activeTab = "friends"; // "friends", "rooms", "recent"
    /// <summary>
    /// Index into _displayItems of the row under the mouse, or -1 for none; the mouse handlers
    /// repaint only when it changes, and DrawItem compares each row's index with it.
    /// </summary>
    private int _hoveredSidebarIndex = -1;
    /// <summary>
    /// Rows shown in _lstSidebar in the same order as its Items, so a ListBox index is also an
    /// index here; RebuildDisplayList replaces this list and the ListBox items together.
    /// </summary>
    private List<SidebarListItem> _displayItems = new();
    private DarkScrollStrip? _sidebarScrollStrip;

    // Main UI containers
    private Panel _pnlSidebar, _pnlProfileHeader, _pnlMain, _pnlWelcome, _pnlChatView;
    private Panel _pnlChatHeader, _pnlBottom, _pnlInputWrapper, _pnlTyping;
    private ListBox _lstSidebar;
    private ChatBubbleCanvas _chatCanvas;
    /// <summary>
    /// Polls the server every 2.5 seconds; stopped by SignOut, HideForOtherMainWindow and Dispose.
    /// </summary>
    private System.Windows.Forms.Timer _syncTimer;
    private System.Windows.Forms.Timer _shakeTimer;
    /// <summary>
    /// Position in the offset tables of ShakeTimer_Tick; each TriggerWindowShake resets it to 0.
    /// </summary>
    private int _shakeStep = 0;
    /// <summary>
    /// Window position to return to after a shake, captured only when no shake is already running.
    /// </summary>
    private Point _originalLocation;
    /// <summary>
    /// Assigned in BuildNotifyIcon during construction, hence the null-forgiving initialiser;
    /// PerformSync uses it for balloon alerts.
    /// </summary>
    private NotifyIcon _notifyIcon = null!;
    /// <summary>
    /// False until the first PerformSync completes; while false, messages are only recorded as seen
    /// and presence is only recorded, with no alerts.
    /// </summary>
    private bool _isInitialSyncDone = false;
    private bool _syncing;                    // guards against overlapping syncs
    private SseCallWatcher? _callWatcher;     // delivers OWN-SYSTEM call invites

    /// <summary>
    /// Keeps the client, builds every control and subscribes to the static SettingsChanged event,
    /// which OnGlobalSettingsChanged handles only while this form is shown.
    /// </summary>
    public MainDashboardForm(ApiClient api)
    {
        _api = api;
        InitializeUi();
        SettingsForm.SettingsChanged += OnGlobalSettingsChanged;
    }

    /// <summary>
    /// Builds the window in a fixed order: form properties, keyboard shortcuts, the menu bar,
    /// sidebar, welcome screen and chat pane, then docking, the tray icon, the seed rooms, the
    /// first sidebar list and, last, the polling timer.
    /// </summary>
    private void InitializeUi()
    {
        Text = $"HEY! Bubu - {_api.CurrentUser?.DisplayName ?? "Messenger"}";
        Size = new Size(1140, 760);
        MinimumSize = new Size(880, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        DoubleBuffered = true;
        ResizeRedraw = true;
        KeyPreview = true;
        // Owner painting with double buffering and repaint on resize, so panels that draw their
        // own borders and glows are redrawn whole instead of flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

        try
        {
            // The icon is optional: it is loaded from icon.ico next to the executable when
            // present, and any load failure is handed to Caught.Note instead of stopping
            // construction.
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath)) Icon = new Icon(iconPath);
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:142", ex); }

        // KeyPreview lets the form see these keys before the focused control: Ctrl+F jumps to
        // search, Ctrl+H opens the archive, Ctrl+G the group dialog and F5 a sync;
        // SuppressKeyPress keeps the key out of the focused text box.
        KeyDown += (s, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                e.SuppressKeyPress = true;
                _txtSearch.Focus();
                _txtSearch.SelectAll();
            }
            else if (e.Control && e.KeyCode == Keys.H) // Ctrl+H - History
            {
                e.SuppressKeyPress = true;
                // The archive window is handed the current caches and selected buddy; a later sync
                // replaces the fields here but not the list objects this window already holds.
                new MessageArchiveForm(_api, _selectedBuddy, _allProfiles, _conversations, _allMessages).Show();
            }
            else if (e.Control && e.KeyCode == Keys.G) // Ctrl+G - New Group
            {
                e.SuppressKeyPress = true;
                // The group dialog's callback runs a sync so a new group shows up without waiting
                // for the next timer tick.
                var cgf = new CreateGroupForm(_api, _allProfiles, async () => await PerformSync());
                cgf.ShowDialog(this);
            }
            else if (e.KeyCode == Keys.F5) // F5 - Refresh
            {
                e.SuppressKeyPress = true;
                // The task is discarded, so the key handler returns at once and the sync completes
                // in the background on the UI context.
                _ = PerformSync();
            }
        };

        // 25 ms ticks step through the offsets in ShakeTimer_Tick; the timer runs only while a
        // shake is in progress.
        _shakeTimer = new System.Windows.Forms.Timer { Interval = 25 };
        _shakeTimer.Tick += ShakeTimer_Tick;

        BuildMenuBar();
        // Fixed 320 px left column; the Splitter added below lets the user resize it.
        _pnlSidebar = new Panel { Dock = DockStyle.Left, Width = 320, BackColor = Theme.BgDark };
        _pnlSidebar.Paint += (s, e) =>
        {
            using var pen = new Pen(Theme.BorderSubtle);
            // One-pixel border on the sidebar's right edge, drawn at Width - 1 so it stays inside
            // the client area.
            e.Graphics.DrawLine(pen, _pnlSidebar.Width - 1, 0, _pnlSidebar.Width - 1, _pnlSidebar.Height);
        };

        _pnlMain = new Panel { Dock = DockStyle.Fill, BackColor = Theme.BgDark };

        BuildSidebar();
        BuildWelcomeScreen();
        BuildChatPane();

        // Both panels fill _pnlMain; the welcome panel is brought to the front, and OpenChatWith
        // or OpenRoom later hide it and raise the chat view.
        _pnlMain.Controls.Add(_pnlChatView);
        _pnlMain.Controls.Add(_pnlWelcome);
        _pnlWelcome.BringToFront();

        // Docked controls are laid out from the last added to the first, so the sidebar takes the
        // left edge, the splitter sits against it and _pnlMain fills what remains.
        Controls.Add(_pnlMain);
        // MinSize keeps the sidebar at least 240 px wide and MinExtra leaves at least 400 px for
        // the chat side while dragging.
        var divider = new Splitter { Dock = DockStyle.Left, Width = 4, BackColor = Theme.BorderSubtle, MinSize = 240, MinExtra = 400 };
        Controls.Add(divider);
        Controls.Add(_pnlSidebar);
        // The menu bar, added first in BuildMenuBar, would be docked last, over the top of the
        // chat header; docked first it spans the top of the window.
        MainMenuStrip.SendToBack();

        BuildNotifyIcon();

        // Seed rooms so the Rooms tab has entries before the first sync; PerformSync replaces this
        // list and re-adds the same three when the server returns none.
        _rooms = new List<RoomItem>
        {
            new RoomItem { Id = "room-cs2", Name = "Gaming & CS2 Romania", Slug = "gaming-cs2", Description = "Comunitate de gameri din România", MemberCount = 142 },
            new RoomItem { Id = "room-devs", Name = "Developers & Tech", Slug = "devs-tech", Description = "Discuții de programare și tech", MemberCount = 89 },
            new RoomItem { Id = "room-memes", Name = "Meme Zone & Nostalgia", Slug = "meme-zone", Description = "Nostalgie anii 2000 și glume", MemberCount = 310 }
        };

        // Fills the sidebar from the still empty caches, so at this point it shows only section
        // headers and the built-in assistant row.
        RebuildDisplayList();

        // Polling every 2500 ms. The async tick handler can run again while an awaited sync is
        // still pending, so _syncing skips ticks until the running one completes, and finally
        // clears it even when PerformSync throws.
        _syncTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        _syncTimer.Tick += async (_, __) =>
        {
            if (_syncing) return;     // a sync is still in flight — never stack requests
            _syncing = true;
            try { await PerformSync(); } finally { _syncing = false; }
        };
        _syncTimer.Start();
    }

    // COMPOSITED top-level window: toate controalele randează în buffer off-screen
    // și apar fix odată, complet — fără header-bar negru la resize sau maximize/restore.
    protected override CreateParams CreateParams
    {
        get
        {
            // The composited flag is OR-ed onto the styles the base form already sets, so those
            // stay in effect.
            var cp = base.CreateParams;
            cp.ExStyle |= 0x02000000;   // WS_EX_COMPOSITED
            return cp;
        }
    }

    // No blocking awaits anywhere on the UI thread.
    protected override async void OnShown(EventArgs e)
    {
        // Runs once the window is first shown, when the handle exists: the dark title bar is
        // applied, the call watcher is started, and the first sync is awaited.
        base.OnShown(e);
        Theme.EnableDarkTitleBar(this.Handle);
        // The watcher starts before the first sync, so an invite can arrive while the profile list
        // is still empty.
        StartCallWatcher();
        await PerformSync();
    }

    // ─── Own-system calls: inbox popup + per-call window ───
    private void StartCallWatcher()
    {
        try
        {
            // Any earlier watcher is disposed first so a restart never leaves two watchers raising
            // invites.
            _callWatcher?.Dispose();
            // Delegates rather than values: each call reads the ApiClient's current base URL,
            // token and user id, with an empty id when nobody is signed in.
            _callWatcher = new SseCallWatcher(() => _api.BaseUrl, () => _api.Token,
                () => _api.CurrentUser?.Id ?? "");
            _callWatcher.OwnCallInvite += OnOwnCallInvite;
            // Ended and rejected sessions both go to OwnCallHelper.CloseSession; only the
            // rejection passes a message for the user.
            _callWatcher.OwnCallEnded += (sid) => OwnCallHelper.CloseSession(sid, null);
            _callWatcher.OwnCallRejected += (sid) => OwnCallHelper.CloseSession(sid, "Apel respins de interlocutor.");
            _callWatcher.Start();
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:266", ex); }
    }

    /// <summary>
    /// Handles an incoming call invite: plays the buzz sound, asks with a Yes/No box, then either
    /// signals a rejection back to the caller or hands the invite to OwnCallHelper.AcceptInvite.
    /// </summary>
    private void OnOwnCallInvite(OwnCallInviteEvent inv)
    {
        try
        {
            // Returns without prompting once the form is disposed; any exception from the Invoke
            // or the prompt is handed to Caught.Note.
            if (IsDisposed) return;
            // Invoke blocks the raising thread until the user answers and runs the message box and
            // the call window on the UI thread, whichever thread raised the event.
            Invoke(new Action(() =>
            {
                var kind = inv.IsVideo ? "video" : "audio";
                SoundHelper.PlayBuzz();
                var res = MessageBox.Show(
                    $"⚡ Apel {kind} de la {inv.CallerName} — sistemul nostru propriu.\nAccepti?",
                    "Hey! Bubu — apel primit",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (res != DialogResult.Yes)
                {
                    // The reject signal carries this user's id, the caller's id and the session
                    // id; the task is discarded, so a failed send is not reported here.
                    _ = _api.SendOwnCallSignalAsync("OWN_CALL_REJECT", new { fromUserId = _api.CurrentUser?.Id, toUserId = inv.FromUserId, sessionId = inv.SessionId });
                    return;
                }
                // On Yes the current profile list is passed along with the invite to
                // OwnCallHelper.AcceptInvite.
                OwnCallHelper.AcceptInvite(this, _api, _allProfiles, inv);
            }));
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:294", ex); }
    }

    /// <summary>
    /// Builds the Messenger, Contacts, public rooms and Help menus. Most items open a dialog and
    /// pass a callback that runs PerformSync, so a change made in the dialog reaches the sidebar
    /// without waiting for the next tick.
    /// </summary>
    private void BuildMenuBar()
    {
        var menu = new MenuStrip
        {
            BackColor = Theme.BgCard,
            ForeColor = Theme.TextWhite,
            Font = new Font("Segoe UI", 9f)
        };
        menu.Renderer = new ModernDarkMenuRenderer();

        var msnMenu = new ToolStripMenuItem("&Messenger");

        // Status submenu
        var statusMenu = new ToolStripMenuItem("&Starea mea");
        // The Invisible entry sends the status "offline", the same value the status button's menu
        // sends.
        statusMenu.DropDownItems.Add("Online (Disponibil)", null, async (_, __) => await ChangeStatus("online"));
        statusMenu.DropDownItems.Add("Plecat (Away)", null, async (_, __) => await ChangeStatus("away"));
        statusMenu.DropDownItems.Add("Ocupat (Busy)", null, async (_, __) => await ChangeStatus("busy"));
        statusMenu.DropDownItems.Add("Invizibil (Invisible)", null, async (_, __) => await ChangeStatus("offline"));

        // Edit profile
        var editProfile = new ToolStripMenuItem("&Editează Profilul Meu...");
        editProfile.Click += (_, __) =>
        {
            var epForm = new EditProfileForm(_api, async () => await PerformSync());
            epForm.ShowDialog(this);
        };

        var storyMenuItem = new ToolStripMenuItem("&Poveste nouă...");
        storyMenuItem.Click += (_, __) => { new StoryComposerForm(_api, () => _ = PerformSync()).ShowDialog(this); };

        // Archive Menu Item
        var archiveMenuItem = new ToolStripMenuItem("&Arhivă Mesaje... (Ctrl+H)");
        archiveMenuItem.Click += (_, __) => new MessageArchiveForm(_api, _selectedBuddy, _allProfiles, _conversations, _allMessages).Show();

        var settingsMenuItem = new ToolStripMenuItem("&Setări & Preferințe...");
        // After the settings dialog reports a change: if classic mode is chosen and this window is
        // still visible, the buddy list replaces it; otherwise the new colours are applied here.
        // If SettingsChanged also fires, the Visible checks here and in OnGlobalSettingsChanged
        // mean only the first of the two paths opens a buddy list.
        settingsMenuItem.Click += (_, __) => { new SettingsForm(_api, () => {
                if (AppSettings.Current.UiMode == "classic" && Visible)
                {
                    var bl = new BuddyListForm(_api);
                    bl.FormClosed += (_,__) => Close();
                    HideForOtherMainWindow();
                    bl.Show();
                }
                else
                {
                    OnGlobalSettingsChanged();
                }
            }).ShowDialog(this); };

        var signOutMenuItem = new ToolStripMenuItem("&Deconectare");
        signOutMenuItem.Click += (_, __) => SignOut();

        var exitMenuItem = new ToolStripMenuItem("&Ieșire");
        exitMenuItem.Click += (_, __) => Application.Exit();

        msnMenu.DropDownItems.Add(statusMenu);
        msnMenu.DropDownItems.Add(new ToolStripSeparator());
        msnMenu.DropDownItems.Add(editProfile);
        msnMenu.DropDownItems.Add(storyMenuItem);
        // The wall dialog gets the cached profiles and wall posts as they stand now and can
        // request a sync through its callback.
        msnMenu.DropDownItems.Add(new ToolStripMenuItem("&Wall...", null, (_, __) => new WallForm(_api, _allProfiles, _wallPosts, () => _ = PerformSync()).ShowDialog(this)));
        // The picker's callback just shows the chosen shortcut in a message box; an empty id is
        // passed when nobody is signed in.
        msnMenu.DropDownItems.Add(new ToolStripMenuItem("&Emoticoanele mele...", null, (_, __) => EmoticonPickerForm.ShowCustomAsync(_api, _allProfiles, _customEmoticons, _api.CurrentUser?.Id ?? "", s => MessageBox.Show(this, "Scurtătură: " + s))));
        msnMenu.DropDownItems.Add(new ToolStripMenuItem("&Mesaj de absență...", null, (_, __) => new AwayMessageForm(_api, _allProfiles).ShowDialog(this)));
        msnMenu.DropDownItems.Add(new ToolStripMenuItem("&Transmitere în masă...", null, (_, __) => new BroadcastForm(_api, _allProfiles).ShowDialog(this)));
        msnMenu.DropDownItems.Add(new ToolStripSeparator());
        msnMenu.DropDownItems.Add(archiveMenuItem);
        msnMenu.DropDownItems.Add(settingsMenuItem);

        // ─── Schimbare rapidă Modern <-> Clasic Yahoo! Buddy List ───
        var switchToClassicMenuItem = new ToolStripMenuItem("&Schimbă în Modul Clasic Yahoo! (Buddy List)...");
        switchToClassicMenuItem.Click += (_, __) =>
        {
            // The classic mode choice is saved before the buddy list opens, so it persists;
            // closing the buddy list then closes this hidden form too.
            AppSettings.Current.UiMode = "classic";
            AppSettings.Current.Save();
            var classicForm = new BuddyListForm(_api);
            classicForm.FormClosed += (_, __) => Close();
            HideForOtherMainWindow();
            classicForm.Show();
        };
        msnMenu.DropDownItems.Add(new ToolStripSeparator());
        msnMenu.DropDownItems.Add(switchToClassicMenuItem);

        msnMenu.DropDownItems.Add(new ToolStripSeparator());
        msnMenu.DropDownItems.Add(signOutMenuItem);
        msnMenu.DropDownItems.Add(exitMenuItem);

        var contactsMenu = new ToolStripMenuItem("&Contacte");
        // Contact dialogs each get a sync callback so additions and imports show up at once.
        contactsMenu.DropDownItems.Add("&Adaugă contact nou...", null, (_, __) => PromptAddContact());
        contactsMenu.DropDownItems.Add("&Creează grup nou... (Ctrl+G)", null, (_, __) => new CreateGroupForm(_api, _allProfiles, async () => await PerformSync()).ShowDialog(this));
        contactsMenu.DropDownItems.Add("&Invită un prieten...", null, (_, __) => new InviteFriendsForm(_api).ShowDialog(this));
        contactsMenu.DropDownItems.Add("&Importă contacte din CSV...", null, (_, __) => new ImportContactsForm(_api, () => _ = PerformSync()).ShowDialog(this));
        contactsMenu.DropDownItems.Add(new ToolStripSeparator());
        contactsMenu.DropDownItems.Add("&Reîmprospătare listă (F5)", null, async (_, __) => await PerformSync());

        var roomsMenu = new ToolStripMenuItem("&Camere Publice");
        // Each entry opens a room by slug; SelectRoomBySlug builds a room when the slug is not in
        // _rooms.
        roomsMenu.DropDownItems.Add("Gaming & CS2 Romania", null, (_, __) => SelectRoomBySlug("gaming-cs2"));
        roomsMenu.DropDownItems.Add("Developers & Tech", null, (_, __) => SelectRoomBySlug("devs-tech"));
        roomsMenu.DropDownItems.Add("Meme Zone & Nostalgia", null, (_, __) => SelectRoomBySlug("meme-zone"));

        var helpMenu = new ToolStripMenuItem("&Ajutor");
        helpMenu.DropDownItems.Add("&Despre Hey! Bubu", null, (_, __) =>
            MessageBox.Show($"HEY! Bubu Instant Messenger\nVersiune Nativă Windows C# (.NET 10)\n\nDesign: Glass & Glow Retro-Modern\nServer VPS: {_api.BaseUrl}", "Despre Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information));

        menu.Items.Add(msnMenu);
        menu.Items.Add(contactsMenu);
        menu.Items.Add(roomsMenu);
        menu.Items.Add(helpMenu);

        // Registering the strip as MainMenuStrip lets InitializeUi send it to the back and
        // OnGlobalSettingsChanged recolour it later.
        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    /// <summary>
    /// Builds the left column: profile header with status button and status-message box, stories
    /// strip, search box, three tab buttons, the owner-drawn list with its scroll strip, and a
    /// bottom bar of quick actions.
    /// </summary>
    private void BuildSidebar()
    {
        _pnlProfileHeader = new Panel { Dock = DockStyle.Top, Height = 94, BackColor = Theme.BgCard, Padding = new Padding(12, 10, 12, 10) };
        Theme.EnableDoubleBuffering(_pnlProfileHeader);
        _pnlProfileHeader.Paint += PnlProfileHeader_Paint;

        // Placed at a fixed x of 276 inside the 320 px header; it paints its own status dot and
        // chevron instead of text.
        _btnStatusMenu = new Button
        {
            Location = new Point(276, 12),
            Size = new Size(34, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
        };
        _btnStatusMenu.FlatAppearance.BorderSize = 0;
        _btnStatusMenu.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            // Status dot
            Color dotCol = (_api.CurrentUser?.PresenceStatus?.ToLowerInvariant()) switch
            {
                "away" => Theme.StatusAway,
                "busy" => Theme.StatusBusy,
                "offline" => Theme.StatusOffline,
                _ => Theme.StatusOnline
            };
            // The dot colour follows CurrentUser.PresenceStatus compared in lower case; null or an
            // unrecognised status draws the online colour.
            using var dotBrush = new SolidBrush(dotCol);
            g.FillEllipse(dotBrush, 4, 9, 8, 8);
            // Chevron
            using var chevFont = Icons.IconFontOf(8.5f);
            using var chevBrush = new SolidBrush(Theme.TextSecondary);
            g.DrawString(Icons.ChevronDown, chevFont, chevBrush, 16, 7);
        };
        // A new context menu is built on every click and shown just under the button.
        _btnStatusMenu.Click += (_, __) =>
        {
            var ctx = new ContextMenuStrip();
            ctx.Renderer = new ModernDarkMenuRenderer();
            ctx.Items.Add("Online (Disponibil)", null, async (_, __) => await ChangeStatus("online"));
            ctx.Items.Add("Plecat (Away)", null, async (_, __) => await ChangeStatus("away"));
            ctx.Items.Add("Ocupat (Busy)", null, async (_, __) => await ChangeStatus("busy"));
            ctx.Items.Add("Invizibil (Offline)", null, async (_, __) => await ChangeStatus("offline"));
            ctx.Show(_btnStatusMenu, new Point(0, _btnStatusMenu.Height));
        };

        // Framed input well: left glyph + borderless text box
        var pnlStatusInput = new Panel
        {
            Location = new Point(12, 54),
            Size = new Size(296, 28),
            Padding = new Padding(26, 5, 8, 4),
            BackColor = Theme.BgCardInput
        };
        pnlStatusInput.Paint += (s, e) =>
        {
            var g = e.Graphics; Theme.SetHighQuality(g);
            bool focus = _txtStatusMessage?.Focused == true;
            using var pen = new Pen(focus ? Theme.PurpleLight : Theme.BorderSubtle, focus ? 1.4f : 1f);
            Theme.DrawRoundedRect(g, pen, new Rectangle(0, 0, pnlStatusInput.Width - 1, pnlStatusInput.Height - 1), 8);
            using var editFont = Icons.IconFontOf(9f);
            using var editBrush = new SolidBrush(focus ? Theme.PurpleLight : Theme.TextMuted);
            g.DrawString(Icons.Edit, editFont, editBrush, 10, (pnlStatusInput.Height - 14) / 2);
        };

        // Starts from the signed-in user's status message, or a default line when it is empty;
        // PerformSync later overwrites it unless it has focus.
        _txtStatusMessage = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 8.5f),
            BackColor = Theme.BgCardInput,
            ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            Text = string.IsNullOrEmpty(_api.CurrentUser?.StatusMessage) ? "Disponibil pe Hey! Bubu" : _api.CurrentUser.StatusMessage
        };
        // Enter saves the trimmed text as the status message while keeping the current presence,
        // defaulting to online when none is known, then repaints the header and moves focus to the
        // parent so the next sync may update the box.
        _txtStatusMessage.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await _api.UpdatePresenceAsync(_api.CurrentUser?.PresenceStatus ?? "online", _txtStatusMessage.Text.Trim());
                _pnlProfileHeader.Invalidate();
                _txtStatusMessage.Parent?.Focus();
            }
        };
        pnlStatusInput.Controls.Add(_txtStatusMessage);

        _pnlProfileHeader.Controls.Add(_btnStatusMenu);
        _pnlProfileHeader.Controls.Add(pnlStatusInput);

        // The strip gets the client and a callback that starts a sync without awaiting it.
        _storyBar = new StoryBar(_api, () => _ = PerformSync()) { Dock = DockStyle.Top, Height = 104 };

        // Framed search well: magnifier glyph + borderless text box
        var pnlSearch = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.BgDark, Padding = new Padding(12, 6, 12, 6) };
        var pnlSearchInner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4), BackColor = Theme.BgCardInput };
        pnlSearchInner.Paint += (s, e) =>
        {
            var g = e.Graphics; Theme.SetHighQuality(g);
            using var pen = new Pen(Theme.BorderSubtle);
            Theme.DrawRoundedRect(g, pen, new Rectangle(0, 0, pnlSearchInner.Width - 1, pnlSearchInner.Height - 1), 10);
        };

        _txtSearch = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9f),
            BackColor = Theme.BgCardInput,
            ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            PlaceholderText = "Caută un prieten sau o cameră..."
        };
        // The list is rebuilt on every keystroke; RebuildDisplayList reads the trimmed lower-case
        // text as its filter.
        _txtSearch.TextChanged += (_, __) => RebuildDisplayList();
        pnlSearchInner.Controls.Add(_txtSearch);
        pnlSearch.Controls.Add(pnlSearchInner);

        // Modern action pill tabs
        var pnlTabs = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.BgDark, Padding = new Padding(10, 2, 10, 2) };

        // Tabs sit 100 px apart from x = 0, each 96 px wide; only the first starts active, and
        // SwitchTab restyles all three.
        _tabFriends = CreateTabButton(Icons.Contacts, "Prieteni", 0, 96, active: true);
        _tabRooms = CreateTabButton(Icons.Room, "Camere", 100, 96, active: false);
        _tabRecent = CreateTabButton(Icons.Clock, "Recente", 200, 96, active: false);

        _tabFriends.Click += (_, __) => SwitchTab("friends");
        _tabRooms.Click += (_, __) => SwitchTab("rooms");
        _tabRecent.Click += (_, __) => SwitchTab("recent");

        pnlTabs.Controls.Add(_tabFriends);
        pnlTabs.Controls.Add(_tabRooms);
        pnlTabs.Controls.Add(_tabRecent);

        // OwnerDrawVariable lets MeasureItem give header, room and contact rows different heights,
        // and with IntegralHeight off the last row may be partly visible.
        _lstSidebar = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.BgDark,
            ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawVariable,
            IntegralHeight = false
        };
        Theme.EnableDoubleBuffering(_lstSidebar);
        _lstSidebar.MeasureItem += LstSidebar_MeasureItem;
        _lstSidebar.DrawItem += LstSidebar_DrawItem;
        _lstSidebar.Click += LstSidebar_Click;
        _lstSidebar.DoubleClick += LstSidebar_DoubleClick;
        _lstSidebar.MouseDown += LstSidebar_MouseDown;
        // Repaints only when the hovered row changes; IndexFromPoint returns -1 below the last
        // row, which clears the hover.
        _lstSidebar.MouseMove += (_, e) =>
        {
            var idx = _lstSidebar.IndexFromPoint(e.Location);
            if (idx != _hoveredSidebarIndex)
            {
                _hoveredSidebarIndex = idx;
                _lstSidebar.Invalidate();
            }
        };
        _lstSidebar.MouseLeave += (_, __) =>
        {
            _hoveredSidebarIndex = -1;
            _lstSidebar.Invalidate();
        };

        // Sidebar Action Bottom Bar
        var pnlSidebarBottom = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Theme.BgCard };
        pnlSidebarBottom.Paint += (s, e) =>
        {
            e.Graphics.DrawLine(new Pen(Theme.BorderSubtle), 0, 0, pnlSidebarBottom.Width, 0);
        };

        // Five quick-action buttons at fixed x positions across the 320 px bar: add contact, new
        // group, wall, invite and settings.
        var btnAdd = new IconButton { Icon = Icons.Add, Label = "Contact", Location = new Point(6, 7), Size = new Size(64, 28), ForeColor = Theme.PurpleLight };
        btnAdd.Click += (_, __) => PromptAddContact();

        var btnGroup = new IconButton { Icon = Icons.GroupAdd, Label = "Grup", Location = new Point(74, 7), Size = new Size(54, 28) };
        btnGroup.Click += (_, __) => new CreateGroupForm(_api, _allProfiles, async () => await PerformSync()).ShowDialog(this);

        var btnWall = new IconButton { Icon = Icons.Doodle, Label = "Wall", Location = new Point(132, 7), Size = new Size(54, 28) };
        btnWall.Click += (_, __) => new WallForm(_api, _allProfiles, _wallPosts, () => _ = PerformSync()).ShowDialog(this);

        var btnInvite = new IconButton { Icon = Icons.Mail, Label = "Invită", Location = new Point(190, 7), Size = new Size(56, 28) };
        btnInvite.Click += (_, __) => new InviteFriendsForm(_api).ShowDialog(this);

        var btnSettings = new IconButton { Icon = Icons.Settings, Label = "Setări", Location = new Point(250, 7), Size = new Size(64, 28) };
        // Same callback as the menu's settings item, with the same switch to classic mode.
        btnSettings.Click += (_, __) => new SettingsForm(_api, () => {
                if (AppSettings.Current.UiMode == "classic" && Visible)
                {
                    var bl = new BuddyListForm(_api);
                    bl.FormClosed += (_,__) => Close();
                    HideForOtherMainWindow();
                    bl.Show();
                }
                else
                {
                    OnGlobalSettingsChanged();
                }
            }).ShowDialog(this);

        pnlSidebarBottom.Controls.Add(btnAdd);
        pnlSidebarBottom.Controls.Add(btnGroup);
        pnlSidebarBottom.Controls.Add(btnWall);
        pnlSidebarBottom.Controls.Add(btnInvite);
        pnlSidebarBottom.Controls.Add(btnSettings);

        _sidebarScrollStrip = new DarkScrollStrip(_lstSidebar);
        _sidebarScrollStrip.Attach(this);
        // Added in this order because docking lays out the last added control first: the profile
        // header lands at the very top, then the stories strip, search box and tabs under it, the
        // action bar along the bottom, and the list in the space between.
        _pnlSidebar.Controls.Add(_lstSidebar);
        _pnlSidebar.Controls.Add(_sidebarScrollStrip);
        _pnlSidebar.Controls.Add(pnlSidebarBottom);
        _pnlSidebar.Controls.Add(pnlTabs);
        _pnlSidebar.Controls.Add(pnlSearch);
        _pnlSidebar.Controls.Add(_storyBar);
        _pnlSidebar.Controls.Add(_pnlProfileHeader);
    }

    /// <summary>
    /// Makes one tab pill at the given x, 4 px from the top, 30 px high with an 8 px corner radius.
    /// </summary>
    private IconButton CreateTabButton(string icon, string text, int x, int w, bool active)
    {
        var btn = new IconButton
        {
            Icon = icon,
            Label = text,
            Location = new Point(x, 4),
            Size = new Size(w, 30),
            Active = active,
            Radius = 8
        };
        return btn;
    }

    /// <summary>
    /// Records the tab, restyles the three pills so the chosen one gets the input background,
    /// accent colour and bold font, then rebuilds the list for that tab.
    /// </summary>
    private void SwitchTab(string tab)
    {
        _activeTab = tab;

        _tabFriends.BackColor = tab == "friends" ? Theme.BgCardInput : Color.Transparent;
        _tabFriends.ForeColor = tab == "friends" ? Theme.PurpleLight : Theme.TextSecondary;
        _tabFriends.Font = new Font("Segoe UI", 8.5f, tab == "friends" ? FontStyle.Bold : FontStyle.Regular);

        _tabRooms.BackColor = tab == "rooms" ? Theme.BgCardInput : Color.Transparent;
        _tabRooms.ForeColor = tab == "rooms" ? Theme.PurpleLight : Theme.TextSecondary;
        _tabRooms.Font = new Font("Segoe UI", 8.5f, tab == "rooms" ? FontStyle.Bold : FontStyle.Regular);

        _tabRecent.BackColor = tab == "recent" ? Theme.BgCardInput : Color.Transparent;
        _tabRecent.ForeColor = tab == "recent" ? Theme.PurpleLight : Theme.TextSecondary;
        _tabRecent.Font = new Font("Segoe UI", 8.5f, tab == "recent" ? FontStyle.Bold : FontStyle.Regular);

        RebuildDisplayList();
    }

    /// <summary>
    /// Builds the panel shown while no chat is open: a painted logo and greeting plus three
    /// clickable tiles that are laid out again on every resize.
    /// </summary>
    private void BuildWelcomeScreen()
    {
        _pnlWelcome = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.BgDark
        };
        Theme.EnableDoubleBuffering(_pnlWelcome);
        _pnlWelcome.Paint += PnlWelcome_Paint;
        _pnlWelcome.Resize += (_, __) => _pnlWelcome.Invalidate();

        var tileAi = CreateWelcomeTile(Icons.Sparkle, "Bubu AI Assistant", "Întreabă orice, generează idei sau cere ajutor rapid.", 0, () =>
        {
            // Uses the synced assistant profile when the list has one, else a new UserProfile with
            // the assistant's id and name, so the tile works before the first sync.
            var bubuAi = _allProfiles.FirstOrDefault(p => p.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase))
                         ?? new UserProfile { Id = "user-callatec_ai", UniqueId = "callatec_ai", DisplayName = "Bubu AI Assistant", PresenceStatus = "online" };
            OpenChatWith(bubuAi);
        });

        var tileRoom = CreateWelcomeTile(Icons.Game, "Camera Gaming & CS2", "Discută cu comunitatea, găsește coechipieri de meci.", 1, () =>
        {
            SelectRoomBySlug("gaming-cs2");
        });

        var tileInvite = CreateWelcomeTile(Icons.Invite, "Invită un prieten", "Copiază link-ul tău unic de înregistrare.", 2, () =>
        {
            new InviteFriendsForm(_api).ShowDialog(this);
        });

        _pnlWelcome.Controls.Add(tileAi);
        _pnlWelcome.Controls.Add(tileRoom);
        _pnlWelcome.Controls.Add(tileInvite);

        // Layout resize welcome tiles
        _pnlWelcome.Resize += (s, e) =>
        {
            // Centres a column of three 64 px tiles on a 76 px pitch, at most 560 px wide and 60
            // px narrower than the panel. A 900×600 panel gives tileW 560, tileX 170 and baseY
            // max(260, 280) = 280, so the tiles sit at y 280, 356 and 432; baseY is never below
            // 260, which keeps them under the painted title.
            int centerX = _pnlWelcome.ClientSize.Width / 2;
            int baseY = Math.Max(260, (_pnlWelcome.ClientSize.Height / 2) - 20);
            int tileW = Math.Min(560, _pnlWelcome.ClientSize.Width - 60);
            int tileX = centerX - (tileW / 2);

            tileAi.Location = new Point(tileX, baseY);
            tileAi.Size = new Size(tileW, 64);

            tileRoom.Location = new Point(tileX, baseY + 76);
            tileRoom.Size = new Size(tileW, 64);

            tileInvite.Location = new Point(tileX, baseY + 152);
            tileInvite.Size = new Size(tileW, 64);
        };
    }

    /// <summary>
    /// Builds one welcome tile. The hover flag is a local captured by this tile's own handlers, so
    /// each tile tracks its hover separately; a click runs the given action.
    /// </summary>
    private Panel CreateWelcomeTile(string icon, string title, string desc, int index, Action onClick)
    {
        var pnl = new Panel
        {
            BackColor = Theme.BgCard,
            Cursor = Cursors.Hand,
            Padding = new Padding(16, 12, 16, 12)
        };
        Theme.EnableDoubleBuffering(pnl);

        bool isHovered = false;
        pnl.MouseEnter += (_, __) => { isHovered = true; pnl.Invalidate(); };
        pnl.MouseLeave += (_, __) => { isHovered = false; pnl.Invalidate(); };
        pnl.Click += (_, __) => onClick();

        pnl.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);

            var rect = new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1);
            // Hovered tiles get a translucent purple fill and an accent border; the rest use the
            // card colour and a subtle border.
            using (var bgBrush = new SolidBrush(isHovered ? Color.FromArgb(40, 124, 58, 237) : Theme.BgCard))
            {
                Theme.FillRoundedRect(g, bgBrush, rect, 12);
            }

            using (var borderPen = new Pen(isHovered ? Theme.PurpleLight : Theme.BorderSubtle, 1.2f))
            {
                Theme.DrawRoundedRect(g, borderPen, rect, 12);
            }

            // The 34 px icon square is centred vertically: in a 64 px tile it starts at y (64 -
            // 34) / 2 = 15.
            var iconRect = new Rectangle(14, (pnl.Height - 34) / 2, 34, 34);
            using (var iconBg = new SolidBrush(Color.FromArgb(30, 124, 58, 237)))
            {
                Theme.FillRoundedRect(g, iconBg, iconRect, 8);
            }
            Icons.DrawIcon(g, icon, iconRect, isHovered ? Color.White : Theme.PurpleLight, 13f);

            using var titleFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            using var titleBrush = new SolidBrush(Theme.TextWhite);
            g.DrawString(title, titleFont, titleBrush, 58f, 11f);

            using var descFont = new Font("Segoe UI", 8.5f);
            using var descBrush = new SolidBrush(Theme.TextSecondary);
            g.DrawString(desc, descFont, descBrush, 58f, 33f);

            // Forward arrow
            var fwdRect = new Rectangle(pnl.Width - 36, (pnl.Height - 20) / 2, 20, 20);
            Icons.DrawIcon(g, Icons.Forward, fwdRect, isHovered ? Theme.PurpleLight : Theme.TextMuted, 10f);
        };

        return pnl;
    }

    /// <summary>
    /// Paints the glow, logo, greeting and subtitle, all centred on the panel's horizontal middle.
    /// </summary>
    private void PnlWelcome_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.SetHighQuality(g);

        int centerX = _pnlWelcome.ClientSize.Width / 2;
        // centerY sits 160 px above the middle but never above 120; a 600 px panel gives 140,
        // putting the logo top at 80, the title at 170 and the subtitle at 206.
        int centerY = Math.Max(120, (_pnlWelcome.ClientSize.Height / 2) - 160);

        // Soft radial background glow
        var glowRect = new Rectangle(centerX - 90, centerY - 80, 180, 180);
        // A radial gradient from translucent purple at the centre to transparent at the ellipse
        // edge makes the glow behind the logo.
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(glowRect);
            using var pgb = new PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(50, 124, 58, 237),
                SurroundColors = new[] { Color.Transparent }
            };
            g.FillEllipse(pgb, glowRect);
        }

        // Logo
        var logoSize = 80;
        var logoRect = new Rectangle(centerX - logoSize / 2, centerY - 60, logoSize, logoSize);
        Theme.DrawBubuLogo(g, logoRect);

        // Title
        var title = $"Salut, {_api.CurrentUser?.DisplayName ?? "Prieten"}!";
        using var titleFont = new Font("Segoe UI", 18f, FontStyle.Bold);
        using var titleBrush = new SolidBrush(Theme.TextWhite);
        using var sf = new StringFormat { Alignment = StringAlignment.Center };
        // With Center alignment and a point origin, the text is centred horizontally on centerX.
        g.DrawString(title, titleFont, titleBrush, centerX, centerY + 30, sf);

        // Subtitle
        var subtitle = "Alege un prieten din stânga sau intră într-o cameră publică pentru a începe conversația.";
        using var subFont = new Font("Segoe UI", 10f);
        using var subBrush = new SolidBrush(Theme.TextSecondary);
        g.DrawString(subtitle, subFont, subBrush, centerX, centerY + 66, sf);
    }

    /// <summary>
    /// Builds the chat view: a header with nine action buttons, the message canvas, a typing strip
    /// and the input bar; the view starts hidden behind the welcome panel.
    /// </summary>
    private void BuildChatPane()
    {
        _pnlChatView = new Panel { Dock = DockStyle.Fill, BackColor = Theme.BgDark, Visible = false };

        _pnlChatHeader = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.BgCard };
        Theme.EnableDoubleBuffering(_pnlChatHeader);
        _pnlChatHeader.Paint += PnlChatHeader_Paint;
        // Header and input bar both re-run LayoutChatControls on resize, because their buttons are
        // placed from the right edge.
        _pnlChatHeader.Resize += (s, e) => LayoutChatControls();

        _btnPopout = CreateHeaderButton(Icons.Forward, "Deschide în fereastră separată", (_, __) => PopoutCurrentChat());
        _btnArchive = CreateHeaderButton(Icons.History, "Vezi Arhiva", (_, __) => new MessageArchiveForm(_api, _selectedBuddy, _allProfiles, _conversations, _allMessages).Show());
        _btnTheme = CreateHeaderButton(Icons.Sliders, "Teme Chat", ShowThemeMenu);
        _btnAudibles = CreateHeaderButton(Icons.Headphones, "Trimite Audible", (_, __) => ShowAudiblesDialog());
        _btnGames = CreateHeaderButton(Icons.Game, "Jocuri (X și 0, RPS)", (_, __) => ShowGamesMenu());
        _btnVoice = CreateHeaderButton(Icons.Mic, "Mesaj vocal — înregistrează și trimite", (_, __) => RecordVoice());
        _btnDoodle = CreateHeaderButton(Icons.Edit, "Doodle — desenează și trimite", (_, __) => OpenDoodle());
        // Both call buttons do nothing while a room or nothing is selected, since they need
        // _selectedBuddy.
        _btnCall = CreateHeaderButton(Icons.Phone, "Apel Audio — sistemul nostru", async (_, __) => { if (_selectedBuddy != null) await OwnCallHelper.StartOwnCallAsync(this, _api, _selectedBuddy, false); });
        _btnVideo = CreateHeaderButton(Icons.Video, "Apel Video — sistemul nostru", async (_, __) => { if (_selectedBuddy != null) await OwnCallHelper.StartOwnCallAsync(this, _api, _selectedBuddy, true); });

        _pnlChatHeader.Controls.Add(_btnPopout);
        _pnlChatHeader.Controls.Add(_btnArchive);
        _pnlChatHeader.Controls.Add(_btnTheme);
        _pnlChatHeader.Controls.Add(_btnAudibles);
        _pnlChatHeader.Controls.Add(_btnGames);
        _pnlChatHeader.Controls.Add(_btnVoice);
        _pnlChatHeader.Controls.Add(_btnDoodle);
        _pnlChatHeader.Controls.Add(_btnCall);
        _pnlChatHeader.Controls.Add(_btnVideo);

        _pnlBottom = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 68,
            BackColor = Theme.BgCard,
            Padding = new Padding(12, 10, 12, 10)
        };
        Theme.EnableDoubleBuffering(_pnlBottom);
        _pnlBottom.Paint += (s, e) =>
        {
            e.Graphics.DrawLine(new Pen(Theme.BorderSubtle), 0, 0, _pnlBottom.Width, 0);
        };
        _pnlBottom.Resize += (s, e) => LayoutChatControls();

        _btnEmoticon = new IconSquareButton { Icon = Icons.Smiley, Tip = "Emoticoane", Size = new Size(38, 38) };
        _btnEmoticon.Click += ShowEmoticonsMenu;

        _btnAttach = new IconSquareButton { Icon = Icons.Attach, Tip = "Trimite fișier", Size = new Size(38, 38) };
        _btnAttach.Click += (_, __) => PromptSendFile();

        _pnlInputWrapper = new Panel { BackColor = Theme.BgCardInput, Padding = new Padding(10, 8, 10, 6) };
        _pnlInputWrapper.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var pen = new Pen(Theme.BorderSubtle);
            Theme.DrawRoundedRect(g, pen, new Rectangle(0, 0, _pnlInputWrapper.Width - 1, _pnlInputWrapper.Height - 1), 12);
        };

        _txtInput = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f),
            BackColor = Theme.BgCardInput,
            ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            PlaceholderText = "Scrie un mesaj... (Enter pentru a trimite, Ctrl+B pentru BUZZ)"
        };
        _txtInput.KeyDown += TxtInput_KeyDown;

        _pnlInputWrapper.Controls.Add(_txtInput);

        // Danger-styled button with a pink accent; it sends the same buzz as Ctrl+B in the input
        // box.
        _btnBuzz = new IconButton
        {
            Icon = Icons.Buzz,
            Label = "BUZZ",
            Size = new Size(84, 38),
            Danger = true,
            Accent = Color.FromArgb(236, 72, 153)
        };
        _btnBuzz.Click += async (_, __) => await OnBuzzClicked();

        // Primary send button with only the send glyph and no label.
        _btnSend = IconButton.CreatePrimary(Icons.Send, "", 54, 38);
        _btnSend.Click += async (_, __) => await SendCurrentMessage();

        _pnlBottom.Controls.Add(_btnEmoticon);
        _pnlBottom.Controls.Add(_btnAttach);
        _pnlBottom.Controls.Add(_pnlInputWrapper);
        _pnlBottom.Controls.Add(_btnBuzz);
        _pnlBottom.Controls.Add(_btnSend);

        // Hidden strip above the input bar, shown only while TriggerAiReply waits for the
        // assistant's answer.
        _pnlTyping = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            BackColor = Theme.BgDark,
            Visible = false,
            Padding = new Padding(16, 2, 0, 0)
        };
        _lblTyping = new Label
        {
            Text = $"{Icons.Dot} ● ● Bubu AI scrie un răspuns...",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
            ForeColor = Theme.PurpleLight,
            Dock = DockStyle.Fill
        };
        _pnlTyping.Controls.Add(_lblTyping);

        // The canvas is given the server base URL for voice playback and the signed-in user's id
        // as MyUserId.
        _chatCanvas = new ChatBubbleCanvas { Dock = DockStyle.Fill };
        _chatCanvas.SetBaseUrlForVoice(_api.BaseUrl);
        _chatCanvas.MyUserId = _api.CurrentUser?.Id;
        // Reaction clicks are forwarded to OnReactionToggledAsync without awaiting it.
        _chatCanvas.ReactionToggled += (msg, emoji) => { _ = OnReactionToggledAsync(msg, emoji); };

        // The saved chat theme, "space" when none is set; if reading settings throws, the canvas
        // keeps its own default.
        try { _chatCanvas.CurrentTheme = AppSettings.Current.DefaultIMVironment ?? "space"; } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:1001", ex); }

        // Added in this order so the header docks at the top, the input bar at the very bottom
        // with the typing strip just above it, and the canvas fills the middle.
        _pnlChatView.Controls.Add(_chatCanvas);
        _pnlChatView.Controls.Add(_pnlTyping);
        _pnlChatView.Controls.Add(_pnlBottom);
        _pnlChatView.Controls.Add(_pnlChatHeader);

        // Runs once now so the buttons have positions before the first resize event.
        LayoutChatControls();
    }

    private IconSquareButton CreateHeaderButton(string icon, string tooltip, EventHandler onClick)
    {
        var btn = new IconSquareButton
        {
            Icon = icon,
            Tip = tooltip,
            Size = new Size(34, 32)
        };
        btn.Click += onClick;
        return btn;
    }

    /// <summary>
    /// Places the header buttons from the right edge and fits the input box between the left and
    /// right button groups. Resize events can fire while BuildChatPane is still creating controls,
    /// so each group is skipped until all of its controls exist.
    /// </summary>
    private void LayoutChatControls()
    {
        if (_pnlChatHeader != null && _btnPopout != null && _btnArchive != null && _btnTheme != null && _btnAudibles != null && _btnCall != null && _btnVideo != null && _btnGames != null && _btnVoice != null && _btnDoodle != null)
        {
            // Header buttons are 34 px wide on a 36 px pitch from the right edge: popout at width
            // - 38, then archive, theme, audibles, games, voice, doodle, call and video, each 36
            // px further left.
            var chw = _pnlChatHeader.ClientSize.Width;
            _btnPopout.Location = new Point(chw - 38, 16);
            _btnArchive.Location = new Point(chw - 74, 16);
            _btnTheme.Location = new Point(chw - 110, 16);
            _btnAudibles.Location = new Point(chw - 146, 16);
            _btnGames.Location = new Point(chw - 182, 16);
            _btnVoice.Location = new Point(chw - 218, 16);
            _btnDoodle.Location = new Point(chw - 254, 16);
            _btnCall.Location = new Point(chw - 290, 16);
            _btnVideo.Location = new Point(chw - 326, 16);
        }

        if (_pnlBottom != null && _btnEmoticon != null && _btnAttach != null && _pnlInputWrapper != null && _btnBuzz != null && _btnSend != null)
        {
            // Emoticon and attach sit at x 12 and 54, Send and Buzz are anchored right, and the
            // input takes the rest. An 800 px bar gives the input x 96 and width 800 - 258 = 542,
            // ending at 638, with Buzz at 646 and Send at 736; below 338 px the width stays at 80.
            var cbw = _pnlBottom.ClientSize.Width;
            _btnEmoticon.Location = new Point(12, 14);
            _btnAttach.Location = new Point(54, 14);

            _btnSend.Location = new Point(cbw - 64, 14);
            _btnBuzz.Location = new Point(cbw - 154, 14);

            _pnlInputWrapper.Location = new Point(96, 14);
            _pnlInputWrapper.Size = new Size(Math.Max(80, cbw - 96 - 162), 38);
        }
    }

    // Informational note inside the chat canvas only (no modal MessageBox — those freeze the UI).
    private void AppendSystemMessage(string text) =>
        _chatCanvas?.AddMessage(new ChatMessageItem { IsDateHeader = true, Text = text, Time = DateTime.Now });

    // ─── Reactions (👍 ❤️ 😂 😮) ───
    private async Task OnReactionToggledAsync(ChatMessageItem item, string emoji)
    {
        // Toggles this user's reaction on the bubble at once, then asks the server; when the
        // server call fails, PerformSync runs and its reaction pass puts the server's list back on
        // the bubble. An empty id is used when nobody is signed in.
        var myId = _api.CurrentUser?.Id ?? "";
        // The same user and emoji pair counts as one reaction: if present it is removed, else one
        // is added, so two clicks return to the start.
        bool had = item.Reactions.Any(r => r.UserId == myId && r.Emoji == emoji);
        if (had) item.Reactions.RemoveAll(r => r.UserId == myId && r.Emoji == emoji);
        else item.Reactions.Add(new MessageReaction { MessageId = item.Id, UserId = myId, Emoji = emoji });
        _chatCanvas.RecalculateLayoutNow(); // immediate feedback: the pills are re-measured

        if (!await _api.ToggleReactionAsync(item.Id, emoji))
            await PerformSync(); // revert to the server truth if the call failed
    }

    /// <summary>Reconcile reactions from a sync into the on-screen bubbles (batched, one layout pass).</summary>
    private void RefreshReactionsOnScreen(List<MessageItem> messages)
    {
        // Nothing to do for an empty message list or before the canvas exists.
        if (messages == null || messages.Count == 0) return;
        if (_chatCanvas == null) return;
        var changed = false;
        foreach (var m in messages)
        {
            // Only bubbles already on screen are touched; a null lookup skips the message.
            var item = _chatCanvas.FindByServerId(m.Id);
            // Any difference (added, removed or swapped reaction, the last one removed included)
            // triggers a replace.
            var server = m.Reactions ?? new List<MessageReaction>();
            // Each side is reduced to sorted "userId emoji" strings, so order does not matter. A
            // bubble with only u1 👍 against a server list of u1 👍 and u2 ❤️ differs, so the bubble
            // takes the server list; a null server list counts as empty, which clears the bubble.
            if (item != null && !item.Reactions.Select(r => r.UserId + " " + r.Emoji).OrderBy(x => x).SequenceEqual(server.Select(r => r.UserId + " " + r.Emoji).OrderBy(x => x)))
            {
                item.Reactions.Clear();
                item.Reactions.AddRange(server);
                changed = true;
            }
        }
        // One layout pass after all changes rather than one per message.
        if (changed) _chatCanvas.RecalculateLayoutNow();
    }

    /// <summary>Resolve the conversation id for the open chat: real conversation, else the deterministic direct UUID.</summary>
    private string GetActiveConversationId()
    {
        // A known conversation id wins; otherwise the id is built from both users' ids.
        if (_activeConv != null && !string.IsNullOrEmpty(_activeConv.Id)) return _activeConv.Id;
        if (_selectedBuddy != null)
        {
            var myId = _api.CurrentUser?.Id ?? "";
            // The two ids are ordered by ordinal comparison so both users build the same pair: ids
            // "a1" and "b2" give "a1:b2" from either side, and ApiClient.ToValidUuid turns
            // "direct:a1:b2" into the conversation id.
            var cid = string.Compare(myId, _selectedBuddy.Id, StringComparison.Ordinal) < 0
                ? $"{myId}:{_selectedBuddy.Id}" : $"{_selectedBuddy.Id}:{myId}";
            return ApiClient.ToValidUuid($"direct:{cid}");
        }
        // Empty when nothing is open, which makes voice, games and doodle return without acting.
        return "";
    }

    /// <summary>Extract an image URL from a message: type=image, raw URL, or embedded in text.</summary>
    private static string ExtractImageUrl(MessageItem msg)
    {
        // A message of type image whose content passes IsImageUrl is returned as it is.
        if (msg.Type == "image" && ChatBubbleCanvas.IsImageUrl(msg.Content)) return msg.Content;
        var text = msg.Content ?? "";
        // Text with neither "/uploads/" nor "http" in any case cannot hold a link, so the token
        // scan is skipped.
        if (!text.Contains("/uploads/") && !text.Contains("http", StringComparison.OrdinalIgnoreCase)) return "";
        foreach (var tok in text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Brackets, parentheses, commas and quotes are stripped from each token, so links
            // wrapped as in "[Fișier: a.png] (url)" are still recognised; the bare file name
            // "a.png" is not a link.
            var t = tok.Trim().Trim('[', ']', '(', ')', ',', '\'');
            // The first token that passes IsImageUrl and contains a slash wins. In "[Fișier: a.png
            // (12.0 KB)] /uploads/a.png" the token "a.png" has no slash, so only "/uploads/a.png"
            // can be returned, if IsImageUrl accepts it.
            if (ChatBubbleCanvas.IsImageUrl(t) && t.Contains('/')) return t;
        }
        return "";
    }

    // ─── Voice messages + mini-games ───
    private void RecordVoice()
    {
        // Records a voice note for the open conversation in a modal recorder; nothing happens when
        // no conversation id can be resolved.
        var convId = GetActiveConversationId();
        if (string.IsNullOrEmpty(convId)) return;
        VoiceMessageItem? sent = null;
        // using disposes the recorder once ShowDialog returns; an exception becomes a note in the
        // chat instead of a message box.
        try { using var rec = new VoiceRecorderForm(_api, convId); rec.ShowDialog(this); sent = rec.SentMessage; }
        catch (Exception ex) { AppendSystemMessage("Nu am putut înregistra: " + ex.Message); return; }
        // A bubble is added only when the recorder reports a sent message, so cancelling leaves
        // the chat unchanged.
        if (sent != null)
            _chatCanvas.AddMessage(new ChatMessageItem { IsVoice = true, Sender = _api.CurrentUser?.DisplayName ?? "Eu", VoiceUrl = sent.Url, VoiceSeconds = sent.Seconds, Time = DateTime.Now, IsSelf = true });
    }

    private void ShowGamesMenu()
    {
        // Offers two mini-games; the conversation id is captured now, so results go to this
        // conversation even if another chat is opened before a game ends.
        var convId = GetActiveConversationId();
        if (string.IsNullOrEmpty(convId)) return;

        var menu = new ContextMenuStrip();
        menu.Renderer = new ModernDarkMenuRenderer();
        menu.Items.Add("X și 0 vs Bubu", null, (_, __) =>
        {
            // Each result text is sent as a message without awaiting and shown locally as a system
            // note.
            var g = new TicTacToeForm(result => { _ = _api.SendMessageAsync(convId, result); AppendSystemMessage(result); });
            g.Show(this);
        });
        menu.Items.Add("Piatră / Hârtie / Foarfecă", null, (_, __) =>
        {
            var g = new RpsForm(result => { _ = _api.SendMessageAsync(convId, result); AppendSystemMessage(result); });
            g.Show(this);
        });
        menu.Show(_btnGames, new Point(0, _btnGames.Height));
    }

    private void OpenDoodle()
    {
        // The doodle form hands back a temporary PNG path; the callback uploads it, shows a file
        // bubble, then posts "[Doodle] " plus the URL to the conversation captured when the form
        // opened.
        var convId = GetActiveConversationId();
        if (string.IsNullOrEmpty(convId)) return;
        var doodle = new DoodleForm(async tmpPath =>
        {
            var (ok, url, err) = await _api.UploadFileAsync(tmpPath);
            // An upload failure shows the server's error, or a generic one, and nothing is sent.
            if (!ok) { AppendSystemMessage("[Atenție] " + (string.IsNullOrEmpty(err) ? "Upload eșuat." : err)); return; }
            _chatCanvas.AddMessage(new ChatMessageItem { IsFile = true, Sender = _api.CurrentUser?.DisplayName ?? "Eu", FileName = Path.GetFileName(tmpPath), FileSize = "doodle PNG", Time = DateTime.Now, IsSelf = true });
            await _api.SendMessageAsync(convId, $"[Doodle] {url}");
        });
        doodle.Show(this);
    }

    /// <summary>
    /// Tray icon with open and exit actions; a double-click restores the window, and PerformSync
    /// shows its balloon alerts through it.
    /// </summary>
    private void BuildNotifyIcon()
    {
        _notifyIcon = new NotifyIcon
        {
            Text = "HEY! Bubu",
            Visible = true
        };

        try
        {
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath))
                _notifyIcon.Icon = new Icon(iconPath);
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:1232", ex); }

        var ctx = new ContextMenuStrip();
        ctx.Items.Add("Deschide Hey! Bubu", null, (_, __) => RestoreWindow());
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Ieșire", null, (_, __) => Application.Exit());
        _notifyIcon.ContextMenuStrip = ctx;

        _notifyIcon.DoubleClick += (_, __) => RestoreWindow();
    }

    /// <summary>
    /// Applies the dark title bar on every handle creation, so a recreated handle keeps it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }

    private void PnlProfileHeader_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.SetHighQuality(g);

        // Fixed user profile pic at top
        var avatarRect = new Rectangle(12, 10, 38, 38);
        Theme.DrawAvatar(g, avatarRect, _api.CurrentUser?.DisplayName ?? "Me", _api.CurrentUser?.PresenceStatus ?? "online", false, _api.CurrentUser?.AvatarUrl, () => _pnlProfileHeader?.Invalidate());

        using var nameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        using var nameBrush = new SolidBrush(Theme.TextWhite);
        g.DrawString(_api.CurrentUser?.DisplayName ?? "Utilizator", nameFont, nameBrush, 58, 9);

        using var accountFont = new Font("Segoe UI", 8.5f);
        using var accountBrush = new SolidBrush(Theme.TextSecondary);
        g.DrawString("@" + (_api.CurrentUser?.UniqueId ?? "bubu"), accountFont, accountBrush, 58, 28);

        using var subPen = new Pen(Theme.BorderSubtle);
        g.DrawLine(subPen, 0, _pnlProfileHeader.Height - 1, _pnlProfileHeader.Width, _pnlProfileHeader.Height - 1);
    }

    /// <summary>
    /// Paints the chat header for the selection, checking the room first; with neither selected
    /// only the hairline is drawn.
    /// </summary>
    private void PnlChatHeader_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.SetHighQuality(g);

        if (_selectedRoom != null)
        {
            // Draw Room Icon instead of avatar
            var avatarRect = new Rectangle(14, 12, 40, 40);
            using var bgBrush = new LinearGradientBrush(avatarRect, Color.FromArgb(70, 124, 58, 237), Color.FromArgb(40, 236, 72, 153), LinearGradientMode.ForwardDiagonal);
            Theme.FillRoundedRect(g, bgBrush, avatarRect, 10);

            using var roomFont = Icons.IconFontOf(18f);
            using var iconBrush = new SolidBrush(Color.White);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Icons.Group, roomFont, iconBrush, avatarRect, sf);

            using var nameFont = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            using var nameBrush = new SolidBrush(Theme.TextWhite);
            g.DrawString(_selectedRoom.Name, nameFont, nameBrush, 64, 12);

            using var roomMetaFont = new Font("Segoe UI", 8.5f);
            using var roomMetaBrush = new SolidBrush(Theme.PurpleLight);
            g.DrawString($"{_selectedRoom.MemberCount} membri • {_selectedRoom.Description}", roomMetaFont, roomMetaBrush, 64, 34);
        }
        else if (_selectedBuddy != null)
        {
            var avatarRect = new Rectangle(14, 12, 40, 40);
            bool isAi = _selectedBuddy.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase);
            Theme.DrawAvatar(g, avatarRect, _selectedBuddy.DisplayName, _selectedBuddy.PresenceStatus, isAi, _selectedBuddy.AvatarUrl, () => _pnlChatHeader?.Invalidate());

            using var nameFont = new Font("Segoe UI", 14f, FontStyle.Bold);
            // No em-dash truncation across the header — measured ellipsis instead.
            var nameRect = new RectangleF(64, 10, Math.Max(60, _pnlChatHeader.Width / 2 - 140), 20);
            Design.Title(g, _selectedBuddy.DisplayName, nameFont, nameRect);

            // For the assistant the sub-line is fixed; for others it is the status message, or the
            // presence label when that is empty.
            var subText = isAi ? "Asistent Inteligent" : (string.IsNullOrEmpty(_selectedBuddy.StatusMessage) ? StatusLabel(_selectedBuddy.PresenceStatus) : _selectedBuddy.StatusMessage);
            using var subFont = new Font("Segoe UI", 9f);
            var subRect = new RectangleF(64, 31, Math.Max(60, _pnlChatHeader.Width / 2 - 140), 18);
            Design.MutedLabel(g, subText, subFont, subRect);

            // A third line always shows the presence label, so it repeats the sub-line when there
            // is no status message.
            Design.MutedLabel(g, StatusLabel(_selectedBuddy.PresenceStatus),
                                         subFont, new RectangleF(64, 46, Math.Max(60, _pnlChatHeader.Width / 2 - 140), 14));
        }

        // single hairline boundary
        Design.Hairline(g, new RectangleF(0, 0, _pnlChatHeader.Width, _pnlChatHeader.Height), 40);
    }

    /// <summary>
    /// Maps presence codes to display labels; null, empty or unknown codes read as Online.
    /// </summary>
    private static string StatusLabel(string status)
    {
        return status switch
        {
            "away" => "Plecat",
            "busy" => "Ocupat",
            "invisible" => "Invizibil",
            "offline" => "Deconectat",
            _ => "Online"
        };
    }

    /// <summary>
    /// Row heights are 28 px for headers, 60 for rooms and 54 for contacts; indexes outside
    /// _displayItems keep the default height.
    /// </summary>
    private void LstSidebar_MeasureItem(object? sender, MeasureItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _displayItems.Count) return;
        var item = _displayItems[e.Index];
        if (item.IsHeader) e.ItemHeight = 28;
        else if (item.Room != null) e.ItemHeight = 60;
        else e.ItemHeight = 54;
    }

    /// <summary>
    /// Draws one sidebar row: headers as plain text; other rows get a selected, hovered or plain
    /// background, then either a room tile or an avatar with name, unread badge, AI tag and a
    /// second line.
    /// </summary>
    private void LstSidebar_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _displayItems.Count) return;
        var g = e.Graphics;
        Theme.SetHighQuality(g);

        var item = _displayItems[e.Index];
        var bounds = e.Bounds;

        if (item.IsHeader)
        {
            using var bg = new SolidBrush(Theme.BgDark);
            g.FillRectangle(bg, bounds);
            using var headerFont = new Font("Segoe UI", 9f, FontStyle.Bold);
            using var headerBrush = new SolidBrush(Theme.TextMuted);
            g.DrawString(item.Title, headerFont, headerBrush, bounds.X + 14, bounds.Y + 7);
            return;
        }

        bool isHovered = (e.Index == _hoveredSidebarIndex);
        // Selection comes from _selectedBuddy and _selectedRoom rather than the ListBox's own
        // selection; contacts match by UniqueId and rooms by Id.
        bool isSelected = (_selectedBuddy != null && item.Profile?.UniqueId == _selectedBuddy.UniqueId) ||
                          (_selectedRoom != null && item.Room?.Id == _selectedRoom.Id);

        if (isSelected)
        {
            using var selBrush = new SolidBrush(Color.FromArgb(50, 124, 58, 237));
            Theme.FillRoundedRect(g, selBrush, new Rectangle(bounds.X + 6, bounds.Y + 2, bounds.Width - 12, bounds.Height - 4), 10);
            using var selBorder = new Pen(Theme.PurpleLight, 1.2f);
            Theme.DrawRoundedRect(g, selBorder, new Rectangle(bounds.X + 6, bounds.Y + 2, bounds.Width - 12, bounds.Height - 4), 10);
        }
        else if (isHovered)
        {
            using var hovBrush = new SolidBrush(Color.FromArgb(24, 124, 58, 237));
            Theme.FillRoundedRect(g, hovBrush, new Rectangle(bounds.X + 6, bounds.Y + 2, bounds.Width - 12, bounds.Height - 4), 10);
            using var hovBorder = new Pen(Theme.BorderLight, 1f);
            Theme.DrawRoundedRect(g, hovBorder, new Rectangle(bounds.X + 6, bounds.Y + 2, bounds.Width - 12, bounds.Height - 4), 10);
        }
        else
        {
            using var nBrush = new SolidBrush(Theme.BgDark);
            g.FillRectangle(nBrush, bounds);
        }

        if (item.Room != null)
        {
            var r = item.Room;
            var roomIconRect = new Rectangle(bounds.X + 14, bounds.Y + 8, 36, 36);
            using var topicBrush = new LinearGradientBrush(roomIconRect, Color.FromArgb(70, 124, 58, 237), Color.FromArgb(40, 236, 72, 153), LinearGradientMode.ForwardDiagonal);
            Theme.FillRoundedRect(g, topicBrush, roomIconRect, 8);

            // Modern room icon
            Icons.DrawIcon(g, Icons.Room, roomIconRect, Color.White, 14f);

            using var nameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            Design.Title(g, r.Name, nameFont, new RectangleF(bounds.X + 56, bounds.Y + 10, Math.Max(40, bounds.Width - 64), 18));
            using var metaFont = new Font("Segoe UI", 8f);
            using var topicBr = new SolidBrush(Theme.PurpleLight);
            // The label shows the room's synced MemberCount.
            g.DrawString($"{r.MemberCount} membri online", metaFont, topicBr, bounds.X + 56, bounds.Y + 30);
        }
        else if (item.Profile != null)
        {
            var p = item.Profile;
            var avatarRect = new Rectangle(bounds.X + 14, bounds.Y + 8, 36, 36);
            Theme.DrawAvatar(g, avatarRect, p.DisplayName, p.PresenceStatus, item.IsAi, p.AvatarUrl, () => _lstSidebar?.Invalidate());

            using var nameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);

            var nameX = bounds.X + 58;
            // Space is reserved on the right for the unread badge (26 px) and the AI tag (28 px).
            // In a 300 px row with unread messages and no tag, the name gets 300 - 58 - 8 - 26 =
            // 208 px, and never less than 40.
            var badgeW = item.Unread > 0 ? 26 : 0;
            var nameW = Math.Max(40, bounds.Width - 58 - 8 - (item.IsAi ? 28 : 0) - badgeW);

            // Measured name, trimmed to the available width
            var nameRect = new RectangleF(nameX, bounds.Y + 8, nameW, 18);
            Design.Title(g, p.DisplayName, nameFont, nameRect);

            // unread badge — drawn right of the name
            if (item.Unread > 0)
            {
                // The badge is an 18 px circle starting 24 px in from the row's right edge; counts
                // above 99 read "99+".
                var bx = bounds.Right - 24;
                var bRect = new Rectangle(bx, bounds.Y + 10, 18, 18);
                using var bBg = new SolidBrush(Theme.PinkAccent);
                Theme.FillRoundedRect(g, bBg, bRect, 9);
                using var bFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                using var bBr = new SolidBrush(Color.White);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(item.Unread > 99 ? "99+" : item.Unread.ToString(), bFont, bBr, bRect, sf);
            }

            if (item.IsAi)
            {
                // The tag's right edge lines up with the right end of the name box.
                var aiTagRect = new Rectangle((int)nameRect.Right - 24, bounds.Y + 10, 24, 14);
                using var tagBrush = new LinearGradientBrush(aiTagRect, Theme.PurpleGlow, Theme.PinkAccent, LinearGradientMode.Horizontal);
                Theme.FillRoundedRect(g, tagBrush, aiTagRect, 4);
                using var tagFont = new Font("Segoe UI", 7f, FontStyle.Bold);
                using var tagTextBrush = new SolidBrush(Color.White);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("AI", tagFont, tagTextBrush, aiTagRect, sf);
            }

            // Friend-request rows replace the second line with a fixed note and stop there.
            if (item.IsFriendRequest)
            {
                using var pendFont = new Font("Segoe UI", 8f, FontStyle.Italic);
                Design.MutedLabel(g, "Ți-a trimis o cerere de prietenie", pendFont, new RectangleF(nameX, bounds.Y + 28, nameW, 16));
                return;
            }

            // Second line: fixed text for the assistant, else the status message, else the @unique
            // id.
            var statusText = item.IsAi ? "online acum" : (string.IsNullOrEmpty(p.StatusMessage) ? $"@{p.UniqueId}" : p.StatusMessage);
            using var statFont = new Font("Segoe UI", 8f);
            Design.MutedLabel(g, statusText, statFont, new RectangleF(nameX, bounds.Y + 28, nameW, 16));
        }
    }

    /// <summary>
    /// A single click opens the row's room or chat; headers and out-of-range indexes do nothing.
    /// </summary>
    private void LstSidebar_Click(object? sender, EventArgs e)
    {
        int idx = _lstSidebar.SelectedIndex;
        if (idx < 0 || idx >= _displayItems.Count) return;

        var item = _displayItems[idx];
        if (item.IsHeader) return;

        if (item.Room != null)
        {
            OpenRoom(item.Room);
        }
        else if (item.Profile != null)
        {
            OpenChatWith(item.Profile);
        }
    }

    /// <summary>
    /// Double-click acts only on friend-request rows: after a Yes, a successful accept plays the
    /// login sound and re-syncs the list. Click is raised first, so the chat with the sender opens
    /// as well.
    /// </summary>
    private async void LstSidebar_DoubleClick(object? sender, EventArgs e)
    {
        int idx = _lstSidebar.SelectedIndex;
        if (idx < 0 || idx >= _displayItems.Count) return;

        var item = _displayItems[idx];
        if (item.IsFriendRequest && item.Profile != null)
        {
            var confirm = MessageBox.Show($"Dorești să accepți cererea de prietenie de la {item.Profile.DisplayName}?",
                "Cerere de Prietenie - HEY! Bubu", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm == DialogResult.Yes)
            {
                if (await _api.AcceptFriendRequestAsync(item.RequestId))
                {
                    SoundHelper.PlayLogin();
                    await PerformSync();
                }
            }
        }
    }

    /// <summary>
    /// Right button only: selects the row under the pointer and shows the contact menu for contact
    /// rows; headers and rooms get no menu.
    /// </summary>
    private void LstSidebar_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            int idx = _lstSidebar.IndexFromPoint(e.Location);
            if (idx >= 0 && idx < _displayItems.Count)
            {
                _lstSidebar.SelectedIndex = idx;
                var item = _displayItems[idx];
                if (!item.IsHeader && item.Profile != null)
                {
                    ShowContactContextMenu(item, e.Location);
                }
            }
        }
    }

    /// <summary>
    /// Builds the right-click menu: a single accept item for a friend request; otherwise open,
    /// audio and video calls, profile and history, plus blocking for contacts that are not
    /// assistants.
    /// </summary>
    private void ShowContactContextMenu(SidebarListItem item, Point location)
    {
        var ctx = new ContextMenuStrip();
        // Callers pass only rows with a Profile, so the null-forgiving operator holds.
        var prof = item.Profile!;

        if (item.IsFriendRequest)
        {
            ctx.Items.Add($"{Icons.Checkmark} Acceptă cererea de prietenie", null, async (_, __) =>
            {
                if (await _api.AcceptFriendRequestAsync(item.RequestId))
                {
                    SoundHelper.PlayLogin();
                    await PerformSync();
                }
            });
        }
        else
        {
            ctx.Items.Add("Deschide Conversație", null, (_, __) => OpenChatWith(prof));
            // Calls go through the app's own call system
            ctx.Items.Add("Apel Audio — sistemul nostru", null, async (_, __) => await OwnCallHelper.StartOwnCallAsync(this, _api, prof, false));
            ctx.Items.Add("Apel Video — sistemul nostru", null, async (_, __) => await OwnCallHelper.StartOwnCallAsync(this, _api, prof, true));
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add("Vezi Profil", null, (_, __) => new UserProfileForm(_api, prof, OpenChatWith, _allProfiles, _wallPosts).ShowDialog(this));
            ctx.Items.Add("Istoric Conversație", null, (_, __) => new MessageArchiveForm(_api, prof, _allProfiles, _conversations, _allMessages).Show());
            if (!item.IsAi)
            {
                ctx.Items.Add(new ToolStripSeparator());
                ctx.Items.Add("Blochează Contact", null, async (_, __) =>
                {
                    var confirm = MessageBox.Show($"Sigur dorești să blochezi utilizatorul {prof.DisplayName}?",
                        "Blocare Contact - HEY! Bubu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirm == DialogResult.Yes)
                    {
                        // A failed block request shows nothing; a success confirms in a message
                        // box and re-syncs.
                        if (await _api.BlockUserAsync(prof.Id, block: true))
                        {
                            MessageBox.Show($"Utilizatorul {prof.DisplayName} a fost blocat.", "HEY! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            await PerformSync();
                        }
                    }
                });
            }
        }

        ctx.Show(_lstSidebar, location);
    }

    /// <summary>
    /// Opens the direct chat with a contact: selects it, clears any room, finds or builds the
    /// conversation, swaps in the chat view, reloads the messages, marks the conversation read in
    /// the background and focuses the input.
    /// </summary>
    public void OpenChatWith(UserProfile buddy)
    {
        _selectedBuddy = buddy;
        _selectedRoom = null;

        var myId = _api.CurrentUser?.Id ?? "";
        var myUniqId = _api.CurrentUser?.UniqueId ?? "";

        // A non-group conversation matches when one member is the buddy and one is this user, each
        // recognised by database id, UniqueId or the member profile's UniqueId.
        _activeConv = _conversations.FirstOrDefault(c =>
            !c.IsGroup && c.Members != null && c.Members.Any(m => m.UserId == buddy.Id || m.UserId == buddy.UniqueId || (m.Profile != null && m.Profile.UniqueId == buddy.UniqueId))
            && c.Members.Any(m => m.UserId == myId || m.UserId == myUniqId || (m.Profile != null && m.Profile.UniqueId == myUniqId)));

        if (_activeConv == null)
        {
            // Same UUID rule as every other client (web deterministicId + server normalizeConvId),
            // so the server never sees "direct:..." and replies land in THIS conversation —
            // no instant MessageBox (it blocked the very sync that delivers the reply).
            var directId = string.Compare(myId, buddy.Id, StringComparison.Ordinal) < 0 ? $"{myId}:{buddy.Id}" : $"{buddy.Id}:{myId}";
            var convId = ApiClient.ToValidUuid($"direct:{directId}");
            // The built conversation exists only locally; its two members are this user and the
            // buddy, the same shape as a synced direct conversation.
            _activeConv = new ConversationItem
            {
                Id = convId,
                Type = "direct",
                Name = buddy.DisplayName,
                Members = new List<ConversationMember>
                {
                    new ConversationMember { UserId = myId, Profile = _api.CurrentUser },
                    new ConversationMember { UserId = buddy.Id, Profile = buddy }
                }
            };
        }

        // Hide the welcome panel and raise the chat view; both fill _pnlMain.
        _pnlWelcome.Visible = false;
        _pnlChatView.Visible = true;
        _pnlChatView.BringToFront();

        _pnlChatHeader.Invalidate();
        _lstSidebar.Invalidate();

        ReloadChatMessages();

        // Opening the chat = reading it: clear the unread badge right away
        if (_activeConv != null)
        {
            var readConvId = _activeConv.Id;
            // Marking read runs on the thread pool; afterwards the badge is cleared on the UI
            // thread, for the row matching whichever buddy is selected by then.
            _ = Task.Run(async () =>
            {
                await _api.MarkConversationReadAsync(readConvId);
                try
                {
                    // Skipped when the form is gone or has no handle, since BeginInvoke needs one;
                    // an exception is handed to Caught.Note.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() =>
                        {
                            if (IsDisposed) return;
                            var d = _displayItems.FirstOrDefault(x => x.Profile != null && _selectedBuddy != null && x.Profile.UniqueId == _selectedBuddy.UniqueId);
                            if (d != null && d.Unread > 0) { d.Unread = 0; _lstSidebar?.Invalidate(); }
                        }));
                }
                catch (Exception ex) { Caught.Note("MainDashboardForm.cs:markread-ui", ex); }
            });
        }
        _txtInput.Focus();
    }

    /// <summary>
    /// Opens a room: clears the buddy, sets a group conversation whose id is the room id, swaps in
    /// the chat view and reloads.
    /// </summary>
    public void OpenRoom(RoomItem room)
    {
        _selectedRoom = room;
        _selectedBuddy = null;
        _activeConv = new ConversationItem { Id = room.Id, Name = room.Name, Type = "group" };

        _pnlWelcome.Visible = false;
        _pnlChatView.Visible = true;
        _pnlChatView.BringToFront();

        _pnlChatHeader.Invalidate();
        _lstSidebar.Invalidate();

        ReloadChatMessages();
        _txtInput.Focus();
    }

    private void SelectRoomBySlug(string slug)
    {
        // Case-insensitive slug lookup; an unknown slug opens a room with id "room-" plus the
        // slug, the slug as name and 100 members.
        var room = _rooms.FirstOrDefault(r => r.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase))
                   ?? new RoomItem { Id = "room-" + slug, Name = slug, Slug = slug, MemberCount = 100 };
        OpenRoom(room);
    }

    /// <summary>
    /// Clears the canvas and rebuilds the open chat from the cached lists: a date line, then either
    /// the room's messages or the direct chat, which for the assistant starts with a local
    /// greeting.
    /// </summary>
    private void ReloadChatMessages()
    {
        _chatCanvas.ClearMessages();
        _chatCanvas.AddMessage(new ChatMessageItem { IsDateHeader = true, Text = $"─── {DateTime.Now:dd MMMM yyyy} ───", Time = DateTime.Now });

        if (_selectedRoom != null)
        {
            _chatCanvas.AddMessage(new ChatMessageItem { IsDateHeader = true, Text = $"• Conectat la camera {_selectedRoom.Name} •", Time = DateTime.Now });
            // Room messages match on either the room id or its slug and are ordered by their
            // CreatedAt text.
            var msgs = _allRoomMessages.Where(m => m.RoomId == _selectedRoom.Id || m.RoomId == _selectedRoom.Slug).OrderBy(m => m.CreatedAt).ToList();

            foreach (var m in msgs)
            {
                bool isSelf = m.SenderId == _api.CurrentUser?.Id || m.SenderId == _api.CurrentUser?.UniqueId;
                // An unparseable timestamp shows as the current time rather than dropping the
                // message.
                if (!DateTime.TryParse(m.CreatedAt, out var dt)) dt = DateTime.Now;
                var sender = m.Sender?.DisplayName ?? m.SenderId;
                _chatCanvas.AddMessage(new ChatMessageItem { Sender = sender, Text = m.Content, Time = dt, IsSelf = isSelf });
            }
        }
        else if (_selectedBuddy != null)
        {
            // The greeting is added locally each time the assistant chat opens; it is never sent.
            bool isAiChat = _selectedBuddy.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase);
            if (isAiChat)
            {
                _chatCanvas.AddMessage(new ChatMessageItem
                {
                    Sender = _selectedBuddy.DisplayName,
                    Text = "Salut! Sunt Bubu AI Assistant. Cu ce te pot ajuta astăzi?",
                    Time = DateTime.Now,
                    IsSelf = false,
                    IsAi = true
                });
            }

            var myId = _api.CurrentUser?.Id ?? "";
            var myUniqId = _api.CurrentUser?.UniqueId ?? "";
            var buddyId = _selectedBuddy.Id;
            var buddyUniqId = _selectedBuddy.UniqueId;

            // Takes every message in the active conversation plus any message the buddy sent in
            // any conversation, ordered by the CreatedAt text.
            var msgs = _allMessages.Where(m => (!string.IsNullOrEmpty(_activeConv?.Id) && m.ConversationId == _activeConv.Id) ||
                                               m.SenderId == buddyId || m.SenderId == buddyUniqId ||
                                               (m.SenderId == myId && _activeConv != null && _activeConv.Id == m.ConversationId))
                              .OrderBy(m => m.CreatedAt).ToList();

            foreach (var m in msgs)
            {
                // AI answers are stored from my account, typed "ai"; they are the assistant's.
                bool isSelf = (m.SenderId == myId || m.SenderId == myUniqId) && m.Type != "ai";
                if (!DateTime.TryParse(m.CreatedAt, out var dt)) dt = DateTime.Now;

                // Incoming messages are labelled with the buddy's display name.
                string sender = isSelf ? (_api.CurrentUser?.DisplayName ?? "Eu") : _selectedBuddy.DisplayName;

                // Content decides the bubble, tested in order: the buzz marker, an <AUDIBLE:id>
                // marker, a voice message, an image link, then plain text.
                if (m.Content == "<BUZZ!!!>")
                {
                    _chatCanvas.AddMessage(new ChatMessageItem { IsBuzz = true, Text = isSelf ? "Ai trimis un BUZZ!" : $"{sender} ți-a trimis un BUZZ!", Time = dt });
                }
                else if (m.Content.StartsWith("<AUDIBLE:") && m.Content.EndsWith(">"))
                {
                    // The id lies between "<AUDIBLE:" (9 characters) and the final ">":
                    // "<AUDIBLE:fanfare>" has length 17, so Substring(9, 7) gives "fanfare";
                    // "<AUDIBLE:>" gives an empty id.
                    string aId = m.Content.Length > 10 ? m.Content.Substring(9, m.Content.Length - 10).Trim() : "";
                    // Unknown ids still render, with a generic title, quote and headphones icon.
                    var audible = AudiblesModal.AllAudibles.FirstOrDefault(a => a.Id == aId) ?? new AudibleItem { Id = aId, Title = "Audible", Quote = "Sunet special!", Icon = Icons.Headphones };
                    _chatCanvas.AddMessage(new ChatMessageItem { IsAudible = true, Sender = sender, AudibleId = aId, AudibleTitle = audible.Title, AudibleQuote = audible.Quote, AudibleIcon = audible.Icon, Time = dt, IsSelf = isSelf });
                }
                else if (m.Type == "voice" && !string.IsNullOrEmpty(m.Content))
                {
                    // Voice notes render as a playable voice bubble, as in ChatForm.
                    _chatCanvas.AddMessage(new ChatMessageItem { Id = m.Id, IsVoice = true, Sender = sender, VoiceUrl = m.Content, VoiceSeconds = m.Metadata?.DurationSec ?? 1.0, Time = dt, IsSelf = isSelf });
                }
                else if (ExtractImageUrl(m) is { Length: > 0 } imgUrl)
                {
                    // Image attachments render as images here too, as PerformSync shows them.
                    _chatCanvas.AddMessage(new ChatMessageItem { Id = m.Id, IsImage = true, ImageUrl = imgUrl, Sender = sender, Time = dt, IsSelf = isSelf });
                }
                else
                {
                    // Only text bubbles carry reactions; incoming text in the assistant chat is
                    // styled as AI.
                    _chatCanvas.AddMessage(new ChatMessageItem { Id = m.Id, Reactions = m.Reactions ?? new List<MessageReaction>(), Sender = sender, Text = m.Content, Time = dt, IsSelf = isSelf, IsAi = (!isSelf && isAiChat) });
                }
            }
        }
    }

    /// <summary>
    /// With EnterToSend on, Enter sends unless Shift is held; with it off, only Ctrl+Enter sends.
    /// Ctrl+B buzzes in either mode. The setting falls back to on if it cannot be read.
    /// </summary>
    private async void TxtInput_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter/Ctrl+Enter contract respected. Unreadable config NEVER kills the keyboard.
        bool enterToSend = true;
        try { enterToSend = AppSettings.Current.EnterToSend; } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:1767", ex); }
        if (e.KeyCode == Keys.Enter && (enterToSend ? !e.Shift : e.Control))
        {
            e.SuppressKeyPress = true;
            await SendCurrentMessage();
        }
        else if (e.Control && e.KeyCode == Keys.B)
        {
            e.SuppressKeyPress = true;
            await OnBuzzClicked();
        }
    }

    /// <summary>
    /// Sends the input text to the open room or conversation; blank input sends nothing. The bubble
    /// appears and the box clears before the request, so a failed send keeps the bubble and adds a
    /// warning line.
    /// </summary>
    private async Task SendCurrentMessage()
    {
        var text = _txtInput.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        try
        {
            // Emoticon shortcuts are expanded before display and send when enabled; a failure
            // keeps the text as typed.
            if (AppSettings.Current.EmoticonsEnabled)
                text = EmoticonPickerForm.ExpandShortcuts(text);
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:1785", ex); }

        _txtInput.Clear();
        _chatCanvas.AddMessage(new ChatMessageItem
        {
            Sender = _api.CurrentUser?.DisplayName ?? "Eu",
            Text = text,
            Time = DateTime.Now,
            IsSelf = true
        });

        // sentOk stays false when neither a room nor a conversation is open.
        bool sentOk;
        if (_selectedRoom != null)
        {
            sentOk = await _api.SendRoomMessageAsync(_selectedRoom.Id, text);
        }
        else if (_activeConv != null)
        {
            sentOk = await _api.SendMessageAsync(_activeConv.Id, text);
        }
        else
        {
            sentOk = false;
        }

        if (!sentOk)
        {
            _chatCanvas.AddMessage(new ChatMessageItem { IsDateHeader = true, Text = $"{Icons.Warning}️ Mesajul nu a putut fi transmis pe server.", Time = DateTime.Now });
            return;
        }

        // The assistant is asked only after the user's message was stored successfully.
        if (_selectedBuddy != null && _selectedBuddy.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase))
        {
            await TriggerAiReply(text);
        }
    }

    /// <summary>
    /// Shows the typing strip while AskAiAsync runs, with the prompt as the only history entry; a
    /// good answer is stored as a message of type "ai" and shown, else the error text or a default
    /// line appears as a system note.
    /// </summary>
    private async Task TriggerAiReply(string prompt)
    {
        _pnlTyping.Visible = true;

        var answer = await _api.AskAiAsync(prompt, new List<string> { prompt });

        _pnlTyping.Visible = false;

        if (answer.Ok && !string.IsNullOrEmpty(answer.Text))
        {
            // Persist the real reply in the conversation (everyone, every client), typed "ai" so a
            // reload shows it as the assistant's, not as the user's own message.
            if (_activeConv != null) await _api.SendTypedMessageAsync(_activeConv.Id, answer.Text, "ai");
            _chatCanvas.AddMessage(new ChatMessageItem
            {
                Sender = _selectedBuddy?.DisplayName ?? "Bubu AI",
                Text = answer.Text,
                Time = DateTime.Now,
                IsSelf = false,
                IsAi = true
            });
            // Sound plus taskbar flash; FlashWindow does nothing while this window is active.
            SoundHelper.PlayMessage();
            FlashWindow();
        }
        else
        {
            _chatCanvas.AddMessage(new ChatMessageItem { Text = answer.Error ?? "Asistentul AI nu a răspuns.", Time = DateTime.Now, IsDateHeader = true });
        }
    }

    /// <summary>
    /// The buzz shakes the window and plays locally before anything is sent; only a direct chat
    /// with a conversation sends it, so in a room it stays local.
    /// </summary>
    private async Task OnBuzzClicked()
    {
        TriggerWindowShake();
        SoundHelper.PlayBuzz();
        _chatCanvas.AddMessage(new ChatMessageItem
        {
            IsBuzz = true,
            Text = $"{Icons.Buzz} Ai trimis un BUZZ!",
            Time = DateTime.Now
        });

        if (_selectedBuddy != null)
        {
            if (_activeConv != null)
            {
                await _api.SendBuzzAsync(_activeConv.Id, _selectedBuddy.Id);
                if (_selectedBuddy.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase))
                {
                    // For the assistant, a scripted reply shakes back after 1.2 s; SafeUi drops it
                    // if the form closed meanwhile.
                    await Task.Delay(1200);
                    SafeUi(() =>
                    {
                        TriggerWindowShake();
                        SoundHelper.PlayBuzz();
                        _chatCanvas.AddMessage(new ChatMessageItem
                        {
                            Sender = _selectedBuddy.DisplayName,
                            Text = $"M-ai zguduit! Sunt aici, spune-mi ce ai pe suflet!",
                            Time = DateTime.Now,
                            IsSelf = false,
                            IsAi = true
                        });
                    });
                }
            }
        }
    }

    private void ShowAudiblesDialog()
    {
        var dlg = new AudiblesModal(SendAudible);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Plays the audible and shows its bubble locally, then sends "&lt;AUDIBLE:id&gt;", the marker
    /// that ReloadChatMessages and PerformSync parse.
    /// </summary>
    private async void SendAudible(AudibleItem audible)
    {
        SoundHelper.PlayAudible(audible.Id);

        _chatCanvas.AddMessage(new ChatMessageItem
        {
            IsAudible = true,
            Sender = _api.CurrentUser?.DisplayName ?? "Eu",
            AudibleId = audible.Id,
            AudibleTitle = audible.Title,
            AudibleQuote = audible.Quote,
            AudibleIcon = audible.Icon,
            Time = DateTime.Now,
            IsSelf = true
        });

        // In a room the marker goes through the room endpoint; otherwise only an active
        // conversation receives it.
        if (_selectedRoom != null)
            await _api.SendRoomMessageAsync(_selectedRoom.Id, $"<AUDIBLE:{audible.Id}>");
        else if (_activeConv != null)
            await _api.SendMessageAsync(_activeConv.Id, $"<AUDIBLE:{audible.Id}>");

        if (_selectedBuddy != null && _selectedBuddy.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase))
        {
            // For the assistant, a scripted reply arrives after 1 s through SafeUi.
            await Task.Delay(1000);
            SafeUi(() =>
            {
                SoundHelper.PlayMessage();
                // Reply chosen by audible id, with a generic line for any other id.
                string reply = audible.Id switch
                {
                    "fanfare" => "Mulțumesc pentru fanfară! Mă simt ca un campion!",
                    "applause" => "Îți mulțumesc pentru aplauze! Mă înclin cu respect!",
                    "knock_knock" => "Cine-i acolo? Bubu e mereu acasă și online!",
                    "big_kiss" => "Mulțumesc mult! Îți trimit și eu o îmbrățișare virtuală!",
                    "laughing_baby" => "Haha, râsul ăsta chiar e contagios!",
                    "rock_on" => "YEAH! Let's ROCK! Antigravity sound!",
                    _ => "Ce sunet tare! HEY! Bubu retro vibes!"
                };
                _chatCanvas.AddMessage(new ChatMessageItem
                {
                    Sender = _selectedBuddy.DisplayName,
                    Text = reply,
                    Time = DateTime.Now,
                    IsSelf = false,
                    IsAi = true
                });
            });
        }
    }

    private void ShowThemeMenu(object? sender, EventArgs e)
    {
        // Chat theme picker gallery
        var dlg = new IMVironmentSelectorForm(_chatCanvas.CurrentTheme, (id) => SetTheme(id));
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Changes the theme for this window's canvas only; the saved default is not touched here.
    /// </summary>
    private void SetTheme(string themeId)
    {
        _chatCanvas.CurrentTheme = themeId;
        _chatCanvas.Invalidate();
    }

    /// <summary>
    /// Opens the emoji picker as a non-modal window; a chosen emoji is appended at the end of the
    /// input, not at the caret.
    /// </summary>
    private void ShowEmoticonsMenu(object? sender, EventArgs e)
    {
        // Modern emoji panel (categories + search), opening upward and kept on-screen
        var picker = new EmoticonPickerForm(emo =>
        {
            _txtInput.AppendText(emo);
            _txtInput.Focus();
        });
        var host = sender as Control ?? _btnEmoticon;
        // Placed 320 px above the button so the 340 px picker opens upward; if that is above the
        // screen top, it opens 8 px below the button instead.
        var pt = host.PointToScreen(new Point(0, -320));
        if (pt.Y < 0) pt = host.PointToScreen(Point.Empty) with { Y = host.PointToScreen(Point.Empty).Y + host.Height + 8 };
        picker.StartPosition = FormStartPosition.Manual;
        picker.Location = pt;
        picker.Size = new Size(380, 340);
        picker.Show(this);
    }

    /// <summary>
    /// Sends a file to the open room or chat: the user picks it, an uploading bubble appears, then
    /// after the upload a second bubble with the size is added and a message carrying the URL is
    /// posted.
    /// </summary>
    private async void PromptSendFile()
    {
        if (_selectedBuddy == null && _selectedRoom == null) return;

        using var ofd = new OpenFileDialog
        {
            Title = "Trimite un fișier",
            Filter = "Imagini (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp|Documente (*.pdf;*.txt;*.zip)|*.pdf;*.txt;*.zip|Toate fișierele (*.*)|*.*"
        };
        if (ofd.ShowDialog() != DialogResult.OK) return;

        var fi = new FileInfo(ofd.FileName);
        // Sizes above 1 MiB show in MB, the rest in KB, with one decimal in the current culture:
        // 2,621,440 bytes gives "2.5 MB", 512,000 gives "500.0 KB".
        string sizeStr = fi.Length > 1048576 ? $"{fi.Length / 1048576.0:F1} MB" : $"{fi.Length / 1024.0:F1} KB";

        // Show the file bubble immediately, then upload & broadcast on success
        _chatCanvas.AddMessage(new ChatMessageItem
        {
            IsFile = true,
            Sender = _api.CurrentUser?.DisplayName ?? "Eu",
            FileName = fi.Name,
            FileSize = $"⏫ Se incarca...",
            Time = DateTime.Now,
            IsSelf = true
        });

        // On failure the server error, or a generic text, is shown and nothing is posted; the
        // uploading bubble stays.
        var (ok, url, err) = await _api.UploadFileAsync(ofd.FileName);
        if (!ok)
        {
            _chatCanvas.AddMessage(new ChatMessageItem { IsDateHeader = true, Text = "• " + (string.IsNullOrEmpty(err) ? "Upload esuat." : err), Time = DateTime.Now });
            return;
        }

        // The conversation line carries the real URL so all clients render the image/file
        var fileMsg = $"[Fișier: {fi.Name} ({sizeStr})] {url}";
        _chatCanvas.AddMessage(new ChatMessageItem
        {
            IsFile = true,
            Sender = _api.CurrentUser?.DisplayName ?? "Eu",
            FileName = fi.Name,
            FileSize = sizeStr,
            Time = DateTime.Now,
            IsSelf = true
        });
        // In a room the link goes through the room endpoint, as typed room messages do; otherwise
        // it is posted only when a conversation is active. The send is fire-and-forget, so a
        // failure here is not reported.
        if (_selectedRoom != null)
            _ = _api.SendRoomMessageAsync(_selectedRoom.Id, fileMsg);
        else if (_activeConv != null)
            _ = _api.SendMessageAsync(_activeConv.Id, fileMsg);
    }

    /// <summary>Runs <paramref name="a"/> on the UI thread; silently drops it once the form is gone.
    /// (Guards against 'BeginInvoke: handle is invalid' from an async completion after window teardown.)</summary>
    private void SafeUi(Action a)
    {
        try
        {
            // Posts only while the form has a live handle; otherwise the action is dropped.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            BeginInvoke(a);
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2032", ex); }
    }

    /// <summary>Open the current chat in its own standalone window (Yahoo!-style popout).
    /// A window handle created on a background thread poisons every later BeginInvoke
    /// with "handle is invalid" on the UI thread — ChatForm is created and shown SYNCHRONOUSLY here,
    /// and disposed on close so it never lingers as a dead invisible window.</summary>
    private void PopoutCurrentChat()
    {
        // Popouts exist only for direct chats; with a room open nothing happens.
        if (_selectedBuddy == null) return;
        var conv = _activeConv ?? new ConversationItem
        {
            Id = "conv-direct-" + _selectedBuddy.UniqueId,
            Title = _selectedBuddy.DisplayName
        };
        // One popout per contact, keyed like BuddyListForm's chats, so PerformSync can route to it.
        var key = _selectedBuddy.UniqueId;
        // An already open window for this contact is raised instead of opening a second.
        if (_popoutChats.TryGetValue(key, out var open)) { open.BringToFront(); return; }
        var form = new ChatForm(_api, conv, _selectedBuddy);
        _popoutChats[key] = form;
        // Two handlers: one removes the dictionary entry so a later popout opens fresh, the other
        // disposes the form.
        form.FormClosed += (_, __) => _popoutChats.Remove(key);
        form.FormClosed += (_, __) => { try { form.Dispose(); } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2040", ex); } };
        form.Show();
    }

    // A fleeting "vibrate" shake on the GUI window
    private void TriggerWindowShake()
    {
        // The start point is captured only when no shake is running, so a second buzz during a
        // shake keeps the original position instead of an offset one.
        if (!_shakeTimer.Enabled) _originalLocation = Location;
        // Restarting resets the step so each buzz plays the full sequence.
        _shakeStep = 0;
        _shakeTimer.Start();
    }

    private void ShakeTimer_Tick(object? sender, EventArgs e)
    {
        // Offsets shrink from 12 px towards 0, alternating sides, and end at 0,0. Step 0 moves the
        // window 12 px left and 6 px down; at 25 ms per tick the 11 steps take about 275 ms, and
        // the next tick stops the timer and restores _originalLocation.
        int[] dx = { -12, 12, -9, 9, -7, 7, -4, 4, -2, 2, 0 };
        int[] dy = { 6, -6, 5, -5, 4, -4, 2, -2, 1, -1, 0 };

        if (_shakeStep < dx.Length)
        {
            Location = new Point(_originalLocation.X + dx[_shakeStep], _originalLocation.Y + dy[_shakeStep]);
            _shakeStep++;
        }
        else
        {
            _shakeTimer.Stop();
            Location = _originalLocation;
        }
    }

    // Flash Taskbar button highlighting (pulse when idle or unfocused)
    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>
    /// Matches the native FLASHWINFO layout for FlashWindowEx; sequential layout keeps the field
    /// order, and cbSize is filled with the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// FLASHW_ALL flashes both caption and taskbar button; FLASHW_TIMERNOFG keeps flashing until
    /// the window comes to the foreground.
    /// </summary>
    private const uint FLASHW_ALL = 0x00000003;
    private const uint FLASHW_TIMERNOFG = 0x0000000C;

    private void FlashWindow()
    {
        // No flash while this form is the active window.
        if (Form.ActiveForm == this) return;

        FLASHWINFO fi = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
            hwnd = this.Handle,
            dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
            uCount = 4,
            dwTimeout = 0
        };
        FlashWindowEx(ref fi);
    }

    /// <summary>
    /// Sends the new presence with the current status text, repaints the dot and header, then syncs
    /// so CurrentUser takes the server's values.
    /// </summary>
    private async Task ChangeStatus(string status)
    {
        await _api.UpdatePresenceAsync(status, _txtStatusMessage.Text.Trim());
        _btnStatusMenu.Invalidate();
        _pnlProfileHeader.Invalidate();
        await PerformSync();
    }

    private void PromptAddContact()
    {
        var dialog = new AddContactForm(_api, _allProfiles, async () =>
        {
            await PerformSync();
        });
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Replaces the caches from one SyncAsync response, then: refreshes stories if changed, raises
    /// online alerts, restores seed rooms when none came back, keeps pending requests addressed to
    /// this user, handles unseen direct and room messages, reconciles reactions, copies this user's
    /// profile into CurrentUser and rebuilds the sidebar. A null response leaves everything as it
    /// was.
    /// </summary>
    private async Task PerformSync()
    {
        var resp = await _api.SyncAsync();
        if (resp == null) return;

        _allProfiles = resp.Profiles;
        _conversations = resp.Conversations;
        // Each conversation is given this user's id, or an empty string when signed out.
        foreach (var c in _conversations) c.MyUserId = _api.CurrentUser?.Id ?? "";
        _allMessages = resp.Messages;
        _allRoomMessages = resp.RoomMessages;
        _rooms = resp.Rooms;
        _stories = resp.Stories;
        _wallPosts = resp.WallPosts;
        _customEmoticons = resp.CustomEmoticons;

        var myDbId = _api.CurrentUser?.Id ?? "";
        var myUniqId = _api.CurrentUser?.UniqueId ?? "";

        // Stories bar — refresh only when the data actually changed
        if (_storyBar != null)
        {
            // The signature is each story id followed by 1 if this user viewed it, else 0: stories
            // s1 (viewed) and s2 give "s11,s20", so a new view or a new story changes it and
            // triggers SetData.
            var sig = string.Join(",", _stories.Select(s => s.Id + ((s.Viewers?.Contains(myDbId) ?? false) ? "1" : "0")));
            if (sig != _storySig)
            {
                _storySig = sig;
                _storyBar.SetData(_stories, _allProfiles, myDbId);
            }
        }

        // MSN-style cross-platform presence alerts: iPhone → this PC, and vice versa.
        // Fires once when a contact flips offline/away/busy/invisible → online between two
        // syncs, across every client.
        try
        {
            // Alerts need a completed earlier sync, OnlineAlerts on and Do Not Disturb off;
            // otherwise the else branch only records presence, so turning alerts on later does not
            // fire for old changes.
            if (_isInitialSyncDone && AppSettings.Current.OnlineAlerts && !AppSettings.Current.DoNotDisturb)
            {
                foreach (var p in _allProfiles)
                {
                    if (p.UniqueId.Equals(myUniqId, StringComparison.OrdinalIgnoreCase)) continue;
                    var key = p.UniqueId.ToLowerInvariant();
                    var cur = (p.PresenceStatus ?? "offline").ToLowerInvariant();
                    // Alerts only when a known previous status other than online is now online; a
                    // contact first seen online, or staying online, raises nothing. Missing
                    // statuses count as offline, and keys are lower-case unique ids.
                    if (_lastPresence.TryGetValue(key, out var prev) && prev != "online" && cur == "online")
                    {
                        _notifyIcon.ShowBalloonTip(2500, $"{p.DisplayName} e online",
                            string.IsNullOrEmpty(p.StatusMessage) ? "Disponibil pe Hey! Bubu" : p.StatusMessage,
                            ToolTipIcon.Info);
                    }
                    _lastPresence[key] = cur;
                }
            }
            else
            {
                foreach (var p in _allProfiles) _lastPresence[p.UniqueId.ToLowerInvariant()] = (p.PresenceStatus ?? "offline").ToLowerInvariant();
            }
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2146", ex); }

        // An empty room list from the server gets the three seed rooms back, so the Rooms tab
        // still lists them.
        if (_rooms.Count == 0)
        {
            _rooms.Add(new RoomItem { Id = "room-cs2", Name = "Gaming & CS2 Romania", Slug = "gaming-cs2", Description = "Comunitate de gameri din România", MemberCount = 142 });
            _rooms.Add(new RoomItem { Id = "room-devs", Name = "Developers & Tech", Slug = "devs-tech", Description = "Discuții de programare și tech", MemberCount = 89 });
            _rooms.Add(new RoomItem { Id = "room-memes", Name = "Meme Zone & Nostalgia", Slug = "meme-zone", Description = "Nostalgie anii 2000 și glume", MemberCount = 310 });
        }

        // Keeps pending requests whose receiver is this user, by database id or case-insensitive
        // unique id; a missing list becomes empty.
        _pendingFriendRequests = resp.FriendRequests?.Where(r => (r.ReceiverId == myDbId || r.ReceiverId.Equals(myUniqId, StringComparison.OrdinalIgnoreCase)) && r.Status == "pending").ToList() ?? new List<FriendRequestItem>();

        foreach (var msg in resp.Messages)
        {
            if (!_seenMsgIds.Contains(msg.Id))
            {
                _seenMsgIds.Add(msg.Id);
                // Each id is processed once; on the first sync messages are only recorded, and
                // this user's own messages never alert.
                if (_isInitialSyncDone && msg.SenderId != _api.CurrentUser?.Id)
                {
                    // The sender is resolved by database id or unique id; an unknown sender gets a
                    // default name and no popout routing.
                    var senderProfile = _allProfiles.FirstOrDefault(p => p.Id == msg.SenderId || p.UniqueId == msg.SenderId);
                    string senderStr = senderProfile?.DisplayName ?? "Prieten";
                    // An open popout of this contact gets the message too, as BuddyListForm's chats do.
                    if (senderProfile != null && _popoutChats.TryGetValue(senderProfile.UniqueId, out var popout))
                        popout.ReceiveTypedMessage(senderStr, msg.Type, msg.Content, DateTime.Now, msg.Metadata);

                    // A message goes into the open chat when it is from the selected buddy or in
                    // the active conversation; anything else becomes a sound and, unless Do Not
                    // Disturb is on, a tray balloon.
                    if (_selectedBuddy != null && (senderProfile?.UniqueId == _selectedBuddy.UniqueId || msg.ConversationId == _activeConv?.Id))
                    {
                        if (msg.Content == "<BUZZ!!!>")
                        {
                            TriggerWindowShake();
                            SoundHelper.PlayBuzz();
                            _chatCanvas.AddMessage(new ChatMessageItem { IsBuzz = true, Text = $"{senderStr} ți-a trimis un BUZZ!", Time = DateTime.Now });
                        }
                        else if (msg.Content.StartsWith("<AUDIBLE:") && msg.Content.EndsWith(">"))
                        {
                            // Same audible id parsing as in ReloadChatMessages.
                            string aId = msg.Content.Length > 10 ? msg.Content.Substring(9, msg.Content.Length - 10).Trim() : "";
                            var audible = AudiblesModal.AllAudibles.FirstOrDefault(a => a.Id == aId) ?? new AudibleItem { Id = aId, Title = "Audible", Quote = "Sunet special!", Icon = Icons.Headphones };
                            SoundHelper.PlayAudible(aId);
                            _chatCanvas.AddMessage(new ChatMessageItem { IsAudible = true, Sender = senderStr, AudibleId = aId, AudibleTitle = audible.Title, AudibleQuote = audible.Quote, AudibleIcon = audible.Icon, Time = DateTime.Now, IsSelf = false });
                        }
                        else if (msg.Type == "voice" && !string.IsNullOrEmpty(msg.Content))
                        {
                            // Voice notes render as a playable voice bubble, as in ChatForm.
                            SoundHelper.PlayMessage();
                            _chatCanvas.AddMessage(new ChatMessageItem { Id = msg.Id, IsVoice = true, Sender = senderStr, VoiceUrl = msg.Content, VoiceSeconds = msg.Metadata?.DurationSec ?? 1.0, Time = DateTime.Now, IsSelf = false });
                        }
                        else
                        {
                            SoundHelper.PlayMessage();
                            // Image attachments render as actual images — type or embedded URL
                            var imgUrl = ExtractImageUrl(msg);
                            if (!string.IsNullOrEmpty(imgUrl))
                                _chatCanvas.AddMessage(new ChatMessageItem { Id = msg.Id, IsImage = true, ImageUrl = imgUrl, Sender = senderStr, Time = DateTime.Now, IsSelf = false });
                            else
                                _chatCanvas.AddMessage(new ChatMessageItem { Id = msg.Id, Reactions = msg.Reactions ?? new List<MessageReaction>(), Sender = senderStr, Text = msg.Content, Time = DateTime.Now, IsSelf = false });
                        }
                        // The taskbar flashes for every message added to the open chat while the
                        // window is inactive.
                        FlashWindow();
                    }
                    else
                    {
                        // Incoming chat while in the buddy list / another chat
                        bool dnd = false;
                        // Unreadable settings count as Do Not Disturb off.
                        try { dnd = AppSettings.Current.DoNotDisturb; } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2226", ex); }
                        if (!dnd)
                        {
                            if (msg.Content == "<BUZZ!!!>")
                            {
                                SoundHelper.PlayBuzz();
                                _notifyIcon.ShowBalloonTip(3000, $"BUZZ de la {senderStr}", "Ai primit un BUZZ!", ToolTipIcon.Warning);
                            }
                            else
                            {
                                SoundHelper.PlayMessage();
                                _notifyIcon.ShowBalloonTip(3000, $"Mesaj nou de la {senderStr}", msg.Content, ToolTipIcon.Info);
                            }
                        }
                        else
                        {
                            // With Do Not Disturb on, only the sound plays.
                            if (msg.Content == "<BUZZ!!!>") SoundHelper.PlayBuzz(); else SoundHelper.PlayMessage();
                        }
                    }
                }
            }
        }

        foreach (var rmsg in resp.RoomMessages)
        {
            if (!_seenMsgIds.Contains(rmsg.Id))
            {
                _seenMsgIds.Add(rmsg.Id);
                if (_isInitialSyncDone && rmsg.SenderId != _api.CurrentUser?.Id)
                {
                    var senderStr = rmsg.Sender?.DisplayName ?? rmsg.SenderId;
                    // Room messages are shown only when their room is open, matched by id or slug;
                    // messages for other rooms are marked seen without any sound.
                    if (_selectedRoom != null && (_selectedRoom.Id == rmsg.RoomId || _selectedRoom.Slug == rmsg.RoomId))
                    {
                        SoundHelper.PlayMessage();
                        _chatCanvas.AddMessage(new ChatMessageItem { Sender = senderStr, Text = rmsg.Content, Time = DateTime.TryParse(rmsg.CreatedAt, out var dt3) ? dt3 : DateTime.Now, IsSelf = false });
                        FlashWindow();
                    }
                }
            }
        }

        // Reactions are server-authoritative and change between polls without a NEW
        // message — reconcile them onto the visible bubbles every sync so a second client's
        // like shows up here too (not only a full chat reload)
        RefreshReactionsOnScreen(resp.Messages);

        if (_api.CurrentUser != null)
        {
            // Copies this user's display name, presence and status message from the synced
            // profile, so the header and status button follow changes made on other clients.
            var me = _allProfiles.FirstOrDefault(p => p.UniqueId.Equals(myUniqId, StringComparison.OrdinalIgnoreCase));
            if (me != null)
            {
                _api.CurrentUser.DisplayName = me.DisplayName;
                _api.CurrentUser.PresenceStatus = me.PresenceStatus;
                _api.CurrentUser.StatusMessage = me.StatusMessage;
                // The status box is left alone while it has focus or when the synced status
                // message is empty.
                if (!_txtStatusMessage.Focused && !string.IsNullOrEmpty(me.StatusMessage))
                    _txtStatusMessage.Text = me.StatusMessage;
            }
        }

        _pnlProfileHeader.Invalidate();

        // Set only after this sync has handled its messages, so the next sync is the first that
        // alerts.
        _isInitialSyncDone = true;
        RebuildDisplayList();
    }

    /// <summary>
    /// Builds the rows for the active tab, filtered by the search text, then refills the ListBox
    /// inside BeginUpdate/EndUpdate and reselects the open buddy or room.
    /// </summary>
    private void RebuildDisplayList()
    {
        var q = _txtSearch.Text.Trim().ToLowerInvariant();

        var items = new List<SidebarListItem>();

        if (_activeTab == "rooms")
        {
            items.Add(new SidebarListItem { IsHeader = true, Title = $"Camere chat publice ({_rooms.Count})" });
            // Rooms filter on name or description; the header counts all rooms, not only the
            // matches.
            var filteredRooms = string.IsNullOrEmpty(q) ? _rooms : _rooms.Where(r => r.Name.ToLowerInvariant().Contains(q) || r.Description.ToLowerInvariant().Contains(q)).ToList();
            foreach (var r in filteredRooms)
            {
                items.Add(new SidebarListItem { Room = r });
            }
        }
        else if (_activeTab == "recent")
        {
            // Recent conversations filter on title; the header counts the matches.
            var filteredConvs = string.IsNullOrEmpty(q) ? _conversations : _conversations.Where(c => c.Title.ToLowerInvariant().Contains(q)).ToList();
            items.Add(new SidebarListItem { IsHeader = true, Title = $"Conversații recente ({filteredConvs.Count})" });
            // With no matches, the assistant row is shown instead of an empty section.
            if (filteredConvs.Count == 0)
            {
                var bubuAi = _allProfiles.FirstOrDefault(p => p.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase))
                             ?? new UserProfile { Id = "user-callatec_ai", UniqueId = "callatec_ai", DisplayName = "Bubu AI Assistant", PresenceStatus = "online", StatusMessage = "Asistentul tău inteligent" };
                items.Add(new SidebarListItem { Profile = bubuAi });
            }
            else
            {
                var myId = _api.CurrentUser?.UniqueId ?? "";
                var myDbId = _api.CurrentUser?.Id ?? "";
                foreach (var c in filteredConvs)
                {
                    if (c.IsGroup)
                    {
                        // Group conversations show as room rows, reusing a known room with the
                        // same id or building one from the conversation title.
                        var room = _rooms.FirstOrDefault(room => room.Id == c.Id) ?? new RoomItem { Id = c.Id, Name = c.Title, Slug = c.Id, MemberCount = 50 };
                        items.Add(new SidebarListItem { Room = room });
                    }
                    else
                    {
                        // The other member is the first whose user id matches neither of this
                        // user's ids; the profile comes from that member, then the profile list,
                        // then a minimal profile made from the conversation title.
                        var otherMember = c.Members?.FirstOrDefault(m => !m.UserId.Equals(myId, StringComparison.OrdinalIgnoreCase) && !m.UserId.Equals(myDbId, StringComparison.OrdinalIgnoreCase));
                        string otherId = otherMember?.UserId ?? "";
                        var p = otherMember?.Profile ?? _allProfiles.FirstOrDefault(p => p.Id == otherId || p.UniqueId.Equals(otherId, StringComparison.OrdinalIgnoreCase));
                        if (p == null) p = new UserProfile { DisplayName = c.Title, UniqueId = otherId, PresenceStatus = "online" };
                        // Only direct conversations get an unread count.
                        items.Add(new SidebarListItem { Profile = p, Unread = CountUnread(c, myId, myDbId) });
                    }
                }
            }
        }
        else
        {
            // Friends tab: the list starts with the built-in assistant profile, then takes every
            // synced profile except this user and any unique id already present, so the built-in
            // row is kept over a synced profile with the same id.
            var filteredProfiles = new List<UserProfile>();
            string myId = _api.CurrentUser?.UniqueId ?? "";

            if (!filteredProfiles.Any(p => p.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase)))
                filteredProfiles.Add(new UserProfile { Id = "user-callatec_ai", UniqueId = "callatec_ai", DisplayName = "Bubu AI Assistant", PresenceStatus = "online", StatusMessage = "Asistentul tău inteligent" });

            foreach (var profile in _allProfiles)
            {
                if (!profile.UniqueId.Equals(myId, StringComparison.OrdinalIgnoreCase) && !filteredProfiles.Any(f => f.UniqueId.Equals(profile.UniqueId, StringComparison.OrdinalIgnoreCase)))
                    filteredProfiles.Add(profile);
            }

            if (!string.IsNullOrEmpty(q))
            {
                // The search matches display name or unique id, case-insensitively.
                filteredProfiles = filteredProfiles.Where(p => p.DisplayName.ToLowerInvariant().Contains(q) || p.UniqueId.ToLowerInvariant().Contains(q)).ToList();
            }

            if (_pendingFriendRequests.Count > 0)
            {
                items.Add(new SidebarListItem { IsHeader = true, Title = $"Cereri de prietenie ({_pendingFriendRequests.Count})" });
                foreach (var req in _pendingFriendRequests)
                {
                    var sender = _allProfiles.FirstOrDefault(p => p.Id == req.SenderId || p.UniqueId.Equals(req.SenderId, StringComparison.OrdinalIgnoreCase));
                    // Requests whose sender is not in the profile list are counted in the header
                    // but get no row.
                    if (sender != null)
                        items.Add(new SidebarListItem { Profile = sender, IsFriendRequest = true, RequestId = req.Id });
                }
            }

            // Both assistant ids go to their own section, the same ids SidebarListItem.IsAi
            // recognises.
            var aiBuddies = filteredProfiles.Where(p => p.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase) || p.UniqueId.Equals("yapbot", StringComparison.OrdinalIgnoreCase)).ToList();
            if (aiBuddies.Count > 0)
            {
                items.Add(new SidebarListItem { IsHeader = true, Title = "Asistenți inteligenți" });
                foreach (var p in aiBuddies) items.Add(new SidebarListItem { Profile = p });
            }

            // Everyone else is online unless offline or invisible; the online header always
            // appears, even at zero, while the offline section appears only when it has members.
            var orderedFriends = filteredProfiles.Where(p => !aiBuddies.Contains(p) && p.PresenceStatus != "offline" && p.PresenceStatus != "invisible").ToList();
            items.Add(new SidebarListItem { IsHeader = true, Title = $"Prieteni conectați ({orderedFriends.Count})" });
            foreach (var p in orderedFriends) items.Add(new SidebarListItem { Profile = p });

            var orderedOffline = filteredProfiles.Where(p => !aiBuddies.Contains(p) && (p.PresenceStatus == "offline" || p.PresenceStatus == "invisible")).ToList();
            if (orderedOffline.Count > 0)
            {
                items.Add(new SidebarListItem { IsHeader = true, Title = $"Deconectați ({orderedOffline.Count})" });
                foreach (var p in orderedOffline) items.Add(new SidebarListItem { Profile = p });
            }
        }

        _displayItems = items;

        // BeginUpdate holds repainting while Items is cleared and refilled; the ListBox items are
        // the same objects as in _displayItems.
        _lstSidebar.BeginUpdate();
        _lstSidebar.Items.Clear();
        int selectedIdx = -1;
        for (int i = 0; i < _displayItems.Count; i++)
        {
            var item = _displayItems[i];
            _lstSidebar.Items.Add(item);
            // A later match wins, so when a contact appears in more than one section the lowest
            // row is selected.
            if (_selectedBuddy != null && item.Profile?.UniqueId == _selectedBuddy.UniqueId) selectedIdx = i;
            if (_selectedRoom != null && item.Room?.Id == _selectedRoom.Id) selectedIdx = i;
        }
        if (selectedIdx >= 0 && selectedIdx < _lstSidebar.Items.Count)
            _lstSidebar.SelectedIndex = selectedIdx;
        _lstSidebar.EndUpdate();
        _lstSidebar.Invalidate();
    }

    /// <summary>Unread = incoming messages in this conversation after my last "seen" timestamp.</summary>
    private int CountUnread(ConversationItem conv, string myId, string myDbId)
    {
        // Counts incoming messages in this conversation that this user's member record has not
        // read; no member record or no LastReadAt gives 0.
        var me = conv.Members?.FirstOrDefault(m => m.UserId.Equals(myId, StringComparison.OrdinalIgnoreCase) || m.UserId.Equals(myDbId, StringComparison.OrdinalIgnoreCase));
        if (me == null || !me.LastReadAt.HasValue) return 0;

        int count = 0;
        foreach (var m in _allMessages)
        {
            if (m.ConversationId != conv.Id) continue;
            // This user's own messages never count.
            if ((m.SenderId.Equals(myId, StringComparison.OrdinalIgnoreCase) || m.SenderId.Equals(myDbId, StringComparison.OrdinalIgnoreCase))) continue;
            // Timestamps are parsed culture-invariantly, keeping any offset or UTC mark;
            // unparseable ones are skipped.
            if (!DateTime.TryParse(m.CreatedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) continue;
            // A message counts when the member record's HasRead returns false for its time.
            if (!me.HasRead(dt)) count++;
        }
        return count;
    }

    /// <summary>
    /// Brings the window back from the tray or a minimised state; errors go to Caught.Note.
    /// </summary>
    private void RestoreWindow()
    {
        if (IsDisposed) return;
        try
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
            Focus();
        }
        catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2451", ex); }
    }

    /// <summary>
    /// Stops polling, hides the tray icon, closes this form and opens a new login window.
    /// </summary>
    private void SignOut()
    {
        _syncTimer.Stop();
        if (_notifyIcon != null) _notifyIcon.Visible = false;
        Close();
        var login = new LoginForm();
        login.Show();
    }

    /// <summary>
    /// Hides this window for the buddy list, which runs its own sync, tray icon and call watcher, so
    /// this one stops them, as SignOut does.
    /// </summary>
    private void HideForOtherMainWindow()
    {
        _syncTimer.Stop();
        if (_notifyIcon != null) _notifyIcon.Visible = false;
        try { _callWatcher?.Dispose(); } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:HideForOtherMainWindow", ex); }
        Hide();
    }

    /// <summary>
    /// Reapplies the theme after a settings change, or hands over to the buddy list in classic
    /// mode. It returns early when this form is disposed or hidden, and re-posts itself to the UI
    /// thread when raised from another thread.
    /// </summary>
    private void OnGlobalSettingsChanged()
    {
        // A form hidden by a mode switch stays subscribed to the static event; only the shown one acts.
        if (IsDisposed || !Visible) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(OnGlobalSettingsChanged));
            return;
        }

        // Classic mode: the buddy list opens and this form hides; closing the buddy list closes
        // this one.
        if (AppSettings.Current.UiMode == "classic")
        {
            var classicBuddyList = new BuddyListForm(_api);
            classicBuddyList.FormClosed += (_, __) => Close();
            HideForOtherMainWindow();
            classicBuddyList.Show();
            return;
        }

        // Otherwise the containers, text boxes and menu take the current Theme colours; the menu
        // also gets a new renderer.
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;

        if (_pnlSidebar != null) _pnlSidebar.BackColor = Theme.BgDark;
        if (_pnlProfileHeader != null) _pnlProfileHeader.BackColor = Theme.BgCard;
        if (_storyBar != null) { _storyBar.BackColor = Theme.BgDark; _storyBar.Invalidate(); }
        if (_pnlMain != null) _pnlMain.BackColor = Theme.BgDark;
        if (_pnlWelcome != null) _pnlWelcome.BackColor = Theme.BgDark;
        if (_pnlChatView != null) _pnlChatView.BackColor = Theme.BgDark;
        if (_pnlChatHeader != null) _pnlChatHeader.BackColor = Theme.BgCard;
        if (_pnlBottom != null) _pnlBottom.BackColor = Theme.BgCard;
        if (_pnlInputWrapper != null) _pnlInputWrapper.BackColor = Theme.BgCardInput;

        if (_lstSidebar != null) _lstSidebar.BackColor = Theme.BgCard;

        if (_txtSearch != null) { _txtSearch.BackColor = Theme.BgCardInput; _txtSearch.ForeColor = Theme.TextWhite; }
        if (_txtStatusMessage != null) { _txtStatusMessage.BackColor = Theme.BgCardInput; _txtStatusMessage.ForeColor = Theme.TextWhite; }
        if (_txtInput != null) { _txtInput.BackColor = Theme.BgCardInput; _txtInput.ForeColor = Theme.TextWhite; }

        if (MainMenuStrip != null) { MainMenuStrip.BackColor = Theme.BgCard; MainMenuStrip.ForeColor = Theme.TextWhite; MainMenuStrip.Renderer = new ModernDarkMenuRenderer(); MainMenuStrip.Invalidate(); }

        // SwitchTab reapplies the tab colours and rebuilds the list; the canvas reloads with the
        // new colours.
        SwitchTab(_activeTab);
        _chatCanvas?.Reload();

        _pnlSidebar?.Invalidate(true);
        _lstSidebar?.Invalidate(true);
        _pnlProfileHeader?.Invalidate(true);
        _pnlChatHeader?.Invalidate(true);
        _pnlBottom?.Invalidate(true);
        Invalidate(true);
    }

    /// <summary>
    /// Releases the call watcher, window icon, timers and tray icon; failures disposing the watcher
    /// or icon are handed to Caught.Note so the rest still runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { _callWatcher?.Dispose(); } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2514", ex); }
            try { Icon?.Dispose(); } catch (Exception ex) { Caught.Note("MainDashboardForm.cs:2515", ex); }
            _syncTimer?.Stop();
            _syncTimer?.Dispose();
            _shakeTimer?.Dispose();
            // The tray icon is hidden before disposal so its entry leaves the notification area.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    // Internal structure for list items
    private class SidebarListItem
    {
        /// <summary>
        /// A header row sets IsHeader and Title; every other row carries exactly one of Room or
        /// Profile.
        /// </summary>
        public bool IsHeader { get; set; }
        public string Title { get; set; } = "";
        public UserProfile? Profile { get; set; }
        public RoomItem? Room { get; set; }
        /// <summary>
        /// Both the callatec_ai and yapbot unique ids count as AI, case-insensitively. The same rule
        /// is used for the sidebar's AI section.
        /// </summary>
        public bool IsAi => Profile != null && (Profile.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase) || Profile.UniqueId.Equals("yapbot", StringComparison.OrdinalIgnoreCase));
        public bool IsFriendRequest { get; set; }
        /// <summary>
        /// Friend request id passed to AcceptFriendRequestAsync; empty on other rows.
        /// </summary>
        public string RequestId { get; set; } = "";
        /// <summary>
        /// Unread count drawn as a badge; set only in the Recent tab and zeroed after the chat is
        /// opened and marked read.
        /// </summary>
        public int Unread { get; set; }
    }
}
