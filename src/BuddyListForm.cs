/*
 * Runs the classic contact-list main window: a menu bar, a header with the user's avatar, presence
 * dot and editable status text, a search box, an owner-drawn contact list, a footer of action
 * buttons and a tray icon. A timer calls PerformSync every 1.6 seconds. Each sync replaces the
 * cached profiles, conversations and pending friend requests, plays a sound and shows a balloon
 * for messages not seen before, then hands off to RebuildDisplayList, which flattens the cache
 * into ListItem rows. The ListBox holds only row indexes, so measuring, drawing and every click
 * handler read _displayItems by index. Before switching to the dashboard or signing out, the
 * window stops its call watcher, timer and tray icon, and only then hides or closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace GalriTro
{
    /// <summary>
    /// The window's state has two layers: server data cached in the profile, conversation and
    /// request lists, and the UI rows derived from them. The cached lists change only in
    /// PerformSync. The rows change only in RebuildDisplayList.
    /// </summary>
    public class BuddyListForm : Form
    {
        /// <summary>
        /// One client shared by this window and every child form it opens. It supplies the current
        /// user, the base URL, the token and all server calls.
        /// </summary>
        private readonly ApiClient _api;
        private ListBox _lstContacts;
        private Label _lblEmpty;
        private Panel _pnlHeader;
        private TextBox _txtStatusMessage;
        private TextBox _txtSearch;
        private Button _btnStatusMenu;
        /// <summary>
        /// Resolves to the Windows Forms timer, because no other Timer namespace is imported. Its
        /// Tick runs on the UI thread, so the sync it starts can touch controls directly.
        /// </summary>
        private Timer _syncTimer;
        private NotifyIcon _notifyIcon;

        /// <summary>
        /// Stays false until the first successful sync has finished. Messages in that first batch
        /// are only marked as seen, so existing history does not set off a burst of sounds and
        /// balloons.
        /// </summary>
        private bool _isInitialSyncDone = false;
        private SseCallWatcher? _callWatcher;
        /// <summary>
        /// Read and set only by the timer tick. If a sync started by the timer is still awaiting
        /// the server, the next tick is skipped instead of starting a second sync.
        /// </summary>
        private bool _syncing = false;
        /// <summary>
        /// Keyed by the contact's UniqueId with the default case-sensitive comparer. Each entry is
        /// removed when its ChatForm closes.
        /// </summary>
        private readonly Dictionary<string, ChatForm> _openChats = new();
        /// <summary>
        /// Every message id from any sync is added once and kept for the window's lifetime. A
        /// message is therefore announced at most once, however many syncs return it.
        /// </summary>
        private readonly HashSet<string> _seenMsgIds = new();

        /// <summary>
        /// These three lists are replaced as whole objects by each successful PerformSync. Nothing
        /// edits them in place.
        /// </summary>
        private List<UserProfile> _allProfiles = new();
        private List<ConversationItem> _conversations = new();
        private List<FriendRequestItem> _pendingFriendRequests = new();

        /// <summary>
        /// One visual row. A row is either a header with only Title set, or a contact row with
        /// Profile set. A friend-request row also has IsFriendRequest set and carries the RequestId
        /// to accept.
        /// </summary>
        private class ListItem
        {
            public bool IsHeader { get; set; }
            public string Title { get; set; } = "";
            public UserProfile? Profile { get; set; }
            /// <summary>
            /// Either of the two ids counts, ignoring case. The flag selects the AI badge, the
            /// avatar variant and the "online acum" subline, and it hides the block option in the
            /// context menu.
            /// </summary>
            public bool IsAi => Profile != null && (Profile.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase) || Profile.UniqueId.Equals("yapbot", StringComparison.OrdinalIgnoreCase));
            public bool IsFriendRequest { get; set; }
            public string RequestId { get; set; } = "";
        }

        /// <summary>
        /// Rows that the ListBox indexes into. The ListBox items are only the integers 0 to n-1, so
        /// this list and the ListBox item count must always be rebuilt together.
        /// </summary>
        private List<ListItem> _displayItems = new();
        /// <summary>
        /// Holds -1 when the pointer is over no row. DrawItem compares each row index against it to
        /// paint the hover tint.
        /// </summary>
        private int _hoveredIndex = -1;

        /// <summary>
        /// Builds every control before subscribing to the static SettingsChanged event. Because
        /// that event is static, Dispose has to unsubscribe, or the event would keep this form
        /// reachable.
        /// </summary>
        public BuddyListForm(ApiClient api)
        {
            _api = api;
            InitializeUi();
            SettingsForm.SettingsChanged += OnGlobalSettingsChanged;
        }

        private void InitializeUi()
        {
            // With no current user the title ends in "Messenger".
            this.Text = $"HEY! Bubu - {_api.CurrentUser?.DisplayName ?? "Messenger"}";
            this.Size = new Size(320, 680);
            this.MinimumSize = new Size(260, 450);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9f);
            this.BackColor = Theme.BgDark;
            this.ForeColor = Theme.TextWhite;
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
            // Double buffering and full repaint on resize keep the custom-painted header, panels
            // and list from flickering while the window is resized.
            this.SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // KeyPreview lets the form see the shortcuts below before the focused child control
            // does, so Ctrl+F, Ctrl+H, Ctrl+G and F5 work even while a text box has focus.
            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.F)
                {
                    // Suppressing the key press keeps the shortcut's character or beep from
                    // reaching the focused text box.
                    e.SuppressKeyPress = true;
                    _txtSearch.Focus();
                    _txtSearch.SelectAll();
                }
                else if (e.Control && e.KeyCode == Keys.H)
                {
                    e.SuppressKeyPress = true;
                    new MessageArchiveForm(_api).Show();
                }
                else if (e.Control && e.KeyCode == Keys.G)
                {
                    e.SuppressKeyPress = true;
                    // The group form receives the profile list held at this moment and a callback
                    // that resyncs, so a newly created group appears without waiting for the
                    // timer.
                    var groupForm = new CreateGroupForm(_api, _allProfiles, async () => await PerformSync());
                    groupForm.ShowDialog(this);
                }
                else if (e.KeyCode == Keys.F5)
                {
                    e.SuppressKeyPress = true;
                    // The sync starts without being awaited, so the key handler returns at once.
                    // This path does not check _syncing.
                    _ = PerformSync();
                }
            };

            // Set window icon
            try
            {
                // The window icon is read from the application folder. If the file is missing the
                // default icon stays, and a load error is logged and otherwise ignored.
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(icoPath))
                {
                    this.Icon = new Icon(icoPath);
                }
            }
            catch (Exception ex)
            {
                Caught.Note("BuddyListForm.cs:90", ex);
            }

            // ==============================================================
            // MODERN CUSTOM CLASSIC MENU BAR (Messenger / Contacte / Ajutor)
            // ==============================================================
            var menuStrip = new MenuStrip();
            menuStrip.BackColor = Theme.BgCard;
            menuStrip.ForeColor = Theme.TextWhite;
            menuStrip.Font = new Font("Segoe UI", 9f);
            // The same dark renderer draws this menu bar and the context menus built later.
            menuStrip.Renderer = new ModernDarkMenuRenderer();

            // 1. Messenger
            var menuMessenger = new ToolStripMenuItem("&Messenger");
            var menuStatus = new ToolStripMenuItem("&Starea mea");
            // Each presence entry calls ChangeStatus, which updates the server, repaints the
            // header and resyncs. "Invizibil" sends "offline".
            menuStatus.DropDownItems.Add("Online (Disponibil)", null, async (_, _) => await ChangeStatus("online"));
            menuStatus.DropDownItems.Add("Plecat (Away)", null, async (_, _) => await ChangeStatus("away"));
            menuStatus.DropDownItems.Add("Ocupat (Busy)", null, async (_, _) => await ChangeStatus("busy"));
            menuStatus.DropDownItems.Add("Invizibil (Invisible)", null, async (_, _) => await ChangeStatus("offline"));

            // The profile editor is modal, and its callback resyncs so the edited name and status
            // reach the header and list.
            var menuEditProfile = new ToolStripMenuItem("&Editează Profilul Meu...", null, (_, _) =>
            {
                var profForm = new EditProfileForm(_api, async () => await PerformSync());
                profForm.ShowDialog(this);
            });

            var menuArchive = new ToolStripMenuItem("&Arhivă Mesaje...", null, (_, _) =>
            {
                new MessageArchiveForm(_api).Show();
            });

            var menuSettings = new ToolStripMenuItem("&Setări & Preferințe...", null, (_, _) =>
            {
                var setForm = new SettingsForm(_api, () =>
                {
                    // Runs after the settings dialog reports a change. If the mode is now
                    // "dashboard" and this window is showing, the dashboard replaces it. Otherwise
                    // only a repaint is needed, because painted parts read Theme colors at draw
                    // time.
                    if (AppSettings.Current.UiMode == "dashboard" && Visible)
                    {
                        var newForm = new MainDashboardForm(_api);
                        // This window is only hidden, not closed, so closing the dashboard must
                        // also close it.
                        newForm.FormClosed += (_, _) => this.Close();
                        HideForOtherMainWindow();
                        newForm.Show();
                    }
                    else
                    {
                        // reapply classic theming
                        this.Invalidate(true);
                    }
                });
                setForm.ShowDialog(this);
            });

            var menuSwitchDash = new ToolStripMenuItem("&Schimbă în Dashboard All-in-One...", null, (_, _) =>
            {
                // The choice is stored in settings and saved before the dashboard opens. The
                // dashboard is then the active mode for later starts as well as now.
                AppSettings.Current.UiMode = "dashboard";
                AppSettings.Current.Save();
                var df = new MainDashboardForm(_api);
                df.FormClosed += (_, _) => this.Close();
                HideForOtherMainWindow();
                df.Show();
            });

            // SignOut stops background work, closes this window and opens a fresh login form.
            var menuLogout = new ToolStripMenuItem("&Deconectare", null, (_, _) => SignOut());
            var menuExit = new ToolStripMenuItem("&Ieșire", null, (_, _) => Application.Exit());

            menuMessenger.DropDownItems.Add(menuStatus);
            menuMessenger.DropDownItems.Add(new ToolStripSeparator());
            menuMessenger.DropDownItems.Add(menuEditProfile);
            menuMessenger.DropDownItems.Add(menuArchive);
            menuMessenger.DropDownItems.Add(menuSettings);
            menuMessenger.DropDownItems.Add(new ToolStripSeparator());
            menuMessenger.DropDownItems.Add(menuSwitchDash);
            menuMessenger.DropDownItems.Add(new ToolStripSeparator());
            menuMessenger.DropDownItems.Add(menuLogout);
            menuMessenger.DropDownItems.Add(menuExit);

            // 2. Contacte
            var menuContacts = new ToolStripMenuItem("&Contacte");
            menuContacts.DropDownItems.Add("&Adaugă contact nou...", null, (_, _) => PromptAddContact());
            menuContacts.DropDownItems.Add("&Creează grup nou...", null, (_, _) =>
            {
                var groupForm = new CreateGroupForm(_api, _allProfiles, async () => await PerformSync());
                groupForm.ShowDialog(this);
            });
            menuContacts.DropDownItems.Add("&Invită un prieten...", null, (_, _) =>
            {
                new InviteFriendsForm(_api).ShowDialog(this);
            });
            menuContacts.DropDownItems.Add(new ToolStripSeparator());
            menuContacts.DropDownItems.Add("&Reîmprospătare listă", null, async (_, _) => await PerformSync());

            // 3. Ajutor
            var menuHelp = new ToolStripMenuItem("&Ajutor");
            menuHelp.DropDownItems.Add("&Despre Hey! Bubu", null, (_, _) =>
            {
                // The About box shows the server base URL the client is currently using.
                MessageBox.Show($"HEY! Bubu Instant Messenger\nVersiune Nativă Windows C#\n\nServer VPS: {_api.BaseUrl}\nDesign: Glass & Glow Retro-Modern", "Despre Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });

            menuStrip.Items.Add(menuMessenger);
            menuStrip.Items.Add(menuContacts);
            menuStrip.Items.Add(menuHelp);
            this.MainMenuStrip = menuStrip;
            // The menu strip is added first but docked last unless moved. The SendToBack call near
            // the end of InitializeUi corrects this.
            this.Controls.Add(menuStrip);

            // ==============================================================
            // PREMIUM PROFILE HEADER
            // ==============================================================
            _pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                // The anchored status button and box below are placed from the form's width, so the
                // panel starts that wide (a new Panel is 200 wide, which pushed them off the edge).
                Width = this.ClientSize.Width,
                Height = 100,
                BackColor = Theme.BgCard,
                Padding = new Padding(12, 10, 12, 10)
            };
            // The header is fully custom-painted, so double buffering prevents flicker when it is
            // invalidated on every resize or status change.
            Theme.EnableDoubleBuffering(_pnlHeader);
            // The avatar, display name, @UniqueId and bottom separator are all drawn in
            // PnlHeader_Paint, not by child controls.
            _pnlHeader.Paint += PnlHeader_Paint;

            // Header dropdown button
            _btnStatusMenu = new Button
            {
                Location = new Point(this.ClientSize.Width - 38, 14),
                Size = new Size(28, 24),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextSecondary,
                Cursor = Cursors.Hand
            };
            // Removing the flat border leaves only the custom paint below visible.
            _btnStatusMenu.FlatAppearance.BorderSize = 0;
            // Draws an 8×8 presence dot at (4,8) colored from the current user's presence, then a
            // chevron glyph at (15,6). Any value other than away, busy or offline, including a
            // missing user, gets the online color.
            _btnStatusMenu.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.SetHighQuality(g);
                var presence = _api.CurrentUser?.PresenceStatus ?? "online";
                Color statusColor = presence switch
                {
                    "away" => Theme.StatusAway,
                    "busy" => Theme.StatusBusy,
                    "offline" => Theme.StatusOffline,
                    _ => Theme.StatusOnline
                };
                using (var brush = new SolidBrush(statusColor))
                {
                    g.FillEllipse(brush, 4, 8, 8, 8);
                }
                using (var iFont = Icons.IconFontOf(8.5f))
                using (var arrowBrush = new SolidBrush(Theme.TextSecondary))
                {
                    g.DrawString(Icons.ChevronDown, iFont, arrowBrush, 15, 6);
                }
            };
            // A new context menu is built on each click and opened directly under the button, at
            // offset (0, button height).
            _btnStatusMenu.Click += (_, _) =>
            {
                var menu = new ContextMenuStrip();
                menu.Renderer = new ModernDarkMenuRenderer();
                menu.Items.Add("Online (Disponibil)", null, async (_, _) => await ChangeStatus("online"));
                menu.Items.Add("Plecat (Away)", null, async (_, _) => await ChangeStatus("away"));
                menu.Items.Add("Ocupat (Busy)", null, async (_, _) => await ChangeStatus("busy"));
                // As in the menu bar, "Invizibil" sends "offline", which RebuildDisplayList also
                // treats as offline.
                menu.Items.Add("Invizibil (Offline)", null, async (_, _) => await ChangeStatus("offline"));
                menu.Show(_btnStatusMenu, new Point(0, _btnStatusMenu.Height));
            };

            // Text status message input box with pill frame
            var pnlStatusInput = new Panel
            {
                Location = new Point(12, 58),
                Size = new Size(this.ClientSize.Width - 24, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(8, 5, 8, 4),
                BackColor = Theme.BgCardInput
            };
            // The border is drawn inside a rectangle one pixel smaller than the panel, so its
            // right and bottom edges stay visible. Corners are rounded with radius 8.
            pnlStatusInput.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.SetHighQuality(g);
                using var borderPen = new Pen(Theme.BorderSubtle);
                Theme.DrawRoundedRect(g, borderPen, new Rectangle(0, 0, pnlStatusInput.Width - 1, pnlStatusInput.Height - 1), 8);
            };

            // With no saved status message the box shows a default text instead. Pressing Enter or
            // leaving the box then sends that default text as the status.
            _txtStatusMessage = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5f),
                BackColor = Theme.BgCardInput,
                ForeColor = Theme.TextWhite,
                BorderStyle = BorderStyle.None,
                Text = string.IsNullOrEmpty(_api.CurrentUser?.StatusMessage) ? "Disponibil pe Hey! Bubu" : _api.CurrentUser.StatusMessage
            };
            // Enter saves the status text and moves focus to the contact list. Suppressing the key
            // press stops the single-line box from beeping.
            _txtStatusMessage.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    // Only the message changes here. The presence is resent unchanged, with
                    // "online" when there is no current user.
                    await _api.UpdatePresenceAsync(_api.CurrentUser?.PresenceStatus ?? "online", _txtStatusMessage.Text.Trim());
                    _lstContacts.Focus();
                }
            };
            // Leaving the box also saves, so an edit is stored even when the user clicks elsewhere
            // without pressing Enter.
            _txtStatusMessage.Leave += async (_, _) =>
            {
                await _api.UpdatePresenceAsync(_api.CurrentUser?.PresenceStatus ?? "online", _txtStatusMessage.Text.Trim());
            };
            pnlStatusInput.Controls.Add(_txtStatusMessage);

            // The button and the status box are anchored to the right, which is why the header
            // panel starts at the form's width.
            _pnlHeader.Controls.Add(_btnStatusMenu);
            _pnlHeader.Controls.Add(pnlStatusInput);

            // ==============================================================
            // SEARCH BAR PILL
            // ==============================================================
            var pnlSearch = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Theme.BgDark,
                Padding = new Padding(12, 6, 12, 6)
            };

            // The 26-pixel left padding keeps the text box clear of the search glyph painted at x
            // = 8.
            var pnlSearchInner = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(26, 6, 10, 4),
                BackColor = Theme.BgCardInput
            };

            // Draws a rounded border with radius 10 and a search glyph centered vertically. For
            // example, the 44-pixel outer panel minus 6 + 6 padding leaves a 32-pixel inner panel,
            // so the glyph is drawn at y = (32 − 16) / 2 = 8.
            pnlSearchInner.Paint += (s, e) =>
            {
                var g = e.Graphics;
                Theme.SetHighQuality(g);
                using var borderPen = new Pen(Theme.BorderSubtle);
                Theme.DrawRoundedRect(g, borderPen, new Rectangle(0, 0, pnlSearchInner.Width - 1, pnlSearchInner.Height - 1), 10);

                // Search icon
                using var iFont = Icons.IconFontOf(9.5f);
                using var iBrush = new SolidBrush(Theme.TextMuted);
                g.DrawString(Icons.Search, iFont, iBrush, 8, (pnlSearchInner.Height - 16) / 2);
            };

            // The placeholder is shown only while the box is empty. Setting it does not raise
            // TextChanged.
            _txtSearch = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9f),
                BackColor = Theme.BgCardInput,
                ForeColor = Theme.TextWhite,
                BorderStyle = BorderStyle.None,
                PlaceholderText = "Caută un prieten..."
            };
            // Each keystroke refilters the cached profiles locally. No server call is made.
            _txtSearch.TextChanged += (_, _) => RebuildDisplayList();

            pnlSearchInner.Controls.Add(_txtSearch);
            pnlSearch.Controls.Add(pnlSearchInner);

            // ==============================================================
            // MODERN CONTACT LIST & EMPTY STATE LABEL
            // ==============================================================
            _lstContacts = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.BgDark,
                ForeColor = Theme.TextWhite,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawVariable,
                IntegralHeight = false
            };
            // The list is owner-drawn with hover tints and badges, so double buffering avoids
            // flicker on the frequent invalidations.
            Theme.EnableDoubleBuffering(_lstContacts);

            // The empty-state label shares the list's fill area. UpdateEmptyState shows it and
            // brings it in front when there are no contact rows to show.
            _lblEmpty = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ForeColor = Theme.TextMuted,
                TextAlign = ContentAlignment.TopCenter,
                Padding = new Padding(24, 60, 24, 0),
                Visible = false,
                Text = "Niciun contact inca.\r\n\r\nAdauga un prieten cu butonul\r\n\"+ Adaugă\" de mai jos."
            };
            // The label is added before the list so it starts behind it. It becomes visible on top
            // only when brought to the front.
            this.Controls.Add(_lblEmpty);

            // OwnerDrawVariable makes the ListBox ask MeasureItem for each row's height, so
            // headers and contacts can differ in height.
            _lstContacts.MeasureItem += LstContacts_MeasureItem;
            _lstContacts.DrawItem += LstContacts_DrawItem;
            _lstContacts.DoubleClick += LstContacts_DoubleClick;
            _lstContacts.MouseDown += LstContacts_MouseDown;
            // Tracks the row under the pointer. IndexFromPoint returns -1 below the last row. The
            // list is repainted only when the row changes, not on every mouse move.
            _lstContacts.MouseMove += (_, e) =>
            {
                int idx = _lstContacts.IndexFromPoint(e.Location);
                if (idx != _hoveredIndex)
                {
                    _hoveredIndex = idx;
                    _lstContacts.Invalidate();
                }
            };
            // Clearing the hover when the pointer leaves removes the last row's tint.
            _lstContacts.MouseLeave += (_, _) =>
            {
                _hoveredIndex = -1;
                _lstContacts.Invalidate();
            };

            // ==============================================================
            // FOOTER BUTTONS
            // ==============================================================
            var pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                BackColor = Theme.BgCard
            };
            // Draws a one-pixel separator along the top edge of the footer.
            pnlBottom.Paint += (s, e) =>
            {
                using var pen = new Pen(Theme.BorderSubtle);
                e.Graphics.DrawLine(pen, 0, 0, pnlBottom.Width, 0);
            };

            // The buttons sit in a row with 4-pixel gaps: 10 + 84 + 4 = 98 for Chat, then 98 + 76
            // + 4 = 178 for Settings.
            var btnAddMain = IconButton.Create(Icons.Add, "Adaugă", 84, 28);
            btnAddMain.Primary = true;
            btnAddMain.Location = new Point(10, 7);
            btnAddMain.Click += (_, _) => PromptAddContact();

            var btnChatMain = IconButton.Create(Icons.Chat, "Chat", 76, 28);
            btnChatMain.CustomBg = Theme.BgCardInput;
            btnChatMain.Location = new Point(98, 7);
            // Opens a chat with whichever row is selected. Headers are ignored.
            btnChatMain.Click += (_, _) => OpenSelectedContactChat();

            var btnSettingsMain = IconButton.Create(Icons.Settings, "Setări", 76, 28);
            btnSettingsMain.CustomBg = Theme.BgCardInput;
            btnSettingsMain.Location = new Point(178, 7);
            // Uses the same settings callback as the menu entry: switch to the dashboard when that
            // mode is chosen, otherwise repaint in place.
            btnSettingsMain.Click += (_, _) =>
            {
                var setForm = new SettingsForm(_api, () =>
                {
                    if (AppSettings.Current.UiMode == "dashboard" && Visible)
                    {
                        var newForm = new MainDashboardForm(_api);
                        newForm.FormClosed += (_, _) => this.Close();
                        HideForOtherMainWindow();
                        newForm.Show();
                    }
                    else
                    {
                        // reapply classic theming
                        this.Invalidate(true);
                    }
                });
                setForm.ShowDialog(this);
            };

            pnlBottom.Controls.Add(btnAddMain);
            pnlBottom.Controls.Add(btnChatMain);
            pnlBottom.Controls.Add(btnSettingsMain);

            // ==============================================================
            // TRAY MINIMIZE ENGINE
            // ==============================================================
            _notifyIcon = new NotifyIcon
            {
                Text = "HEY! Bubu",
                Visible = true
            };
            // The tray icon uses the same icon file. Without it the NotifyIcon has no image, and
            // errors are only logged.
            try
            {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(icoPath))
                {
                    _notifyIcon.Icon = new Icon(icoPath);
                }
            }
            catch (Exception ex)
            {
                Caught.Note("BuddyListForm.cs:405", ex);
            }

            // The tray menu can reopen the window even after it has been hidden.
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Deschide Hey! Bubu", null, (_, _) => RestoreWindow());
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Ieșire", null, (_, _) => Application.Exit());
            _notifyIcon.ContextMenuStrip = trayMenu;
            // Double-clicking the tray icon also restores the window.
            _notifyIcon.DoubleClick += (_, _) => RestoreWindow();

            // Assemble window elements in proper Docking Order
            this.Controls.Add(_lstContacts); // Fill
            // Later-added controls are docked earlier. The header, added last, takes the top edge
            // first, the search bar docks under it, the footer takes the bottom, and the list
            // fills what remains.
            this.Controls.Add(pnlBottom); // Bottom
            this.Controls.Add(pnlSearch); // Top
            this.Controls.Add(_pnlHeader); // Top
            // The menu bar, added first, would be docked last, over the top rows of the list;
            // docked first it spans the top of the window.
            menuStrip.SendToBack();

            // Initialize 1.6 second polling sync loop
            _syncTimer = new Timer { Interval = 1600 };
            // The tick runs on the UI thread, so a plain bool is enough to skip overlapping syncs.
            // The finally clears the flag even when PerformSync throws, so later ticks still run.
            _syncTimer.Tick += async (_, _) =>
            {
                if (_syncing) return;
                _syncing = true;
                try
                {
                    await PerformSync();
                }
                finally
                {
                    _syncing = false;
                }
            };
            // Polling starts while the form is still being built. The first tick can therefore
            // come before OnShown runs its own sync.
            _syncTimer.Start();
        }

        private void PnlHeader_Paint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);

            // Draw profile avatar
            var avatarRect = new Rectangle(12, 10, 40, 40);
            // With no current user the avatar falls back to the name "Me" and the online presence.
            Theme.DrawAvatar(g, avatarRect, _api.CurrentUser?.DisplayName ?? "Me", _api.CurrentUser?.PresenceStatus ?? "online");

            // Draw display name
            using var nameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            using var nameBrush = new SolidBrush(Theme.TextWhite);
            g.DrawString(_api.CurrentUser?.DisplayName ?? "Utilizator", nameFont, nameBrush, 60, 11);

            // Draw UID
            using var uidFont = new Font("Segoe UI", 8.5f);
            using var uidBrush = new SolidBrush(Theme.TextSecondary);
            string uid = _api.CurrentUser?.UniqueId ?? "";
            // An empty UniqueId draws nothing, rather than a lone "@".
            if (uid.Length > 0)
            {
                g.DrawString($"@{uid}", uidFont, uidBrush, 60, 31);
            }

            // Draw separator line below header
            using var penBorder = new Pen(Theme.BorderSubtle);
            // The separator uses the panel's last pixel row, Height − 1, so it stays visible at
            // the bottom edge.
            g.DrawLine(penBorder, 0, _pnlHeader.Height - 1, _pnlHeader.Width, _pnlHeader.Height - 1);
        }

        /// <summary>
        /// Shows the label when no row is a contact row. With an empty search the AI row added in
        /// RebuildDisplayList is always present, so this happens when a search matches no one. A
        /// friend-request header whose senders are missing from the profile cache also counts as
        /// empty.
        /// </summary>
        private void UpdateEmptyState()
        {
            // Guards against calls made before the label has been created.
            if (_lblEmpty == null) return;
            
            bool showEmpty = _displayItems.Count == 0 || _displayItems.All(i => i.IsHeader);
            _lblEmpty.Visible = showEmpty;
            if (showEmpty)
            {
                // Bringing the label to the front places it above the list in z-order, so it
                // covers the list's area.
                _lblEmpty.BringToFront();
            }
        }

        /// <summary>
        /// Headers are 28 pixels high and contacts 52. An index outside _displayItems keeps the
        /// ListBox's default height.
        /// </summary>
        private void LstContacts_MeasureItem(object? sender, MeasureItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _displayItems.Count) return;
            var item = _displayItems[e.Index];
            e.ItemHeight = item.IsHeader ? 28 : 52;
        }

        /// <summary>
        /// Header rows get a flat background and a bold muted title. Contact rows get a selection
        /// or hover tint, an avatar, the name, an optional AI badge, and either a friend-request
        /// line or a status line.
        /// </summary>
        private void LstContacts_DrawItem(object? sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _displayItems.Count) return;
            var g = e.Graphics;
            Theme.SetHighQuality(g);

            var item = _displayItems[e.Index];
            var rect = e.Bounds;

            // Headers never show selection or hover, because this branch paints them and returns
            // first.
            if (item.IsHeader)
            {
                using (var bgBrush = new SolidBrush(Theme.BgDark))
                {
                    g.FillRectangle(bgBrush, rect);
                }
                using var headerFont = new Font("Segoe UI", 9f, FontStyle.Bold);
                using var txtBrush = new SolidBrush(Theme.TextMuted);
                g.DrawString(item.Title, headerFont, txtBrush, rect.X + 14, rect.Y + 7);
                return;
            }

            bool isHovered = e.Index == _hoveredIndex;
            // The selected state comes from the ListBox itself, while the hover state comes from
            // _hoveredIndex.
            bool isSelected = (e.State & DrawItemState.Selected) != 0;

            // Draw elegant rounded purple tinted rect around selected/hovered items
            if (isSelected)
            {
                // Selection takes precedence over hover. The tint is inset 8 pixels on each side
                // and 2 pixels top and bottom, so a 52-pixel row gets a 48-pixel rounded
                // rectangle. Selection uses alpha 50, hover uses 24.
                using (var selBrush = new SolidBrush(Color.FromArgb(50, 124, 58, 237)))
                {
                    Theme.FillRoundedRect(g, selBrush, new Rectangle(rect.X + 8, rect.Y + 2, rect.Width - 16, rect.Height - 4), 10);
                    using (var selPen = new Pen(Theme.PurpleLight, 1.2f))
                    {
                        Theme.DrawRoundedRect(g, selPen, new Rectangle(rect.X + 8, rect.Y + 2, rect.Width - 16, rect.Height - 4), 10);
                    }
                }
            }
            else if (isHovered)
            {
                using (var hovBrush = new SolidBrush(Color.FromArgb(24, 124, 58, 237)))
                {
                    Theme.FillRoundedRect(g, hovBrush, new Rectangle(rect.X + 8, rect.Y + 2, rect.Width - 16, rect.Height - 4), 10);
                    using (var hovPen = new Pen(Theme.BorderLight, 1f))
                    {
                        Theme.DrawRoundedRect(g, hovPen, new Rectangle(rect.X + 8, rect.Y + 2, rect.Width - 16, rect.Height - 4), 10);
                    }
                }
            }
            else
            {
                // An unhighlighted row is refilled with the plain background so a previous
                // highlight is erased.
                using (var bgBrush = new SolidBrush(Theme.BgDark))
                {
                    g.FillRectangle(bgBrush, rect);
                }
            }

            // Contact rows always carry a Profile, because RebuildDisplayList sets one on every
            // non-header row.
            var p = item.Profile!;
            
            // Draw user avatar
            var avatarRect = new Rectangle(rect.X + 16, rect.Y + 8, 34, 34);
            // The AI flag lets the avatar drawing mark the assistant differently.
            Theme.DrawAvatar(g, avatarRect, p.DisplayName, p.PresenceStatus, item.IsAi);

            // Draw Contact Name
            using var nameFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            using var nameBrush = new SolidBrush(Theme.TextWhite);
            // The name starts at x + 58, to the right of the 34-pixel avatar drawn at x + 16.
            g.DrawString(p.DisplayName, nameFont, nameBrush, rect.X + 58, rect.Y + 9);

            // Draw AI Badge if it's the AI assistant
            if (item.IsAi)
            {
                // The badge is placed 4 pixels after the measured name. For example, a name
                // measuring 100 pixels puts the 22×14 badge at x + 162.
                var nameWidth = g.MeasureString(p.DisplayName, nameFont).Width;
                var aiBadgeRect = new Rectangle(rect.X + 62 + (int)nameWidth, rect.Y + 11, 22, 14);
                using (var badgeBrush = new LinearGradientBrush(aiBadgeRect, Theme.PurpleGlow, Theme.PinkAccent, LinearGradientMode.Horizontal))
                {
                    Theme.FillRoundedRect(g, badgeBrush, aiBadgeRect, 4);
                    using (var badgeFont = new Font("Segoe UI", 7f, FontStyle.Bold))
                    {
                        using var sfB = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString("AI", badgeFont, Brushes.White, aiBadgeRect, sfB);
                    }
                }
            }

            // Draw Friend Request Actions
            if (item.IsFriendRequest)
            {
                // The accept shape sits 14 pixels from the row's right edge. It is only painted;
                // accepting happens through a double-click or the right-click menu.
                var btnRect = new Rectangle(rect.Right - 84, rect.Y + 12, 70, 24);
                using (var btnBrush = new LinearGradientBrush(btnRect, Theme.StatusOnline, Color.FromArgb(5, 150, 105), LinearGradientMode.Horizontal))
                {
                    Theme.FillRoundedRect(g, btnBrush, btnRect, 6);
                    using (var btnFont = new Font("Segoe UI", 8f, FontStyle.Bold))
                    {
                        using var sfBtn = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString("Acceptă", btnFont, Brushes.White, btnRect, sfBtn);
                    }
                }

                using var reqFont = new Font("Segoe UI", 8f, FontStyle.Italic);
                using var reqBrush = new SolidBrush(Theme.PurpleLight);
                g.DrawString("Ți-a trimis o cerere de prietenie", reqFont, reqBrush, rect.X + 58, rect.Y + 28);
                // Friend-request rows end here, so they never show a status line.
                return;
            }

            // Draw status message
            string subLine = item.IsAi ? "online acum" : (string.IsNullOrEmpty(p.StatusMessage) ? $"@{p.UniqueId}" : p.StatusMessage);
            // The AI row always reads "online acum". Other contacts show their status message, or
            // @UniqueId when they have none.
            using var subFont = new Font("Segoe UI", 8f);
            using var subBrush = new SolidBrush(item.IsAi ? Theme.StatusOnline : Theme.TextSecondary);
            g.DrawString(subLine, subFont, subBrush, rect.X + 58, rect.Y + 28);
        }

        /// <summary>
        /// Acts on the selected row, which the first click of the double-click has already set. A
        /// friend-request row asks for confirmation and accepts. Any other contact row opens its
        /// chat.
        /// </summary>
        private async void LstContacts_DoubleClick(object? sender, EventArgs e)
        {
            int index = _lstContacts.SelectedIndex;
            if (index < 0 || index >= _displayItems.Count) return;
            var item = _displayItems[index];
            if (item.IsHeader || item.Profile == null) return;

            if (item.IsFriendRequest)
            {
                var ans = MessageBox.Show($"Dorești să accepți cererea de prietenie de la {item.Profile.DisplayName}?", "Cerere de Prietenie - HEY! Bubu", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ans == DialogResult.Yes)
                {
                    // A failed accept returns false and nothing is shown. On success a sound plays
                    // and a resync moves the requester out of the request section.
                    bool ok = await _api.AcceptFriendRequestAsync(item.RequestId);
                    if (ok)
                    {
                        SoundHelper.PlayLogin();
                        await PerformSync();
                    }
                }
                return;
            }

            OpenSelectedContactChat();
        }

        /// <summary>
        /// A right-click first selects the row under the pointer, so the highlighted row matches
        /// the menu. Header rows are selected but get no menu.
        /// </summary>
        private void LstContacts_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                int idx = _lstContacts.IndexFromPoint(e.Location);
                if (idx >= 0 && idx < _displayItems.Count)
                {
                    _lstContacts.SelectedIndex = idx;
                    var item = _displayItems[idx];
                    ShowContactContextMenu(item, e.Location);
                }
            }
        }

        /// <summary>
        /// The handlers capture this row and profile as they were at the click. A later sync that
        /// replaces _displayItems does not change what a menu entry acts on.
        /// </summary>
        private void ShowContactContextMenu(ListItem item, Point location)
        {
            if (item.IsHeader || item.Profile == null) return;
            
            var menu = new ContextMenuStrip();
            menu.Renderer = new ModernDarkMenuRenderer();
            // Each right-click builds a new menu, so it is released once it has closed and its item
            // has run.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            var prof = item.Profile;

            // A friend-request row offers only Accept. The chat, call, profile and block actions
            // are for contact rows.
            if (item.IsFriendRequest)
            {
                menu.Items.Add("Acceptă cererea de prietenie", null, async (_, _) =>
                {
                    bool ok = await _api.AcceptFriendRequestAsync(item.RequestId);
                    if (ok)
                    {
                        SoundHelper.PlayLogin();
                        await PerformSync();
                    }
                });
            }
            else
            {
                menu.Items.Add("Deschide Conversație", null, (_, _) => OpenChatWith(prof));
                // Both call entries go through the same helper, whose last argument selects audio
                // (false) or video (true).
                menu.Items.Add("Apel Audio — sistemul nostru", null, async (_, _) =>
                {
                    await OwnCallHelper.StartOwnCallAsync(this, _api, prof, false);
                });
                menu.Items.Add("Apel Video — sistemul nostru", null, async (_, _) =>
                {
                    await OwnCallHelper.StartOwnCallAsync(this, _api, prof, true);
                });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Vezi Profil", null, (_, _) =>
                {
                    // The profile window is given OpenChatWith so it can open a chat through this
                    // window's reuse logic.
                    new UserProfileForm(_api, prof, OpenChatWith).ShowDialog(this);
                });
                menu.Items.Add("Istoric Conversație", null, (_, _) =>
                {
                    // The archive opens with this contact preselected.
                    new MessageArchiveForm(_api, preselectContact: prof).Show();
                });
                // The AI assistant rows offer no block option.
                if (!item.IsAi)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add("Blochează Contact", null, async (_, _) =>
                    {
                        var ans = MessageBox.Show($"Sigur dorești să blochezi utilizatorul {prof.DisplayName}?", "Blocare Contact - HEY! Bubu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (ans == DialogResult.Yes)
                        {
                            // Blocking uses the profile's database Id, not its UniqueId. After
                            // success, a resync updates the list.
                            bool ok = await _api.BlockUserAsync(prof.Id, true);
                            if (ok)
                            {
                                MessageBox.Show($"Utilizatorul {prof.DisplayName} a fost blocat.", "HEY! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                await PerformSync();
                            }
                        }
                    });
                }
            }
            menu.Show(_lstContacts, location);
        }

        /// <summary>
        /// This path does not check IsFriendRequest, so the Chat button on a request row opens a
        /// chat with the requester.
        /// </summary>
        private void OpenSelectedContactChat()
        {
            int index = _lstContacts.SelectedIndex;
            if (index < 0 || index >= _displayItems.Count) return;
            var item = _displayItems[index];
            if (item.IsHeader || item.Profile == null) return;

            OpenChatWith(item.Profile);
        }

        /// <summary>
        /// A second open for the same UniqueId brings the existing window forward instead of
        /// creating another. A direct conversation is matched by the contact's database Id in
        /// Participants. If none is found, a local conversation object is made but not added to
        /// _conversations; for a UniqueId of "u42" its Id is "conv-direct-u42".
        /// </summary>
        public void OpenChatWith(UserProfile buddy)
        {
            if (_openChats.TryGetValue(buddy.UniqueId, out var existing))
            {
                existing.BringToFront();
                existing.Focus();
                return;
            }

            // Find or create simulated Conversation ID mapping
            ConversationItem? conv = _conversations.FirstOrDefault(c => !c.IsGroup && c.Participants != null && c.Participants.Contains(buddy.Id));
            if (conv == null)
            {
                conv = new ConversationItem
                {
                    Id = "conv-direct-" + buddy.UniqueId,
                    IsGroup = false,
                    Title = buddy.DisplayName
                };
            }

            var cf = new ChatForm(_api, conv, buddy);
            // Removal on close lets a later open create a new window. The entry is registered
            // before Show, so a second request during Show finds it.
            cf.FormClosed += (_, _) => _openChats.Remove(buddy.UniqueId);
            _openChats[buddy.UniqueId] = cf;
            cf.Show();
        }

        /// <summary>
        /// Sends the new presence with the current status text. The dot and the header avatar are
        /// then repainted so they draw from whatever CurrentUser now reports, and a resync follows.
        /// </summary>
        private async Task ChangeStatus(string status)
        {
            await _api.UpdatePresenceAsync(status, _txtStatusMessage.Text.Trim());
            _btnStatusMenu.Invalidate();
            _pnlHeader.Invalidate();
            await PerformSync();
        }

        /// <summary>
        /// Called from the tray. It shows the window, restores it if minimized, then activates it.
        /// A disposed form is skipped, and any error is logged.
        /// </summary>
        private void RestoreWindow()
        {
            if (IsDisposed) return;
            try
            {
                Show();
                if (this.WindowState == FormWindowState.Minimized)
                    this.WindowState = FormWindowState.Normal;
                this.BringToFront();
                this.Activate();
                this.Focus();
            }
            catch (Exception ex)
            {
                Caught.Note("BuddyListForm.cs:714", ex);
            }
        }

        /// <summary>
        /// Settings can change from any thread. When called off the UI thread, the handler
        /// re-queues itself through BeginInvoke, and the disposed and visible checks run again when
        /// it executes there.
        /// </summary>
        private void OnGlobalSettingsChanged()
        {
            // A disposed form can still get a late event, so it ignores it; so does a form hidden by a mode switch.
            if (IsDisposed || !Visible) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(OnGlobalSettingsChanged));
                return;
            }

            // The dashboard mode replaces this window exactly as the menu entry does.
            if (AppSettings.Current.UiMode == "dashboard")
            {
                var newForm = new MainDashboardForm(_api);
                newForm.FormClosed += (_, _) => this.Close();
                HideForOtherMainWindow();
                newForm.Show();
            }
            else
            {
                // Instant reapply theming dynamically in place!
                this.BackColor = Theme.BgDark;
                // Control colors are copied at creation, so each themed control has its colors
                // reassigned. Custom-painted parts read Theme while painting, so invalidating is
                // enough for them.
                this.ForeColor = Theme.TextWhite;
                
                if (_pnlHeader != null) _pnlHeader.BackColor = Theme.BgCard;
                if (_lstContacts != null) _lstContacts.BackColor = Theme.BgDark;
                if (_txtSearch != null) {
                    _txtSearch.BackColor = Theme.BgCardInput;
                    _txtSearch.ForeColor = Theme.TextWhite;
                }
                if (_txtStatusMessage != null) {
                    _txtStatusMessage.BackColor = Theme.BgCardInput;
                    _txtStatusMessage.ForeColor = Theme.TextWhite;
                }

                // Invalidate(true) also repaints child controls, such as the status and search
                // boxes inside their panels.
                _pnlHeader?.Invalidate(true);
                _lstContacts?.Invalidate(true);
                this.Invalidate(true);
            }
        }

        /// <summary>
        /// Unsubscribes from the static settings event, stops the call watcher and the timer, and
        /// hides the tray icon before disposing it, so no icon stays behind in the notification
        /// area.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SettingsForm.SettingsChanged -= OnGlobalSettingsChanged;
                // A failure while disposing the watcher is logged, so the rest of the cleanup
                // still runs.
                try { _callWatcher?.Dispose(); } catch (Exception ex) { Caught.Note("BuddyListForm.cs:749", ex); }
                _syncTimer?.Stop();
                _syncTimer?.Dispose();
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hides this window for the dashboard, which runs its own sync, tray icon and call
        /// watcher, so this one stops them, as SignOut does.
        /// </summary>
        private void HideForOtherMainWindow()
        {
            try { _callWatcher?.Dispose(); } catch (Exception ex) { Caught.Note("BuddyListForm.cs:HideForOtherMainWindow", ex); }
            // The timer is only stopped. The hidden form stays alive until the dashboard's
            // FormClosed handler closes it.
            _syncTimer.Stop();
            if (_notifyIcon != null) _notifyIcon.Visible = false;
            // Hiding keeps the form and its data alive. OnGlobalSettingsChanged then ignores
            // events, because the form is not visible.
            this.Hide();
        }

        private void SignOut()
        {
            // The watcher, the timer and the tray icon are shut down first, so no sync, call or
            // balloon fires during the switch to the login form.
            try { _callWatcher?.Dispose(); } catch (Exception ex) { Caught.Note("BuddyListForm.cs:763", ex); }
            _syncTimer.Stop();
            if (_notifyIcon != null) _notifyIcon.Visible = false;
            this.Close();
            // The login form is created after this window closes.
            new LoginForm().Show();
        }

        /// <summary>
        /// Modal add-contact dialog. It receives the cached profiles and a resync callback so a new
        /// contact appears at once.
        /// </summary>
        private void PromptAddContact()
        {
            var addForm = new AddContactForm(_api, _allProfiles, async () => await PerformSync());
            addForm.ShowDialog(this);
        }

        /// <summary>
        /// A null sync result leaves every cache and the list untouched. Otherwise the caches are
        /// replaced, incoming pending friend requests are selected, new messages are announced, and
        /// the list is rebuilt.
        /// </summary>
        private async Task PerformSync()
        {
            var syncData = await _api.SyncAsync();
            if (syncData == null) return;

            _allProfiles = syncData.Profiles;
            _conversations = syncData.Conversations;
            // Requests can name the receiver by database Id or by UniqueId, so both forms of the
            // current user's identity are kept for the filter below.
            string myDbId = _api.CurrentUser?.Id ?? "";
            string myUniqId = _api.CurrentUser?.UniqueId ?? "";

            // Keeps requests addressed to the current user with status "pending". A UniqueId match
            // ignores case. A missing request list gives an empty list.
            _pendingFriendRequests = syncData.FriendRequests
                ?.Where(r => (r.ReceiverId == myDbId || r.ReceiverId.Equals(myUniqId, StringComparison.OrdinalIgnoreCase)) && r.Status == "pending")
                .ToList() ?? new List<FriendRequestItem>();

            // process new messages
            foreach (var msg in syncData.Messages)
            {
                // Each id is marked seen before any announcement, so a message is announced at
                // most once. Messages from the first sync are only recorded.
                if (!_seenMsgIds.Contains(msg.Id))
                {
                    _seenMsgIds.Add(msg.Id);
                    if (_isInitialSyncDone)
                    {
                        // The user's own messages are recorded as seen but produce no sound or
                        // balloon.
                        if (msg.SenderId != _api.CurrentUser?.Id)
                        {
                            // The sender may be given as a database Id or a UniqueId. An unknown
                            // sender is announced as "Prieten" and is not delivered to a chat
                            // window.
                            var senderProf = _allProfiles.FirstOrDefault(p => p.Id == msg.SenderId || p.UniqueId == msg.SenderId);
                            string senderName = senderProf?.DisplayName ?? "Prieten";

                            if (senderProf != null && _openChats.TryGetValue(senderProf.UniqueId, out var chatWin))
                            {
                                // When the sender's chat window is open, the message is passed to
                                // it. The sound and balloon below still run as well.
                                chatWin.ReceiveTypedMessage(senderName, msg.Type, msg.Content, DateTime.Now, msg.Metadata);
                            }

                            // The exact content "<BUZZ!!!>" plays the buzz sound and shows a
                            // warning balloon instead of the message text.
                            if (msg.Content == "<BUZZ!!!>")
                            {
                                SoundHelper.PlayBuzz();
                                // Do Not Disturb suppresses the 3-second balloon but not the
                                // sound.
                                if (!AppSettings.Current.DoNotDisturb) _notifyIcon.ShowBalloonTip(3000, $"⚡ BUZZ de la {senderName}", "Ai primit un BUZZ!", ToolTipIcon.Warning);
                            }
                            else
                            {
                                SoundHelper.PlayMessage();
                                if (!AppSettings.Current.DoNotDisturb) _notifyIcon.ShowBalloonTip(3000, $"Mesaj nou de la {senderName}", msg.Content, ToolTipIcon.Info);
                            }
                        }
                    }
                }
            }

            // Set after any successful sync, even an empty one, so messages from the next sync
            // onward are announced.
            _isInitialSyncDone = true;
            // Rebuilt after every sync, so any change in presence, profiles or requests shows
            // within one timer interval.
            RebuildDisplayList();
        }

        /// <summary>
        /// Builds rows in three sections in this order: friend requests, contacts who are online,
        /// then offline contacts. Each section has a counted header and appears only when it has
        /// rows. The search text is trimmed and lowercased, so " BU " matches "Bubu AI Assistant"
        /// by substring.
        /// </summary>
        private void RebuildDisplayList()
        {
            string search = _txtSearch.Text.Trim().ToLowerInvariant();
            List<UserProfile> filtered = new();
            string selfId = _api.CurrentUser?.UniqueId ?? "";

            // Ensure Bubu AI exists
            if (!filtered.Any(p => p.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase)))
            {
                // The AI assistant is always put first, before server profiles, so it stays in the
                // list even if the server does not return it.
                filtered.Add(new UserProfile { Id = "user-callatec_ai", UniqueId = "callatec_ai", DisplayName = "Bubu AI Assistant", PresenceStatus = "online", StatusMessage = "Asistentul tău inteligent" });
            }

            foreach (var p in _allProfiles)
            {
                // The user's own profile is left out. A second profile with the same UniqueId,
                // ignoring case, is dropped, and the first one is kept.
                if (!p.UniqueId.Equals(selfId, StringComparison.OrdinalIgnoreCase) && !filtered.Any(f => f.UniqueId.Equals(p.UniqueId, StringComparison.OrdinalIgnoreCase)))
                {
                    filtered.Add(p);
                }
            }

            if (!string.IsNullOrEmpty(search))
            {
                // Matches on display name or UniqueId. Friend-request rows are built later from
                // the request list, so the search does not filter them.
                filtered = filtered.Where(p => p.DisplayName.ToLowerInvariant().Contains(search) || p.UniqueId.ToLowerInvariant().Contains(search)).ToList();
            }

            // Only "offline" and "invisible" count as offline. Away, busy and any other value are
            // listed with the online contacts, in the order of _allProfiles.
            var onlineUsers = filtered.Where(p => p.PresenceStatus != "offline" && p.PresenceStatus != "invisible").ToList();
            var offlineUsers = filtered.Where(p => p.PresenceStatus == "offline" || p.PresenceStatus == "invisible").ToList();

            List<ListItem> items = new();
            if (_pendingFriendRequests.Count > 0)
            {
                // The header counts every pending request, including those whose sender profile is
                // missing. For example, 3 pending requests with 1 unknown sender show "(3)" above
                // 2 rows.
                items.Add(new ListItem { IsHeader = true, Title = $"Cereri de prietenie ({_pendingFriendRequests.Count})" });
                foreach (var req in _pendingFriendRequests)
                {
                    var senderProf = _allProfiles.FirstOrDefault(p => p.Id == req.SenderId || p.UniqueId.Equals(req.SenderId, StringComparison.OrdinalIgnoreCase));
                    if (senderProf != null)
                    {
                        items.Add(new ListItem { Profile = senderProf, IsFriendRequest = true, RequestId = req.Id });
                    }
                }
            }

            if (onlineUsers.Count > 0)
            {
                items.Add(new ListItem { IsHeader = true, Title = $"Prieteni conectații ({onlineUsers.Count})" });
                foreach (var p in onlineUsers) items.Add(new ListItem { Profile = p });
            }

            if (offlineUsers.Count > 0)
            {
                items.Add(new ListItem { IsHeader = true, Title = $"Deconectații ({offlineUsers.Count})" });
                foreach (var p in offlineUsers) items.Add(new ListItem { Profile = p });
            }

            // _displayItems is replaced before the ListBox items are rebuilt, so repaints that run
            // during the rebuild index into the new rows. Clearing the ListBox also clears its
            // selection.
            _displayItems = items;
            _lstContacts.Items.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                // Each ListBox item is just its own index. The drawing and click code looks up the
                // real row in _displayItems.
                _lstContacts.Items.Add(i);
            }

            _lstContacts.Invalidate();
            // Runs after the rebuild, so the empty label reflects the new rows.
            UpdateEmptyState();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied once the window handle exists. If the handle is recreated, this override
            // runs again and reapplies the dark title bar.
            Theme.EnableDarkTitleBar(this.Handle);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The call watcher starts when the window is first shown, and the first sync is then
            // awaited. An error in the watcher's setup is logged inside StartCallWatcher and does
            // not stop the sync.
            StartCallWatcher();
            await PerformSync();
        }

        /// <summary>Watch chat-server for incoming OWN-system calls and ring the
        /// user, even while the window is idle.</summary>
        private void StartCallWatcher()
        {
            try
            {
                // Disposing any previous watcher first keeps this form to at most one watcher.
                _callWatcher?.Dispose();
                // The base URL, token and user id are passed as delegates, so the watcher reads
                // the current values each time it uses them.
                _callWatcher = new SseCallWatcher(() => _api.BaseUrl, () => _api.Token,
                    () => _api.CurrentUser?.Id ?? "");
                _callWatcher.OwnCallInvite += OnOwnCallInvite;
                // An ended call closes its session without a message. A rejected call closes it
                // with a message for the user.
                _callWatcher.OwnCallEnded += sid => OwnCallHelper.CloseSession(sid, null);
                _callWatcher.OwnCallRejected += sid =>
                    OwnCallHelper.CloseSession(sid, "Apel respins de interlocutor.");
                _callWatcher.Start();
            }
            catch (Exception ex)
            {
                Caught.Note("BuddyListForm.cs:935", ex);
            }
        }

        /// <summary>
        /// Invoke runs on the UI thread and waits until the user answers the dialog. The watcher's
        /// calling thread is therefore held until then. An error here, such as the form being
        /// disposed after the check, is logged.
        /// </summary>
        private void OnOwnCallInvite(OwnCallInviteEvent inv)
        {
            try
            {
                if (IsDisposed) return;
                Invoke(new Action(() =>
                {
                    SoundHelper.PlayBuzz();   // ring-ish pulse
                    var accept = MessageBox.Show(
                        $"⚡ Apel {(inv.IsVideo ? "video" : "audio")} de la {inv.CallerName} — sistemul nostru propriu.\nAccepti?",
                        "Hey! Bubu — apel primit",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Accepting passes the cached profiles so the caller can be resolved.
                    // Declining sends an OWN_CALL_REJECT signal with both user ids and the session
                    // id, without awaiting it.
                    if (accept == DialogResult.Yes)
                        OwnCallHelper.AcceptInvite(this, _api, _allProfiles, inv);
                    else
                        _ = _api.SendOwnCallSignalAsync("OWN_CALL_REJECT",
                            new { fromUserId = _api.CurrentUser?.Id, toUserId = inv.FromUserId, sessionId = inv.SessionId });
                }));
            }
            catch (Exception ex)
            {
                Caught.Note("BuddyListForm.cs:963", ex);
            }
        }

        /// <summary>
        /// The header separator and the right-aligned parts of the list rows depend on the width,
        /// so both are repainted after a resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _pnlHeader?.Invalidate();
            _lstContacts?.Invalidate();
        }
    }
}
