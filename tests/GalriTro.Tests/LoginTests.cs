/*
 * Exercises the sign-in window end to end by filling its private text boxes through Probe and
 * awaiting its sign-in or register handler. Each test then checks which main window became
 * visible, what the status label says and what SecureStore kept. Probe finds members by name with
 * reflection, so a renamed field or handler fails at the lookup rather than at compile time. The
 * UI mode is set to dashboard before and after each test because one test switches it to classic,
 * and Ui disposes every sign-in, dashboard or buddy-list window so no window carries over into the
 * next test.
 */
using System.Reflection;
using GalriTro;

namespace GalriTro.Tests;

/// <summary>Reaches a form's private fields and handlers the way its own clicks do.</summary>
internal static class Probe
{
    /// <summary>
    /// Instance members of any visibility; static members are not found with these flags.
    /// </summary>
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// An unknown field name makes GetField return null, so the call fails with a
    /// NullReferenceException.
    /// </summary>
    public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any)!.GetValue(o)!;
    public static void Type(object o, string field, string text) => Get<TextBox>(o, field).Text = text;
    /// <summary>
    /// Exceptions thrown inside the invoked method arrive wrapped in a TargetInvocationException.
    /// </summary>
    public static object? Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any)!.Invoke(o, args);
    /// <summary>
    /// The return value is cast to Task, so this only suits handlers that return a Task; awaiting
    /// it means the handler has finished.
    /// </summary>
    public static Task Run(object o, string method, params object[] args) => (Task)Call(o, method, args)!;
}

[Collection("server")]
public class LoginTests : IDisposable
{
    private readonly TestServer _server;

    // The sign-in window finds its server the program's way: server-url.txt next to the exe,
    // which the TestServer fixture writes.
    public LoginTests(TestServer server)
    {
        _server = server;
        // xUnit builds a new instance for each test, so every test starts in dashboard mode.
        AppSettings.Current.UiMode = "dashboard";
    }

    public void Dispose() => AppSettings.Current.UiMode = "dashboard";

    /// <summary>Runs on the tests' UI thread and closes the windows the sign-in opened.</summary>
    private static void Ui(Func<Task> body) => ChatUi.Run(async () =>
    {
        try { await body(); }
        finally
        {
            // ToList takes a snapshot first because disposing a form removes it from OpenForms,
            // which would break an enumeration still running over it.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f is LoginForm or MainDashboardForm or BuddyListForm).ToList())
                f.Dispose();
        }
    });

    private static async Task<LoginForm> SignInAsync(string id, string password, bool remember)
    {
        // The form is shown so that its Visible property is true and the tests can check when
        // sign-in hides it.
        var form = new LoginForm();
        form.Show();
        Probe.Type(form, "_txtId", id);
        Probe.Type(form, "_txtPassword", password);
        Probe.Get<CheckBox>(form, "_chkRemember").Checked = remember;
        await Probe.Run(form, "SignInAsync");
        return form;
    }

    /// <summary>The one main window of type T that the sign-in opened.</summary>
    private static T Opened<T>() where T : Form => Assert.Single(Application.OpenForms.OfType<T>(), f => f.Visible);

    [Fact]
    public void SignIn_OpensDashboardForTheUser_AndRemembersHim() => Ui(async () =>
    {
        var (_, me, id, password) = await _server.NewUserAsync("login");
        var form = await SignInAsync(id, password, remember: true);

        Assert.Contains(me.DisplayName, Opened<MainDashboardForm>().Text);
        // After a successful sign-in the sign-in window is hidden, not closed.
        Assert.False(form.Visible);
        // With remember ticked, SecureStore holds exactly the id and password that were typed.
        Assert.True(SecureStore.TryLoad(out var savedId, out var savedPassword));
        Assert.Equal((id, password), (savedId, savedPassword));
    });

    [Fact]
    public void SignIn_InClassicMode_OpensBuddyList_AndForgetsWhenNotTicked() => Ui(async () =>
    {
        var (_, me, id, password) = await _server.NewUserAsync("classic");
        AppSettings.Current.UiMode = "classic";
        await SignInAsync(id, password, remember: false);

        Assert.Contains(me.DisplayName, Opened<BuddyListForm>().Text);
        // Not ticked, so TryLoad finds no stored credentials.
        Assert.False(SecureStore.TryLoad(out _, out _));
    });

    [Fact]
    public void SignIn_Errors_AreShownInTheForm() => Ui(async () =>
    {
        var (_, _, id, _) = await _server.NewUserAsync("wrongpw");
        // Both fields are empty, so the form shows its prompt to fill in the id or e-mail and the
        // password.
        var form = await SignInAsync("", "", remember: false);
        var status = Probe.Get<Label>(form, "_lblStatus");
        Assert.Equal("Scrie Bubu ID-ul (sau e-mailul) și parola.", status.Text);

        Probe.Type(form, "_txtId", id);
        Probe.Type(form, "_txtPassword", "nu-e-parola");
        await Probe.Run(form, "SignInAsync");
        // Only checks that some message is shown, not its text, and that no dashboard opened while
        // the sign-in form stays visible.
        Assert.NotEqual("", status.Text);
        Assert.DoesNotContain(Application.OpenForms.OfType<MainDashboardForm>(), f => f.Visible);
        Assert.True(form.Visible);
    });

    [Fact]
    public void Register_CreatesTheAccount_AndSignsIn() => Ui(async () =>
    {
        var form = new LoginForm();
        form.Show();
        // Eight hex characters from a new GUID keep the id unique across runs.
        var id = "reg" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Probe.Type(form, "_txtRegId", id);
        Probe.Type(form, "_txtRegName", "Ana Înregistrată");
        Probe.Type(form, "_txtRegEmail", id + "@test.local");
        Probe.Type(form, "_txtRegPassword", "Parola123!");
        Probe.Type(form, "_txtRegConfirm", "Parola123!");
        await Probe.Run(form, "RegisterAsync");

        Assert.Contains("Ana Înregistrată", Opened<MainDashboardForm>().Text);
    });

    [Fact]
    public void SignOut_ReturnsToSignIn_AndClosingThatEndsTheApp() => Ui(async () =>
    {
        var (_, _, id, password) = await _server.NewUserAsync("signout");
        var first = await SignInAsync(id, password, remember: false);

        // DoEvents pumps the pending window messages so that the new sign-in window is open before
        // it is looked up.
        Probe.Call(Opened<MainDashboardForm>(), "SignOut");
        Application.DoEvents();
        var again = Opened<LoginForm>();
        Assert.False(first.IsDisposed);   // the hidden first window still holds the message loop

        // Closing the second sign-in window ends the app, and that disposes the hidden first one.
        again.Close();
        Application.DoEvents();
        Assert.True(first.IsDisposed);
    });
}
