using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalriTro;

namespace GalriTro.Tests;

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<TestServer> { }

/// <summary>
/// Starts the stand-in server (stubs/Server) on free 127.0.0.1 ports for the tests of the
/// "server" collection and stops it at the end. The relay hands out no peer endpoints
/// (--RelayP2P false), so call media always crosses the relay. While it runs, server-url.txt next
/// to the test assembly points the program at it, so nothing falls back to the built-in address.
/// </summary>
public sealed class TestServer : IDisposable
{
    public string BaseUrl { get; }
    public int RelayPort { get; }
    private readonly Process _proc;
    private readonly string _urlFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-url.txt");
    private readonly StringWriter _log = new();

    public TestServer()
    {
        var repo = FindRepo();
        var project = Path.Combine(repo, "stubs", "Server", "Server.csproj");

        // Built first and then run directly, so that Dispose stops the server itself (killing
        // "dotnet run" would leave its child running).
        var build = Run("build \"" + project + "\" -nologo -v q -t:Build -getProperty:TargetPath", repo);
        var output = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        var dll = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.EndsWith(".dll"));
        if (build.ExitCode != 0 || dll == null || !File.Exists(dll))
            throw new InvalidOperationException("Server build failed:\n" + output + build.StandardError.ReadToEnd());

        int port = FreePort();
        RelayPort = FreePort();
        BaseUrl = "http://127.0.0.1:" + port;
        File.WriteAllText(_urlFile, BaseUrl);
        _proc = Run("\"" + dll + "\" --urls " + BaseUrl + " --RelayPort " + RelayPort + " --RelayP2P false", Path.GetDirectoryName(dll)!);
        _proc.OutputDataReceived += (_, e) => { lock (_log) _log.WriteLine(e.Data); };
        _proc.ErrorDataReceived += (_, e) => { lock (_log) _log.WriteLine(e.Data); };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                if (http.GetAsync(BaseUrl + "/api/sync").GetAwaiter().GetResult().StatusCode == HttpStatusCode.Unauthorized) break;
            }
            catch (Exception) { }
            if (_proc.HasExited || DateTime.UtcNow > until)
            {
                Dispose();
                lock (_log) throw new InvalidOperationException("Server did not start:\n" + _log);
            }
            System.Threading.Thread.Sleep(200);
        }
    }

    /// <summary>
    /// The folder holding GalriTro.slnx, above the test assembly or, when it is built elsewhere
    /// (GALRI_BUILD_DIR), above this source file.
    /// </summary>
    private static string FindRepo([CallerFilePath] string sourceFile = "")
    {
        foreach (var start in new[] { AppDomain.CurrentDomain.BaseDirectory, sourceFile })
            for (var dir = start; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "GalriTro.slnx"))) return dir;
        throw new InvalidOperationException("GalriTro.slnx not found");
    }

    private static Process Run(string args, string dir) => Process.Start(new ProcessStartInfo("dotnet", args)
    {
        WorkingDirectory = dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    })!;

    /// <summary>A port free for both TCP and UDP on 127.0.0.1.</summary>
    private static int FreePort()
    {
        while (true)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            try { using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, p)); return p; }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Registers a fresh user (bubu id = prefix + 8 hex, password "Parola123!") and signs it in
    /// through the program's own ApiClient pointed at this server.
    /// </summary>
    public async Task<(ApiClient api, UserProfile me, string bubuId, string password)> NewUserAsync(string prefix)
    {
        var clean = new string(prefix.ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_').ToArray());
        if (clean.Length > 20) clean = clean.Substring(0, 20);
        var bubuId = clean + Guid.NewGuid().ToString("N").Substring(0, 8);
        const string password = "Parola123!";
        var api = new ApiClient(BaseUrl);
        var reg = await api.RegisterAsync(bubuId, prefix, bubuId + "@test.local", password);
        if (!reg.ok) throw new InvalidOperationException("register " + bubuId + ": " + reg.error);
        var login = await api.LoginAsync(bubuId, password);
        if (!login.ok || login.user == null) throw new InvalidOperationException("login " + bubuId + ": " + login.error);
        return (api, login.user, bubuId, password);
    }

    public void Dispose()
    {
        try { if (!_proc.HasExited) { _proc.Kill(); _proc.WaitForExit(5000); } } catch (Exception) { }
        _proc.Dispose();
        File.Delete(_urlFile);
    }
}
