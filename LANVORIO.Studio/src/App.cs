using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio;

// The Studio hooks the exception events of its own WinUI 3 process and only
// observes itself.
public partial class App : Application
{
    // The command line verbatim; Value() reads individual arguments out of this.
    internal static string[] Arguments { get; private set; } = Array.Empty<string>();

    // Tracing takes its own lock and runs inside FirstChanceException, so guard
    // against re-entry: observing a failure must not become a new one.
    private static readonly object TraceGate = new();
    private static readonly ConcurrentDictionary<string, long> TraceSeen = new();
    private static readonly ConcurrentDictionary<string, int> TraceRepeats = new();
    private MainWindow _window;
    [ThreadStatic] private static bool _tracing;
    private static string _lastCrash;
    private static long _lastCrashAt;

    public App()
    {
        // Restore a non-pumping sync context on the UI thread.
        NonPumpingSynchronizationContext.InstallOnCurrentThread();

        // Keep the editor's own formatted text and parsing independent from the
        // user's Windows culture -- language-specific copy is localized with Loc.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

        Arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();

        // Point the Studio's state at the named directory when asked.
        string stateRoot = Value("--state-dir");
        if (stateRoot != null)
        {
            LANVORIO.Studio.Session.StudioSettings.StateDirectory = Path.GetFullPath(stateRoot);
        }
        Directory.CreateDirectory(LANVORIO.Studio.Session.StudioSettings.StateDirectory);

        // App-owned interface language, not Windows's preference list.
        Loc.Initialize(
            Value("--lang") ?? Environment.GetEnvironmentVariable("LANVORIO_LANGUAGE")
            ?? LANVORIO.Studio.Session.StudioSettings.Load().Language);
        try
        {
            // Built-in controls can fail to adopt a primary-language override --
            // keep Windows' own language and note that LANVORIO's own interface still switched.
            if (Loc.Code != "en")
            {
                Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride =
                    Loc.Languages.First(l => l.Code == Loc.Code).Culture;
            }
        }
        catch (Exception languageError)
            when (languageError is COMException or ArgumentException or TypeLoadException)
        {
            TraceLine($"Note: Windows kept its own language for built-in controls (0x{languageError.HResult:x8}); LANVORIO's interface is in '{Loc.Code}' all the same.");
        }
        ImGuiRenderer.Script = Loc.Code;

        CrashReport.Begin();
        // First overall diagnostic: the timestamp plus the system line identify
        // which run and machine a failure came from.
        TraceLine($"=== LANVORIO Studio started {DateTime.Now:yyyy-MM-dd HH:mm:ss} (build {BuildStamp()}, PID {Environment.ProcessId}), {System.Runtime.InteropServices.RuntimeInformation.OSDescription}, {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024 * 1024)} GB RAM{(CrashReport.PreviousExitUnclean ? ", the previous run ended unexpectedly" : "")} ===");

        // Avoid blocking Gen 2 collections while frames are being drawn.
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;

        Session.AllocationTrace.StartIfRequested();
        Session.GcWatch.Start();
        Session.StallDump.StartIfRequested();

        if (PerfSwitches.Disabled.Length > 0)
        {
            TraceLine("Performance work turned off for this run: " + PerfSwitches.Disabled);
        }
        Heartbeat.Start();

        UnhandledException += (_, e) => WriteCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject as Exception);
        AppDomain.CurrentDomain.FirstChanceException += (_, e) => TraceException(e.Exception);

