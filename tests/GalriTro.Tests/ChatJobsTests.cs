/*
 * Runs whole chat jobs through the program's windows against the test server: sending by Enter,
 * emoticons, the assistant, buzz, images, voice notes, reactions, alerts, away messages,
 * broadcast, archive, rooms and audibles. Each test instance forces three shared settings in its
 * constructor and puts them back in Dispose, where it also disposes every form left open. Sync,
 * Key and Bubbles reach private handlers and fields of the forms, and Messages polls the server
 * until the expected messages have arrived. Most tests act on one side through a form and check
 * the other through the API or a second form after a sync.
 */
using GalriTro;

namespace GalriTro.Tests;

/// <summary>
/// The chat jobs end to end: two signed-in users against the stand-in server, one of them (or
/// both) through the program's windows, driven through their handlers as a click or key would.
/// </summary>
[Collection("server")]
public class ChatJobsTests : IDisposable
{
    private readonly TestServer _server;
    /// <summary>
    /// The settings as they were before this test, put back by Dispose.
    /// </summary>
    private readonly (bool enter, bool emo, bool dnd) _saved;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with Enter-to-send and
    /// emoticons on and do-not-disturb off, whatever an earlier test set.
    /// </summary>
    public ChatJobsTests(TestServer server)
    {
        _server = server;
        var s = AppSettings.Current;
        _saved = (s.EnterToSend, s.EmoticonsEnabled, s.DoNotDisturb);
        // Tests change these (Enter-to-send off, do-not-disturb on) and rely on Dispose to undo
        // it.
        s.EnterToSend = true; s.EmoticonsEnabled = true; s.DoNotDisturb = false;
    }

    public void Dispose()
    {
        var s = AppSettings.Current;
        (s.EnterToSend, s.EmoticonsEnabled, s.DoNotDisturb) = _saved;
        // ToList takes a copy because disposing a form removes it from OpenForms; this also closes
        // pickers, popouts and chat windows a test never disposed.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
    }

    /// <summary>
    /// Returns the private PerformSync's task; the caller awaits it so the form's lists are updated
    /// before the next check.
    /// </summary>
    private static Task Sync(Form f) => (Task)ChatUi.Call(f, "PerformSync")!;
    private static List<ChatMessageItem> Bubbles(Form f) => ChatUi.Get<ChatBubbleCanvas>(f, "_chatCanvas").MessagesForTest;
    /// <summary>
    /// Calls the input box's key handler with the input as sender, as a key press would; Keys.Enter
    /// | Keys.Control stands for Ctrl+Enter.
    /// </summary>
    private static void Key(MainDashboardForm dash, Keys keys) =>
        Probe.Call(dash, "TxtInput_KeyDown", ChatUi.Get<TextBox>(dash, "_txtInput"), new KeyEventArgs(keys));

    /// <summary>The user's messages once the server holds at least <paramref name="count"/>.</summary>
    internal static async Task<List<MessageItem>> Messages(ApiClient api, int count)
    {
        // Up to 101 syncs, 100 ms apart (about 10 s); on the last one it returns whatever is
        // there, even fewer than count, so callers still assert the count.
        for (var i = 0; ; i++)
        {
            var all = (await api.SyncAsync())!.Messages;
            if (all.Count >= count || i == 100) return all;
            await Task.Delay(100);
        }
    }

    /// <summary>The classic buddy list of <paramref name="api"/>'s user with its chat window to <paramref name="buddy"/> open.</summary>
    private static async Task<(BuddyListForm list, ChatForm chat)> ClassicChat(ApiClient api, UserProfile buddy)
    {
        var list = new BuddyListForm(api);
        // Messages already on the server are not treated as new on this sync, so later syncs alert
        // and show only what arrives afterwards.
        await Sync(list);   // the first sync only records what is already there
        list.OpenChatWith(buddy);
        // Skipping disposed windows finds the one OpenChatWith just opened, not one closed
        // earlier.
        return (list, Application.OpenForms.OfType<ChatForm>().Single(f => f.BuddyUniqueId == buddy.UniqueId && !f.IsDisposed));
    }

