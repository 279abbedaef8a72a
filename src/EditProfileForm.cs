/*
 * Shows a tabbed dialog for editing the signed-in user's profile and saves it through the API
 * client. The constructor builds four tabs of inputs and then fills them from the client's current
 * user, so every control exists before it is written. Fixed option tables link each combo box
 * position to a stored value, and lookups by value fall back to the first entry when nothing
 * matches. Saving copies every field back onto that same user object, disables the save button
 * during the server call, and on success runs the caller's callback and closes. A separate avatar
 * button uploads an image and saves the new URL straight away, without waiting for the save
 * button.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;

namespace GalriTro;

public class EditProfileForm : Form
{
    /// <summary>
    /// Source of the current user: the constructor reads it to fill the form, and both the avatar
    /// upload and the save write their edits back onto it.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Optional callback run after a successful avatar change or profile save, so the caller can
    /// refresh its own view.
    /// </summary>
    private readonly Action? _onProfileUpdated;
    private TabControl _tabs = null!;
    private IconButton _btnSave = null!;
    private Label _lblFeedback = null!;

    private TextBox _txtDisplayName = null!, _txtStatus = null!;
    private ComboBox _cmbMood = null!;

    /// <summary>
    /// Birth date text box and its opt-out checkbox; while the box is checked, the date is saved as
    /// an empty string whatever the box holds.
    /// </summary>
    private TextBox _txtBirth = null!;
    private ModernCheckBox _chkNoBirth = null!;
    private ComboBox _cmbGender = null!, _cmbRelStatus = null!, _cmbLooking = null!;
    private TextBox _txtCity = null!, _txtCountry = null!, _txtHometown = null!, _txtZip = null!;
    private TextBox _txtJob = null!, _txtSchool = null!, _txtPets = null!, _txtAbout = null!;
    private TextBox _txtMusic = null!, _txtMovies = null!, _txtBooks = null!, _txtGames = null!, _txtHobbies = null!, _txtSports = null!;
    private TextBox _txtFSong = null!, _txtFMovie = null!, _txtFBook = null!, _txtFDrink = null!, _txtFSmoke = null!, _txtFPet = null!;

    // -------- opțiuni fixe --------
    private static readonly (string V, string L)[] Genders =
    {
        ("undisclosed", "Nu spun"), ("male", "Bărbat"), ("female", "Femeie"), ("other", "Altul")
    };
    /// <summary>
    /// Each table maps a stored value V to a shown label L; combo items are added in table order,
    /// so a combo's SelectedIndex is also the index into its table and reordering entries changes
    /// which value gets saved.
    /// </summary>
    private static readonly (string V, string L)[] RelStatuses =
    {
        ("undisclosed", "Nu spun"), ("single", "Singur/ă"), ("complicated", "Complicat"),
        ("engaged", "Logodit/ă"), ("married", "Căsătorit/ă"), ("divorced", "Divorțat/ă"), ("widowed", "Văduv/ă")
    };
    /// <summary>
    /// An empty value stands for "no answer", and it is the fallback that SelectByValue picks for
    /// null input.
    /// </summary>
    private static readonly (string V, string L)[] Lookings =
    {
        ("", "Nu spun"), ("friendship", "Prietenii"), ("dating", "Întâlniri"),
        ("relationship", "O relație"), ("networking", "Contacte de afaceri"), ("a_partner", "Un partener")
    };
    /// <summary>
    /// The empty first entry is the "no mood" choice; LoadCurrent treats a null mood the same way.
    /// </summary>
    private static readonly (string V, string L)[] Moods =
    {
        ("", "— fără mood —"), ("Fericit", "Fericit"), ("Cool", "Cool"), ("Uimit", "Uimit"),
        ("Obosit", "Obosit"), ("Gânditor", "Gânditor"), ("În formă", "În formă"), ("În joc", "În joc"),
        ("La cafea", "La cafea"), ("Cu muzică", "Cu muzică"), ("La muncă", "La muncă"), ("Somnoros", "Somnoros")
    };

    public EditProfileForm(ApiClient api, Action? onProfileUpdated = null)
    {
        _api = api;
        _onProfileUpdated = onProfileUpdated;
        // The UI must be built first: LoadCurrent writes into the text boxes and combos that the
        // tab builders create.
        InitializeUi();
        LoadCurrent();
    }

    private void InitializeUi()
    {
        Text = "Profilul meu - HEY! Bubu";
        Size = new Size(700, 640);
        MinimumSize = new Size(700, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        // Double buffering plus all painting in WM_PAINT cuts flicker from the owner-drawn tabs
        // and the custom-painted panels.
        SetStyle(ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        // A missing or unreadable icon file only gets logged; the form opens with the default
        // icon.
        try
        {
            var icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(icoPath)) Icon = new Icon(icoPath);
        }
        catch (Exception ex) { Caught.Note("EditProfileForm.cs:95", ex); }

        // Owner drawing with a fixed tab size lets the DrawItem handler paint every header in the
        // same 125×36 rectangle.
        _tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            DrawMode = TabDrawMode.OwnerDrawFixed,
            ItemSize = new Size(125, 36),
            SizeMode = TabSizeMode.Fixed,
            Padding = new Point(14, 6),
            Font = new Font("Segoe UI", 9.5f)
        };
        Theme.EnableDoubleBuffering(_tabs);
        // Each header is painted by hand: it gets a background fill, a 3-pixel accent bar inset 8
        // pixels on each side for the selected tab, and centered text that is bold only when
        // selected.
        _tabs.DrawItem += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            var rect = _tabs.GetTabRect(e.Index);
            var selected = _tabs.SelectedIndex == e.Index;
            using (var bg = new SolidBrush(selected ? Theme.BgCardInput : Theme.BgDark))
                g.FillRectangle(bg, rect);
            if (selected)
                using (var bar = new SolidBrush(Theme.PurpleGlow))
                    g.FillRectangle(bar, new Rectangle(rect.X + 8, rect.Bottom - 3, rect.Width - 16, 3));
            var text = _tabs.TabPages[e.Index].Text;
            using var font = new Font("Segoe UI", 9.5f, selected ? FontStyle.Bold : FontStyle.Regular);
            using var brush = new SolidBrush(selected ? Theme.TextWhite : Theme.TextSecondary);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, font, brush, rect, format);
        };

        _tabs.TabPages.Add(BuildGeneralTab());
        _tabs.TabPages.Add(BuildAboutTab());
        _tabs.TabPages.Add(BuildInterestsTab());
        _tabs.TabPages.Add(BuildFavouritesTab());

        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Theme.BgCard };
        _btnSave = IconButton.CreatePrimary(Icons.Save, "Salvează", 150, 36);
        _btnSave.Location = new Point(16, 11);
        // The handler is async so the UI stays responsive while SaveProfile waits on the server.
        _btnSave.Click += async (_, _) => await SaveProfile();

        var btnCancel = new IconButton
        {
            Icon = Icons.Close, Label = "Anulează", Size = new Size(110, 36), Location = new Point(176, 11),
            CustomBg = Theme.BgCardInput, CustomBorder = Theme.BorderSubtle
        };
        btnCancel.Click += (_, _) => Close();

        _lblFeedback = new Label
        {
            Location = new Point(300, 18), Size = new Size(380, 24), ForeColor = Theme.TextMuted, TextAlign = ContentAlignment.MiddleLeft
        };

        bottomPanel.Controls.Add(_btnSave);
        bottomPanel.Controls.Add(btnCancel);
        bottomPanel.Controls.Add(_lblFeedback);

        // The Fill control is added first. WinForms docks from the back of the z-order, so the
        // bottom panel takes its 58-pixel strip and the tabs fill what is left.
        Controls.Add(_tabs);
        Controls.Add(bottomPanel);
    }

    // -------- helpers form --------
    private TabPage NewTab(string title)
    {
        var page = new TabPage(title) { BackColor = Theme.BgDark, ForeColor = Theme.TextWhite };
        // Only the scroll host goes on the page. Body later reaches the inner flow panel through
        // it, so the returned panel is not kept.
        var (scroll, panel) = Design.ScrollColumn(Theme.BgDark, new Padding(16, 12, 16, 12), FlowDirection.TopDown, false);
        page.Controls.Add(scroll);
        return page;
    }
    /// <summary>
    /// This depends on NewTab's layout: the page's first control must be the scroll panel, and its
    /// Content must be a FlowLayoutPanel, or the casts throw.
    /// </summary>
    private static FlowLayoutPanel Body(TabPage p) => (FlowLayoutPanel)((DarkScrollPanel)p.Controls[0]).Content;
    private Label Lbl(string t) => new() { Text = t, ForeColor = Theme.TextSecondary, AutoSize = true, Margin = new Padding(0, 8, 0, 2) };

    private TextBox Box(TextBox tb, string hint = "") => tb;
    private TextBox NewBox(string initial = "") => new() { Text = initial, Width = 560, Margin = new Padding(0) };

    private Control WrapBox(TextBox tb)
    {
        // The wrapper's height is fixed at 32. Its width follows the text box, or falls back to
        // 560 when the box has no width; for example, the 270-wide city box gets a 270×32 host.
        var host = Design.WrapInput(tb, 12);
        host.Size = new Size(tb.Width > 0 ? tb.Width : 560, 32);
        host.Margin = new Padding(0, 0, 0, 4);
        return host;
    }
    /// <summary>
    /// Labels are added in table order and the initial selection is looked up by value. If the
    /// value is missing, index 0 is used, so NewCombo(Genders, "other") selects index 3 and an
    /// unknown value selects "Nu spun".
    /// </summary>
    private ComboBox NewCombo((string V, string L)[] items, string current)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 560, Margin = new Padding(0, 0, 0, 4) };
        Theme.StyleDarkComboBox(c, 26);
        foreach (var (_, l) in items) c.Items.Add(l);
        var idx = Array.FindIndex(items, x => x.V == current);
        c.SelectedIndex = idx >= 0 ? idx : 0;
        // The option table is stored in Tag so the combo carries its own value mapping.
        c.Tag = items;
        return c;
    }

    // -------- Tab 1: General --------
    private TabPage BuildGeneralTab()
    {
        var page = NewTab("General");
        var p = Body(page);

        var pnlAv = new Panel { Size = new Size(560, 76), BackColor = Theme.BgCard, Margin = new Padding(0, 0, 0, 14) };
        // The avatar card draws its own border, avatar and captions. "Eu" and "online" stand in
        // when there is no current user, and the callback passed to DrawAvatar repaints the card.
        pnlAv.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var pen = new Pen(Theme.BorderSubtle);
            Theme.DrawRoundedRect(g, pen, new Rectangle(0, 0, pnlAv.Width - 1, pnlAv.Height - 1), 8);
            Theme.DrawAvatar(g, new Rectangle(12, 10, 56, 56), _api.CurrentUser?.DisplayName ?? "Eu",
                _api.CurrentUser?.PresenceStatus ?? "online", false, _api.CurrentUser?.AvatarUrl, () => pnlAv.Invalidate());
            using var nameF = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            using var nameB = new SolidBrush(Theme.TextWhite);
            g.DrawString("Poză de profil / Avatar", nameF, nameB, 78, 14);
            using var subF = new Font("Segoe UI", 8.5f);
            using var subB = new SolidBrush(Theme.TextSecondary);
            g.DrawString("Format PNG, JPG, WebP (max 5 MB)", subF, subB, 78, 36);
        };
        var btnPhoto = IconButton.Create(Icons.Camera, "Schimbă poza...", 140, 32);
        btnPhoto.Location = new Point(pnlAv.Width - 150, 22);
        btnPhoto.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The picked file is uploaded first. Only a success with a non-empty URL goes on to the
        // profile update; any other result shows the server's error, or a generic message when
        // there is none.
        btnPhoto.Click += async (_, _) =>
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Alege o poză de profil",
                Filter = "Imagini (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp"
            };
            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                var (ok, url, error) = await _api.UploadFileAsync(ofd.FileName);
                if (ok && !string.IsNullOrEmpty(url))
                {
                    if (_api.CurrentUser != null)
                    {
                        // The URL goes onto the user object before the update call, which sends
                        // the current name and status together with the new avatar URL.
                        _api.CurrentUser.AvatarUrl = url;
                        // The success box below appears only once the server has saved the new URL.
                        if (!await _api.UpdateProfileAsync(_api.CurrentUser.DisplayName, _api.CurrentUser.StatusMessage, url))
                        {
                            MessageBox.Show("Nu s-a putut salva poza pe server.", "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                    // With no signed-in user the profile update is skipped, and only the repaint,
                    // the callback and the success box follow the upload.
                    pnlAv.Invalidate();
                    _onProfileUpdated?.Invoke();
                    MessageBox.Show("Poză de profil actualizată cu succes!", "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(string.IsNullOrEmpty(error) ? "Upload eșuat." : error, "Hey! Bubu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        };
        pnlAv.Controls.Add(btnPhoto);
        p.Controls.Add(pnlAv);

        p.Controls.Add(Lbl("NUME AFIȘAT"));
        _txtDisplayName = NewBox();
        p.Controls.Add(WrapBox(_txtDisplayName));

        p.Controls.Add(Lbl("MESAJ PERSONAL (status) — se vede peste lista de prieteni"));
        _txtStatus = NewBox();
        p.Controls.Add(WrapBox(_txtStatus));

        p.Controls.Add(Lbl("MOOD — text scurt peste avatar"));
        // Built by hand instead of with NewCombo; LoadCurrent picks the real mood later, so it
        // starts on the "no mood" entry.
        _cmbMood = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 560, Margin = new Padding(0, 0, 0, 4) };
        Theme.StyleDarkComboBox(_cmbMood, 26);
        foreach (var (_, l) in Moods) _cmbMood.Items.Add(l);
        _cmbMood.SelectedIndex = 0;
        _cmbMood.Tag = Moods;
        p.Controls.Add(_cmbMood);

        // Nota
        p.Controls.Add(new Label
        {
            Text = "Mood-ul apare ca inscriptie pe avatarul tau, ca in Yahoo Messenger.", ForeColor = Theme.TextMuted,
            AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 8, 0, 0)
        });

        return page;
    }

    // -------- Tab 2: Despre mine --------
    private TabPage BuildAboutTab()
    {
        var page = NewTab("Despre mine");
        var p = Body(page);

        // A row holding the date box with its calendar button on the right, followed by the
        // opt-out checkbox.
        var birthRow = new FlowLayoutPanel { Width = 600, Height = 46, Margin = new Padding(0) };
        _txtBirth = new TextBox { PlaceholderText = "data nașterii (zz.ll.aaaa)" };
        var hostBirth = Design.WrapInput(_txtBirth, 12);
        hostBirth.Size = new Size(190, 32);
        hostBirth.Margin = new Padding(0, 4, 8, 0);
        hostBirth.Enabled = true;
        // Butonul de calendar la marginea dreaptă a cutiei
        var btnCal = new Design.CalendarButton { Size = new Size(26, 22), Location = new Point(150, 5), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // The 34-pixel right padding on the host, together with the inner panel's 32-pixel
        // padding, keeps the text clear of the 26-wide calendar button placed at x=150.
        hostBirth.Padding = new Padding(11, 5, 34, 5);
        // BirthValue is read each time the button is clicked, so the calendar opens on the date
        // typed now. A picked date is written as yyyy-MM-dd, which BirthValue parses back through
        // the current-culture fallback.
        btnCal.Click += (_, _) => Design.ShowDateCalendar(btnCal, BirthValue,
            picked => { if (picked.HasValue) _txtBirth.Text = picked.Value.ToString("yyyy-MM-dd"); });
        var innerHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 32, 0), BackColor = Theme.BgCardInput };
        innerHost.Controls.Add(_txtBirth);
        hostBirth.Controls.Add(innerHost);
        hostBirth.Controls.Add(btnCal);
        // The inner panel fills the whole host, so the button has to be brought to the front to
        // stay visible and clickable.
        btnCal.BringToFront();
        _chkNoBirth = new ModernCheckBox { Text = "Nu vreau să spun", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        // Ticking the box disables and greys the date input; clearing it enables the input again.
        _chkNoBirth.CheckedChanged += (_, _) => { if (hostBirth != null) SetBirthEnabled(!_chkNoBirth.Checked); };
        birthRow.Controls.Add(hostBirth);
        birthRow.Controls.Add(_chkNoBirth);
        p.Controls.Add(Lbl("DATA NAȘTERII (vârsta se calculează automat)"));
        p.Controls.Add(birthRow);

        p.Controls.Add(Lbl("SEX"));
        _cmbGender = NewCombo(Genders, "undisclosed");
        p.Controls.Add(_cmbGender);

        p.Controls.Add(Lbl("LOCALITATE"));
        var row1 = new FlowLayoutPanel { Width = 600, Height = 32, Margin = new Padding(0) };
        _txtCity = NewBox(); _txtCity.Width = 270; _txtCity.Margin = new Padding(0, 0, 8, 0);
        _txtCountry = NewBox(); _txtCountry.Width = 270;
        row1.Controls.Add(WrapBox(_txtCity)); row1.Controls.Add(WrapBox(_txtCountry));
        p.Controls.Add(row1);

        p.Controls.Add(Lbl("ORAȘ NATAL"));
        _txtHometown = NewBox();
        p.Controls.Add(WrapBox(_txtHometown));

        p.Controls.Add(Lbl("COD POȘTAL"));
        _txtZip = NewBox(); _txtZip.Width = 140;
        p.Controls.Add(WrapBox(_txtZip));

        p.Controls.Add(Lbl("STARE RELAȚIONALĂ"));
        _cmbRelStatus = NewCombo(RelStatuses, "undisclosed");
        p.Controls.Add(_cmbRelStatus);

        p.Controls.Add(Lbl("CAUT"));
        _cmbLooking = NewCombo(Lookings, "");
        p.Controls.Add(_cmbLooking);

        p.Controls.Add(Lbl("OCUPAȚIE"));
        _txtJob = NewBox(); p.Controls.Add(WrapBox(_txtJob));

        p.Controls.Add(Lbl("ȘCOALĂ / UNIVERSITATE"));
        _txtSchool = NewBox(); p.Controls.Add(WrapBox(_txtSchool));

        p.Controls.Add(Lbl("ANIMALE"));
        _txtPets = NewBox(); p.Controls.Add(WrapBox(_txtPets));

        p.Controls.Add(Lbl("DESPRE MINE (text lung, vizibil pe profilul tău public)"));
        _txtAbout = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        var hostAbout = Design.WrapInput(_txtAbout, 12);
        hostAbout.Size = new Size(560, 90);
        hostAbout.Margin = new Padding(0);
        p.Controls.Add(hostAbout);

        return page;
    }

    /// <summary>
    /// Changes both the enabled state and the colors so a disabled date box looks muted. The null
    /// guard covers calls made before the About tab is built.
    /// </summary>
    private void SetBirthEnabled(bool on)
    {
        if (_txtBirth == null) return;
        _txtBirth.Enabled = on;
        _txtBirth.BackColor = on ? Theme.BgCardInput : Theme.BgCard;
        _txtBirth.ForeColor = on ? Theme.TextWhite : Theme.TextMuted;
        // The parent is repainted so the wrapper around the box picks up the new colors.
        _txtBirth.Parent?.Invalidate();
    }

    // -------- Tab 3: Interese --------
    private TabPage BuildInterestsTab()
    {
        var page = NewTab("Interese");
        var p = Body(page);

        p.Controls.Add(new Label
        {
            Text = "Ce te pasionează. Yahoo cerea cam așa, și e cel mai citit lucru din profil.",
            ForeColor = Theme.TextMuted, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 12)
        });

        p.Controls.Add(Lbl("MUZICĂ preferată"));
        _txtMusic = NewBox(); p.Controls.Add(WrapBox(_txtMusic));

        p.Controls.Add(Lbl("FILME / SERiale"));
        _txtMovies = NewBox(); p.Controls.Add(WrapBox(_txtMovies));

        p.Controls.Add(Lbl("CĂRȚI"));
        _txtBooks = NewBox(); p.Controls.Add(WrapBox(_txtBooks));

        p.Controls.Add(Lbl("JOCURI"));
        _txtGames = NewBox(); p.Controls.Add(WrapBox(_txtGames));

        p.Controls.Add(Lbl("HOBBY-URI"));
        _txtHobbies = NewBox(); p.Controls.Add(WrapBox(_txtHobbies));

        p.Controls.Add(Lbl("SPORT"));
        _txtSports = NewBox(); p.Controls.Add(WrapBox(_txtSports));

        return page;
    }

    // -------- Tab 4: Preferințe --------
    private TabPage BuildFavouritesTab()
    {
        var page = NewTab("Preferințe");
        var p = Body(page);

        p.Controls.Add(new Label
        {
            Text = "Împărțitele preferate — clasațiile mici ale profilului Yahoo.",
            ForeColor = Theme.TextMuted, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 12)
        });

        p.Controls.Add(Lbl("PIESĂ FAVORITĂ"));
        _txtFSong = NewBox(); p.Controls.Add(WrapBox(_txtFSong));

        p.Controls.Add(Lbl("FILM FAVORIT"));
        _txtFMovie = NewBox(); p.Controls.Add(WrapBox(_txtFMovie));

        p.Controls.Add(Lbl("CARTE FAVORITĂ"));
        _txtFBook = NewBox(); p.Controls.Add(WrapBox(_txtFBook));

        p.Controls.Add(Lbl("BĂUTURĂ FAVORITĂ"));
        _txtFDrink = NewBox(); p.Controls.Add(WrapBox(_txtFDrink));

        p.Controls.Add(Lbl("TUTUN"));
        _txtFSmoke = NewBox(); p.Controls.Add(WrapBox(_txtFSmoke));

        p.Controls.Add(Lbl("ANIMAL FAVORIT"));
        _txtFPet = NewBox(); p.Controls.Add(WrapBox(_txtFPet));

        return page;
    }

    /// <summary>
    /// Null when the date box is empty, cannot be parsed, or does not exist yet. The hint's
    /// dd.mm.yyyy is read in any culture; other forms (yyyy-MM-dd) through the current culture.
    /// </summary>
    private DateTime? BirthValue => _txtBirth != null && (DateTime.TryParseExact(_txtBirth.Text.Trim(), "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        || DateTime.TryParse(_txtBirth.Text.Trim(), out d)) ? d : null;

    /// <summary>
    /// With no current user the form keeps its built-in defaults: empty boxes, index 0 on every
    /// combo and an unchecked birth opt-out.
    /// </summary>
    private void LoadCurrent()
    {
        var u = _api.CurrentUser;
        if (u == null) return;

        _txtDisplayName.Text = u.DisplayName;
        _txtStatus.Text = u.StatusMessage;
        // A null mood counts as the empty "no mood" value, and a mood missing from the table also
        // falls back to index 0.
        var mi = Array.FindIndex(Moods, m => m.V == (u.MoodEmoji ?? ""));
        _cmbMood.SelectedIndex = mi >= 0 ? mi : 0;

        SelectByValue(_cmbGender, Genders, u.Gender);
        SelectByValue(_cmbRelStatus, RelStatuses, u.RelationshipStatus);
        SelectByValue(_cmbLooking, Lookings, u.LookingFor ?? "");

        _txtCity.Text = u.City;
        _txtCountry.Text = u.Country;
        _txtHometown.Text = u.Hometown;
        _txtZip.Text = u.ZipCode;
        _txtJob.Text = u.Occupation;
        _txtSchool.Text = u.School;
        _txtPets.Text = u.Pets;
        _txtAbout.Text = u.AboutMe;

        // A stored date that parses in the current culture is shown as yyyy-MM-dd. An empty, null
        // or unparsable value instead ticks the opt-out and clears the box.
        if (DateTime.TryParse(u.BirthDate, out var bd))
        {
            _txtBirth.Text = bd.ToString("yyyy-MM-dd");
            _chkNoBirth.Checked = false;
            // The explicit call sets the box state directly, even when the checkbox raises no
            // change event because its value stayed the same.
            SetBirthEnabled(true);
        }
        else
        {
            _chkNoBirth.Checked = true;
            _txtBirth.Text = "";
            SetBirthEnabled(false);
        }

        // Missing interest or favourite groups load as empty text instead of throwing.
        _txtMusic.Text = u.Interests?.Music ?? "";
        _txtMovies.Text = u.Interests?.Movies ?? "";
        _txtBooks.Text = u.Interests?.Books ?? "";
        _txtGames.Text = u.Interests?.Games ?? "";
        _txtHobbies.Text = u.Interests?.Hobbies ?? "";
        _txtSports.Text = u.Interests?.Sports ?? "";

        _txtFSong.Text = u.Favourites?.Song ?? "";
        _txtFMovie.Text = u.Favourites?.Movie ?? "";
        _txtFBook.Text = u.Favourites?.Book ?? "";
        _txtFDrink.Text = u.Favourites?.Drink ?? "";
        _txtFSmoke.Text = u.Favourites?.Smoke ?? "";
        _txtFPet.Text = u.Favourites?.Pet ?? "";
    }

    /// <summary>
    /// A null value is matched as "". For example, RelationshipStatus "married" selects index 4,
    /// while an unknown value selects index 0.
    /// </summary>
    private static void SelectByValue(ComboBox c, (string V, string L)[] items, string? val)
    {
        var i = Array.FindIndex(items, x => x.V == (val ?? ""));
        c.SelectedIndex = i >= 0 ? i : 0;
    }

    /// <summary>
    /// Out-of-range indexes, including -1 for no selection, give an empty string instead of
    /// throwing.
    /// </summary>
    private static string ValueOf(ComboBox c, (string V, string L)[] items)
        => c.SelectedIndex >= 0 && c.SelectedIndex < items.Length ? items[c.SelectedIndex].V : "";

    private async Task SaveProfile()
    {
        var u = _api.CurrentUser;
        // Without a signed-in user there is nothing to update; the message keeps whatever color
        // the feedback label already has.
        if (u == null) { _lblFeedback.Text = "Nu ești conectat."; return; }

        var name = _txtDisplayName.Text.Trim();
        // The name is trimmed before the check, so a name of only spaces is rejected too.
        if (string.IsNullOrEmpty(name))
        {
            _lblFeedback.Text = Icons.Warning + " Numele nu poate fi gol.";
            _lblFeedback.ForeColor = Theme.StatusBusy;
            return;
        }

        // Actualizează obiectul local cu tot ce e în formular
        u.DisplayName = name;
        u.StatusMessage = _txtStatus.Text.Trim();
        // The combo's index is used directly as the Moods index, because the items were added in
        // Moods order.
        u.MoodEmoji = Moods[_cmbMood.SelectedIndex].V;
        u.Gender = ValueOf(_cmbGender, Genders);
        u.RelationshipStatus = ValueOf(_cmbRelStatus, RelStatuses);
        u.LookingFor = ValueOf(_cmbLooking, Lookings);
        u.City = _txtCity.Text.Trim();
        u.Country = _txtCountry.Text.Trim();
        u.Hometown = _txtHometown.Text.Trim();
        u.ZipCode = _txtZip.Text.Trim();
        u.Occupation = _txtJob.Text.Trim();
        u.School = _txtSchool.Text.Trim();
        u.Pets = _txtPets.Text.Trim();
        // Every text field is trimmed. The edits stay on the shared user object whatever the
        // server call below returns.
        u.AboutMe = _txtAbout.Text.Trim();

        // Data nașterii: din ce e valid în câmp, sau "" dacă s-a debifat
        u.BirthDate = _chkNoBirth.Checked ? "" : (BirthValue?.ToString("yyyy-MM-dd") ?? "");

        // Groups missing on the user are created so their fields can be assigned.
        u.Interests ??= new ProfileInterests();
        u.Interests.Music = _txtMusic.Text.Trim();
        u.Interests.Movies = _txtMovies.Text.Trim();
        u.Interests.Books = _txtBooks.Text.Trim();
        u.Interests.Games = _txtGames.Text.Trim();
        u.Interests.Hobbies = _txtHobbies.Text.Trim();
        u.Interests.Sports = _txtSports.Text.Trim();

        u.Favourites ??= new ProfileFavourites();
        u.Favourites.Song = _txtFSong.Text.Trim();
        u.Favourites.Movie = _txtFMovie.Text.Trim();
        u.Favourites.Book = _txtFBook.Text.Trim();
        u.Favourites.Drink = _txtFDrink.Text.Trim();
        u.Favourites.Smoke = _txtFSmoke.Text.Trim();
        u.Favourites.Pet = _txtFPet.Text.Trim();

        // Disabling the button keeps a second click from starting an overlapping save while the
        // call is in flight.
        _btnSave.Enabled = false;
        _btnSave.Label = "Se salvează...";

        // Name, status and avatar URL are passed here; the call sends the other fields from the
        // user object updated above.
        var ok = await _api.UpdateProfileAsync(name, u.StatusMessage, u.AvatarUrl);

        _btnSave.Enabled = true;
        _btnSave.Label = "Salvează";
        // The icon is set again together with the restored label.
        _btnSave.Icon = Icons.Save;
        if (ok)
        {
            _lblFeedback.Text = Icons.Checkmark + " Profil salvat.";
            _lblFeedback.ForeColor = Theme.StatusOnline;
            SoundHelper.PlayLogin(); 
            _onProfileUpdated?.Invoke();
            // The half-second pause leaves the success message visible before the form closes.
            await Task.Delay(500);
            Close();
        }
        else
        {
            // On failure the form stays open with all inputs as entered, so the user can try
            // again.
            _lblFeedback.Text = Icons.Warning + " Nu s-a putut salva pe server.";
            _lblFeedback.ForeColor = Theme.StatusBusy;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The dark title bar needs a window handle, so it is applied after the base class has
        // created one.
        Theme.EnableDarkTitleBar(Handle);
    }
}
