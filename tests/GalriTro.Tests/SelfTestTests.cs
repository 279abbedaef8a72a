/*
 * Runs the program's self-test entry points and checks their exit codes: 0 for a pass or a skip, 1
 * for a failure. The live self-tests read credentials from SecureStore. WithSaved points
 * SecureStore at a throwaway folder by swapping XDG_CONFIG_HOME for one run, then restores the
 * variable. UserWithMessageAsync gives the reaction test a message to react to by writing one in a
 * direct conversation between two fresh users.
 */
using GalriTro;

namespace GalriTro.Tests;

/// <summary>The program's self-test switches, run through their own classes.</summary>
[Collection("server")]
public class SelfTestTests
{
    private readonly TestServer _server;
    public SelfTestTests(TestServer server) => _server = server;

    /// <summary>
    /// Runs with SecureStore pointed at an empty temp profile (under Mono it writes to
    /// $XDG_CONFIG_HOME/callatec), holding the given credentials when there are any.
    /// </summary>
    private static async Task<int> WithSaved(string? id, string? password, Func<Task<int>> run)
    {
        var dir = Path.Combine(Path.GetTempPath(), "selftest-" + Guid.NewGuid().ToString("N"));
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            // A null id saves nothing, so the self-tests find an empty profile and take their skip
            // path.
            if (id != null) SecureStore.Save(id, password!);
            return await run();
        }
        finally
        {
            // Restores the previous value even when it was null, which removes the variable again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            // IOException also covers DirectoryNotFoundException, thrown when nothing was saved
            // and the folder may not exist.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A fresh user who has written one message to another, so there is a message to react to.</summary>
    private async Task<(string id, string password)> UserWithMessageAsync()
    {
        var (api, me, id, password) = await _server.NewUserAsync("selftest");
        var (_, peer, _, _) = await _server.NewUserAsync("peer");
        // Ordinal sorting makes both users build the same id whoever sends; ids "b1" and "a2" give
        // "direct:a2:b1" before ToValidUuid turns it into a UUID.
        var ids = new[] { me.Id, peer.Id }.OrderBy(x => x, StringComparer.Ordinal);
        Assert.True(await api.SendMessageAsync(ApiClient.ToValidUuid("direct:" + string.Join(":", ids)), "Salut!"));
        return (id, password);
    }

    [Fact]
    public async Task E2e_PassesWithSavedCredentials()
    {
        var (id, password) = await UserWithMessageAsync();
        Assert.Equal(0, await WithSaved(id, password, () => EndToEndLive.RunAsync(_server.BaseUrl)));
    }

    [Fact]
    public async Task E2e_FailsOnAWrongSavedPassword()
    {
        var (_, _, id, _) = await _server.NewUserAsync("selftest");
        // The user exists but the saved password is wrong, so the self-test must report a failure
        // with exit code 1.
        Assert.Equal(1, await WithSaved(id, "parola-gresita", () => EndToEndLive.RunAsync(_server.BaseUrl)));
    }

    [Fact]
    public async Task LiveSelfTests_SkipWithoutSavedCredentials()
    {
        // Nothing listens on port 1: only the SKIP path can give 0 there.
        Assert.Equal(0, await WithSaved(null, null, () => EndToEndLive.RunAsync("http://127.0.0.1:1")));
        // Same reasoning as above: with no saved credentials and nothing on port 1, the AI reply
        // self-test can only return 0 by skipping.
        Assert.Equal(0, await WithSaved(null, null, () => AiReplySelfTest.RunAsync("http://127.0.0.1:1")));
        // The live reaction self-test is held to the same rule.
        Assert.Equal(0, await WithSaved(null, null, () => ReactionLiveSelfTest.RunAsync("http://127.0.0.1:1")));
    }

    [Fact]
    public async Task AiSelftest_PassesWithSavedCredentials()
    {
        var (_, _, id, password) = await _server.NewUserAsync("selftest");
        Assert.Equal(0, await WithSaved(id, password, () => AiReplySelfTest.RunAsync(_server.BaseUrl)));
    }

    [Fact]
    public async Task ReactionLive_PassesWithSavedCredentials()
    {
        var (id, password) = await UserWithMessageAsync();
        Assert.Equal(0, await WithSaved(id, password, () => ReactionLiveSelfTest.RunAsync(_server.BaseUrl)));

        // The peer wrote first, so he is listed before the user, with an earlier read time.
        var (api, me, id2, password2) = await _server.NewUserAsync("selftest");
        var (peerApi, peer, _, _) = await _server.NewUserAsync("peer");
        // Both sends below use this same conversation id, first from the peer and then from the
        // user.
        var conv = ChatUi.DirectConv(me, peer);
        Assert.True(await peerApi.SendMessageAsync(conv, "Salut!"));
        Assert.True(await api.SendMessageAsync(conv, "Salut și ție!"));
        // Second run with two messages, where the peer's is the earlier one.
        Assert.Equal(0, await WithSaved(id2, password2, () => ReactionLiveSelfTest.RunAsync(_server.BaseUrl)));
    }

    [Fact]
    public async Task UploadTest_PassesWithAFreshAccount()
    {
        // Runs without WithSaved, so no saved credentials are set up for this test.
        Assert.Equal(0, await UploadSelfTest.RunAsync(_server.BaseUrl));
    }

    [Fact]
    public void ReactionSelftest_Passes() => Assert.Equal(0, ReactionSelfTest.Run());

    [Fact]
    public void UiSmokeTest_Passes()
    {
        // Caught is reset before the UI run, as in the screenshot test below.
        Caught.Reset();
        Assert.Equal(0, UiSmokeTest.Run());
    }

    [Fact]
    public void Screenshots_WritesEveryForm()
    {
        var dir = Path.Combine(Path.GetTempPath(), "selftest-shots-" + Guid.NewGuid().ToString("N"));
        Caught.Reset();
        try
        {
            // Exit code 0 alone is not enough: two of the expected image files must also exist in
            // the folder.
            Assert.Equal(0, ScreenshotHarness.Run(dir));
            Assert.True(File.Exists(Path.Combine(dir, "02-dashboard.png")));
            Assert.True(File.Exists(Path.Combine(dir, "00-icons.png")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
