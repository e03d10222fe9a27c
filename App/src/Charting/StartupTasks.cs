using App.Results;

namespace Charting
{
    /// <summary>
    /// Runs after visual styles are set and before the first form: installs the crash reporter,
    /// which sets the unhandled-exception mode, its handlers and the log file.
    /// </summary>
    internal static class StartupTasks
    {
        internal static void Run()
        {
            CrashReporter.Initialize();
        }
    }
}
