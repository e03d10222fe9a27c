/*
 * Dialog that lists files stored online through a Client, shows storage usage, and deletes the
 * selected files after a confirmation. RefreshAsync runs when the dialog is first shown and when
 * the refresh button is clicked; it fetches the list, fills the grid and then builds the storage
 * summary from the client's Storage values. DeleteSelectedAsync deletes the selected rows one at a
 * time and then reloads. Both share the Busy flag set by SetBusy, which disables the buttons and
 * grid, shows the wait cursor, blocks closing and makes a refresh return at once.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;

namespace App.Results
{
    // オンラインファイル管理ダイアログ。
    // 一覧の更新 / 削除 を一枚で扱う。削除前に確認を行う。
    internal sealed class OnlineFilesForm : Form
    {
        private readonly Client Controller;
        private readonly DataGridView Grid;
        private readonly Label StorageLabel;
        private readonly Label StatusLabel;
        private readonly Button RefreshButton;
        private readonly Button DeleteButton;
        private bool Busy;

        internal OnlineFilesForm(Client controller)
        {
            Controller = controller;
            Text = StringTable.StringAt193();
            // Uses the same font face that ControlTheme uses.
            Font = new Font(StringTable.StringAt121(), 9f);
            ClientSize = new Size(920, 560);
            MinimumSize = new Size(720, 400);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            Grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Column order must match the values passed to Rows.Add in RefreshAsync: title, kind
            // label, then size in megabytes.
            Grid.Columns.Add(StringTable.StringAt194(), StringTable.StringAt195());
            Grid.Columns.Add(StringTable.StringAt196(), StringTable.StringAt197());
            Grid.Columns.Add(StringTable.StringAt198(), StringTable.StringAt199());
            // With the middle column at the default weight of 100, the total is 335, so the title
            // column takes 180/335 ≈ 54% of the width, the kind column about 30% and the size
            // column about 16%.
            Grid.Columns[0].FillWeight = 180f;
            Grid.Columns[2].FillWeight = 55f;

            StorageLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(12),
                BackColor = Color.FromArgb(234, 240, 247)
            };
            StatusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                Padding = new Padding(10),
                ForeColor = Color.DimGray
            };

            RefreshButton = new Button { Text = StringTable.StringAt127(), AutoSize = true };
            DeleteButton = new Button { Text = StringTable.StringAt192(), AutoSize = true };
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(8, 4, 8, 4)
            };
            actions.Controls.Add(RefreshButton);
            actions.Controls.Add(DeleteButton);

            RefreshButton.Image = MenuIcons.GetMenuIcon(StringTable.StringAt136());
            DeleteButton.Image = MenuIcons.GetMenuIcon(StringTable.StringAt135());
            foreach (Button button in new[] { RefreshButton, DeleteButton })
            {
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
            }

            // Docked controls are laid out in reverse add order, so StorageLabel, added last,
            // takes the very top, the action bar sits under it, the status label takes the bottom
            // and the fill grid gets the rest.
            Controls.Add(Grid);
            Controls.Add(StatusLabel);
            Controls.Add(actions);
            Controls.Add(StorageLabel);
            // Styling runs after every control is added so that the theme walk reaches the grid,
            // the flow panel and both buttons.
            ControlTheme.StyleControls(this);

            RefreshButton.Click += async delegate { await RefreshAsync(); };
            // The first load starts on Shown, so the dialog is already visible while the list is
            // fetched.
            Shown += async delegate { await RefreshAsync(); };
            DeleteButton.Click += async delegate { await DeleteSelectedAsync(); };
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                // 作業中はダイアログを閉じさせない。
                if (Busy) e.Cancel = true;
            };
            // ボタン画像の GDI+ ハンドルを解放する。
            Disposed += delegate
            {
                RefreshButton.Image.Dispose();
                DeleteButton.Image.Dispose();
            };
        }

        private void SetBusy(bool busy)
        {
            Busy = busy;
            // One chained assignment so the two buttons and the grid always switch together.
            RefreshButton.Enabled = DeleteButton.Enabled = Grid.Enabled = !busy;
            UseWaitCursor = busy;
        }

        private async Task RefreshAsync()
        {
            // A refresh requested while a fetch or a delete is still running is dropped, not
            // queued.
            if (Busy) return;
            SetBusy(true);
            try
            {
                var files = await Controller.GetOnlineFiles();
                // The form may be disposed while the fetch is pending; its controls are then left
                // untouched.
                if (IsDisposed) return;
                Grid.Rows.Clear();
                foreach (var f in files)
                {
                    // One kind value maps to the feature-extraction label and another to the
                    // native-scalar label; any other value falls back to the net-sum label. Sizes
                    // are divided by 1024 × 1024, so 3,145,728 bytes becomes 3 before formatting.
                    int row = Grid.Rows.Add(
                        f.title,
                        f.kind == StringTable.MlpKind() ? StringTable.KindMlpFeatureExtraction() :
                            (f.kind == StringTable.GnnKind() ? StringTable.KindGnnNativeScalar() : StringTable.KindMlpNetSum()),
                        (f.size_bytes / (1024.0 * 1024.0)).ToString(StringTable.StringAt174()));
                    // The row keeps its StoredFile so that DeleteSelectedAsync can recover it from
                    // the selected rows.
                    Grid.Rows[row].Tag = f;
                }
                var storage = Controller.Storage;
                // The prefix depends on shared_guest; used, quota and available bytes are each
                // converted to megabytes the same way and joined with fixed separators.
                StorageLabel.Text = (storage.shared_guest ? StringTable.OnlineStorageShared() : StringTable.OnlineStorageUsed())
                    + StringTable.StringAt82()
                    + (storage.used_bytes / (1024.0 * 1024.0)).ToString(StringTable.StringAt174())
                    + StringTable.StringAt175()
                    + (storage.quota_bytes / (1024.0 * 1024.0)).ToString(StringTable.StringAt176())
                    + StringTable.StringAt177()
                    + (storage.available_bytes / (1024.0 * 1024.0)).ToString(StringTable.StringAt174())
                    + StringTable.OnlineStorageRemainingSuffix();
                StatusLabel.Text = StringTable.OnlineFileStatusIdle();
            }
            catch (Exception e)
            {
                // If the failure comes after Rows.Clear, the grid stays empty or partly filled,
                // and the error text replaces the status.
                StatusLabel.Text = e.Message;
            }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        private async Task DeleteSelectedAsync()
        {
            // Rows whose Tag is not a StoredFile are skipped; an empty selection returns before
            // any prompt.
            var selected = Grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag as StoredFile).Where(f => f != null).ToArray();
            if (selected.Length == 0) return;
            // When any selected entry has this kind, the folder warning replaces the message that
            // shows the count.
            bool containsFolder = selected.Any(f => f.kind == StringTable.StringAt147());
            string message = containsFolder
                ? StringTable.OnlineFileDeleteFolderMessage()
                : StringTable.OnlineFileDeleteMessagePrefix() + selected.Length + StringTable.OnlineFileDeleteMessageSuffix();
            // Cancel is the default button, so pressing Enter closes the prompt without deleting.
            if (MessageBox.Show(this, message, StringTable.OnlineFileDeleteTitle(),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }
            SetBusy(true);
            try
            {
                // Deletes run one after another; if one throws, the remaining files are skipped
                // while earlier deletions stand.
                foreach (var file in selected)
                {
                    await Controller.DeleteOnlineFile(file);
                }
                StatusLabel.Text = StringTable.OnlineFileDeleted();
            }
            catch (Exception e)
            {
                StatusLabel.Text = e.Message;
            }
            finally
            {
                // Busy must be cleared first, or the Busy guard in RefreshAsync would return at
                // once and the list would not reload after a delete or a failure.
                SetBusy(false);
                await RefreshAsync();
            }
        }
    }
}
