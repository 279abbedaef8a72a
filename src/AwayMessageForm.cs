/*
 * Lets the user edit an away reply made of one general text and optional per-contact texts. The
 * constructor lays out fixed-position controls, and the Load event then fetches the stored
 * messages. It builds one row, each with its own text box, for every contact who is not offline,
 * and records each box in _perContact under the contact's id. The clear button empties every box.
 * Saving trims the texts, sends the general text plus the non-empty per-contact texts, and closes
 * the dialog after a short pause when the call reports success.
 */
using GalriTro.CallaTec;

namespace GalriTro;

/// <summary>
/// Dialogul "Mesaj de absență": mesajul general + mesaje speciale pe contact.
/// </summary>
public sealed class AwayMessageForm : Form
{
    private readonly ApiClient _api;
    private readonly List<UserProfile> _profiles;
    private readonly string _myId;
    private readonly TextBox _txtGlobal;
    private readonly FlowLayoutPanel _list;
    /// <summary>
    /// Maps a contact id to the text box in that contact's row. LoadAsync fills it, and both the
    /// clear button and SaveAsync walk it, so it always matches the rows currently shown.
    /// </summary>
    private readonly Dictionary<string, TextBox> _perContact = new();
    private readonly Label _lblStatus;
    private readonly IconButton _btnSave;

    public AwayMessageForm(ApiClient api, List<UserProfile> profiles)
    {
        _api = api;
        // A null profile list is treated as empty, so LoadAsync then shows the "no connected
        // friends" label instead of throwing.
        _profiles = profiles ?? new List<UserProfile>();
        _myId = api.CurrentUser?.Id ?? "";

        Text = "Mesaj de absență";
        ClientSize = new Size(600, 620);
        MinimumSize = new Size(520, 480);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer, true);

        var lblInfo = new Label
        {
            Location = new Point(16, 14), Size = new Size(568, 34),
            ForeColor = Theme.TextSecondary,
            Text = "Când pleci, oricine îți scrie primește automat acest mesaj. Poți seta un mesaj diferit pentru anumiți prieteni.",
        };
        Controls.Add(lblInfo);

        Controls.Add(new Label
        {
            Location = new Point(16, 56), Size = new Size(568, 20),
            ForeColor = Theme.PurpleLight, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Text = "Mesaj general (pentru toată lumea)",
        });

