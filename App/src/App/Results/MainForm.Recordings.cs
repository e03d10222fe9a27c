/*
 * Moves result archives between the open workspace and the recording server. Upload writes a
 * snapshot of the current archive plus the serialized layout into a fresh run directory, sends it
 * under a new identifier and then deletes the snapshot. Download lets the user pick a recording,
 * fetches it to a temporary file, checks that its project and run ids match the selection and that
 * its blocks validate, then persists it to a per-user local store and opens it. Both hold the busy
 * state while they run and pass failures to HandleError.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;

namespace App.Results
{
    internal sealed partial class MainForm
    {
        private async Task UploadRecordingAsync()
        {
            // Captured once so the background write uses this session even if the field changes
            // during the awaits.
            var session = this.archiveSession;
            // Upload needs an open archive, no local or online operation in progress and a
            // signed-in user; otherwise it returns without a message.
            if (session == null || this.isBusy || this.isOnlineBusy || !this.EnsureSignedIn()) return;
            using (var dialog = new RenameDialog(this.archiveReader.Manifest.ProjectName))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Computed before the try so the finally can delete whatever snapshot was written,
                // whichever later step fails.
                var snapshotPath = Path.Combine(this.CreateRunDirectory(), StringTable.UploadArchiveFileName());
                this.SetBusy(true);
                try
                {
                    // Layout and manifest ids are read on the UI thread before the work moves to
                    // the thread pool.
                    var runBytes = this.SerializeLayout();
                    var projectId = this.archiveReader.Manifest.ProjectId;
                    var runId = this.archiveReader.Manifest.RunId;
                    this.statusLabel2.Text = "Preparing public result archive…";
                    await Task.Run(() => MainForm.WriteArchiveSafely(
                        session.Path, snapshotPath, runId, runBytes), this.cancellation.Token);
                    // A new Guid in "N" format (32 hex digits, no hyphens) is passed on each call.
                    var recording = await this.serverClient.SaveRecording(
                        this.controller.Session, snapshotPath, dialog.RecordingTitle, projectId, runId,
                        Guid.NewGuid().ToString("N"), this.cancellation.Token);
                    // The status label is left alone once shutdown has begun.
                    if (!this.isShuttingDown) this.statusLabel2.Text = "Uploaded “" + recording.title + "” (#" + recording.id + ") as a read-only recording.";
                }
                catch (Exception caught) { this.HandleError(caught); }
                finally
                {
                    if (File.Exists(snapshotPath)) File.Delete(snapshotPath);
                    this.SetBusy(false);
                }
            }
        }

        private async Task DownloadRecordingAsync()
        {
            // Unlike upload, this needs no open archive and does not check isBusy.
            if (this.isOnlineBusy || !this.EnsureSignedIn()) return;
            // Busy is set before the browser dialog opens and stays set while the user picks; the
            // outer finally clears it on every exit, including cancel.
            this.SetBusy(true);
            try
            {
                using (var dialog = new RecordingBrowserForm(this.serverClient, this.controller.Session, this.cancellation.Token, this.SignOutNow))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    Recording item = dialog.Selected;
                    var temporary = Path.Combine(this.CreateRunDirectory(), StringTable.DownloadArchiveFileName());
                    var localStore = new LocalStore(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "FENTEVIK", "player", "results"));
                    // The final file name comes from the recording's title and id inside the
                    // per-user results folder.
                    var localFile = localStore.NewResultPath(item.title, item.id);
                    try
                    {
                        this.statusLabel2.Text = StringTable.DownloadingStatus();
                        await this.serverClient.DownloadRecording(this.controller.Session, item, temporary, this.cancellation.Token);
                        await Task.Run(() =>
                        {
                            using (var reader = new ResultArchiveReader(temporary))
                            {
                                // The downloaded manifest must name the same project and run as
                                // the selected entry, compared case-insensitively; a mismatch
                                // throws before anything is persisted.
                                if (!string.Equals(reader.Manifest.ProjectId, item.project_id, StringComparison.OrdinalIgnoreCase)
                                    || !string.Equals(reader.Manifest.RunId, item.run_id, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException("Downloaded archive identity does not match the selected recording");
                                reader.ValidateAllBlocks();
                            }
                        }, this.cancellation.Token);
                        // Only an archive that passed both checks is copied into the local store.
                        await Task.Run(() => localStore.PersistDownloadedFile(temporary, localFile), this.cancellation.Token);
                    }
                    finally
                    {
                        // The temporary download is removed whether validation or persisting
                        // succeeded or threw.
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                    string warning = null;
                    // A failed confirmation does not undo the download; its message is kept and
                    // shown as a status warning after the workspace opens.
                    try { await this.serverClient.ConfirmRecordingDownload(this.controller.Session, item, this.cancellation.Token); }
                    catch (Exception caught) { warning = "Portal confirmation failed: " + Client.ToUserException(caught).Message; }
                    if (this.isShuttingDown) return;
                    // Busy is cleared before opening the workspace, and the outer finally clears
                    // it again.
                    this.SetBusy(false);
                    await this.OpenWorkspaceAsync(localFile, false);
                    // Set after opening, so the warning is the status that remains.
                    if (warning != null && !this.isShuttingDown) this.statusLabel2.Text = warning;
                }
            }
            catch (Exception caught) { this.HandleError(caught); }
            finally
            {
                this.SetBusy(false);
            }
        }
    }
}
