/*
 * Runs a one-shot microphone check and returns an exit code: 0 when nothing failed, 1 otherwise.
 * Run reads the desktop-app privacy setting from the current user's registry. It then probes every
 * winmm input in four formats and every active WASAPI capture endpoint, and lists all capture and
 * render endpoints. Each output line goes through Line, which prints it and appends it to the
 * shared Report; Fail also sets the shared _failed flag. Finish must come last, because it saves
 * Report, shows it in a message box and turns _failed into the exit code.
 */
using System.Text;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GalriTro;

/// <summary>
/// Diagnostic pentru microfon.
///
/// Adevarul e separat in doua dimensiuni:
///   - Windows (microphone consent store, CapabilityAccessManager)
///     spune daca app-ului ii e permis sa acceseze hardware,
///   - winmm / WASAPI spun daca driver-ul poate deschide streamul.
///
/// Le testam pe rand si tiparim eroarea exacta.
/// </summary>
internal static class MicDiagnostic
{
    private const string ConsentPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>
    /// Static and never cleared, so a second Run in the same process would save and show the lines
    /// of both runs; _failed likewise stays set.
    /// </summary>
    private static readonly StringBuilder Report = new();
    /// <summary>
    /// Set by Fail and by every failed probe, so one failing format is enough for exit code 1 even
    /// when the verdict says the microphone works.
    /// </summary>
    private static bool _failed;

    private static void Line(string text = "")
    {
        Report.AppendLine(text);
        Console.WriteLine(text);
    }

    private static void Fail(string text)
    {
        _failed = true;
        Line(text);
    }

