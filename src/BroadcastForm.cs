/*
 * Sends one typed message to several contacts chosen by check box. The constructor fills the
 * CheckedListBox with the user's contacts who are not offline, sorted by display name, and
 * disables sending when there are none. A count label and the send button's caption follow the
 * number of checked items through CountChecked and SetCount. SendAsync validates the text and
 * selection, passes the ids to BroadcastMessageAsync, shows how many were sent out of how many
 * were requested, and closes if any went out.
 */
using GalriTro.CallaTec;

namespace GalriTro;

/// <summary>
/// Dialogul "Transmitere în masă": un singur mesaj trimis la mai mulți contacți bifați.
/// </summary>
public sealed class BroadcastForm : Form
{
    private readonly ApiClient _api;
    private readonly List<UserProfile> _profiles;
    private readonly string _myId;
    private readonly TextBox _txtMessage;
    private readonly CheckedListBox _list;
    private readonly Label _lblStatus;
    private readonly IconButton _btnSend;
    private readonly IconButton _btnSelectAll;
    private readonly Label _lblCount;

    public BroadcastForm(ApiClient api, List<UserProfile> profiles)
    {
        _api = api;
        _profiles = profiles ?? new List<UserProfile>();
        _myId = api.CurrentUser?.Id ?? "";

        Text = "Transmitere în masă";
        ClientSize = new Size(620, 600);
        MinimumSize = new Size(520, 460);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer, true);

        Controls.Add(new Label
        {
            Location = new Point(16, 14), Size = new Size(588, 34),
            ForeColor = Theme.TextSecondary,
            Text = "Scrie un singur mesaj și alege cine îl primește. Se trimite doar celor cu care ai deja conversație deschisă.",
        });

        _txtMessage = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.None,
            PlaceholderText = "Scrie mesajul...",
        };
        var msgWrap = Design.WrapInput(_txtMessage, 12);
        msgWrap.Location = new Point(16, 56);
        msgWrap.Size = new Size(588, 86);
        Controls.Add(msgWrap);

        _list = new CheckedListBox
        {
            Location = new Point(16, 152),
            Size = new Size(588, 310),
            BackColor = Theme.BgCardInput, ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9.5f),
            IntegralHeight = false,
        };
        Theme.StyleDarkCheckedListBox(_list);
        Controls.Add(_list);

        _lblCount = new Label
        {
            Location = new Point(16, 474), Size = new Size(300, 20),
            ForeColor = Theme.PurpleLight, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
        };
        Controls.Add(_lblCount);

        _btnSelectAll = IconButton.Create(Icons.Checkmark, "Bifează tot", 120, 34);
        _btnSelectAll.CustomBg = Theme.BgCardInput;
        _btnSelectAll.Location = new Point(16, 506);
        _btnSelectAll.Click += (_, _) =>
        {
            // Toggles between two states. If any item is unchecked, everything gets checked; if
            // all are already checked, everything gets unchecked. With an empty list, the loop
            // does nothing.
            var checkAll = _list.CheckedIndices.Count != _list.Items.Count || _list.Items.Count == 0;
            for (var i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, checkAll);
            UpdateCount();
        };
        Controls.Add(_btnSelectAll);

        _lblStatus = new Label
        {
            Location = new Point(148, 512), Size = new Size(290, 24),
            ForeColor = Theme.TextMuted, Font = new Font("Segoe UI", 8.5f),
        };
        Controls.Add(_lblStatus);

        _btnSend = IconButton.CreatePrimary(Icons.Send, "Transmite", 144, 34);
        _btnSend.Location = new Point(460, 506);
        _btnSend.Click += async (_, _) => await SendAsync();
        Controls.Add(_btnSend);

        // ItemCheck fires before the item's state changes, so the changing index is counted by its
        // new value rather than read back from the list.
        _list.ItemCheck += (_, e) => SetCount(CountChecked(e.Index, e.NewValue == CheckState.Checked));

        var contacts = _profiles.Where(p => p.Id != _myId && p.PresenceStatus != "offline")
                                .OrderBy(p => p.DisplayName).ToList();
        // The items are the UserProfile objects themselves, which is why SendAsync can cast each
        // checked item back to UserProfile to get its id.
        foreach (var p in contacts) _list.Items.Add(p);

        if (contacts.Count == 0)
        {
            _lblStatus.Text = "Nu ai prieteni online.";
            _lblStatus.ForeColor = Theme.StatusBusy;
            _btnSend.Enabled = false;
        }
        UpdateCount();
    }

    /// <summary>
    /// Passing -1 matches no index, so every item's current checked state is read from the list.
    /// </summary>
    private void UpdateCount() => SetCount(CountChecked(-1));

    private int CountChecked(int index, bool willBeChecked = false)
    {
        var n = 0;
        for (var i = 0; i < _list.Items.Count; i++)
            if (i == index ? willBeChecked : _list.GetItemChecked(i)) n++;
        return n;
    }

    private void SetCount(int n)
    {
        _lblCount.Text = n > 0 ? $"{n} selectat" + (n == 1 ? "" : "i") : "Niciun contact bifat";
        // The caption is only changed while the button is enabled. This keeps "Se transmite..." in
        // place during sending and leaves the plain caption when there are no contacts.
        if (_btnSend.Enabled) _btnSend.Label = n > 0 ? $"Transmite ({n})" : "Transmite";
    }

    private async Task SendAsync()
    {
        var text = _txtMessage.Text.Trim();
        if (text.Length == 0)
        {
            _lblStatus.Text = "Scrie mesajul întâi.";
            _lblStatus.ForeColor = Theme.StatusBusy;
            return;
        }

        // Ids are taken from the checked indices in list order, and empty ids are dropped.
        var ids = _list.CheckedIndices.Cast<int>()
                       .Select(i => ((UserProfile)_list.Items[i]).Id)
                       .Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (ids.Count == 0)
        {
            _lblStatus.Text = "Bifează cel puțin un contact.";
            _lblStatus.ForeColor = Theme.StatusBusy;
            return;
        }

        // Disabled during the await so a second click cannot start another broadcast.
        _btnSend.Enabled = false; _btnSend.Label = "Se transmite...";
        _lblStatus.Text = "Se trimite...";
        _lblStatus.ForeColor = Theme.TextMuted;

        var (sentCount, totalRequested) = await _api.BroadcastMessageAsync(text, ids);

        _btnSend.Enabled = true; _btnSend.Label = "Transmite";
        _lblStatus.Text = $"Trimis la {sentCount} din {totalRequested}.";
        _lblStatus.ForeColor = sentCount > 0 ? Theme.StatusOnline : Theme.StatusBusy;
        // If nothing was sent, the dialog stays open with the count in red so the user can retry.
        if (sentCount > 0) Close();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }
}
