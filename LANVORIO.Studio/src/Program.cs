/*
 * Starts the WinUI app, unless a --cache-worker argument runs CacheWorker and returns its exit
 * code.
 */
namespace LANVORIO.Studio;

public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Checked first, so a worker process never starts the UI.
        if (args.Contains("--cache-worker"))
            return CacheWorker.Run(args);

        // WinUI single-project Application startup.
        XamlGeneratedProgram.XamlGeneratedMain();
        return 0;
    }
}
