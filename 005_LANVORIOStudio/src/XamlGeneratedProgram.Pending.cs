namespace LANVORIO.Studio;

/// <summary>
/// Built in place of XamlGeneratedProgram.cs while App is not building yet, so that Program and its cache worker
/// build and run; it goes when App builds.
/// </summary>
internal static class XamlGeneratedProgram
{
    public static void XamlGeneratedMain()
        => throw new PlatformNotSupportedException("The Studio's window is not building yet; only --cache-worker runs.");
}
