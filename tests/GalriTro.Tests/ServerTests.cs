using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GalriTro;

namespace GalriTro.Tests;

[Collection("server")]
public class ServerTests
{
    private readonly TestServer _server;
    public ServerTests(TestServer server) => _server = server;

    [Fact]
    public async Task AcceptedFriendGetsTheMessageInSync()
    {
        var ana = await _server.NewUserAsync("ana");
        var dan = await _server.NewUserAsync("dan");

        Assert.True(await ana.api.SendFriendRequestAsync(dan.bubuId));
        Assert.DoesNotContain((await ana.api.SyncAsync())!.Profiles, p => p.Id == dan.me.Id);
        var request = (await dan.api.SyncAsync())!.FriendRequests.Single(r => r.SenderId == ana.me.Id && r.Status == "pending");
        Assert.True(await dan.api.AcceptFriendRequestAsync(request.Id));
        Assert.Contains((await ana.api.SyncAsync())!.Profiles, p => p.Id == dan.me.Id);

        // The dashboard's deterministic id for a direct chat (MainDashboardForm.cs:1424).
        var ids = new[] { ana.me.Id, dan.me.Id }.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        var convId = ApiClient.ToValidUuid("direct:" + ids[0] + ":" + ids[1]);
        Assert.True(await ana.api.SendMessageAsync(convId, "Salut, ce faci?"));

        var sync = (await dan.api.SyncAsync())!;
        Assert.Contains(sync.Messages, m => m.ConversationId == convId && m.SenderId == ana.me.Id && m.Content == "Salut, ce faci?");
        Assert.Contains(sync.Conversations.Single(c => c.Id == convId).Members, m => m.UserId == dan.me.Id);
    }

    [Fact]
    public async Task WhileAnaBlocksDanHisMessagesInvitesAndProfileDoNotReachHer()
    {
        var ana = await _server.NewUserAsync("ana");
        var dan = await _server.NewUserAsync("dan");
        await ChatUi.Befriend(ana.api, ana.me, dan.api, dan.me);
        var invites = new List<string>();
        using var watcher = new SseCallWatcher(() => ana.api.BaseUrl, () => ana.api.Token ?? "", () => ana.me.Id);
        watcher.OwnCallInvite += e => invites.Add(e.SessionId);
        watcher.Start();
        await Task.Delay(1000);
        Task Invite(string sid) => dan.api.SendOwnCallSignalAsync("OWN_CALL_INVITE", new { calleeId = ana.me.Id, sessionId = sid, ticket = "t" });

        Assert.True(await ana.api.BlockUserAsync(dan.me.Id, block: true));
        Assert.True(await dan.api.SendMessageAsync(ChatUi.DirectConv(ana.me, dan.me), "Mă auzi?"));
        await Invite("blocat");
        var sync = (await ana.api.SyncAsync())!;
        Assert.DoesNotContain(sync.Profiles, p => p.Id == dan.me.Id);
        Assert.DoesNotContain(sync.Messages, m => m.SenderId == dan.me.Id);

        // Unblocked (Settings › Privat): he is a contact again, what he sent meanwhile stays lost,
        // and his next invite rings.
        Assert.True(await ana.api.BlockUserAsync(dan.me.Id, block: false));
        sync = (await ana.api.SyncAsync())!;
        Assert.Contains(sync.Profiles, p => p.Id == dan.me.Id);
        Assert.DoesNotContain(sync.Messages, m => m.SenderId == dan.me.Id);
        await Invite("deblocat");
        Assert.True(await WaitAsync(() => invites.Count > 0, 5000));
        Assert.Equal(new[] { "deblocat" }, invites);
    }

    [Fact]
    public async Task MissingOrWrongTokenIsRefusedWith401()
    {
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(_server.BaseUrl + "/api/sync")).StatusCode);
        using var req = new HttpRequestMessage(HttpMethod.Get, _server.BaseUrl + "/api/sync");
        req.Headers.Add("x-session-token", "nu-exista");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(req)).StatusCode);
    }

    [Fact]
    public async Task InvitedCalleeMeetsCallerOnTheRelayAndMediaFlowsBothWays()
    {
        var ana = await _server.NewUserAsync("ana");
        var dan = await _server.NewUserAsync("dan");
        var invite = new TaskCompletionSource<OwnCallInviteEvent>();
        using var watcher = new SseCallWatcher(() => dan.api.BaseUrl, () => dan.api.Token ?? "", () => dan.me.Id);
        watcher.OwnCallInvite += e => invite.TrySetResult(e);
        watcher.Start();
        await Task.Delay(1000);

        // As OwnCallHelper and OwnCallForm do it on the caller's side.
        var (ok, t, err) = await ana.api.RequestRelayTicketAsync(dan.me.UniqueId);
        Assert.True(ok, err);
        await ana.api.SendOwnCallSignalAsync("OWN_CALL_INVITE", new
        {
            callerId = ana.me.Id, callerName = ana.me.DisplayName, calleeId = dan.me.Id,
            sessionId = t!.SessionId, ticket = t.Ticket, relayHost = t.RelayHost, relayPort = t.RelayPort, isVideo = false,
        });
        Assert.Same(invite.Task, await Task.WhenAny(invite.Task, Task.Delay(5000)));
        var inv = invite.Task.Result;
        Assert.Equal(t.SessionId, inv.SessionId);

        using var caller = new BubuCallEngine(t.RelayHost, t.RelayPort, t.Ticket, t.SessionId, false, isCaller: true);
        using var callee = new BubuCallEngine(inv.RelayHost, inv.RelayPort, inv.Ticket, inv.SessionId, false, isCaller: false);
        await caller.StartAsync();
        await callee.StartAsync();
        Assert.True(await WaitAsync(() => caller.PeerPresent && callee.PeerPresent, 8000), "no peer-present reply from the relay");

        for (int i = 1; i <= 20; i++)
        {
            Assert.True(caller.SendTestMedia(i) && callee.SendTestMedia(i));
            await Task.Delay(20);
        }
        await WaitAsync(() => caller.TestRxCount >= 20 && callee.TestRxCount >= 20, 3000);
        Assert.Equal(20, callee.TestRxCount);
        Assert.Equal(20, caller.TestRxCount);
        Assert.Equal("relay", caller.GetStats().Mode);
    }

    private static async Task<bool> WaitAsync(Func<bool> done, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            await Task.Delay(50);
        }
        return true;
    }
}