        _txtGlobal = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.None,
            PlaceholderText = "ex: Sunt plecat, revin mai târziu. Scrie oricum!",
        };
        var globalWrap = Design.WrapInput(_txtGlobal, 12);
        globalWrap.Location = new Point(16, 80);
        globalWrap.Size = new Size(568, 56);
        Controls.Add(globalWrap);

        Controls.Add(new Label
        {
            Location = new Point(16, 146), Size = new Size(568, 20),
            ForeColor = Theme.PurpleLight, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Text = "Mesaje speciale (au prioritate peste cel general)",
        });

        var scroll = new DarkScrollPanel
        {
            Location = new Point(16, 170), Size = new Size(568, 310),
            BackColor = Theme.BgCard,
        };
        // Grows to fit its rows and never shrinks; the surrounding scroll panel supplies scrolling
        // once the rows pass its 310 px height.
        _list = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
            BackColor = Theme.BgCard, Padding = new Padding(6),
        };
        scroll.Content = _list;
        Controls.Add(scroll);

        // actiuni jos
        var btnClear = IconButton.Create(Icons.Delete, "Golește tot", 110, 34);
        btnClear.CustomBg = Theme.BgCardInput;
        btnClear.Location = new Point(16, 500);
        // Only empties the boxes on screen and calls no API; the stored messages change only when
        // Save is pressed.
        btnClear.Click += (_, _) =>
        {
            _txtGlobal.Clear();
            foreach (var tb in _perContact.Values) tb.Clear();
        };
        Controls.Add(btnClear);

        _lblStatus = new Label
        {
            Location = new Point(136, 506), Size = new Size(290, 24),
            ForeColor = Theme.TextMuted, Font = new Font("Segoe UI", 8.5f),
        };
        Controls.Add(_lblStatus);

        _btnSave = IconButton.CreatePrimary(Icons.Save, "Salvează", 140, 34);
        _btnSave.Location = new Point(444, 500);
        // The handler awaits SaveAsync, so the form's status label and button are updated on the
        // UI thread after the call returns.
        _btnSave.Click += async (_, _) => await SaveAsync();
        Controls.Add(_btnSave);

        // Loading waits for the Load event rather than running in the constructor, so the rows are
        // built once the form is about to be shown.
        Load += (_, _) => LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The current user's id is passed for both arguments. The result is a tuple with the
        // general text and a lookup of per-contact texts that the row loop reads by contact id.
        var (global, perContacts) = await _api.GetAwayMessageAsync(_myId, _myId);
        _txtGlobal.Text = global;

        // prietenii conectati (tot ce nu e offline)
        var contacts = _profiles
            .Where(p => p.Id != _myId && p.PresenceStatus != "offline")
            .OrderBy(p => p.DisplayName).ToList();

        // Layout is suspended while rows are added one by one and resumed once at the end, so the
        // panel lays out a single time.
        _list.SuspendLayout();
        _list.Controls.Clear();
        // Cleared together with the rows, so no text box from an earlier build is left in the map.
        _perContact.Clear();
        if (contacts.Count == 0)
        {
            _list.Controls.Add(new Label
            {
                Text = "Nu ai încă prieteni conectați. Adaugă contacte ca să le poți seta mesaje speciale.",
                ForeColor = Theme.TextMuted, AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(6, 10, 0, 0),
            });
        }
        foreach (var p in contacts)
        {
            var row = new Panel
            {
                Width = 550, Height = 32,
                Margin = new Padding(0, 0, 0, 4), BackColor = Color.Transparent,
            };
            var lbl = new Label
            {
                Location = new Point(4, 7), Size = new Size(150, 20),
                ForeColor = Theme.TextWhite,
                Text = Trim(p.DisplayName, 18), AutoEllipsis = true,
            };
            row.Controls.Add(lbl);
            // A contact with no stored text gets an empty box, which shows the placeholder meaning
            // the general message applies.
            var tb = new TextBox
            {
                Font = new Font("Segoe UI", 9f),
                Text = perContacts.TryGetValue(p.Id, out var existing) ? existing : "",
                PlaceholderText = "— folosește mesajul general —",
            };
            var wrap = Design.WrapInput(tb, 8);
            wrap.Location = new Point(160, 2);
            wrap.Size = new Size(386, 28);
            row.Controls.Add(wrap);
            _perContact[p.Id] = tb;
            _list.Controls.Add(row);
        }
        _list.ResumeLayout();
    }

    private async Task SaveAsync()
    {
        // Disabled during the await so a second click cannot start an overlapping save; it is
        // re-enabled whatever the result.
        _btnSave.Enabled = false;
        _lblStatus.Text = "Se salvează...";
        _lblStatus.ForeColor = Theme.TextMuted;

        var perContacts = new Dictionary<string, string>();
        // Whitespace-only or empty boxes are left out of the dictionary. Only contacts that have a
        // row in this dialog contribute entries.
        foreach (var (id, tb) in _perContact)
        {
            var text = tb.Text.Trim();
            if (text.Length > 0) perContacts[id] = text;
        }

        var ok = await _api.SetAwayMessageAsync(_txtGlobal.Text.Trim(), perContacts);
        _btnSave.Enabled = true;
        _lblStatus.Text = ok ? "Salvat cu succes!" : "Eroare la salvare.";
        _lblStatus.ForeColor = ok ? Theme.StatusOnline : Theme.StatusBusy;
        // The 800 ms pause keeps the success text visible before closing. On failure the dialog
        // stays open with the error shown.
        if (ok) { await Task.Delay(800); Close(); }
    }

    /// <summary>
    /// Shortens to exactly max characters including the ellipsis. For max 18, a 25-character name
    /// keeps its first 17 characters and gets "…" appended.
    /// </summary>
    private static string Trim(string s, int max)
        => s.Length <= max ? s : s[..(max - 1)] + "…";

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }
}
