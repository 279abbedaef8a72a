/*
 * Provides a picker for built-in emoticons, expansion of Yahoo-style text shortcuts, and a dialog
 * for managing the user's own uploaded emoticons. EmoticonPickerForm builds a grid of emoji
 * buttons from All and hands the chosen symbol to a callback before closing. ExpandShortcuts works
 * on its own, rewriting whole whitespace-separated words through ShortcutMap. ShowCustomAsync
 * opens CustomEmoticonForm modally over the caller's list of custom emoticons, which the form
 * edits in place. There, picking an image uploads it, registers it under the typed shortcut and
 * refills the list from a sync, and Render rebuilds the cards, each loading its picture
 * asynchronously.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace GalriTro;

/// <summary>
/// Symbol is what a pick inserts; Name and Shortcut only make up the button tooltip text in OnLoad.
/// </summary>
public sealed class EmoticonDef
{
    public string Code { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public string Shortcut { get; set; } = "";
}

public class EmoticonPickerForm : Form
{
    /// <summary>
    /// The order of this list is the order of the buttons in the picker grid.
    /// </summary>
    public static readonly List<EmoticonDef> All = new()
    {
        new() { Code = "happy",     Symbol = "😊", Name = "Happy",     Shortcut = ":)" },
        new() { Code = "sad",       Symbol = "😢", Name = "Sad",       Shortcut = ":(" },
        new() { Code = "wink",      Symbol = "😉", Name = "Winking",   Shortcut = ";)" },
        new() { Code = "grin",      Symbol = "😁", Name = "Big Grin",  Shortcut = ":D" },
        new() { Code = "tongue",    Symbol = "😛", Name = "Tongue",    Shortcut = ":-P" },
        new() { Code = "kiss",      Symbol = "😘", Name = "Kiss",      Shortcut = ":-*" },
        new() { Code = "surprised", Symbol = "😲", Name = "Surprised", Shortcut = ":-O" },
        new() { Code = "cool",      Symbol = "😎", Name = "Cool",      Shortcut = "8-)" },
        new() { Code = "angry",     Symbol = "😡", Name = "Angry",     Shortcut = ">:(" },
        new() { Code = "blush",     Symbol = "😳", Name = "Blush",     Shortcut = ":-$" },
        new() { Code = "pout",      Symbol = "😤", Name = "Pout",      Shortcut = "[-(" },
        new() { Code = "thinking",  Symbol = "🤔", Name = "Thinking",  Shortcut = ":-\\" },
        new() { Code = "love",      Symbol = "😍", Name = "Love",      Shortcut = ":-x" },
        new() { Code = "eyebrow",   Symbol = "🤨", Name = "Eyebrow",   Shortcut = "/:)" },
        new() { Code = "sweat",     Symbol = "😰", Name = "Nervous",   Shortcut = ":-SS" },
        new() { Code = "sleepy",    Symbol = "😴", Name = "Sleepy",    Shortcut = "(:|" },
        new() { Code = "applause",  Symbol = "👏", Name = "Applause",  Shortcut = "=D>" },
        new() { Code = "angel",     Symbol = "😇", Name = "Angel",     Shortcut = "O:-)" },
        new() { Code = "devil",     Symbol = "😈", Name = "Devil",     Shortcut = "]:D<" },
        new() { Code = "crying",    Symbol = "😭", Name = "Crying",    Shortcut = ":-(((" },
        new() { Code = "nerd",      Symbol = "🤓", Name = "Nerd",      Shortcut = "8-|" },
        new() { Code = "coffee",    Symbol = "☕", Name = "Coffee",    Shortcut = "~O)" },
        new() { Code = "clover",    Symbol = "🍀", Name = "Good luck", Shortcut = "%%-" },
        new() { Code = "buzz",      Symbol = "⚡", Name = "Buzz",      Shortcut = ":buzz:" },
    };

    /// <summary>Scurtăturile clasice Yahoo Messenger → simbol.</summary>
    private static readonly Dictionary<string, string> ShortcutMap = new(StringComparer.Ordinal)
    {
        [":)"] = "😊", [":-)"] = "😊",
        [":("] = "😢", [":-("] = "😢",
        [";)"] = "😉", [";-)"] = "😉",
        [":D"] = "😁", [":-D"] = "😁",
        [":-P"] = "😛", [":-p"] = "😛", [":p"] = "😛", [":P"] = "😛",
        [":-*"] = "😘", [":*"] = "😘",
        [":-O"] = "😲", [":-o"] = "😲", [":O"] = "😲", [":o"] = "😲",
        ["8-)"] = "😎", ["8-|"] = "🤓",
        [">:("] = "😡", ["[-("] = "😤",
        [":-\\"] = "🤔", [":/"] = "🤔",
        [":-x"] = "😍", ["/:)"] = "🤨", [":-SS"] = "😰", ["(:|"] = "😴",
        ["=D>"] = "👏", ["O:-)"] = "😇", ["]:D<"] = "😈", [":-((("] = "😭",
        [":-$"] = "😳", ["~O)"] = "☕", ["%%-"] = "🍀", ["~:>"] = "🐔",
    };

    /// <summary>
    /// Înlocuiește cuvintele-shortcut cu emoji-ul atașat.
    ///
    /// Textul se împarte după spații; doar un cuvânt care e EXACT un shortcut
    /// e convertit. Un shortcut lipit de alte caractere face parte dintr-un
    /// cuvânt și rămâne neschimbat.
    /// </summary>
    public static string ExpandShortcuts(string text)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        // The capture group makes Regex.Split keep each whitespace run as its own element, so
        // Concat restores the original spacing. For example, "hi :) there" splits into hi, space,
        // :), space, there and becomes "hi 😊 there", while ":)," matches nothing. Matching is
        // ordinal, so ":d" is not converted either.
        var parts = Regex.Split(text, @"(\s+)");
        for (int i = 0; i < parts.Length; i++)
            if (ShortcutMap.TryGetValue(parts[i], out var sym)) parts[i] = sym;
        return string.Concat(parts);
    }
    /// <summary>
    /// Receives the chosen symbol; it is set once, by the constructor.
    /// </summary>
    private readonly Action<string> _onPick;

    public EmoticonPickerForm(Action<string> onPick)
    {
        // Only window properties are set here; the controls are built in OnLoad.
        _onPick = onPick;
        Text = "Bubu! Smileys";
        Size = new Size(380, 340);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;
        DoubleBuffered = true;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Needs the window handle, which exists by the time OnLoad runs.
        Theme.EnableDarkTitleBar(Handle);

        var hint = new Label { Text = "Alege un emoticon — hover arata shortcut-ul Yahoo clasic", Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8f), ForeColor = Theme.TextSecondary, BackColor = Theme.BgCard };
        Controls.Add(hint);

        var tips = new ToolTip();
        // Buttons go into grid, which ScrollColumn returns together with its scrolling container.
        var (scroll, grid) = Design.ScrollColumn(Theme.BgDark, new Padding(10), FlowDirection.LeftToRight, true);
        foreach (var em in All)
        {
            // Tag keeps the definition with the button, although the handlers below capture em
            // directly.
            var btn = new Button
            {
                Text = em.Symbol, Size = new Size(48, 48), FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Emoji", 18f),
                BackColor = Theme.BgCardInput, ForeColor = Color.White, Cursor = Cursors.Hand,
                Margin = new Padding(3), Tag = em,
            };
            btn.FlatAppearance.BorderColor = Theme.BorderSubtle;
            tips.SetToolTip(btn, em.Name + " (" + em.Shortcut + ")");
            // Hover applies a translucent purple tint; leaving restores the normal input
            // background.
            btn.MouseEnter += (_, _) => btn.BackColor = Color.FromArgb(40, 124, 58, 237);
            btn.MouseLeave += (_, _) => btn.BackColor = Theme.BgCardInput;
            // The callback receives the symbol followed by a space, and then the picker closes
            // itself.
            btn.Click += (_, _) => { _onPick(em.Symbol + " "); Close(); };
            grid.Controls.Add(btn);
        }
        // scroll is added after hint and then brought to the front of the z-order, which WinForms
        // docks last. A docked scroll therefore takes the space left below the top-docked hint.
        Controls.Add(scroll);
        scroll.BringToFront();
    }

    /// <summary>
    /// Fereastra de emoticoane personalizate: lista + upload avatar + adaugă.
    /// </summary>
    public static async Task ShowCustomAsync(ApiClient api, List<UserProfile> profiles,
        List<CustomEmoticonItem> custom, string myId, Action<string>? onPickShortcut = null)
    {
        // The dialog is modal and is disposed when ShowDialog returns. A null callback becomes a
        // no-op, and the returned Task completes only after the dialog has closed.
        using var dlg = new CustomEmoticonForm(api, custom, myId);
        dlg.SetPickCallback(onPickShortcut ?? (_ => { }));
        dlg.ShowDialog();
        await Task.CompletedTask;
    }
}

sealed class CustomEmoticonForm : Form
{
    private readonly ApiClient _api;
    /// <summary>
    /// This is the caller's own list: the form clears, refills and removes entries in place, so the
    /// caller sees the changes after the dialog closes.
    /// </summary>
    private readonly List<CustomEmoticonItem> _custom;
    private readonly string _myId;
    private readonly FlowLayoutPanel _grid;
    private readonly TextBox _txtShortcut;
    private readonly Label _lblStatus;
    /// <summary>
    /// Null until SetPickCallback is called; before then, card clicks do nothing.
    /// </summary>
    private Action<string>? _onPickShortcut;
    /// <summary>
    /// Holds the local file path while an upload runs, then the uploaded URL on success or an empty
    /// string on failure.
    /// </summary>
    private string _pendingPath = "";

    public CustomEmoticonForm(ApiClient api, List<CustomEmoticonItem> custom, string myId)
    {
        _api = api; _custom = custom; _myId = myId;
        Text = "Emoticoanele mele"; ClientSize = new Size(520, 420);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;

        var (scroll, grid) = Design.ScrollColumn(Theme.BgDark, new Padding(10), FlowDirection.LeftToRight, true);
        _grid = grid;

        var strip = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Theme.BgCard };
        strip.Controls.Add(new Label { Text = "Scurtătură (se scrie :nume: în chat)", ForeColor = Theme.TextSecondary, AutoSize = true, Location = new Point(12, 12) });
        // Default shortcut; after each successful upload the box is reset to a single colon.
        _txtShortcut = new TextBox { Text = ":bubata:" };
        var wrap = Design.WrapInput(_txtShortcut, 8);
        wrap.Location = new Point(12, 32); wrap.Size = new Size(200, 26);
        strip.Controls.Add(wrap);
        var btnPick = new Button { Text = Icons.Image + " Alege imagine (GIF/PNG)", Location = new Point(226, 31), Size = new Size(190, 28), FlatStyle = FlatStyle.Flat, BackColor = Theme.BgCardInput, ForeColor = Theme.TextWhite, Cursor = Cursors.Hand };
        btnPick.FlatAppearance.BorderColor = Theme.BorderSubtle;
        btnPick.Click += async (_, _) => await PickAsync();
        strip.Controls.Add(btnPick);
        _lblStatus = new Label { Location = new Point(12, 68), Size = new Size(490, 20), ForeColor = Theme.TextMuted };
        strip.Controls.Add(_lblStatus);

        // strip is added after scroll, so it sits behind it in z-order, is docked first and takes
        // the top.
        Controls.Add(scroll);
        Controls.Add(strip);
        // The list is drawn once here; every later change calls Render again.
        Render();
    }

    private async Task PickAsync()
    {
        using var ofd = new OpenFileDialog { Filter = "Imagini|*.png;*.jpg;*.jpeg;*.gif", Title = "Alege emoticonul" };
        // Cancelling the file dialog leaves the status, the pending path and the list untouched.
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        _pendingPath = ofd.FileName;
        _lblStatus.Text = "Se încarcă...";
        _lblStatus.ForeColor = Theme.TextMuted;
        // UploadFileAsync returns the success flag, the server URL and an error text as one tuple.
        var (ok, url, err) = await _api.UploadFileAsync(ofd.FileName);
        _lblStatus.Text = ok ? "✓ gata — apasă Adaugă" : "⚠ " + err;
        _lblStatus.ForeColor = ok ? Theme.StatusOnline : Theme.StatusBusy;
        _pendingPath = ok ? url : "";
        if (ok)
        {
            // The emoticon is added right after the upload, using whatever shortcut is in the box
            // at that moment.
            // Its id is made inside ApiClient, so the list is refilled from the server to show it.
            if (await _api.AddCustomEmoticonAsync(_txtShortcut.Text.Trim(), _pendingPath) && await _api.SyncAsync() is { } sync)
            { _custom.Clear(); _custom.AddRange(sync.CustomEmoticons); }
            // The reset and redraw run after every successful upload, even when adding or syncing
            // failed; in that case the list stays as it was.
            _txtShortcut.Text = ":";
            Render();
        }
    }

    private static async Task LoadEmoticonImageAsync(PictureBox pic, string url)
    {
        try
        {
            // Only URLs starting with http, which includes https, are fetched. Anything else, and
            // any download or decode error, leaves the picture empty.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http")) return;
            // Each call uses its own client with a 10-second timeout.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var data = await http.GetByteArrayAsync(url);
            // The stream is not disposed: GDI+ reads the bitmap (and each frame of a GIF) from it
            // for as long as the bitmap lives.
            var ms = new System.IO.MemoryStream(data);
            var bmp = new Bitmap(ms);
            // A newer Render may have disposed this card while the download ran; the bitmap is
            // then dropped instead of assigned.
            if (pic.IsDisposed) { bmp.Dispose(); return; }
            void Apply()
            {
                if (pic.IsDisposed) { bmp.Dispose(); return; }
                // The previous image is disposed only after the new one is in place.
                var old = pic.Image; pic.Image = bmp; old?.Dispose();
            }
            // Off the UI thread, the assignment is posted with BeginInvoke. If posting throws, the
            // bitmap is disposed because nothing else will own it.
            if (pic.InvokeRequired) { try { pic.BeginInvoke(Apply); } catch { bmp.Dispose(); } }
            else Apply();
        }
        catch { }
    }

    private void Render()
    {
        // Layout is suspended while the cards are rebuilt and resumed at the end.
        _grid.SuspendLayout();
        // The old cards are disposed, with their buttons and pictures, before the grid is cleared.
        foreach (var old in _grid.Controls.Cast<Control>().ToList()) old.Dispose();
        _grid.Controls.Clear();
        // Only the current user's emoticons are shown, though the shared list can hold other
        // users' entries.
        var mine = _custom.Where(e => e.UserId == _myId).ToList();
        if (mine.Count == 0)
            _grid.Controls.Add(new Label { Text = "Nu ai încă niciun emoticon propriu. Alege o imagine de sus — se trimite pe server și devine disponibil tuturor.", ForeColor = Theme.TextMuted, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(10, 20, 10, 10) });
        foreach (var e in mine)
        {
            var card = new Panel { Size = new Size(84, 92), Margin = new Padding(4), BackColor = Theme.BgCard };
            var pic = new PictureBox { Dock = DockStyle.Top, Height = 48, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            // Relative paths get the discovered server URL prepended, with its trailing slash
            // trimmed, so a base ending in / plus /x.gif gives a single slash.
            var url = e.ImageUrl.StartsWith("/") ? ApiClient.DiscoverServerUrl().TrimEnd('/') + e.ImageUrl : e.ImageUrl;
            // This call is not awaited: Render returns at once, and each picture fills in when its
            // download finishes.
            LoadEmoticonImageAsync(pic, url);
            card.Controls.Add(pic);
            card.Controls.Add(new Label { Text = e.Shortcut, Dock = DockStyle.Bottom, Height = 18, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 7.5f) });
            var del = new Button { Text = Icons.Delete, Dock = DockStyle.Bottom, Height = 20, FlatStyle = FlatStyle.Flat, BackColor = Theme.BgCardInput, ForeColor = Color.FromArgb(244, 63, 94), Cursor = Cursors.Hand };
            del.FlatAppearance.BorderColor = Theme.BorderSubtle;
            // After the server delete is awaited, the item is removed from the shared list and the
            // whole grid is rebuilt, which disposes this card too.
            del.Click += async (_, _) => { await _api.DeleteCustomEmoticonAsync(e.Id); _custom.Remove(e); Render(); };
            card.Controls.Add(del);
            // Only the card's own uncovered surface raises this Click; clicks on the picture,
            // label or button go to those controls.
            card.Click += (_, _) => _onPickShortcut?.Invoke(e.Shortcut);
            _grid.Controls.Add(card);
        }
        _grid.ResumeLayout();
    }

    /// <summary>
    /// ShowCustomAsync calls this before ShowDialog.
    /// </summary>
    public void SetPickCallback(Action<string> cb) => _onPickShortcut = cb;
}
