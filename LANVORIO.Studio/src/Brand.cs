namespace LANVORIO.Studio;

using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.UI.Xaml;

/// <summary>The app identity surfaced in the UI (the About window): the artist's
/// site, the logo, the dependency credits.</summary>
internal static class Brand
{
    /// <summary>The artist's site — opened in the system browser from the About window.</summary>
    public const string Open77Url = "https://artist-portfolio.example/";

    /// <summary>The dark-variant logo (Assets/, next to the icon).</summary>
    public const string LogoUri = "ms-appx:///Assets/lanrovia-logo-dark.png";

    /// <summary>
    /// Dependency credits opened from the About window.
    /// </summary>
    public const string WolvenKitUrl = "https://github.com/WolvenKit/WolvenKit";
    public const string ArchiveXlUrl = "https://github.com/psiberx/cp2077-archive-xl";

    /// <summary>The window and taskbar icon (Assets/lanvorio.ico, next to the executable).
    /// Must be set through AppWindow: WinUI does not read the exe's own icon resource.</summary>
    public static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "lanvorio.ico");

    public static void SetIcon(Microsoft.UI.Xaml.Window window)
    {
        try
        {
            // A missing file keeps the package icon without raising anything.
            if (File.Exists(IconPath)) window.AppWindow.SetIcon(IconPath);
        }
        // A missing/corrupt asset must not take the editor down — but only these are
        // tolerable: a programming error in AppWindow should surface, not vanish.
        catch (Exception ex) when (
            ex is ArgumentException or IOException
            or System.Runtime.InteropServices.COMException)
        { /* the package icon stands in */ }
    }

    public static void OpenOpen77Site() => OpenUrl(Open77Url);
    public static void OpenWolvenKitSite() => OpenUrl(WolvenKitUrl);
    public static void OpenArchiveXlSite() => OpenUrl(ArchiveXlUrl);

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the shell's default handler. Without it the string
        // would be started as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { /* no browser registered */ }
    }

    /// <summary>
    /// The release version, read from the LanvorioReleaseVersion assembly metadata item;
    /// null when the build carries no such stamp (a development build).
    /// </summary>
    public static string? ReleaseVersion { get; } =
        typeof(Brand).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "LanvorioReleaseVersion")?.Value is { Length: > 0 } stamped
            ? stamped : null;

    public static string BuildLabel
    {
        get
        {
            // A release stamp takes precedence. Only unstamped builds get the Preview label.
            if (ReleaseVersion is { } release)
                return Loc.F("Version {0}", release);
            try
            {
                var path = Environment.ProcessPath;
                // Unstamped builds are labelled with the day the executable was last written.
                return path is { } ? Loc.F("Preview {0}", File.GetLastWriteTime(path).ToString("yyyy-MM-dd"))
                                   : Loc.T("Preview");
            }
            catch (IOException) { return "Preview"; }
        }
    }
}
