/*
 * Drives the contact forms (add by id, import a CSV, create a group) on the tests' UI thread, each
 * against the running server with freshly registered users. Each test sets the form's private
 * fields through Probe and awaits its handler directly, as a click would. It then checks that the
 * form's success callback fired or what its status label says. Last, it syncs as the second user
 * to confirm the server recorded the request or group.
 */
using GalriTro;

namespace GalriTro.Tests;

[Collection("server")]
public class ContactsTests
{
    private readonly TestServer _server;

    public ContactsTests(TestServer server) => _server = server;

    [Fact]
    public void AddContact_ByBubuId_TheOtherUserSeesTheRequest() => ChatUi.Run(async () =>
    {
        var a = await _server.NewUserAsync("adda");
        var b = await _server.NewUserAsync("addb");
        var added = false;
        // An empty profile list gives user a no existing contacts, and the callback only flips
        // added, so the test can see that the form reported success.
        using var form = new AddContactForm(a.api, new List<UserProfile>(), () => added = true);

        // Puts the other user's bubu id after an @ into the search field; awaiting the send
        // handler lets the asserts run after the request has finished.
        Probe.Type(form, "_txtSearch", "@" + b.bubuId);
        await Probe.Run(form, "SendAsync");

        Assert.True(added);
        // Syncing as b rather than a proves the request reached the recipient, with a as sender
        // and still pending.
        var seen = await b.api.SyncAsync();
        Assert.Contains(seen!.FriendRequests, r => r.SenderId == a.me.Id && r.Status == "pending");
    });

    [Fact]
    public void ImportCsv_SendsToRegisteredAddresses_AndShowsSentOfScanned() => ChatUi.Run(async () =>
    {
        var a = await _server.NewUserAsync("impa");
        var b = await _server.NewUserAsync("impb");
        var csv = Path.Combine(Path.GetTempPath(), "contacte-" + Guid.NewGuid().ToString("N") + ".csv");
        // Semicolon-separated with a header row, a quoted name holding a comma, one row with b's
        // registered email and one with a random address no account has, so two addresses are
        // scanned and only one can match.
        File.WriteAllText(csv, $"Nume;E-mail\n\"Popescu, Bea\";{b.me.Email}\nNimeni;nimeni-{Guid.NewGuid():N}@exemplu.ro\n");
        var imported = false;
        using var form = new ImportContactsForm(a.api, () => imported = true);

        Probe.Call(form, "LoadFile", csv);
        await Probe.Run(form, "ImportAsync");

        // Expects the status to report one request sent out of the two addresses scanned.
        Assert.Equal("1 cerere trimisă din 2.", Probe.Get<Label>(form, "_lblStatus").Text);
        Assert.True(imported);
        var seen = await b.api.SyncAsync();
        Assert.Contains(seen!.FriendRequests, r => r.SenderId == a.me.Id && r.Status == "pending");
        File.Delete(csv);
    });

    [Fact]
    public void CreateGroup_NeedsTitleAndMember_ThenTheMemberSeesIt() => ChatUi.Run(async () =>
    {
        var a = await _server.NewUserAsync("grpa");
        var b = await _server.NewUserAsync("grpb");
        var created = false;
        // The list passed in includes the creator a.me, yet the member list ends up with one
        // entry, so only b is offered.
        using var form = new CreateGroupForm(a.api, new List<UserProfile> { a.me, b.me }, () => created = true);
        var status = Probe.Get<Label>(form, "_lblStatus");
        var members = Probe.Get<CheckedListBox>(form, "_list");
        Assert.Single(members.Items);   // the creator is not offered

        // No title and no member ticked yet, so this call stops at the title check; the next call
        // has a title but no member and stops at the member check.
        await Probe.Run(form, "CreateAsync");
        Assert.Equal("Scrie un nume pentru grup.", status.Text);
        Probe.Type(form, "_txtTitle", "Colegii de birou");
        await Probe.Run(form, "CreateAsync");
        Assert.Equal("Bifează cel puțin un membru.", status.Text);
        Assert.False(created);

        // Ticking the only entry, b, satisfies both checks, so this third call creates the group.
        members.SetItemChecked(0, true);
        await Probe.Run(form, "CreateAsync");
        Assert.True(created);
        var seen = await b.api.SyncAsync();
        Assert.Contains(seen!.Conversations, c => c.IsGroup && c.Name == "Colegii de birou");
    });
}
