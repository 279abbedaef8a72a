/*
 * Program entry point that installs crash logging and then either runs one diagnostic mode chosen
 * by a command-line flag or starts the normal UI at the login form. Each diagnostic block sets the
 * process exit code from its test's result and returns, and the flags are checked in a fixed
 * order, so when several are passed only the first match runs. Unhandled exceptions from
 * background threads and from the UI thread are appended to native_error.log beside the
 * executable. Normal startup, exit and the return from the message loop are noted in
 * app_lifecycle.log.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GalriTro
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The DPI mode has to be set before any window is created; a failure here is recorded
            // and startup continues.
            try { Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); }
            catch (Exception ex) { Caught.Note("Program.cs:dpi", ex); }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Excepția neprinsă pe firul UI nu mai doarme liniștită
            // — ajunge în jurnal (Windows Error Reporting o mai prinde oricum).
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // This handler sees exceptions from any thread; the ThreadException handler gets
            // exceptions raised on the UI thread.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogNativeError("[CRASH]", e.ExceptionObject);
            Application.ThreadException += (s, e) => LogNativeError("[THREAD]", e.Exception);

            if (args.Contains("--audio-selftest"))
            {
                Environment.ExitCode = AudioSelfTest.Run();
                return;
            }
            if (args.Contains("--echo-selftest"))
            {
                Environment.ExitCode = EchoSelfTest.Run();
                return;
            }
            if (args.Contains("--spectral-selftest"))
            {
                Environment.ExitCode = SpectralSelfTest.Run();
                return;
            }
            // Both flags run the same test, which gets the full argument list; async tests are
            // awaited synchronously through GetAwaiter().GetResult(), so a failure surfaces as its
            // original exception.
            if (args.Contains("--selftest") || args.Contains("--call-selftest"))
            {
                Environment.ExitCode = CallSelfTest.RunAsync(args).GetAwaiter().GetResult();
                return;
            }
            if (args.Contains("--screenshots"))
            {
                Environment.ExitCode = ScreenshotHarness.Run(null);
                return;
            }
            if (args.Contains("--acoustic-loopback-test"))
            {
                Environment.ExitCode = AcousticLoopbackTest.Run();
                return;
            }
            if (args.Contains("--spectral-overflow-test"))
            {
                Environment.ExitCode = SpectralOverflowTest.Run();
                return;
            }
            if (args.Contains("--emoji-selftest"))
            {
                Environment.ExitCode = EmojiSelfTest.Run();
                return;
            }
            if (args.Contains("--scrollprobe"))
            {
                Environment.ExitCode = ScrollProbeSelfTest.Run();
                return;
            }
            if (args.Contains("--reaction-live"))
            {
                string srv = "";
                // The server URL is the argument after "--server"; if that flag is missing or
                // comes last, e.g. ["--e2e","--server"], srv stays empty and DiscoverServerUrl
                // supplies the URL.
                int ri = Array.IndexOf(args, "--server");
                if (ri >= 0 && ri + 1 < args.Length) srv = args[ri + 1];
                Environment.ExitCode = ReactionLiveSelfTest.RunAsync(srv.Length > 0 ? srv : ApiClient.DiscoverServerUrl()).GetAwaiter().GetResult();
                return;
            }
            if (args.Contains("--e2e"))
            {
                string srv = "";
                int ri = Array.IndexOf(args, "--server");
                if (ri >= 0 && ri + 1 < args.Length) srv = args[ri + 1];
                Environment.ExitCode = EndToEndLive.RunAsync(srv.Length > 0 ? srv : ApiClient.DiscoverServerUrl()).GetAwaiter().GetResult();
                return;
            }
            if (args.Contains("--reaction-selftest"))
            {
                Environment.ExitCode = ReactionSelfTest.Run();
                return;
            }
            if (args.Contains("--ai-selftest"))
            {
                string srv = "";
                int ri = Array.IndexOf(args, "--server");
                if (ri >= 0 && ri + 1 < args.Length) srv = args[ri + 1];
                Environment.ExitCode = AiReplySelfTest.RunAsync(srv.Length > 0 ? srv : ApiClient.DiscoverServerUrl()).GetAwaiter().GetResult();
                return;
            }
            if (args.Contains("--upload-test"))
            {
                string srv = "";
                int ri = Array.IndexOf(args, "--server");
                if (ri >= 0 && ri + 1 < args.Length) srv = args[ri + 1];
                // Upload credentials come from "--user" and "--pass"; the user defaults to empty
                // and the password to a built-in default.
                string eu = "";
                string ep = "Parola123!";
                int ui = Array.IndexOf(args, "--user");
                if (ui >= 0 && ui + 1 < args.Length) eu = args[ui + 1];
                int pi = Array.IndexOf(args, "--pass");
                if (pi >= 0 && pi + 1 < args.Length) ep = args[pi + 1];
                Environment.ExitCode = UploadSelfTest.RunAsync(srv.Length > 0 ? srv : ApiClient.DiscoverServerUrl(), eu, ep).GetAwaiter().GetResult();
                return;
            }
            if (args.Contains("--mic-diag"))
            {
                Environment.ExitCode = MicDiagnostic.Run();
                return;
            }
            if (args.Contains("--audio-hardware-test"))
            {
                Environment.ExitCode = AudioHardwareTest.Run();
                return;
            }
            if (args.Contains("--ui-smoke-test"))
            {
                Environment.ExitCode = UiSmokeTest.Run();
                return;
            }

            try
            {
                // Written before any UI exists, so a log ending at this line shows that startup
                // stopped before the message loop.
                File.AppendAllText(PathBesideExe("app_lifecycle.log"), $"[{DateTime.Now:HH:mm:ss.fff}] App starting...\n");
                
                // Write errors in the exit handler are swallowed so logging cannot interrupt
                // shutdown.
                Application.ApplicationExit += (s, e) => {
                    try { File.AppendAllText(PathBesideExe("app_lifecycle.log"), $"[{DateTime.Now:HH:mm:ss.fff}] ApplicationExit triggered.\n"); } catch {}
                };

                ApplicationConfiguration.Initialize();
                // Blocks until the login form's message loop ends.
                Application.Run(new LoginForm());
                
                // Reached only when Run returns normally.
                File.AppendAllText(PathBesideExe("app_lifecycle.log"), $"[{DateTime.Now:HH:mm:ss.fff}] Application.Run returned!\n");
            }
            catch (Exception ex)
            {
                // Exceptions escaping startup or the message loop are logged with the MAIN tag,
                // without a timestamp, and also shown to the user.
                try { File.AppendAllText(PathBesideExe("native_error.log"), $"[MAIN] {ex}\n"); } catch {}
                MessageBox.Show(ex.ToString(), "Hey! Bubu Native Error");
            }
        }

        /// <summary>
        /// BaseDirectory is the application folder, so the logs land beside the executable whatever
        /// the current directory is.
        /// </summary>
        internal static string PathBesideExe(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        /// <summary>
        /// Timestamps use the round-trip "O" format; write failures are swallowed so logging from a
        /// crash handler cannot throw again.
        /// </summary>
        internal static void LogNativeError(string tag, object ex) { try { File.AppendAllText(PathBesideExe("native_error.log"), $"[{DateTime.Now:O}]{tag} {ex}\n"); } catch {} }
    }

}
