using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalriTro;

/// <summary>
/// Drumul unui utilizator, verificat pe serverul real.
///
/// Nu atinge interfata. Foloseste credentialele salvate in SecureStore,
/// ca ReactionLiveSelfTest, si aceeasi conventie: „trimite, confirma cu
/// sync, fa opusul, confirma iar" — prezenta, mesajul de absenta,
/// reactia, postarea pe perete (cu like si comentariu), povestea si
/// emoticonul propriu sunt puse inapoi cum erau. Mesajele de chat nu se
/// pot sterge, deci nu se trimite niciunul; fisierul urcat ramane pe
/// server (nu exista stergere de upload).
/// </summary>
public static class EndToEndLive
{
    /// <summary>
    /// Returns 0 when everything passed or the run was skipped for lack of saved credentials, and 1
    /// on a failed login or any failed check.
    /// </summary>
    public static async Task<int> RunAsync(string baseUrl)
    {
        int pass = 0, fail = 0;
        void Check(string what, bool good, string detail = "")
        {
            if (good)
            {
                pass++;
                Console.WriteLine("  OK   " + what);
            }
            else
            {
                fail++;
                Console.WriteLine("  FAIL " + what + " - " + detail);
            }
        }
        int Done()
        {
            Console.WriteLine($"[e2e] {pass} pass / {fail} fail");
            return fail == 0 ? 0 : 1;
        }

        Console.WriteLine("[e2e] server: " + baseUrl);
        if (!SecureStore.TryLoad(out var bubuId, out var password)
            || string.IsNullOrEmpty(bubuId) || string.IsNullOrEmpty(password))
        {
            Console.WriteLine("  SKIP nu exista credențiale salvate pe acest calculator");
            return Done();
        }

        var api = new ApiClient(baseUrl);

        // --- autentificarea ------------------------------------------
        var (ok, message, _) = await api.LoginAsync(bubuId, password);
        Check("autentificare pe serverul real", ok, "server a zis: " + message);
        if (!ok || api.CurrentUser == null) return Done();
        var me = api.CurrentUser;
        string stamp = Guid.NewGuid().ToString("N")[..8];

        // --- sync ------------------------------------------------------
        var sync = await api.SyncAsync();
        Check("sync raspunde", sync != null, "sync a intors null");
        if (sync == null) return Done();
        var myProfile = sync.Profiles.FirstOrDefault(p => p.Id == me.Id);
        Check("sync contine profilul meu", myProfile != null, "profilul " + me.Id + " lipseste");
        Console.WriteLine($"  info  {sync.Profiles.Count} profiluri, {sync.Conversations.Count} conversatii, {sync.Messages.Count} mesaje");

        // --- prezenta: schimbata, confirmata, pusa la loc --------------
        string oldStatus = myProfile?.PresenceStatus ?? "online";
        string oldStatusMsg = myProfile?.StatusMessage ?? "";
        string newStatus = oldStatus == "busy" ? "away" : "busy";
        string newStatusMsg = "e2e " + stamp;
        Check("serverul accepta UPDATE_PRESENCE", await api.UpdatePresenceAsync(newStatus, newStatusMsg), "a refuzat cererea");
        var p1 = (await api.SyncAsync())?.Profiles.FirstOrDefault(p => p.Id == me.Id);
        Check("sync arata prezenta noua", p1?.PresenceStatus == newStatus && p1.StatusMessage == newStatusMsg,
            $"am trimis {newStatus}/{newStatusMsg}, am primit {p1?.PresenceStatus}/{p1?.StatusMessage}");
        Check("prezenta pusa la loc", await api.UpdatePresenceAsync(oldStatus, oldStatusMsg), "a refuzat cererea");
        var p2 = (await api.SyncAsync())?.Profiles.FirstOrDefault(p => p.Id == me.Id);
        Check("sync arata prezenta de la inceput", p2?.PresenceStatus == oldStatus && p2.StatusMessage == oldStatusMsg,
            $"era {oldStatus}/{oldStatusMsg}, a ramas {p2?.PresenceStatus}/{p2?.StatusMessage}");

        // --- mesajul de absenta ---------------------------------------
        var (oldAway, oldPer) = await api.GetAwayMessageAsync(me.Id, me.Id);
        string newAway = "Revin imediat (e2e " + stamp + ")";
        Check("serverul accepta AWAY_MESSAGE_SET", await api.SetAwayMessageAsync(newAway, oldPer), "a refuzat cererea");
        var (readAway, _) = await api.GetAwayMessageAsync(me.Id, me.Id);
        Check("mesajul de absenta se citeste inapoi", readAway == newAway, $"am citit „{readAway}”");
        Check("mesajul de absenta pus la loc", await api.SetAwayMessageAsync(oldAway, oldPer), "a refuzat cererea");
        var (backAway, backPer) = await api.GetAwayMessageAsync(me.Id, me.Id);
        Check("mesajul de absenta e cel de la inceput", backAway == oldAway && backPer.Count == oldPer.Count,
            $"era „{oldAway}”, a ramas „{backAway}”");

        // --- reactia pe cel mai nou mesaj -----------------------------
        var target = sync.Messages.OrderBy(m => m.CreatedAt).LastOrDefault();
        if (target == null)
        {
            Console.WriteLine("  SKIP nu exista niciun mesaj pe server, nu verific reactia");
        }
        else
        {
            const string emoji = "🎉";
            bool Mine(MessageItem? m) => m?.Reactions?.Any(r => r.UserId == me.Id && r.Emoji == emoji) == true;
            bool hadBefore = Mine(target);
            Check("serverul accepta ADD_REACTION", await api.ToggleReactionAsync(target.Id, emoji), "a refuzat cererea");
            var r1 = (await api.SyncAsync())?.Messages.FirstOrDefault(m => m.Id == target.Id);
            Check("sync arata reactia schimbata", Mine(r1) != hadBefore, "reactia nu s-a schimbat");
            Check("reactia pusa la loc", await api.ToggleReactionAsync(target.Id, emoji), "a refuzat cererea");
            var r2 = (await api.SyncAsync())?.Messages.FirstOrDefault(m => m.Id == target.Id);
            Check("sync arata reactia de la inceput", Mine(r2) == hadBefore, "reactia a ramas schimbata");
        }

        // --- peretele: postare, like, comentariu, stergere -------------
        string postText = "Postare de test e2e " + stamp;
        Check("serverul accepta WALL_POST_CREATE", await api.AddWallPostAsync(me.Id, postText), "a refuzat cererea");
        WallPostItem? FindPost(SyncResponse? s) => s?.WallPosts.FirstOrDefault(w => w.AuthorId == me.Id && w.Content == postText);
        var post = FindPost(await api.SyncAsync());
        Check("sync arata postarea", post != null, "postarea nu s-a regasit");
        if (post != null)
        {
            Check("serverul accepta WALL_LIKE", await api.ToggleWallLikeAsync(post.Id), "a refuzat cererea");
            Check("sync arata like-ul meu", FindPost(await api.SyncAsync())?.Likes.Contains(me.Id) == true, "like-ul lipseste");
            Check("like-ul retras", await api.ToggleWallLikeAsync(post.Id), "a refuzat cererea");
            Check("sync arata like-ul retras", FindPost(await api.SyncAsync())?.Likes.Contains(me.Id) == false, "like-ul a ramas");

            string commentText = "Comentariu e2e " + stamp;
            Check("serverul accepta WALL_COMMENT_ADD", await api.AddWallCommentAsync(post.Id, commentText), "a refuzat cererea");
            var comment = FindPost(await api.SyncAsync())?.Comments.FirstOrDefault(c => c.AuthorId == me.Id && c.Content == commentText);
            Check("sync arata comentariul", comment != null, "comentariul nu s-a regasit");
            if (comment != null)
            {
                Check("serverul accepta WALL_COMMENT_DELETE", await api.DeleteWallCommentAsync(post.Id, comment.Id), "a refuzat cererea");
                Check("sync arata comentariul sters",
                    FindPost(await api.SyncAsync())?.Comments.Any(c => c.Id == comment.Id) == false, "comentariul a ramas");
            }

            Check("serverul accepta WALL_POST_DELETE", await api.DeleteWallPostAsync(post.Id), "a refuzat cererea");
            Check("sync arata postarea stearsa", FindPost(await api.SyncAsync()) == null, "postarea a ramas");
        }

        // --- povestea: creata, vazuta in sync, stearsa -----------------
        string storyText = "Poveste e2e " + stamp;
        Check("serverul accepta STORY_CREATE", await api.CreateStoryAsync("text", storyText, "#1E3A5F"), "a refuzat cererea");
        var story = (await api.SyncAsync())?.Stories.FirstOrDefault(s => s.UserId == me.Id && s.Content == storyText);
        Check("sync arata povestea", story != null, "povestea nu s-a regasit");
        if (story != null)
        {
            Check("serverul accepta STORY_DELETE", await api.DeleteStoryAsync(story.Id), "a refuzat cererea");
            Check("sync arata povestea stearsa",
                (await api.SyncAsync())?.Stories.Any(s => s.Id == story.Id) == false, "povestea a ramas");
        }

        // --- upload + emoticon propriu ---------------------------------
        string path = Path.Combine(Path.GetTempPath(), $"e2e-{stamp}.png");
        try
        {
            using (var bmp = new Bitmap(24, 24))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Orange);
                bmp.Save(path, ImageFormat.Png);
            }
            var (uok, url, uerr) = await api.UploadFileAsync(path);
            Check("upload-ul unei imagini", uok && url.Length > 0, uerr);
            if (uok && url.Length > 0)
            {
                // The uploaded file is fetched back without a token, as the other clients load it.
                string full = url.StartsWith("/") ? baseUrl.TrimEnd('/') + url : url;
                byte[] got = Array.Empty<byte>();
                try { using var http = new HttpClient(); got = await http.GetByteArrayAsync(full); }
                catch (Exception ex) { Console.WriteLine("  info  descarcare: " + ex.Message); }
                Check("fisierul urcat se descarca identic", got.SequenceEqual(File.ReadAllBytes(path)),
                    $"am primit {got.Length} octeti de la {full}");

                string shortcut = ":e2e" + stamp + ":";
                Check("serverul accepta CUSTOM_EMOTICON_ADD", await api.AddCustomEmoticonAsync(shortcut, url), "a refuzat cererea");
                var emo = (await api.SyncAsync())?.CustomEmoticons.FirstOrDefault(e => e.UserId == me.Id && e.Shortcut == shortcut);
                Check("sync arata emoticonul", emo != null && emo.ImageUrl == url, "emoticonul nu s-a regasit");
                if (emo != null)
                {
                    Check("serverul accepta CUSTOM_EMOTICON_DELETE", await api.DeleteCustomEmoticonAsync(emo.Id), "a refuzat cererea");
                    Check("sync arata emoticonul sters",
                        (await api.SyncAsync())?.CustomEmoticons.Any(e => e.Id == emo.Id) == false, "emoticonul a ramas");
                }
            }
        }
        finally
        {
            try { File.Delete(path); } catch (Exception ex) { Caught.Note("EndToEndLive.cs:tmp", ex); }
        }

        return Done();
    }
}
