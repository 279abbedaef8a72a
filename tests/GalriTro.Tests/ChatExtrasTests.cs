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
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private static readonly BlockingCollection<Action> Work = new();
    private static readonly Thread UiThread = StartUiThread();
    // Mono posts every WindowsFormsSynchronizationContext continuation to one process-wide control,
    // made on the first thread that used such a context (null on .NET Framework, which has one per thread).
    private static readonly FieldInfo? MonoInvokeControl =
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);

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
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var mine = new Control();
            _ = mine.Handle;
            var before = MonoInvokeControl?.GetValue(null);
            MonoInvokeControl?.SetValue(null, mine);
            try
            {
                var task = body();
                while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                error = task.Exception?.InnerException;
            }
            catch (Exception ex) { error = ex; }
            finally { MonoInvokeControl?.SetValue(null, before); mine.Dispose(); }
            done.Set();
        });
        Assert.True(done.Wait(90000), "the UI body did not finish");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static async Task<bool> Until(Func<bool> done, int ms = 10000)
    {
        var start = DateTime.UtcNow;
        while (!done()) { if ((DateTime.UtcNow - start).TotalMilliseconds > ms) return false; await Task.Delay(50); }
        return true;
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    public static Control Button(Control root, string text) => All(root).First(c => c.Text == text);
    public static bool Has(Control root, string text) => All(root).Any(c => c.Text == text);
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", Any)!.Invoke(c, new object[] { EventArgs.Empty });
    public static void Load(Form f) => typeof(Form).GetMethod("OnLoad", Any)!.Invoke(f, new object[] { EventArgs.Empty });
    public static void Mouse(Control c, string what, int x, int y) =>
        typeof(Control).GetMethod(what, Any)!.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

    public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any)!.GetValue(o)!;
    public static object? Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any)!.Invoke(o, args);

    public static async Task Befriend(ApiClient api, UserProfile me, ApiClient friendApi, UserProfile friend)
    {
        Assert.True(await api.SendFriendRequestAsync(friend.Id));
        var request = (await friendApi.SyncAsync())!.FriendRequests.Single(r => r.SenderId == me.Id);
        Assert.True(await friendApi.AcceptFriendRequestAsync(request.Id));
    }

    public static string DirectConv(UserProfile a, UserProfile b) =>
        ApiClient.ToValidUuid("direct:" + string.Join(":", new[] { a.Id, b.Id }.OrderBy(x => x, StringComparer.Ordinal)));
}

public class ChatExtrasTests
{
    [Fact]
    public void TicTacToeReportsOneResultSentencePerGame()
    {
        var results = new List<string>();
        using var f = new TicTacToeForm(results.Add);
        var cells = ChatUi.All(f).OfType<Button>().Where(b => b.Width == 92).ToList();
        while (results.Count == 0) ChatUi.Click(cells.First(c => c.Text == ""));
        // A finished board takes no more moves and reports nothing more.
        foreach (var c in cells.Where(c => c.Text == "")) ChatUi.Click(c);
        Assert.Contains("Bubu", Assert.Single(results));
    }

    [Fact]
    public void RockPaperScissorsRoundReportsItsResult()
    {
        var results = new List<string>();
        using var f = new RpsForm(results.Add);
        ChatUi.Click(ChatUi.All(f).First(c => c.Text.Contains("Piatră")));
        var r = Assert.Single(results);
        Assert.StartsWith("Piatră vs ", r);
        Assert.Contains("Bubu", r);
    }

    [Fact]
    public void DoodleSendSavesTheDrawingAsPng()
    {
        string? saved = null;
        using var f = new DoodleForm(p => saved = p);
        var canvas = ChatUi.All(f).Single(c => c.Cursor == Cursors.Cross);
        ChatUi.Mouse(canvas, "OnMouseDown", 50, 50);
        ChatUi.Mouse(canvas, "OnMouseMove", 200, 120);
        ChatUi.Mouse(canvas, "OnMouseUp", 200, 120);
        ChatUi.Click(ChatUi.Button(f, "Trimite"));
        Assert.NotNull(saved);
        try
        {
            Assert.Equal(".png", Path.GetExtension(saved));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(saved!).Take(4).ToArray());
            // The middle of the stroke is drawn in the default black pen.
            using var bmp = new Bitmap(saved!);
            Assert.True(bmp.GetPixel(125, 85).R < 100);
        }
        finally { File.Delete(saved!); }
    }

    [Fact]
    public void IMVironmentTileAppliesItsThemeAtOnce()
    {
        var chosen = new List<string>();
        using var f = new IMVironmentSelectorForm("space", chosen.Add);
        var tiles = ChatUi.All(f).OfType<FlowLayoutPanel>().Single().Controls;
        ChatUi.Click(tiles[IMVironmentSelectorForm.All.FindIndex(t => t.Id == "matrix")]);
        Assert.Equal(new[] { "matrix" }, chosen);
    }
}

