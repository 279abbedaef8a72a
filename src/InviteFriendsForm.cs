/*
 * Builds a fixed-size dialog that shows the user's personal registration link and a ready-made
 * share message, each with a button that copies it to the clipboard. The constructor stores the
 * API client and builds every control in one pass. The link is computed once from the client's
 * base URL and current user, then reused by the text box, the share message and both copy
 * handlers. Both copy buttons go through one feedback routine, which shows a status label and
 * restarts a shared one-shot timer that hides it again.
 */
using System.Drawing.Drawing2D;

namespace GalriTro;

public class InviteFriendsForm : Form
{
    /// <summary>
    /// Source of the base URL and the current user; it is read only while the UI is built.
    /// </summary>
    private readonly ApiClient _api;
    
    private Button _btnCopyLink = null!;
    private Button _btnCopyText = null!;
    private Label _lblCopied = null!;

    /// <summary>
    /// Set once in InitializeUi before any control reads it; the link copy handler reads it again
    /// at click time.
    /// </summary>
    private string _inviteUrl = "";
    /// <summary>
    /// Used as a one-shot hide delay for the copied label: ShowCopiedFeedback restarts it and its
    /// Tick handler stops it, so the label disappears 2500 ms after the most recent copy.
    /// </summary>
    private readonly System.Windows.Forms.Timer _copiedTimer = new System.Windows.Forms.Timer { Interval = 2500 };

    public InviteFriendsForm(ApiClient api)
    {
        _api = api;
        InitializeUi();
    }

