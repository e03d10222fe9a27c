/*
 * Shows the client's runs in a grid, with toolbar and menu commands to poll, retry, open, delete
 * and remove them, and a storage usage readout. The form subscribes to client.StateChanged. Each
 * time it fires, RefreshRows rebuilds the grid and then calls UpdateCommands, which enables
 * commands and fills the details and storage labels from the current selection. The updating flag
 * is set while rows or the checkbox are changed in code, so the SelectionChanged and
 * CheckedChanged handlers ignore those changes. Command handlers never edit the grid themselves;
 * new rows appear only when the client raises StateChanged again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    /// <summary>
    /// Window over one Client; it reads run state from the client and sends every action back to
    /// it.
    /// </summary>
    internal sealed class RunBrowserForm : Form
    {
        /// <summary>
        /// Shared client whose SignedIn, Busy, Runs, Storage and Notice values drive every row,
        /// label and enabled flag in the form.
        /// </summary>
        private readonly Client client;
        /// <summary>
        /// MultiSelect is set to false here but switched to true in the constructor, so bulk delete
        /// and remove can act on several rows.
        /// </summary>
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = System.Drawing.Color.White, BorderStyle = BorderStyle.None };
        private readonly Label detailsLabel = new Label { Dock = DockStyle.Bottom, Height = 74, Padding = new Padding(12), ForeColor = System.Drawing.Color.DimGray };
        private readonly ToolStripButton pollButton = CreateButton(StringTable.StringAt127());
        private readonly ToolStripButton retryButton = CreateButton(StringTable.StringAt128());
        private readonly ToolStripButton openButton = CreateButton(StringTable.StringAt129());
        private readonly ToolStripMenuItem removeItem = new ToolStripMenuItem(StringTable.StringAt130());
        private readonly ToolStripMenuItem deleteOnlineItem = new ToolStripMenuItem(StringTable.StringAt131());
        private readonly ToolStripMenuItem deleteLocalItem = new ToolStripMenuItem(StringTable.StringAt132());
        private readonly Label storageLabel = new Label { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 6, 12, 2), AutoEllipsis = true };
        private readonly ProgressBar storageBar = new ProgressBar { Dock = DockStyle.Top, Height = 4, Maximum = 100, Style = ProgressBarStyle.Continuous };
        private readonly CheckBox autoOpenCheckBox = new CheckBox { Text = StringTable.StringAt133(), AutoSize = true, Margin = new Padding(0, 5, 0, 0) };
        /// <summary>
        /// True while RefreshRows or UpdateCommands change the grid or checkbox in code, so the
        /// event handlers do not react to those changes.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Request id of the first run at the previous refresh; a different value means a new run
        /// has arrived at the head of the list.
        /// </summary>
        private string lastLatestRequestId;
        public RunBrowserForm(Client state)
        {
            client = state;
            Text = StringTable.StringAt134(); Font = new System.Drawing.Font(StringTable.StringAt121(), 9F); Size = new System.Drawing.Size(1240, 640); MinimumSize = new System.Drawing.Size(780, 420); BackColor = System.Drawing.Color.White;
            deleteOnlineItem.Image = MenuIcons.GetMenuIcon(StringTable.StringAt135()); pollButton.Image = MenuIcons.GetMenuIcon(StringTable.StringAt136()); retryButton.Image = MenuIcons.GetMenuIcon(StringTable.StringAt137()); openButton.Image = MenuIcons.GetMenuIcon(StringTable.StringAt138()); removeItem.Image = MenuIcons.GetMenuIcon(StringTable.StringAt135());
            ToolStripMenuItem folder = new ToolStripMenuItem(StringTable.StringAt139(), MenuIcons.GetMenuIcon(StringTable.StringAt140())); folder.Click += OpenDownloadsFolder;
            deleteLocalItem.Image = MenuIcons.GetMenuIcon(StringTable.StringAt135()); deleteLocalItem.Click += DeleteLocalResultClicked;
            ToolStripMenuItem delete = new ToolStripMenuItem(StringTable.StringAt141(), MenuIcons.GetMenuIcon(StringTable.StringAt140())); delete.Click += ShowOnlineFiles;
            ToolStripDropDownButton files = new ToolStripDropDownButton(StringTable.StringAt142(), MenuIcons.GetMenuIcon(StringTable.StringAt140()));
            files.DropDownItems.AddRange(new ToolStripItem[] { folder, delete });
            ToolStripDropDownButton actions = new ToolStripDropDownButton(StringTable.StringAt143(), MenuIcons.GetMenuIcon(StringTable.StringAt135()));
            actions.DropDownItems.AddRange(new ToolStripItem[] { deleteLocalItem, deleteOnlineItem, new ToolStripSeparator(), removeItem });
            var toolbar = new ToolStrip { Dock = DockStyle.Top, AutoSize = false, Height = 42, ImageScalingSize = new System.Drawing.Size(20, 20), CanOverflow = true };
            toolbar.Items.AddRange(new ToolStripItem[] { pollButton, retryButton, new ToolStripSeparator(), openButton, new ToolStripSeparator(), files, actions });
            retryButton.ToolTipText = StringTable.StringAt144(); openButton.ToolTipText = StringTable.StringAt145();
            // One array drives both the image layout below and the image disposal when the form is
            // disposed.
            var tips = new ToolStripItem[] { pollButton, retryButton, openButton, removeItem, deleteOnlineItem, deleteLocalItem, folder, delete, files, actions };
            foreach (ToolStripItem item in tips) {
        item.ImageScaling = ToolStripItemImageScaling.SizeToFit;
        item.TextImageRelation = TextImageRelation.ImageBeforeText;
    }
            // Every image on these items is disposed with the form, so an image placed on one of
            // them must not be used anywhere else.
            Disposed += delegate {
        foreach (ToolStripItem item in tips)
            if (item.Image != null) item.Image.Dispose();
    };
            var busy = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 0, 12, 0), WrapContents = false, BackColor = System.Drawing.Color.White };
            busy.Controls.Add(autoOpenCheckBox); busy.Controls.Add(new Label{Text=StringTable.StringAt146(),AutoSize=true,ForeColor=System.Drawing.Color.DimGray,Margin=new Padding(24,6,0,0)});
            // SelectedRun still follows CurrentRow only, while delete-online and remove act on all
            // selected rows.
            grid.MultiSelect = true;
            // Columns are looked up by name below, so the names used for FillWeight must match
            // these. The two inserts at index 1 and 2 shift later columns right, which gives eight
            // columns in the order of the values passed to Rows.Add.
            grid.Columns.Add(StringTable.StringAt147(), StringTable.StringAt148()); grid.Columns.Add(StringTable.StringAt149(), StringTable.StringAt150()); grid.Columns.Add(StringTable.StringAt151(), StringTable.StringAt152()); grid.Columns.Add(StringTable.StringAt153(), StringTable.StringAt154()); grid.Columns.Add(StringTable.StringAt155(), StringTable.StringAt156()); grid.Columns.Add(StringTable.StringAt157(), StringTable.StringAt158());
            grid.Columns[StringTable.StringAt157()].FillWeight=80F;grid.Columns[StringTable.StringAt147()].FillWeight=150F;
            grid.Columns[StringTable.StringAt151()].FillWeight=100F;
            grid.Columns[StringTable.StringAt153()].FillWeight=55F;
            grid.Columns[StringTable.StringAt149()].FillWeight=55F;
            grid.Columns.Insert(1,new DataGridViewTextBoxColumn{Name=StringTable.StringAt159(),HeaderText=StringTable.StringAt160(),FillWeight=110F});
            grid.Columns.Insert(2,new DataGridViewTextBoxColumn{Name=StringTable.StringAt161(),HeaderText=StringTable.StringAt162(),FillWeight=140F});
            grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=System.Drawing.Color.FromArgb(234,240,247);grid.ColumnHeadersHeight=34;grid.RowTemplate.Height=30;
            // Docking follows add order: the Fill grid, added first, takes the space left over,
            // and the toolbar, added last, ends up topmost.
            Controls.Add(grid); Controls.Add(detailsLabel); Controls.Add(storageBar); Controls.Add(storageLabel); Controls.Add(busy); Controls.Add(toolbar);
            ControlTheme.StyleControls(this);
            // Detached both on close and on dispose, so a closed form is not rebuilt by later
            // state changes.
            client.StateChanged += RefreshRows;
            FormClosed += UnsubscribeOnClosed; Disposed += UnsubscribeOnDisposed;
            pollButton.Click += PollClicked; retryButton.Click += RetryClicked;
            openButton.Click += OpenClicked;
            deleteOnlineItem.Click += DeleteOnlineClicked;
            removeItem.Click += RemoveClicked;
            grid.SelectionChanged += GridSelectionChanged;
            autoOpenCheckBox.CheckedChanged += AutoOpenChanged;
            // Rows are filled at once so the grid is populated before the first poll started by
            // Shown finishes.
            Shown += FormShownHandler; RefreshRows();
        }
        private static ToolStripButton CreateButton(string text)
        {
            return new ToolStripButton(text) { AutoSize = true, DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        }

        /// <summary>
        /// Null when the grid has no current row or that row's Tag is not a RunRecord.
        /// </summary>
        private RunRecord SelectedRun
        {
            get
            {
                return grid.CurrentRow != null ? grid.CurrentRow.Tag as RunRecord : null;
            }
        }

        private void RefreshRows()
        {
            // StateChanged can still arrive while the form is being torn down, and touching the
            // grid then would fail.
            if (IsDisposed || Disposing)
            {
                return;
            }
            // Null when signed out or when the client has no runs.
            var latest = client.SignedIn ? client.Runs.FirstOrDefault()?.RequestId : null;
            // If the previous head was request "A" and it is now "B", the current row and the
            // selection both jump to "B". Otherwise the previous current run and every selected
            // request id are restored after the rebuild.
            var current = latest != lastLatestRequestId ? latest : SelectedRun?.RequestId;
            var selected = latest != lastLatestRequestId
                ? new[] { latest }
                : grid.SelectedRows.Cast<DataGridViewRow>().Select(row => (row.Tag as RunRecord)?.RequestId).ToArray();
            lastLatestRequestId = latest;
            // Rows.Clear, Rows.Add and setting CurrentCell all raise SelectionChanged; the flag
            // stops each one from calling UpdateCommands mid-rebuild.
            updating = true;
            try
            {
                grid.Rows.Clear();
                if (client.SignedIn)
                {
                    // At most the first 500 runs are shown.
                    foreach (var run in client.Runs.Take(500))
                    {
                        // Sizes are divided by 1,048,576, so 3,145,728 bytes becomes 3 before
                        // formatting. A missing Remote falls back to placeholder strings for id,
                        // progress and result.
                        var i = grid.Rows.Add(run.Title, run.FileName ?? run.Title, run.Description ?? StringTable.StringAt23(), run.Remote?.id ?? StringTable.StringAt163(), run.Status, run.Remote?.progress.HasValue == true ? run.Remote.progress.Value.ToString(StringTable.StringAt165()) + StringTable.StringAt166() : StringTable.StringAt164(), run.SubmittedUtc, run.Remote?.result_deleted == true ? StringTable.StringAt171() : (run.Remote?.result == null ? StringTable.StringAt167() : StringTable.StringAt168() + (run.Remote.result.size_bytes / 1048576.0).ToString(StringTable.StringAt169()) + StringTable.StringAt170()));
                        grid.Rows[i].Tag = run;
                        // Setting CurrentCell also changes the selection, so the loop below
                        // reapplies the saved selection afterwards.
                        if (run.RequestId == current) grid.CurrentCell = grid.Rows[i].Cells[0];
                    }
                }
                foreach (DataGridViewRow row in grid.Rows) row.Selected = selected.Contains((row.Tag as RunRecord)?.RequestId);
            }
            finally
            {
                // Cleared even if a row add throws, so later user selections are not ignored.
                updating = false;
            }
            // Runs after updating is cleared, with the restored current row.
            UpdateCommands();
        }

        private void UpdateCommands()
        {
            RunRecord run = SelectedRun;
            // Setting Checked raises CheckedChanged; the flag keeps AutoOpenChanged from writing
            // this value back to the client.
            updating = true;
            try
            {
                autoOpenCheckBox.Checked = run != null && run.AutoOpen;
            }
            finally
            {
                updating = false;
            }
            // Nothing but the checkbox state is enabled while the client is Busy. Open needs a
            // local result file, or a remote status equal to the table's finished-status string
            // with the result not deleted. Auto-open stays enabled unless the result is kept
            // online and no local file exists. Delete-online checks every selected row, not only
            // the current one.
            pollButton.Enabled = client.SignedIn && !client.Busy; retryButton.Enabled = run != null && !client.Busy; openButton.Enabled = (run?.ResultFile != null || (run?.Remote?.status == StringTable.StringAt63() && run.Remote.result_deleted != true)) && !client.Busy; autoOpenCheckBox.Enabled = run != null && !client.Busy && (run.Remote == null || run.Remote.keep_results_online != true || run.ResultFile != null); deleteOnlineItem.Enabled = client.SignedIn && !client.Busy && grid.SelectedRows.Cast<DataGridViewRow>().Any(row => { var r = row.Tag as RunRecord; return r?.Remote?.status == StringTable.StringAt63() && r.Remote.result_deleted != true; });
            StorageUsage storage = client.Storage;
            // The bar shows used bytes as a percentage clamped to 100. For example, 150 MiB used
            // against a 100 MiB quota gives 150, which shows as 100.
            storageLabel.Text = !client.SignedIn ? StringTable.StringAt183() : storage == null ? StringTable.StringAt182() : (storage.shared_guest ? StringTable.StringAt173() : StringTable.StringAt172()) + (storage.used_bytes / 1048576.0).ToString(StringTable.StringAt174()) + StringTable.StringAt175() + (storage.quota_bytes / 1048576.0).ToString(StringTable.StringAt176()) + StringTable.StringAt177() + (storage.available_bytes / 1048576.0).ToString(StringTable.StringAt174()) + StringTable.StringAt178() + (storage.projects_bytes / 1048576.0).ToString(StringTable.StringAt174()) + StringTable.StringAt179() + (storage.results_bytes / 1048576.0).ToString(StringTable.StringAt174()) + StringTable.StringAt180() + (storage.library_bytes / 1048576.0).ToString(StringTable.StringAt174()) + StringTable.StringAt181(); storageBar.Value = storage == null ? 0 : (int)Math.Min(100, 100.0 * storage.used_bytes / storage.quota_bytes);
            removeItem.Enabled = client.SignedIn && !client.Busy && grid.SelectedRows.Count > 0;
            deleteLocalItem.Enabled = run?.ResultFile != null && !client.Busy;
            // The first non-null value wins: receipt error, then run error, then the remote
            // message, then the client notice, then a default text.
            detailsLabel.Text = client.SignedIn ? (run?.ReceiptError ?? run?.Error ?? run?.Remote?.message ?? client.Notice ?? StringTable.StringAt184()) : StringTable.StringAt185();
            // LocalResultFile may throw; in that case a fallback text is appended instead of the
            // path.
            if (run?.ResultFile != null) try { detailsLabel.Text += StringTable.StringAt186() + client.LocalResultFile(run); } catch { detailsLabel.Text += StringTable.StringAt187(); }
        }

        private void OpenDownloadsFolder(object sender, EventArgs e)
        {
            try
            {
                // Created first so the shell has an existing folder to open.
                System.IO.Directory.CreateDirectory(client.DownloadsDirectory);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(client.DownloadsDirectory) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, StringTable.StringAt188()); }
        }

        private void DeleteLocalResultClicked(object sender, EventArgs e)
        {
            if (SelectedRun?.ResultFile == null) return;
            // Cancel is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(this, StringTable.StringAt189(), StringTable.StringAt190(), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            try
            {
                // SelectedRun is read again after the modal dialog, which returns the current row
                // at that moment.
                client.DeleteLocalResult(SelectedRun);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, StringTable.StringAt190());
            }
        }

        /// <summary>
        /// Modal; the dialog is disposed when it closes.
        /// </summary>
        private void ShowOnlineFiles(object sender, EventArgs e)
        {
            using (var model = new OnlineFilesForm(client))
            {
                model.ShowDialog(this);
            }
        }

        private void UnsubscribeOnClosed(object sender, FormClosedEventArgs e)
        {
            client.StateChanged -= RefreshRows;
        }

        private void UnsubscribeOnDisposed(object sender, EventArgs e)
        {
            client.StateChanged -= RefreshRows;
        }

        private async void PollClicked(object sender, EventArgs e)
        {
            // Failures are handled inside CrashReporter.RunGuardedAsync, so no exception escapes
            // this async void handler.
            await CrashReporter.RunGuardedAsync(this, StringTable.Mz(), PollAsync);
        }

        private Task PollAsync()
        {
            return client.Poll(true);
        }

        private async void RetryClicked(object sender, EventArgs e)
        {
            await CrashReporter.RunGuardedAsync(this, StringTable.mA(), RetryAsync);
        }

        private Task RetryAsync()
        {
            // SelectedRun is read when this runs, which may be null if no row is current.
            return client.Retry(SelectedRun);
        }

        private async void OpenClicked(object sender, EventArgs e)
        {
            await CrashReporter.RunGuardedAsync(this, StringTable.Lw(), OpenAsync);
        }

        private Task OpenAsync()
        {
            return client.Open(SelectedRun);
        }

        private async void DeleteOnlineClicked(object sender, EventArgs e)
        {
            // Only selected runs eligible for online deletion are collected, and they are
            // collected before the confirmation so the count shown matches what will be deleted.
            var runs = grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as RunRecord).Where(r => r?.Remote?.status == StringTable.StringAt63() && r.Remote.result_deleted != true).ToArray();
            if (runs.Length == 0 || MessageBox.Show(this, StringTable.ma() + runs.Length + StringTable.mB(), StringTable.mb(), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }

            // Deletes one run at a time. The first failure is shown and stops the loop, so later
            // runs are not attempted.
            foreach (var run in runs)
            {
                try
                {
                    await client.DeleteOnlineResult(run);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, StringTable.mb(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                }
            }
        }

        private async void RemoveClicked(object sender, EventArgs e)
        {
            // Rows without a RunRecord tag are skipped. Runs are collected before the prompt
            // because the grid may be rebuilt while the removals await.
            var runs = grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as RunRecord).Where(r => r != null).ToArray();
            if (runs.Length == 0 || MessageBox.Show(this, StringTable.mC() + runs.Length + StringTable.mc(), StringTable.mD(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // Same sequence as online deletion: one run at a time, stopping at the first failure.
            foreach (var run in runs)
            {
                try
                {
                    await client.Remove(run);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, StringTable.mD(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                }
            }
        }

        private void GridSelectionChanged(object sender, EventArgs e)
        {
            // Only user selection changes refresh the commands; rebuilds call UpdateCommands
            // themselves.
            if (!updating) UpdateCommands();
        }

        private void AutoOpenChanged(object sender, EventArgs e)
        {
            // Ignores programmatic checkbox changes and the case where no run is current.
            if (updating || SelectedRun == null) return;
            try
            {
                client.SetAutoOpen(SelectedRun, autoOpenCheckBox.Checked);
            }
            catch (Exception ex)
            {
                // The error is reported but the checkbox keeps its new state until the next
                // refresh.
                CrashReporter.ReportError(StringTable.StringAt191(), ex, this);
            }
        }

        private async void FormShownHandler(object sender, EventArgs e)
        {
            // Polls once the form is visible, so any error dialog has a shown owner.
            await CrashReporter.RunGuardedAsync(this, StringTable.md(), InitialPollAsync);
        }

        private Task InitialPollAsync()
        {
            return client.Poll(true);
        }
    }
}
