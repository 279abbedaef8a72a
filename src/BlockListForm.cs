/*
 * Shows the contacts the current user has blocked and lets them unblock one. The controls are
 * built in OnLoad, after which LoadBlocks pulls a full sync, keeps its blocks and profiles, and
 * fills the owner-drawn list with the ids the user blocks. The draw handler turns each id into a
 * display name using those profiles. Unblocking checks the selection against the cached blocks,
 * calls the API, and reloads the list on success.
 */
using GalriTro.CallaTec;

namespace GalriTro;

/// <summary>dialog de gestionare blocari.</summary>
public class BlockListForm : Form
{
    private readonly ApiClient _api;
    /// <summary>
    /// Created in OnLoad, not in the constructor, so it is null until the form loads.
    /// </summary>
    private ListBox _lst = null!;
    private Label _lstEmpty = null!;
    private List<BlockEntry> _blocks = new();
    private List<UserProfile> _profiles = new();

    public BlockListForm(ApiClient api)
    {
        _api = api;
        Text = "Contacte blocate (Ignore List)";
        Size = new Size(420, 440);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.EnableDarkTitleBar(Handle);
        // An item height of 44 leaves room for the 30 px avatar drawn 6 px down and for two text
        // lines at offsets 8 and 26.
        _lst = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.BgDark, ForeColor = Theme.TextWhite,
            BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 44 };
        _lst.DrawItem += (_, pe) =>
        {
            // Owner-draw events can arrive with index -1 when nothing is drawable, so out-of-range
            // indexes are ignored.
            if (pe.Index < 0 || pe.Index >= _lst.Items.Count) return;
            var g = pe.Graphics; Theme.SetHighQuality(g);
            var id = (string)_lst.Items[pe.Index];
            // Falls back to the raw id with "user-" turned into "@" when the id has no matching
            // profile in the last sync.
            var name = _profiles.FirstOrDefault(p => p.Id == id)?.DisplayName ?? id.Replace("user-", "@");
            using var bg = new SolidBrush(Theme.BgDark);
            g.FillRectangle(bg, pe.Bounds);
            Theme.DrawAvatar(g, new Rectangle(pe.Bounds.X + 10, pe.Bounds.Y + 6, 30, 30), name, "offline", false);
            using var f1 = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            g.DrawString(name, f1, Brushes.White, pe.Bounds.X + 48, pe.Bounds.Y + 8);
            using var f2 = new Font("Segoe UI", 8);
            using var b2 = new SolidBrush(Theme.TextSecondary);
            g.DrawString("blocat — click Dreptunghi? foloseste butonul Deblocheaza", f2, b2, pe.Bounds.X + 48, pe.Bounds.Y + 26);
        };
        Controls.Add(_lst);
        _lstEmpty = new Label { Dock = DockStyle.Fill, Text = "Nu ai blocat niciun contact.", ForeColor = Theme.TextMuted,
            TextAlign = ContentAlignment.MiddleCenter, Visible = false, BackColor = Color.Transparent };
        // In front of the list, which it would otherwise stay hidden behind.
        Controls.Add(_lstEmpty); _lstEmpty.BringToFront();
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Theme.BgCard };
        var btnUnblock = IconButton.Create(Icons.Unlock, "Deblochează", 150, 34);
        btnUnblock.Location = new Point(12, 9);
        btnUnblock.Click += async (_, _) => await UnblockSelected();
        var btnRefresh = IconButton.Create(Icons.Refresh, "Reîmprospătează", 160, 34);
        btnRefresh.Location = new Point(172, 9);
        btnRefresh.Click += async (_, _) => await LoadBlocks();
        panel.Controls.Add(btnUnblock); panel.Controls.Add(btnRefresh);
        // Sent to the back so the bottom-docked panel is laid out before the fill-docked list and
        // does not cover its last rows.
        Controls.Add(panel); panel.SendToBack();
        LoadBlocks();
    }

    private async Task LoadBlocks()
    {
        var sync = await _api.SyncAsync();
        // A null sync result leaves both caches empty, so the list ends up empty and the
        // empty-state label appears.
        _blocks = sync?.Blocks ?? new();
        _profiles = sync?.Profiles ?? new();
        var myId = _api.CurrentUser?.Id ?? "";
        _lst.Items.Clear();
        // Keeps only blocks where the current user is the blocker and the blocked id is non-empty;
        // the list items are those id strings.
        foreach (var b in _blocks)
            if (b.EffBlocker == myId && b.EffBlocked is { Length: > 0 } target)
                _lst.Items.Add(target);
        if (_lstEmpty is { } empty) empty.Visible = _lst.Items.Count == 0;
    }

    private async Task UnblockSelected()
    {
        // Does nothing when no item is selected.
        if (_lst.SelectedItem is not string targetId || string.IsNullOrEmpty(targetId)) return;
        var myId = _api.CurrentUser?.Id ?? "";
        // Re-checks against the cached blocks that this user still blocks the target before
        // calling the API.
        var isActive = _blocks.Any(b => b.EffBlocker == myId && b.EffBlocked == targetId);
        if (!isActive) return;
        if (await _api.BlockUserAsync(targetId, false)) await LoadBlocks();
        else MessageBox.Show("Deblocarea a esuat.", "Hey! Bubu");
    }
}
