/*
 * Writes a three-second synthetic WAV file to the temp folder and prints the multipart
 * Content-Type that .NET generates. It then logs in, or registers and logs in a fresh account, and
 * uploads the file through ApiClient. It returns 0 when the upload succeeds, 1 when it fails, and
 * 2 when the test file cannot be written.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace GalriTro;

// Test direct al căii de upload (aceeași cale ca mesajul vocal).
// Fără user/pass folosește cont nou.
internal static class UploadSelfTest
{
    public static async Task<int> RunAsync(string baseUrl, string user = "", string pass = "")
    {
        Console.WriteLine("=== TEST UPLOAD (aceeasi cale ca mesajul vocal) ===");
        Console.WriteLine($"server: {baseUrl}");

        string path = Path.Combine(Path.GetTempPath(), $"callatec-{Guid.NewGuid():N}.wav");
        try
        {
            // 96000 bytes of 16-bit mono PCM at 16000 Hz is 48000 samples, which is 3 seconds of
            // audio.
            var pcm = new byte[96000];
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                // The phase comes from the byte offset. The amplitude of 4000 stays well inside
                // the short range, and each sample is stored low byte first.
                short v = (short)(Math.Sin(i / 40.0) * 4000);
                pcm[i] = (byte)(v & 0xFF); pcm[i + 1] = (byte)((v >> 8) & 0xFF);
            }
            // This is a 44-byte RIFF/WAVE header. The RIFF size is 36 plus the data length, the
            // fmt chunk size is 16, the format is 1 (PCM) with 1 channel at 16000 Hz, the byte
            // rate is 16000 * 2 = 32000, the block align is 2 and there are 16 bits per sample.
            var hdr = new byte[44];
            Encoding.ASCII.GetBytes("RIFF").CopyTo(hdr, 0);
            BitConverter.GetBytes(36 + pcm.Length).CopyTo(hdr, 4);
            Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(hdr, 8);
            BitConverter.GetBytes((short)16).CopyTo(hdr, 16);
            BitConverter.GetBytes((short)1).CopyTo(hdr, 20);
            BitConverter.GetBytes((short)1).CopyTo(hdr, 22);
            BitConverter.GetBytes(16000).CopyTo(hdr, 24);
            BitConverter.GetBytes(16000 * 2).CopyTo(hdr, 28);
            BitConverter.GetBytes((short)2).CopyTo(hdr, 32);
            BitConverter.GetBytes((short)16).CopyTo(hdr, 34);
            Encoding.ASCII.GetBytes("data").CopyTo(hdr, 36);
            BitConverter.GetBytes(pcm.Length).CopyTo(hdr, 40);
            File.WriteAllBytes(path, hdr.Concat(pcm).ToArray());
            Console.WriteLine($"fisier: {new FileInfo(path).Length} octeti, {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"nu pot crea fisierul de test: {ex.Message}");
            return 2;
        }

        var api = new ApiClient(baseUrl);

        // Content-Type real: MultipartFormDataContent adaugă automat boundary=\"...\"
        using (var probe = new MultipartFormDataContent())
        using (var fs = File.OpenRead(path))
        {
            var sc = new StreamContent(fs);
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            probe.Add(sc, "file", Path.GetFileName(path));
            // The probe content is never sent. It only exposes the generated boundary, so the
            // output shows whether the boundary is quoted.
            var ct = probe.Headers.ContentType;
            Console.WriteLine($"Content-Type trimis de .NET: {ct}");
            Console.WriteLine($"  boundary: {ct?.Parameters?.FirstOrDefault(p => string.Equals(p.Name, "boundary", StringComparison.OrdinalIgnoreCase))?.Value}");
            Console.WriteLine($"  contine ghilimele: {ct?.ToString()?.Contains("boundary=\"") == true}");
        }

        bool logged = false;
        if (user.Length > 0)
        {
            var (ok, err, _) = await api.LoginAsync(user, pass);
            Console.WriteLine($"login ({user}): {(ok ? "ok" : err)}");
            logged = ok;
        }
        // A failed login with the given credentials falls through to a new account.
        if (!logged)
        {
            string u = "up" + Guid.NewGuid().ToString("N")[..8];
            var (ok, err, _, _) = await api.RegisterAsync(u, u, $"{u}@test.local", "Parola123!");
            Console.WriteLine($"cont nou: {u} -> {(ok ? "creat" : err)}");
            if (ok)
            {
                var (lok, lerr, _) = await api.LoginAsync(u, "Parola123!");
                Console.WriteLine($"login: {(lok ? "ok" : lerr)}");
            }
        }

        // If registration failed, the upload still runs, without any login on this client.
        var (uok, url, uerr) = await api.UploadFileAsync(path);
        Console.WriteLine();
        Console.WriteLine($"rezultat: {(uok ? "OK" : "ESUAT")}");
        if (uok) Console.WriteLine($"url: {url}");
        else Console.WriteLine($"motiv: {uerr}");

        // Cleanup errors are swallowed, so they never change the exit code.
        try { File.Delete(path); } catch { }
        return uok ? 0 : 1;
    }
}
