using System.Threading.Tasks;
using GalriTro;

namespace GalriTro.Tests;

[Collection("server")]
public class ModelsTests
{
    private readonly TestServer _server;
    public ModelsTests(TestServer server) => _server = server;

    [Fact]
    public async Task SyncCarriesStoriesWallPostsReactionsAndEmoticons()
    {
        var ana = await _server.NewUserAsync("ana");
        var dan = await _server.NewUserAsync("dan");
        var convId = ApiClient.ToValidUuid("direct:" + string.Join(":", new[] { ana.me.Id, dan.me.Id }.OrderBy(x => x, StringComparer.Ordinal)));

        Assert.True(await ana.api.CreateStoryAsync("text", "Bună dimineața!", "#1f2a4a", "#FFFFFF", "normal", "", "cafea"));
        Assert.True(await ana.api.AddWallPostAsync(ana.me.Id, "Primul meu post", "", "vesel"));
        Assert.True(await ana.api.AddCustomEmoticonAsync(":bubata:", "/uploads/bubata.png"));
        Assert.True(await ana.api.SendMessageAsync(convId, "salut"));
        var post = (await ana.api.SyncAsync())!.WallPosts.Single();
        Assert.True(await ana.api.ToggleWallLikeAsync(post.Id));
        Assert.True(await ana.api.AddWallCommentAsync(post.Id, "Frumos!"));
        var msg = (await ana.api.SyncAsync())!.Messages.Single(m => m.ConversationId == convId);
        Assert.True(await ana.api.ToggleReactionAsync(msg.Id, "❤️"));

        var sync = (await ana.api.SyncAsync())!;
        var story = sync.Stories.Single();
        Assert.Equal((ana.me.Id, "text", "Bună dimineața!", "#1f2a4a", "cafea"), (story.UserId, story.Type, story.Content, story.Background, story.Caption));
        Assert.True(DateTime.Parse(story.ExpiresAt).ToUniversalTime() > DateTime.UtcNow.AddHours(23));
        Assert.Matches("^2[34]h$", story.TimeLeft);
        HealBubuIds.Me = ana.me.Id;
        Assert.False(story.SeenByMe);

        post = sync.WallPosts.Single();
        Assert.Equal((ana.me.Id, ana.me.Id, "Primul meu post", "vesel"), (post.WallOwnerId, post.AuthorId, post.Content, post.Mood));
        Assert.Equal(new[] { ana.me.Id }, post.Likes);
        Assert.Equal("Frumos!", post.Comments.Single().Content);
        Assert.Equal(ana.me.Id, post.Comments.Single().AuthorId);

        var reaction = sync.Messages.Single(m => m.Id == msg.Id).Reactions.Single();
        Assert.Equal((msg.Id, ana.me.Id, "❤️"), (reaction.MessageId, reaction.UserId, reaction.Emoji));

        var emo = sync.CustomEmoticons.Single();
        Assert.Equal((ana.me.Id, ":bubata:", "/uploads/bubata.png"), (emo.UserId, emo.Shortcut, emo.ImageUrl));
    }

    [Fact]
    public void StoryTimeLeftCountsFromExpiryOrFromCreation()
    {
        Assert.Equal("5h", new StoryItem { ExpiresAt = DateTime.UtcNow.AddHours(5.5).ToString("o") }.TimeLeft);
        Assert.Equal("0m", new StoryItem { ExpiresAt = DateTime.UtcNow.AddMinutes(-1).ToString("o") }.TimeLeft);
        Assert.Equal("2h", new StoryItem { CreatedAt = DateTime.UtcNow.AddHours(-21.5).ToString("o") }.TimeLeft);
        HealBubuIds.Me = "u1";
        Assert.True(new StoryItem { Viewers = new() { "u0", "u1" } }.SeenByMe);
    }
}
