/*
 * Runs a desktop client behind an update gate: a splash form is shown, an update check starts when
 * it appears, and the main form is created only once the update client allows it. While the
 * decision is blocked, a modal update dialog loops and can download a package, whose path and
 * manifest hash are kept in fields and handed off either at once (no main form yet) or when the
 * main form closes. After startup, a 60 s WinForms timer and a tool strip drop-down trigger
 * rechecks. The isUpdating flag keeps checks from overlapping, and one cancellation source ends
 * pending checks on main form close, early splash close or Dispose.
 */
namespace App.Results {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using App.Strings;
    using FENTEVIK.Desktop;

    /// <summary>
    /// Provides update check facilities for desktop clients.
    /// </summary>
    internal sealed class UpdateLauncher : IDisposable
    {
        private readonly string product;
        private readonly Func<Form> getClient;
        private readonly UpdateClient updateClient;
        /// <summary>
        /// Receives the downloaded package path and manifest hash; the default starts the update
        /// helper with the product and the original command-line arguments.
        /// </summary>
        private readonly Action<string, string> handoff;
        private readonly ApplicationContext applicationContext;
        /// <summary>
        /// Shared by every CheckForUpdateAsync call and each update dialog, so one Cancel ends all
        /// pending checks.
        /// </summary>
        private readonly CancellationTokenSource cancellation;
        private readonly System.Windows.Forms.Timer updateCheckTimer;
        private readonly SplashForm updateForm;
        /// <summary>
        /// Stays null until the startup check allows the client; many branches use null to tell the
        /// startup phase from the running phase.
        /// </summary>
        private Form MainForm;
        private bool isUpdating;
        private bool isDisposed;
        /// <summary>
        /// Path of a downloaded package waiting to be handed off; when it is non-null as the main
        /// form closes, MainForm_FormClosed calls Run.
        /// </summary>
        private string zipUpdate;
        private string manifestHash;
        /// <summary>
        /// UTC time after which a timer tick forces a recheck even while updates are allowed; each
        /// completed check pushes it six hours ahead.
        /// </summary>
        private DateTime offlineUpdateCheck;
        private ToolStripDropDownButton updateDropDown;

        /// <summary>
        /// True when the executing assembly embeds the resource named by the string table; Run
        /// refuses to hand off in that case.
        /// </summary>
        internal static bool HasManifestResource
        {
            get { return Assembly.GetExecutingAssembly().GetManifestResourceInfo(StringTable.StringAt241()) != null; }
        }

        internal UpdateLauncher(string product, Func<Form> getClient, string[] arguments, UpdateClient client = null, Action<string, string> handoff = null)
        {
            // Locals captured by the default handoff lambda below.
            var _product = product;
            var _args = arguments;
            this.product = _product;

            applicationContext = new ApplicationContext();
            cancellation = new CancellationTokenSource();
            // 60000 ms is 60 s; the timer is started only after the main form is shown.
            updateCheckTimer = new System.Windows.Forms.Timer { Interval = 60000 };

            WindowIconHelper.InstallHook();

            // Without an injected client, one is built from the product name and this assembly's
            // version.
            updateClient = client ?? new UpdateClient(product, Assembly.GetExecutingAssembly().GetName().Version, null, null, null);
            this.getClient = getClient;

            this.handoff = handoff ?? ((zipUpdate, manifestHash) =>
            {
                UpdateLauncher2.StartUpdateHelper(_product, zipUpdate, manifestHash, _args);
            });

            updateForm = new SplashForm(product, StringTable.StringAt242());
            // Showing the splash starts the startup check; closing it before a main form exists
            // ends the application.
            updateForm.Shown += UpdateForm_Shown;
            updateForm.FormClosed += UpdateForm_FormClosed;
            updateCheckTimer.Tick += UpdateCheckTimer_Tick;
        }

        /// <summary>
        /// Shows the splash, then blocks in the message loop until applicationContext exits its
        /// thread; the Shown handler runs inside that loop on the UI thread.
        /// </summary>
        internal void RunApplication()
        {
            updateForm.Show();

            Application.Run(applicationContext);
        }

