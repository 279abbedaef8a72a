/*
 * Builds a fixed-size dialog for composing a story that can hold text, a palette background, a
 * text colour, a font style, optional music, and one uploaded image or video. Each control writes
 * into the form's string fields and invalidates the preview panel, whose Paint handler redraws
 * everything from those fields. Picking media uploads the file through ApiClient first, and only a
 * successful upload changes the story type and media URL. Publishing sends the fields to
 * CreateStoryAsync, runs the optional callback on success and closes the form. InputBox is a small
 * modal text prompt used here for the music entry.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GalriTro;

/// <summary>
/// Keeps every story setting as a string in the form passed to CreateStoryAsync, and the preview
/// parses these strings back for drawing.
/// </summary>
public sealed class StoryComposerForm : Form
{
    private readonly ApiClient _api;
    /// <summary>
    /// Invoked only after a successful publish, just before the form closes.
    /// </summary>
    private readonly Action? _onChanged;

    private readonly Label _lblHint;
    private IconButton _btnPublish = null!;
    private IconButton _btnPick = null!;
    private IconButton _btnVideo = null!;
    private Label _lblUpload;
    /// <summary>
    /// Owned by this form and used only for drawing. PickImage replaces it and the Dispose override
    /// releases it, while _mediaUrl holds what is actually published.
    /// </summary>
    private Image? _previewImage;

    private readonly TextBox _txt = new();
    private readonly Panel _preview = new();

    /// <summary>
    /// Set to "image" or "video" only after a successful upload, and no shown path sets it back to
    /// "text".
    /// </summary>
    private string _type = "text";            // text | image | video
    private string _mediaUrl = "";
    /// <summary>
    /// Colours are kept as "#RRGGBB" strings, and ParseColor converts them back when painting.
    /// </summary>
    private string _bg = "#1E293B";
    private string _fg = "#FFFFFF";
    private string _style = "normal";
    private string _music = "";

    /// <summary>
    /// The background combo lists the Names in this same order, so its SelectedIndex indexes
    /// straight into this array. The first entry matches the initial _bg.
    /// </summary>
    private static readonly (string Hex, string Name)[] Palettes =
    {
        ("#1E293B", "Anthracite"),
        ("#4C1D95", "Mov"),
        ("#064E3B", "Pădure"),
        ("#7F1D1D", "Roșu"),
        ("#0C4A6E", "Ocean"),
        ("#3B0724", "Fruze"),
    };

    /// <summary>
    /// The style combo is filled from this array in order, so its index maps back here, and
    /// PreviewFont turns each value into a font.
    /// </summary>
    private static readonly string[] Styles = { "normal", "bold", "impact", "big", "small", "hand" };

    public StoryComposerForm(ApiClient api, Action? onChanged = null)
    {
        _api = api;
        _onChanged = onChanged;
        Text = "Poveste nouă — dispare în 24h";
        ClientSize = new Size(440, 620);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.BgCard;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        DoubleBuffered = true;
        // Reading Handle creates the native window at this point, so the title-bar call has a
        // window to act on.
        Theme.EnableDarkTitleBar(Handle);

        _lblHint = new Label
        {
            Text = "Povestea ta dispare singură după 24 de ore.",
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Location = new Point(14, 12),
        };
        Controls.Add(_lblHint);

        _preview.Location = new Point(14, 40);
        _preview.Size = new Size(412, 300);
        _preview.Paint += Preview_Paint;
        Controls.Add(_preview);

        _txt.Multiline = true;
        _txt.ScrollBars = ScrollBars.None;
        _txt.Size = new Size(412, 56);
        // Repainting on each keystroke keeps the preview in step with the text.
        _txt.TextChanged += (_, _) => _preview.Invalidate();
        var wrapTxt = Design.WrapInput(_txt, 12);
        wrapTxt.Location = new Point(14, 352);
        wrapTxt.Size = new Size(412, 56);
        Controls.Add(wrapTxt);

        var cmbStyle = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(14, 418),
            Size = new Size(200, 24),
            Font = new Font("Segoe UI", 8.5f),
        };
        Theme.StyleDarkComboBox(cmbStyle, 24);
        foreach (var s in Styles) cmbStyle.Items.Add(s);
        // The index is set before the handler below is attached, so no event fires, and _style
        // already holds "normal", which matches entry 0.
        cmbStyle.SelectedIndex = 0;
        // Casting from the combo index is valid only because the items were added in Styles order.
        cmbStyle.SelectedIndexChanged += (_, _) => { _style = Styles[cmbStyle.SelectedIndex]; _preview.Invalidate(); };
        Controls.Add(cmbStyle);

        var cmbBg = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(226, 418),
            Size = new Size(200, 24),
            Font = new Font("Segoe UI", 8.5f),
        };
        Theme.StyleDarkComboBox(cmbBg, 24);
        foreach (var p in Palettes) cmbBg.Items.Add(p.Name);
        // Same ordering rule as the style combo, this time with Palettes.
        cmbBg.SelectedIndex = 0;
        cmbBg.SelectedIndexChanged += (_, _) => { _bg = Palettes[cmbBg.SelectedIndex].Hex; _preview.Invalidate(); };
        Controls.Add(cmbBg);

        var btnFg = IconButton.Create(Icons.Sliders, "Culoare text", 200, 32, isDanger: false);
        btnFg.CustomBg = Theme.BgCardInput;
        btnFg.Location = new Point(14, 452);
        btnFg.Click += (_, _) =>
        {
            // The dialog opens on the current text colour, or white if _fg does not parse.
            using var dlg = new ColorDialog { Color = ParseColor(_fg, Color.White), FullOpen = true };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Alpha is dropped and the channels become two uppercase hex digits each; for
                // example R=255, G=128, B=0 gives "#FF8000", the six-digit form ParseColor
                // accepts.
                _fg = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
                _preview.Invalidate();
            }
        };
        Controls.Add(btnFg);

        _btnPick = IconButton.Create(Icons.Image, "Alege imagine", 200, 32, isDanger: false);
        _btnPick.CustomBg = Theme.BgCardInput;
        _btnPick.Location = new Point(226, 452);
        _btnPick.Click += (_, _) => PickImage();
        Controls.Add(_btnPick);

        _btnVideo = IconButton.Create(Icons.Video, "Alege videoclip", 200, 32, isDanger: false);
        _btnVideo.CustomBg = Theme.BgCardInput;
        _btnVideo.Location = new Point(14, 490);
        _btnVideo.Click += (_, _) => PickVideo();
        Controls.Add(_btnVideo);

        _lblUpload = new Label
        {
            Location = new Point(226, 496),
            Size = new Size(200, 20),
            ForeColor = Theme.TextMuted,
            Text = "",
        };
        Controls.Add(_lblUpload);

        var btnMusic = IconButton.Create(Icons.Headphones, "Muzică (opțional)", 412, 32, isDanger: false);
        btnMusic.CustomBg = Theme.BgCardInput;
        btnMusic.Location = new Point(14, 528);
        btnMusic.Click += (_, _) =>
        {
            using var dlg = new InputBox { Text = "Piesa din poveste" };
            // The prompt opens with the current track, and Cancel leaves _music unchanged. An
            // empty value hides the music line in the preview.
            dlg.SetInitial(_music);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _music = dlg.Value;
                _preview.Invalidate();
            }
        };
        Controls.Add(btnMusic);

        _btnPublish = IconButton.CreatePrimary(Icons.Upload, "Publică povestea", 412, 38);
        _btnPublish.Location = new Point(14, 566);
        // PublishAsync disables this button while the request runs, so repeat clicks do not send
        // the story twice.
        _btnPublish.Click += async (_, _) => await PublishAsync();
        Controls.Add(_btnPublish);

        // This starting text is real content rather than a placeholder, so it is published as the
        // story text if the user leaves it unchanged.
        _txt.Text = "Ce se întâmplă la tine acum?";
        _txt.SelectionStart = 0;
        _txt.ForeColor = Color.White;
    }

    /// <summary>
    /// The upload runs before the local file is read. A failed upload only updates the status label
    /// and leaves the story as it was.
    /// </summary>
    private async void PickImage()
    {
        using var ofd = new OpenFileDialog
        {
            Filter = "Imagini|*.png;*.jpg;*.jpeg;*.gif;*.bmp",
            Title = "Alege o imagine pentru poveste",
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // Like a video, the image is uploaded first, so that other users can load it.
        _lblUpload.Text = "Se încarcă imaginea..."; _lblUpload.ForeColor = Theme.TextMuted;
        var (ok, url, error) = await _api.UploadFileAsync(ofd.FileName);
        _lblUpload.Text = ok ? "Imagine încărcată" : error;
        _lblUpload.ForeColor = ok ? Theme.StatusOnline : Theme.StatusBusy;
        if (!ok) return;
        try
        {
            // An image that uploaded but cannot be read or decoded here leaves _type, _mediaUrl
            // and the preview unchanged.
            using var fs = File.OpenRead(ofd.FileName);
            var ms = new MemoryStream();
            // Copy the file into memory and build the Bitmap from that copy. This way the image
            // file is not kept locked while the dialog is open. The copy stays open, as GDI+ reads
            // from it for the bitmap's whole life.
            await fs.CopyToAsync(ms);
            ms.Position = 0;
            // Dispose the previous preview only once the new Bitmap is built. If the constructor
            // throws, the previous image and path stay as they were.
            var img = new Bitmap(ms);
            _previewImage?.Dispose();
            _previewImage = img;
        }
        catch (Exception) { return; }
        // The story switches to the image only after both the upload and the local preview have
        // succeeded.
        _mediaUrl = url;
        _type = "image";
        if (_btnPick is not null) _btnPick.Label = "Schimbă imagine";
        _preview.Invalidate();
    }

    /// <summary>
    /// Videos get no local preview, because Preview_Paint draws only images, so the panel keeps
    /// showing the background, text and music.
    /// </summary>
    private async void PickVideo()
    {
        using var ofd = new OpenFileDialog
        {
            Filter = "Video|*.mp4;*.m4v;*.webm;*.mov;*.avi",
            Title = "Alege un videoclip pentru poveste",
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        if (_lblUpload is not null)
        {
            _lblUpload.Text = "Se încarcă videoclipul...";
            _lblUpload.ForeColor = Theme.TextMuted;
        }
        // On failure, the server's error text is shown in red-status colour and nothing else
        // changes.
        var (ok, url, error) = await _api.UploadFileAsync(ofd.FileName);
        if (!ok)
        {
            if (_lblUpload is not null)
            {
                _lblUpload.Text = error;
                _lblUpload.ForeColor = Theme.StatusBusy;
            }
            return;
        }
        // For videos, the URL returned by the server is stored as the story content, instead of
        // the local path.
        _mediaUrl = url;
        _type = "video";
        if (_btnVideo is not null) _btnVideo.Label = "Schimbă videoclip";
        if (_lblUpload is not null)
        {
            // Integer division gives whole mebibytes, so 5,500,000 bytes becomes 5371 and then 5
            // MB, and any file under 1 MiB shows 0 MB.
            _lblUpload.Text = $"Videoclip încărcat ({new FileInfo(ofd.FileName).Length / 1024 / 1024} MB)";
            _lblUpload.ForeColor = Theme.StatusOnline;
        }
        _preview.Invalidate();
    }

    private async Task PublishAsync()
    {
        // For image and video stories the content is the uploaded URL, not the text.
        // The text box is still drawn in the preview but is not sent as content.
        var content = _type == "image" || _type == "video" ? _mediaUrl : _txt.Text.Trim();
        // Text is trimmed first, so a text story made only of spaces counts as empty and is
        // refused here.
        if (string.IsNullOrWhiteSpace(content))
        {
            MessageBox.Show(this, "Scrie ceva sau alege o imagine.", "Poveste goală", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_btnPublish is not null) { _btnPublish.Label = "Se publică..."; _btnPublish.Enabled = false; }
        // The empty-string arguments are passed as fixed values, and the result is only a success
        // flag.
        var ok = await _api.CreateStoryAsync(_type, content, _bg, _fg, _style, "", "", _music);
        // The button is restored whatever the result, so the user can retry after a failure.
        if (_btnPublish is not null) { _btnPublish.Label = "Publică povestea"; _btnPublish.Enabled = true; }
        _btnPublish.Enabled = true;
        if (!ok)
        {
            MessageBox.Show(this, "Nu am putut publica povestea pe server.", "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The caller is notified only for a published story, and then the dialog closes.
        _onChanged?.Invoke();
        Close();
    }

    /// <summary>
    /// Draws in layers, each on top of the last: the background colour, the image if any, the
    /// centred text, then the music line.
    /// </summary>
    private void Preview_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var r = _preview.ClientRectangle;
        using (var bgBrush = new SolidBrush(ParseColor(_bg, Color.FromArgb(30, 41, 59))))
            g.FillRectangle(bgBrush, r);

        if (_type == "image" && _previewImage is not null)
        {
            try
            {
                var img = _previewImage;
                // Fits the image inside the panel while keeping its aspect ratio. In the 412x300
                // panel (ratio about 1.37), an 800x400 image has ratio 2, so it is drawn at
                // 412x206 with a top offset of 47, while a 300x600 image (ratio 0.5) is drawn at
                // 150x300 with a left offset of 131.
                var ratio = (double)img.Width / img.Height;
                var pRatio = (double)r.Width / r.Height;
                int w, h;
                if (ratio > pRatio) { w = r.Width; h = (int)(w / ratio); }
                else { h = r.Height; w = (int)(h * ratio); }
                g.DrawImage(img, new Rectangle((r.Width - w) / 2, (r.Height - h) / 2, w, h));
            }
            catch (Exception ex) { Caught.Note("StoryComposerForm.cs:275", ex); }
        }

        using var font = PreviewFont();
        using var fgBrush = new SolidBrush(ParseColor(_fg, Color.White));
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // Insets of 16 px at the sides and 8 px at the top and bottom leave a 380x284 text area in
        // a 412x300 panel.
        var textRect = new RectangleF(16, 8, r.Width - 32, r.Height - 16);
        // The width is fixed and the height is effectively unbounded, so the result is the wrapped
        // height of the text.
        var measured = g.MeasureString(_txt.Text, font, new SizeF(textRect.Width, 10000f));
        // When the text is too tall, the font shrinks once by 8 points with a floor of 10, so 36
        // becomes 28 and 14 becomes 10. Text that still does not fit is drawn at that size anyway.
        var drawFont = measured.Height > textRect.Height
            ? new Font(font.FontFamily, Math.Max(10f, font.SizeInPoints - 8f), font.Style)
            : font;
        using (drawFont)
            g.DrawString(_txt.Text, drawFont, fgBrush, textRect, sf);

        if (!string.IsNullOrEmpty(_music))
        {
            using var iconFont = Icons.IconFontOf(9f);
            using var textFont = new Font("Segoe UI", 8.5f);
            using var brush = new SolidBrush(Color.FromArgb(220, 255, 255, 255));
            // The music line sits near the bottom-left, with the icon at x 10 and the name at x
            // 26, in white with alpha 220.
            g.DrawString(Icons.Headphones, iconFont, brush, 10, r.Height - 21);
            g.DrawString(_music, textFont, brush, 26, r.Height - 22);
        }
    }

    private Font PreviewFont()
    {
        // "normal" and "bold" fall through to the default of 22, and only "bold" and "impact" get
        // the bold style.
        var size = _style switch { "impact" => 26f, "big" => 36f, "small" => 14f, "hand" => 22f, _ => 22f };
        var bold = _style == "bold" || _style == "impact" ? FontStyle.Bold : FontStyle.Regular;
        var family = _style == "hand" ? "Comic Sans MS" : "Segoe UI";
        // If the chosen family cannot be constructed, the same size and style are used with the
        // default family.
        try { return new Font(family, size, bold); }
        catch { return new Font("Segoe UI", size, bold); }
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        try
        {
            // All leading '#' characters are removed, and anything other than six characters falls
            // back. For example, "#1E293B" becomes 30, 41, 59, the same values as the background
            // fallback, and the result is always fully opaque.
            hex = hex.TrimStart('#');
            if (hex.Length != 6) return fallback;
            return Color.FromArgb(
                Convert.ToInt32(hex[..2], 16),
                Convert.ToInt32(hex.Substring(2, 2), 16),
                Convert.ToInt32(hex.Substring(4, 2), 16));
        }
        catch { return fallback; }
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap is released only on an explicit dispose, when managed objects may still be
        // touched.
        if (disposing) { _previewImage?.Dispose(); _previewImage = null; }
        base.Dispose(disposing);
    }
}

/// <summary>
/// A modal single-line prompt. Both buttons set DialogResult so that a click closes the form, and
/// Accept/Cancel map Enter and Escape to them.
/// </summary>
internal sealed class InputBox : Form
{
    private readonly TextBox _tb;
    /// <summary>
    /// A null value is stored as an empty string.
    /// </summary>
    public void SetInitial(string v) => _tb.Text = v ?? "";
    public string Value => _tb.Text;
    public InputBox()
    {
        Text = "Text";
        ClientSize = new Size(340, 120);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        BackColor = Theme.BgCard;
        _tb = new TextBox();
        var basePanel = Design.WrapInput(_tb, 8);
        basePanel.Location = new Point(12, 30);
        basePanel.Size = new Size(316, 24);
        Controls.Add(basePanel);
        var btnOk = new Button
        {
            Text = "OK", DialogResult = DialogResult.OK, Location = new Point(172, 70),
            Size = new Size(76, 28), FlatStyle = FlatStyle.Flat,
            BackColor = Theme.PurpleGlow, ForeColor = Color.White,
        };
        btnOk.FlatAppearance.BorderSize = 0;
        Controls.Add(btnOk);
        var btnCancel = new Button
        {
            Text = "Anulează", DialogResult = DialogResult.Cancel, Location = new Point(252, 70),
            Size = new Size(76, 28), FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BgCardInput, ForeColor = Color.White,
        };
        btnCancel.FlatAppearance.BorderColor = Theme.BorderSubtle;
        Controls.Add(btnCancel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus is set once the window is shown, because the text box cannot take focus before the
        // form is visible.
        _tb.Focus();
    }
}
