namespace GalriTro;

/// <summary>
/// Keeps every exception that the code catches and deliberately swallows, so a test run can
/// report them afterwards. Each note is also appended to native_error.log, like the crash log.
/// Safe to call from any thread.
/// </summary>
public static class Caught
{
    private static readonly object _lock = new();
    private static readonly List<(string Where, string Detail)> _all = new();

    public static void Note(string where, Exception ex)
    {
        lock (_lock) _all.Add((where, ex.Message));
        Program.LogNativeError("[CAUGHT " + where + "]", ex);
    }

    /// <summary>Snapshot of the notes so far, oldest first.</summary>
    public static IReadOnlyList<(string Where, string Detail)> All
    {
        get { lock (_lock) return _all.ToList(); }
    }

    public static void Reset()
    {
        lock (_lock) _all.Clear();
    }

    /// <summary>Prints the notes collected so far and returns how many there are.</summary>
    public static int Report()
    {
        var all = All;
        if (all.Count > 0)
        {
            Console.WriteLine($"[caught] {all.Count} excepții prinse și înghițite:");
            foreach (var (where, detail) in all) Console.WriteLine($"  {where}: {detail}");
        }
        return all.Count;
    }
}
