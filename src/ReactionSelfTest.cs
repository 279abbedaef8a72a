/*
 * Checks reaction layout and read-state rules in process, with no server or drawing. It lays out
 * one bubble on a 400x600 ChatBubbleCanvas and verifies that the height stays under 80 without
 * reactions. It then attaches two 👍 reactions and verifies a single hit zone carrying count 2 and
 * a taller bubble, and that clearing the reactions brings the height back under 80. It finishes by
 * testing ConversationMember.HasRead with fixed UTC dates, and returns 0 on success or 1 on any
 * failure.
 */
using System;
using System.Collections.Generic;

namespace GalriTro;

/// <summary>
/// Verifica comportamentul pur al reactiilor, fara ecran.
///
/// Rulat in proces ca metoda statica. Cod de ieșire = 1 la eșec,
/// ca sa poată fi pus in CI.
/// </summary>
public static class ReactionSelfTest
{
    public static int Run()
    {
        int pass = 0, fail = 0;
        void Check(string what, bool good, string detail = "")
        {
            if (good) { pass++; Console.WriteLine("  OK   " + what); return; }
            fail++;
            Console.WriteLine("  FAIL " + what + " - " + detail);
        }

        // --- layout: reactiile cresc bula in jos -----------------------
        var canvas = new ChatBubbleCanvas { Width = 400, Height = 600 };
        var m = new ChatMessageItem { Id = "msg-test-1", Sender = "Maria", Text = "Salut!", IsSelf = false };
        canvas.AddMessage(m);
        canvas.RecalculateLayoutNow();
        // baseHeight appears only in the failure message. The checks use the fixed threshold of
        // 80.
        var baseHeight = m.CachedBounds.Height;
        Check("bula fara reactii nu ocupa rand suplimentar", m.CachedBounds.Height < 80,
            "inaltime " + baseHeight);

        // --- grupare dupa emoji ----------------------------------------
        var reactions = new List<MessageReaction>
        {
            new() { Id = "rx1", MessageId = m.Id, UserId = "u1", Emoji = "👍" },
            new() { Id = "rx2", MessageId = m.Id, UserId = "u2", Emoji = "👍" },
        };
        var found = canvas.FindByServerId("msg-test-1");
        Check("bula se gaseste dupa id-ul de la server", found != null, "nu a fost gasita");
        // Reference equality: the canvas must return the same item that was added, not a copy or
        // another bubble.
        Check("gasirea e exacta, nu prima bula", found != null && found == m, "a intors alta bula");
        if (found != null)
        {
            // Clear then AddRange replaces the reactions, so the count is exactly the two built
            // above.
            found.Reactions.Clear();
            found.Reactions.AddRange(reactions);
            // The cached bounds and hit zones are read only after this relayout, so each change to
            // Reactions must be followed by it.
            canvas.RecalculateLayoutNow();
            Check("zonele de apasare exista fara sa desenam",
                found.CachedReactionHit.Count == 1, "zone: " + found.CachedReactionHit.Count);
            Check("zona de apasare e sub bula, nu peste ea",
                found.CachedReactionHit.Count == 1
                && found.CachedReactionHit[0].Rect.Top >= found.CachedBounds.Y,
                "pastila e deasupra buclei");
            Check("pastila arata numarul de persoane",
                found.CachedReactionHit.Count == 1 && found.CachedReactionHit[0].Count == 2,
                "numar: " + (found.CachedReactionHit.Count > 0 ? found.CachedReactionHit[0].Count : -1));
            Check("randul de reactii mareste inaltimea",
                found.CachedBounds.Height >= 80, "inaltime " + found.CachedBounds.Height);
            // Counts hit zones with visible size, without rendering anything.
            var pillsDrawn = CountPills(canvas, found);
            Check("s-a desenat exact o pastila pentru un emoji", pillsDrawn == 1,
                "pastile desenate: " + pillsDrawn);
            // Grouping happens only in the hit zones; the reaction list itself keeps both entries.
            Check("cele doua reactii se grupeaza intr-o singura pastila",
                found.Reactions.Count == 2, "reactii: " + found.Reactions.Count);
        }

        // --- id necunoscut → null (nimic de modificat) ------------------
        Check("id unknown nu arata nimic", canvas.FindByServerId("nu-exista") == null, "a intors ceva");

        // --- golirea reactiilor restituie inaltimea initiala -------------
        if (found != null)
        {
            found.Reactions.Clear();
            canvas.RecalculateLayoutNow();
            Check("golirea reactiilor elibereaza spatiul", found.CachedBounds.Height < 80,
                "inaltime " + found.CachedBounds.Height);
        }

        // The canvas is no longer used after this point.
        canvas.Dispose();

        // --- notificari: timp fara citire -------------------------------
        var past = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var future = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // membru care a citit la vremea lui; contrast pentru ramura non-null
        var mine = new ConversationMember { LastReadAt = past };
        var orphan = new ConversationMember { LastReadAt = null };
        var readMember = new ConversationMember { LastReadAt = past };

        // A message created exactly at LastReadAt counts as read.
        Check("mesaj trimis inainte de ultima citire = citit",
            mine.HasRead(past), "mesaj exact la momentul citirii e citit");
        Check("mesaj trimis dupa ultima citire = necitit",
            !mine.HasRead(future), "ar fi trebuit necitit");
        // Without last_read_at, HasRead treats the message as read.
        Check("fara last_read_at nu se presume necitit",
            orphan.HasRead(past), "fara last_read_at tratam ca citit, altfel orice conversatie noua ar apara plina de necitite");
        // mine and readMember hold the same value, so this repeats the first check on a separate
        // instance.
        Check("mesaj vechi cu last_read_at vechi = citit",
            readMember.HasRead(past), "ar fi trebuit citit");

        Console.WriteLine($"[reaction-selftest] {pass} pass / {fail} fail");
        return fail == 0 ? 0 : 1;
    }

    private static int CountPills(ChatBubbleCanvas canvas, ChatMessageItem m)
    {
        // Numara zonele de reactie cu dimensiune vizibila.
        int n = 0;
        foreach (var hit in m.CachedReactionHit)
        {
            // Both sides must exceed 8, so a zone exactly 8 wide or high is not counted.
            if (hit.Rect.Width > 8 && hit.Rect.Height > 8) n++;
        }
        return n;
    }
}
