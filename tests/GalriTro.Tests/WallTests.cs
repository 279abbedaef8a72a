/*
 * Exercises WallForm against the TestServer fixture shared through the "server" collection. Each
 * test creates users through the server, builds a WallForm from an API client, a user list, a
 * starting post list and an optional change callback, and drives its controls through the ChatUi
 * helpers. Every test checks its result twice: in the text the form shows and in what SyncAsync
 * returns for the posts.
 */
using GalriTro;

namespace GalriTro.Tests;

/// <summary>
/// The collection attribute gives these tests the one TestServer instance that the constructor
/// receives.
/// </summary>
[Collection("server")]
public class WallTests
{
    private readonly TestServer _server;
    public WallTests(TestServer server) { _server = server; }

    [Fact]
    public void PostOnAFriendsWallReachesTheFriend() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("walla");
        var (apiB, b, _, _) = await _server.NewUserAsync("wallb");
        await ChatUi.Befriend(apiA, a, apiB, b);
        // Counts calls to the callback passed as WallForm's last argument; exactly one call is
        // taken as a finished publish.
        int changed = 0;
        using var form = new WallForm(apiA, new List<UserProfile> { a, b }, new List<WallPostItem>(), () => changed++);
        ChatUi.Load(form);
        var wall = ChatUi.All(form).OfType<ComboBox>().First();
        // Picks the target wall by index of B's display name, so the combo's items must be display
        // names.
        wall.SelectedIndex = wall.Items.IndexOf(b.DisplayName);
        ChatUi.All(form).OfType<TextBox>().Single().Text = "Salut pe zidul tău!";
        ChatUi.Click(ChatUi.Button(form, "Publică"));
        // Waits with Until rather than checking right after Click, so a publish that completes
        // asynchronously is still seen.
        Assert.True(await ChatUi.Until(() => changed == 1), "the post was not published");

