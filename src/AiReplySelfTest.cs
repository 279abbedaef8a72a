using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalriTro;

/// <summary>
/// Raspunsul asistentului AI, verificat pe serverul real.
///
/// Nu atinge interfata. Intreaba exact ca TriggerAiReply din chat
/// (intrebarea + istoric format doar din ea), cu credentialele salvate
/// in SecureStore. Raspunsul nu e salvat in nicio conversatie, ca sa
/// nu ramana nimic in urma.
/// </summary>
public static class AiReplySelfTest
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
            Console.WriteLine($"[ai-selftest] {pass} pass / {fail} fail");
            return fail == 0 ? 0 : 1;
        }

        Console.WriteLine("[ai-selftest] server: " + baseUrl);

        // --- regulile AiAnswer: exact unul dintre Text si Error ------
        var good = ApiClient.AiAnswer.Success("x");
        Check("Success are Ok, textul si nicio eroare", good.Ok && good.Text == "x" && good.Error == null, good.ToString());
        var bad = ApiClient.AiAnswer.Fail("e");
        Check("Fail are eroarea si niciun text", !bad.Ok && bad.Text == null && bad.Error == "e", bad.ToString());

        if (!SecureStore.TryLoad(out var bubuId, out var password)
            || string.IsNullOrEmpty(bubuId) || string.IsNullOrEmpty(password))
        {
            Console.WriteLine("  SKIP nu exista credențiale salvate pe acest calculator");
            return Done();
        }

        var api = new ApiClient(baseUrl);
        var (ok, message, _) = await api.LoginAsync(bubuId, password);
        Check("autentificare pe serverul real", ok, "server a zis: " + message);
        if (!ok) return Done();

        // --- intrebarea, ca in TriggerAiReply -------------------------
        const string prompt = "Salut! Ce poți face pentru mine?";
        var answer = await api.AskAiAsync(prompt, new List<string> { prompt });
        Check("asistentul raspunde cu text", answer.Ok && !string.IsNullOrWhiteSpace(answer.Text), "eroare: " + answer.Error);
        Console.WriteLine("  info  raspuns: " + (answer.Ok ? answer.Text : answer.Error));

        // --- fara sesiune: o eroare de afisat, nu o exceptie -----------
        try
        {
            var anon = await new ApiClient(baseUrl).AskAiAsync(prompt, new List<string> { prompt });
            Check("fara sesiune: eroare, fara text", !anon.Ok && anon.Text == null && !string.IsNullOrWhiteSpace(anon.Error),
                $"Ok={anon.Ok}, Text={anon.Text}");
            Console.WriteLine("  info  fara sesiune: " + anon.Error);
        }
        catch (Exception ex)
        {
            Check("fara sesiune: eroare, fara text", false, "a aruncat " + ex.GetType().Name + ": " + ex.Message);
        }

        return Done();
    }
}
