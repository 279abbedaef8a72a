/*
 * Runs a console check of reactions and read receipts against a live server, using the credentials
 * saved in SecureStore. The flow is: log in, sync, check that members expose last_read_at, mark
 * one conversation read, and sync again to confirm that the timestamp moved and nothing is unread.
 * It then toggles a 👍 on the newest message twice, syncing after each toggle, to confirm the
 * reaction count rises by one and then returns to where it started. Results go through the local
 * Check helper into shared pass/fail counters, and the exit code is 0 on success or skip and 1 on
 * any failure.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalriTro;

/// <summary>
/// Reactii + notificari verificate pe serverul real.
///
/// Nu atinge interfata.
///
/// Foloseste credentialele deja salvate in SecureStore (cele cu care
/// intri in aplicatie); conversatia/mesajul sunt luate de pe server,
/// nu hardcodate. Conventia e „trimite, confirma cu sync, fa opusul,
/// confirma iar": nu lasa nimic in urma (reactia adaugata e apoi
/// eliminata).
/// </summary>
public static class ReactionLiveSelfTest
{
    public static async Task<int> RunAsync(string baseUrl)
    {
        // Check captures these counters, so every check adds to the summary printed at each exit
        // point.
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

        Console.WriteLine("[reaction-live] server: " + baseUrl);
        // Missing credentials count as a skip, not a failure, so the method returns 0.
        if (!SecureStore.TryLoad(out var email, out var password)
            || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            Console.WriteLine("  SKIP nu exista credențiale salvate pe acest calculator");
            Console.WriteLine($"[reaction-live] {pass} pass / {fail} fail");
            return 0;
        }

        var api = new ApiClient(baseUrl);

        // --- autentificarea insasi ---------------------------------
        var (ok, message, _) = await api.LoginAsync(email, password);
        Check("autentificare pe serverul real", ok, "server a zis: " + message);
        // A failed login stops the run with exit code 1, and no later server call is attempted.
        if (!ok) { Console.WriteLine($"[reaction-live] {pass} pass / {fail} fail"); return 1; }

        // --- last_read_at apare in sync -----------------
        var sync = await api.SyncAsync();
        if (sync?.Conversations != null && sync.Conversations.Count > 0)
        {
            // Counts conversations where at least one member has LastReadAt, e.g. 3 of 5
            // conversations gives "3/5".
            int withRead = sync.Conversations.Count(c => c.Members != null && c.Members.Any(m => m.LastReadAt.HasValue));
            Check("sync expune last_read_at (prima piesa pentru notificari)",
                withRead > 0,
                "niciun membru nu are last_read_at — contorul de necitite ar necesita modificare pe server");
            Console.WriteLine($"  info  {withRead}/{sync.Conversations.Count} conversatii cu last_read_at");
        }
        else
        {
            Console.WriteLine("  info  nu exista conversatii pe server, nu verific last_read_at");
        }

        // --- mesajul tinta -----------------------------------------
        if (sync?.Messages == null || sync.Messages.Count == 0)
        {
            Console.WriteLine("  SKIP nu exista niciun mesaj de test pe server");
            Console.WriteLine($"[reaction-live] {pass} pass / {fail} fail");
            return 0;
        }
        // If there is no current user, both ids fall back to the empty string.
        var myId = api.CurrentUser?.Id ?? "";
        var myUniq = api.CurrentUser?.UniqueId ?? "";
        // A member is "me" when its UserId equals either the current user's Id or UniqueId,
        // ignoring case.
        bool amMember(ConversationMember m) =>
            m.UserId.Equals(myId, StringComparison.OrdinalIgnoreCase)
            || m.UserId.Equals(myUniq, StringComparison.OrdinalIgnoreCase);
        // Only a conversation where my own member row already has LastReadAt is usable, because
        // the receipt check compares against that earlier value.
        var tintaConv = sync.Conversations?.FirstOrDefault(c => c.Members != null
            && c.Members.Any(m => amMember(m)
                && m.LastReadAt != null));
        if (tintaConv == null)
        {
            Console.WriteLine("  info  nicio conversatie cu last_read_at in care sa fiu membru");
        }
        if (tintaConv != null)
        {
            Console.WriteLine($"  info  eu sunt: id={api.CurrentUser?.Id} uniq={api.CurrentUser?.UniqueId}");
            foreach (var m in tintaConv.Members)
                Console.WriteLine($"  info  membru: user_id={m.UserId}"
                    + (m.Profile != null ? $" (profil {m.Profile.UniqueId})" : ""));
            // This cannot throw, because tintaConv was chosen with the same predicate.
            var mine = tintaConv.Members.First(m => amMember(m) && m.LastReadAt.HasValue);
            var before = mine.LastReadAt!.Value;
            // --- READ_RECEIPT --------------------------
            bool readOk = await api.MarkConversationReadAsync(tintaConv.Id, mine.UserId);
            Check("serverul confirma READ_RECEIPT", readOk, "serverul a refuzat");
            // Prints whatever Caught collected during the receipt call, then resets it so later
            // output does not repeat it.
            foreach (var (what, detail) in Caught.All) Console.WriteLine($"         motiv: {what} -> {detail}");
            Caught.Reset();
            await Task.Delay(800);
            var after = await api.SyncAsync();
            // My own member row, so the time is compared with my own earlier value.
            var moved = after?.Conversations?.FirstOrDefault(c => c.Id == tintaConv.Id)?.Members?
                            .FirstOrDefault(m => amMember(m) && m.LastReadAt.HasValue)?.LastReadAt;
            // The comparison is strict, so an unchanged timestamp fails, and so does a missing row
            // (moved is null).
            Check("READ_RECEIPT misca last_read_at pe server",
                moved.HasValue && moved.Value > before, $"inainte {before:O}, dupa {moved:O}");
            // dupa READ_RECEIPT niciun mesaj in aceasta conversatie nu e
            // mai nou decat last_read_at → contorul de necitite e 0.
            int unread = CountUnread(after, tintaConv.Id, mine.UserId);
            Check("dupa citire, conversatia nu mai are necitite",
                unread == 0, "ar mai fi ramas ceva necitit");
        }

        // mesajul tinta: cel mai recent mesaj dupa created_at
        var target = sync.Messages.OrderBy(m => m.CreatedAt).Last();
        Check("mesajul tinta are un id de la server", !string.IsNullOrEmpty(target.Id), "id gol");
        // The baseline comes from the first sync and is compared after each toggle.
        int reactBefore = target.Reactions?.Count ?? 0;

        // --- ADD_REACTION --------------------------------
        bool addOk = await api.ToggleReactionAsync(target.Id, "👍");
        Check("serverul accepta ADD_REACTION", addOk, "a refuzat cererea");
        var afterAdd = await api.SyncAsync();
        var tAdd = afterAdd?.Messages?.FirstOrDefault(m => m.Id == target.Id);
        int reactAfter = tAdd?.Reactions?.Count ?? 0;
        // For example, 2 reactions before the add must become 3.
        Check("serverul a pastrat reactia", reactAfter == reactBefore + 1,
            $"era {reactBefore}, a devenit {reactAfter}");
        Check("reactia are emoji-ul trimis", tAdd?.Reactions?.Any(r => r.Emoji == "👍") == true,
            "emoji-ul nu s-a regasit");
        // Only CurrentUser.Id is matched here, not UniqueId.
        Check("reactia poarta id-ul meu", tAdd?.Reactions?.Any(r => r.UserId == api.CurrentUser?.Id) == true,
            "user_id nu se potriveste");

        // --- REMOVE_REACTION -----------------------------
        bool delOk = await api.ToggleReactionAsync(target.Id, "👍");
        Check("serverul accepta eliminarea", delOk, "a refuzat cererea");
        var afterDel = await api.SyncAsync();
        var tDel = afterDel?.Messages?.FirstOrDefault(m => m.Id == target.Id);
        int reactFinal = tDel?.Reactions?.Count ?? 0;
        // Returning to the baseline count means the run leaves the message as it found it.
        Check("reactia a fost eliminata", reactFinal == reactBefore,
            $"era {reactBefore}, a ramas {reactFinal}");

        Console.WriteLine($"[reaction-live] {pass} pass / {fail} fail");
        return fail == 0 ? 0 : 1;
    }

    /// Numarul de mesaje fara citire dintr-o conversatie, in raport cu
    /// last_read_at al membrului meu (userId), fara mesajele
    /// trimise chiar de mine.
    private static int CountUnread(SyncResponse sync, string convId, string userId)
    {
        // Returns the number of messages from others created strictly after my LastReadAt in the
        // given conversation.
        var conv = sync?.Conversations?.FirstOrDefault(c => c.Id == convId);
        var mine = conv?.Members?.FirstOrDefault(m => m.UserId == userId && m.LastReadAt != null);
        // A missing conversation or member row, or a member without LastReadAt, gives 0 unread.
        if (conv == null || mine == null || sync == null) return 0;
        int n = 0;
        foreach (var m in sync.Messages)
        {
            if (m.ConversationId != convId) continue;
            // My own messages never count as unread.
            if (m.SenderId == mine.UserId) continue;
            // Timestamps that do not parse are skipped instead of being counted.
            if (!DateTime.TryParse(m.CreatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var created)) continue;
            // Strict comparison: with a read time of 10:00, messages from others at 09:59, 10:00
            // and 10:01 give 1 unread.
            if (mine.LastReadAt!.Value < created) n++;
        }
        return n;
    }
}