    [Fact]
    public void DashboardChatSendsByTheEnterSettingWithPickedAndTypedEmoticonsAndShowsTheReply() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("dasha");
        var (apiB, b, _, _) = await _server.NewUserAsync("dashb");
        using var dash = new MainDashboardForm(apiA);
        dash.Show();
        await Sync(dash);
        dash.OpenChatWith(b);
        var input = ChatUi.Get<TextBox>(dash, "_txtInput");

        // The smiley button's picker inserts the emoji it shows.
        ChatUi.Click(ChatUi.Get<Control>(dash, "_btnEmoticon"));
        // The picker stays open after the smiley button, as a form of its own.
        var picker = Application.OpenForms.OfType<EmoticonPickerForm>().Single();
        ChatUi.Click(ChatUi.All(picker).OfType<Button>().First(btn => btn.Text == "😎"));
        // The picked emoji is inserted followed by one space.
        Assert.Equal("😎 ", input.Text);

        // With Enter-to-send off, Enter leaves the text and Ctrl+Enter sends it, shortcuts expanded.
        AppSettings.Current.EnterToSend = false;
        input.AppendText("salut :) ce faci?");
        Key(dash, Keys.Enter);
        // With Enter-to-send off, plain Enter sends nothing and changes nothing in the text.
        Assert.Equal("😎 salut :) ce faci?", input.Text);
        Key(dash, Keys.Enter | Keys.Control);
        // Sending expands the typed shortcut ":)" into its emoji; the picked one is kept as it
        // was.
        Assert.Equal("😎 salut 😊 ce faci?", Assert.Single(await Messages(apiB, 1)).Content);