        // Read from B's side: the post must be on B's wall, owned by B and authored by A.
        var post = Assert.Single((await apiB.SyncAsync())!.WallPosts, p => p.Content == "Salut pe zidul tău!");
        Assert.Equal(b.Id, post.WallOwnerId);
        Assert.Equal(a.Id, post.AuthorId);
        Assert.True(ChatUi.Has(form, "Salut pe zidul tău!"), "the feed does not show the new post");
    });

    [Fact]
    public void AnEmptyPostIsRefused() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("wallempty");
        using var form = new WallForm(api, new List<UserProfile> { me }, new List<WallPostItem>(), null);
        ChatUi.Load(form);
        // Whitespace-only text must count as empty: the form shows its message and the server
        // keeps no post.
        ChatUi.All(form).OfType<TextBox>().Single().Text = "   ";
        ChatUi.Click(ChatUi.Button(form, "Publică"));
        Assert.True(await ChatUi.Until(() => ChatUi.Has(form, "Scrie ceva înainte să publici.")));
        Assert.Empty((await api.SyncAsync())!.WallPosts);
    });

    [Fact]
    public void LikeButtonTogglesTheLikeAndItsCount() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("walllike");
        // The post is created through the API before the form exists, so the form starts with it
        // and a like count of zero.
        Assert.True(await api.AddWallPostAsync(me.Id, "De apreciat"));
        using var form = new WallForm(api, new List<UserProfile> { me }, (await api.SyncAsync())!.WallPosts, null);
        ChatUi.Load(form);

        // Buttons are found by their full label, count included, so the second click can only find
        // the button after its label has become "(1)".
        ChatUi.Click(ChatUi.Button(form, "Îmi place (0)"));
        Assert.True(await ChatUi.Until(() => ChatUi.Has(form, "Îmi place (1)")));
        Assert.Equal(new[] { me.Id }, (await api.SyncAsync())!.WallPosts.Single().Likes);
        ChatUi.Click(ChatUi.Button(form, "Îmi place (1)"));
        Assert.True(await ChatUi.Until(() => ChatUi.Has(form, "Îmi place (0)")));
        Assert.Empty((await api.SyncAsync())!.WallPosts.Single().Likes);
    });

    [Fact]
    public void WallOwnerDeletesAFriendsPost() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("walldela");
        var (apiB, b, _, _) = await _server.NewUserAsync("walldelb");
        await ChatUi.Befriend(apiA, a, apiB, b);
        Assert.True(await apiA.AddWallPostAsync(b.Id, "Scris de A pe zidul lui B"));
        var posts = (await apiB.SyncAsync())!.WallPosts;
        // The form is opened as B, the wall owner, who is not the post's author.
        using var form = new WallForm(apiB, new List<UserProfile> { a, b }, posts, null);
        ChatUi.Load(form);

        ChatUi.Click(ChatUi.Button(form, "Șterge"));
        // posts is the same list instance given to the form; the wait ends only once the form has
        // removed the post from that list and from its display.
        Assert.True(await ChatUi.Until(() => posts.Count == 0 && !ChatUi.Has(form, "Scris de A pe zidul lui B")));
        Assert.Empty((await apiA.SyncAsync())!.WallPosts);
    });

    [Fact]
    public void DeleteIsOfferedOnlyToTheAuthorOrTheWallOwner() => ChatUi.Run(async () =>
    {
        var (apiA, a, _, _) = await _server.NewUserAsync("wallauth");
        var (apiC, c, _, _) = await _server.NewUserAsync("wallother");
        // This post is built locally and never sent to the server, so the test compares only where
        // the delete button appears. Here A is both author and owner.
        var post = new WallPostItem { Id = "p1", WallOwnerId = a.Id, AuthorId = a.Id, Content = "Doar al meu", CreatedAt = DateTime.UtcNow.ToString("o") };
        using var mine = new WallForm(apiA, new List<UserProfile> { a, c }, new List<WallPostItem> { post }, null);
        using var theirs = new WallForm(apiC, new List<UserProfile> { a, c }, new List<WallPostItem> { post }, null);
        ChatUi.Load(mine);
        ChatUi.Load(theirs);
        Assert.True(ChatUi.Has(mine, "Șterge"));
        Assert.False(ChatUi.Has(theirs, "Șterge"));
    });

    [Fact]
    public void CommentsButtonOpensTheCommentDialogAndCountsTheNewComment() => ChatUi.Run(async () =>
    {
        var (api, me, _, _) = await _server.NewUserAsync("wallcom");
        Assert.True(await api.AddWallPostAsync(me.Id, "Comentați!"));
        using var form = new WallForm(api, new List<UserProfile> { me }, (await api.SyncAsync())!.WallPosts, null);
        ChatUi.Load(form);

        // The dialog is modal: a timer writes the comments in it and closes it once both are listed.
        // The second one wraps over several lines, all of which its row shows.
        const string wrapped = "Un comentariu lung, care trece de un rând: ar trebui să se vadă întreg, de la primul cuvânt până la ultimul, chiar dacă se întinde pe mai multe rânduri în fereastra de comentarii.";
        // A WinForms Timer ticks on the UI thread, so it keeps acting while the modal dialog's
        // message loop runs.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        int sent = 0;
        bool whole = false;
        // sent counts submitted comments and moves the tick handler from one step to the next.
        void Send(Form dlg, string text)
        {
            sent++;
            ChatUi.All(dlg).OfType<TextBox>().Single().Text = text;
            ChatUi.Click(ChatUi.Button(dlg, "Trimite"));
        }
        timer.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Comentarii");
            // Ticks before the dialog titled "Comentarii" opens do nothing.
            if (dlg == null) return;
            if (sent == 0) Send(dlg, "Primul!");
            else if (sent == 1 && ChatUi.Has(dlg, me.DisplayName + ": Primul!")) Send(dlg, wrapped);
            else if (sent == 2 && ChatUi.All(dlg).FirstOrDefault(c => c.Text == me.DisplayName + ": " + wrapped) is { } lbl)
            {
                // Taller than 40 pixels means the label spans more than one line; its bottom must
                // also fit in the parent's client area.
                whole = lbl.Height > 40 && lbl.Bottom <= lbl.Parent!.ClientSize.Height;
                dlg.Close();
            }
        };
        timer.Start();
        // Click returns only after the timer closes the modal dialog, so stopping the timer
        // afterwards is safe.
        ChatUi.Click(ChatUi.Button(form, "Comentarii (0)"));
        timer.Stop();

        Assert.True(ChatUi.Has(form, "Comentarii (2)"));
        Assert.True(whole, "the wrapped comment is cut off by its row");
        // The server must hold both comments in the order they were sent.
        Assert.Equal(new[] { "Primul!", wrapped }, (await api.SyncAsync())!.WallPosts.Single().Comments.Select(c => c.Content));
    });
}
