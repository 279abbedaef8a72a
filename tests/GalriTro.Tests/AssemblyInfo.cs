// Windows Forms under Mono share one message loop and the tests share one stand-in server: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriTro.Tests
{
    /// <summary>
    /// Before any test runs, the program's settings and saved sign-in (under Mono in
    /// $XDG_CONFIG_HOME/callatec) go to an empty folder of this run, so the user's own are never
    /// read or changed.
    /// </summary>
    internal static class EmptySettingsFolder
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Use()
        {
            var dir = Path.Combine(Path.GetTempPath(), "galritro-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>net48 lacks the attribute; the compiler needs only its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
