/*
 * Builds each window of the app with made-up users, messages, stories and wall posts, then saves
 * one PNG per window plus a sheet of every icon into an output folder, with no server involved.
 * Run creates an ApiClient aimed at a port where nothing listens and plants a signed-in user in
 * it, so forms that read the current user still render. Each screenshot goes through Shot, which
 * draws the form off-screen, or ShotPrintWindow, which asks Windows to paint a visible window.
 * Both share the output folder `_dir` and the `_failed` counter, so `_dir` must be set before
 * either runs. Progress and errors go to the console and to a log file in the temp folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GalriTro
{
    /// <summary>
    /// Randează fiecare formular real în propriul bitmap și salvează PNG-urile
    /// cu date false. Nu are nevoie de server.
    /// </summary>
    internal static class ScreenshotHarness
    {
        /// <summary>
        /// Win32 imports used only by ShotPrintWindow: PrintWindow paints a window into a device
        /// context, and GetWindowRect reports the window's outer bounds in screen pixels.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, ref RECT r);
        /// <summary>
        /// Sequential layout keeps the four ints in the same order and size as the Win32 RECT,
        /// which GetWindowRect fills through the ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Counts forms whose construction or capture threw. It is static and never reset, so a
        /// second Run in the same process would also count the earlier failures.
        /// </summary>
        private static int _failed;

        /// <summary>
        /// Returns 0 only when every form was captured and Caught.Report returns zero; otherwise it
        /// returns 1. Exceptions thrown by Inject or IconSheet are not caught here and leave Run.
        /// </summary>
        public static int Run(string? outDir = null)
        {
            // With no argument, the PNGs go to a fixed subfolder of the temp directory.
            // CreateDirectory does nothing if the folder already exists, so older PNGs with other
            // names stay there.
            _dir = outDir ?? Path.Combine(Path.GetTempPath(), "callatec-shots");
            Directory.CreateDirectory(_dir);
            // șterge jurnalul vechi, ca să rămână doar rezultatele rulării curente
            try { File.Delete(LogPath); } catch { }
            Say("[shots] incep");

            var api = new ApiClient("http://127.0.0.1:1"); // nimic nu răspunde pe ea
            // Arguments are id, display name, presence and status text. Only "online" profiles
            // also get a mood set by Profile.
            UserProfile you = Profile("user-mie", "Andrei Popescu", "online", "Online de 12 min");
            UserProfile maria = Profile("user-maria", "Maria Ionescu", "online", "muzica, cafea si plimbari");
            UserProfile alex = Profile("user-alex", "Alex Munteanu", "away", "pizza maine?");
            UserProfile ioana = Profile("user-ioana", "Ioana", "busy", "in meeting");
            UserProfile bubu = Profile("user-callatec_ai", "Bubu AI Assistant", "online", "gata de orice");
            // Order matters: Seed reads profiles[1] and profiles[2] for stories, so this list
            // needs at least three entries.
            var all = new List<UserProfile> { you, maria, alex, ioana, bubu };
            Inject(api, you);

            // Each Shot returns 1 on success and 0 on failure, so n ends up as the number of PNGs
            // written, not counting the icon sheet.
            int n = 0;
            n += Shot("01-login", () => new LoginForm());
            // Several forms get their state through reflection after construction, because the
            // seed helpers write private fields directly.
            n += Shot("02-dashboard", () => { var f = new MainDashboardForm(api); Seed(f, you, all); return f; });
            n += Shot("03-buddylist", () => { var f = new BuddyListForm(api); SeedBuddy(f, all); return f; });
            n += Shot("04-chat", () => { var f = new ChatForm(api, Conv(maria), maria); SeedConversation(f); return f; });
            n += Shot("05-wall", () => new WallForm(api, all, WallPosts(you, maria), null));
            n += Shot("06-away", () => new AwayMessageForm(api, all));
            n += Shot("07-broadcast", () => new BroadcastForm(api, all));
            n += Shot("08-profile", () => new UserProfileForm(api, maria, null, all, WallPosts(you, maria)));
            n += Shot("09-edit-profile", () =>
            {
                var f = new EditProfileForm(api, null);
                // Reads the private `_tabs` field by reflection. If the field is renamed or is not
                // a TabControl, `tabs` is null and the capture shows the default tab without any
                // warning.
                var tabs = typeof(EditProfileForm).GetField("_tabs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as TabControl;
                // pagina "Informatii Generale" e a doua
                if (tabs is { TabCount: > 1 }) tabs.SelectedIndex = 1;
                return f;
            });
            n += Shot("10-settings", () => new SettingsForm(api, null));
            n += Shot("11-story-composer", () => new StoryComposerForm(api, null));
            n += Shot("12-import", () => new ImportContactsForm(api, null));
            // The picker and selector forms take a callback; a discard lambda is enough because
            // nothing is clicked during a capture.
            n += Shot("13-emoticons", () => new EmoticonPickerForm(_ => { }));
            // The archive form is captured with PrintWindow instead of DrawToBitmap, so it appears
            // briefly on screen at (100,100).
            n += ShotPrintWindow("14-archive", () => new MessageArchiveForm(api, maria, all,
                new List<ConversationItem> { Conv(maria) }, TestArchiveMessages(you, maria)));
            n += Shot("15-call", () => new CallForm(maria, false));
            n += Shot("16-group", () => new CreateGroupForm(api, all, null));
            n += Shot("17-invite", () => new InviteFriendsForm(api));
            n += Shot("18-blocklist", () => new BlockListForm(api));
            n += Shot("19-add-contact", () => new AddContactForm(api, all, null));
            // The name lookup returns the first profile's name for its own id and the second
            // profile's name for any other id.
            n += Shot("20-comment-wall", () => new CommentDialog(api, WallPosts(you, maria)[0], id => id == you.Id ? you.DisplayName : maria.DisplayName, you.Id));
            n += Shot("21-imv", () => new IMVironmentSelectorForm("space", _ => { }));
            n += Shot("22-audibles", () => new AudiblesModal(_ => { }));
            // A signed-out client: the viewer reports each story as viewed, and that request to the
            // dead port would be noted as a caught exception, failing the run on a fast refusal.
            n += Shot("23-story-viewer", () => new StoryViewerForm(new ApiClient("http://127.0.0.1:1"), TestStories(you, maria), null));

            // Câte o captură pentru fiecare categorie din setări, în afară de prima.
            string[] cats = { "Cont", "General", "Aspect", "Mesaje", "Sunete", "Apel", "Privat", "Taste", "Server" };
            // Starts at 1 so "Cont" (index 0), the page SettingsForm opens on and already captured
            // as "10-settings", is skipped.
            for (int i = 1; i < cats.Length; i++)
            {
                // `idx` and `label` are copied per iteration because a C# for loop shares one `i`
                // across all lambdas; without the copies each handler would see `i ==
                // cats.Length`.
                string label = cats[i]; int idx = i;
                // The file name uses 1-based positions: i = 1 gives "10-setari-2-general", i = 8
                // gives "10-setari-9-server".
                n += Shot($"10-setari-{i + 1}-{label.ToLowerInvariant()}", () =>
                {
                    var sf = new SettingsForm(api, null);
                    // Apăsăm butonul categoriei după afișare, când panourile sunt construite.
                    sf.Shown += (_, __) =>
                    {
                        // Button order in `_tabButtons` is assumed to match the `cats` array; the
                        // label is used only for the file name and the warning.
                        var btns = typeof(SettingsForm).GetField("_tabButtons", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(sf) as List<Button>;
                        // Shot pumps messages with Application.DoEvents right after Show, which
                        // lets this Shown handler click the button before the layout pass and the
                        // bitmap capture.
                        if (btns is not null && idx < btns.Count) btns[idx].PerformClick();
                        else Say($"[shots] ATENTIE: nu am putut deschide panoul '{label}'");
                    };
                    return sf;
                });
            }

            // Runs after all the forms and outside any try block, so a failure here ends Run with
            // an exception instead of adding to `_failed`.
            IconSheet();

            // Caught.Report returns a count that decides the exit code together with `_failed`.
            int c = Caught.Report();
            // When only `c` is non-zero, the run still returns 1 but prints only the capture
            // count, without the ESEC line.
            if (_failed > 0 || c > 0)
            { Say($"[shots] {n} capturi in {_dir}"); if (_failed > 0) Say($"[shots] ESEC: {_failed} forma(e) nu s-a putut construi. Cod 1."); return 1; }
            Say($"[shots] {n} capturi in {_dir}"); return 0;
        }

        /// <summary>
        /// Output folder shared by Shot, ShotPrintWindow and IconSheet; it stays empty until Run
        /// sets it.
        /// </summary>
        private static string _dir = "";

        // Chatul cu câteva mesaje și reacții deja adăugate.
        private static void SeedConversation(ChatForm chat)
        {
            // Times are relative to now, nine to six minutes back, so the chat shows recent
            // timestamps in the order of the messages.
            var now = DateTime.Now;
            chat.AppendMessage("Maria Ionescu", "Salut! Ai vazut noul layout?", now.AddMinutes(-9), false);
            chat.AppendMessage("Andrei Popescu", "Da, arată mult mai curat acum.", now.AddMinutes(-8), true);
            chat.AppendMessage("Maria Ionescu", "Proba cu un mesaj mai lung, ca sa vedem cum se rupe textul cand trebuie sa se impastreze pe mai multe rânduri si daca colturile raman corecte.", now.AddMinutes(-7), false);
            chat.AppendMessage("Andrei Popescu", "Perfect. Trimite si un fișier.", now.AddMinutes(-6), true);

            // reacții pe un mesaj — să se vadă cum arată pe balon
            var m = chat.MessagesForTest.FirstOrDefault(x => x.Text.Contains("Ai vazut noul layout"));
            // The reactions are added to the message model after it has already been appended. If
            // the text search finds nothing, no reactions are shown and no error is raised.
            if (m is not null)
            {
                m.Reactions.Add(new() { Id = "rx-1", MessageId = m.Id, UserId = "user-maria", Emoji = "👍" });
                m.Reactions.Add(new() { Id = "rx-2", MessageId = m.Id, UserId = "user-alex", Emoji = "👍" });
                m.Reactions.Add(new() { Id = "rx-3", MessageId = m.Id, UserId = "user-maria", Emoji = "❤️" });
                // The layout is recalculated once, after all three reactions, so the bubble is
                // measured with two thumbs-up from different users and one heart.
                chat.RecalculateChatLayout();
            }
        }

        /// <summary>
        /// Errors writing the log file are swallowed, so a locked or read-only temp folder never
        /// stops a capture.
        /// </summary>
        private static void Say(string s)
        {
            // Scriem și într-un fișier, pentru cazul în care consola nu e vizibilă.
            Console.WriteLine(s);
            try { File.AppendAllText(LogPath, s + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// The log always sits in the temp folder, whatever outDir Run was given.
        /// </summary>
        private static string LogPath => Path.Combine(Path.GetTempPath(), "callatec-shots.log");

        // ── randare ───────────────────────────────────────────────────

        private static int Shot(string name, Func<Form> make)
        {
            // Any exception, whether from the factory, layout, drawing or saving, is logged with
            // the first stack line and counted in `_failed`; the method then returns 0.
            try
            {
                using var f = make();
                // Placed at (-4000,-4000) with zero opacity, so the window is real and has its
                // final size but is not seen on screen.
                f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false; f.Opacity = 0;
                f.Show();                       // fără show nu are width/height real
                Application.DoEvents();         // PerformLayout-urile întârziate
                // A missing or failing dark title bar call is ignored, since it affects only the
                // non-client area.
                try { Theme.EnableDarkTitleBar(f.Handle); } catch { }

                f.PerformLayout();
                // Forces layout on every nested control, reached through All, so panels laid out
                // lazily have their final bounds before drawing.
                foreach (Control c in All(f)) c.PerformLayout();
                Application.DoEvents();

                // A form with zero width or height makes the Bitmap constructor throw
                // ArgumentException, which ends up as a FAILED entry.
                using var bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(Path.Combine(_dir, name + ".png"), ImageFormat.Png);
                Say($"  {name}.png  {f.Width}x{f.Height}");
                f.Close();
                return 1;
            }
            catch (Exception ex)
            {
                // eroarea se scrie în jurnal și se numără ca eșec
                Say($"  {name}: FAILED {ex.GetType().Name}: {ex.Message}"); Say("       " + ex.StackTrace?.Split('\n')[0]); _failed++;
                // The `using var f` has already disposed the form by the time this returns.
                return 0;
            }
        }

        /// <summary>
        /// Capturează forma vizibilă pe ecran prin PrintWindow, pentru formele
        /// pe care DrawToBitmap nu le desenează complet.
        /// </summary>
        private static int ShotPrintWindow(string name, Func<Form> make)
        {
            // Same success and failure accounting as Shot: 1 for a saved PNG, 0 and `_failed++`
            // for any exception.
            try
            {
                using var f = make();
                // Unlike Shot, the window sits on screen, fully opaque and on top, so PrintWindow
                // captures real rendered content.
                f.StartPosition = FormStartPosition.Manual; f.Location = new Point(100, 100);
                f.ShowInTaskbar = false; f.Opacity = 1;
                f.TopMost = true;
                f.Show();
                Application.DoEvents();
                f.PerformLayout();
                foreach (Control c in All(f)) c.PerformLayout();
                Application.DoEvents();
                // The pause and the extra DoEvents give the controls time to paint before the
                // window is captured.
                Thread.Sleep(300);   // lasă controalele să termine randarea
                Application.DoEvents();

                // GetWindowRect's return value is not checked; if it fails, the zero-filled RECT
                // gives w = h = 0 and the form's own size is used.
                RECT r = default;
                GetWindowRect(f.Handle, ref r);
                int w = r.Right - r.Left, h = r.Bottom - r.Top;
                // Example: RECT (100,100,740,580) gives a 640x480 bitmap. Any width or height of
                // zero or less falls back to Width and Height.
                if (w <= 0 || h <= 0) { w = f.Width; h = f.Height; }
                using var bmp = new Bitmap(w, h);
                using (var gfx = Graphics.FromImage(bmp))
                {
                    // The HDC must be released before the Graphics is disposed and before the
                    // bitmap is saved, so ReleaseHdc sits inside the using block.
                    IntPtr hdc = gfx.GetHdc();
                    PrintWindow(f.Handle, hdc, 0x2 /* PW_RENDERFULLCONTENT */);
                    gfx.ReleaseHdc(hdc);
                }
                bmp.Save(Path.Combine(_dir, name + ".png"), ImageFormat.Png);
                Say($"  {name}.png  {w}x{h} [PW]");
                try { f.Close(); } catch { }
                return 1;
            }
            catch (Exception ex)
            {
                Say($"  {name}: FAILED {ex.GetType().Name}: {ex.Message}"); Say("       " + ex.StackTrace?.Split('\n')[0]); _failed++;
                return 0;
            }
        }

        /// <summary>
        /// Desenează toate pictogramele din Icons într-o singură imagine, cu numele fiecăreia.
        /// </summary>
        private static void IconSheet()
        {
            // Collects every public static string field of Icons except FontFamily, sorted by name
            // so the sheet layout stays the same between runs.
            var icons = typeof(Icons).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(string) && f.Name != "FontFamily")
                .Select(f => new { Name = f.Name, Value = (string)f.GetValue(null)! })
                .OrderBy(x => x.Name).ToList();

            // Eight columns of 92x62 pixel cells. The extra 30 pixels of image height and the 26
            // pixel row offset leave a band for the title.
            const int cols = 8, cw = 92, ch = 62;
            // Rounds up: 20 icons gives (20+7)/8 = 3 rows, so the image is 736 by 3*62+30 = 216
            // pixels. With no icons, rows is 0 and the image is just the 30 pixel band.
            int rows = (icons.Count + cols - 1) / cols;
            using var img = new Bitmap(cols * cw, rows * ch + 30);
            using var g = Graphics.FromImage(img);
            g.Clear(Color.FromArgb(11, 15, 25));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using var glyphFont = Icons.IconFontOf(15f);
            using var glyphBrush = new SolidBrush(Color.FromArgb(167, 139, 250));
            using var nameFont = new Font("Consolas", 7.5f);
            using var nameBrush = new SolidBrush(Color.FromArgb(150, 170, 200));
            using var titleFont = new Font("Consolas", 11, FontStyle.Bold);
            using var titleBrush = new SolidBrush(Color.FromArgb(236, 72, 153));
            g.DrawString("verificare pictograme: " + icons.Count + " simboluri", titleFont, titleBrush, 8, 6);

            for (int i = 0; i < icons.Count; i++)
            {
                // Row-major placement: index 10 lands at x = (10 % 8) * 92 = 184, y = (10 / 8) *
                // 62 + 26 = 88.
                int x = (i % cols) * cw, y = (i / cols) * ch + 26;
                using var cell = new SolidBrush(Color.FromArgb(18, 25, 42));
                g.FillRectangle(cell, x + 1, y + 1, cw - 2, ch - 2);
                using var pen = new Pen(Color.FromArgb(40, 55, 85));
                g.DrawRectangle(pen, x + 1, y + 1, cw - 2, ch - 2);
                g.DrawString(icons[i].Value, glyphFont, glyphBrush, x + cw / 2 - 14, y + 6);
                g.DrawString(icons[i].Name, nameFont, nameBrush, x + 4, y + 36);
            }
            // Saved with a "00-" prefix so it sorts before the numbered form captures.
            img.Save(Path.Combine(_dir, "00-icons.png"), ImageFormat.Png);
        }

        // ── date ──────────────────────────────────────────────────────

        private static UserProfile Profile(string id, string name, string presence, string status) => new()
        {
            Id = id,
            UniqueId = id.Replace("user-", ""),
            DisplayName = name,
            StatusMessage = status,
            PresenceStatus = presence,
            MoodEmoji = presence == "online" ? "Fericit" : "",
            BirthDate = "1996-05-14",
            City = "Bucuresti", Country = "Romania", Hometown = "Ploiesti", ZipCode = "010203",
            RelationshipStatus = "single", LookingFor = "friendship", Occupation = "Programator",
            School = "Universitatea Politehnica", Pets = "o pisica",
            AboutMe = "Imi plac filmele vechi, cafeaua tare si plimbările seara. Caut oameni cu care sa ies la o bere fara sa fim preaseriousi.",
            Interests = new() { Music = "Rock, indie", Movies = "Comedii, thriller", Books = "Sci-fi",
                Games = "Tetris, Civilization", Hobbies = "Fotografie", Sports = "Fotbal, inot" },
            Favourites = new() { Song = "Highway to Hell - AC/DC", Movie = "Back to the Future", Book = "Dune",
                Drink = "Cafea neagra", Smoke = "Nu", Pet = "Pisici" }
        };

        /// <summary>
        /// Every conversation gets the same Id "conv-1", which matches the ConversationId of the
        /// archive messages, so the archive form links them.
        /// </summary>
        private static ConversationItem Conv(UserProfile buddy) => new()
        {
            Id = "conv-1", Type = "direct", Name = buddy.DisplayName, Theme = "space"
        };

        /// <summary>
        /// Timestamps are UTC strings in round-trip ("o") format, one and three hours old, so both
        /// stories are still recent.
        /// </summary>
        private static List<StoryItem> TestStories(UserProfile me, UserProfile friend) => new()
        {
            new StoryItem { Id = "s1", UserId = me.Id, Type = "text", Content = "Buna dimineata, Bubu!", CreatedAt = DateTime.UtcNow.AddHours(-1).ToString("o"), },
            new StoryItem { Id = "s2", UserId = friend.Id, Type = "image", Caption = "Dimineta langa fereastra", Background = "#1f2a4a", CreatedAt = DateTime.UtcNow.AddHours(-3).ToString("o"), },
        };

        /// <summary>
        /// Builds one post by `me` on the friend's wall, with one like and one comment, and one
        /// post by the friend on `me`'s wall with no likes or comments.
        /// </summary>
        private static List<WallPostItem> WallPosts(UserProfile me, UserProfile friend) => new()
        {
            new() { Id = "w1", WallOwnerId = friend.Id, AuthorId = me.Id, Content = "Weekendul trecut a fost pe munte. Recomand Sa recalcata dimineata.", Mood = "Munte",
                Likes = new List<string> { friend.Id },
                Comments = new List<WallCommentItem> { new() { Id = "c1", AuthorId = friend.Id, Content = "Unde anume?", CreatedAt = DateTime.UtcNow.ToString("o") } },
                CreatedAt = DateTime.UtcNow.AddHours(-6).ToString("o") },
            new() { Id = "w2", WallOwnerId = me.Id, AuthorId = friend.Id, Content = "Exameni de final s-au terminat. Liber pana duminica.", Mood = "Party",
                Likes = new List<string>(), Comments = new List<WallCommentItem>(),
                CreatedAt = DateTime.UtcNow.AddDays(-1).ToString("o") },
        };

        /// <summary>
        /// Five messages spread from three hours to five minutes ago, alternating senders, with one
        /// BUZZ text among them.
        /// </summary>
        private static List<MessageItem> TestArchiveMessages(UserProfile me, UserProfile buddy) => new()
        {
            new() { Id = "m1", ConversationId = "conv-1", SenderId = buddy.Id, Content = "Hei! Ai văzut noul update pentru Hey! Bubu?", CreatedAt = DateTime.UtcNow.AddHours(-3).ToString("o") },
            new() { Id = "m2", ConversationId = "conv-1", SenderId = me.Id, Content = "Da, tocmai l-am testat! Interfața nativă în C# WinForms este incredibil de rapidă și modernă.", CreatedAt = DateTime.UtcNow.AddHours(-2).ToString("o") },
            new() { Id = "m3", ConversationId = "conv-1", SenderId = buddy.Id, Content = "<BUZZ!!!>", CreatedAt = DateTime.UtcNow.AddMinutes(-45).ToString("o") },
            new() { Id = "m4", ConversationId = "conv-1", SenderId = buddy.Id, Content = "Nu uita să salvezi arhiva dacă avem nevoie de notițele de proiect!", CreatedAt = DateTime.UtcNow.AddMinutes(-30).ToString("o") },
            new() { Id = "m5", ConversationId = "conv-1", SenderId = me.Id, Content = "Am salvat-o deja prin butonul de Export text. Totul merge impecabil!", CreatedAt = DateTime.UtcNow.AddMinutes(-5).ToString("o") }
        };

        /// <summary>
        /// Writes test data into the dashboard's private fields by name. A field that does not
        /// exist is skipped without error, so a renamed field just leaves that part empty in the
        /// screenshot.
        /// </summary>
        private static void Seed(MainDashboardForm f, UserProfile me, List<UserProfile> profiles)
        {
            // formele reale au stare — le-o punem în câmpurile lor private
            void Try(string field, object value)
            {
                // `fi` is null when the field is missing; `fi?.SetValue` then does nothing, and
                // the catch covers a value whose type does not fit the field.
                var fi = typeof(MainDashboardForm).GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                try { fi?.SetValue(f, value); } catch { }
            }

            Try("_allProfiles", profiles);

            // --- Injectare date stories ---
            var stories = new List<StoryItem>
            {
                new()
                {
                    // All three stories are image stories with empty Content, created now and
                    // expiring in ten hours, for `me`, profiles[1] and profiles[2].
                    Id = "s1",
                    UserId = me.Id,
                    Type = "image",
                    Content = "",
                    CreatedAt = DateTime.UtcNow.ToString("o"),
                    ExpiresAt = DateTime.UtcNow.AddHours(10).ToString("o")
                },
                new()
                {
                    Id = "s2",
                    UserId = profiles[1].Id,
                    Type = "image",
                    Content = "",
                    CreatedAt = DateTime.UtcNow.ToString("o"),
                    ExpiresAt = DateTime.UtcNow.AddHours(10).ToString("o")
                },
                new()
                {
                    Id = "s3",
                    UserId = profiles[2].Id,
                    Type = "image",
                    Content = "",
                    CreatedAt = DateTime.UtcNow.ToString("o"),
                    ExpiresAt = DateTime.UtcNow.AddHours(10).ToString("o")
                }
            };
            Try("_stories", stories);
            
            // Setting `_stories` alone does not touch the StoryBar control, so the bar is read
            // from its private field and given the same list through SetData.
            var bar = typeof(MainDashboardForm).GetField("_storyBar", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as StoryBar;
            if (bar != null) bar.SetData(stories, profiles, me.Id);

            // Wall posts and the conversation list use profiles[1] as the friend, matching the
            // second story.
            Try("_wallPosts", WallPosts(me, profiles[1]));
            Try("_conversations", new List<ConversationItem> { Conv(profiles[1]) });
        }

        private static void SeedBuddy(BuddyListForm f, List<UserProfile> profiles)
        {
            // The field is set before RebuildDisplayList is called, since the rebuild reads
            // `_allProfiles`; a missing field or method is skipped silently.
            var fi = typeof(BuddyListForm).GetField("_allProfiles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            try { fi?.SetValue(f, profiles); } catch { }
            // lista afișată se reconstruiește din profilurile puse mai sus
            try { typeof(BuddyListForm).GetMethod("RebuildDisplayList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(f, null); } catch { }
        }

        /// <summary>
        /// Makes the client look signed in by setting its private current user and token. The `!`
        /// operators make a renamed field throw NullReferenceException, which leaves Run.
        /// </summary>
        private static void Inject(ApiClient api, UserProfile me)
        {
            typeof(ApiClient).GetField("_currentUser", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(api, me);
            typeof(ApiClient).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(api, "token-de-test");
        }

        /// <summary>
        /// Apelează OnLoad prin reflecție, ca să declanșeze evenimentul Load.
        /// </summary>
        private static void ForceLoad(Form f)
        {
            try
            {
                var onLoad = typeof(Form).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance);
                onLoad!.Invoke(f, new object[] { EventArgs.Empty });
            }
            catch { }
        }

        /// <summary>
        /// Depth-first, parent-first walk: each child is yielded and then all of its descendants,
        /// recursively, before its next sibling. The root itself is not included.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var x in All(c)) yield return x;
            }
        }
    }
}