        InitializeComponent();
    }

    // --key value pairs from the command line.
    internal static string Value(string key)
    {
        int i = Array.IndexOf(Arguments, key);
        return i < 0 || i + 1 >= Arguments.Length ? null : Arguments[i + 1];
    }

    private static void TraceException(Exception e)
    {
        // IO, cancellation, JSON and format failures are ordinary outcomes;
        // observing them must not itself be a defect.
        if (_tracing || e is IOException or OperationCanceledException or UnauthorizedAccessException or JsonException
            or FormatException or ThreadInterruptedException)
        {
            return;
        }
        // WinRT query/cast misses are first-chance noise.
        if (e.GetType().Name == "InvalidRTTIException")
        {
            return;
        }
        string type = e.GetType().FullName + ": " + e.Message;
        // This fires for every exception the process raises, caught or not --
        // count repeats instead: the same type and message collapses to one line per minute.
        long now = Environment.TickCount64;
        if (TraceSeen.TryGetValue(type, out long seenAt) && now - seenAt < 60000)
        {
            TraceRepeats.AddOrUpdate(type, 1, (_, n) => n + 1);
            return;
        }
        if (TraceSeen.Count > 4096)
        {
            TraceSeen.Clear();
            TraceRepeats.Clear();
        }
        TraceSeen[type] = now;
        int repeated = TraceRepeats.TryRemove(type, out int n) ? n : 0;
        _tracing = true;
        try
        {
            Append(Loc.F("{0:yyyy-MM-dd HH:mm:ss.fff} thread {1}{2}\n{3}: {4}\n{5}\n",
                DateTime.Now, Environment.CurrentManagedThreadId,
                Environment.CurrentManagedThreadId == 1 ? Loc.T(" (UI)") : "",
                e.GetType().FullName, e.Message, new System.Diagnostics.StackTrace(1, true)) +
                (repeated > 0 ? $"(the same exception {repeated} more times since it was last written)\n" : ""));
        }
        catch (Exception)
        {
            // Observing failures must not become the failure being observed.
        }
        finally
        {
            _tracing = false;
        }
    }

    // The Studio's own, always-on tracing. Quiet by contract -- a full disk
    // must not throw here.
    internal static void TraceLine(string line)
    {
        try
        {
            Append(line + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Each user-affecting step appends a stamped line to the trace.
    internal static void Breadcrumb(string what)
        => TraceLine($"{DateTime.Now:HH:mm:ss.fff} UI: {what}");

    private static void Append(string text)
    {
        string path = Path.Combine(LANVORIO.Studio.Session.StudioSettings.StateDirectory, "exceptions.log");
        // A single guarded writer, never blocking: tracing must not stall the
        // work it observes. Bounded too -- the log rolls over past 2 MB.
        if (!Monitor.TryEnter(TraceGate))
        {
            return;
        }
        try
        {
            if (new FileInfo(path) is { Exists: true, Length: > 2 * 1024 * 1024 })
            {
                File.Move(path, path + ".old", overwrite: true);
            }
            File.AppendAllText(path, text);
        }
        finally
        {
            Monitor.Exit(TraceGate);
        }
    }

    private static string BuildStamp()
    {
        try
        {
            var path = Environment.ProcessPath;
            return path == null ? "unknown" : File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm");
        }
        catch (IOException)
        {
            return "unknown";
        }
    }

    internal static void WriteCrash(Exception e)
    {
        try
        {
            var text = e?.ToString() ?? "Unknown failure";
            // One failure can arrive through more than one unhandled-exception
            // event -- suppress the identical text that immediately follows.
            var now = Environment.TickCount64;
            if (text == _lastCrash && now - _lastCrashAt < 10000) return;
            _lastCrash = text;
            _lastCrashAt = now;
            File.WriteAllText(
                Path.Combine(LANVORIO.Studio.Session.StudioSettings.StateDirectory, "last-crash-studio.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + text);
        }
        catch (Exception)
        {
            // If state cannot be written there is nowhere better to report it.
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // --background without --splash keeps the window-only path; combine
        // --background with --splash to show the logos first.
        bool logosFirst = Background && Arguments.Contains("--splash");
        if (Background && !logosFirst)
        {
            _window = new MainWindow();
            ShowQuietly(_window);
            return;
        }
        if (Arguments.Contains("--no-splash"))
        {
            _window = new MainWindow();
            _window.Activate();
            return;
        }
        var splash = new SplashWindow();
        splash.Painted += () =>
        {
            _window = new MainWindow();
            if (Background)
            {
                ShowQuietly(_window);
            }
            else
            {
                _window.Activate();
            }
            splash.Follow(_window);
        };
        if (Background)
        {
            splash.ShowOffscreen();
        }
        else
        {
            splash.Activate();
        }
    }

    internal static bool? SplashLogos { get; set; }

    internal static string SplashState { get; set; } = "none";

    internal static bool Background => Arguments.Contains("--background");

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    // Places the window just past the right edge of the virtual desktop and
    // shows it without taking focus.
    internal static void ShowQuietly(Microsoft.UI.Xaml.Window window)
    {
        const int SM_XVIRTUALSCREEN = 76, SM_CXVIRTUALSCREEN = 78;
        int right = GetSystemMetrics(SM_XVIRTUALSCREEN) + GetSystemMetrics(SM_CXVIRTUALSCREEN);
        const int top = 40, inset = 400;
        window.AppWindow.Move(new Windows.Graphics.PointInt32(right + inset, top));
        // Show(false): make visible without taking input focus.
        window.AppWindow.Show(false);
    }
}
