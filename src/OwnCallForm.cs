/*
 * Runs one audio or video call window. The constructor only stores the call parameters, and OnLoad
 * builds the whole layout, wires the buttons, dropdowns and timers, and then awaits
 * StartEngineAsync. StartEngineAsync creates the call engine from the relay ticket, subscribes to
 * its status, speaking, peer-presence and frame events, and starts it. It then sends an invite
 * signal on the caller side or an accept signal on the callee side through the API client. Engine
 * events reach the controls only through SafeInvoke, and the first peer-present event sets
 * _connected, which starts the call clock and cancels the caller's 45-second ring timeout.
 * EndCallAsync and OnFormClosed share the _closing flag, and both stop the timers and release the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace GalriTro;

/// <summary>
/// Form de apel audio/video prin sistemul PROPRIU (BUBU-RELAY v1.2, AES-GCM), pe tema violet:
/// numele partenerului sus, camera remote în centru (+ propria în colț), bară de jos cu
/// butoane-icon (mute/deafen, video/screen, snapshot, stats, close) + dropdown-uri mic/cam/spk
/// + volum difuzor; linie de status + ceas. Semnalele OWN_CALL_INVITE/ACCEPT/END trec prin
/// API; transportul media e direct sau pe relay.
/// </summary>
public class OwnCallForm : Form
{
    private readonly ApiClient _api;
    private readonly UserProfile _buddy;
    private readonly bool _isVideo;
    /// <summary>
    /// The ticket supplies the relay host, port, ticket and session id; they are used both to build
    /// the engine and in every signal payload.
    /// </summary>
    private readonly ApiClient.RelayTicket _ticket;
    private readonly bool _isCaller;

    /// <summary>
    /// Null until StartEngineAsync creates it, and set back to null by OnFormClosed, so every
    /// handler checks it first; before it exists the mute and deafen clicks only flip their flags
    /// and buttons.
    /// </summary>
    private BubuCallEngine? _engine;
    private PictureBox _picRemote = null!;
    private PictureBox _picLocal = null!;
    private Label _lblStatus = null!;
    private Label _lblQuality = null!;
    private Label _lblSpeaking = null!;
    private Label _lblTimer = null!;
    private IconButton _btnMute = null!;
    private IconButton _btnDeafen = null!;
    private IconButton _btnCamTx = null!;
    private IconButton _btnSnap = null!;
    private IconButton _btnStats = null!;
    private IconButton _btnSource = null!;
    private ComboBox _cmbCamera = null!;
    private ComboBox _cmbMic = null!;
    private ComboBox _cmbSpk = null!;
    private TrackBar _volSpk = null!;
    private IconButton _btnEnd = null!;
    private bool _muted, _deaf;
    private Timer _clock = null!;
    /// <summary>
    /// Counts clock ticks since the peer first appeared, and is shown as mm:ss.
    /// </summary>
    private int _seconds;
    private Timer _statsTimer = null!;
    /// <summary>
    /// Created only on the caller path, after the invite is sent, and disposed and set to null as
    /// soon as the peer appears.
    /// </summary>
    private Timer? _ringTimeout;
    /// <summary>
    /// Set to true once, on the first peer-present event, and never reset.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Makes EndCallAsync run at most once, for example when a close click and the ring timeout
    /// both fire, and blocks it after the form has closed.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Speaker volume to restore when deafen is turned off; slider moves made while deafened are
    /// stored here instead of reaching the engine.
    /// </summary>
    private float _prevVol = 1.0f;

    public string SessionId => _ticket.SessionId;
    public bool IsConnected => _connected;

    /// <summary>
    /// Only stores parameters and sets the window chrome. No controls exist yet, which is why
    /// SetStatus null-checks its label.
    /// </summary>
    public OwnCallForm(ApiClient api, UserProfile buddy, bool isVideo, ApiClient.RelayTicket ticket, bool isCaller)
    {
        _api = api; _buddy = buddy; _isVideo = isVideo; _ticket = ticket; _isCaller = isCaller;
        Text = (isVideo ? "Apel Video [sistemul nostru] — " : "Apel Audio [sistemul nostru] — ") + buddy.DisplayName;
        Size = new Size(640, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.BgDark; ForeColor = Theme.TextWhite;
        DoubleBuffered = true;
    }

    /// <summary>
    /// The whole UI is built synchronously before the first await, so every control already exists
    /// when the engine is created and can raise events.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.EnableDarkTitleBar(Handle);

        var header = new Label { Text = _buddy.DisplayName, Dock = DockStyle.Top, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.White };
        _lblStatus = new Label { Text = "Se obtine ticketul…", Dock = DockStyle.Top, Height = 24,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9f, FontStyle.Italic),
            ForeColor = Theme.PurpleLight };
        _lblTimer = new Label { Text = "00:00", Dock = DockStyle.Top, Height = 22,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Theme.StatusOnline, Visible = false };
        _lblQuality = new Label { Text = "Sistemul nostru propriu (BUBU-RELAY)", Dock = DockStyle.Top, Height = 20,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5f),
            ForeColor = Theme.TextMuted };
        _lblSpeaking = new Label { Text = "○ Tăcere", Dock = DockStyle.Top, Height = 22,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Theme.TextMuted, Visible = false };

        _picRemote = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(6, 10, 20),
            SizeMode = PictureBoxSizeMode.Zoom };
        // Until a remote frame is set, this draws the peer's avatar and a caption in place of
        // video; once an image is present it draws nothing extra.
        _picRemote.Paint += (_, pe) =>
        {
            if (_picRemote.Image == null)
            {
                var g2 = pe.Graphics; Theme.SetHighQuality(g2);
                // Avatar is 90×90, centred horizontally and 40px from the top; for a 624px-wide
                // box its left edge is 312 − 45 = 267.
                var ar = new Rectangle(_picRemote.Width / 2 - 45, 40, 90, 90);
                Theme.DrawAvatar(g2, ar, _buddy.DisplayName, "online");
                using var f = new Font("Segoe UI", 10f);
                using var sf = new StringFormat { Alignment = StringAlignment.Center };
                using var br = new SolidBrush(Theme.TextSecondary);
                g2.DrawString(_isVideo ? "Se asteapta imaginea…" : "Apel vocal — sistemul nostru propriu",
                    f, br,
                    new RectangleF(0, 150, _picRemote.Width, 30), sf);
            }
        };
        // Placed 176px in from the right edge (160 wide plus a 16px margin) and anchored top-right
        // so it stays in the corner on resize; hidden for audio calls.
        _picLocal = new PictureBox { Size = new Size(160, 120), BackColor = Color.Black,
            SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.None,
            Location = new Point(ClientSize.Width - 176, 120), Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Visible = _isVideo };

        // bara de jos
        var bottom = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 108, BackColor = Theme.BgCard };
        // Draws the top border and a divider at y=56, between the button row (y=8, 36 high) and
        // the dropdown row (y=68).
        bottom.Paint += (_, pe) =>
        {
            using var pen = new Pen(Theme.BorderSubtle);
            pe.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0);
            pe.Graphics.DrawLine(pen, 0, 56, bottom.Width, 56);
        };

        // Top-row button factory: danger buttons get the danger style and the rest the input
        // background; each gets its own tooltip and is added to the bottom bar.
        IconButton NewBtn(string icon, string label, int x, int w, bool danger = false)
        {
            var b = IconButton.Create(icon, label, w, 36);
            if (danger) b.Danger = true; else b.CustomBg = Theme.BgCardInput;
            b.Location = new Point(x, 8);
            var tt = new ToolTip(); tt.SetToolTip(b, label);
            bottom.Controls.Add(b);
            return b;
        }

        // Second-row dropdown factory: a fixed list (no typing) at y=68 with a tooltip, added to
        // the bottom bar.
        ComboBox MkCombo(int x, int w, string tip)
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(w, 24),
                Location = new Point(x, 68), Font = new Font("Segoe UI", 8.5f) };
            Theme.StyleDarkComboBox(cmb, 24);
            new ToolTip().SetToolTip(cmb, tip);
            bottom.Controls.Add(cmb);
            return cmb;
        }

        _btnMute = NewBtn(Icons.Mic, "Microfon", 8, 108);
        _muted = false;
        _btnMute.Click += (_, _) =>
        {
            _muted = !_muted; if (_engine != null) _engine.Muted = _muted;
            _btnMute.Icon = _muted ? Icons.Mute : Icons.Mic;
            _btnMute.Label = _muted ? "Oprit" : "Microfon";
            _btnMute.Danger = _muted;
        };
        _btnDeafen = NewBtn(Icons.Headphones, "Difuzor", 120, 96);
        _deaf = false;
        // Deafening saves the engine volume and sets it to zero. Undeafening restores it, falling
        // back to full volume when the saved value is zero, so the speaker never comes back
        // silent. Example: at 0.6, deafen stores 0.6 and undeafen sets 0.6 again.
        _btnDeafen.Click += (_, _) =>
        {
            _deaf = !_deaf;
            if (_engine != null)
            {
                if (_deaf) { _prevVol = _engine.SpeakerVolume; _engine.SpeakerVolume = 0f; }
                else _engine.SpeakerVolume = _prevVol <= 0 ? 1f : _prevVol;
            }
            _btnDeafen.Icon = _deaf ? Icons.Mute : Icons.Headphones;
            _btnDeafen.Label = _deaf ? "Mut" : "Difuzor";
            _btnDeafen.Danger = _deaf;
        };
        // Running x of the next top-row button; each button advances it by its width plus a 4px
        // gap.
        int bx = 220;
        if (_isVideo)
        {
            _btnCamTx = NewBtn(Icons.Video, "Video ON", bx, 100); bx += 104;
            _btnCamTx.Click += (_, _) =>
            {
                if (_engine == null) return;
                _engine.VideoTxEnabled = !_engine.VideoTxEnabled;
                _btnCamTx.Label = _engine.VideoTxEnabled ? "Video ON" : "Video OFF";
                _btnCamTx.Danger = !_engine.VideoTxEnabled;
            };
            _btnSource = NewBtn(Icons.Camera, "Camera", bx, 100); bx += 104;
            _btnSource.Click += (_, _) =>
            {
                if (_engine == null) return;
                // Toggles between camera and screen capture, keeping the icon and label in step
                // with the engine's current source.
                if (_engine.VideoSource == BubuVideoSource.Camera)
                {
                    _engine.VideoSource = BubuVideoSource.Screen;
                    _btnSource.Icon = Icons.Laptop; _btnSource.Label = "Ecran";
                }
                else
                {
                    _engine.VideoSource = BubuVideoSource.Camera;
                    _btnSource.Icon = Icons.Camera; _btnSource.Label = "Camera";
                }
            };
            _btnSnap = NewBtn(Icons.Camera, "Poză", bx, 80); bx += 84;
            // Saves the remote frame currently shown as a PNG, and does nothing when no frame has
            // arrived. File errors are shown in a message box instead of leaving the handler.
            _btnSnap.Click += (_, _) =>
            {
                try
                {
                    if (_picRemote.Image == null) return;
                    using var sfd = new SaveFileDialog
                    {
                        Filter = "Imagine PNG (*.png)|*.png",
                        FileName = "bubu-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png",
                    };
                    if (sfd.ShowDialog() == DialogResult.OK) _picRemote.Image.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            };
        }
        // For audio calls bx is still 220 here, so this button follows deafen directly; for video
        // calls it starts at 220 + 104 + 104 + 84 = 512.
        _btnStats = NewBtn(Icons.List, "Detalii", bx, 84); bx += 88;
        _btnStats.Click += (_, _) => ShowStatsDialog();
        // Positioned from the right edge rather than from bx: 120px in and anchored right, so it
        // keeps its place when the window is resized.
        _btnEnd = IconButton.Create(Icons.Close, "Închide", 110, 36);
        _btnEnd.Danger = true;
        _btnEnd.Location = new Point(ClientSize.Width - 120, 8);
        _btnEnd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // notify: true sends the end signal before the engine is disposed and the form closes.
        _btnEnd.Click += async (_, _) => await EndCallAsync(notify: true);
        bottom.Controls.Add(_btnEnd);
        _btnEnd.BringToFront();   // added after "Detalii", which it overlaps in a video call

        // rând 2: dropdown-uri
        int cx = 8;
        _cmbMic = MkCombo(cx, 150, "Microfon:"); cx += 158;
        // An enumeration failure leaves the list empty; otherwise the first device is preselected
        // before the change handler is attached, so this selection does not reach the engine.
        try { _cmbMic.Items.AddRange(BubuCallEngine.GetMicNames().ToArray()); if (_cmbMic.Items.Count > 0) _cmbMic.SelectedIndex = 0; } catch { }
        // Both dropdowns pass both indices clamped to at least 0, so an empty selection (-1) maps
        // to device 0. By the time a user selection fires, _cmbSpk is already assigned.
        _cmbMic.SelectedIndexChanged += (_, _) =>
            _engine?.SetAudioDevices(Math.Max(0, _cmbMic.SelectedIndex), Math.Max(0, _cmbSpk.SelectedIndex));
        _cmbSpk = MkCombo(cx, 150, "Difuzor:"); cx += 158;
        try { _cmbSpk.Items.AddRange(BubuCallEngine.GetSpeakerNames().ToArray()); if (_cmbSpk.Items.Count > 0) _cmbSpk.SelectedIndex = 0; } catch { }
        _cmbSpk.SelectedIndexChanged += (_, _) =>
            _engine?.SetAudioDevices(Math.Max(0, _cmbMic.SelectedIndex), Math.Max(0, _cmbSpk.SelectedIndex));
        // The camera list appears only for video calls with at least one camera; otherwise a hint
        // label takes its place. In both cases cx moves past it to the volume control.
        if (_isVideo)
        {
            List<string> cams = new();
            try { cams = BubuCallEngine.GetCameraNames(); } catch { }
            if (cams.Count >= 1)
            {
                _cmbCamera = MkCombo(cx, 130, "Alege camera");
                _cmbCamera.Items.AddRange(cams.ToArray()); _cmbCamera.SelectedIndex = 0;
                _cmbCamera.SelectedIndexChanged += (_, _) =>
                {
                    // Ignores out-of-range selections, so only a real camera index reaches
                    // SwitchCamera.
                    if (_cmbCamera == null || _cmbCamera.SelectedIndex < 0 || _cmbCamera.SelectedIndex >= _cmbCamera.Items.Count) return;
                    _engine?.SwitchCamera(_cmbCamera.SelectedIndex);
                };
                cx += 138;
            }
            else
            {
                var none = new Label { Text = "Nicio camera — verifica Privacy > Camera", Font = new Font("Segoe UI", 8f),
                    Location = new Point(cx, 71), Size = new Size(220, 20), ForeColor = Theme.TextMuted, BackColor = Color.Transparent };
                bottom.Controls.Add(none);
                cx += 228;
            }
        }
        // Volum sunet primit (fără mute total)
        var spk = new Label
        {
            Text = Icons.Headphones, Font = Icons.IconFontOf(10f), Location = new Point(cx, 71), Size = new Size(20, 20),
            ForeColor = Theme.PurpleLight, BackColor = Color.Transparent,
        };
        bottom.Controls.Add(spk);
        // Slider 0–100 maps to engine volume 0.0–1.0 (40 gives 0.4); it starts at 100, matching
        // the 1.0 default of _prevVol.
        _volSpk = new TrackBar { Minimum = 0, Maximum = 100, Value = 100, TickStyle = TickStyle.None,
            Size = new Size(110, 24), Location = new Point(cx + 24, 68), BackColor = Theme.BgCard };
        new ToolTip().SetToolTip(_volSpk, "Volum difuzor");
        // While deafened the new volume is only kept, for when the speaker is turned back on.
        _volSpk.Scroll += (_, _) => { if (_deaf) _prevVol = _volSpk.Value / 100f; else if (_engine != null) _engine.SpeakerVolume = _volSpk.Value / 100f; };
        bottom.Controls.Add(_volSpk);

        // Docked controls are laid out from the last added to the first, so the bottom bar and
        // header take their edges first, the status, quality, speaking and timer labels stack
        // under the header, and the Fill picture takes what remains.
        Controls.Add(_picRemote);
        Controls.Add(_picLocal);
        _picLocal.BringToFront();   // added after the Fill picture, which it overlaps
        Controls.Add(_lblTimer);
        Controls.Add(_lblSpeaking);
        Controls.Add(_lblQuality);
        Controls.Add(_lblStatus);
        Controls.Add(header);
        Controls.Add(bottom);

        // Ticks once a second but is started only when the peer first appears, so it shows
        // connected time; 125 seconds displays as 02:05.
        _clock = new Timer { Interval = 1000 };
        _clock.Tick += (_, _) => { _seconds++; _lblTimer.Text = $"{_seconds / 60:D2}:{_seconds % 60:D2}"; };
        // Polls engine statistics every second from load onward, including before connection. A
        // negative round-trip time counts as not yet measured and is left out, and the line turns
        // red when either side reports more than 10% loss.
        _statsTimer = new Timer { Interval = 1000 };
        _statsTimer.Tick += (_, _) =>
        {
            try
            {
                if (_engine == null) return;
                var s = _engine.GetStats();
                string via = s.Mode == "direct" ? "P2P direct" : "Relay propriu (" + s.Transport + ")";
                string rtt = s.RttMs >= 0 ? $" • {s.RttMs}ms" : "";
                string loss = s.LossPct > 0 ? $" • pierderi {s.LossPct}%" : " • curat";
                string rl = s.RemoteLossPct > 0 ? $" • el pierde {s.RemoteLossPct}%" : "";
                _lblQuality.Text = $"{via}{rtt}{loss}{rl} • Criptat";
                _lblQuality.ForeColor = (s.LossPct > 10 || s.RemoteLossPct > 10)
                    ? Color.FromArgb(244, 63, 94) : Theme.TextMuted;
            }
            catch { }
        };
        _statsTimer.Start();

        await StartEngineAsync();
    }

    /// <summary>
    /// Posts the action to the form's thread only while the handle exists and the form is not being
    /// disposed; any exception is swallowed, so events arriving during or after close are dropped.
    /// </summary>
    private void SafeInvoke(Action a)
    {
        try { if (IsHandleCreated && !IsDisposed && !Disposing) BeginInvoke(a); } catch { }
    }

    /// <summary>
    /// Creates and starts the engine, then sends the invite or accept signal. The caller also arms
    /// the ring timeout, which ends the call unless a peer appears first.
    /// </summary>
    private async Task StartEngineAsync()
    {
        try
        {
            SetStatus("Pornire motor voce/video…");
            _engine = new BubuCallEngine(_ticket.RelayHost, _ticket.RelayPort, _ticket.Ticket,
                _ticket.SessionId, _isVideo, isCaller: _isCaller);
            // The stored setting is clamped to 0–3 before the cast, so an out-of-range value
            // becomes the nearest level.
            _engine.NoiseSuppression = (MicNoiseSuppressor.Level)Math.Clamp(AppSettings.Current.NoiseSuppression, 0, 3);
            _engine.StatusChanged += s => SafeInvoke(() => SetStatus(s));
            // Read once at start: the speaking label stays hidden for the whole call unless this
            // setting is on now.
            if (AppSettings.Current.ShowSpeakingIndicator)
                _engine.SpeakingChanged += on => SafeInvoke(() =>
                {
                    _lblSpeaking.Visible = true;
                    _lblSpeaking.Text = on ? "● Vorbești…" : "○ Tăcere";
                    _lblSpeaking.ForeColor = on ? Theme.StatusOnline : Theme.TextMuted;
                });
            // Only the first present=true report has an effect: it starts the clock, disposes the
            // ring timeout so the caller is not hung up after 45 s, and plays a sound. Later
            // reports, including present=false, change nothing.
            _engine.PeerPresentChanged += present => SafeInvoke(() =>
            {
                if (present && !_connected)
                {
                    _connected = true;
                    _lblTimer.Visible = true;
                    _clock.Start();
                    if (_ringTimeout != null) { _ringTimeout.Stop(); _ringTimeout.Dispose(); _ringTimeout = null; }
                    SoundHelper.PlayLogin();
                }
            });
            // Each frame replaces the displayed one, and the previous bitmap is disposed only
            // after the swap. If the picture is already disposed when the posted action runs, the
            // new frame is disposed instead.
            _engine.RemoteVideo += bmp =>
            {
                try
                {
                    SafeInvoke(() =>
                    {
                        if (this.IsDisposed || _picRemote.IsDisposed) { bmp.Dispose(); return; }
                        var old = _picRemote.Image;
                        _picRemote.Image = bmp;
                        if (old != null) old.Dispose();
                    });
                }
                catch { try { bmp.Dispose(); } catch { } }
            };
            // Same swap-then-dispose scheme for the local preview.
            _engine.LocalVideo += bmp =>
            {
                try
                {
                    SafeInvoke(() =>
                    {
                        if (this.IsDisposed || _picLocal.IsDisposed) { bmp.Dispose(); return; }
                        var old = _picLocal.Image;
                        _picLocal.Image = bmp;
                        if (old != null) old.Dispose();
                    });
                }
                catch { try { bmp.Dispose(); } catch { } }
            };
            await _engine.StartAsync();
        }
        catch (Exception ex)
        {
            // Only the first line of the exception message goes into the status label; the full
            // message goes into the warning box.
            try { SetStatus("Pornirea apelului a esuat: " + ex.Message.Split('\n')[0]); } catch { }
            try { MessageBox.Show(this, "Nu pot porni apelul: " + ex.Message, "Hey! Bubu",
                MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
            // The caller sends no INVITE and starts no ring timer for a call that cannot work.
            if (_isCaller) return;
        }

        // The signal is sent after the try/catch. ACCEPT therefore goes out even when engine start
        // threw and only a warning was shown; INVITE only once the engine started.
        if (_isCaller)
        {
            // Pornesc broadcast-ul INVITE.
            await _api.SendOwnCallSignalAsync("OWN_CALL_INVITE", new {
                callerId = _api.CurrentUser?.Id,
                callerName = _api.CurrentUser?.DisplayName,
                calleeId = _buddy.Id,
                sessionId = _ticket.SessionId,
                ticket = _ticket.Ticket,
                relayHost = _ticket.RelayHost,
                relayPort = _ticket.RelayPort,
                isVideo = _isVideo,
            });
            SetStatus("Se apeleaza prin sistemul nostru… (45s)");
            // Rings for 45 seconds. The tick stops the timer first so it fires once, then ends the
            // call with notification only if no peer has appeared.
            _ringTimeout = new Timer { Interval = 45000 };
            _ringTimeout.Tick += async (_, _) => {
                _ringTimeout!.Stop();
                if (!_connected) await EndCallAsync(notify: true);
            };
            _ringTimeout.Start();
        }
        else
        {
            // The accept payload carries this user as callerId and the buddy as calleeId, together
            // with the session id.
            await _api.SendOwnCallSignalAsync("OWN_CALL_ACCEPT", new {
                callerId = _api.CurrentUser?.Id, calleeId = _buddy.Id, sessionId = _ticket.SessionId });
            SetStatus("Conectare…");
        }
    }

    /// <summary>
    /// The null check covers calls made before OnLoad has created the label.
    /// </summary>
    private void SetStatus(string s) { if (_lblStatus != null) _lblStatus.Text = s; }

    /// <summary>
    /// Shows a one-time snapshot of the engine statistics that does not refresh while the box is
    /// open. The session id is cut to eight characters; a shorter id makes the slice throw, and the
    /// catch then shows nothing, as it also does when no engine exists.
    /// </summary>
    private void ShowStatsDialog()
    {
        try
        {
            if (_engine == null) return;
            var s = _engine.GetStats();
            var (tx, rx) = _engine.Stats;
            MessageBox.Show(this,
                $"Sistemul nostru propriu (BUBU-RELAY v1.2, criptat AES-GCM)\n\n" +
                $"Mod: {(s.Mode == "direct" ? "P2P direct (fara relay pe media)" : "prin relay-ul nostru (" + s.Transport + ")")}\n" +
                $"Latență: {(s.RttMs >= 0 ? s.RttMs + " ms" : "—")}\n" +
                $"Pierderi (noi): {s.LossPct}% • (el): {s.RemoteLossPct}%\n" +
                $"Pachete trimise / primite: {tx} / {rx}\n" +
                $"Zgomot de fundal: {_engine.MicNoiseFloor:0} (RMS) • reducere: {NoiseLabel()}\n" +
                $"Anulare ecou: {_engine.EchoCancellationDb:0.0} dB (NLMS)\n" +
                $"Video curent: {_engine.VideoSource} • {TxQualityInfo()}\n" +
                $"Sesiune: {_ticket.SessionId[..8]}…\n" +
                $"Relay: {_ticket.RelayHost}:{_ticket.RelayPort}",
                "Detalii apel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch { }
    }
    /// <summary>
    /// Returns fixed text; no engine value is read.
    /// </summary>
    private string TxQualityInfo()
    {
        return "adaptiv (calitate/fps automate)";
    }
    /// <summary>
    /// Uses the same 0–3 clamp as the engine setup, so the label names the level actually applied;
    /// after the clamp the default arm cannot be reached.
    /// </summary>
    private string NoiseLabel()
    {
        int v = Math.Clamp(AppSettings.Current.NoiseSuppression, 0, 3);
        return v switch { 0 => "oprit", 1 => "usor", 2 => "normal", 3 => "agresiv", _ => "oprit" };
    }

    /// <summary>
    /// _closing is set before any await, so a second call returns at once. A send failure is
    /// swallowed, so the engine is still disposed and the form still closes; Close then runs
    /// OnFormClosed, which repeats the cleanup inside its own try blocks.
    /// </summary>
    private async Task EndCallAsync(bool notify)
    {
        if (_closing) return;
        _closing = true;
        try
        {
            if (notify)
            {
                try { await _api.SendOwnCallSignalAsync("OWN_CALL_END",
                    new { callerId = _api.CurrentUser?.Id, calleeId = _buddy.Id, sessionId = _ticket.SessionId }); } catch { }
            }
        }
        catch { }
        try { _engine?.Dispose(); } catch { }
        try { _clock?.Stop(); } catch { }
        try { _ringTimeout?.Stop(); } catch { }
        Close();
    }

    /// <summary>
    /// Runs on every close path, including the window's own close button, which sends no end
    /// signal. It stops all three timers, disposes the engine and the last displayed frames, and
    /// sets _closing so that a later click or timeout tick cannot start EndCallAsync.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _closing = true;
        try { _clock?.Stop(); } catch { }
        try { _statsTimer?.Stop(); } catch { }
        try { _ringTimeout?.Stop(); } catch { }
        try { _engine?.Dispose(); _engine = null; } catch { }
        try { if (_picRemote.Image != null) { _picRemote.Image.Dispose(); _picRemote.Image = null; } } catch { }
        try { if (_picLocal.Image != null) { _picLocal.Image.Dispose(); _picLocal.Image = null; } } catch { }
        base.OnFormClosed(e);
    }
}
