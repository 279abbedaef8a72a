/*
 * Drives Windows Forms windows from tests and checks the chat extras end to end: games, doodles,
 * chat themes, a popped-out chat and custom emoticons. ChatUi.Run queues each test body to one
 * long-lived STA thread. There it installs a WindowsFormsSynchronizationContext and pumps messages
 * until the body's task ends, so every await resumes on the thread that owns the forms. Reflection
 * helpers then reach private fields and protected handlers to click, type and move the mouse as a
 * user would. Each test makes fresh users on the shared test server and checks both the forms and
 * what the other user receives.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using GalriTro;

namespace GalriTro.Tests;

/// <summary>Drives forms as the user does: clicks, typing, mouse, on a thread with its own message loop.</summary>
internal static class ChatUi
{
    /// <summary>
    /// Public and non-public instance members: Click, Load and Mouse need it because OnClick,
    /// OnLoad and the mouse handlers are protected, and Get and Call need it for private fields and
    /// methods.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Test bodies wait here for the UI thread, which takes them one at a time in the order Run
    /// adds them, so two bodies never run together.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();
    /// <summary>
    /// Started by the static initializer the first time ChatUi is used; as a background thread it
    /// does not keep the process alive at exit.
    /// </summary>
    private static readonly Thread UiThread = StartUiThread();
    // Mono posts every WindowsFormsSynchronizationContext continuation to one process-wide control,
    // made on the first thread that used such a context (null on .NET Framework, which has one per thread).
    private static readonly FieldInfo? MonoInvokeControl =
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// GetConsumingEnumerable blocks while the queue is empty, and nothing calls CompleteAdding, so
    /// the loop lasts for the whole process; Windows Forms and the clipboard need the STA
    /// apartment.
    /// </summary>
    private static Thread StartUiThread()
    {
        var t = new Thread(() => { foreach (var w in Work.GetConsumingEnumerable()) w(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    /// <summary>
    /// Runs the body on the one UI thread of these tests, with a message loop, so that its awaits and
    /// the forms' come back to that thread as in the program.
    /// </summary>
    public static void Run(Func<Task> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            // With this context on the thread, continuations of awaits inside body are posted back
            // here and run by the DoEvents loop below.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Forcing the handle creates the window now, so a control of this thread exists before
            // Mono's shared invoke control points at it.
            var mine = new Control();
            _ = mine.Handle;
            // The previous value is kept and restored in finally, so Mono's process-wide field
            // never keeps pointing at the control disposed there; on .NET Framework the field is
            // null and these calls do nothing.
            var before = MonoInvokeControl?.GetValue(null);
            MonoInvokeControl?.SetValue(null, mine);
            try
            {
                var task = body();
                // DoEvents runs the posted continuations and WhenOpen's timer ticks; Sleep(5)
                // keeps the loop from spinning a core while the body waits on the network.
                while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                // Unwrapping the AggregateException keeps the failing assertion, so the test
                // reports it rather than a wrapper.
                error = task.Exception?.InnerException;
            }
            catch (Exception ex) { error = ex; }
            finally { MonoInvokeControl?.SetValue(null, before); mine.Dispose(); }
            done.Set();
        });
        // The test thread blocks up to 90 s; if the body is still running then, the test fails
        // while the work item stays on the UI thread, and later Run calls queue behind it.
        Assert.True(done.Wait(90000), "the UI body did not finish");
        // Capture().Throw() rethrows on the test thread with the original stack trace.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Polls every 50 ms and returns false once more than ms has passed, for example about 200
    /// checks at the default 10000 ms; the await between checks lets the UI loop keep pumping.
    /// </summary>
    public static async Task<bool> Until(Func<bool> done, int ms = 10000)
    {
        var start = DateTime.UtcNow;
        while (!done()) { if ((DateTime.UtcNow - start).TotalMilliseconds > ms) return false; await Task.Delay(50); }
        return true;
    }

    /// <summary>
    /// Depth first: each control is returned before its own children, so First and Single see outer
    /// controls before nested ones.
    /// </summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    /// <summary>
    /// First throws InvalidOperationException when no control has exactly that Text; Has asks the
    /// same without throwing.
    /// </summary>
    public static Control Button(Control root, string text) => All(root).First(c => c.Text == text);
    public static bool Has(Control root, string text) => All(root).Any(c => c.Text == text);
    /// <summary>
    /// Calling the protected OnClick raises Click without a real mouse, even for a control that is
    /// not shown.
    /// </summary>
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", Any)!.Invoke(c, new object[] { EventArgs.Empty });
    public static void Load(Form f) => typeof(Form).GetMethod("OnLoad", Any)!.Invoke(f, new object[] { EventArgs.Empty });
    /// <summary>
    /// what names a protected Control method such as "OnMouseDown"; x and y are client coordinates
    /// of one left-button click.
    /// </summary>
    public static void Mouse(Control c, string what, int x, int y) =>
        typeof(Control).GetMethod(what, Any)!.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

    /// <summary>A timer on this UI thread that runs <paramref name="answer"/> on each open form of type T, also while a modal dialog runs.</summary>
    public static System.Windows.Forms.Timer WhenOpen<T>(Action<T> answer) where T : Form
    {
        // A WinForms timer ticks on the thread that pumps messages, so answer runs on the UI
        // thread, also inside a modal dialog's own loop. ToList takes a copy because answer may
        // close forms and change OpenForms. The caller disposes the timer to stop it.
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) => { foreach (var f in Application.OpenForms.OfType<T>().ToList()) answer(f); };
        t.Start();
        return t;
    }

    /// <summary>
    /// GetField with these flags does not see private fields declared on a base class; a missing
    /// field makes GetValue throw NullReferenceException.
    /// </summary>
    public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any)!.GetValue(o)!;
    public static object? Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any)!.Invoke(o, args);

    /// <summary>
    /// The friend syncs and accepts the single request whose sender is me; Single throws if there
    /// are none or several.
    /// </summary>
    public static async Task Befriend(ApiClient api, UserProfile me, ApiClient friendApi, UserProfile friend)
    {
        Assert.True(await api.SendFriendRequestAsync(friend.Id));
        var request = (await friendApi.SyncAsync())!.FriendRequests.Single(r => r.SenderId == me.Id);
        Assert.True(await friendApi.AcceptFriendRequestAsync(request.Id));
    }

    /// <summary>
    /// Sorting the two ids ordinally gives both users the same key, e.g. ("b","a") and ("a","b")
    /// both give "direct:a:b", before ToValidUuid turns it into the conversation id.
    /// </summary>
    public static string DirectConv(UserProfile a, UserProfile b) =>
        ApiClient.ToValidUuid("direct:" + string.Join(":", new[] { a.Id, b.Id }.OrderBy(x => x, StringComparer.Ordinal)));
}

/// <summary>
/// Tests in this collection receive the shared TestServer through the constructor and run one at a
/// time with the other server tests.
/// </summary>
[Collection("server")]
public class ChatExtrasTests
{
    /// <summary>
    /// Adds Static to ChatUi's flags so OpenMenuItem can read ToolStripManager's static list.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly TestServer _server;
    public ChatExtrasTests(TestServer server) { _server = server; }

    /// <summary>A fresh user's dashboard with the direct chat to another fresh user open.</summary>
    private async Task<(MainDashboardForm dash, ApiClient peerApi)> DashboardChat(string prefix)
    {
        // Both users are new, so the chat opens empty and every message seen later comes from the
        // test.
        var (api, _, _, _) = await _server.NewUserAsync(prefix + "a");
        var (peerApi, peer, _, _) = await _server.NewUserAsync(prefix + "b");
        var dash = new MainDashboardForm(api);
        dash.Show();
        // PerformSync runs before OpenChatWith so that the dashboard already holds the server's
        // lists when the chat opens.
        await (Task)ChatUi.Call(dash, "PerformSync")!;
        dash.OpenChatWith(peer);
        return (dash, peerApi);
    }

    /// <summary>An item of the context menu on screen (Mono keeps every tool strip in ToolStripManager).</summary>
    private static ToolStripItem OpenMenuItem(string text) =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Any)!.GetValue(null)!)
            .Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible)
            .SelectMany(m => m.Items.Cast<ToolStripItem>()).First(i => i.Text == text);

    /// <summary>
    /// Plays tic-tac-toe to a result and one round of rock-paper-scissors, and checks each result
    /// goes to the peer once.
    /// </summary>
    [Fact]
    public void GamesFromTheChatHeader_PostEachResultToTheConversationOnce() => ChatUi.Run(async () =>
    {
        var (dash, peerApi) = await DashboardChat("joc");
        using var _ = dash;
        var bubbles = ChatUi.Get<ChatBubbleCanvas>(dash, "_chatCanvas").MessagesForTest;

        // The games button opens a context menu; OpenMenuItem finds the item on the visible menu
        // and clicks it.
        ChatUi.Click(ChatUi.Get<Control>(dash, "_btnGames"));
        OpenMenuItem("X și 0 vs Bubu").PerformClick();
        var ttt = Application.OpenForms.OfType<TicTacToeForm>().Single();
        // The board's cells are the only buttons 92 pixels wide.
        var cells = ChatUi.All(ttt).OfType<Button>().Where(b => b.Width == 92).ToList();
        while (!bubbles.Any(m => m.Text.StartsWith("X și 0"))) ChatUi.Click(cells.First(c => c.Text == ""));
        // A finished board takes no more moves and reports nothing more.
        foreach (var c in cells.Where(c => c.Text == "")) ChatUi.Click(c);

        ChatUi.Click(ChatUi.Get<Control>(dash, "_btnGames"));
        OpenMenuItem("Piatră / Hârtie / Foarfecă").PerformClick();
        ChatUi.Click(ChatUi.All(Application.OpenForms.OfType<RpsForm>().Single()).First(c => c.Text.Contains("Piatră")));

        // Both results must reach the server and no more: a second tic-tac-toe report would make
        // the count 3.
        var sent = (await ChatJobsTests.Messages(peerApi, 2)).Select(m => m.Content).ToList();
        Assert.Equal(2, sent.Count);
        Assert.StartsWith("X și 0", sent[0]);
        Assert.StartsWith("Piatră vs ", sent[1]);
        Assert.All(sent, r => Assert.Contains("Bubu", r));
        // Each posted result also shows in the sender's own chat, as a header item whose text is
        // the result.
        Assert.All(sent, r => Assert.Contains(bubbles, m => m.IsDateHeader && m.Text == r));
    });

    [Fact]
    public void DoodleFromTheChatHeader_IsUploadedAndSentAsALink() => ChatUi.Run(async () =>
    {
        // The chat is opened from the classic buddy list this time, not from the dashboard.
        var (api, _, _, _) = await _server.NewUserAsync("doodlea");
        var (peerApi, peer, _, _) = await _server.NewUserAsync("doodleb");
        using var list = new BuddyListForm(api);
        list.OpenChatWith(peer);
        var chat = Application.OpenForms.OfType<ChatForm>().Single(f => f.BuddyUniqueId == peer.UniqueId);

        ChatUi.Click(ChatUi.Get<Control>(chat, "_btnDoodle"));
        var doodle = Application.OpenForms.OfType<DoodleForm>().Single();
        // The drawing surface is the only control of the doodle window with the cross cursor.
        var canvas = ChatUi.All(doodle).Single(c => c.Cursor == Cursors.Cross);
        // One stroke from (50,50) to (200,120), as down, move and up.
        ChatUi.Mouse(canvas, "OnMouseDown", 50, 50);
        ChatUi.Mouse(canvas, "OnMouseMove", 200, 120);
        ChatUi.Mouse(canvas, "OnMouseUp", 200, 120);
        ChatUi.Click(ChatUi.Button(doodle, "Trimite"));

        var msg = Assert.Single(await ChatJobsTests.Messages(peerApi, 1)).Content;
        // The peer gets a text message with the upload's address under the server's /uploads path.
        Assert.StartsWith("[Doodle] " + _server.BaseUrl + "/uploads/", msg);
        Assert.Contains(chat.MessagesForTest, m => m.IsFile && m.FileSize == "doodle PNG");
        // The uploaded PNG holds the stroke, in the default black pen.
        using var http = new System.Net.Http.HttpClient();
        // The address after the "[Doodle] " prefix is fetched over HTTP and decoded as a bitmap.
        using var bmp = new Bitmap(new MemoryStream(await http.GetByteArrayAsync(msg.Substring("[Doodle] ".Length))));
        // (125,85) is the middle of the stroke: (50+200)/2 and (50+120)/2; a red channel under 100
        // means a dark pixel.
        Assert.True(bmp.GetPixel(125, 85).R < 100);
    });

    [Fact]
    public void IMVironmentPickedFromTheChatHeader_ChangesTheChatAtOnce() => ChatUi.Run(async () =>
    {
        var (dash, _) = await DashboardChat("imv");
        using var _ = dash;
        // The selector is modal: the tile is clicked while it is open, then "Gata" closes it.
        using (ChatUi.WhenOpen<IMVironmentSelectorForm>(f =>
        {
            var tiles = ChatUi.All(f).OfType<FlowLayoutPanel>().Single().Controls;
            // Tiles are in the same order as IMVironmentSelectorForm.All, so the index of "matrix"
            // there picks its tile.
            ChatUi.Click(tiles[IMVironmentSelectorForm.All.FindIndex(t => t.Id == "matrix")]);
            ChatUi.Click(ChatUi.Button(f, "Gata"));
        }))
            ChatUi.Click(ChatUi.Get<Control>(dash, "_btnTheme"));
        // The canvas has the new theme as soon as the selector closes, without a sync.
        Assert.Equal("matrix", ChatUi.Get<ChatBubbleCanvas>(dash, "_chatCanvas").CurrentTheme);
    });

    [Fact]
    public void PopoutChatReceivesTheContactsMessages() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("popa");
        var (apiB, b, _, _) = await _server.NewUserAsync("popb");
        // This message exists before the dashboard's first sync.
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Salut"));
        using var dash = new MainDashboardForm(apiA);
        await (Task)ChatUi.Call(dash, "PerformSync");
        // Setting the private selected contact directly stands for picking B in the list before
        // popping the chat out.
        typeof(MainDashboardForm).GetField("_selectedBuddy", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(dash, b);
        ChatUi.Call(dash, "PopoutCurrentChat");
        using var popout = Application.OpenForms.OfType<ChatForm>().Single(f => f.BuddyUniqueId == b.UniqueId);

        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Ești acolo?"));
        // Only the dashboard syncs; the popped-out window must still receive the new message,
        // which may reach it after the sync returns, hence Until.
        await (Task)ChatUi.Call(dash, "PerformSync");
        var canvas = ChatUi.Get<ChatBubbleCanvas>(popout, "_chatCanvas");
        Assert.True(await ChatUi.Until(() => canvas.MessagesForTest.Any(m => m.Text == "Ești acolo?")),
            "the popout never showed the message");
    });

    [Fact]
    public void CustomEmoticonJustAddedAppearsInTheForm() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("emoa");
        // A new file name each run keeps parallel or earlier runs from clashing.
        var png = Path.Combine(Path.GetTempPath(), $"emo-{Guid.NewGuid():N}.png");
        using (var bmp = new Bitmap(16, 16)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        using (var form = new CustomEmoticonForm(api, new List<CustomEmoticonItem>(), me.Id))
        {
            ChatUi.All(form).OfType<TextBox>().Single().Text = ":bubata:";
            // Mono's file dialog is a form of its own: the picked file is typed in and opened.
            using (ChatUi.WhenOpen<Form>(f =>
            {
                // Only Mono's file dialog window has an owner field holding a FileDialog; every
                // other open form is skipped.
                if (f.GetType().GetField("owner", Any)?.GetValue(f) is not FileDialog dialog) return;
                ChatUi.Get<ComboBox>(dialog, "fileNameComboBox").Text = png;
                ChatUi.Get<Button>(dialog, "openSaveButton").PerformClick();
            }))
                ChatUi.Click(ChatUi.Button(form, Icons.Image + " Alege imagine (GIF/PNG)"));
            // The card appears after the upload finishes, so it is awaited rather than checked at
            // once.
            Assert.True(await ChatUi.Until(() => ChatUi.Has(form, ":bubata:")), "the new emoticon's card is missing");
        }
        // Deleted after the form is disposed, when nothing still reads the file.
        File.Delete(png);
    });
}