    private void InitializeUi()
    {
        Text = "Invită un prieten - HEY! Bubu";
        Size = new Size(480, 500);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;

        // A missing or unreadable icon file does not stop the dialog: Icon is left unassigned and
        // the exception is handed to Caught.Note.
        try
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
            }
        }
        catch (Exception ex)
        {
            Caught.Note("InviteFriendsForm.cs:41", ex);
        }

        // With no current user or a null UniqueId, the literal "bubu" becomes the referral value.
        // For a base URL B and id u the link is B/auth?tab=register&ref=u, with the id inserted as
        // is.
        string username =  _api.CurrentUser?.UniqueId ?? "bubu";
        _inviteUrl = $"{_api.BaseUrl}/auth?tab=register&ref={username}";

        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Theme.BgCard };
        Theme.EnableDoubleBuffering(pnlTop);
        // The header is painted by hand: a translucent diagonal gradient, an icon glyph, a title
        // and subtitle, and a one-pixel rule at y 109, the last row of the 110-pixel panel.
        pnlTop.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            var rect = new Rectangle(0, 0, pnlTop.Width, 110);
            using (var grad = new LinearGradientBrush(rect, Color.FromArgb(70, 124, 58, 237), Color.FromArgb(40, 236, 72, 153), LinearGradientMode.ForwardDiagonal))
            {
                g.FillRectangle(grad, rect);
            }

            using var iconFont = Icons.IconFontOf(26f);
            using var whiteBrush = new SolidBrush(Color.White);
            g.DrawString(Icons.Sparkle, iconFont, whiteBrush, 20, 24);

            using var textFont = new Font("Segoe UI", 13f, FontStyle.Bold);
            g.DrawString("Invită-ți prietenii pe HEY! Bubu", textFont, whiteBrush, 76, 26);

            using var subFont = new Font("Segoe UI", 9f);
            using var subBrush = new SolidBrush(Color.FromArgb(220, 225, 240));
            g.DrawString("Trimite-le link-ul tău unic pentru a vorbi instant!", subFont, subBrush, 76, 54);

            using var penBorder = new Pen(Theme.BorderSubtle);
            g.DrawLine(penBorder, 0, 109, pnlTop.Width, 109);
        };

        // Placed by absolute coordinates at y 130, leaving a 20-pixel gap under the 110-pixel
        // header; its children are positioned relative to this card.
        var pnlCard = new Panel
        {
            Location = new Point(20, 130),
            Size = new Size(424, 310),
            BackColor = Theme.BgCard
        };
        // The border rectangle is one pixel smaller than the panel so the right and bottom edges
        // fall inside the drawable area.
        pnlCard.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var borderPen = new Pen(Theme.BorderSubtle);
            Theme.DrawRoundedRect(g, borderPen, new Rectangle(0, 0, pnlCard.Width - 1, pnlCard.Height - 1), 12);
        };
        Controls.Add(pnlCard);

        var lblLinkTitle = new Label
        {
            Text = "LINK-UL TĂU DE INVITAȚIE:",
            Location = new Point(18, 16),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Theme.PurpleLight,
            AutoSize = true
        };
        pnlCard.Controls.Add(lblLinkTitle);

        // The padding insets the docked, borderless text box from the rounded outline that this
        // panel's Paint handler draws.
        var pnlUrl = new Panel
        {
            Location = new Point(18, 38),
            Size = new Size(388, 36),
            BackColor = Theme.BgCardInput,
            Padding = new Padding(10, 8, 10, 6)
        };
        pnlUrl.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var borderPen = new Pen(Theme.BorderSubtle);
            Theme.DrawRoundedRect(g, borderPen, new Rectangle(0, 0, pnlUrl.Width - 1, pnlUrl.Height - 1), 8);
        };

        // Read-only so the link can be selected and copied by hand but not edited.
        var txtUrl = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Text = _inviteUrl,
            BackColor = Theme.BgCardInput,
            ForeColor = Color.FromArgb(167, 139, 250),
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        pnlUrl.Controls.Add(txtUrl);
        pnlCard.Controls.Add(pnlUrl);

        _btnCopyLink = new Button
        {
            Text = Icons.Files + " Copiază Link-ul",
            Location = new Point(18, 86),
            Size = new Size(388, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.PurpleGlow,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnCopyLink.FlatAppearance.BorderSize = 0;
        // Copies the field rather than the text box contents, so the copied link is the one
        // computed when the UI was built.
        _btnCopyLink.Click += (_, _) =>
        {
            Clipboard.SetText(_inviteUrl);
            ShowCopiedFeedback("Link copiat în Clipboard!");
        };
        pnlCard.Controls.Add(_btnCopyLink);

        var lblTextTitle = new Label
        {
            Text = "MESAJ RECOMANDAT:",
            Location = new Point(18, 142),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = Theme.TextMuted,
            AutoSize = true
        };
        pnlCard.Controls.Add(lblTextTitle);

        // Built once from the same link; the copy handler below captures this local, so the
        // message shown and the message copied are the same string.
        string shareText = $"Hai pe Hey! Bubu Messenger! Intră pe {_inviteUrl} să vorbim cu BUZZ, apeluri și stickere retro!";
        var txtShareText = new TextBox
        {
            Text = shareText,
            Multiline = true,
            ReadOnly = true,
            Font = new Font("Segoe UI", 8.5f)
        };
        var pnlShareText = Design.WrapInput(txtShareText, 12);
        pnlShareText.Location = new Point(18, 162);
        pnlShareText.Size = new Size(388, 54);
        pnlCard.Controls.Add(pnlShareText);

        _btnCopyText = new Button
        {
            Text = "Copiază Mesajul Complet",
            Location = new Point(18, 226),
            Size = new Size(388, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BgCardInput,
            ForeColor = Theme.TextWhite,
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand
        };
        _btnCopyText.FlatAppearance.BorderColor = Theme.BorderSubtle;
        _btnCopyText.Click += (_, _) =>
        {
            Clipboard.SetText(shareText);
            ShowCopiedFeedback("Mesaj complet copiat în Clipboard!");
        };
        pnlCard.Controls.Add(_btnCopyText);

        _lblCopied = new Label
        {
            Text = "",
            Location = new Point(18, 272),
            Size = new Size(388, 24),
            ForeColor = Theme.StatusOnline,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Visible = false
        };
        pnlCard.Controls.Add(_lblCopied);

        // Stopping first makes the timer fire once per copy; the IsDisposed check skips touching
        // the label when the form is already disposed by the time the tick arrives.
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            if (IsDisposed) return;
            _lblCopied.Visible = false;
        };
        Controls.Add(pnlTop);
    }

    /// <summary>
    /// Handle is valid only once created, so the dark title bar is applied here; this override runs
    /// again whenever the handle is recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }

    /// <summary>
    /// Shared by both copy buttons. Calling Stop before Start means a second click within 2.5 s
    /// restarts the countdown, instead of the first click's timer hiding the new message early.
    /// </summary>
    private void ShowCopiedFeedback(string text)
    {
        _lblCopied.Text = text;
        _lblCopied.Visible = true;
        SoundHelper.PlayLogin();
        
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }
}