        /// <summary>
        /// As an async void handler it must catch its own errors: cancellation exits quietly, any
        /// other exception is logged, reported and ends the application.
        /// </summary>
        private async void UpdateForm_Shown(object sender, EventArgs e)
        {
            isUpdating = true;
            try
            {
                try
                {
                    var status = await updateClient.CheckForUpdateAsync(cancellation.Token);

                    // False means the user cancelled, a package was handed off, or cancellation
                    // ended the dialog loop; in each case no main form is created.
                    var mainRequired = await HandleClientStatusAsync(status);
                    if (!mainRequired)
                    {
                        applicationContext.ExitThread();
                        return;
                    }

                    // Dispose or a splash close during the awaited dialog loop can land here; no
                    // main form is built then.
                    if (isDisposed
                     || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    updateForm.SetStatus(product == StringTable.StringAt13() ? StringTable.StringAt1334() : StringTable.StringAt1333());
                    MainForm = getClient();
                    // A cloned icon keeps the main form off the splash form's Icon object, since
                    // the splash is closed a few lines later.
                    MainForm.Icon = (Icon)updateForm.Icon.Clone();
                    MainForm.FormClosed += MainForm_FormClosed;
                    applicationContext.MainForm = MainForm; // when main form closes, application context exits
                    // Throws when no matching tool strip exists; the generic catch below then
                    // reports the error and exits.
                    CreateUpdateDropDownElement();
                    MainForm.Show();
                    // MainForm is already set, so UpdateForm_FormClosed does not exit the
                    // application on this close.
                    updateForm.Close();

                    // launch update check 60 s later and every 60 s thereafter
                    ProcessStatus(status);
                    updateCheckTimer.Start();
                    offlineUpdateCheck = DateTime.UtcNow.AddHours(6.0);

                    status = null; // allow garbage collection
                }
                catch (OperationCanceledException)
                {
                    applicationContext.ExitThread();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    MessageBox.Show(StringTable.StringAt215() + product + StringTable.StringAt1335(),
                                    StringTable.StringAt1336(),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    applicationContext.ExitThread();
                }
            }
            finally
            {
                isUpdating = false;
            }
        }

        /// <summary>
        /// Depth-first pre-order walk: each control is yielded before its descendants, so for a
        /// panel holding a tool strip the panel comes first, then the tool strip.
        /// </summary>
        private static IEnumerable<Control> GetAllControls(Control control)
        {
            foreach (Control item in control.Controls)
            {
                yield return item;
                foreach (var child in GetAllControls(item))
                {
                    yield return child;
                }
            }
        }

        private void CreateUpdateDropDownElement()
        {
            updateDropDown = new ToolStripDropDownButton(StringTable.StringAt243()) { Alignment = ToolStripItemAlignment.Right };
            updateDropDown.DropDownItems.Add(StringTable.StringAt244(), null, MenuItem_Click);
            updateDropDown.DropDownItems.Add(new ToolStripMenuItem(StringTable.StringAt245() + Assembly.GetExecutingAssembly().GetName().Version?.ToString()) { Enabled = false });
            // Takes the first ToolStrip anywhere in the form tree whose name matches either
            // string-table name.
            var ts = GetAllControls(MainForm).OfType<ToolStrip>().FirstOrDefault(s => s.Name == StringTable.StringAt1337() || s.Name == StringTable.StringAt557());
            if (ts == null)
            {
                throw new InvalidOperationException(StringTable.StringAt246());
            }
            ts.Items.Add(updateDropDown);
        }

        /// <summary>
        /// Does nothing before the drop-down exists or after the main form is gone; an offline
        /// status changes the drop-down label, and the status message becomes its tooltip.
        /// </summary>
        private void ProcessStatus(ClientUpdateDecision status)
        {
            if (updateDropDown == null
             || MainForm.IsDisposed)
            {
                return;
            }

            updateDropDown.Text = status.Offline ? StringTable.StringAt247() : StringTable.StringAt243();
            updateDropDown.ToolTipText = status.Message;
        }

        /// <summary>
        /// Example: while allowed and online, ticks arrive every 60 s but a recheck runs only once
        /// six hours have passed; while blocked, every tick rechecks.
        /// </summary>
        private async void UpdateCheckTimer_Tick(object sender, EventArgs e)
        {
            // do nothing if already checking for updates or if the main form is not ready
            if (isUpdating
             || MainForm == null
             || MainForm.IsDisposed
             || !MainForm.Enabled)
            {
                return;
            }

            var blocked = !updateClient.GetUpdateDecision().Allowed;
            if (blocked
             || DateTime.UtcNow >= offlineUpdateCheck)
            {
                await ProcessUpdateStatus(false);
            }
        }

        /// <summary>
        /// explicitRequest is true only from the menu item and adds a result message box when
        /// updates are allowed. The drop-down is disabled during the check, and the main form too
        /// when the current decision is blocked, so the user cannot act on a blocked client
        /// meanwhile.
        /// </summary>
        private async Task ProcessUpdateStatus(bool explicitRequest)
        {
            if (isUpdating
             || isDisposed
             || MainForm == null
             || MainForm.IsDisposed)
            {
                return;
            }

            isUpdating = true;
            updateDropDown.Enabled = false;
            var dropMainForm = !updateClient.GetUpdateDecision().Allowed;
            if (dropMainForm)
            {
                MainForm.Enabled = false;
            }
            try
            {
                try
                {
                    var status = await updateClient.CheckForUpdateAsync(cancellation.Token);

                    // The main form may have closed while awaiting; the finally block still
                    // restores the flags.
                    if (MainForm.IsDisposed)
                    {
                        return;
                    }

                    if (dropMainForm)
                    {
                        MainForm.Enabled = true;
                    }

                    ProcessStatus(status);
                    offlineUpdateCheck = DateTime.UtcNow.AddHours(6.0);

                    // The bool result is not used here; if the dialog closes the main form,
                    // MainForm_FormClosed performs the handoff.
                    if (!status.Allowed)
                    {
                        await HandleClientStatusAsync(status);
                    }
                    else if (explicitRequest)
                    {
                        MessageBox.Show(MainForm, status.Message, StringTable.StringAt1338(), MessageBoxButtons.OK, status.Offline ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                    }
                }
                catch (OperationCanceledException)
                {
                    // ignore cancelled update checks
                }
            }
            finally
            {
                // Cleared here so a failed or cancelled check does not block later ticks and
                // clicks.
                isUpdating = false;

                // always restore main form
                if (dropMainForm
                 && !MainForm.IsDisposed)
                {
                    MainForm.Enabled = true;
                }

                if (updateDropDown != null
                 && !updateDropDown.IsDisposed)
                {
                    updateDropDown.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Loops while the decision is blocked: each pass shows a modal dialog owned by the main
        /// form or, during startup, by the splash, then rechecks. OK with a download stores the
        /// package; during startup Run is called directly, otherwise the main form is closed and
        /// its FormClosed handler hands off. Cancel ends startup or closes the main form. Any other
        /// result just rechecks. Returns the final Allowed value.
        /// </summary>
        private async Task<bool> HandleClientStatusAsync(ClientUpdateDecision status)
        {
            while (!status.Allowed
             && !cancellation.IsCancellationRequested)
            {
                using (var updateDecisionForm = new UpdateDialog(product, status, updateClient, cancellation.Token))
                {
                    var result = updateDecisionForm.ShowDialog(MainForm ?? (IWin32Window)updateForm);
                    // The main form closed while the dialog was open, so the loop stops.
                    if (MainForm != null
                     && MainForm.IsDisposed)
                    {
                        return false;
                    }
                    else if (result == DialogResult.OK
                     && updateDecisionForm.DownloadedPath != null)
                    {
                        if (IsFENTEVIKRunning())
                        {
                            MessageBox.Show(MainForm ?? (IWin32Window)updateForm, StringTable.StringAt1339(), StringTable.StringAt252(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            // Reopens the dialog with the same status, skipping the recheck below.
                            continue;
                        }

                        zipUpdate = updateDecisionForm.DownloadedPath;
                        manifestHash = status.Manifest.sha256;
                        if (MainForm == null)
                        {
                            Run(zipUpdate, manifestHash);
                            return false;
                        }
                        else
                        {
                            // Close raises FormClosed, which reads zipUpdate and manifestHash, so
                            // both must be set before this call.
                            MainForm.Close();
                            if (MainForm.IsDisposed)
                            {
                                return false;
                            }
                            else
                            {
                                // The close was cancelled and the form still lives; clearing the
                                // fields keeps a later close from handing off this package.
                                zipUpdate = null;
                                manifestHash = null;
                            }
                        }
                    }
                    else if (result == DialogResult.Cancel)
                    {
                        zipUpdate = null;
                        if (MainForm == null)
                        {
                            return false; // do not start client and return to Main with applicationContext.ExitThread
                        }
                        else
                        {
                            MainForm.Close();
                            if (MainForm.IsDisposed)
                            {
                                return false;
                            }
                        }
                    }
                }

                // The main form is disabled during the recheck, and the finally block re-enables
                // it even when the check throws.
                if (MainForm != null
                 && !MainForm.IsDisposed)
                {
                    MainForm.Enabled = false;
                }
                try
                {
                    // Cancellation propagates out of this method; both callers catch
                    // OperationCanceledException.
                    status = await updateClient.CheckForUpdateAsync(cancellation.Token);
                }
                finally
                {
                    if (MainForm != null
                     && !MainForm.IsDisposed)
                    {
                        MainForm.Enabled = true;
                    }
                }

                if (status.Allowed)
                {
                    // Once allowed, a pending package is dropped so closing the main form does not
                    // hand it off.
                    zipUpdate = null;
                }
            }

            return status.Allowed;
        }

        /// <summary>
        /// The trailing separator keeps the prefix test exact: an install folder C:\App\ does not
        /// match a process in C:\App2\. When ResolveInstallDirectory throws InvalidDataException,
        /// the assembly's own folder is used instead.
        /// </summary>
        private bool IsFENTEVIKRunning()
        {
            string execOrigin;
            try
            {
                execOrigin = UpdateLauncher2.ResolveInstallDirectory(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            }
            catch (InvalidDataException)
            {
                execOrigin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            }

            var names = new string[]{ StringTable.StringAt248(), StringTable.StringAt249() };
            foreach (var name in names)
            {
                // Each process found under either name is disposed by the using block, and this
                // process itself is skipped.
                var processes = Process.GetProcessesByName(name);
                foreach (var p in processes)
                {
                    using (p)
                    {
                        if (p.Id == Process.GetCurrentProcess().Id)
                        {
                            continue;
                        }

                        try
                        {
                            var processPath = p.MainModule.FileName;
                            if (processPath.StartsWith(execOrigin, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        catch (Win32Exception)
                        {
                            return true;
                        }
                        catch (InvalidOperationException)
                        {
                            // process ended
                            continue;
                        }
                    }
                }
            }

            return false;
        }

        private void Run(string update, string manifestHash)
        {
            // Thrown outside the try, so this exception reaches the caller instead of the error
            // box.
            if (HasManifestResource)
            {
                throw new InvalidOperationException(StringTable.StringAt250());
            }

            try
            {
                // Handoff failures are logged and shown, never rethrown, so closing proceeds.
                handoff(update, manifestHash);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                MessageBox.Show(StringTable.StringAt251(),
                                StringTable.StringAt252(),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The flag is set first so a startup check resuming after its await stops; the timer is
        /// stopped before cancelling so no tick starts a fresh check, then pending checks are
        /// cancelled before their resources are disposed.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;

            // ensure no further periodic checks are started/executed first
            updateCheckTimer.Stop();
            cancellation.Cancel();

            updateCheckTimer.Dispose();
            updateForm.Dispose();
            applicationContext.Dispose();
            updateClient.Dispose();
            cancellation.Dispose();
        }

        /// <summary>
        /// Stops periodic checks and cancels any in-flight one, then hands off a package left
        /// pending by HandleClientStatusAsync.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            updateCheckTimer.Stop();
            cancellation.Cancel();

            if (zipUpdate != null)
            {
                // Mono repaints the closing window behind Run's error box, with the images its own
                // FormClosed handler already disposed, so the window is hidden first.
                MainForm.Hide();
                Run(zipUpdate, manifestHash);
            }
        }

        /// <summary>
        /// Closing the splash before a main form exists cancels the startup check and ends the
        /// message loop; the normal close after startup does nothing.
        /// </summary>
        private void UpdateForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (MainForm == null)
            {
                // no main form was started, so exit the application
                cancellation.Cancel();
                applicationContext.ExitThread();
            }
        }

        /// <summary>
        /// Menu-triggered checks are explicit, so the result is shown even when no update is
        /// required.
        /// </summary>
        private async void MenuItem_Click(object sender, EventArgs e)
        {
            await ProcessUpdateStatus(true);
        }
    }
}
