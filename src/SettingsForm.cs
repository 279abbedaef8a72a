/*
 * Builds a settings dialog with nine tabs, each backed by a scrollable panel, plus account
 * editing, password change, avatar upload and a server latency test. Most controls write into
 * AppSettings.Current as soon as they change, and some also raise the static SettingsChanged event
 * so other windows can preview the change. Save copies every control into the settings again
 * through CollectSettings, updates the autostart registry entry, persists the settings and pushes
 * profile edits to the server. Close reloads the stored settings so the live edits are dropped.
 * The UI is built in OnLoad rather than the constructor, and SelectTab must only run after the tab
 * lists are filled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GalriTro
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Supplies the current user, the server base URL and every network call the dialog makes:
        /// profile update, upload, password change and sync.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// Optional callback run only after a successful save, once SettingsChanged has been
        /// raised.
        /// </summary>
        private readonly Action? _onSettingsSaved;

        private Panel _pnlHeader = null!;
        private Panel _pnlTabBar = null!;
        private Panel _pnlContentContainer = null!;
        private Panel _pnlBottom = null!;

        // Referințe completion-ate dinamic pentru tab-uri
        private int _currentTabIndex = 0;
        /// <summary>
        /// Parallel to _tabPanels by index: the button at index i selects the panel at index i, and
        /// both lists are filled in the same order in OnLoad.
        /// </summary>
        private readonly System.Collections.Generic.List<Button> _tabButtons = new();
        private readonly System.Collections.Generic.List<Panel> _tabPanels = new();

        /// <summary>
        /// Assigned when the account tab is built; the save handler compares them with the current
        /// user to decide whether a profile update is needed.
        /// </summary>
        private TextBox? _txtDisplayName, _txtStatusMessage, _txtBio, _txtCurPwd, _txtNewPwd, _txtRepPwd;
        private Label? _lblPwdFeedback;
        /// <summary>
        /// Disabled while a password change request is in flight and re-enabled in a finally block,
        /// so a second click cannot start a parallel request.
        /// </summary>
        private IconButton _btnChangePwd = null!;

        // Controale design tab-uri
        private ModernCheckBox? _chkAutoStart, _chkMinimizeToTray, _chkOnlineAlerts, _chkDnd;
        /// <summary>
        /// The combo boxes map their selected index to stored string or integer values; the
        /// index-to-value tables appear both in the change handlers and in CollectSettings and must
        /// stay in step.
        /// </summary>
        private ComboBox? _cmbUiMode, _cmbThemeStyle, _cmbDefaultImv;
        private NumericUpDown? _numChatFontSize;
        private ModernCheckBox? _chkShowTimestamps;
        private ModernCheckBox? _chkEmoticons, _chkEnterToSend, _chkArchive;
        private ComboBox? _cmbStatusPreset;
        private ModernCheckBox? _chkSoundsEnabled, _chkSoundLogin, _chkSoundMessage, _chkSoundBuzz, _chkSoundAudible;
        private ComboBox? _cmbNoiseSuppression;
        private ModernCheckBox? _chkShowSpeaking;
        private ModernCheckBox? _chkAllowStrangers, _chkShowMyStatus;
        private TextBox? _txtServerUrl;
        private Label? _lblPingResult;

        /// <summary>
        /// Static, so any window can subscribe without a reference to this dialog. It is raised on
        /// live changes (do-not-disturb, theme, default IMVironment, font size, timestamps), after
        /// an avatar upload, after save and when the dialog closes.
        /// </summary>
        public static event Action? SettingsChanged;

        /// <summary>
        /// Only sets window properties here; the controls are created in OnLoad, where the window
        /// handle already exists for the dark title bar call.
        /// </summary>
        public SettingsForm(ApiClient api, Action? onSettingsSaved = null)
        {
            _api = api;
            _onSettingsSaved = onSettingsSaved;

            Text = "HEY! Bubu - Setări & Preferințe";
            // Fixed size with maximize disabled, because the tab strip and cards below use
            // absolute pixel widths sized to fit this width.
            Size = new Size(680, 680);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            BackColor = Theme.BgDark;
            ForeColor = Theme.TextWhite;
            Font = new Font("Segoe UI", 9.5f);
            DoubleBuffered = true;
            Theme.ApplyAppIcon(this);
        }

        /// <summary>
        /// Builds header, tab bar, content area and bottom bar from the settings as they stand when
        /// the dialog opens, so every control starts from AppSettings.Current.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Theme.EnableDarkTitleBar(Handle);
            // One snapshot reference shared by every tab builder for initial values; the change
            // handlers later write through AppSettings.Current directly.
            var s = AppSettings.Current;

            // Header identic Yahoo
            _pnlHeader = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.BgCard, Padding = new Padding(16, 0, 16, 0) };
            // Title and bottom divider are painted instead of using a Label, so the panel has no
            // child controls; the line is drawn at Height - 1 to stay inside the client area.
            _pnlHeader.Paint += (sender, args) =>
            {
                var g = args.Graphics; Theme.SetHighQuality(g);
                using (var f = new Font("Segoe UI", 12f, FontStyle.Bold))
                using (var b = new SolidBrush(Theme.TextWhite))
                {
                    g.DrawString("Setări & Preferințe Hey! Bubu", f, b, 16f, 14f);
                    using (var pBorder = new Pen(Theme.BorderSubtle))
                        g.DrawLine(pBorder, 0, _pnlHeader.Height - 1, _pnlHeader.Width, _pnlHeader.Height - 1);
                }
            };

            // Tab Bar personalizat cu stil modern
            _pnlTabBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.BgDark, Padding = new Padding(8, 4, 8, 4) };
            _pnlTabBar.Paint += (sender, args) =>
            {
                using (var pBorder = new Pen(Theme.BorderSubtle))
                    args.Graphics.DrawLine(pBorder, 0, _pnlTabBar.Height - 1, _pnlTabBar.Width, _pnlTabBar.Height - 1);
            };

            // Tab order here must match the order of the Make…Panel calls below, because the click
            // handler selects by index.
            string[] tabNames = new[] { "Cont", "General", "Aspect", "Mesaje", "Sunete", "Apel", "Privat", "Taste", "Server" };
            // Each tab advances by tabW + 2 pixels from x = 8, so the ninth tab (i = 8) starts at
            // 8 + 8 * 72 = 584 and ends at 654, inside the 680-pixel form.
            int tabW = 70;
            for (int i = 0; i < tabNames.Length; i++)
            {
                // A copy of the loop variable is needed because a C# for-loop variable is shared
                // across iterations; without it every click and paint closure would see the final
                // value of i.
                int idx = i;
                var btn = new Button
                {
                    Text = tabNames[i],
                    Location = new Point(8 + i * (tabW + 2), 5),
                    Size = new Size(tabW, 32),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    Font = new Font("Segoe UI", 8.5f, i == 0 ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = i == 0 ? Color.White : Theme.TextSecondary,
                    BackColor = i == 0 ? Color.FromArgb(50, 124, 58, 237) : Theme.BgDark
                };
                btn.FlatAppearance.BorderSize = 0;
                // Runs after the button's own painting and reads _currentTabIndex at paint time,
                // so the tinted rounded fill and the border appear only on the selected tab;
                // SelectTab invalidates every button to refresh this.
                btn.Paint += (sBtn, eBtn) =>
                {
                    var g = eBtn.Graphics; Theme.SetHighQuality(g);
                    bool sel = _currentTabIndex == idx;
                    var rBtn = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
                    if (sel)
                    {
                        using (var bg = new SolidBrush(Color.FromArgb(45, 124, 58, 237)))
                        {
                            Theme.FillRoundedRect(g, bg, rBtn, 6);
                            using (var pBorder = new Pen(Theme.PurpleLight, 1.2f))
                                Theme.DrawRoundedRect(g, pBorder, rBtn, 6);
                        }
                    }
                };
                // Every tab button routes through SelectTab, which also restyles the other
                // buttons.
                btn.Click += (a, b) => SelectTab(idx);
                _tabButtons.Add(btn);
                _pnlTabBar.Controls.Add(btn);
            }

            // Container Tab-uri
            _pnlContentContainer = new Panel { Dock = DockStyle.Fill, BackColor = Theme.BgDark, Padding = new Padding(16) };

            // Order must match tabNames. Account and keybinds take no settings: one reads the
            // current user, the other shows a fixed list.
            _tabPanels.Add(MakeAccountPanel());
            _tabPanels.Add(MakeGeneralPanel(s));
            _tabPanels.Add(MakeAspectPanel(s));
            _tabPanels.Add(MakeMessagesPanel(s));
            _tabPanels.Add(MakeSoundsPanel(s));
            _tabPanels.Add(MakeCallPanel(s));
            _tabPanels.Add(MakePrivacyPanel(s));
            _tabPanels.Add(MakeKeybindsPanel());
            _tabPanels.Add(MakeServerPanel(s));

            // All panels share the content container and start hidden; visibility alone decides
            // which tab shows.
            foreach (var pT in _tabPanels)
            {
                pT.Dock = DockStyle.Fill;
                pT.Visible = false;
                _pnlContentContainer.Controls.Add(pT);
            }

            // Selecting the first tab here also replaces the fonts set in the button initializers,
            // keeping a single code path for selection styling.
            SelectTab(0);

            // Bottom buttons Save / Close
            _pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.BgCard };
            _pnlBottom.Paint += (sB, eB) =>
            {
                using (var pBorder = new Pen(Theme.BorderSubtle))
                    eB.Graphics.DrawLine(pBorder, 0, 0, _pnlBottom.Width, 0);
            };

            var btnSave = IconButton.CreatePrimary(Icons.Save, "Salvează Modificările", 180, 36);
            // Order matters: controls are copied into the settings first, then autostart and the
            // file are written, and only then is the network profile update tried. If that update
            // throws, the local settings are already saved, the error box is shown and the dialog
            // stays open.
            btnSave.Click += async (a, b) =>
            {
                try
                {
                    CollectSettings();

                    // Aplică și persistă auto-start-ul (Yahoo! pornea la login)
                    ApplyAutoStart(AppSettings.Current.AutoStart);
                    AppSettings.Current.Save();

                    // Update profile remotely
                    if (_api.CurrentUser != null && _txtDisplayName != null)
                    {
                        string name = _txtDisplayName.Text.Trim();
                        string status = _txtStatusMessage!.Text.Trim();
                        string bio = _txtBio?.Text.Trim() ?? "";
                        if (!string.IsNullOrEmpty(name) && (name != _api.CurrentUser.DisplayName || status != _api.CurrentUser.StatusMessage || bio != (_api.CurrentUser.Bio ?? "")))
                        {
                            // The bio is set on the cached user before the call because
                            // UpdateProfileAsync only takes name, status and avatar URL.
                            _api.CurrentUser.Bio = bio;
                            await _api.UpdateProfileAsync(name, status, _api.CurrentUser.AvatarUrl);
                        }
                    }
                    // Listeners are notified before the optional callback and the confirmation
                    // box, and the dialog closes only on the success path.
                    SettingsChanged?.Invoke();
                    _onSettingsSaved?.Invoke();
                    MessageBox.Show("Preferințele au fost salvate cu succes!", "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Eroare la salvarea setărilor: " + ex.Message, "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            var btnCancel = new IconButton
            {
                Icon = Icons.Close, Label = "Închide", Size = new Size(100, 36),
                CustomBg = Theme.BgCardInput, CustomBorder = Theme.BorderSubtle
            };
            btnCancel.Click += (a, b) =>
            {
                // The tab handlers write straight into AppSettings.Current while the dialog is
                // open. Reloading here drops those live edits so that closing without saving
                // leaves the stored values in force, and the open windows are told so they drop the
                // live preview. A failed reload is only noted, and the dialog still closes.
                try { AppSettings.Load(); } catch (Exception ex) { Caught.Note("SettingsForm.cs:245", ex); }
                SettingsChanged?.Invoke();
                Close();
            };
            // Buttons are right-aligned by hand: Save's left edge is 196 pixels from the right
            // edge and Cancel's 306, leaving a 10-pixel gap between the 100-pixel Cancel and Save.
            void PosBtns()
            {
                btnSave.Location = new Point(_pnlBottom.ClientSize.Width - 196, 10);
                btnCancel.Location = new Point(_pnlBottom.ClientSize.Width - 306, 10);
            }
            _pnlBottom.Resize += (a, b) => PosBtns();

            _pnlBottom.Controls.Add(btnCancel);
            _pnlBottom.Controls.Add(btnSave);

            // Docked controls are laid out in reverse z-order, so the later-added header docks
            // above the tab bar and the bottom bar is placed before the fill panel takes the space
            // left over.
            Controls.Add(_pnlContentContainer);
            Controls.Add(_pnlTabBar);
            Controls.Add(_pnlHeader);
            Controls.Add(_pnlBottom);

            // ASIGURĂM CĂ SCROLL-UL SE SUPRAPUNE CORECT SUB HEADER, dar sub BOTTOM BAR => FIT COMPLET!
            _pnlContentContainer.BringToFront();
            // Called once here because the Resize handler only fires on later size changes;
            // without it the buttons would start at their default location.
            PosBtns();
        }

        /// <summary>
        /// Ignores out-of-range indexes. It restyles every tab button and shows only the matching
        /// panel, so it can be called repeatedly with the same index.
        /// </summary>
        private void SelectTab(int index)
        {
            if (index < 0 || index >= _tabPanels.Count) return;
            _currentTabIndex = index;
            for (int i = 0; i < _tabButtons.Count; i++)
            {
                bool sel = (i == index);
                // A fresh Font is created on each call, because the bold and regular styles swap
                // between tabs; the one it replaces is disposed.
                var oldFont = _tabButtons[i].Font;
                _tabButtons[i].Font = new Font("Segoe UI", 8.5f, sel ? FontStyle.Bold : FontStyle.Regular);
                oldFont.Dispose();
                _tabButtons[i].ForeColor = sel ? Color.White : Theme.TextSecondary;
                _tabButtons[i].Invalidate();
            }
            for (int i = 0; i < _tabPanels.Count; i++)
            {
                // BringToFront on the visible panel keeps it on top inside the container even
                // though the others are already hidden.
                _tabPanels[i].Visible = (i == index);
                if (i == index) _tabPanels[i].BringToFront();
            }
        }

        // ======================== HELPERS & CONTAINERS ========================
        private static ModernCheckBox MkCheck(string text, bool val) => new ModernCheckBox { Text = text, Checked = val, AutoSize = true, Margin = new Padding(0, 0, 0, 10), BackColor = Color.Transparent };
        /// <summary>
        /// Every tab is wrapped in this panel; each builder sets its Content to an auto-sized
        /// FlowLayoutPanel.
        /// </summary>
        private static DarkScrollPanel MakeBasePanel() => new DarkScrollPanel { Dock = DockStyle.Fill, BackColor = Theme.BgDark };

        // EXTREM DE IMPORTANT: NU folosim TableLayoutPanel, ci FlowLayoutPanel care măsoară înălțimea PERFECT și nu taie/suprapune nimic!
        private Panel MakeAccountPanel()
        {
            // The FlowLayoutPanel is not docked and grows and shrinks with its children, so its
            // height follows the number of rows rather than the tab size.
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };

            // May be null; every read below falls back to a placeholder string, so the tab still
            // builds when no user is logged in.
            var u = _api.CurrentUser;

            var pnlProf = new Panel { Size = new Size(580, 84), BackColor = Theme.BgCard, Margin = new Padding(0, 0, 0, 14) };
            // The card is painted rather than built from controls: border, avatar circle, name and
            // handle. The avatar call receives a callback that repaints the card.
            pnlProf.Paint += (s, e) =>
            {
                var g = e.Graphics; Theme.SetHighQuality(g);
                using (var pBorder = new Pen(Theme.BorderSubtle))
                    Theme.DrawRoundedRect(g, pBorder, new Rectangle(0, 0, pnlProf.Width - 1, pnlProf.Height - 1), 8);
                Theme.DrawAvatar(g, new Rectangle(14, 12, 60, 60), u?.DisplayName ?? "Eu", u?.PresenceStatus ?? "online", false, u?.AvatarUrl, () => pnlProf.Invalidate());
                using (var fTitle = new Font("Segoe UI", 11f, FontStyle.Bold))
                using (var b1 = new SolidBrush(Theme.TextWhite)) g.DrawString(u?.DisplayName ?? "Utilizator Hey! Bubu", fTitle, b1, 86f, 16f);
                using (var fS = new Font("Segoe UI", 9f))
                using (var b2 = new SolidBrush(Theme.PurpleLight)) g.DrawString($"@{u?.UniqueId ?? "utilizator"}  •  ID: {u?.Id}", fS, b2, 86f, 40f);
            };

            var btnPicture = IconButton.Create(Icons.Camera, "Schimbă poza...", 140, 32, false);
            // Positioned 154 pixels from the card's right edge (140-pixel button plus 14 of
            // margin) and anchored right so it stays there if the card width changes.
            btnPicture.Location = new Point(pnlProf.Width - 154, 26);
            btnPicture.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Upload comes first; only a successful result with a non-empty URL updates the cached
            // user and the server profile, then repaints the card and notifies listeners. A failed
            // upload shows the server message or a generic one.
            btnPicture.Click += async (_, _) =>
            {
                using (var ofd = new OpenFileDialog { Title = "Alege o poză de profil", Filter = "Imagini (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp" })
                {
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        var (ok, url, err) = await _api.UploadFileAsync(ofd.FileName);
                        if (ok && !string.IsNullOrEmpty(url))
                        {
                            if (_api.CurrentUser != null)
                            {
                                _api.CurrentUser.AvatarUrl = url;
                                await _api.UpdateProfileAsync(_api.CurrentUser.DisplayName, _api.CurrentUser.StatusMessage, url);
                            }
                            pnlProf.Invalidate();
                            SettingsChanged?.Invoke();
                            MessageBox.Show("Poză de profil actualizată cu succes!", "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show(string.IsNullOrEmpty(err) ? "Upload eșuat." : err, "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            };
            pnlProf.Controls.Add(btnPicture);
            layout.Controls.Add(pnlProf);

            layout.Controls.Add(new Label { Text = "Nume afișat:", ForeColor = Theme.TextWhite, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _txtDisplayName = new TextBox { Text = u?.DisplayName ?? "" };
            // The wrapper, not the text box, gets the size and margin, since it is the control
            // placed in the flow layout.
            var wrapName = Design.WrapInput(_txtDisplayName, 12); wrapName.Size = new Size(420, 32); wrapName.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(wrapName);

            layout.Controls.Add(new Label { Text = "Mesaj de stare:", ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 10, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _txtStatusMessage = new TextBox { Text = u?.StatusMessage ?? "" };
            var wrapStatus = Design.WrapInput(_txtStatusMessage, 12); wrapStatus.Size = new Size(420, 32); wrapStatus.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(wrapStatus);

            // Bio / Despre mine
            layout.Controls.Add(new Label { Text = "Despre mine (Bio scurt):", ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 10, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _txtBio = new TextBox { Text = u?.Bio ?? "" };
            var wrapBio = Design.WrapInput(_txtBio, 12); wrapBio.Size = new Size(420, 32); wrapBio.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(wrapBio);

            var btnEditProfile = IconButton.Create(Icons.Contacts, "Editează tot profilul (despre mine, interese, preferințe)...", 380, 32, false);
            btnEditProfile.Margin = new Padding(0, 12, 0, 16);
            btnEditProfile.CustomBg = Theme.BgCardInput;
            // The edit dialog is modal; its callback copies the refreshed name and status back
            // into this tab's text boxes and repaints the profile card.
            btnEditProfile.Click += (_, _) =>
            {
                new EditProfileForm(_api, () =>
                {
                    // Refresh
                    if (_api.CurrentUser != null)
                    {
                        _txtDisplayName!.Text = _api.CurrentUser.DisplayName;
                        _txtStatusMessage!.Text = _api.CurrentUser.StatusMessage;
                        pnlProf.Invalidate();
                    }
                }).ShowDialog(this);
            };
            layout.Controls.Add(btnEditProfile);

            // The password card uses absolute positions instead of flow layout: current password
            // on the left, new and confirm stacked on the right, button and feedback line below.
            var pnlPwd = new Panel { Size = new Size(580, 230), BackColor = Theme.BgCard, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(14) };
            pnlPwd.Paint += (s, e) =>
            {
                var g = e.Graphics; Theme.SetHighQuality(g);
                using (var pBorder = new Pen(Theme.BorderSubtle))
                    Theme.DrawRoundedRect(g, pBorder, new Rectangle(0, 0, pnlPwd.Width - 1, pnlPwd.Height - 1), 8);
                using (var f = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (var b = new SolidBrush(Theme.TextWhite)) g.DrawString("Schimbare Parolă Cont", f, b, 14f, 12f);
            };

            var lOldP = new Label { Text = "Parola actuală:", ForeColor = Theme.TextSecondary, Location = new Point(14, 42), AutoSize = true };
            _txtCurPwd = new TextBox { UseSystemPasswordChar = true };
            var wOldP = Design.WrapInput(_txtCurPwd, 12); wOldP.Location = new Point(14, 62); wOldP.Size = new Size(240, 32);

            var lNewP = new Label { Text = "Parola nouă (minim 8 caractere):", ForeColor = Theme.TextSecondary, Location = new Point(270, 42), AutoSize = true };
            _txtNewPwd = new TextBox { UseSystemPasswordChar = true };
            var wNewP = Design.WrapInput(_txtNewPwd, 12); wNewP.Location = new Point(270, 62); wNewP.Size = new Size(280, 32);

            var lRepP = new Label { Text = "Confirmă parola nouă:", ForeColor = Theme.TextSecondary, Location = new Point(270, 92), AutoSize = true };
            _txtRepPwd = new TextBox { UseSystemPasswordChar = true };
            var wRepP = Design.WrapInput(_txtRepPwd, 12); wRepP.Location = new Point(270, 112); wRepP.Size = new Size(280, 32);

            _btnChangePwd = IconButton.CreatePrimary(Icons.Lock, "Schimbă Parola", 160, 32);
            _btnChangePwd.Location = new Point(14, 152);
            _btnChangePwd.Click += async (_, _) =>
            {
                await OnChangePasswordClicked();
            };

            _lblPwdFeedback = new Label { Location = new Point(14, 194), Size = new Size(540, 24), AutoSize = false, ForeColor = Theme.TextMuted };

            pnlPwd.Controls.Add(lOldP); pnlPwd.Controls.Add(wOldP);
            pnlPwd.Controls.Add(lNewP); pnlPwd.Controls.Add(wNewP);
            pnlPwd.Controls.Add(lRepP); pnlPwd.Controls.Add(wRepP);
            pnlPwd.Controls.Add(_btnChangePwd);
            pnlPwd.Controls.Add(_lblPwdFeedback);
            layout.Controls.Add(pnlPwd);

            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// Validates locally in a fixed order (current password present, new password at least 8
        /// characters, both new entries equal) and stops at the first failure, so no request is
        /// made for invalid input. On success the three boxes are cleared; on failure they keep
        /// their text.
        /// </summary>
        private async Task OnChangePasswordClicked()
        {
            // The progress text is written first and is replaced by any validation message below,
            // so the label always shows the outcome of the latest click.
            _lblPwdFeedback!.ForeColor = Theme.PurpleLight; _lblPwdFeedback.Text = "Se schimbă parola...";
            string oldP = _txtCurPwd!.Text, newP = _txtNewPwd!.Text, repP = _txtRepPwd!.Text;
            if (string.IsNullOrEmpty(oldP)) { _lblPwdFeedback.ForeColor = Theme.StatusBusy; _lblPwdFeedback.Text = "Introdu parola actuală."; return; }
            if (newP.Length < 8) { _lblPwdFeedback.ForeColor = Theme.StatusBusy; _lblPwdFeedback.Text = "Parola nouă trebuie să aibă minim 8 caractere."; return; }
            if (newP != repP) { _lblPwdFeedback.ForeColor = Theme.StatusBusy; _lblPwdFeedback.Text = "Cele două parole nu se potrivesc."; return; }

            _btnChangePwd.Enabled = false;
            try
            {
                var (ok, err) = await _api.ChangePasswordAsync(oldP, newP);
                if (ok)
                {
                    _lblPwdFeedback.ForeColor = Theme.StatusOnline;
                    _lblPwdFeedback.Text = "✓ Parola a fost schimbată cu succes!";
                    _txtCurPwd.Clear(); _txtNewPwd.Clear(); _txtRepPwd.Clear();
                }
                else
                {
                    _lblPwdFeedback.ForeColor = Theme.StatusBusy;
                    // An empty error from the API is reported as a wrong current password.
                    _lblPwdFeedback.Text = string.IsNullOrEmpty(err) ? "Parola actuală este incorectă." : err;
                }
            }
            catch (Exception ex)
            {
                _lblPwdFeedback.ForeColor = Theme.StatusBusy; _lblPwdFeedback.Text = "Eroare: " + ex.Message;
            }
            finally { _btnChangePwd.Enabled = true; }
        }

        /// <summary>
        /// The autostart box has no change handler; its value reaches the settings only in
        /// CollectSettings at save, where it also drives the registry entry. The other three write
        /// through immediately, and only do-not-disturb notifies listeners.
        /// </summary>
        private Panel MakeGeneralPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            _chkAutoStart = MkCheck("Pornește automat la deschiderea Windows", s.AutoStart);
            _chkMinimizeToTray = MkCheck("Minimizează în System Tray când închizi", s.MinimizeToTray);
            _chkOnlineAlerts = MkCheck("Alertă când un prieten vine online", s.OnlineAlerts);
            _chkDnd = MkCheck("Nu deranja (oprește sunete și notificări)", s.DoNotDisturb);

            _chkMinimizeToTray.CheckedChanged += (_, _) => AppSettings.Current.MinimizeToTray = _chkMinimizeToTray.Checked;
            _chkOnlineAlerts.CheckedChanged += (_, _) => AppSettings.Current.OnlineAlerts = _chkOnlineAlerts.Checked;
            _chkDnd.CheckedChanged += (_, _) => { AppSettings.Current.DoNotDisturb = _chkDnd.Checked; SettingsChanged?.Invoke(); };

            layout.Controls.Add(_chkAutoStart); layout.Controls.Add(_chkMinimizeToTray); layout.Controls.Add(_chkOnlineAlerts); layout.Controls.Add(_chkDnd);
            layout.Controls.Add(MakeHint("Yahoo! avea pornire automată și alerte la conectarea prietenilor — aici le controlezi."));
            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// Each control here writes its value on change, and all but the UI mode also raise
        /// SettingsChanged so open windows preview the look before it is saved.
        /// </summary>
        private Panel MakeAspectPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };

            layout.Controls.Add(new Label { Text = "Mod Interfață Principală:", ForeColor = Theme.TextWhite, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _cmbUiMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
            Theme.StyleDarkComboBox(_cmbUiMode, 28);
            _cmbUiMode.Items.Add("🎛️ Dashboard Modern All-in-One (Toate funcțiile într-o singură fereastră)");
            _cmbUiMode.Items.Add("🌟 Clasic Yahoo! Messenger (Buddy List compact + Ferestre chat separate)");
            // Only the exact value "classic" selects the second entry; anything else, including an
            // empty or unknown value, shows the dashboard entry.
            _cmbUiMode.SelectedIndex = s.UiMode == "classic" ? 1 : 0;
            _cmbUiMode.SelectedIndexChanged += (_, _) => AppSettings.Current.UiMode = _cmbUiMode.SelectedIndex == 1 ? "classic" : "dashboard";
            layout.Controls.Add(_cmbUiMode);

            layout.Controls.Add(new Label { Text = "Stil Vizual / Temă (identic cu Web):", ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 14, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _cmbThemeStyle = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
            Theme.StyleDarkComboBox(_cmbThemeStyle, 28);
            _cmbThemeStyle.Items.Add("🌙 Dark Glass & Glow Modern (Design întunecat cu accente mov)");
            _cmbThemeStyle.Items.Add("⭐ Retro Clasic Yahoo! (Violet & Galben iconic + Smiley Yahoo)");
            _cmbThemeStyle.Items.Add("☀️ Light Yahoo Messenger (Interfață luminoasă cu text curat)");
            _cmbThemeStyle.Items.Add("🌅 Sunset Glow (Apus violet-portocaliu cald)");
            _cmbThemeStyle.Items.Add("💚 Emerald Matrix (Verde smarald intens)");
            _cmbThemeStyle.Items.Add("🔮 Cyberpunk Neon (Roz magenta & Cyan neon)");
            // Several stored names map to one entry: "nostalgia" shows entry 1 and "cyber" shows
            // entry 5, and any unknown name shows entry 0. Since saving writes back from the
            // index, a stored "nostalgia" is saved as "retro_yahoo" and an unknown name as
            // "dark_glow".
            _cmbThemeStyle.SelectedIndex = s.ThemeStyle switch { "retro_yahoo" or "nostalgia" => 1, "light" => 2, "sunset" => 3, "emerald" => 4, "cyberpunk" or "cyber" => 5, _ => 0 };
            _cmbThemeStyle.SelectedIndexChanged += (_, _) =>
            {
                var st = AppSettings.Current;
                st.ThemeStyle = _cmbThemeStyle.SelectedIndex switch { 1 => "retro_yahoo", 2 => "light", 3 => "sunset", 4 => "emerald", 5 => "cyberpunk", _ => "dark_glow" };
                // The dialog restyles itself before notifying other windows, so its own colors
                // match the new theme at once.
                ApplyThemeToSelf(); SettingsChanged?.Invoke();
            };
            layout.Controls.Add(_cmbThemeStyle);

            layout.Controls.Add(new Label { Text = "IMVironment implicit (fundal chat animat):", ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 14, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _cmbDefaultImv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
            Theme.StyleDarkComboBox(_cmbDefaultImv, 28);
            foreach (var t in IMVironmentSelectorForm.All) _cmbDefaultImv.Items.Add(t.Title);
            int selImvIdx = IMVironmentSelectorForm.All.FindIndex(t => t.Id == s.DefaultIMVironment);
            // When the stored id is not in the list, the second entry is shown instead of the
            // first; saving then stores that entry's id.
            _cmbDefaultImv.SelectedIndex = selImvIdx >= 0 ? selImvIdx : 1;
            _cmbDefaultImv.SelectedIndexChanged += (_, _) =>
            {
                // The bounds check guards against the list of IMVironments and the combo items
                // getting out of step.
                if (_cmbDefaultImv.SelectedIndex >= 0 && _cmbDefaultImv.SelectedIndex < IMVironmentSelectorForm.All.Count)
                {
                    AppSettings.Current.DefaultIMVironment = IMVironmentSelectorForm.All[_cmbDefaultImv.SelectedIndex].Id;
                    SettingsChanged?.Invoke(); // Apply IMVironment now
                }
            };
            layout.Controls.Add(_cmbDefaultImv);

            layout.Controls.Add(new Label { Text = "Mărime font chat:", ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 14, 0, 0) });
            // The stored size is clamped before assignment because NumericUpDown throws when Value
            // is outside Minimum..Maximum; a stored 20 shows as 16 and is saved as 16.
            _numChatFontSize = new NumericUpDown { Minimum = 8, Maximum = 16, Value = (decimal)Math.Clamp(s.ChatFontSize, 8f, 16f), Width = 90 };
            _numChatFontSize.ValueChanged += (_, _) => { AppSettings.Current.ChatFontSize = (float)_numChatFontSize.Value; SettingsChanged?.Invoke(); };
            layout.Controls.Add(_numChatFontSize);

            _chkShowTimestamps = MkCheck("Arată ora la fiecare mesaj", s.ShowTimestamps); _chkShowTimestamps.Margin = new Padding(0, 10, 0, 0);
            _chkShowTimestamps.CheckedChanged += (_, _) => { AppSettings.Current.ShowTimestamps = _chkShowTimestamps.Checked; SettingsChanged?.Invoke(); };
            layout.Controls.Add(_chkShowTimestamps);

            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// Message options write through on change without notifying listeners, so windows pick
        /// them up only when they next read the settings.
        /// </summary>
        private Panel MakeMessagesPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            _chkEmoticons = MkCheck("Transformă prescurtările în emoticoane (ex. :) în zâmbet)", s.EmoticonsEnabled);
            _chkEnterToSend = MkCheck("Enter trimite mesajul (debifat = Ctrl+Enter trimite)", s.EnterToSend);
            _chkArchive = MkCheck("Păstrează arhiva locală a conversațiilor", s.ArchiveEnabled);

            _chkEmoticons.CheckedChanged += (_, _) => AppSettings.Current.EmoticonsEnabled = _chkEmoticons.Checked;
            _chkEnterToSend.CheckedChanged += (_, _) => AppSettings.Current.EnterToSend = _chkEnterToSend.Checked;
            _chkArchive.CheckedChanged += (_, _) => AppSettings.Current.ArchiveEnabled = _chkArchive.Checked;

            layout.Controls.Add(_chkEmoticons); layout.Controls.Add(_chkEnterToSend); layout.Controls.Add(_chkArchive);
            layout.Controls.Add(new Label { Text = "Mesaje de stare rapide (preset Yahoo!):", ForeColor = Theme.TextWhite, AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
            // Not a drop-down list, so the user can also type a custom status. Assigning Text
            // shows a stored value even if it is not among the presets.
            _cmbStatusPreset = new ComboBox { Width = 380 };
            Theme.StyleDarkComboBox(_cmbStatusPreset, 26);
            foreach (var p in new[] { "", "Disponibil pe Hey! Bubu", "Cafea întâi. Restul după.", "Ascult muzică...", "La muncă — BUZZ doar urgent", "Invizibil, dar citesc tot" }) _cmbStatusPreset.Items.Add(p);
            _cmbStatusPreset.Text = s.StatusPreset ?? "";
            // This fires only when a preset is picked; typed text reaches the settings through
            // CollectSettings on save.
            _cmbStatusPreset.SelectedIndexChanged += (_, _) => AppSettings.Current.StatusPreset = _cmbStatusPreset.Text;
            layout.Controls.Add(_cmbStatusPreset);

            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// The test buttons call the forced playback methods, so a sound can be heard even while
        /// its checkbox or the master switch is off.
        /// </summary>
        private Panel MakeSoundsPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            _chkSoundsEnabled = MkCheck("Activează efectele audio", s.SoundsEnabled);
            _chkSoundLogin = MkCheck("Sunet la conectare", s.SoundLogin);
            _chkSoundMessage = MkCheck("Sunet la mesaj nou", s.SoundMessage);
            _chkSoundBuzz = MkCheck("Sunet la BUZZ", s.SoundBuzz);
            _chkSoundAudible = MkCheck("Sunet la Audibles", s.SoundAudible);

            _chkSoundsEnabled.CheckedChanged += (_, _) => AppSettings.Current.SoundsEnabled = _chkSoundsEnabled.Checked;
            _chkSoundLogin.CheckedChanged += (_, _) => AppSettings.Current.SoundLogin = _chkSoundLogin.Checked;
            _chkSoundMessage.CheckedChanged += (_, _) => AppSettings.Current.SoundMessage = _chkSoundMessage.Checked;
            _chkSoundBuzz.CheckedChanged += (_, _) => AppSettings.Current.SoundBuzz = _chkSoundBuzz.Checked;
            _chkSoundAudible.CheckedChanged += (_, _) => AppSettings.Current.SoundAudible = _chkSoundAudible.Checked;

            layout.Controls.Add(_chkSoundsEnabled); layout.Controls.Add(_chkSoundLogin); layout.Controls.Add(_chkSoundMessage); layout.Controls.Add(_chkSoundBuzz); layout.Controls.Add(_chkSoundAudible);

            var fp = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0, 10, 0, 0), BackColor = Theme.BgDark };
            var btnTestBz = new IconButton { Icon = Icons.Attention, Label = "Test BUZZ", Size = new Size(110, 32), Margin = new Padding(0, 0, 8, 0), CustomBg = Theme.BgCardInput, CustomBorder = Theme.BorderSubtle };
            btnTestBz.Click += (_, _) => SoundHelper.ForcePlayBuzz(); fp.Controls.Add(btnTestBz);
            var btnTestMsg = new IconButton { Icon = Icons.Mail, Label = "Test Mesaj", Size = new Size(110, 32), Margin = new Padding(0, 0, 8, 0), CustomBg = Theme.BgCardInput, CustomBorder = Theme.BorderSubtle };
            btnTestMsg.Click += (_, _) => SoundHelper.ForcePlayMessage(); fp.Controls.Add(btnTestMsg);
            var btnTestLg = new IconButton { Icon = Icons.Play, Label = "Test Login", Size = new Size(110, 32), Margin = new Padding(0, 0, 8, 0), CustomBg = Theme.BgCardInput, CustomBorder = Theme.BorderSubtle };
            btnTestLg.Click += (_, _) => SoundHelper.ForcePlayLogin(); fp.Controls.Add(btnTestLg);
            layout.Controls.Add(fp);

            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// The combo index itself is stored as the suppression level, 0 for off up to 3 for
        /// aggressive, so the item order is part of the stored format.
        /// </summary>
        private Panel MakeCallPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Text = "Reducerea zgomotului de fundal la apel", ForeColor = Theme.TextWhite, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            layout.Controls.Add(new Label { Text = "Elimină huruitul de fundal (ventilator, microfon).", ForeColor = Theme.TextSecondary, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 8) });
            _cmbNoiseSuppression = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            Theme.StyleDarkComboBox(_cmbNoiseSuppression, 26);
            foreach (var p in new[] { "Oprit — audio nefiltrat", "Ușor — doar filtre", "Normal — poartă adaptivă", "Agresiv — și mai strict" }) _cmbNoiseSuppression.Items.Add(p);
            // Clamped to the four items because assigning an index outside the item range throws;
            // a stored 7 shows and saves as 3.
            _cmbNoiseSuppression.SelectedIndex = Math.Clamp(s.NoiseSuppression, 0, 3);
            _cmbNoiseSuppression.SelectedIndexChanged += (_, _) => { if (_cmbNoiseSuppression.SelectedIndex >= 0) AppSettings.Current.NoiseSuppression = _cmbNoiseSuppression.SelectedIndex; };
            layout.Controls.Add(_cmbNoiseSuppression);

            _chkShowSpeaking = MkCheck("Arată indicatorul live când vorbești", s.ShowSpeakingIndicator); _chkShowSpeaking.Margin = new Padding(0, 16, 0, 0);
            _chkShowSpeaking.CheckedChanged += (_, _) => AppSettings.Current.ShowSpeakingIndicator = _chkShowSpeaking.Checked;
            layout.Controls.Add(_chkShowSpeaking);
            layout.Controls.Add(MakeHint("Sistem audio live: Opus cu supresie de ecou, P2P direct și relay VPS dedicat."));
            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// A zero maximum height with a 480-pixel maximum width lets the auto-sized label wrap onto
        /// as many lines as the text needs.
        /// </summary>
        private static Label MakeHint(string text) => new Label { Text = text, ForeColor = Theme.TextMuted, AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 8, 0, 0) };

        /// <summary>
        /// The two checkboxes write through on change; the block list opens in its own modal dialog
        /// sharing the same API client.
        /// </summary>
        private Panel MakePrivacyPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            _chkAllowStrangers = MkCheck("Permite mesaje de la persoane necunoscute", s.AllowStrangerMessages);
            _chkShowMyStatus = MkCheck("Arată statusul meu prietenilor", s.ShowMyStatus);
            _chkAllowStrangers.CheckedChanged += (_, _) => AppSettings.Current.AllowStrangerMessages = _chkAllowStrangers.Checked;
            _chkShowMyStatus.CheckedChanged += (_, _) => AppSettings.Current.ShowMyStatus = _chkShowMyStatus.Checked;
            layout.Controls.Add(_chkAllowStrangers); layout.Controls.Add(_chkShowMyStatus);
            layout.Controls.Add(MakeHint("Yahoo! avea Ignore List — aici poți gestiona contactele blocate."));

            var btnBlock = new IconButton { Icon = Icons.Block, Label = "Vezi contactele blocate (Ignore List)...", Size = new Size(260, 34), CustomBg = Theme.BgCardInput, CustomBorder = Theme.BorderSubtle, Margin = new Padding(0, 14, 0, 0) };
            btnBlock.Click += (_, _) => { new BlockListForm(_api).ShowDialog(this); };
            layout.Controls.Add(btnBlock);
            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// A fixed reference list, not bound to any settings; each row is painted with the keys in
        /// a monospaced column at x = 14 and the description at x = 140.
        /// </summary>
        private Panel MakeKeybindsPanel()
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Text = "Scurtături de Tastatură (Yahoo! Messenger)", ForeColor = Theme.TextWhite, Font = new Font("Segoe UI", 11f, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 10) });

            (string k, string d)[] kbs = new[]
            {
                ("Ctrl + F", "Căutare rapidă în lista de prieteni sau mesaje"),
                ("Ctrl + H", "Deschide Arhiva completă de mesaje și istoric"),
                ("Ctrl + G", "Creează un grup nou de discuții"),
                ("Ctrl + S", "Exportă și salvează conversația curentă pe disc"),
                ("Enter", "Trimite mesajul scris în căsuța de chat"),
                ("Ctrl + Enter", "Inserează linie nouă (sau trimite mesajul)"),
                ("F5", "Reîmprospătează lista de prieteni și statusurile"),
                ("Esc", "Închide fereastra activă sau curăță căutarea"),
                ("BUZZ", "Trimite un BUZZ prietenului pentru atenție imediată")
            };
            // Each foreach iteration has its own keys and desc variables, so every row's Paint
            // closure draws its own pair.
            foreach (var (keys, desc) in kbs)
            {
                var row = new Panel { Size = new Size(580, 36), BackColor = Theme.BgCard, Margin = new Padding(0, 0, 0, 6) };
                row.Paint += (s, e) =>
                {
                    var g = e.Graphics; Theme.SetHighQuality(g);
                    using (var pBorder = new Pen(Theme.BorderSubtle))
                        Theme.DrawRoundedRect(g, pBorder, new Rectangle(0, 0, row.Width - 1, row.Height - 1), 6);
                    using (var fK = new Font("Consolas", 9.5f, FontStyle.Bold))
                    using (var bK = new SolidBrush(Theme.PurpleLight)) g.DrawString(keys, fK, bK, 14f, 9f);
                    using (var fD = new Font("Segoe UI", 9f))
                    using (var bD = new SolidBrush(Theme.TextWhite)) g.DrawString(desc, fD, bD, 140f, 9f);
                };
                layout.Controls.Add(row);
            }
            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// The address box starts from the client's current base URL and is applied only on save;
        /// the test button pings whatever URL the client already uses, not the text in the box.
        /// </summary>
        private Panel MakeServerPanel(AppSettings s)
        {
            var outer = MakeBasePanel();
            var layout = new FlowLayoutPanel { Dock = DockStyle.None, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.BgDark, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Text = "Adresă server VPS:", ForeColor = Theme.TextWhite, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            _txtServerUrl = new TextBox { Text = _api.BaseUrl };
            var wS = Design.WrapInput(_txtServerUrl, 8); wS.Size = new Size(380, 30); wS.Margin = new Padding(0, 4, 0, 4); layout.Controls.Add(wS);

            var btnP = IconButton.CreatePrimary(Icons.Message, "Testează conexiunea VPS", 180, 34);
            btnP.Margin = new Padding(0, 8, 0, 0);
            btnP.Click += async (_, _) => await PingServer();
            layout.Controls.Add(btnP);

            // Starts in the online colour with the current address; PingServer overwrites both
            // colour and text.
            _lblPingResult = new Label { Text = "Conectat la: " + _api.BaseUrl, ForeColor = Theme.StatusOnline, AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 6, 0, 0) };
            layout.Controls.Add(_lblPingResult);
            layout.Controls.Add(new Label { Text = $"Cont conectat: @{_api.CurrentUser?.UniqueId} ({_api.CurrentUser?.DisplayName})", ForeColor = Theme.TextSecondary, AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
            outer.Content = layout;
            return outer;
        }

        /// <summary>
        /// Reads the Theme colours again after a theme change and pushes them onto the frame panels
        /// and the tab contents, then invalidates the whole tree so painted parts such as cards and
        /// borders redraw.
        /// </summary>
        private void ApplyThemeToSelf()
        {
            BackColor = Theme.BgDark;
            ForeColor = Theme.TextWhite;
            if (_pnlHeader != null) _pnlHeader.BackColor = Theme.BgCard;
            if (_pnlTabBar != null) _pnlTabBar.BackColor = Theme.BgDark;
            if (_pnlContentContainer != null) _pnlContentContainer.BackColor = Theme.BgDark;
            if (_pnlBottom != null) _pnlBottom.BackColor = Theme.BgCard;
            foreach (var p in _tabPanels)
            {
                p.BackColor = Theme.BgDark;
                UpdateChildThemes(p);
            }
            Invalidate(true);
        }

        /// <summary>
        /// Walks the tree recursively. Every panel, including the profile and password cards, gets
        /// the dark background; text boxes get input colours; labels turn white except the password
        /// and ping labels, whose colour carries a result. Other control types are not touched.
        /// </summary>
        private void UpdateChildThemes(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is FlowLayoutPanel || c is Panel)
                {
                    if (c != _pnlHeader && c != _pnlBottom) c.BackColor = Theme.BgDark;
                    UpdateChildThemes(c);
                }
                else if (c is TextBox tb) { tb.BackColor = Theme.BgCardInput; tb.ForeColor = Theme.TextWhite; }
                else if (c is Label lb && lb != _lblPwdFeedback && lb != _lblPingResult) lb.ForeColor = Theme.TextWhite;
            }
        }

        // ======================== COLLECT & CORE METHODS ========================
        private void CollectSettings()
        {
            // Copies every control into the settings, repeating most of the live writes. It also
            // picks up values without a live handler, such as autostart and typed status text.
            // Each null check covers a field that is nullable but is filled while OnLoad builds
            // the tabs.
            var s = AppSettings.Current;
            if (_chkAutoStart != null) s.AutoStart = _chkAutoStart.Checked;
            if (_chkMinimizeToTray != null) s.MinimizeToTray = _chkMinimizeToTray.Checked;
            if (_chkOnlineAlerts != null) s.OnlineAlerts = _chkOnlineAlerts.Checked;
            if (_chkDnd != null) s.DoNotDisturb = _chkDnd.Checked;
            if (_cmbUiMode != null && _cmbUiMode.SelectedIndex >= 0) s.UiMode = _cmbUiMode.SelectedIndex == 1 ? "classic" : "dashboard";
            // This index-to-name table must match the one in the theme change handler, or a save
            // would store a different theme than the one previewed.
            if (_cmbThemeStyle != null && _cmbThemeStyle.SelectedIndex >= 0) s.ThemeStyle = _cmbThemeStyle.SelectedIndex switch { 1 => "retro_yahoo", 2 => "light", 3 => "sunset", 4 => "emerald", 5 => "cyberpunk", _ => "dark_glow" };
            if (_cmbDefaultImv != null && _cmbDefaultImv.SelectedIndex >= 0 && _cmbDefaultImv.SelectedIndex < IMVironmentSelectorForm.All.Count)
                s.DefaultIMVironment = IMVironmentSelectorForm.All[_cmbDefaultImv.SelectedIndex].Id;
            if (_numChatFontSize != null) s.ChatFontSize = (float)_numChatFontSize.Value;
            if (_chkShowTimestamps != null) s.ShowTimestamps = _chkShowTimestamps.Checked;
            if (_chkEmoticons != null) s.EmoticonsEnabled = _chkEmoticons.Checked;
            if (_chkEnterToSend != null) s.EnterToSend = _chkEnterToSend.Checked;
            if (_chkArchive != null) s.ArchiveEnabled = _chkArchive.Checked;
            if (_cmbStatusPreset != null) s.StatusPreset = _cmbStatusPreset.Text;
            if (_chkSoundsEnabled != null) s.SoundsEnabled = _chkSoundsEnabled.Checked;
            if (_chkSoundLogin != null) s.SoundLogin = _chkSoundLogin.Checked;
            if (_chkSoundMessage != null) s.SoundMessage = _chkSoundMessage.Checked;
            if (_chkSoundBuzz != null) s.SoundBuzz = _chkSoundBuzz.Checked;
            if (_chkSoundAudible != null) s.SoundAudible = _chkSoundAudible.Checked;
            if (_cmbNoiseSuppression != null && _cmbNoiseSuppression.SelectedIndex >= 0) s.NoiseSuppression = _cmbNoiseSuppression.SelectedIndex;
            if (_chkShowSpeaking != null) s.ShowSpeakingIndicator = _chkShowSpeaking.Checked;
            if (_chkAllowStrangers != null) s.AllowStrangerMessages = _chkAllowStrangers.Checked;
            if (_chkShowMyStatus != null) s.ShowMyStatus = _chkShowMyStatus.Checked;

            // A blank or whitespace-only address leaves the current base URL in place. Otherwise
            // it is trimmed and trailing slashes are removed, so "host:8080/" becomes "host:8080",
            // before the client switches to it.
            if (_txtServerUrl != null && !string.IsNullOrWhiteSpace(_txtServerUrl.Text))
            {
                string u = _txtServerUrl.Text.Trim().TrimEnd('/');
                _api.SetBaseUrl(u);
                // The file path is relative, so it resolves against the process working directory;
                // a write failure is ignored and the new address still applies for this session.
                try { File.WriteAllText("server-url.txt", u); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Adds or removes a value under the per-user Run key. Any registry failure is noted and
        /// not thrown, so saving still proceeds.
        /// </summary>
        private static void ApplyAutoStart(bool enable)
        {
            try
            {
                // The per-user Run key starts the program at Windows logon. It is opened writable,
                // and created when missing (a fresh Mono registry has no Run key).
                using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                if (key == null) return;
                // The executable path is wrapped in quotes so a path with spaces is read as one
                // command; removal passes false so a missing value raises no error.
                if (enable) key.SetValue("CallaTec", "\"" + Application.ExecutablePath + "\"");
                else key.DeleteValue("CallaTec", false);
            }
            catch (Exception ex) { Caught.Note("SettingsForm.cs:974", ex); }
        }

        /// <summary>
        /// Times one sync call as the latency figure. A non-null result counts as reachable, and a
        /// null result shows the not-responding message.
        /// </summary>
        private async Task PingServer()
        {
            if (_lblPingResult == null) return;
            _lblPingResult.ForeColor = Theme.PurpleLight; _lblPingResult.Text = "Măsor latența...";
            var sw = Stopwatch.StartNew();
            var res = await _api.SyncAsync();
            sw.Stop();
            if (res != null) { _lblPingResult.ForeColor = Theme.StatusOnline; _lblPingResult.Text = $"Conectat! {sw.ElapsedMilliseconds} ms (200 OK)"; }
            else { _lblPingResult.ForeColor = Theme.StatusBusy; _lblPingResult.Text = "Serverul nu răspunde."; }
        }
    }
}
