/*
 * Writes a per-session text log and shows at most one error dialog at a time. Initialize hooks the
 * WinForms, AppDomain, task and Trace sources into WriteLog. Attach creates the session file
 * lazily on first use, and the static Sync lock guards the path, the kind label and every file
 * write. WriteLog redacts each entry, truncates oversized entries, rotates the file near 1 MiB and
 * never throws. ReportError and RunGuardedAsync build on WriteLog to log a failure and then
 * optionally tell the user.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    internal static class CrashReporter
    {
        /// <summary>
        /// Routes Trace output into the log with a "Trace: " prefix; WriteLine reuses Write, so
        /// both produce one log entry each.
        /// </summary>
        private sealed class TraceBridge : TraceListener
        {
            public override void Write(string message) => WriteLog("Trace: " + message);
            public override void WriteLine(string message) => Write(message);
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Size limit in bytes checked before each append; crossing it triggers rotation.
        /// </summary>
        private const int MaxBytes = 1024 * 1024;
        /// <summary>
        /// Stays null until Attach succeeds; if both roots fail, every later call retries Attach.
        /// </summary>
        private static string path;
        /// <summary>
        /// Label appended to every entry as "kind=", replaced by SetLogContext.
        /// </summary>
        private static string kind = "logger";
        private static bool dialogs = true;
        private static bool installed;
        /// <summary>
        /// 0 or 1 flag set through Interlocked so a second error arriving while a dialog is open is
        /// logged but not shown.
        /// </summary>
        private static int handling;

        internal static string GetLogPath()
        {
            lock (Sync)
            {
                Attach();
                return path;
            }
        }

        /// <summary>
        /// Runs once; later calls return at once, even with different arguments.
        /// SetUnhandledExceptionMode throws if a WinForms window already exists, so this must be
        /// called before any Form is created.
        /// </summary>
        internal static void Initialize(string app = null, bool show = true)
        {
            lock (Sync)
            {
                if (installed) return;
                installed = true;
                dialogs = show;
                Attach(app);
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (_, e) => ReportError("UI thread exception", e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteLog("AppDomain exception; terminating=" + e.IsTerminating, e.ExceptionObject as Exception);
                // SetObserved marks the exception as handled so it is only logged.
                TaskScheduler.UnobservedTaskException += (_, e) => { WriteLog("Unobserved task exception", e.Exception); e.SetObserved(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => WriteLog("Process exit");
                Trace.Listeners.Add(new TraceBridge());
                WriteLog("Session started; app " + typeof(CrashReporter).Assembly.GetName().Version + "; .NET " + Environment.Version + "; OS " + Environment.OSVersion + "; process " + Process.GetCurrentProcess().Id);
            }
        }

        /// <summary>
        /// Tries the requested or LocalApplicationData folder first, then the temp folder, and
        /// keeps the first one where a file can be created. The name combines the UTC time, the
        /// process id and eight GUID hex characters so that concurrent sessions get distinct files.
        /// </summary>
        private static void Attach(string requested = null)
        {
            if (path != null) return;
            foreach (var root in new[]
            {
                requested ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteVik", StringTable.StringAt13(), "Logger"),
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FenteVik", StringTable.StringAt13(), "Logger")
            })
            {
                try
                {
                    Directory.CreateDirectory(root);
                    var file = System.IO.Path.Combine(root,
                        "logger-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
                    // Creating and closing the file proves the folder is writable before the path
                    // is committed.
                    using (File.Create(file)) { }
                    path = file;
                    Maintain(root);
                    break;
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Keeps the 20 newest *.log files by last write time and deletes the older ones. The
        /// StartsWith check spares the current session file, and any delete failure is ignored.
        /// </summary>
        private static void Maintain(string root)
        {
            try
            {
                foreach (var old in new DirectoryInfo(root).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
                {
                    if (!old.FullName.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                    {
                        try { old.Delete(); }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        internal static void SetLogContext(string type)
        {
            lock (Sync)
            {
                kind = type;
                WriteLog("Mode " + type);
            }
        }

        /// <summary>
        /// Never throws. For rotation, with the file at 1,000,000 bytes and a 50,000-byte entry,
        /// 1,050,000 exceeds 1,048,576. The old .1 file is then dropped, .current becomes .1, and
        /// the live file becomes .current. AppendAllText then starts a fresh file, so a session
        /// keeps at most three files.
        /// </summary>
        internal static void WriteLog(string operation, Exception ex = null)
        {
            try
            {
                lock (Sync)
                {
                    Attach();
                    if (path == null) return;
                    var line = Redact(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " tid=" + Environment.CurrentManagedThreadId + " op=" + operation + " kind=" + kind +
                        (ex == null ? "" : Environment.NewLine + ex));
                    // Caps an entry at 65,536 characters, stack traces included.
                    if (line.Length > 65536) line = line.Substring(0, 65536) + Environment.NewLine + "[entry truncated]";
                    if (new FileInfo(path).Length + System.Text.Encoding.UTF8.GetByteCount(line) > MaxBytes)
                    {
                        if (File.Exists(path + ".1")) File.Delete(path + ".1");
                        if (File.Exists(path + ".current")) File.Move(path + ".current", path + ".1");
                        File.Move(path, path + ".current");
                        Maintain(System.IO.Path.GetDirectoryName(path));
                    }
                    File.AppendAllText(path, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
            }
        }

        private static string Redact(string text)
        {
            text = Regex.Replace(text, StringTable.StringAt31(), StringTable.StringAt32());
            return Regex.Replace(text, StringTable.StringAt33(), StringTable.StringAt34());
        }

        internal static void ReportError(string operation, Exception ex, Control owner = null)
        {
            WriteLog(operation, ex);
            // Logging always happens first. The dialog is skipped when dialogs are off, when the
            // owner is gone, or when another dialog holds the flag. A null owner shows an unowned
            // box.
            if (!dialogs || (owner != null && (owner.IsDisposed || owner.Disposing)) || Interlocked.Exchange(ref handling, 1) != 0) return;
            try
            {
                var location = GetLogPath() ?? "unavailable";
                MessageBox.Show(owner, "A network or file operation failed. No credential is shown. Log: " + location,
                    "FenteVik Network", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception)
            {
            }
            finally { Interlocked.Exchange(ref handling, 0); }
        }

        /// <summary>
        /// The owner must not be null. Cancellation is swallowed only when the owner has been
        /// disposed; any other failure, including cancellation with a live owner, is reported.
        /// </summary>
        internal static async Task RunGuardedAsync(Control owner, string operation, Func<Task> action)
        {
            if (owner.IsDisposed || owner.Disposing) return;
            try { await action(); }
            catch (OperationCanceledException) when (owner.IsDisposed || owner.Disposing) { }
            catch (Exception ex) { ReportError(operation, ex, owner); }
        }

        internal static void OpenLogFolder(Control owner)
        {
            try
            {
                // Throwing here sends a missing path through the same ReportError dialog.
                var file = GetLogPath() ?? throw new IOException("No log path is available.");
                Process.Start(new ProcessStartInfo(System.IO.Path.GetDirectoryName(file)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ReportError("Open logger folder", ex, owner);
            }
        }
    }
}
