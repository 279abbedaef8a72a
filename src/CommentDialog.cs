/*
 * Shows a wall post's comments in a fixed-size dark window and lets the user add or delete them
 * through the API client. Sends and deletes change the post's own Comments list in place, but only
 * after the server reports success. Render then rebuilds every row from that list. The nameOf
 * callback supplies the display name shown before each comment.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalriTro;

/// <summary>
/// Dialog dark pentru comentariile unui post de perete: listă + câmp + trimite.
/// </summary>
internal sealed class CommentDialog : Form
{
    private readonly ApiClient _api;
    private readonly WallPostItem _post;
    /// <summary>
    /// Maps an author id to the name prefixed to each comment; called once per row on every render.
    /// </summary>
    private readonly Func<string, string> _nameOf;
    private readonly FlowLayoutPanel _list;
    private readonly TextBox _txt;

    /// <summary>
    /// myId decides which rows get a delete button and is the author of comments sent here; Render
    /// at the end fills the list before first display.
    /// </summary>
    public CommentDialog(ApiClient api, WallPostItem post, Func<string, string> nameOf, string myId)
    {
        _api = api;
        _post = post;
        _nameOf = nameOf;
        Text = "Comentarii";
        ClientSize = new Size(520, 460);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Theme.EnableDarkTitleBar(Handle);

        var (scroll, list) = Design.ScrollColumn(Theme.BgDark, new Padding(10), FlowDirection.TopDown, false);
        _list = list;
        Controls.Add(scroll);

        var compose = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.BgCard };
        _txt = new TextBox { PlaceholderText = "Scrie un comentariu..." };
        var box = Design.WrapInput(_txt, 8);
        box.Location = new Point(10, 12);
        box.Size = new Size(380, 28);
        var send = IconButton.CreatePrimary(Icons.Send, "Trimite", 104, 30);
        send.Location = new Point(398, 11);
        send.Click += async (_, _) => await SendAsync(myId);
        compose.Controls.Add(box);
        compose.Controls.Add(send);
        Controls.Add(compose);

        Render(myId);
    }

    private async Task SendAsync(string myId)
    {
        // Blank text sends nothing. The box is cleared before the server call. The comment joins
        // the local list only when the call succeeds, with a new local id and a round-trip UTC
        // timestamp.
        var t = _txt.Text.Trim();
        if (t.Length == 0) return;
        _txt.Clear();
        if (await _api.AddWallCommentAsync(_post.Id, t))
        {
            _post.Comments.Add(new WallCommentItem
            {
                Id = Guid.NewGuid().ToString(), AuthorId = myId, Content = t,
                CreatedAt = DateTime.UtcNow.ToString("o")
            });
            Render(myId);
        }
    }

    private void Render(string myId)
    {
        // Layout stays suspended while all rows are torn down and rebuilt, then resumes once.
        _list.SuspendLayout();
        // Disposing each old row removes it and releases its handles.
        while (_list.Controls.Count > 0) _list.Controls[0].Dispose();
        if (_post.Comments.Count == 0)
            _list.Controls.Add(new Label
            {
                Text = "Încă niciun comentariu.", ForeColor = Theme.TextMuted, AutoSize = true,
                Margin = new Padding(6, 10, 0, 0)
            });
        // Rows are ordered by CreatedAt as text; round-trip timestamps like those stamped in
        // SendAsync sort in time order.
        foreach (var c in _post.Comments.OrderBy(x => x.CreatedAt))
        {
            var row = new FlowLayoutPanel
            {
                MinimumSize = new Size(470, 34), AutoSize = true, Margin = new Padding(0, 0, 0, 6),
                BackColor = Theme.BgCardInput, WrapContents = false
            };
            // Width 400 with height 0 makes the auto-sized label wrap long text and grow downward.
            var lbl = new Label
            {
                Text = _nameOf(c.AuthorId) + ": " + c.Content, ForeColor = Theme.TextWhite,
                AutoSize = true, MaximumSize = new Size(400, 0),
                Location = new Point(10, 8), Font = new Font("Segoe UI", 9f)
            };
            row.Controls.Add(lbl);
            // Only the comment's author or the wall owner gets a delete button.
            if (c.AuthorId == myId || _post.WallOwnerId == myId)
            {
                var del = new IconSquareButton
                {
                    Icon = Icons.Delete, Size = new Size(26, 26),
                    Margin = new Padding(8, 4, 0, 0), Tip = "Șterge comentariul"
                };
                del.Click += async (_, _) =>
                {
                    // A comment sent from this dialog holds a local id the server does not know,
                    // so the server refuses it; the comment then stays, as it does on the server.
                    if (!await _api.DeleteWallCommentAsync(_post.Id, c.Id))
                    {
                        MessageBox.Show(this, "Nu am putut șterge comentariul.", "Comentarii", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The handler captured this row's comment, so exactly that instance is dropped
                    // before the rebuild.
                    _post.Comments.Remove(c);
                    Render(myId);
                };
                row.Controls.Add(del);
            }
            _list.Controls.Add(row);
        }
        _list.ResumeLayout();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Reapplies the dark title bar whenever the window handle is recreated, since the setting
        // lives on the handle.
        Theme.EnableDarkTitleBar(Handle);
    }
}
