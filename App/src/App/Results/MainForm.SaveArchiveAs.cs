/*
 * Saves the open archive under a new name chosen by the user. The name must carry the expected
 * archive extension, and choosing the open archive's own path hands off to SaveSharedAsync
 * instead. Otherwise the layout and run id are captured on the UI thread, playback is reset and
 * ExportRequest.SaveFile runs on the thread pool; the new file is then opened as the workspace if
 * the same session is still current.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    internal sealed partial class MainForm
    {
        private async Task SaveArchiveAsAsync()
        {
            var request = new ExportRequest();
            request.session = this.archiveSession;
            // Nothing happens without an open archive or while a local or online operation is
            // running.
            if (request.session == null || this.isBusy || this.isOnlineBusy) return;
            request.dialog = new SaveFileDialog
            {
                Title = StringTable.SaveArchiveTitle(),
                Filter = StringTable.ArchiveFileFilter(),
                DefaultExt = StringTable.ArchiveDefaultExtension(),
                FileName = Path.GetFileName(request.session.Path)
            };
            try
            {
                if (request.dialog.ShowDialog(this) != DialogResult.OK) return;
                // Any other extension is rejected with an error before anything is written.
                if (!Path.GetExtension(request.dialog.FileName).Equals(StringTable.StringAt92(), StringComparison.OrdinalIgnoreCase))
                {
                    this.ShowError(new InvalidOperationException(StringTable.UnsupportedArchiveExtension()));
                    return;
                }
                // The chosen path is normalised and compared case-insensitively, so picking the
                // open file under a relative or differently cased name still takes the shared-save
                // path.
                if (string.Equals(Path.GetFullPath(request.dialog.FileName), request.session.Path, StringComparison.OrdinalIgnoreCase))
                {
                    await this.SaveSharedAsync();
                    return;
                }
                try
                {
                    request.bytes = this.SerializeLayout();
                    request.runId = this.archiveReader.Manifest.RunId;
                    this.isBusy = true;
                    this.UpdateButtonStates();
                    this.ResetPlayback();
                    await Task.Run(new Action(request.SaveFile));
                    // If the session was replaced or closed during the write, the new file is not
                    // opened.
                    if (!this.isShuttingDown && ReferenceEquals(request.session, this.archiveSession))
                    {
                        this.statusLabel2.Text = StringTable.SavedArchiveStatus() + request.dialog.FileName;
                        await this.OpenWorkspaceAsync(request.dialog.FileName, true);
                    }
                }
                catch (Exception caught)
                {
                    // Errors are not shown once shutdown has begun; the finally still clears the
                    // busy state.
                    if (!this.isShuttingDown) this.ShowError(caught);
                }
                finally
                {
                    this.isBusy = false;
                    this.UpdateButtonStates();
                }
            }
            finally
            {
                // The dialog is disposed on every exit, including cancel, the extension check and
                // the shared-save path.
                request.dialog.Dispose();
            }
        }
    }
}
