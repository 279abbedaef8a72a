/*
 * Drives the program's real windows against a shared test server and checks what each user action
 * changes, either in a form's private state or on the server through a later sync. Each test makes
 * fresh users with NewUserAsync, opens forms, sets private controls and calls private handlers
 * through the ChatUi and Probe helpers, and runs its body inside ChatUi.Run. Modal dialogs and
 * message boxes block the calling code, so a UI-thread timer is started before the blocking call
 * and presses the wanted button or picks the value when the dialog appears. Each test instance
 * points XDG_CONFIG_HOME at its own empty temporary folder and reloads AppSettings; Dispose closes
 * every leftover form, restores the variable, reloads and deletes the folder.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using GalriTro;
using Microsoft.Win32;

namespace GalriTro.Tests;

/// <summary>
/// The account, contacts, stories, profile, settings and tray jobs, through the program's windows
/// against the stand-in server. Settings are kept in a temporary folder (XDG_CONFIG_HOME) so the
/// user's own settings file is never touched.
/// </summary>
[Collection("server")]
public class AccountJobsTests : IDisposable
{
    /// <summary>
    /// Given by the "server" collection, so every test class in that collection uses the same
    /// server; xUnit runs the tests of one collection one after another, never in parallel.
    /// </summary>
    private readonly TestServer _server;
    /// <summary>
    /// Captured before the constructor changes it; a null value means the variable was unset, and
    /// setting it back to null in Dispose removes it again.
    /// </summary>
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// A new name for each test, since xUnit builds a new instance of the class per test, so files
    /// and settings written by one test never reach the next.
    /// </summary>
    private readonly string _config = Path.Combine(Path.GetTempPath(), "acct-cfg-" + Guid.NewGuid().ToString("N"));

    public AccountJobsTests(TestServer server)
    {
        _server = server;
        Directory.CreateDirectory(_config);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        // Reloaded only after the variable points at the new folder, so the settings the forms use
        // come from that empty folder.
        AppSettings.Load();
    }

    public void Dispose()
    {
        // ToList copies the list first, because disposing a form removes it from OpenForms while
        // it is being walked; hidden windows and dialogs a test left open are closed here too.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);
        // Reloaded after the variable is restored, so whatever test runs next starts from the
        // settings of the restored location.
        AppSettings.Load();
        // Recursive delete, which also removes the images and the server-url.txt file that tests
        // write into this folder.
        Directory.Delete(_config, true);
    }

    /// <summary>
    /// Single throws when the user is missing from the sync or listed twice, which fails the test
    /// right there.
    /// </summary>
    private static UserProfile Me(SyncResponse s, UserProfile who) => s.Profiles.Single(p => p.Id == who.Id);

    /// <summary>Whether the server shows <paramref name="check"/> within ten seconds (asked without blocking the UI thread).</summary>
    private static async Task<bool> Eventually(ApiClient api, Func<SyncResponse, bool> check)
    {
        // At most 100 tries with 100 ms between them, about ten seconds in all; the awaited delay
        // lets the UI thread keep pumping messages. A null sync result counts as a miss, not an
        // error.
        for (int i = 0; i < 100; i++, await Task.Delay(100))
            if (await api.SyncAsync() is { } s && check(s)) return true;
        return false;
    }

    /// <summary>A timer on the UI thread that presses <paramref name="button"/> on every message box showing it.</summary>
    private static System.Windows.Forms.Timer Answer(string button) => ChatUi.WhenOpen<Form>(f =>
    {
        // The message box is matched by its runtime type name, and the button by its text with the
        // ampersand removed, so a mnemonic label such as "&Yes" still matches "Yes". The caller's
        // using block disposes the timer, which ends the answering.
        if (f.GetType().Name == "MessageBoxForm" && ChatUi.All(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button) is { } b)
            b.PerformClick();
    });

    /// <summary>
    /// Looks two levels below each top-level menu: every drop-down item plus that item's own
    /// sub-items. First throws on no match, and the text is compared as it stands, so a caller must
    /// include any ampersand, as "&amp;Setări &amp; Preferințe..." does.
    /// </summary>
    private static ToolStripMenuItem MenuItem(Form f, string text) =>
        f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()
            .SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>()))).First(i => i.Text == text);

    /// <summary>
    /// The private static ApplyAutoStart is called through reflection; the settings test uses it
    /// with false in its cleanup to remove the Run registry value it made.
    /// </summary>
    private static void ApplyAutoStart(bool on) =>
        typeof(SettingsForm).GetMethod("ApplyAutoStart", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { on });

    [Fact]
    public void Presence_FromTheMenuAndTheClassicDot_AndStatusTextOnEnter_ReachTheServer() => ChatUi.Run(async () =>
    {
        // The tuple holds the signed-in client, the user's profile, the id used to sign in and the
        // password.
        var (api, me, _, _) = await _server.NewUserAsync("pres");
        using var dash = new MainDashboardForm(api);
        var status = ChatUi.Get<TextBox>(dash, "_txtStatusMessage");
        status.Text = "La cafea";
        // Enter is sent straight to the box's OnKeyDown as a key press would send it; the check is
        // made on the server, not in the box.
        ChatUi.Call(status, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Assert.True(await Eventually(api, s => Me(s, me).StatusMessage == "La cafea"));

        MenuItem(dash, "Plecat (Away)").PerformClick();
        Assert.True(await Eventually(api, s => Me(s, me).PresenceStatus == "away"));

        // The classic list's status dot sits inside its header (it used to be placed off the edge).
        using var list = new BuddyListForm(api);
        list.Show();
        var dot = ChatUi.Get<Button>(list, "_btnStatusMenu");
        // InRange(Right, Width, header width) pins the dot inside the header: Right at least Width
        // means Left is not below zero, and Right at most the header's width means it does not
        // pass the right edge.
        Assert.InRange(dot.Right, dot.Width, ChatUi.Get<Panel>(list, "_pnlHeader").ClientSize.Width);
        // The menu bar lies above the contact list, not over its first rows.
        Assert.False(list.MainMenuStrip!.Bounds.IntersectsWith(ChatUi.Get<ListBox>(list, "_lstContacts").Bounds));
        // ChangeStatus returns a Task, which is awaited through the object reflection hands back.
        await (Task)ChatUi.Call(list, "ChangeStatus", "offline")!;   // "Invizibil"
        var mine = Me((await api.SyncAsync())!, me);
        // Going offline changes only the presence; the status message set at the start must
        // survive it.
        Assert.Equal(("offline", "La cafea"), (mine.PresenceStatus, mine.StatusMessage));
    });

    [Fact]
    public void ChangePassword_RefusesShortOrMismatched_ThenTheNewOneSignsIn() => ChatUi.Run(async () =>
    {
        var (api, _, id, password) = await _server.NewUserAsync("parola");
        using var settings = new SettingsForm(api);
        settings.Show();
        var feedback = ChatUi.Get<Label>(settings, "_lblPwdFeedback");
        // Types all three boxes and then runs the private click handler, as a user filling the
        // form and pressing the button would.
        async Task Change(string current, string fresh, string again)
        {
            Probe.Type(settings, "_txtCurPwd", current); Probe.Type(settings, "_txtNewPwd", fresh); Probe.Type(settings, "_txtRepPwd", again);
            await Probe.Run(settings, "OnChangePasswordClicked");
        }

        // "scurta" has 6 characters, below the minimum of 8, so it is refused before any request
        // is made.
        await Change(password, "scurta", "scurta");
        Assert.Equal("Parola nouă trebuie să aibă minim 8 caractere.", feedback.Text);
        await Change(password, "ParolaNoua1", "ParolaNoua2");
        Assert.Equal("Cele două parole nu se potrivesc.", feedback.Text);
        await Change("gresita123", "ParolaNoua1", "ParolaNoua1");
        // With a wrong current password only the success text is ruled out, since the refusal
        // wording is not checked here.
        Assert.NotEqual("✓ Parola a fost schimbată cu succes!", feedback.Text);
        await Change(password, "ParolaNoua1", "ParolaNoua1");
        Assert.Equal("✓ Parola a fost schimbată cu succes!", feedback.Text);

        // New clients, so each sign-in is judged by the server on the password alone and not on
        // the session already held by the form's client.
        Assert.True((await new ApiClient(_server.BaseUrl).LoginAsync(id, "ParolaNoua1")).ok);
        Assert.False((await new ApiClient(_server.BaseUrl).LoginAsync(id, password)).ok);
    });

    [Fact]
    public void SettingsSave_StoresEveryTab_SetsAutoStart_SwitchesServer_AndSendsTheQuickProfileFields() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("setari");
        var cwd = Environment.CurrentDirectory;
        // Restored in the finally block, so a failing assertion does not leave later tests writing
        // into this folder.
        Environment.CurrentDirectory = _config;   // "server-url.txt" is written to the working folder
        int changed = 0;
        Action count = () => changed++;
        // A static event, so the handler is removed in finally; otherwise it would stay attached
        // after this test ends.
        SettingsForm.SettingsChanged += count;
        try
        {
            bool saved = false;
            var settings = new SettingsForm(api, () => saved = true);
            settings.Show();
            Probe.Type(settings, "_txtStatusMessage", "Disponibil la prânz");
            Probe.Type(settings, "_txtBio", "Îmi place marea");
            ChatUi.Get<ModernCheckBox>(settings, "_chkAutoStart").Checked = true;
            // Index 2 is the light theme, which the saved settings are checked against below.
            ChatUi.Get<ComboBox>(settings, "_cmbThemeStyle").SelectedIndex = 2;
            ChatUi.Get<NumericUpDown>(settings, "_numChatFontSize").Value = 12;
            ChatUi.Get<ModernCheckBox>(settings, "_chkShowTimestamps").Checked = false;
            ChatUi.Get<ModernCheckBox>(settings, "_chkEnterToSend").Checked = false;
            ChatUi.Get<ModernCheckBox>(settings, "_chkSoundBuzz").Checked = false;
            Assert.Equal(ChatUi.Button(settings, "Test BUZZ").Top, ChatUi.Button(settings, "Test Login").Top);   // one row of test buttons
            ChatUi.Get<ComboBox>(settings, "_cmbNoiseSuppression").SelectedIndex = 3;
            ChatUi.Get<ModernCheckBox>(settings, "_chkShowMyStatus").Checked = false;
            // The trailing slash is typed on purpose: the saved file and the client's BaseUrl are
            // both expected without it.
            Probe.Type(settings, "_txtServerUrl", _server.BaseUrl + "/");
            await Probe.Run(settings, "PingServer");
            Assert.StartsWith("Conectat!", ChatUi.Get<Label>(settings, "_lblPingResult").Text);

            // The OK answer closes the "saved" message box, after which the settings form is
            // expected to dispose itself.
            using (Answer("OK"))
            {
                ChatUi.Click(ChatUi.Button(settings, "Salvează Modificările"));
                Assert.True(await ChatUi.Until(() => settings.IsDisposed));
            }

            Assert.True(saved);
            Assert.True(changed > 0);
            var s = AppSettings.Load();   // read back from the file
            // Tuple order matches the controls set above: auto start, theme, font size,
            // timestamps, Enter to send, buzz sound, noise suppression and show my status.
            Assert.Equal((true, "light", 12f, false, false, false, 3, false),
                (s.AutoStart, s.ThemeStyle, s.ChatFontSize, s.ShowTimestamps, s.EnterToSend, s.SoundBuzz, s.NoiseSuppression, s.ShowMyStatus));
            // The Run value holds the executable path in quotes, so a path with spaces still
            // starts as one program.
            using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\"", (string?)run?.GetValue("CallaTec"));
            Assert.Equal(_server.BaseUrl, File.ReadAllText(Path.Combine(_config, "server-url.txt")));
            Assert.Equal(_server.BaseUrl, api.BaseUrl);
            var mine = Me((await api.SyncAsync())!, me);
            Assert.Equal(("Disponibil la prânz", "Îmi place marea"), (mine.StatusMessage, mine.Bio));
        }
        finally
        {
            SettingsForm.SettingsChanged -= count;
            // Done in finally so the Run entry is removed even when an assertion above fails; the
            // check after the block proves it is gone.
            ApplyAutoStart(false);
            Environment.CurrentDirectory = cwd;
        }
        using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run?.GetValue("CallaTec"));
    });

    [Fact]
    public void SettingsClose_DropsTheLiveThemePreview_AlsoFromTheOpenWindow() => ChatUi.Run(async () =>
    {
        var (api, _, _, _) = await _server.NewUserAsync("inchide");
        using var dash = new MainDashboardForm(api);
        dash.Show();
        // The dark colour of the default theme, taken before any preview, to compare after
        // closing.
        var dark = dash.BackColor;
        var settings = new SettingsForm(api);
        settings.Show();
        // Only selecting the entry already changes AppSettings.Current and repaints the open
        // dashboard, with no save.
        ChatUi.Get<ComboBox>(settings, "_cmbThemeStyle").SelectedIndex = 2;   // light, previewed at once
        Assert.Equal("light", AppSettings.Current.ThemeStyle);
        Assert.NotEqual(dark, dash.BackColor);

        // Closing without saving must put back "dark_glow" both in the settings and in the
        // dashboard that was repainted by the preview.
        ChatUi.Click(ChatUi.Button(settings, "Închide"));
        Assert.Equal("dark_glow", AppSettings.Current.ThemeStyle);
        Assert.Equal(dark, dash.BackColor);
    });

    [Fact]
    public void UiModeSavedInSettings_SwapsToOneBuddyList_AndBackToOneDashboard() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("mod");
        var dash = new MainDashboardForm(api);
        dash.Show();

        // The dialog is modal: a timer picks the mode and saves, another answers the "saved" box.
        void SaveMode(Form owner, int mode)
        {
            var pick = new System.Windows.Forms.Timer { Interval = 100 };
            pick.Tick += (_, _) =>
            {
                // The menu click blocks inside the modal settings dialog, so the timer waits for a
                // visible SettingsForm and stops itself before acting, leaving it one pick and one
                // save.
                if (Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(f => f.Visible) is not { } s) return;
                pick.Stop();
                ChatUi.Get<ComboBox>(s, "_cmbUiMode").SelectedIndex = mode;
                ChatUi.Click(ChatUi.Button(s, "Salvează Modificările"));
            };
            pick.Start();
            // PerformClick returns only after the modal dialog closes; the Answer timer presses OK
            // on the "saved" box that closing brings up.
            using (Answer("OK")) MenuItem(owner, "&Setări & Preferințe...").PerformClick();
            pick.Dispose();
        }

        // Mode index 1 is saved as "classic", index 0 as "dashboard".
        SaveMode(dash, 1);
        var list = Assert.Single(Application.OpenForms.OfType<BuddyListForm>(), f => f.Visible);
        Assert.False(dash.Visible);
        Assert.Equal("classic", AppSettings.Load().UiMode);

        SaveMode(list, 0);
        Assert.Single(Application.OpenForms.OfType<MainDashboardForm>(), f => f.Visible);
        Assert.Empty(Application.OpenForms.OfType<BuddyListForm>().Where(f => f.Visible));
        Assert.Equal("dashboard", AppSettings.Load().UiMode);

        // The hidden windows stop: one polls, and a call invite opens one dialog.
        var mains = Application.OpenForms.Cast<Form>().Where(f => f is MainDashboardForm or BuddyListForm).ToList();
        // Three windows: the first dashboard and the buddy list, both hidden now, and the visible
        // dashboard from the second switch.
        Assert.Equal(3, mains.Count);
        // Only the visible window's sync timer may run; the hidden ones stay open but idle.
        Assert.Single(mains, f => ChatUi.Get<System.Windows.Forms.Timer>(f, "_syncTimer").Enabled);
        var (caller, c, _, _) = await _server.NewUserAsync("modcall");
        var (_, t, _) = await caller.RequestRelayTicketAsync(me.UniqueId);
        await Task.Delay(1500);   // the new dashboard's event stream is open
        var dialogs = new HashSet<Form>();
        var count = new System.Windows.Forms.Timer { Interval = 100 };
        // A HashSet, so one dialog seen on many ticks counts once; the set is matched by the title
        // ending.
        count.Tick += (_, _) => dialogs.UnionWith(Application.OpenForms.Cast<Form>().Where(f => f.Text.EndsWith("apel primit")));
        count.Start();
        // Answering No declines the call, which closes each invite dialog as it appears.
        using (Answer("No"))
        {
            Assert.True(await caller.SendOwnCallSignalAsync("OWN_CALL_INVITE", new { callerId = c.Id, callerName = "Apelant", calleeId = me.Id,
                sessionId = t!.SessionId, ticket = t.Ticket, relayHost = t.RelayHost, relayPort = t.RelayPort, isVideo = false }));
            await Task.Delay(3000);
        }
        count.Dispose();
        // Exactly one dialog, so the hidden windows did not answer the same invite.
        Assert.Single(dialogs);
    });

    [Fact]
    public void F5_SyncsAtOnce_OnTheDashboardAndOnTheBuddyList() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("ffive");
        // The same steps run on both window kinds, each disposed at the end of its own pass.
        foreach (var window in new Form[] { new MainDashboardForm(api), new BuddyListForm(api) })
        {
            using var f = window;
            f.Show();
            Assert.True(await ChatUi.Until(() => ChatUi.Get<bool>(f, "_isInitialSyncDone")));
            // Stopped so that, from here on, a sync can only come from the F5 key.
            ChatUi.Get<System.Windows.Forms.Timer>(f, "_syncTimer").Stop();
            // Waits out a sync already running, so the request below can only arrive through the
            // F5 sync.
            Assert.True(await ChatUi.Until(() => !ChatUi.Get<bool>(f, "_syncing")));
            // A request that only a sync brings in.
            var (other, _, _, _) = await _server.NewUserAsync("ffiveo");
            Assert.True(await other.SendFriendRequestAsync(me.Id));
            var requests = () => ChatUi.Get<List<FriendRequestItem>>(f, "_pendingFriendRequests").Count;
            int before = requests();
            ChatUi.Call(f, "OnKeyDown", new KeyEventArgs(Keys.F5));
            Assert.True(await ChatUi.Until(() => requests() == before + 1), "F5 made no sync");
        }
    });

    [Fact]
    public void ContactList_SearchTabsUnreadBadge_AndARequestAcceptedByDoubleClick() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("lista");
        var (apiB, b, _, _) = await _server.NewUserAsync("prieten");
        var (apiC, c, _, _) = await _server.NewUserAsync("cerere");
        await ChatUi.Befriend(apiA, a, apiB, b);
        Assert.True(await apiC.SendFriendRequestAsync(a.Id));
        // A wrote first, so the conversation has a "read until" mark for A; B's two replies are unread.
        Assert.True(await apiA.SendMessageAsync(ChatUi.DirectConv(a, b), "Bună"));
        foreach (var text in new[] { "Salut", "Ești acolo?" }) Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), text));

        using var dash = new MainDashboardForm(apiA);
        dash.Show();
        // One sync fills the sidebar; the form is shown but not left to its timer.
        await Probe.Run(dash, "PerformSync");
        // The sidebar rows, headers included (no profile), as the list box shows them.
        var items = () => ChatUi.Get<System.Collections.IList>(dash, "_displayItems").Cast<object>()
            .Select(i => (profile: (UserProfile?)i.GetType().GetProperty("Profile")!.GetValue(i), request: (bool)i.GetType().GetProperty("IsFriendRequest")!.GetValue(i)!,
                          unread: (int)i.GetType().GetProperty("Unread")!.GetValue(i)!)).ToList();
        Assert.Contains(items(), i => i.profile?.Id == c.Id && i.request);
        Assert.Contains(items(), i => i.profile?.Id == b.Id && !i.request);

        // Searching by B's unique id must leave B as the only contact row, request rows aside.
        ChatUi.Get<TextBox>(dash, "_txtSearch").Text = b.UniqueId;
        Assert.Equal(new[] { b.Id }, items().Where(i => i.profile != null && !i.request).Select(i => i.profile!.Id));
        ChatUi.Get<TextBox>(dash, "_txtSearch").Text = "";

        ChatUi.Call(dash, "SwitchTab", "recent");
        // Two unread: B's two replies came after A's own message.
        Assert.Equal(2, items().Single(i => i.profile?.Id == b.Id).unread);
        // The conversation has no name and lists A first; it is found by B's name.
        ChatUi.Get<TextBox>(dash, "_txtSearch").Text = b.DisplayName;
        Assert.Contains(items(), i => i.profile?.Id == b.Id);
        ChatUi.Get<TextBox>(dash, "_txtSearch").Text = "";
        ChatUi.Call(dash, "SwitchTab", "friends");

        var list = ChatUi.Get<ListBox>(dash, "_lstSidebar");
        // Picks C's request row, which the double-click then acts on.
        list.SelectedIndex = items().FindIndex(i => i.request);
        // Yes answers the accept confirmation that the double-click brings up.
        using (Answer("Yes")) ChatUi.Call(dash, "LstSidebar_DoubleClick", list, EventArgs.Empty);
        Assert.True(await ChatUi.Until(() => !items().Any(i => i.request)));
        // Checked from C's side: the request C sent now has the status "accepted".
        Assert.Contains((await apiC.SyncAsync())!.FriendRequests, r => r.SenderId == c.Id && r.Status == "accepted");
    });

    [Fact]
    public void BlockedContact_ReachesMeNoMore_IsListedInTheIgnoreList_AndUnblockBringsHimBack() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("blocheaza");
        var (apiB, b, _, _) = await _server.NewUserAsync("blocat");
        await ChatUi.Befriend(apiA, a, apiB, b);
        Assert.True(await apiA.BlockUserAsync(b.Id, block: true));   // what "Blochează Contact" sends
        // While he is blocked, neither he nor what he writes shows in her dashboard.
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Mă auzi?"));
        using var dash = new MainDashboardForm(apiA);
        // The dashboard is never shown; one sync is enough to fill its lists.
        await Probe.Run(dash, "PerformSync");
        var contacts = () => ChatUi.Get<List<UserProfile>>(dash, "_allProfiles");
        Assert.DoesNotContain(contacts(), p => p.Id == b.Id);
        Assert.DoesNotContain(ChatUi.Get<List<MessageItem>>(dash, "_allMessages"), m => m.SenderId == b.Id);

        using var form = new BlockListForm(apiA);
        form.Show();
        await Probe.Run(form, "LoadBlocks");
        var list = ChatUi.Get<ListBox>(form, "_lst");
        // The list shows the blocked user's id as its only item.
        Assert.Equal(new object[] { b.Id }, list.Items.Cast<object>());
        // The button bar lies below the list, not over its last rows.
        Assert.True(list.Bottom <= ChatUi.Button(form, "Deblochează").Parent!.Top);

        list.SelectedIndex = 0;
        await Probe.Run(form, "UnblockSelected");
        Assert.Empty(list.Items);
        Assert.Empty((await apiA.SyncAsync())!.Blocks);
        // "Nu ai blocat niciun contact." shows, in front of the empty list.
        var empty = ChatUi.Get<Label>(form, "_lstEmpty");
        // A lower child index lies in front in WinForms z-order, so the label covers the empty
        // list.
        Assert.True(empty.Visible && form.Controls.GetChildIndex(empty) < form.Controls.GetChildIndex(list));
        // After unblocking, a new sync brings B back into the contacts.
        await Probe.Run(dash, "PerformSync");
        Assert.Contains(contacts(), p => p.Id == b.Id);
    });

    [Fact]
    public void InviteLink_IsTheRegisterLinkWithMyId_AndIsCopied() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("invita");
        using var form = new InviteFriendsForm(api);
        form.Show();
        ChatUi.Click(ChatUi.Get<Button>(form, "_btnCopyLink"));
        // The link is the server's register page with the inviter's UniqueId as the ref parameter.
        Assert.Equal($"{_server.BaseUrl}/auth?tab=register&ref={me.UniqueId}", Clipboard.GetText());
    });

    [Fact]
    public void EditedProfileAndNewAvatar_ComeBackInTheNextSync_AndShowInTheProfileWindow() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("profil");
        var (apiB, b, _, _) = await _server.NewUserAsync("vizitator");
        await ChatUi.Befriend(apiA, a, apiB, b);

        // A birth date typed as the box's hint asks (zz.ll.aaaa) is kept, also where the culture reads dates otherwise.
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture's short date pattern is month first, so "15.03.1995" ends as
        // 1995-03-15 only if the form reads the day first whatever the culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            using var edit = new EditProfileForm(apiA);
            edit.Show();
            ChatUi.Get<ModernCheckBox>(edit, "_chkNoBirth").Checked = false;
            Probe.Type(edit, "_txtBirth", "15.03.1995");
            await Probe.Run(edit, "SaveProfile");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // The server stores the birth date as year-month-day.
        Assert.Equal("1995-03-15", Me((await apiB.SyncAsync())!, a).BirthDate);

        using (var edit = new EditProfileForm(apiA))
        {
            edit.Show();
            ChatUi.Get<ModernCheckBox>(edit, "_chkNoBirth").Checked = false;
            // The calendar button opens a small modal calendar; a timer picks the day in it, as a click on the day does.
            var day = new DateTime(1995, 4, 12);
            using (var pick = new System.Windows.Forms.Timer { Interval = 100 })
            {
                pick.Tick += (_, _) =>
                {
                    // The calendar is modal, so the timer searches every open form for the
                    // MonthCalendar and stops once found.
                    if (Application.OpenForms.Cast<Form>().SelectMany(ChatUi.All).OfType<MonthCalendar>().FirstOrDefault() is not { } cal) return;
                    pick.Stop();
                    cal.SetDate(day);
                    // SetDate alone does not raise DateSelected, which WinForms raises on a mouse
                    // pick, so the handler is called directly as a click on the day would do.
                    ChatUi.Call(cal, "OnDateSelected", new DateRangeEventArgs(day, day));
                };
                pick.Start();
                ChatUi.Click(ChatUi.All(edit).OfType<Design.CalendarButton>().Single());
            }
            Probe.Type(edit, "_txtCity", "Cluj");
            Probe.Type(edit, "_txtCountry", "România");
            Probe.Type(edit, "_txtJob", "Programatoare");
            Probe.Type(edit, "_txtMusic", "Jazz");
            await Probe.Run(edit, "SaveProfile");
        }
        // "Schimbă poza...": the picked file is uploaded, then its address saved in the profile.
        var png = Path.Combine(_config, "avatar.png");
        // An 8 by 8 PNG, enough for an upload whose bytes are compared after download.
        using (var bmp = new Bitmap(8, 8)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var (ok, url, _) = await apiA.UploadFileAsync(png);
        Assert.True(ok && await apiA.UpdateProfileAsync(apiA.CurrentUser!.DisplayName, apiA.CurrentUser.StatusMessage, url));

        Assert.True(await apiA.AddWallPostAsync(a.Id, "Poza mea nouă", url));

        var sync = (await apiB.SyncAsync())!;
        var seen = Me(sync, a);
        Assert.Equal(("Cluj", "Programatoare", "1995-04-12", "Jazz", url), (seen.City, seen.Occupation, seen.BirthDate, seen.Interests?.Music, seen.AvatarUrl));
        // The stored file is downloaded from the returned address and must match the uploaded
        // bytes exactly.
        using (var http = new HttpClient()) Assert.Equal(File.ReadAllBytes(png), await http.GetByteArrayAsync(url));

        // The post's age counts from the server's UTC time, also in a time zone behind UTC.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // TimeZoneInfo caches the local zone, so the cache is cleared after each change of TZ for
        // the new value to take effect.
        TimeZoneInfo.ClearCachedData();
        // The form is built while the zone lies behind UTC; the zone is restored right after,
        // before the assertions.
        using var view = new UserProfileForm(apiB, seen, wallPosts: sync.WallPosts);
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
        Assert.True(ChatUi.Has(view, "Cluj, România") && ChatUi.Has(view, "Programatoare") && ChatUi.Has(view, "Jazz"));
        // A post made moments ago must show one minute, zero likes and zero comments, not an age
        // shifted by the zone offset.
        Assert.Contains(ChatUi.All(view), c => c.Text.EndsWith("  •  acum 1 min  •  aprecieri: 0  •  comentarii: 0"));
        // The wall post's thumbnail lies in front of the post's text, and a click on it enlarges the image.
        var thumb = ChatUi.All(view).OfType<PictureBox>().Single(p => ChatUi.Has(p.Parent!, "Poza mea nouă"));
        // The control found at the thumbnail's centre is the thumbnail itself, so nothing covers
        // it.
        Assert.Same(thumb, thumb.Parent!.GetChildAtPoint(new Point(thumb.Left + thumb.Width / 2, thumb.Top + thumb.Height / 2)));
        Image? enlarged = null;
        using (var close = new System.Windows.Forms.Timer { Interval = 100 })
        {
            close.Tick += (_, _) =>
            {
                // The enlarged view is the picture box docked to fill its form; its form is closed
                // so the click below returns.
                if (Application.OpenForms.Cast<Form>().SelectMany(ChatUi.All).OfType<PictureBox>().FirstOrDefault(p => p.Dock == DockStyle.Fill) is not { } big) return;
                enlarged = big.Image;
                big.FindForm()!.Close();
            };
            close.Start();
            ChatUi.Click(thumb);
        }
        // The very image of the thumbnail is the one shown enlarged.
        Assert.Same(thumb.Image, enlarged);
    });

    [Fact]
    public void Stories_AreSeenByAFriend_ViewingMarksThem_AndTapsKeysAndTimeMoveOn() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("poveste");
        var (apiB, b, _, _) = await _server.NewUserAsync("privitor");
        await ChatUi.Befriend(apiA, a, apiB, b);
        async Task Compose(string text)
        {
            using var composer = new StoryComposerForm(apiA);
            composer.Show();
            ChatUi.Get<TextBox>(composer, "_txt").Text = text;
            await Probe.Run(composer, "PublishAsync");
        }
        await Compose("Salut din Cluj!");
        var png = Path.Combine(_config, "poza.png");
        using (var bmp = new Bitmap(8, 8)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var (ok, url, _) = await apiA.UploadFileAsync(png);
        Assert.True(ok && await apiA.CreateStoryAsync("image", url, caption: "Apus la mare"));
        await Compose("A treia poveste");
        // Ordered by creation time, so the indexes below follow the order the stories were made
        // in.
        var stories = (await apiB.SyncAsync())!.Stories.Where(s => s.UserId == a.Id).OrderBy(s => s.CreatedAt).ToList();
        // The image story's content is the uploaded file's address.
        Assert.Equal(new[] { "Salut din Cluj!", url, "A treia poveste" }, stories.Select(s => s.Content));

        var viewer = new StoryViewerForm(apiB, stories);
        viewer.Show();
        // Opening the viewer marks the first story as seen by B on the server.
        Assert.True(await Eventually(apiA, s => s.Stories.Single(x => x.Id == stories[0].Id).Viewers!.Contains(b.Id)));
        // The author line, the caption and the close button are in front of the picture and the top panel.
        foreach (var name in new[] { "_authorLabel", "_caption", "_btnClose" })
        {
            var c = ChatUi.Get<Control>(viewer, name);
            // A point four pixels inside each control's corner must hit the control itself, so
            // nothing lies over it.
            Assert.Same(c, viewer.GetChildAtPoint(new Point(c.Left + 4, c.Top + 4)));
        }

        // A key goes to whatever holds the keyboard, through its dialog-key handling, as the message loop sends it.
        void Press(Keys key)
        {
            foreach (var msg in new[] { 0x100, 0x101 })   // WM_KEYDOWN, WM_KEYUP
            {
                // Escape disposes the viewer, after which no handle is left to send the key-up to.
                if (viewer.IsDisposed) return;
                var target = viewer.ActiveControl ?? viewer;
                var m = Message.Create(target.Handle, msg, (IntPtr)key, IntPtr.Zero);
                // Arrow keys and Space are dialog keys, so they are offered to
                // PreProcessControlMessage first; only a message it does not take goes on to
                // WndProc.
                if (target.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed) ChatUi.Call(target, "WndProc", m);
            }
        }
        var pic = ChatUi.Get<PictureBox>(viewer, "_pic");
        int repaints = 0;
        // Counts repaints of the picture, one for each move to another story.
        pic.Invalidated += (_, _) => repaints++;
        (int, bool, string, int) Seen() => (ChatUi.Get<int>(viewer, "_index"), ChatUi.Get<bool>(viewer, "_paused"), ChatUi.Get<Label>(viewer, "_caption").Text, repaints);

        // A tap in the middle pauses, and only pauses.
        ChatUi.Mouse(pic, "OnMouseDown", pic.Width / 2, pic.Height / 2);
        ChatUi.Click(pic);
        Assert.Equal((0, true, "Salut din Cluj!", 0), Seen());
        Press(Keys.Right);
        Assert.Equal((1, false, "Apus la mare", 1), Seen());
        Press(Keys.Space);
        Assert.Equal((1, true, "Apus la mare", 1), Seen());
        ChatUi.Mouse(pic, "OnMouseDown", pic.Width - 10, pic.Height / 2);
        Assert.Equal((2, true, "A treia poveste", 2), Seen());
        Press(Keys.Left);
        Assert.Equal((1, false, "Apus la mare", 3), Seen());
        ChatUi.Mouse(pic, "OnMouseDown", 10, pic.Height / 2);
        Assert.Equal((0, true, "Salut din Cluj!", 4), Seen());
        Press(Keys.Escape);
        Assert.True(viewer.IsDisposed);

        // Five seconds of 40 ms ticks end the last story, which closes the viewer.
        viewer = new StoryViewerForm(apiB, stories.Skip(2).ToList());
        viewer.Show();
        // 125 ticks of 40 ms give 5000 ms, the length of one story; the loop stops as soon as the
        // viewer closes.
        for (int i = 0; i < 125 && !viewer.IsDisposed; i++) ChatUi.Call(viewer, "Advance");
        Assert.True(viewer.IsDisposed);

        // The bar's bubble shows the author's picture, also in a bar made after an earlier one was closed (signing out and in again).
        Assert.True(await apiA.UpdateProfileAsync(a.DisplayName, "", url));
        var profiles = (await apiB.SyncAsync())!.Profiles;
        // Two rounds, each with a new bar, so the second one is built after the first is disposed.
        for (int round = 0; round < 2; round++)
        {
            using var bar = new StoryBar(apiB);
            bar.SetData(stories, profiles, b.Id);
            var bubble = bar.Controls[0];
            // Waits for the bubble to load the author's picture, which arrives after SetData
            // returns.
            Assert.True(await ChatUi.Until(() => ChatUi.Get<Image?>(bubble, "_avatar") != null));
            using var shot = new Bitmap(bubble.Width, bubble.Height);
            using var g = Graphics.FromImage(shot);
            // Painting the bubble with its picture must not throw; no pixels are checked.
            ChatUi.Call(bubble, "OnPaint", new PaintEventArgs(g, bubble.ClientRectangle));
        }
    });

    [Fact]
    public void Tray_RestoresTheHiddenWindow_AndBalloonsWhenAFriendComesOnline() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("tava");
        var (apiB, b, _, _) = await _server.NewUserAsync("revine");
        await ChatUi.Befriend(apiA, a, apiB, b);
        // B goes offline first, so the later "online" is a change the dashboard can notice.
        Assert.True(await apiB.UpdatePresenceAsync("offline", ""));

        using var dash = new MainDashboardForm(apiA);
        dash.Show();
        await Probe.Run(dash, "PerformSync");
        // The balloons are counted by their window type name among the open forms.
        int Balloons() => Application.OpenForms.Cast<Form>().Count(f => f.GetType().Name == "BalloonWindow");
        int before = Balloons();
        Assert.True(await apiB.UpdatePresenceAsync("online", ""));
        await Probe.Run(dash, "PerformSync");
        Assert.True(await ChatUi.Until(() => Balloons() > before));

        dash.Hide();
        var tray = ChatUi.Get<NotifyIcon>(dash, "_notifyIcon");
        // The tray item is found by its exact label; clicking it must show the hidden dashboard
        // again.
        tray.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Deschide Hey! Bubu").PerformClick();
        Assert.True(dash.Visible);
    });
}
