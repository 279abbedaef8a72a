using System.Drawing.Drawing2D;

namespace GalriTro;

/// <summary>
/// Fereastra de pornire: conectare cu Bubu ID (sau e-mail) și parolă, ori crearea unui cont.
/// After a sign-in it opens the main window chosen by AppSettings.UiMode and hides itself.
/// </summary>
public sealed class LoginForm : Form
{
    /// <summary>
    /// The first sign-in window that opened a main window. It is the form of the message loop
    /// (Program.cs:159), so it hides instead of closing and is closed only when no window is left.
    /// </summary>
    private static LoginForm? _loopForm;

    private readonly ApiClient _api = new();
    private readonly Panel _pnlSignIn;
    private readonly Panel _pnlRegister;
    private readonly TextBox _txtId;
    private readonly TextBox _txtPassword;
    private readonly ModernCheckBox _chkRemember;
    private readonly TextBox _txtRegId;
    private readonly TextBox _txtRegName;
    private readonly TextBox _txtRegEmail;
    private readonly TextBox _txtRegPassword;
    private readonly TextBox _txtRegConfirm;
    private readonly Label _lblStatus;
    private readonly LoadingOverlay _overlay;
    private bool _registerMode;
    private bool _busy;

    public LoginForm()
    {
        Text = "HEY! Bubu - Conectare";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;
        Theme.ApplyAppIcon(this);

        var header = new Panel { Dock = DockStyle.Top, Height = 176, BackColor = Theme.BgCard };
        Theme.EnableDoubleBuffering(header);
        header.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            var rect = new Rectangle(0, 0, header.Width, header.Height);
            using (var grad = new LinearGradientBrush(rect, Color.FromArgb(70, 124, 58, 237), Color.FromArgb(40, 236, 72, 153), LinearGradientMode.ForwardDiagonal))
                g.FillRectangle(grad, rect);
            int cx = header.Width / 2;
            Theme.DrawBubuLogo(g, new Rectangle(cx - 36, 16, 72, 72));
            Theme.DrawWordmark(g, cx - 68, 96, 24f);
            using var sub = new Font("Segoe UI", 9f);
            using var subBrush = new SolidBrush(Theme.TextSecondary);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(_registerMode ? "Creează-ți contul de Bubu" : "Conectează-te ca să vorbești cu prietenii",
                sub, subBrush, new RectangleF(0, 142, header.Width, 20), sf);
            using var pen = new Pen(Theme.BorderSubtle);
            g.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        // ── conectare ──
        _pnlSignIn = new Panel { Location = new Point(30, 196), Size = new Size(340, 256), BackColor = Theme.BgDark };
        _txtId = AddField(_pnlSignIn, "Bubu ID sau e-mail", 0, false);
        _txtPassword = AddField(_pnlSignIn, "Parolă", 64, true);
        _chkRemember = new ModernCheckBox { Text = "Ține-mă minte", Location = new Point(0, 134), AutoSize = true };
        _pnlSignIn.Controls.Add(_chkRemember);
        var btnSignIn = IconButton.CreatePrimary(Icons.Forward, "Conectare", 340, 40);
        btnSignIn.Location = new Point(0, 172);
        btnSignIn.Click += async (_, _) => await SignInAsync();
        _pnlSignIn.Controls.Add(btnSignIn);
        _pnlSignIn.Controls.Add(MakeSwitchLink("Nu ai cont? Creează unul", 226, true));

        // ── cont nou ──
        _pnlRegister = new Panel { Location = new Point(30, 196), Size = new Size(340, 410), BackColor = Theme.BgDark, Visible = false };
        _txtRegId = AddField(_pnlRegister, "Bubu ID (litere mici, fără spații)", 0, false);
        _txtRegName = AddField(_pnlRegister, "Nume afișat", 64, false);
        _txtRegEmail = AddField(_pnlRegister, "E-mail", 128, false);
        _txtRegPassword = AddField(_pnlRegister, "Parolă", 192, true);
        _txtRegConfirm = AddField(_pnlRegister, "Confirmă parola", 256, true);
        var btnRegister = IconButton.CreatePrimary(Icons.Add, "Creează cont", 340, 40);
        btnRegister.Location = new Point(0, 326);
        btnRegister.Click += async (_, _) => await RegisterAsync();
        _pnlRegister.Controls.Add(btnRegister);
        _pnlRegister.Controls.Add(MakeSwitchLink("Ai deja cont? Conectează-te", 380, false));

        _lblStatus = new Label
        {
            Location = new Point(30, 0), Size = new Size(340, 40),
            ForeColor = Theme.StatusBusy, Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.TopCenter,
        };

        _overlay = new LoadingOverlay();
        Controls.Add(_overlay);
        Controls.Add(_pnlSignIn);
        Controls.Add(_pnlRegister);
        Controls.Add(_lblStatus);
        Controls.Add(header);

        KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (_registerMode) await RegisterAsync(); else await SignInAsync();
        };