[Collection("server")]
public class ChatExtrasServerTests
{
    private readonly TestServer _server;
    public ChatExtrasServerTests(TestServer server) { _server = server; }

    [Fact]
    public void VoiceMessageIsRecordedUploadedAndReachesTheBuddy() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("voicea");
        var (apiB, b, _, _) = await _server.NewUserAsync("voiceb");
        using var rec = new VoiceRecorderForm(apiA, ChatUi.DirectConv(a, b));
        ChatUi.Click(ChatUi.Button(rec, "Înregistrează"));
        await Task.Delay(1200);
        ChatUi.Click(ChatUi.Button(rec, "Oprește"));
        ChatUi.Click(ChatUi.Button(rec, "Trimite"));
        Assert.True(await ChatUi.Until(() => rec.SentMessage != null), "nothing was sent");
        Assert.InRange(rec.SentMessage!.Seconds, 0.9, 3);

        var msg = Assert.Single((await apiB.SyncAsync())!.Messages, m => m.Type == "voice");
        Assert.Equal(rec.SentMessage.Url, msg.Content);
        Assert.Equal(rec.SentMessage.Seconds, msg.Metadata!.DurationSec!.Value, 3);
        // The uploaded note is a 16 kHz mono WAV that a player can open.
        using var http = new System.Net.Http.HttpClient();
        var wav = await http.GetByteArrayAsync(msg.Content.StartsWith("/") ? apiA.BaseUrl + msg.Content : msg.Content);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
    });

    [Fact]
    public void ClassicChatLandsInTheDashboardsDirectConversation() => ChatUi.Run(async () =>
    {
        var (apiA, _, _, _) = await _server.NewUserAsync("modea");
        var (apiB, b, _, _) = await _server.NewUserAsync("modeb");
        using var buddies = new BuddyListForm(apiA);
        // With no synced conversation yet, the classic chat window names it "conv-direct-<bubu id>".
        buddies.OpenChatWith(b);
        using var chat = Application.OpenForms.OfType<ChatForm>().Single(f => f.BuddyUniqueId == b.UniqueId);
        ChatUi.Get<TextBox>(chat, "_txtInput").Text = "Salut din modul clasic";
        await (Task)ChatUi.Call(chat, "SendCurrentMessage");

        var msg = Assert.Single((await apiB.SyncAsync())!.Messages);
        Assert.Equal("Salut din modul clasic", msg.Content);
        Assert.Equal(ChatUi.DirectConv(apiA.CurrentUser!, b), msg.ConversationId);
    });

    [Fact]
    public void PopoutChatReceivesTheContactsMessages() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("popa");
        var (apiB, b, _, _) = await _server.NewUserAsync("popb");
        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Salut"));
        using var dash = new MainDashboardForm(apiA);
        await (Task)ChatUi.Call(dash, "PerformSync");
        typeof(MainDashboardForm).GetField("_selectedBuddy", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(dash, b);
        ChatUi.Call(dash, "PopoutCurrentChat");
        using var popout = Application.OpenForms.OfType<ChatForm>().Single(f => f.BuddyUniqueId == b.UniqueId);

        Assert.True(await apiB.SendMessageAsync(ChatUi.DirectConv(a, b), "Ești acolo?"));
        await (Task)ChatUi.Call(dash, "PerformSync");
        var canvas = ChatUi.Get<ChatBubbleCanvas>(popout, "_chatCanvas");
        Assert.True(await ChatUi.Until(() => canvas.MessagesForTest.Any(m => m.Text == "Ești acolo?")),
            "the popout never showed the message");
    });

    [Fact]
    public void CustomEmoticonJustAddedAppearsInTheForm() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("emoa");
        var png = Path.Combine(Path.GetTempPath(), $"emo-{Guid.NewGuid():N}.png");
        using (var bmp = new Bitmap(16, 16)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        using (var form = new CustomEmoticonForm(api, new List<CustomEmoticonItem>(), me.Id))
        {
            ChatUi.All(form).OfType<TextBox>().Single().Text = ":bubata:";
            // What the form does once the file dialog returns the picked image.
            await (Task)ChatUi.Call(form, "AddAsync", png)!;
            Assert.True(ChatUi.Has(form, ":bubata:"), "the new emoticon's card is missing");
        }
        File.Delete(png);
    });
}
