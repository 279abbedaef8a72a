/*
 * Smoke-tests the UI without showing any window. Run gives an ApiClient a fake logged-in user
 * through reflection, builds sample profiles, a conversation, a wall post, a story and an
 * emoticon, then constructs each form. Pump forces handles, layout, OnLoad and a bitmap render on
 * every form. Content checks then read label or button text, or control bounds, to confirm
 * expected output. Results accumulate in two static counters and are echoed to the console and a
 * temp log. The exit code is 0 only when no check failed and Caught.Report returned 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GalriTro;

// Construieste fiecare form cu date reale si il randeaza intr-un bitmap.
internal static class UiSmokeTest
{
    /// <summary>
    /// Shared by Check and ContentCheck. Run resets both at its start, so repeated runs in one
    /// process do not add up.
    /// </summary>
    private static int _pass, _fail;
    private static string LogPath => Path.Combine(Path.GetTempPath(), "callatec-ui-smoke.log");

    private static void Say(string line)
    {
        Console.WriteLine(line);
        // Errors writing the log are ignored, so a locked or unwritable temp file never aborts the
        // run. Console output still appears.
        try { File.AppendAllText(LogPath, line + Environment.NewLine); } catch { }
    }

    public static int Run()
    {
        _pass = 0; _fail = 0;
        // Deletes the previous log so the file holds only this run. A missing file or a delete
        // error is ignored.
        try { File.Delete(LogPath); } catch { }
        Say("[ui-smoke] incep");
        // Points the client at a loopback address rather than a real server, so the forms are
        // built against local data only.
        var api = new ApiClient("http://127.0.0.1:1");
        InjectFakeUser(api);

        // Uses the same Id as the user injected by InjectFakeUser. This lets the "profilul meu"
        // check below build the current user's own profile.
        var me = NewProfile("user-mie", "Eu", "online");
        var prieten = NewProfile("user-prieten", "Maria Ionescu", "away");
        var profiles = new List<UserProfile> { me, prieten, NewProfile("user-ai", "Bubu AI", "online") };
        var conv = new ConversationItem { Id = "conv-test", Type = "direct", Name = "Maria Ionescu", Theme = "space" };
        // One post on the current user's wall, written by the friend, with one like (from me) and
        // one comment. The later content checks rely on this exact data, such as the like count of
        // 1.
        var wallPosts = new List<WallPostItem> {
            new WallPostItem {
                Id = "w1", WallOwnerId = me.Id, AuthorId = prieten.Id,
                Content = "Test postare cu continut mai lung, ca sa verificam ca eticheta se strange corect pe mai multe rânduri.",
                Mood = "😊",
                CreatedAt = DateTime.UtcNow.AddHours(-3).ToString("o"),
                Likes = new List<string> { me.Id },
                Comments = new List<WallCommentItem> { new WallCommentItem { Id = "c1", AuthorId = me.Id, Content = "Salut!", CreatedAt = DateTime.UtcNow.ToString("o") } },
            },
        };
        // An image story with empty content that expires 20 hours from now.
        var stories = new List<StoryItem> {
            new StoryItem { Id = "s1", UserId = me.Id, Type = "image", Content = "",
                CreatedAt = DateTime.UtcNow.ToString("o"), ExpiresAt = DateTime.UtcNow.AddHours(20).ToString("o") },
        };
        var emoticons = new List<CustomEmoticonItem> {
            new CustomEmoticonItem { Id = "e1", UserId = me.Id, Shortcut = ":bubata:", ImageUrl = "/uploads/x.png",
                CreatedAt = DateTime.UtcNow.ToString("o") },
        };

        // --- fiecare form ---------------------------------------------------
        Check("WallForm", () => new WallForm(api, profiles, wallPosts, () => { }));
        Check("AwayMessageForm", () => new AwayMessageForm(api, profiles));
        Check("BroadcastForm", () => new BroadcastForm(api, profiles));
        Check("ImportContactsForm", () => new ImportContactsForm(api, () => { }));
        Check("StoryComposerForm", () => new StoryComposerForm(api, () => { }));
        Check("StoryViewerForm", () => new StoryViewerForm(api, stories, () => { }));
        Check("UserProfileForm (alt profil)", () => new UserProfileForm(api, prieten, _ => { }, profiles, wallPosts));
        Check("UserProfileForm (profilul meu)", () => new UserProfileForm(api, me, _ => { }, profiles, wallPosts));
        Check("EditProfileForm", () => new EditProfileForm(api, () => { }));
        Check("ChatForm", () => new ChatForm(api, conv, prieten));
        Check("MessageArchiveForm", () => new MessageArchiveForm(api, prieten, null!, null!, null!));
        Check("EmoticonPickerForm", () => new EmoticonPickerForm(_ => { }));
        Check("CustomEmoticonForm", () => { var f = new CustomEmoticonForm(api, emoticons, me.Id); f.SetPickCallback(_ => { }); return f; });
        Check("SettingsForm", () => new SettingsForm(api, () => { }));
        Check("AddContactForm", () => new AddContactForm(api, profiles, () => { }));
        Check("BlockListForm", () => new BlockListForm(api));
        Check("CreateGroupForm", () => new CreateGroupForm(api, profiles, () => { }));
        Check("DoodleForm", () => new DoodleForm(_ => { }));
        Check("TicTacToeForm", () => new TicTacToeForm(_ => { }));
        Check("IMVironmentSelectorForm", () => new IMVironmentSelectorForm("space", _ => { }));
        Check("InviteFriendsForm", () => new InviteFriendsForm(api));
        Check("VoiceRecorderForm", () => new VoiceRecorderForm(api, "conv-test"));
        Check("AudiblesModal", () => new AudiblesModal(_ => { }));
        Check("LoginForm", () => new LoginForm());
        Check("BuddyListForm", () => new BuddyListForm(api));
        Check("MainDashboardForm", () => new MainDashboardForm(api));

        // --- continut real de randare -----------------------------------
        ContentCheck("Wall: bulele arată autorul si continutul", () =>
        {
            // A null callback is passed here, unlike the smoke check above, so the form is also
            // exercised without a refresh callback.
            using var f = new WallForm(api, profiles, wallPosts, null);
            Pump(f);
            var labels = Labels(f);
            // Passes only if the post text and the author's display name both appear in some
            // label.
            return labels.Any(t => t.Contains("Test postare")) && labels.Any(t => t.Contains("Maria Ionescu"));
        });
        ContentCheck("Profil: se vad interese, stare si caut", () =>
        {
            // profilul unui prieten cu campurile complete
            var p = NewProfile("user-rar", "Radu", "online");
            // "Rock" comes from Interests.Music set in NewProfile. The check expects the form to
            // render "single" and "friendship" as "Singur" and "Prietenii".
            p.RelationshipStatus = "single"; p.LookingFor = "friendship"; p.AboutMe = "Imi plac filmele vechi.";
            using var f = new UserProfileForm(api, p, null, profiles, null);
            Pump(f);
            var labels = Labels(f);
            return labels.Any(t => t.Contains("Rock")) && labels.Any(t => t.Contains("Singur"))
                && labels.Any(t => t.Contains("Prietenii")) && labels.Any(t => t.Contains("Imi plac filmele vechi."));
        });
        ContentCheck("Profil: campurile goale nu lasa rânduri goale", () =>
        {
            // profilul unui contact care nu si-a completat nimic
            var p = NewProfile("user-gol", "Gol", "online");
            // Every text field is blanked, and empty Interests and Favourites objects replace the
            // filled ones, so no profile row has data.
            p.BirthDate = ""; p.City = ""; p.Country = ""; p.Hometown = ""; p.ZipCode = "";
            p.Gender = ""; p.RelationshipStatus = ""; p.LookingFor = ""; p.Occupation = "";
            p.School = ""; p.Pets = ""; p.AboutMe = "";
            p.Interests = new ProfileInterests();
            p.Favourites = new ProfileFavourites();
            using var f = new UserProfileForm(api, p, null, profiles, null);
            Pump(f);
            var labels = Labels(f);
            // nici o eticheta nu trebuie sa contina vreuna dintre iconite
            string[] iconite = { "🎂", "⚧", "📍", "🏠", "✉️", "💍", "🔎", "💼", "🎓", "🐾", "🎵", "🎬", "📚", "🎮", "🛠", "⚽", "🎤", "🏆", "📖", "🥤", "🚬", "🐕" };
            // Throws instead of returning false, so the failure message shows which icon and which
            // label text were left behind.
            foreach (var icon in iconite)
            {
                var ramas = labels.FirstOrDefault(t => t.Contains(icon));
                if (ramas != null) throw new Exception($"rand ramas cu iconita '{icon}': \"{ramas}\"");
            }
            return true;
        });
        ContentCheck("Broadcast: contorul de destinatari se actualizeaza", () =>
        {
            using var f = new BroadcastForm(api, profiles);
            Pump(f);
            // bifam un destinatar prin metoda oficiala a CheckedListBox
            var lb = Descendants(f).OfType<CheckedListBox>().FirstOrDefault();
            if (lb == null || lb.Items.Count == 0) return false;
            // SetItemChecked raises ItemCheck, the same path as a user click. The following Pump
            // lets the form relayout after its handler runs.
            lb.SetItemChecked(0, true);
            Pump(f);
            // butonul trebuie sa arate numarul de destinatari
            var send = Descendants(f).FirstOrDefault(b => b.Text.Contains("Transmite"));
            // With exactly one recipient checked, the send button text must contain "(1)".
            return send != null && send.Text.Contains("(1)");
        });
        ContentCheck("Wall: butonul de like arată numărul", () =>
        {
            using var f = new WallForm(api, profiles, wallPosts, null);
            Pump(f);
            // postarea are 1 like, deci butonul trebuie sa spuna "1"
            return Descendants(f).Any(b => (b is Button || b is IconButton) && b.Text.Contains("1"));
        });
        ContentCheck("Nimic nu depaseste latimea (n-ar fi derulabil orizontal)", () =>
        {
            // All of these forms are built up front. Each one is disposed by the using block
            // inside the loop after it is checked.
            Form[] forms = {
                new MainDashboardForm(api), new BuddyListForm(api), new WallForm(api, profiles, wallPosts, null),
                new AwayMessageForm(api, profiles), new SettingsForm(api, null),
                new EmoticonPickerForm(_ => { }),
                new MessageArchiveForm(api, profiles[1], profiles, new List<ConversationItem>(), new List<MessageItem>()),
                new CreateGroupForm(api, profiles, null),
                new InviteFriendsForm(api),
            };
            var depaseste = new List<string>();
            foreach (var f in forms)
            {
                using (f)
                {
                    Pump(f);
                    foreach (var scroller in Descendants(f).OfType<DarkScrollPanel>())
                    {
                        // Only the scroller's Content host is inspected. A scroller without one is
                        // skipped.
                        var host = scroller.Content;
                        if (host == null) continue;
                        int viz = scroller.ClientSize.Width;
                        foreach (System.Windows.Forms.Control c in host.Controls)   // copii directi, nu nepoti
                        {
                            // A 2-pixel tolerance applies. With a client width of 400, a child
                            // whose Right is 403 is reported, while one at 402 passes.
                            if (c.Visible && c.Right > viz + 2)
                                depaseste.Add($"{f.GetType().Name}/{c.GetType().Name} latime {c.Right} > {viz}");
                        }
                    }
                }
            }
            // Offenders are printed only to the console, not through Say, so they do not reach the
            // log file.
            foreach (var d in depaseste) Console.WriteLine("      " + d);
            return depaseste.Count == 0;
        });

        Say("");
        Say($"[ui-smoke] {_pass} pass / {_fail} fail");

        // With CALLATEC_TEST_SWALLOW set to "1", a sample caught exception is recorded so
        // Caught.Report shows output and the run fails.
        if (Environment.GetEnvironmentVariable("CALLATEC_TEST_SWALLOW") == "1")
            Caught.Note("TEST_FALS", new InvalidOperationException("inghitire deliberata, pentru demo"));
        // Any nonzero value from Caught.Report fails the run, even when every check passed.
        int catches = Caught.Report();

        // Process exit code: 0 means success, 1 means at least one check failed or a caught
        // exception was reported.
        return (_fail == 0 && catches == 0) ? 0 : 1;
    }

    // --- helpers -------------------------------------------------------------

    private static List<string> Labels(Control root)
        => Descendants(root).OfType<System.Windows.Forms.Label>().Select(l => l.Text ?? "").ToList();

    /// <summary>
    /// Every profile field is filled, so checks start from a complete profile and then blank what
    /// they need. UniqueId drops the prefix: "user-prieten" becomes "prieten".
    /// </summary>
    private static UserProfile NewProfile(string id, string name, string presence) => new()
    {
        Id = id, UniqueId = id.Replace("user-", ""), DisplayName = name, StatusMessage = "disponibil",
        PresenceStatus = presence, MoodEmoji = "😊",
        BirthDate = "1998-04-12", City = "Bucuresti", Country = "Romania", Hometown = "Ploiesti", ZipCode = "010101",
        RelationshipStatus = "single", LookingFor = "friendship", Occupation = "Programator", School = "Politehnica",
        Pets = "o pisica", AboutMe = "Bun ziua!",
        Interests = new ProfileInterests { Music = "Rock", Movies = "Comedii", Books = "Sci-fi", Games = "Tetris",
            Hobbies = "Fotografie", Sports = "Fotbal" },
        Favourites = new ProfileFavourites { Song = "Highway to Hell", Movie = "Back to the Future", Book = "Dune",
            Drink = "Cafea", Smoke = "Nu", Pet = "Pisici" },
    };

    private static void InjectFakeUser(ApiClient api)
    {
        // Writes private fields by name. If a field is renamed, the null-forgiving lookup surfaces
        // as a NullReferenceException here, before any check runs.
        var f = typeof(ApiClient).GetField("_currentUser", BindingFlags.NonPublic | BindingFlags.Instance)!;
        f.SetValue(api, NewProfile("user-mie", "Eu", "online"));
        var t = typeof(ApiClient).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!;
        t.SetValue(api, "token-de-test");
    }

    /// <summary>
    /// make() is called inside the try, so a throwing constructor is counted as a failure. The
    /// using disposes the form even when Pump throws.
    /// </summary>
    private static void Check(string name, Func<Form> make)
    {
        Say("  ...  " + name);
        try
        {
            using var f = make();
            Pump(f);
            _pass++;
            Say("  OK   " + name);
        }
        catch (Exception ex)
        {
            _fail++;
            Say($"  FAIL {name}: {ex.GetType().Name}: {ex.Message}");
            Where(ex);
        }
    }

    /// <summary>
    /// A false result and a thrown exception both count as a failure. Only the exception path logs
    /// the exception type and its location.
    /// </summary>
    private static void ContentCheck(string name, Func<bool> test)
    {
        Say("  ...  " + name);
        try
        {
            if (test()) { _pass++; Say("  OK   " + name); }
            else { _fail++; Say("  FAIL " + name + ": continut asteptat lipseste"); }
        }
        catch (Exception ex) { _fail++; Say($"  FAIL {name}: {ex.GetType().Name}: {ex.Message}"); Where(ex); }
    }

    // prima linie de cadru care e din codul nostru
    private static void Where(Exception ex)
    {
        // Builds the trace with file info. Frames lack file names when no symbols are available,
        // and then nothing is printed.
        try
        {
            var st = new System.Diagnostics.StackTrace(ex, true);
            foreach (var fr in st.GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>())
            {
                var file = fr.GetFileName();
                // Reports only the first frame whose source path contains "native-desktop", then
                // stops. Any error while reading the trace is ignored.
                if (file != null && file.Contains("native-desktop"))
                {
                    Say($"       la {Path.GetFileName(file)}:{fr.GetFileLineNumber()}");
                    break;
                }
            }
        }
        catch { }
    }

    // construit, dar nu afisat: forteaza handles si layout-ul complet,
    // apoi randeaza intr-un bitmap, fara ecran afisat.
    private static void Pump(Form f)
    {
        f.CreateControl();
        // Reading Handle creates the window handle if CreateControl has not already done so.
        // Handle-dependent code in the form therefore runs even though the form is never shown.
        _ = f.Handle;
        f.PerformLayout();
        // Each descendant is laid out too, not just the form, so nested panels compute their sizes
        // before drawing.
        foreach (Control c in Descendants(f)) c.PerformLayout();
        // unele forms incarca date in OnLoad (WallForm construieste bulele),
        // inainte sa fie randate
        ForceLoad(f);
        // Bitmap rejects a zero width or height, so each dimension is clamped to at least 1.
        using var bmp = new Bitmap(Math.Max(1, f.Width), Math.Max(1, f.Height));
        // Drawing the form and its children makes paint-time exceptions surface inside the calling
        // check.
        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
        // a doua trecere: controalele recreate in OnLoad au nevoie de layout
        f.PerformLayout();
        foreach (Control c in Descendants(f)) c.PerformLayout();
    }

    private static void ForceLoad(Form f)
    {
        try
        {
            // OnLoad is protected, so it is reached through reflection. Invoke dispatches
            // virtually, so a derived form's override runs, just as it would on Show.
            var m = typeof(Form).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Any exception from OnLoad is swallowed here. A failing load shows up only if a later
            // layout or draw step throws.
            m.Invoke(f, new object[] { EventArgs.Empty });
        }
        catch { }
    }

    /// <summary>
    /// Lazy depth-first walk: each control is yielded before its own children, and recursion covers
    /// every nesting level.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }
}