        AppSettings.Current.EnterToSend = true;
        input.Text = "a doua";
        Key(dash, Keys.Enter);
        // The server then holds both messages; Last is the one just sent.
        Assert.Equal("a doua", (await Messages(apiB, 2)).Last().Content);

        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Bine, mersi"));
        await Sync(dash);
        // B's reply shows as someone else's bubble under B's display name.
        Assert.Contains(Bubbles(dash), m => m.Text == "Bine, mersi" && !m.IsSelf && m.Sender == b.DisplayName);
    });

    [Fact]
    public void AiAssistantAnswersInTheChatAndTheAnswerIsKept() => ChatUi.Run(async () =>
    {
        var (api, _, _, _) = await _server.NewUserAsync("aiuser");
        using var dash = new MainDashboardForm(api);
        await Sync(dash);
        // The assistant is a profile the dashboard gets from the sync, known by its unique id.
        var ai = ChatUi.Get<List<UserProfile>>(dash, "_allProfiles").Single(p => p.UniqueId == "callatec_ai");
        dash.OpenChatWith(ai);
        ChatUi.Get<TextBox>(dash, "_txtInput").Text = "Cât face 6*7?";
        // The awaited send also brings the answer, since the next line checks it without waiting.
        await (Task)ChatUi.Call(dash, "SendCurrentMessage")!;

        Assert.Contains(Bubbles(dash), m => m.IsAi && m.Text == "6*7 = 42");
        // Both the question and the answer are stored on the server, in that order.
        Assert.Equal(new[] { "Cât face 6*7?", "6*7 = 42" }, (await Messages(api, 2)).Select(m => m.Content));

        // Reopened after a sync, the stored answer is still the assistant's, not the user's own.
        await Sync(dash);
        dash.OpenChatWith(ai);
        // After reopening, the stored answer still shows as the assistant's and not as a message
        // of the user.
        Assert.Contains(Bubbles(dash), m => m.IsAi && !m.IsSelf && m.Text == "6*7 = 42");

        // The classic chat window's answer is kept as the assistant's too.
        var (list, chat) = await ClassicChat(api, ai);
        using var _ = list;
        ChatUi.Get<TextBox>(chat, "_txtInput").Text = "Cât face 3+4?";
        await (Task)ChatUi.Call(chat, "SendCurrentMessage")!;
        // Four messages: the two of the dashboard and the question and answer from the classic
        // window.
        await Messages(api, 4);
        await Sync(dash);
        dash.OpenChatWith(ai);
        Assert.Contains(Bubbles(dash), m => m.IsAi && !m.IsSelf && m.Text == "3+4 = 7");
    });

    [Fact]
    public void BuzzShakesAndShowsOnTheOtherSideBothWays() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("buzza");
        var (apiB, b, _, _) = await _server.NewUserAsync("buzzb");
        using var dash = new MainDashboardForm(apiA);
        await Sync(dash);
        dash.OpenChatWith(b);
        var (list, chat) = await ClassicChat(apiB, a);
        using var _ = list;

        // Ctrl+B in the dashboard's input sends a buzz.
        Key(dash, Keys.B | Keys.Control);
        await Messages(apiB, 1);
        await Sync(list);
        // The receiving classic window shows the buzz text with the sender's display name and
        // starts its shake timer.
        Assert.Contains(chat.MessagesForTest, m => m.IsBuzz && m.Text == a.DisplayName + " ți-a trimis un BUZZ!");
        Assert.True(ChatUi.Get<System.Windows.Forms.Timer>(chat, "_shakeTimer").Enabled, "the chat window does not shake");

        var dashShake = ChatUi.Get<System.Windows.Forms.Timer>(dash, "_shakeTimer");
        // Waiting for the sender's own shake to stop means that, later, an enabled timer can only
        // come from the received buzz.
        Assert.True(await ChatUi.Until(() => !dashShake.Enabled));   // the sender's own shake is over
        ChatUi.Click(ChatUi.Get<Control>(chat, "_btnBuzz"));
        await Messages(apiA, 2);
        await Sync(dash);
        Assert.Contains(Bubbles(dash), m => m.IsBuzz && m.Text == b.DisplayName + " ți-a trimis un BUZZ!");
        Assert.True(dashShake.Enabled, "the dashboard does not shake");
    });

    [Fact]
    public void ImagesShowAsImagesInTheClassicChatAndInTheDashboardHistory() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("imga");
        var (apiB, b, _, _) = await _server.NewUserAsync("imgb");
        var png = Path.Combine(Path.GetTempPath(), $"poza-{Guid.NewGuid():N}.png");
        // A tall 300 by 1500 picture, so that it must be scaled down on display.
        using (var bmp = new Bitmap(300, 1500)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);   // a phone screenshot
        var (list, chat) = await ClassicChat(apiB, a);
        using var _ = list;

        // What the chat window's and the dashboard's paper-clip send, once the file is picked.
        var (ok, url, err) = await apiA.UploadFileAsync(png);
        Assert.True(ok, err);
        var conv = ChatUi.DirectConv(a, b);
        // The same upload is sent twice, once as an image message and once as a file text message,
        // and both must show as pictures.
        Assert.True(await apiA.SendTypedMessageAsync(conv, url, "image", new { fileName = Path.GetFileName(png) }));
        Assert.True(await apiA.SendMessageAsync(conv, $"[Fișier: {Path.GetFileName(png)} (0.1 KB)] {url}"));
        File.Delete(png);

        await Messages(apiB, 2);
        await Sync(list);
        Assert.Contains(chat.MessagesForTest, m => m.IsImage && m.ImageUrl == url);
        // The picture shown is loaded once and kept shrunk to 1400 pixels on its longer side.
        var cache = (System.Collections.Concurrent.ConcurrentDictionary<string, Image>)typeof(ChatBubbleCanvas)
            .GetField("_imageCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        Assert.True(await ChatUi.Until(() => cache.ContainsKey(url)), "the image was not loaded");
        // The longer side 1500 is scaled to 1400, so the width becomes 300 × 1400 / 1500 = 280.
        Assert.Equal(new Size(280, 1400), cache[url].Size);

        // A dashboard opened after the upload shows both messages as pictures from history.
        using var dash = new MainDashboardForm(apiB);
        await Sync(dash);
        dash.OpenChatWith(a);
        Assert.Equal(2, Bubbles(dash).Count(m => m.IsImage && m.ImageUrl == url));
    });

    [Fact]
    public void VoiceNotesPlayFromTheDashboardAndStayVoiceBubblesWhenTheChatIsReopened() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("vocea");
        var (apiB, b, _, _) = await _server.NewUserAsync("voceb");
        // Enough history that the chat is scrolled down to the note.
        for (int i = 1; i <= 20; i++) Assert.True(await apiA.SendMessageAsync(ChatUi.DirectConv(a, b), "Mesajul " + i));
        using var dashB = new MainDashboardForm(apiB);
        dashB.Show();
        // The first sync happens before the note exists, so the note arrives as a new message on
        // the second.
        await Sync(dashB);   // the first sync only records what is already there
        dashB.OpenChatWith(a);

        using var rec = new VoiceRecorderForm(apiA, ChatUi.DirectConv(a, b));
        ChatUi.Click(ChatUi.Button(rec, "Înregistrează"));
        // Records for 800 ms before stopping.
        await Task.Delay(800);
        ChatUi.Click(ChatUi.Button(rec, "Oprește"));
        ChatUi.Click(ChatUi.Button(rec, "Trimite"));
        // Sending is asynchronous; SentMessage is set once it is done.
        Assert.True(await ChatUi.Until(() => rec.SentMessage != null), "nothing was sent");

        await Sync(dashB);
        var note = Assert.Single(Bubbles(dashB), m => m.IsVoice && m.VoiceUrl == rec.SentMessage!.Url);
        // The bubble's length matches the sent duration to three decimal places.
        Assert.Equal(rec.SentMessage!.Seconds, note.VoiceSeconds, 3);
        var canvas = ChatUi.Get<ChatBubbleCanvas>(dashB, "_chatCanvas");
        int top = ChatUi.Get<VScrollBar>(canvas, "_scrollBar").Value;
        // The scroll offset is larger than the note's own height, so the view is scrolled down.
        Assert.True(top > note.CachedHeight, "the chat is not scrolled");
        var clips = new List<Rectangle>();
        canvas.Paint += (_, e) => clips.Add(e.ClipRectangle);
        // The note's cached rectangle is in content coordinates; subtracting the scroll offset
        // gives the point on screen.
        void Click() => ChatUi.Mouse(canvas, "OnMouseDown", note.CachedBubbleRect.X + 10, note.CachedBubbleRect.Y - top + 10);
        Click();
        Assert.NotNull(ChatUi.Get<object?>(canvas, "_voiceOut"));   // playing
        // While it plays, the note's place on screen is repainted on its own as it progresses.
        var onScreen = new Rectangle(note.CachedBounds.X, note.CachedBounds.Y - top, note.CachedBounds.Width, note.CachedBounds.Height);
        // A clip rectangle over the note but shorter than the whole canvas means only part of it
        // is repainted, not the full view.
        Assert.True(await ChatUi.Until(() => clips.Any(r => r.IntersectsWith(onScreen) && r.Height < canvas.ClientSize.Height), 2000),
            "the playing note is not repainted");
        // Played to its end, the note stops by itself and the next click plays it again.
        Assert.True(await ChatUi.Until(() => ChatUi.Get<object?>(canvas, "_voiceOut") == null), "the note never stops");
        // The second click plays the note again once the first playback has ended.
        Click();
        Assert.NotNull(ChatUi.Get<object?>(canvas, "_voiceOut"));

        using var dashA = new MainDashboardForm(apiA);
        await Sync(dashA);
        dashA.OpenChatWith(b);
        // For the sender the same note shows as his own voice bubble.
        Assert.Single(Bubbles(dashA), m => m.IsVoice && m.IsSelf && m.VoiceUrl == rec.SentMessage!.Url);
    });

    [Fact]
    public void ReactionPillTogglesAndFollowsTheOtherSide() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("reacta");
        var (apiB, b, _, _) = await _server.NewUserAsync("reactb");
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Ce zici?"));
        var id = (await Messages(apiB, 1))[0].Id;
        Assert.True(await apiB.ToggleReactionAsync(id, "❤️"));

        using var dash = new MainDashboardForm(apiA);
        dash.Show();
        await Sync(dash);
        dash.OpenChatWith(b);
        var item = Bubbles(dash).Single(m => m.Id == id);
        // B's heart gives one pill, with count 1, not marked as the viewer's.
        Assert.Equal((1, false), item.CachedReactionHit.Select(h => (h.Count, h.Mine)).Single());

        // Invokes the dashboard's toggle handler for this message and the heart.
        Task Toggle() => Probe.Run(dash, "OnReactionToggledAsync", item, "❤️");
        await Toggle();
        Assert.Equal((2, true), item.CachedReactionHit.Select(h => (h.Count, h.Mine)).Single());
        await Toggle();
        Assert.Equal((1, false), item.CachedReactionHit.Select(h => (h.Count, h.Mine)).Single());
        // After two toggles only B's reaction is left on the server.
        Assert.Equal(new[] { b.Id }, (await Messages(apiA, 1))[0].Reactions.Select(r => r.UserId));

        // The other side takes back the last reaction: the pill goes away here too.
        Assert.True(await apiB.ToggleReactionAsync(id, "❤️"));
        await Sync(dash);
        // After B's undo and a sync, the pill list of the same item is empty.
        Assert.Empty(item.CachedReactionHit);
    });

    [Fact]
    public void ChatMenuCopiesTextAndConversationAndClearsTheView() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("copya");
        var (apiB, b, _, _) = await _server.NewUserAsync("copyb");
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Text de copiat"));
        using var dash = new MainDashboardForm(apiA);
        dash.Show();
        await Sync(dash);
        dash.OpenChatWith(b);
        var canvas = ChatUi.Get<ChatBubbleCanvas>(dash, "_chatCanvas");
        var bubble = Bubbles(dash).Single(m => m.Text == "Text de copiat").CachedBubbleRect;
        // Pressing on the bubble selects that message for the canvas's context menu.
        ChatUi.Mouse(canvas, "OnMouseDown", bubble.X + 10, bubble.Y + 10);
        // Items are used by position: 0 copies the message text, 1 copies a conversation line, 3
        // clears the view; item 2 is not used here.
        var menu = canvas.ContextMenuStrip!.Items;

        menu[0].PerformClick();
        Assert.Equal("Text de copiat", Clipboard.GetText());
        menu[1].PerformClick();
        // The copied line ends with "] " and the sender's name before the text.
        Assert.EndsWith($"] {b.DisplayName}: Text de copiat", Clipboard.GetText());
        menu[3].PerformClick();
        Assert.Empty(Bubbles(dash));
    });

    [Fact]
    public void IncomingMessageAlertsUnlessDoNotDisturb() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("alerta");
        var (apiB, b, _, _) = await _server.NewUserAsync("alertb");
        using var list = new BuddyListForm(apiA);
        await Sync(list);
        // The tray balloons on screen; each check starts with none.
        List<Form> Balloons() => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").ToList();
        // Any balloon left from an earlier test is closed so the counts below start at zero.
        Balloons().ForEach(f => f.Dispose());

        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Ești acolo?"));
        await Sync(list);
        // One message gives exactly one balloon, which is closed so the do-not-disturb check
        // starts with none.
        Assert.Single(Balloons()).Dispose();

        AppSettings.Current.DoNotDisturb = true;
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Hei!"));
        await Sync(list);
        // With do-not-disturb on, a new message shows no balloon.
        Assert.Empty(Balloons());
    });

    [Fact]
    public void AwayMessagesAreSavedAndLoadedBack() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("away");
        var (apiFriend, friend, _, _) = await _server.NewUserAsync("awayfriend");
        var profiles = new List<UserProfile> { friend };
        using (var form = new AwayMessageForm(api, profiles))
        {
            // The form is loaded before typing, then saved, and disposed before the next form
            // reads the texts back.
            await Probe.Run(form, "LoadAsync");
            Probe.Type(form, "_txtGlobal", "Sunt plecat, revin la 5.");
            ChatUi.Get<Dictionary<string, TextBox>>(form, "_perContact")[friend.Id].Text = "Te sun diseară.";
            await Probe.Run(form, "SaveAsync");
        }
        // A second form loads both the global and the per-contact text from the server.
        using var again = new AwayMessageForm(api, profiles);
        await Probe.Run(again, "LoadAsync");
        Assert.Equal("Sunt plecat, revin la 5.", Probe.Get<TextBox>(again, "_txtGlobal").Text);
        Assert.Equal("Te sun diseară.", ChatUi.Get<Dictionary<string, TextBox>>(again, "_perContact")[friend.Id].Text);

        // While the user is online, no auto-reply; once away, a contact who writes gets the text set
        // for them, once.
        Assert.True(await apiFriend.SendMessageAsync(ChatUi.DirectConv(me, friend), "Ești acolo?"));
        // While the user is online, the friend's message gets no reply.
        Assert.DoesNotContain((await apiFriend.SyncAsync())!.Messages, m => m.SenderId == me.Id);
        await api.UpdatePresenceAsync("away", "");
        Assert.True(await apiFriend.SendMessageAsync(ChatUi.DirectConv(me, friend), "Hei"));
        Assert.True(await apiFriend.SendMessageAsync(ChatUi.DirectConv(me, friend), "Mai ești?"));
        // Two messages written while away give one reply; Single fails on zero or two.
        var reply = (await apiFriend.SyncAsync())!.Messages.Single(m => m.SenderId == me.Id);
        // The reply is a system message carrying the text set for this contact, not the global
        // one.
        Assert.Equal(("system", "Te sun diseară."), (reply.Type, reply.Content));
    });

    [Fact]
    public void BroadcastReachesTheContactsWithAConversation() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("bcasta");
        var (apiB, b, _, _) = await _server.NewUserAsync("bcastb");
        var (apiC, c, _, _) = await _server.NewUserAsync("bcastc");
        // Only B has a conversation with A; C has none.
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Salut"));
        using var form = new BroadcastForm(apiA, new List<UserProfile> { b, c });
        Probe.Type(form, "_txtMessage", "Anunț pentru toți");
        // Checks both B and C as recipients.
        ChatUi.Click(ChatUi.Button(form, "Bifează tot"));
        await Probe.Run(form, "SendAsync");

        // Of the two checked contacts only B, who has a conversation, gets the broadcast.
        Assert.Equal("Trimis la 1 din 2.", Probe.Get<Label>(form, "_lblStatus").Text);
        Assert.Equal("Anunț pentru toți", (await Messages(apiB, 2)).Last().Content);
        // C receives nothing at all.
        Assert.Empty((await apiC.SyncAsync())!.Messages);
    });

    [Fact]
    public void ArchiveShowsTheConversationAndSearchesIt() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("archa");
        var (apiB, b, _, _) = await _server.NewUserAsync("archb");
        var conv = ChatUi.DirectConv(a, b);
        foreach (var t in new[] { "Prima", "A doua, tare", "A treia" }) Assert.True(await apiB.SendMessageAsync(conv, t));
        // A's buzz is part of the conversation too and shows in the archive.
        Assert.True(await apiA.SendBuzzAsync(conv, b.Id));

        // As the classic Ctrl+H opens it: no lists given, the form syncs them itself.
        using var form = new MessageArchiveForm(apiA, b);
        var text = Probe.Get<RichTextBox>(form, "_rtbMessages");
        // The form loads its data itself in the background, so the text is awaited.
        Assert.True(await ChatUi.Until(() => text.Text.Contains("A treia")), "the conversation is not shown");
        Assert.Contains("A trimis un BUZZ!", text.Text);
        Probe.Type(form, "_txtSearch", "tare");
        // Typing the search term filters the shown text down to the matching messages.
        Assert.True(await ChatUi.Until(() => !text.Text.Contains("Prima")), "the search does not filter");
        Assert.Contains("A doua, tare", text.Text);
        // One of the four items (three texts and the buzz) matches "tare".
        Assert.Equal("1/4 găsite", ChatUi.Get<string>(form, "_badgeText"));
    });

    [Fact]
    public void RoomAndGroupMessagesReachTheirMembers() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("rooma");
        var (apiB, b, _, _) = await _server.NewUserAsync("roomb");
        // B creates a group with A as member before A's dashboard syncs, so the sync brings it.
        Assert.True(await apiB.CreateGroupAsync("Echipa", new List<string> { a.Id }));
        using var dash = new MainDashboardForm(apiA);
        await Sync(dash);
        var input = ChatUi.Get<TextBox>(dash, "_txtInput");

        // The room is picked by its slug "gaming-cs2"; its messages are stored under the room id
        // "room-cs2".
        Probe.Call(dash, "SelectRoomBySlug", "gaming-cs2");
        input.Text = "Salut camera";
        await (Task)ChatUi.Call(dash, "SendCurrentMessage")!;

        // Groups are listed as rooms under "Recente".
        ChatUi.Click(ChatUi.Get<Control>(dash, "_tabRecent"));
        // Each display item's Room property holds the room, or null for non-room items, which the
        // null-safe check skips.
        var group = ChatUi.Get<System.Collections.IList>(dash, "_displayItems").Cast<object>()
            .Select(i => (RoomItem?)i.GetType().GetProperty("Room")!.GetValue(i)).Single(r => r?.Name == "Echipa")!;
        dash.OpenRoom(group);
        input.Text = "Salut echipa";
        await (Task)ChatUi.Call(dash, "SendCurrentMessage")!;

        // B reads both the room message and the group message through his own sync.
        var rooms = (await apiB.SyncAsync())!.RoomMessages;
        Assert.Contains(rooms, m => m.RoomId == "room-cs2" && m.Content == "Salut camera" && m.SenderId == a.Id);
        Assert.Contains(rooms, m => m.RoomId == group.Id && m.Content == "Salut echipa");
    });

    [Fact]
    public void AudiblePreviewedSentAndReceivedAsASoundCard() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("auda");
        var (apiB, b, _, _) = await _server.NewUserAsync("audb");
        using var dash = new MainDashboardForm(apiA);
        await Sync(dash);
        dash.OpenChatWith(b);
        var (list, chat) = await ClassicChat(apiB, a);
        using var _ = list;

        // The dashboard's "Trimite Audible" dialog, as ShowAudiblesDialog builds it.
        using var modal = new AudiblesModal(item => Probe.Call(dash, "SendAudible", item));
        var send = ChatUi.Button(modal, "Trimite Audible");
        // Send stays disabled until an audible has been previewed.
        Assert.False(send.Enabled);
        // The first 224 by 88 panel is an audible card; clicking it previews and selects it.
        ChatUi.Click(ChatUi.All(modal).OfType<Panel>().First(p => p.Size == new Size(224, 88)));   // preview
        ChatUi.Click(send);

        // An audible is sent as a text message holding its id in this form.
        Assert.Equal("<AUDIBLE:fanfare>", Assert.Single(await Messages(apiB, 1)).Content);
        await Sync(list);
        // The receiving classic window shows it as a sound card with the audible's id and title.
        Assert.Contains(chat.MessagesForTest, m => m.IsAudible && m.AudibleId == "fanfare" && m.AudibleTitle == "Ta-da! Fanfare");
    });
}
