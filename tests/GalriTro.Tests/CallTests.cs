using System.Reflection;
using GalriTro;

namespace GalriTro.Tests;

[Collection("server")]
public class CallTests
{
    private readonly TestServer _server;
    public CallTests(TestServer server) { _server = server; }

    [Fact]
    public async Task DecliningAnInviteInTheBuddyListStopsTheCallersRinging()
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("rejecta");
        var (apiB, b, _, _) = await _server.NewUserAsync("rejectb");
        var (ok, t, err) = await apiA.RequestRelayTicketAsync(b.UniqueId);
        Assert.True(ok, err);

        var rejected = new TaskCompletionSource<string>();
        using var watcher = new SseCallWatcher(() => apiA.BaseUrl, () => apiA.Token, () => apiA.CurrentUser?.Id ?? "");
        watcher.OwnCallRejected += sid => rejected.TrySetResult(sid);
        watcher.Start();
        await Task.Delay(1500); // the caller's event stream is open before B answers

        using var form = new BuddyListForm(apiB);
        _ = form.Handle;
        // B answers the invite dialog without "Yes" (the box is closed), which sends the reject.
        var closer = ChatUi.WhenOpen<Form>(f => { if (f != form) f.Close(); });
        var invite = new OwnCallInviteEvent { FromUserId = a.Id, CallerName = a.DisplayName, SessionId = t!.SessionId,
            Ticket = t.Ticket, RelayHost = t.RelayHost, RelayPort = t.RelayPort };
        typeof(BuddyListForm).GetMethod("OnOwnCallInvite", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { invite });
        closer.Stop();

        // No await from here on: the form put a WinForms context on this thread, which nothing pumps.
        Assert.True(rejected.Task.Wait(10000), "the caller never got OWN_CALL_REJECT");
        Assert.Equal(t.SessionId, rejected.Task.Result);
    }

    [Fact]
    public void VideoCallWindow_ShowsTheOwnPreview_AndInchideAboveDetailsEndsTheCall() => ChatUi.Run(async () =>
    {
        var (apiA, _, _, _) = await _server.NewUserAsync("videoa");
        var (_, b, _, _) = await _server.NewUserAsync("videob");
        var (ok, t, err) = await apiA.RequestRelayTicketAsync(b.UniqueId);
        Assert.True(ok, err);
        var form = new OwnCallForm(apiA, b, true, t!, isCaller: true);
        form.Show();
        // What lies on top at the middle of the own preview and of "Închide" is that control itself.
        foreach (var name in new[] { "_picLocal", "_btnEnd" })
        {
            var c = ChatUi.Get<Control>(form, name);
            Assert.Same(c, c.Parent!.GetChildAtPoint(new Point(c.Left + c.Width / 2, c.Top + c.Height / 2)));
        }
        ChatUi.Click(ChatUi.Get<Control>(form, "_btnEnd"));
        Assert.True(await ChatUi.Until(() => form.IsDisposed), "the call window stayed open");
    });

    [Fact]
    public async Task CallSelfTestPassesOverUdpAndTcp()
    {
        var (_, _, bubuId, password) = await _server.NewUserAsync("callst");
        int rc = await CallSelfTest.RunAsync(new[] { "--call-selftest", "--server", _server.BaseUrl, "--user", bubuId, "--pass", password });
        Assert.Equal(0, rc);
    }
}
