using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalriTro;

/// <summary>
/// Fereastra de apel doar desenată (fără motor, fără rețea): numele și avatarul partenerului,
/// tipul apelului, linia de status și butoanele microfon / închide, cu aspectul din OwnCallForm.
/// Apelurile reale trec prin OwnCallHelper → OwnCallForm.
/// </summary>
public class CallForm : Form
{
    private readonly UserProfile _buddy;
    private readonly bool _isVideo;
    private bool _muted;

    public CallForm(UserProfile buddy, bool isVideo)
    {
        _buddy = buddy; _isVideo = isVideo;
        Text = (isVideo ? "Apel video — " : "Apel audio — ") + buddy.DisplayName;
        Size = new Size(640, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;
        DoubleBuffered = true;

        var header = new Label { Text = buddy.DisplayName, Dock = DockStyle.Top, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.White };
        var kind = new Label { Text = isVideo ? "Apel video" : "Apel audio", Dock = DockStyle.Top, Height = 20,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5f), ForeColor = Theme.TextMuted };
        var status = new Label { Text = "Se apelează…", Dock = DockStyle.Top, Height = 24,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9f, FontStyle.Italic), ForeColor = Theme.PurpleLight };

        // Zona centrală: avatarul (apel audio) sau tile-ul video gol, cu propria cameră în colț.
        var stage = new Panel { Dock = DockStyle.Fill, Size = ClientSize, BackColor = Color.FromArgb(6, 10, 20) };
        stage.Paint += (_, pe) =>
        {
            var g = pe.Graphics; Theme.SetHighQuality(g);
            Theme.DrawAvatar(g, new Rectangle(stage.Width / 2 - 45, 40, 90, 90), _buddy.DisplayName, _buddy.PresenceStatus);
            using var f = new Font("Segoe UI", 10f);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            using var b = new SolidBrush(Theme.TextSecondary);
            g.DrawString(_isVideo ? "Se asteapta imaginea…" : "Apel vocal", f, b, new RectangleF(0, 150, stage.Width, 30), sf);
        };
        if (isVideo)
            stage.Controls.Add(new Panel { Size = new Size(160, 120), BackColor = Color.Black,
                Location = new Point(ClientSize.Width - 176, 40), Anchor = AnchorStyles.Top | AnchorStyles.Right });

        var bottom = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 56, BackColor = Theme.BgCard };
        bottom.Paint += (_, pe) => { using var p = new Pen(Theme.BorderSubtle); pe.Graphics.DrawLine(p, 0, 0, bottom.Width, 0); };
        var btnMute = IconButton.Create(Icons.Mic, "Microfon", 108, 36);
        btnMute.CustomBg = Theme.BgCardInput;
        btnMute.Location = new Point(8, 8);
        btnMute.Click += (_, _) =>
        {
            _muted = !_muted;
            btnMute.Icon = _muted ? Icons.Mute : Icons.Mic;
            btnMute.Label = _muted ? "Oprit" : "Microfon";
            btnMute.Danger = _muted;
        };
        var btnEnd = IconButton.Create(Icons.Close, "Închide", 110, 36);
        btnEnd.Danger = true;
        btnEnd.Location = new Point(ClientSize.Width - 120, 8);
        btnEnd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnEnd.Click += (_, _) => Close();
        bottom.Controls.Add(btnMute);
        bottom.Controls.Add(btnEnd);

        Controls.Add(stage);
        Controls.Add(status);
        Controls.Add(kind);
        Controls.Add(header);
        Controls.Add(bottom);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.EnableDarkTitleBar(Handle);
    }
}
