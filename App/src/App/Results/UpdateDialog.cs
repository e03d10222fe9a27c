/*
 * Modal dialog that offers a client update and, when one is required, downloads the installer. The
 * constructor builds the layout and picks the message and button text from the decision. It also
 * wires three handlers that share the updating and cancellationRequested flags. While a download
 * runs, Cancel and any close attempt only request cancellation through a token linked to
 * application shutdown. The install handler's finally block then closes the dialog with Cancel, or
 * with OK once DownloadedPath is set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using App.Strings;
using FENTEVIK.Desktop;

namespace App.Results
{
    internal sealed class UpdateDialog : Form
    {
        private readonly Label messageLabel;
        private readonly Button installButton;
        private readonly Button cancelButton;
        private readonly CancellationTokenSource cancellation;
        private bool updating;
        private bool cancellationRequested;

        internal string DownloadedPath { get; private set; }

        internal UpdateDialog(
            string currentVersion,
            ClientUpdateDecision decision,
            UpdateClient service,
            CancellationToken appShutdown)
        {
            messageLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(0, 12, 0, 0) };
            installButton = new Button { AutoSize = true };
            cancelButton = new Button { Text = StringTable.StringAt253(), AutoSize = true };
            // Linked, so either application shutdown or the dialog itself can stop the download.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(appShutdown);
            Text = StringTable.StringAt215() + currentVersion + (decision.UpdateRequired ? StringTable.StringAt255() : StringTable.StringAt254());
            Font = new Font(StringTable.StringAt121(), 10F);
            ClientSize = new Size(560, 255);
            // Taken after ClientSize is set, so the window cannot shrink below its starting size.
            MinimumSize = Size;
            Padding = new Padding(20);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            var title = new Label
            {
                Text = decision.UpdateRequired ? StringTable.StringAt257() : StringTable.StringAt256(),
                Dock = DockStyle.Top,
                Height = 40,
                Font = new Font(Font, FontStyle.Bold)
            };
            // Four outcomes: not required, required with the manifest resource present, required
            // while the current version equals the second mode string, or required otherwise.
            messageLabel.Text = decision.Message + StringTable.StringAt258() + (decision.UpdateRequired ? UpdateLauncher.HasManifestResource ? StringTable.StringAt262() : currentVersion == StringTable.StringAt216() ? StringTable.StringAt261() : StringTable.StringAt260() : StringTable.StringAt259());
            // RightToLeft flow puts the first-added cancel button at the far right.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(installButton);
            // The Fill label is added first, so the top and bottom docked controls take their
            // space before it fills the rest.
            Controls.Add(messageLabel);
            Controls.Add(buttons);
            Controls.Add(title);
            installButton.Text = decision.UpdateRequired && decision.Manifest != null
                ? StringTable.StringAt264()
                : StringTable.StringAt263();
            if (decision.UpdateRequired && UpdateLauncher.HasManifestResource)
            {
                installButton.Text = StringTable.StringAt265();
            }

            // Three paths. When an update is required and the manifest resource exists, it opens a
            // target and keeps the dialog open. When there is no required update or no manifest,
            // it closes with Retry so the caller can act. Otherwise it downloads.
            async void Install(object sender, EventArgs e)
            {
                // Ignores repeated clicks while a download is in progress.
                if (updating)
                {
                    return;
                }

                if (decision.UpdateRequired && UpdateLauncher.HasManifestResource)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(StringTable.StringAt796()) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex);
                        messageLabel.Text = StringTable.StringAt1496();
                    }

                    return;
                }

                if (!decision.UpdateRequired || decision.Manifest == null)
                {
                    DialogResult = DialogResult.Retry;
                    Close();
                    return;
                }

                updating = true;
                installButton.Enabled = false;
                messageLabel.Text = StringTable.StringAt1497();
                try
                {
                    // DownloadedPath is set only when the download succeeds. Canceled or failed
                    // downloads leave it unchanged and keep the dialog open with a message.
                    DownloadedPath = await service.DownloadInstallerAsync(decision.Manifest, cancellation.Token);
                    // Mono's DialogResult setter raises FormClosing at once; cleared first so the
                    // handler below does not turn this close into a cancel.
                    updating = false;
                    DialogResult = DialogResult.OK;
                }
                catch (OperationCanceledException)
                {
                    messageLabel.Text = StringTable.StringAt1498();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    messageLabel.Text = StringTable.StringAt1499();
                }
                finally
                {
                    updating = false;
                    // The await may resume after the form is disposed. Touching controls then
                    // would fail, so all UI work here is skipped.
                    if (!IsDisposed)
                    {
                        installButton.Enabled = true;
                        // A cancel asked for through the button or a close attempt during the
                        // download wins over any result and closes with Cancel. A cancellation
                        // caused only by application shutdown leaves the dialog open.
                        if (cancellationRequested)
                        {
                            DialogResult = DialogResult.Cancel;
                        }

                        if (DialogResult == DialogResult.OK || cancellationRequested)
                        {
                            Close();
                        }
                    }
                }
            }

            installButton.Click += Install;
            cancelButton.Click += delegate
            {
                if (updating)
                {
                    cancellationRequested = true;
                    cancellation.Cancel();
                }
                else
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
            // Vetoes every close while downloading and turns it into a cancellation request. The
            // finally block above performs the real close.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (updating)
                {
                    e.Cancel = true;
                    cancellationRequested = true;
                    cancellation.Cancel();
                }
            };
            ControlTheme.StyleControls(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancels before disposing the source, so a download still running when the form
                // is disposed is stopped rather than left to complete.
                cancellation.Cancel();
                cancellation.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
