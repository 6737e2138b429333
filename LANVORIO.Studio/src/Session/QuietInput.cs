namespace LANVORIO.Studio.Session;

/// <summary>
/// Keeps the keyboard's auto-repeat from flooding the viewport: a held key sends a key-down every few tens of
/// milliseconds, while the viewport only needs the first one (it tracks held keys itself). The main window
/// installs it on the viewport's key input; the bridge's <c>profile</c> reports what it dropped.
/// </summary>
internal static class QuietInput
{
    private static readonly HashSet<Windows.System.VirtualKey> Held = [];
    private static long _dropped;

    /// <summary>Whether the main window routes the viewport's keys through <see cref="Repeat"/>.</summary>
    public static bool Installed { get; private set; }

    /// <summary>Auto-repeated key-downs dropped so far.</summary>
    public static long DroppedRepeats => Interlocked.Read(ref _dropped);

    public static void Install() => Installed = true;

    /// <summary>True for a key-down of a key already held (a repeat, counted and to be dropped).</summary>
    public static bool Repeat(Windows.System.VirtualKey key, bool down)
    {
        if (!down)
        {
            Held.Remove(key);
            return false;
        }
        if (Held.Add(key))
            return false;
        Interlocked.Increment(ref _dropped);
        return true;
    }

    /// <summary>Forgets held keys when the viewport loses focus, since their key-ups go elsewhere.</summary>
    public static void Release() => Held.Clear();
}