        // Only pre-fills: signing in stays the user's click, also after a sign-out.
        if (SecureStore.TryLoad(out var savedId, out var savedPassword))
        {
            _txtId.Text = savedId;
            _txtPassword.Text = savedPassword;
            _chkRemember.Checked = true;
        }
        ShowMode(false);
    }

    private static TextBox AddField(Panel host, string caption, int y, bool password)
    {
        host.Controls.Add(new Label
        {
            Text = caption, Location = new Point(0, y), AutoSize = true,
            ForeColor = Theme.TextSecondary, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        });
        var box = new TextBox { UseSystemPasswordChar = password };
        var wrap = Design.WrapInput(box, 12);
        wrap.Location = new Point(0, y + 22);
        wrap.Size = new Size(340, 34);
        host.Controls.Add(wrap);
        return box;
    }

    private Label MakeSwitchLink(string text, int y, bool toRegister)
    {
        var link = new Label
        {
            Text = text, Location = new Point(0, y), Size = new Size(340, 22), Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.PurpleLight,
            Font = new Font("Segoe UI", 9f, FontStyle.Underline),
        };
        link.Click += (_, _) => ShowMode(toRegister);
        return link;
    }

    private void ShowMode(bool register)
    {
        _registerMode = register;
        _pnlSignIn.Visible = !register;
        _pnlRegister.Visible = register;
        var active = register ? _pnlRegister : _pnlSignIn;
        _lblStatus.Top = active.Bottom + 6;
        _lblStatus.Text = "";
        ClientSize = new Size(400, _lblStatus.Bottom + 8);
        Invalidate(true);
    }

    private void ShowStatus(string text, bool error)
    {
        _lblStatus.ForeColor = error ? Theme.StatusBusy : Theme.StatusOnline;
        _lblStatus.Text = text;
    }

    private async Task SignInAsync()
    {
        if (_busy) return;
        var id = _txtId.Text.Trim();
        var password = _txtPassword.Text;
        if (id.Length == 0 || password.Length == 0)
        {
            ShowStatus("Scrie Bubu ID-ul (sau e-mailul) și parola.", true);
            return;
        }
        await ConnectAsync(id, password);
    }

    private async Task RegisterAsync()
    {
        if (_busy) return;
        var id = _txtRegId.Text.Trim().TrimStart('@').ToLowerInvariant();
        var name = _txtRegName.Text.Trim();
        var email = _txtRegEmail.Text.Trim();
        var password = _txtRegPassword.Text;
        if (id.Length == 0 || name.Length == 0 || email.Length == 0 || password.Length == 0)
        {
            ShowStatus("Completează toate câmpurile.", true);
            return;
        }
        if (password != _txtRegConfirm.Text)
        {
            ShowStatus("Parolele nu coincid.", true);
            return;
        }
        SetBusy(true, "Se creează contul...");
        var (ok, error, needsActivation, _) = await _api.RegisterAsync(id, name, email, password);
        SetBusy(false);
        if (!ok) { ShowStatus(error, true); return; }
        _txtId.Text = id;
        _txtPassword.Text = password;
        if (needsActivation)
        {
            // The account waits for its e-mail activation: stay signed out, on the sign-in page.
            ShowMode(false);
            ShowStatus(error, false);
            return;
        }
        // Registration does not always return a session, so the new account signs in as usual.
        await ConnectAsync(id, password);
    }

    private async Task ConnectAsync(string id, string password)
    {
        SetBusy(true, "Se conectează la server...");
        var (ok, error, _) = await _api.LoginAsync(id, password);
        SetBusy(false);
        if (!ok)
        {
            ShowStatus(error, true);
            return;
        }
        if (_chkRemember.Checked) SecureStore.Save(id, password);
        else SecureStore.Clear();
        SoundHelper.PlayLogin();
        OpenMainWindow();
    }

    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        if (busy) { _lblStatus.Text = ""; _overlay.Start(status); }
        else _overlay.Stop();
    }

    private void OpenMainWindow()
    {
        Form main = AppSettings.Current.UiMode == "classic" ? new BuddyListForm(_api) : new MainDashboardForm(_api);
        if (_loopForm == null || _loopForm.IsDisposed) _loopForm = this;
        main.FormClosed += (_, _) => ExitIfNoWindowLeft();
        main.Show();
        // A sign-in window opened after a sign-out is done now; the first one keeps the loop.
        if (this == _loopForm) Hide(); else Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // A sign-in window left after a sign-out and closed without signing in ends the app.
        if (this != _loopForm) ExitIfNoWindowLeft();
    }

    /// <summary>
    /// Closes the hidden message-loop window once no window is visible. Checked later, because
    /// SignOut closes the main window before it shows the new sign-in window.
    /// </summary>
    private static void ExitIfNoWindowLeft()
    {
        var root = _loopForm;
        if (root == null || root.IsDisposed || !root.IsHandleCreated) return;
        root.BeginInvoke(new Action(() =>
        {
            if (!root.IsDisposed && !Application.OpenForms.Cast<Form>().Any(f => f.Visible)) root.Close();
        }));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
    }
}
