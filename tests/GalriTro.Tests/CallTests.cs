using System.Net.Sockets;
using System.Reflection;
using System.Text;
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
    public void VideoCallWindow_ShowsTheOwnPreview_KeepsTheAudioWhole_SharesTheWholeScreen_AndInchideAboveDetailsEndsTheCall() => ChatUi.Run(async () =>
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

        // On the relay with the invite's ticket, the other side gets the caller's audio numbered
        // without gaps, though video frames and reports go out between audio packets.
        using (var peer = new UdpClient(0))
        {
            var tb = Encoding.ASCII.GetBytes(t!.Ticket);
            var register = new byte[] { 66, 66, 1, 0, 0, (byte)tb.Length }.Concat(tb).Concat(Guid.Parse(t.SessionId).ToByteArray()).ToArray();
            await peer.SendAsync(register, register.Length, t.RelayHost, t.RelayPort);
            var audio = new List<uint>();
            while (audio.Count < 150)
            {
                var next = peer.ReceiveAsync();
                if (await Task.WhenAny(next, Task.Delay(5000)) != next) break;
                var p = next.Result.Buffer;
                if (p.Length >= 45 && p[2] == 16 && p[24] == 0) audio.Add(BitConverter.ToUInt32(p, 20));
            }
            audio.Sort();
            Assert.True(audio.Count == 150, "audio packets from the caller: " + audio.Count);
            Assert.Equal(audio[0] + 149, audio[149]);
        }
        // The other side answers; the caller mutes for a second, then speaks again: he is played again.
        using var callee = new BubuCallEngine(t.RelayHost, t.RelayPort, t.Ticket, t.SessionId, false, isCaller: false);
        await callee.StartAsync();
        var playout = ChatUi.Get<object>(callee, "_playout");
        Func<bool> played = () => ChatUi.Get<bool>(playout, "_init") && ChatUi.Get<int>(playout, "_plcStreak") == 0;
        Assert.True(await ChatUi.Until(played), "the caller's audio is not played");
        ChatUi.Click(ChatUi.Get<Control>(form, "_btnMute"));
        Assert.True(await ChatUi.Until(() => ChatUi.Get<int>(playout, "_plcStreak") == 5), "the muted caller is still played");
        ChatUi.Click(ChatUi.Get<Control>(form, "_btnMute"));
        Assert.True(await ChatUi.Until(played, 3000), "the caller's audio is not played after unmute");

        // Sharing the screen sends all of it: a red window in the screen's bottom-right corner shows
        // in the bottom-right corner of the own preview.
        var screen = Screen.PrimaryScreen.Bounds;
        using var corner = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(screen.Right - 200, screen.Bottom - 200, 200, 200), BackColor = Color.Red, ShowInTaskbar = false };
        corner.Show();
        ChatUi.Click(ChatUi.Get<Control>(form, "_btnSource"));
        var preview = ChatUi.Get<PictureBox>(form, "_picLocal");
        Assert.True(await ChatUi.Until(() => preview.Image?.Width == 640, 20000), "no shared screen in the preview");
        var px = ((Bitmap)preview.Image!).GetPixel(620, 340);
        Assert.True(px.R > 200 && px.G < 80 && px.B < 80, "bottom-right of the shared screen: " + px);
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
