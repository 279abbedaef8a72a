/*
 * Runs one chat window for one conversation with one buddy. It builds a header of action buttons,
 * a bubble canvas and an input bar, and sends all user actions through the ApiClient, usually
 * adding a local bubble before the server call. Incoming traffic enters through the public Receive
 * and Append methods, which pick a bubble kind from the message type or from inline tokens such as
 * the buzz and audible markers, then play a sound and flash the taskbar. When the buddy matches
 * one of the assistant ids, a sent text asks the AI endpoint for a reply, and a buzz or audible
 * gets a delayed canned local answer. Button positions come from the panel widths on handle
 * creation and on every resize, and the settings subscription made in the constructor is removed
 * in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace GalriTro;

/// <summary>
/// Each instance is bound to the ConversationItem and UserProfile passed to the constructor, and
/// these never change. ConversationId and BuddyUniqueId expose their ids to callers.
/// </summary>
public class ChatForm : Form
{
    private readonly ApiClient _api;
    private readonly ConversationItem _conv;
    private readonly UserProfile _buddy;

    /// <summary>
    /// The controls are nullable because InitializeUi creates them rather than field initialisers.
    /// Handlers that run only after construction use the null-forgiving operator.
    /// </summary>
    private ChatBubbleCanvas? _chatCanvas;
    private TextBox? _txtInput;
    private Button? _btnSend;
    private IconButton? _btnBuzz;
    private IconSquareButton? _btnEmoticon;
    private IconSquareButton? _btnAttach;
    private IconSquareButton? _btnTheme;
    private IconSquareButton? _btnAudibles;
    private IconSquareButton? _btnVideo;
    private IconSquareButton? _btnCall;
    private IconSquareButton? _btnGames;
    private IconSquareButton? _btnDoodle;
    private IconSquareButton? _btnVoice;
    private Panel? _pnlHeader;
    private Panel? _pnlBottom;
    private Panel? _pnlInputWrapper;
    private Panel? _pnlTyping;
    private Label? _lblTyping;
    private System.Windows.Forms.Timer? _shakeTimer;

    /// <summary>
    /// _shakeStep indexes the offset tables in ShakeTimer_Tick, and _originalLocation is the window
    /// position every offset is added to and finally restored to.
    /// </summary>
    private int _shakeStep = 0;
    private Point _originalLocation;
    /// <summary>
    /// Set only when icon.ico was loaded by this form, so Dispose can tell its own icon apart from
    /// the default one.
    /// </summary>
    private System.Drawing.Icon? _ownIcon;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    /// <summary>
    /// The field order and types follow the Win32 FLASHWINFO layout, because the struct is passed
    /// by reference to FlashWindowEx. Reordering or retyping a field would corrupt the call.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
    /// <summary>
    /// FLASHW_ALL (3) flashes both the caption and the taskbar button, and FLASHW_TIMERNOFG (12)
    /// keeps flashing until the window comes to the foreground. FlashWindow combines them.
    /// </summary>
    private const uint FLASHW_ALL = 3;
    private const uint FLASHW_TIMERNOFG = 12;

    public string ConversationId => _conv.Id;
    public string BuddyUniqueId => _buddy.UniqueId;
    /// <summary>
    /// True when the buddy's id matches either of two fixed ids, ignoring case. It decides the
    /// welcome bubble, the AI reply after a send, the canned buzz and audible answers, the header
    /// status text and the avatar style.
    /// </summary>
    public bool IsAi => _buddy.UniqueId.Equals("callatec_ai", StringComparison.OrdinalIgnoreCase) || _buddy.UniqueId.Equals("yapbot", StringComparison.OrdinalIgnoreCase);

    private readonly HashSet<string> _knownMsgIds = new HashSet<string>();

    /// <summary>
    /// InitializeUi runs before the subscription, so the control fields exist by the time a
    /// settings change arrives. The static event keeps a reference to this form until Dispose
    /// removes the handler.
    /// </summary>
    public ChatForm(ApiClient api, ConversationItem conv, UserProfile buddy)
    {
        _api = api;
        _conv = conv;
        _buddy = buddy;
        InitializeUi();

        // Reapply global settings (theme, fonts, emoticons, badges) when changed
        SettingsForm.SettingsChanged += OnGlobalSettingsChanged;
    }

    /// <summary>
    /// Builds every control and wires its handlers, then docks them and seeds the canvas with a
    /// date header, plus a welcome bubble for the assistant.
    /// </summary>
    private void InitializeUi()
    {
        Text = $"{_buddy.DisplayName} - HEY! Bubu";
        Size = new Size(540, 600);
        MinimumSize = new Size(400, 440);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular);
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;

        // Double buffering together with ResizeRedraw makes the custom-painted form redraw fully
        // on resize without flicker.
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        try
        {
            // The icon is looked up next to the executable. If the file is missing or fails to
            // load, the error is only logged and the form keeps its default icon.
            string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(icoPath)) Icon = _ownIcon = new System.Drawing.Icon(icoPath);
        }
        catch (Exception ex)
        {
            Caught.Note("ChatForm.cs:90", ex);
        }

        // Header Panel
        _pnlHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = Theme.BgCard
        };
        // The header is painted by PnlHeader_Paint. Its buttons get no location here because
        // LayoutControls places them from the right edge.
        Theme.EnableDoubleBuffering(_pnlHeader);
        _pnlHeader.Paint += PnlHeader_Paint;

        _btnTheme = MkHeadBtn(Icons.Doodle, "IMVironment — schimba tema");
        _btnTheme.Click += ShowThemeMenu;

        _btnAudibles = MkHeadBtn(Icons.Monitor, "Sunete speciale");
        _btnAudibles.Click += (_, _) => ShowAudiblesDialog();

        _btnCall = MkHeadBtn(Icons.Phone, "Apel vocal");
        // The boolean argument chooses a video call; the voice button passes false and the video
        // button below passes true.
        _btnCall.Click += async (_, _) => await OwnCallHelper.StartOwnCallAsync(this, _api, _buddy, false);

        _btnVideo = MkHeadBtn(Icons.Video, "Apel video");
        _btnVideo.Click += async (_, _) => await OwnCallHelper.StartOwnCallAsync(this, _api, _buddy, true);

        _btnGames = MkHeadBtn(Icons.Game, "Jocuri (X și 0, RPS)");
        _btnGames.Click += (_, _) => ShowGamesMenu();

        _btnDoodle = MkHeadBtn(Icons.Edit, "Doodle — desenează și trimite");
        _btnDoodle.Click += (_, _) =>
        {
            // DoodleForm hands back the temp path of the saved drawing. The upload runs first and
            // a failure becomes a system note. On success a local file bubble is added, then the
            // URL is sent as a plain text message prefixed with "[Doodle] ", and the send result
            // is not checked.
            var dlg = new DoodleForm(async tmpPath =>
            {
                var (ok, url, err) = await _api.UploadFileAsync(tmpPath);
                if (!ok) { AppendSystemMessage("[Atenție] " + (string.IsNullOrEmpty(err) ? "Upload eșuat." : err)); return; }
                _chatCanvas!.AddMessage(new ChatMessageItem
                {
                    IsFile = true,
                    Sender = _api.CurrentUser?.DisplayName ?? "Eu",
                    FileName = Path.GetFileName(tmpPath),
                    FileSize = "doodle PNG",
                    Time = DateTime.Now,
                    IsSelf = true
                });
                await _api.SendMessageAsync(_conv.Id, "[Doodle] " + url);
            });
            dlg.Show(this);
        };

        // The order of Controls.Add here only sets z-order. Every header button gets an explicit
        // position in LayoutControls.
        _pnlHeader.Controls.Add(_btnTheme);
        _pnlHeader.Controls.Add(_btnAudibles);
        _pnlHeader.Controls.Add(_btnGames);

        _btnVoice = MkHeadBtn(Icons.Mic, "Mesaj vocal — înregistrează și trimite");
        _btnVoice.Click += (_, _) => RecordVoice();
        _pnlHeader.Controls.Add(_btnVoice);

        _pnlHeader.Controls.Add(_btnDoodle);
        _pnlHeader.Controls.Add(_btnCall);
        _pnlHeader.Controls.Add(_btnVideo);

        // Bottom Panel
        _pnlBottom = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 68,
            BackColor = Theme.BgCard,
            Padding = new Padding(12, 10, 12, 10)
        };
        // The paint handler draws a one-pixel separator along the top edge of the bottom bar.
        Theme.EnableDoubleBuffering(_pnlBottom);
        _pnlBottom.Paint += (s, e) =>
        {
            using var pen = new Pen(Theme.BorderSubtle);
            e.Graphics.DrawLine(pen, 0, 0, _pnlBottom.Width, 0);
        };

        // Emoticon Smiley Button
        _btnEmoticon = new IconSquareButton
        {
            Icon = Icons.Smiley,
            Tip = "Emoticoane",
            Location = new Point(12, 14),
            Size = new Size(38, 38)
        };
        // Emoticon and attach buttons have fixed positions at x=12 and x=54. The input wrapper
        // starts at x=96, just past them.
        _btnEmoticon.Click += ShowEmoticonsMenu;

        // File Attachment Button
        _btnAttach = new IconSquareButton
        {
            Icon = Icons.Attach,
            Tip = "Trimite fisier",
            Location = new Point(54, 14),
            Size = new Size(38, 38)
        };
        _btnAttach.Click += (_, _) => PromptSendFile();

        // This starting width is only a first guess from the panel width at construction time, and
        // LayoutControls recomputes it. Math.Max keeps it at least 80; for example, a 300 px panel
        // would give 300-96-158 = 46, raised to 80.
        _pnlInputWrapper = new Panel
        {
            Location = new Point(96, 14),
            Size = new Size(Math.Max(80, _pnlBottom.ClientSize.Width - 96 - 158), 38),
            BackColor = Theme.BgCardInput,
            Padding = new Padding(10, 8, 10, 6)
        };
        _pnlInputWrapper.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            using var borderPen = new Pen(Theme.BorderSubtle);
            // The rectangle is one pixel smaller than the panel so that the right and bottom
            // border strokes land inside the panel.
            Theme.DrawRoundedRect(g, borderPen, new Rectangle(0, 0, _pnlInputWrapper.Width - 1, _pnlInputWrapper.Height - 1), 12);
        };

        _txtInput = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 10F),
            BackColor = Theme.BgCardInput,
            ForeColor = Theme.TextWhite,
            PlaceholderText = "Scrie un mesaj..."
        };
        // The input's KeyDown handles the send key and the Ctrl+B and Ctrl+H shortcuts. Everything
        // else reaches the TextBox normally.
        _txtInput.KeyDown += TxtInput_KeyDown;
        _pnlInputWrapper.Controls.Add(_txtInput);

        _btnBuzz = new IconButton
        {
            Icon = Icons.Buzz,
            Label = "BUZZ",
            Size = new Size(80, 38),
            ForeColor = Color.FromArgb(249, 168, 212),
            Accent = Color.FromArgb(236, 72, 153)
        };
        _btnBuzz.Click += async (_, _) => await OnBuzzClicked();

        _btnSend = new Button
        {
            Text = Icons.Forward ?? "",
            Size = new Size(50, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.PurpleGlow,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnSend.FlatAppearance.BorderSize = 0;
        // The handler fills the whole button with a horizontal gradient rounded rectangle and
        // draws the send glyph centred on top, so the look comes from this Paint code.
        _btnSend.Paint += (s, e) =>
        {
            var g = e.Graphics;
            Theme.SetHighQuality(g);
            var rect = new Rectangle(0, 0, _btnSend.Width, _btnSend.Height);
            using var b = new LinearGradientBrush(rect, Theme.PurpleLight, Theme.PurpleDark, LinearGradientMode.Horizontal);
            Theme.FillRoundedRect(g, b, rect, 12);
            using var f = Icons.IconFontOf(13f);
            using var t = new SolidBrush(Color.White);
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(Icons.Send, f, t, rect, fmt);
        };
        _btnSend.Click += async (_, _) => await SendCurrentMessage();

        _pnlBottom.Controls.Add(_btnEmoticon);
        _pnlBottom.Controls.Add(_btnAttach);
        _pnlBottom.Controls.Add(_pnlInputWrapper);
        _pnlBottom.Controls.Add(_btnBuzz);
        _pnlBottom.Controls.Add(_btnSend);

        // Typing indicator
        _pnlTyping = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            BackColor = Theme.BgDark,
            Visible = false,
            Padding = new Padding(16, 2, 0, 0)
        };
        // The typing panel stays hidden until TriggerAiReply shows it around the AskAiAsync call.
        _lblTyping = new Label
        {
            Text = Icons.Dot + " ● ● Bubu AI scrie un răspuns...",
            Font = new Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Italic),
            ForeColor = Theme.PurpleLight,
            Dock = DockStyle.Fill
        };
        _pnlTyping.Controls.Add(_lblTyping);

        // Chat Bubble Canvas
        _chatCanvas = new ChatBubbleCanvas { Dock = DockStyle.Fill };
        // The canvas gets the API base URL for voice playback and the current user id. MyUserId is
        // null when no user is signed in.
        _chatCanvas.SetBaseUrlForVoice(_api.BaseUrl);
        _chatCanvas.MyUserId = _api.CurrentUser?.Id;
        // The returned Task is not awaited, so reaction toggles run as fire-and-forget work on the
        // UI thread.
        _chatCanvas.ReactionToggled += (item, emoji) => OnReactionToggledAsync(item, emoji);

        // Ticks every 25 ms. With 11 offsets the shake lasts about 275 ms, and one more tick stops
        // the timer and restores the position.
        _shakeTimer = new System.Windows.Forms.Timer { Interval = 25 };
        _shakeTimer.Tick += ShakeTimer_Tick;

        // WinForms docks controls in reverse order of addition, so the bottom bar docks first,
        // then the header, then the typing strip above the bottom bar. The Fill canvas is added
        // first so it docks last and takes only the space left; added later, it would cover the
        // panels.
        Controls.Add(_chatCanvas);
        Controls.Add(_pnlTyping);
        Controls.Add(_pnlHeader);
        Controls.Add(_pnlBottom);
        // Called here as well as from OnHandleCreated. If the handle does not exist yet,
        // OnHandleCreated repeats the layout with final sizes.
        LayoutControls(); // ensure correct widths once the handle/layout exist
        ActiveControl = _txtInput;

        // Apply chat theme from global settings
        try { _chatCanvas.CurrentTheme = AppSettings.Current.DefaultIMVironment ?? "space"; } catch (Exception ex) { Caught.Note("ChatForm.cs:287", ex); }

        // Append date header
        AppendSystemDate();

        // Initial welcome bubble from AI
        if (IsAi)
        {
            // Only the assistant gets a local welcome bubble. It is never sent to the server.
            AppendMessage(_buddy.DisplayName, "Salut! Sunt Bubu AI Assistant. Cu ce te pot ajuta astăzi?", DateTime.Now, false);
        }
    }

    /// <summary>
    /// Every header button is 34x32 and unpositioned. LayoutControls spaces them 38 px apart,
    /// leaving a 4 px gap.
    /// </summary>
    private IconSquareButton MkHeadBtn(string icon, string tip)
    {
        return new IconSquareButton
        {
            Icon = icon,
            Tip = tip,
            Size = new Size(34, 32)
        };
    }

    /// <summary>Open the game windows, then announce the result as a
    /// chat message sent to the active conversation so the recipient sees
    /// it inline.</summary>
    private void ShowGamesMenu()
    {
        // A fresh menu is built on each click. The Closed handler below disposes it.
        var menu = new ContextMenuStrip();
        menu.Renderer = new ModernDarkMenuRenderer();

        // The game window's callback receives a result string. It is sent to the conversation
        // without being awaited, and its success is ignored, while the same text is shown locally
        // as a system note.
        menu.Items.Add("X și 0 vs Bubu", null, (_, _) =>
        {
            var w = new TicTacToeForm(result =>
            {
                _ = _api.SendMessageAsync(_conv.Id, result);
                AppendSystemMessage(result);
            });
            w.Show(this);
        });
        menu.Items.Add("Piatră / Hârtie / Foarfecă", null, (_, _) =>
        {
            var w = new RpsForm(result =>
            {
                _ = _api.SendMessageAsync(_conv.Id, result);
                AppendSystemMessage(result);
            });
            w.Show(this);
        });

        // The menu is disposed once it has closed, after the clicked item's handler has run.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // Opens the menu directly under the games button, in the button's own coordinates.
        menu.Show(_btnGames!, new Point(0, _btnGames!.Height));
    }

    private void LayoutControls()
    {
        // The null checks matter because assigning Size in InitializeUi can raise OnResize before
        // the panels and buttons exist.
        if (_pnlHeader is not null && _btnVideo is not null && _btnCall is not null && _btnAudibles is not null && _btnTheme is not null && _btnGames is not null && _btnDoodle is not null && _btnVoice is not null)
        {
            // Header buttons are right-aligned at 38 px steps. With a client width of 524, video
            // sits at 482, call at 444, audibles 406, doodle 368, voice 330, games 292 and theme
            // 254, all at y=16.
            int hW = _pnlHeader.ClientSize.Width;
            _btnVideo.Location = new Point(hW - 42, 16);
            _btnCall.Location = new Point(hW - 80, 16);
            _btnAudibles.Location = new Point(hW - 118, 16);
            _btnDoodle.Location = new Point(hW - 156, 16);
            _btnVoice.Location = new Point(hW - 194, 16);
            _btnGames.Location = new Point(hW - 232, 16);
            _btnTheme.Location = new Point(hW - 270, 16);
        }
        if (_pnlBottom is not null && _pnlInputWrapper is not null && _btnBuzz is not null && _btnSend is not null)
        {
            // With width w, send sits at w-62, buzz (80 wide) at w-148, and the input spans from
            // 96 to w-154, leaving a 6 px gap before each button. For w=500: send 438, buzz 352,
            // input width 250.
            int w = _pnlBottom.ClientSize.Width;
            _btnSend.Location = new Point(w - 62, 14);
            _btnBuzz.Location = new Point(w - 148, 14);
            _pnlInputWrapper.Location = new Point(96, 14);
            _pnlInputWrapper.Size = new Size(Math.Max(80, w - 96 - 154), 38);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // The dark title bar needs a real window handle, and the layout is repeated now that
        // client sizes are final.
        base.OnHandleCreated(e);
        Theme.EnableDarkTitleBar(Handle);
        LayoutControls();
    }

    protected override void OnResize(EventArgs e)
    {
        // Both panels are invalidated because their paint code draws separator lines whose length
        // depends on the current width.
        base.OnResize(e);
        LayoutControls();
        _pnlHeader?.Invalidate();
        _pnlBottom?.Invalidate();
    }

    private void PnlHeader_Paint(object? sender, PaintEventArgs e)
    {
        // Avatar at (14,12) sized 40x40, display name at x=64 on the first line, status text on
        // the second line at y=35.
        var g = e.Graphics;
        Theme.SetHighQuality(g);
        var rect = new Rectangle(14, 12, 40, 40);
        Theme.DrawAvatar(g, rect, _buddy.DisplayName, _buddy.PresenceStatus, IsAi, null);

        using var fontBold = new Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
        using var white = new SolidBrush(Theme.TextWhite);
        g.DrawString(_buddy.DisplayName, fontBold, white, new PointF(64f, 13f));

        // The assistant always shows a fixed online text. Otherwise the text is "(presence)" when
        // there is no status message, or "message • presence", for example "In a meeting • busy".
        string status = IsAi ? "online acum" : 
            (string.IsNullOrEmpty(_buddy.StatusMessage) ? $"({_buddy.PresenceStatus})" : $"{_buddy.StatusMessage} • {_buddy.PresenceStatus}");

        using var fontSub = new Font("Segoe UI", 8.5F);
        // The online colour is used for the assistant or when presence is exactly "online". The
        // comparison is case-sensitive, so any other casing uses the secondary colour.
        using var grayBrush = new SolidBrush(IsAi || _buddy.PresenceStatus == "online" ? Theme.StatusOnline : Theme.TextSecondary);
        g.DrawString(status, fontSub, grayBrush, new PointF(64f, 35f));

        using var linePen = new Pen(Theme.BorderSubtle);
        // The separator is drawn at Height-1 so it falls on the panel's last visible row.
        g.DrawLine(linePen, 0, _pnlHeader!.Height - 1, _pnlHeader!.Width, _pnlHeader!.Height - 1);
    }

    /// <summary>
    /// async void because it is an event handler. Exceptions from the awaited calls are not caught
    /// here.
    /// </summary>
    private async void TxtInput_KeyDown(object? sender, KeyEventArgs e)
    {
        // Apply the user's configured send behaviour:
        //   EnterToSend = true  → Enter sends, Shift+Enter inserts a newline.
        //   EnterToSend = false → Ctrl+Enter sends, plain Enter inserts a newline.
        bool enterToSend = true;
        // If reading the setting throws, the default of Enter-to-send stays in effect.
        try { enterToSend = AppSettings.Current.EnterToSend; } catch (Exception ex) { Caught.Note("ChatForm.cs:391", ex); }

        // With EnterToSend true, Enter sends and Shift+Enter falls through. With it false, only
        // Ctrl+Enter sends. Ctrl+B and Ctrl+H are checked only when the Enter condition did not
        // match.
        if (e.KeyCode == Keys.Enter && ((enterToSend && !e.Shift) || (!enterToSend && e.Control)))
        {
            // Suppressing the key press keeps the Enter key from reaching the TextBox.
            e.SuppressKeyPress = true;
            await SendCurrentMessage();
        }
        else if (e.Control && e.KeyCode == Keys.B)
        {
            e.SuppressKeyPress = true;
            await OnBuzzClicked();
        }
        else if (e.Control && e.KeyCode == Keys.H)
        {
            e.SuppressKeyPress = true;
            // Each Ctrl+H opens a new non-modal archive window for this buddy.
            var fmHistory = new MessageArchiveForm(_api, _buddy);
            fmHistory.Show();
        }
    }

    private async Task SendCurrentMessage()
    {
        // Trimmed text is what gets sent, so leading and trailing whitespace is dropped and a
        // whitespace-only input sends nothing.
        string text = _txtInput!.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // Expand :) :D <3 etc. into real emoticon glyphs before sending — only
        // when the user has emoticons enabled. With emoticons off, send
        // the raw text (so the receiver also sees plain characters).
        bool emoOn = true;
        // If reading the setting throws, expansion stays on.
        try { emoOn = AppSettings.Current.EmoticonsEnabled; } catch (Exception ex) { Caught.Note("ChatForm.cs:415", ex); }
        if (emoOn)
            text = EmoticonPickerForm.ExpandShortcuts(text);

        // The input is cleared before any await. A second Enter while the send is pending then
        // finds an empty box and returns at the empty check.
        _txtInput.Clear();

        // Append locally
        AppendMessage(_api.CurrentUser?.DisplayName ?? "Eu", text, DateTime.Now, true);

        // Send to backend
        bool success = await _api.SendMessageAsync(_conv.Id, text);
        // The local bubble was already added and stays after a failed send. Only a warning note is
        // added, and the AI reply is skipped.
        if (!success)
        {
            AppendSystemMessage("[Atenție] Mesajul nu a putut fi transmis pe server.");
            return;
        }

        if (IsAi)
        {
            await TriggerAiReply(text);
        }
    }

    private async Task TriggerAiReply(string userPrompt)
    {
        // The typing strip is visible only while AskAiAsync is pending. The history list holds
        // just the current prompt.
        _pnlTyping!.Visible = true;
        var reply = await _api.AskAiAsync(userPrompt, new List<string> { userPrompt });
        _pnlTyping.Visible = false;

        if (reply.Ok && !string.IsNullOrEmpty(reply.Text))
        {
            // The reply is stored on the server from this user's session, typed "ai" so a reload
            // shows it as the assistant's, before it is shown locally.
            await _api.SendTypedMessageAsync(_conv.Id, reply.Text, "ai");
            // The reply is shown locally after it is stored, plays the message sound and flashes
            // the taskbar if the window is inactive. A failed or empty reply shows the error text
            // or a fixed fallback instead.
            AppendMessage(_buddy.DisplayName, reply.Text, DateTime.Now, false);
            SoundHelper.PlayMessage();
            FlashWindow();
        }
        else
        {
            AppendSystemMessage(reply.Error ?? "Asistentul AI nu a răspuns.");
        }
    }

    private async void PromptSendFile()
    {
        // The dialog filter offers images, documents or any file. The dialog is modal and disposed
        // when the method ends.
        using var ofd = new OpenFileDialog
        {
            Title = $"Trimite un fișier către {_buddy.DisplayName}",
            Filter = "Imagini (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp|Documente (*.pdf;*.txt;*.zip)|*.pdf;*.txt;*.zip|Toate fișierele (*.*)|*.*"
        };
        if (ofd.ShowDialog() != DialogResult.OK) return;

        var fi = new FileInfo(ofd.FileName);
        // Sizes strictly above 1 MiB are shown in MB, otherwise in KB, both with one decimal. For
        // example, 2,621,440 bytes gives "2.5 MB", and exactly 1,048,576 bytes gives "1024.0 KB".
        string sizeStr = fi.Length > 1048576 ? $"{fi.Length / 1048576.0:F1} MB" : $"{fi.Length / 1024.0:F1} KB";

        AppendSystemMessage($"Se încarcă {fi.Name} ({sizeStr})...");

        // Upload the file (server returns a public URL)
        var (ok, url, err) = await _api.UploadFileAsync(ofd.FileName);
        // The upload runs before any bubble is added, so a failed upload leaves only the loading
        // note and a warning.
        if (!ok) { AppendSystemMessage("[Atenție] " + (string.IsNullOrEmpty(err) ? "Upload eșuat." : err)); return; }

        // If the file is an image, show nice inline preview via the image bubble
        if (ChatBubbleCanvas.IsImageUrl(url))
        {
            // The branch depends on the URL the server returned, not the local file name. Images
            // become an image bubble and are sent as a typed "image" message carrying the name,
            // byte size and a MIME type built from the extension, so ".JPG" gives "image/jpg".
            _chatCanvas!.AddMessage(new ChatMessageItem
            {
                IsImage = true,
                ImageUrl = url,
                Sender = _api.CurrentUser?.DisplayName ?? "Eu",
                Time = DateTime.Now,
                IsSelf = true
            });
            // Send as metadata-rich typed message so the recipient gets the file metadata
            await _api.SendTypedMessageAsync(_conv.Id, url, "image",
                new { fileName = fi.Name, fileSize = fi.Length, mimeType = "image/" + fi.Extension.TrimStart('.').ToLowerInvariant() });
        }
        else
        {
            // Display as a proper file card bubble locally
            AppendFileCard(_api.CurrentUser?.DisplayName ?? "Eu", fi.Name, sizeStr, DateTime.Now, true);
            // Send a metadata-rich message; receivers render a download card
            var payload = $"[Fișier: {fi.Name} ({sizeStr})] {url}";
            // Other files get a local file card and are sent as plain text in the form "[Fișier:
            // name (size)] url". The send result is not checked.
            await _api.SendMessageAsync(_conv.Id, payload);
        }
    }

    public void AppendFileCard(string sender, string fileName, string size, DateTime time, bool isSelf)
    {
        // Public so that callers outside the form can add file cards too.
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsFile = true,
            Sender = sender,
            FileName = fileName,
            FileSize = size,
            Time = time,
            IsSelf = isSelf
        });
    }

    private async Task OnBuzzClicked()
    {
        // Shake, sound and alert happen locally before the server call, and the SendBuzzAsync
        // result is not checked.
        TriggerWindowShake();
        SoundHelper.PlayBuzz();
        AppendBuzzAlert("Ai trimis un BUZZ!");

        await _api.SendBuzzAsync(_conv.Id, _buddy.Id);

        if (IsAi)
        {
            // For the assistant, a return buzz is simulated after 1.2 s. SafeUi is used because
            // the user may close the window during the delay.
            await Task.Delay(1200);
            SafeUi(() =>
            {
                TriggerWindowShake();
                SoundHelper.PlayBuzz();
                AppendMessage(_buddy.DisplayName, "M-ai zguduit! Sunt aici, spune-mi ce ai pe suflet!", DateTime.Now, false);
            });
        }
    }

    private async void RecordVoice()
    {
        // The recorder dialog is modal and disposed right after it closes. A non-null SentMessage
        // afterwards adds a local voice bubble, and an exception while creating or showing the
        // dialog becomes a system note.
        VoiceMessageItem? sent = null;
        try
        {
            using var rec = new VoiceRecorderForm(_api, _conv.Id);
            rec.ShowDialog(this);
            sent = rec.SentMessage;
        }
        catch (Exception ex)
        {
            AppendSystemMessage("Nu am putut inregistra: " + ex.Message);
        }
        if (sent != null)
            AppendVoice(sent.Url, DateTime.Now, true, sent.Seconds);
    }

    public void AppendVoice(string url, DateTime time, bool isSelf, double seconds)
    {
        // Public for incoming voice messages too. isSelf chooses between the current user's name
        // (or "Eu") and the buddy's name as sender.
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsVoice = true,
            Sender = isSelf ? (_api.CurrentUser?.DisplayName ?? "Eu") : _buddy.DisplayName,
            VoiceUrl = url,
            VoiceSeconds = seconds,
            Time = time,
            IsSelf = isSelf
        });
    }

    /// <summary>Marshal UI updates from background callbacks — skip if the form
    /// is already gone (the user closed the chat, but a late AI reply still
    /// arrived).</summary>
    private void SafeUi(Action action)
    {
        // The checks are followed by BeginInvoke, which can still fail if the handle is destroyed
        // in between. The catch logs that case instead of letting it escape.
        try
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            BeginInvoke(action);
        }
        catch (Exception ex)
        {
            Caught.Note("ChatForm.cs:575", ex);
        }
    }

    public void AppendAutoReply(string text, DateTime time)
    {
        // Auto-reply bubbles carry no sender and are always shown as incoming.
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsAutoReply = true,
            Text = text,
            Time = time,
            IsSelf = false
        });
    }

    /// <summary>
    /// Dispatches on the message type. A voice message with content gets a player bubble, with a
    /// 1.0 second duration when there is no metadata. An "image" type whose content is an image URL
    /// gets an image bubble, and a "system" type with content gets an auto-reply bubble. Anything
    /// else, including an "image" type whose content fails the URL check, goes to
    /// ReceiveIncomingMessage as text.
    /// </summary>
    public void ReceiveTypedMessage(string fromUser, string type, string content, DateTime time,
                                     MessageMetadata? meta)
    {
        // Voice messages: render a player bubble
        if (type == "voice" && !string.IsNullOrEmpty(content))
        {
            AppendVoice(content, time, false, meta?.DurationSec ?? 1.0);
            SoundHelper.PlayMessage();
            FlashWindow();
            return;
        }

        // Images sent as typed messages (PromptSendFile) render as an image bubble.
        if (type == "image" && ChatBubbleCanvas.IsImageUrl(content))
        {
            _chatCanvas!.AddMessage(new ChatMessageItem { IsImage = true, ImageUrl = content, Sender = fromUser, Time = time, IsSelf = false });
            SoundHelper.PlayMessage();
            FlashWindow();
            return;
        }

        if (type == "system" && !string.IsNullOrEmpty(content))
        {
            AppendAutoReply(content, time);
            return;
        }

        // Default: delegate to the classic path so buzz / audibles / emoticons / doodle-urls all render
        ReceiveIncomingMessage(fromUser, content, time);
    }

    public void ReceiveIncomingMessage(string fromUser, string text, DateTime time)
    {
        // Pick up emoticon shortcuts on incoming text too — unless the user
        // disabled them, in which case the raw shortcut is rendered as-is (no
        // glyph substitution, so no surprise emoticons in the chat history).
        bool emoOn = true;
        // Shortcut expansion runs before the buzz and audible token checks, so the checks see the
        // expanded text.
        try { emoOn = AppSettings.Current.EmoticonsEnabled; } catch (Exception ex) { Caught.Note("ChatForm.cs:616", ex); }
        if (emoOn)
            text = EmoticonPickerForm.ExpandShortcuts(text ?? "");

        if (text == "<BUZZ!!!>")
        {
            TriggerWindowShake();
            SoundHelper.PlayBuzz();
            AppendBuzzAlert($"{_buddy.DisplayName} ți-a trimis un BUZZ!");
        }
        else if (text.StartsWith("<AUDIBLE:") && text.EndsWith(">"))
        {
            // "<AUDIBLE:" is 9 characters and ">" is 1, so the id is what lies between them. For
            // example, "<AUDIBLE:fanfare>" (17 characters) gives Substring(9, 7), which is
            // "fanfare".
            string audId = text.Substring(9, text.Length - 10).Trim();
            // An id that is not in the audibles list still plays by id and gets a placeholder
            // title, quote and headphones icon.
            var audible = AudiblesModal.AllAudibles.FirstOrDefault(a => a.Id.Equals(audId, StringComparison.OrdinalIgnoreCase))
                          ?? new AudibleItem { Id = audId, Title = "Audible", Quote = "Sunet special!", Icon = Icons.Headphones };
            SoundHelper.PlayAudible(audId);
            _chatCanvas!.AddMessage(new ChatMessageItem
            {
                IsAudible = true,
                Sender = fromUser,
                AudibleId = audId,
                AudibleTitle = audible.Title,
                AudibleQuote = audible.Quote,
                AudibleIcon = audible.Icon,
                Time = time,
                IsSelf = false
            });
        }
        else
        {
            SoundHelper.PlayMessage();
            AppendMessage(fromUser, text, time, false);
        }
        // The taskbar flashes for buzzes and audibles as well as plain text, but only while the
        // window is inactive.
        FlashWindow();
    }

    /// <summary>
    /// Test-only: triggers the internal ChatBubbleCanvas layout recomputation
    /// synchronously.
    /// </summary>
    internal void RecalculateChatLayout()
    {
        // Test hook that forces the canvas layout to recompute synchronously.
        _chatCanvas!.RecalculateLayoutNow();
    }

    /// <summary>Test-only: direct access to the canvas message list</summary>
    internal List<ChatMessageItem> MessagesForTest => _chatCanvas!.MessagesForTest;



    public void AppendMessage(string sender, string message, DateTime time, bool isSelf)
    {
        // IsAi is set only on incoming messages when the buddy is the assistant. The user's own
        // bubbles never carry it.
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            Sender = sender,
            Text = message,
            Time = time,
            IsSelf = isSelf,
            IsAi = !isSelf && IsAi
        });
    }

    public void AppendBuzzAlert(string alertText)
    {
        // Buzz alerts have no sender and are not marked as self.
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsBuzz = true,
            Text = alertText,
            Time = DateTime.Now
        });
    }

    private void AppendSystemDate()
    {
        // The month name comes from the current culture because of the "MMMM" format specifier.
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsDateHeader = true,
            Text = $"─── {DateTime.Now:dd MMMM yyyy} ───",
            Time = DateTime.Now
        });
    }

    /// <summary>Fire-and-forget — optimistic local flip, server confirms or rolls back.</summary>
    private async Task OnReactionToggledAsync(ChatMessageItem item, string emoji)
    {
        // An empty id is used when no user is signed in.
        string myId = _api.CurrentUser?.Id ?? "";
        // wasMine is captured before the local flip so the rollback can apply the opposite change.
        // If the user had reacted with that emoji, it is removed now and re-added when
        // ToggleReactionAsync returns false.
        bool wasMine = item.Reactions.Any(r => r.UserId == myId && r.Emoji == emoji);
        if (wasMine)
            item.Reactions.RemoveAll(r => r.UserId == myId && r.Emoji == emoji);
        else
            item.Reactions.Add(new MessageReaction { MessageId = item.Id, UserId = myId, Emoji = emoji });
        _chatCanvas!.Invalidate();

        if (!await _api.ToggleReactionAsync(item.Id, emoji))
        {
            // Roll back optimistic state on backend failure (e.g., 403, network).
            if (wasMine)
                item.Reactions.Add(new MessageReaction { MessageId = item.Id, UserId = myId, Emoji = emoji });
            else
                item.Reactions.RemoveAll(r => r.UserId == myId && r.Emoji == emoji);
            _chatCanvas!.Invalidate();
        }
    }

    /// <summary>
    /// System notes reuse the date-header bubble kind with a bullet prefix, so they render as
    /// centred separators rather than as messages.
    /// </summary>
    private void AppendSystemMessage(string msg)
    {
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsDateHeader = true,
            Text = $"• {msg}",
            Time = DateTime.Now
        });
    }

    // ----------------------------------------------------
    // WINDOW ANIMATIONS (SHAKE & FLASH)
    // ----------------------------------------------------
    private void TriggerWindowShake()
    {
        // The start point is captured only when no shake is running, so a second buzz during a
        // shake keeps the original position instead of an offset one.
        if (!_shakeTimer!.Enabled) _originalLocation = Location;
        // Resetting the step restarts the sequence from the largest offset even when a shake is
        // already running.
        _shakeStep = 0;
        _shakeTimer!.Start();
    }

    private void ShakeTimer_Tick(object? sender, EventArgs e)
    {
        // The offsets form pairs of shrinking amplitude that end at (0,0). Step 0 moves 10 px left
        // and 5 px down, since screen Y grows downward. The tick after index 10 stops the timer
        // and restores the start point exactly.
        int[] dx = { -10, 10, -8, 8, -6, 6, -4, 4, -2, 2, 0 };
        int[] dy = { 5, -5, 4, -4, 3, -3, 2, -2, 1, -1, 0 };
        if (_shakeStep < dx.Length)
        {
            Location = new Point(_originalLocation.X + dx[_shakeStep], _originalLocation.Y + dy[_shakeStep]);
            _shakeStep++;
        }
        else
        {
            _shakeTimer!.Stop();
            Location = _originalLocation;
        }
    }

    private void FlashWindow()
    {
        // Only flash the taskbar when the user isn't looking at this chat — don't pop the
        // window to the foreground.
        if (Form.ActiveForm == this) return;
        // cbSize is taken from the marshalled struct size, as the API requires. dwTimeout 0 uses
        // the default cursor blink rate.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
            hwnd = Handle,
            dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
            uCount = 4,
            dwTimeout = 0
        };
        FlashWindowEx(ref info);
    }

    // ----------------------------------------------------
    // INTERACTIVE MENUS (THEMES, AUDIBLES, EMOTICONS)
    // ----------------------------------------------------

    private void ShowThemeMenu(object? sender, EventArgs e)
    {
        // Open the themed selector; choosing a tile applies the theme immediately
        // so the user sees it change live.
        using var selector = new IMVironmentSelectorForm(_chatCanvas!.CurrentTheme, id => SetTheme(id));
        // The selector is modal and disposed when it closes. Its callback runs SetTheme, which
        // only changes this window's canvas.
        selector.ShowDialog(this);
    }

    private void SetTheme(string themeId)
    {
        _chatCanvas!.CurrentTheme = themeId;
        // The canvas is invalidated so the new theme shows at once.
        _chatCanvas.Invalidate();
    }

    private void ShowAudiblesDialog()
    {
        // The modal hands the chosen audible to SendAudible.
        var dlg = new AudiblesModal(audible => SendAudible(audible));
        dlg.ShowDialog(this);
    }

    private async void SendAudible(AudibleItem audible)
    {
        // The sound and the bubble are local. The server receives the same "<AUDIBLE:id>" token
        // that ReceiveIncomingMessage parses, and the send result is not checked.
        SoundHelper.PlayAudible(audible.Id);
        _chatCanvas!.AddMessage(new ChatMessageItem
        {
            IsAudible = true,
            Sender = _api.CurrentUser?.DisplayName ?? "Eu",
            AudibleId = audible.Id,
            AudibleTitle = audible.Title,
            AudibleQuote = audible.Quote,
            AudibleIcon = audible.Icon,
            Time = DateTime.Now,
            IsSelf = true
        });

        string payload = $"<AUDIBLE:{audible.Id}>";
        await _api.SendMessageAsync(_conv.Id, payload);

        if (IsAi)
        {
            // The assistant answers after one second through SafeUi, in case the window closed
            // meanwhile.
            await Task.Delay(1000);
            SafeUi(() =>
            {
                SoundHelper.PlayMessage();
                // The reply text is picked by audible id, and ids not in this list get the default
                // line.
                string reply = audible.Id switch
                {
                    "fanfare" => "Mulțumesc pentru fanfară! Mă simt ca un campion!",
                    "applause" => "Îți mulțumesc pentru aplauze! Mă înclin cu respect!",
                    "knock_knock" => "Cine-i acolo? Bubu e mereu acasă și online!",
                    "big_kiss" => "Mulțumesc mult! Îți trimit și eu o îmbrățișare virtuală!",
                    "laughing_baby" => "Haha, râsul ăsta chiar e contagios!",
                    "rock_on" => "YEAH! Let's ROCK! Antigravity sound!",
                    _ => "Ce sunet tare! HEY! Bubu retro vibes!"
                };
                AppendMessage(_buddy.DisplayName, reply, DateTime.Now, false);
            });
        }
    }



    private void ShowEmoticonsMenu(object? sender, EventArgs e)
    {
        // A chosen emoticon is appended at the end of the input, not at the caret, and focus
        // returns to the input.
        var picker = new EmoticonPickerForm(emo =>
        {
            _txtInput!.AppendText(emo);
            _txtInput.Focus();
        });

        // Open ABOVE the smiley button so it never pushes chat down or off-screen.
        Control anchor = sender as Control ?? _btnEmoticon!;
        // The picker is placed 8 px above the anchor. If that would put its top above the screen,
        // it goes 8 px below the anchor instead. For example, a 300 px picker over an anchor at
        // screen y=200 gives y=-108, so it is moved to 200+38+8 = 246 for a 38 px button.
        var p = anchor.PointToScreen(new Point(0, -picker.Height - 8));
        if (p.Y < 0) p = anchor.PointToScreen(Point.Empty) + new System.Drawing.Size(0, anchor.Height + 8);
        picker.StartPosition = FormStartPosition.Manual;
        picker.Location = p;
        picker.Show(this);
    }

    /// <summary>Re-apply the user's global settings (theme, fonts, emoticons …) to this
    /// already-open chat window, marshalling to the UI thread if needed.</summary>
    private void OnGlobalSettingsChanged()
    {
        // The disposed check comes first because SettingsChanged can still fire on a form that has
        // been closed but not yet unsubscribed.
        if (IsDisposed) return;
        // The event may be raised off the UI thread, so the handler re-posts itself to the form's
        // thread and returns.
        if (InvokeRequired) { BeginInvoke(new Action(OnGlobalSettingsChanged)); return; }

        // The chat window's own chrome is coloured in InitializeUi(), so re-apply it here too.
        BackColor = Theme.BgDark;
        ForeColor = Theme.TextWhite;
        if (_pnlHeader is not null) _pnlHeader.BackColor = Theme.BgCard;
        if (_pnlBottom is not null) _pnlBottom.BackColor = Theme.BgCard;
        if (_pnlInputWrapper is not null) _pnlInputWrapper.BackColor = Theme.BgCardInput;
        if (_txtInput is not null)
        {
            _txtInput.BackColor = Theme.BgCardInput;
            _txtInput.ForeColor = Color.White;
        }

        _chatCanvas?.Reload();      // re-read IMVironment + fonts from AppSettings and redraw the canvas
        // Passing true repaints the child controls as well as the form.
        Invalidate(true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing from the static event lets the disposed form be released, and stops
            // handlers from reaching dead controls.
            SettingsForm.SettingsChanged -= OnGlobalSettingsChanged;
            try { if (_shakeTimer is not null) { _shakeTimer.Tick -= ShakeTimer_Tick; _shakeTimer.Stop(); _shakeTimer.Dispose(); } } catch (Exception ex) { Caught.Note("ChatForm.cs:871", ex); }
            // Only the icon this window loaded is disposed; without icon.ico the form shows the
            // shared default icon, which other windows still use.
            try { _ownIcon?.Dispose(); } catch (Exception ex) { Caught.Note("ChatForm.cs:872", ex); }
        }
        // Base disposal runs after the form's own cleanup, whether or not disposing is true.
        base.Dispose(disposing);
    }
}
