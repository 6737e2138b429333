namespace LANVORIO.Core;

/// <summary>The performance flags, read once per process.</summary>
public static class PerfSwitches
{
    /// <summary>True when a lever is on: neither disabled by name nor by the all switch.</summary>
    public static bool On(string name) => !None && !Off.Contains(name);

    /// <summary>True when a trial lever is explicitly opted in.</summary>
    public static bool Try(string name) => Tried.Contains(name);

    /// <summary>The disabled set, for the perf JSON.</summary>
    public static string Disabled =>
        string.Join(",", Off.Order(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Both variables are read once, when the class is first used, so changing them later in the
    /// process has no effect. Commas, semicolons and spaces all separate names, and names match
    /// without regard to case.
    /// </summary>
    private static readonly HashSet<string> Off = new(
        (Environment.GetEnvironmentVariable("LANVORIO_PERF_OFF") ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Setting "all" in the off list turns every lever off without listing each one.
    /// </summary>
    private static readonly bool None = Off.Contains("all");

    private static readonly HashSet<string> Tried = new(
        (Environment.GetEnvironmentVariable("LANVORIO_PERF_TRY") ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);
}