    public static int Run()
    {
        Line("=== DIAGNOSTIC MICROFON ===");
        Line();

        // -- 1. Windows microphone consent ----------------------------------
        Line("  [1] Confidentialitate Windows");
        // ReadConsent returns null for a missing key or value or for a failed read, so the
        // placeholder is printed instead of a blank.
        var global = ReadConsent(ConsentPath) ?? "(nedeclarat)";
        var nonPackaged = ReadConsent(ConsentPath + @"\NonPackaged") ?? "(nedeclarat)";
        Line($"      aplicatii Store ......... {global}");
        Line($"      aplicatii desktop ...... {nonPackaged}");

        // Only an explicit Deny for desktop apps, trimmed and compared case-insensitively, ends
        // the run early; the Store value is only printed.
        if (nonPackaged.Trim().Equals("Deny", StringComparison.OrdinalIgnoreCase))
        {
            Fail("      BLOCAT: Windows refuza microfonul pentru aplicatiile desktop.");
            Line();
            Line("  REPARA: Settings > Privacy & security > Microphone >");
            Line("          \"Let desktop apps access your microphone\" = ON.");
            Line("          Daca e deja ON, comuta-l OFF, apoi ON.");
            Line("          Apoi repornește PC-ul (baza interna a Windows tine vechea valoare).");
            // The early exit skips every device probe, and since Fail has just run, Finish returns
            // 1.
            return Finish();
        }
        Line("      (nu e blocat de confidentialitate)");
        Line();

        // -- 2. winmm WaveIn: format-by-format, with the real error --------
        Line("  [2] Captare clasica (winmm)");
        int count;
        // On an enumeration error count is forced to 0, so no winmm device is probed and none
        // counts toward the verdict.
        try { count = WaveIn.DeviceCount; }
        catch (Exception ex) { Fail($"      nu pot enumera: {ex.Message}"); count = 0; }
        Line($"      intrari: {count}");

        var anyWorks = false;
        for (var i = 0; i < count; i++)
        {
            string name;
            try { name = WaveIn.GetCapabilities(i).ProductName; }
            catch { name = "?"; }
            Line($"      IN[{i}] {name}");

            // Each device gets four 16-bit probes: 16000 and 48000 Hz, each in mono and stereo, so
            // two inputs give eight result lines.
            foreach (var rate in new[] { 16000, 48000 })
                foreach (var ch in new[] { 1, 2 })
                {
                    var format = new WaveFormat(rate, 16, ch);
                    string result;
                    bool ok;
                    try
                    {
                        using var probe = new WaveInEvent
                        {
                            WaveFormat = format,
                            DeviceNumber = i,
                            BufferMilliseconds = 100
                        };
                        // Starting and stopping at once only shows that the device opens in this
                        // format; no audio is read.
                        probe.StartRecording();
                        probe.StopRecording();
                        ok = true;
                        result = "OK";
                        anyWorks = true;
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        // Only the first line of the message is kept so each result stays on one
                        // report line.
                        result = "FAIL: " + ex.Message.Split('\n')[0];
                    }
                    Line($"         {rate,6} Hz {ch}ch  {result}");
                    if (!ok) _failed = true;
                }
        }

        Line();

        // -- 3. WASAPI: every device, active & not-connected --------------
        Line("  [3] Captare moderna (WASAPI)");
        var anyWasapi = false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();

            var active = enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
            Line($"      dispozitive active: {active.Count}");
            var index = 0;
            foreach (var device in active)
            {
                string result;
                try
                {
                    // Each endpoint is opened once, in the format WasapiCapture chooses, and the
                    // OK line reports that format.
                    using var capture = new WasapiCapture(device);
                    capture.StartRecording();
                    capture.StopRecording();
                    result = $"OK ({capture.WaveFormat.SampleRate} Hz, " +
                             $"{capture.WaveFormat.BitsPerSample} bit, {capture.WaveFormat.Channels} ch)";
                    anyWasapi = true;
                }
                catch (Exception ex)
                {
                    result = "FAIL: " + ex.Message.Split('\n')[0];
                    _failed = true;
                }
                Line($"      [{index}] {device.FriendlyName} -> {result}");
                Line($"          stare: {device.State}");
                Line("          volum: " + DescribeVolume(device));
                index++;
            }

            // This list is read only at the end, to decide whether the note about empty jacks is
            // printed.
            var unplugged = enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.NotPresent).ToList();
            Line();
            Line("  [4] Toate intrarile audio, in orice stare");
            var all = enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All).ToList();
            if (all.Count == 0)
                Line("      (niciuna)");
            foreach (var device in all)
                Line($"      [{device.State}] {device.FriendlyName}   volum: {DescribeVolume(device)}");

            Line();
            Line("  [5] Toate iesirile audio (difuzoare)");
            var outputs = enumerator
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All).ToList();
            if (outputs.Count == 0)
                Line("      (niciuna)");
            foreach (var device in outputs)
                Line($"      [{device.State}] {device.FriendlyName}");

            Line();
            if (unplugged.Count > 0)
            {
                Line();
                Line("  NOTA: există intrari neconectate (mufe goale). Daca castile tale sunt");
                Line("        cu mufa, ele trebuie sa apara ca [Active] in lista de mai sus.");
            }
        }
        catch (Exception ex)
        {
            // This catch covers everything in sections 3 to 5 outside the per-device probe; an
            // exception here ends those sections early and leaves anyWasapi as it was.
            Fail("      FAIL: " + ex.Message.Split('\n')[0]);
        }

        Line();
        // One working path is enough: any winmm format or any WASAPI endpoint that opened.
        if (anyWorks || anyWasapi)
        {
            Line("  VERDICT: microfonul e accesibil. Testeaza cu --audio-hardware-test.");
        }
        else
        {
            Fail("  VERDICT: microfonul nu poate fi deschis de nicio aplicatie.");
            Line("  Verifică daca microfonul e pe mute (Windows + M) si volumul la 0,");
            Line("  apoi repornește PC-ul. Daca tot pica, e nevoie de reinstalarea driverului Realtek.");
        }

        return Finish();
    }

    private static int Finish()
    {
        // Stays as the placeholder text if writing fails, so the message box still tells the user
        // nothing was saved.
        var path = "(nu am putut scrie)";
        try
        {
            // Overwrites mic-diag.txt in the application's base directory.
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mic-diag.txt");
            File.WriteAllText(file, Report.ToString());
            path = file;
        }
        catch
        {
        }
        try
        {
            // Errors from showing the message box are swallowed so the exit code is still
            // returned.
            System.Windows.Forms.MessageBox.Show(
                Report + "\n\nSalvat si in: " + path,
                "Hey! Bubu — diagnostic microfon",
                System.Windows.Forms.MessageBoxButtons.OK,
                _failed ? System.Windows.Forms.MessageBoxIcon.Error
                        : System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch
        {
        }
        return _failed ? 1 : 0;
    }

    private static string DescribeVolume(MMDevice device)
    {
        try
        {
            var endpoint = device.AudioEndpointVolume;
            // The scalar runs from 0.0 to 1.0 and is truncated rather than rounded, so 0.756 shows
            // as 75%.
            return $"{(int)(endpoint.MasterVolumeLevelScalar * 100)}% | " +
                   (endpoint.Mute ? "PE MUTE" : "activ");
        }
        catch (Exception ex)
        {
            return "nu pot citi (" + ex.GetType().Name + ")";
        }
    }

    private static string? ReadConsent(string subKey)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(subKey);
            // Returns null when the subkey or its Value entry is missing; an exception also gives
            // null, so callers can't tell the cases apart.
            return key?.GetValue("Value")?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
