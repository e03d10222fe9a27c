/*
 * Builds the results window's command bar and welcome screen, and handles account sign-in,
 * connection status, layout serialization and crash-tolerant archive writing. It also holds small
 * event forwarders and data holders that the rest of the form uses. InitializeLayout folds menu
 * items into one tool strip, wraps it in a top panel and puts a centred welcome panel with recent
 * results over the diagram. InitializeConnection creates the two server clients, an account
 * drop-down, a status label and a 30-second poll timer. The shared flags controlsEnabled,
 * archiveSession, isBusy, isOnlineBusy and isLoadingArchive decide in UpdateButtonStates whether
 * the publish and account commands are enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using SelsaTix.GraphLib;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shows a modal dialog with a drop-down of the four allowed decimal-place counts and a
        /// check box that mirrors inputPaneButton. Nothing changes unless the user presses OK.
        /// </summary>
        private void ShowDecimalsDialog()
        {
            // The using chain disposes every named control and the dialog itself. The inline
            // frequency label is disposed with the dialog's Controls collection when the form is
            // disposed.
            using (Form dialog = new Form { Text = StringTable.AutomaticCalculationSettings(), ClientSize = new Size(500, 265), Font = Font, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            using (ComboBox file = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(245, 35, 220, 28) })
            using (CheckBox enabled = new CheckBox { Text = StringTable.StartCalculationOnOpen(), Checked = inputPaneButton.Checked, Enabled = inputPaneButton.Enabled, Bounds = new Rectangle(25, 90, 450, 30) })
            using (Label notice = new Label { Text = StringTable.AutomaticCalculationNote(), Bounds = new Rectangle(25, 132, 440, 58), ForeColor = Color.DimGray })
            using (Button ok = new Button { Text = StringTable.Ok(), DialogResult = DialogResult.OK, Bounds = new Rectangle(290, 215, 85, 30) })
            using (Button cancel = new Button { Text = StringTable.Cancel(), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(385, 215, 85, 30) })
            {
                dialog.Controls.AddRange(new Control[] { new Label { Text = StringTable.Frequency(), Bounds = new Rectangle(25, 38, 200, 25) }, file, enabled, notice, ok, cancel });
                file.Items.AddRange(new object[] { 4, 6, 10, 15 });
                file.SelectedItem = decimalPlaces;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                ControlTheme.StyleControls(dialog);
                // ShowDialog blocks until the dialog closes. On Cancel, Escape or closing the
                // window, decimalPlaces and inputPaneButton keep their previous state.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ApplyDecimalPlaces((int)file.SelectedItem);
                    inputPaneButton.Checked = enabled.Checked;
                }
            }
        }
        /// <summary>
        /// Composes the tab title from three table strings, with the middle one chosen by whether
        /// the input pane is active. It does nothing while chartTab has not been created yet.
        /// </summary>
        private void UpdateSectionTitle()
        {
            if (chartTab != null)
                chartTab.Text = StringTable.Results() + (activeGroup == inputPane ? StringTable.Input() : StringTable.Output()) + StringTable.ResultsSuffix();
        }
        private void InitializeLayout()
        {
            // The items are copied with ToArray first, because removing from Items while
            // enumerating it would throw. Removed items are disposed because no strip owns them
            // any more.
            foreach (ToolStripItem item in toolStrip.Items.Cast<ToolStripItem>().ToArray()) if (item.Text == StringTable.InvertColors()) { toolStrip.Items.Remove(item); item.Dispose(); }
            // inputPaneButton leaves the strip but is still used as a state holder by
            // ShowDecimalsDialog, which reads and writes Checked and Enabled. It is kept in
            // disposables because no strip owns it now.
            inputPaneButton.Owner?.Items.Remove(inputPaneButton);
            disposables.Add(inputPaneButton);
            // Items are recognised only by their current text. An item whose text differs gets no
            // icon and keeps its display style.
            foreach (ToolStripItem item in toolStrip.Items)
            {
                if (item.Text == StringTable.Calculate()) { item.Image = LoadIcon(StringTable.PlayArrowGlyph()); item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText; }
                if (item.Text == StringTable.Reset()) { item.Image = LoadIcon(StringTable.RestartGlyph()); item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText; }
            }
            toolStrip.AccessibleName = StringTable.ResultToolbar();
            // Appended at the end of the strip. Its click opens the automatic-calculation dialog.
            toolStrip.Items.Add(new ToolStripButton(StringTable.OpenAutomaticCalculationSettings(), null, delegate { ShowDecimalsDialog(); }));
            if (MainMenuStrip != null)
            {
                MenuStrip menu = MainMenuStrip;
                // Adding an item to another ToolStrip removes it from its old owner, so the
                // snapshot is required here too. Mono keeps the item in the old strip as well, and
                // disposing the menu below would dispose it, so it is removed from the menu first.
                foreach (ToolStripItem item in menu.Items.Cast<ToolStripItem>().ToArray()) { menu.Items.Remove(item); toolStrip.Items.Add(item); }
                // MainMenuStrip keeps the emptied strip: Mono's Form throws when it is set to null.
                Controls.Remove(menu);
                menu.Dispose();
            }
            // Items that do not fit move into the overflow drop-down instead of being clipped.
            toolStrip.CanOverflow = true;
            // Mono: an item that comes back from the overflow in a layout pass is then placed by
            // the overflow drop-down's layout and drawn over the first buttons, so the strip's
            // items are placed once more after each pass (PerformLayout is ignored inside one).
            toolStrip.LayoutCompleted += delegate { toolStrip.LayoutEngine.Layout(toolStrip, new LayoutEventArgs(toolStrip, null)); };
            // A one-cell table whose single row is auto-sized hosts the strip docked Fill. This
            // lets the top-docked panel take its height from the strip's preferred height.
            TableLayoutPanel commands = new TableLayoutPanel { Name = StringTable.CommandControlRoot(), Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.White };
            commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            commands.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Remove(toolStrip);
            toolStrip.Dock = DockStyle.Fill;
            commands.Controls.Add(toolStrip, 0, 0);
            Controls.Add(commands);
            ControlTheme.StyleToolStrip(toolStrip);
            ControlTheme.StyleControls(mainSplit.Panel2);
            // Every item without its own tooltip, including those moved from the menu, falls back
            // to showing its text.
            foreach (ToolStripItem item in toolStrip.Items)
                if (string.IsNullOrEmpty(item.ToolTipText)) item.ToolTipText = item.Text;
            // One ToolTip instance is shared with BuildRecentPanel, so the recent-result buttons
            // can show their full paths with it.
            ToolTip tips = new ToolTip();
            tips.SetToolTip(selectionBox, StringTable.ComponentLevelHint());
            disposables.Add(tips);
            mainSplit.BackColor = ControlTheme.BorderColor;
            mainSplit.SplitterWidth = 6;
            statusLabel2.ForeColor = ControlTheme.MutedColor;
            welcomePanel = new Panel { Name = StringTable.WelcomeScreen(), Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(248, 250, 253) };
            FlowLayoutPanel welcome = new FlowLayoutPanel { Width = 430, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
            Label title = new Label { Text = StringTable.WelcomeTitle(), Width = 420, Height = 42, Font = new Font(StringTable.StringAt121(), 18), ForeColor = ControlTheme.TextColor };
            welcome.Controls.Add(title);
            Label text = new Label { Text = StringTable.WelcomeDescription(), Width = 410, Height = 62, Font = new Font(StringTable.StringAt121(), 10), ForeColor = ControlTheme.MutedColor };
            welcome.Controls.Add(text);
            FlowLayoutPanel actions = new FlowLayoutPanel { Width = 420, Height = 48 };
            Button open = new Button { Text = StringTable.OpenResults(), AutoSize = true, Height = 34 };
            Button back = new Button { Text = StringTable.BackToEditor(), AutoSize = true, Height = 34 };
            // The click goes to a separate handler object that holds this form as MainWindow.
            open.Click += new WelcomePanelHandlers { MainWindow = this }.OnOpenClicked;
            back.Click += delegate { Close(); };
            actions.Controls.Add(open);
            actions.Controls.Add(back);
            welcome.Controls.Add(actions);
            FlowLayoutPanel history = BuildRecentPanel(tips);
            welcome.Controls.Add(history);
            welcomePanel.Controls.Add(welcome);
            // Keeps the welcome block centred, with at least 30 pixels of margin. For example, a
            // client 1000 wide and a block 430 wide give Left = 285. A client only 300 wide gives
            // (300 - 430) / 2 = -65, which is clamped to 30. Top uses PreferredSize because the
            // block auto-sizes.
            welcomePanel.Resize += delegate { welcome.Left = Math.Max(30, (welcomePanel.ClientSize.Width - welcome.Width) / 2); welcome.Top = Math.Max(30, (welcomePanel.ClientSize.Height - welcome.PreferredSize.Height) / 2); };
            ControlTheme.StyleControls(actions);
            open.BackColor = ControlTheme.AccentColor;
            open.ForeColor = Color.White;
            Diagram.Controls.Add(welcomePanel);
            welcomePanel.BringToFront();
            // Localization runs last so that it reaches every control created above.
            ControlLocalizer.LocalizeControl(this);
        }
        /// <summary>
        /// Builds the recent-results list from recentFiles. When there are no entries, it adds a
        /// single muted label, styles the panel and returns early.
        /// </summary>
        private FlowLayoutPanel BuildRecentPanel(ToolTip tips)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { Name = StringTable.RecentResults(), Width = 420, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(3, 12, 3, 3) };
            panel.Controls.Add(new Label { Text = StringTable.RecentResultsTitle(), AutoSize = true, ForeColor = ControlTheme.TextColor, Margin = new Padding(0, 0, 0, 8) });
            string[] recent = recentFiles.ReadEntries();
            if (recent.Length == 0) { panel.Controls.Add(new Label { Text = StringTable.NoRecentResults(), AutoSize = true, ForeColor = ControlTheme.MutedColor, Margin = Padding.Empty }); ControlTheme.StyleControls(panel);return panel; }
            foreach (string path in recent)
            {
                Button item = new Button { Text = Path.GetFileName(path) + Environment.NewLine + Path.GetDirectoryName(path), Width = 414, Height = 46, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, AccessibleName = StringTable.OpenResultsPage() + path, Margin = new Padding(0, 0, 0, 4) };
                tips.SetToolTip(item, path);
                // Each button gets its own handler holding its path.
                item.Click += new OpenFileHandler { path = path, MainWindow = this }.OnOpenAsync;
                panel.Controls.Add(item);
            }
            ControlTheme.StyleControls(panel);
            return panel;
        }
        /// <summary>
        /// Any value outside 4, 6, 10 and 15 becomes 6, so 8 gives 6 and 15 stays 15. Column 2 of
        /// every row in both panes is then re-formatted from the row's Raw text. Rows whose
        /// variable id contains the system-section string are skipped, while rows with no variable
        /// are re-formatted. Afterwards the rows are re-sorted and both grids are repainted.
        /// </summary>
        private void ApplyDecimalPlaces(int places)
        {
            decimalPlaces = places == 4 || places == 10 || places == 15 ? places : 6;
            foreach (AnalysisPane grid in new[] { inputPane, outputPane })
            {
                foreach (GridRow row in grid.Rows)
                {
                    if (row.Variable == null || !row.Variable.Id.Contains(StringTable.SystemSection()))
                        row.Cells[2] = FormatNumber(row.Raw);
                }
                grid.Grid.Invalidate();
            }
            SortRows();
            gridView.Invalidate();
        }
        /// <summary>
        /// The commands are enabled only when controls are enabled, an archive session exists and
        /// no busy or loading flag is set. Each button is null-checked because publishButton is
        /// assigned only if an item with the release-mode text is found, and accountButton is
        /// created late in InitializeConnection.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (IsDisposed) return;
            bool available = controlsEnabled && archiveSession != null && !isBusy && !isOnlineBusy && !isLoadingArchive;
            if (publishButton != null) publishButton.Enabled = available;
            if (accountButton != null) accountButton.Enabled = available;
            if (manageDevicesItem != null) manageDevicesItem.Enabled = available;
        }
        private void InitializeConnection()
        {
            cancellation = new CancellationTokenSource();
            string package = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt12(), StringTable.StringAt13(), StringTable.StringAt103());
            // The server address comes from the app setting, falling back to a table value. A
            // malformed address makes the Uri constructor throw. Both clients use the same Uri.
            Uri server = new Uri(System.Configuration.ConfigurationManager.AppSettings[StringTable.WebServerSettingKey()] ?? StringTable.ProductionWebServer());
            controller = new Client(server, package);
            serverClient = new ExchangeClient(server);
            accountMenu = new ToolStripDropDownButton(StringTable.StringAt103());
            accountMenu.DropDownItems.Add(StringTable.SignInOrRegister(), null, delegate { EnsureSignedIn(); });
            manageDevicesItem = accountMenu.DropDownItems.Add(StringTable.ManageDeviceAccess(), null, delegate { using (LoginForm dialog = new LoginForm(controller, null)) dialog.ShowDialog(this); });
            manageDevicesItem.Available = false;
            accountMenu.DropDown.ShowItemToolTips = true;
            accountMenu.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem signIn = new ToolStripMenuItem(StringTable.SignIn());
            // The item signs out a signed-in account and signs in otherwise (guests sign in).
            SignInMenuHandlers handlers = new SignInMenuHandlers { MainWindow = this, signIn = signIn };
            signIn.Click += handlers.OnSignInToggleAsync;
            accountMenu.DropDownItems.Add(signIn);
            accountMenu.DropDownOpening += handlers.UpdateSignInText;
            accountMenu.DropDownOpening += delegate { manageDevicesItem.Available = controller.SignedIn; };
            connectionLabel = new ToolStripLabel { Alignment = ToolStripItemAlignment.Right, Overflow = ToolStripItemOverflow.Never, AccessibleName = StringTable.SessionStatus() };
            toolStrip.Items.Add(connectionLabel);
            controller.StateChanged += UpdateConnectionStatus;
            // The timer ticks on the UI thread every 30 seconds and starts a connection check. The
            // label text itself is refreshed through controller.StateChanged, which is subscribed
            // above.
            pollTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            pollTimer.Tick += delegate { controller.CheckConnection(); };
            pollTimer.Start();
            // After the form is first shown, it awaits one connection check and then refreshes the
            // label, the section title and the button states.
            Shown += async delegate { await controller.CheckConnection(); UpdateConnectionStatus(); UpdateSectionTitle(); UpdateButtonStates(); };
            // Gives the label its initial text before any check has completed.
            UpdateConnectionStatus();
            accountButton = new ToolStripButton(StringTable.AccountMenu(), (Image)LoadIcon(StringTable.UserGlyph()), delegate { accountMenu.ShowDropDown(); }) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = StringTable.AccountStatusAndSwitching() };
            // Inserting at indexes 2 and 3 requires at least two items already on the strip. The
            // account button then sits directly before the drop-down it opens.
            toolStrip.Items.Insert(2, accountButton);
            toolStrip.Items.Insert(3, accountMenu);
            foreach (ToolStripItem item in toolStrip.Items)
            {
                // The publish command is found by its text, and the cast requires that item to be
                // a ToolStripButton.
                if (item.Text == StringTable.ReleaseMode())
                {
                    item.Text = StringTable.PublicResult();
                    publishButton = (ToolStripButton)item;
                    // It shares the open result as a recording (UploadRecordingAsync).
                    publishButton.Click += handlers.OnPublishAsync;
                    item.ToolTipText = StringTable.ReleaseModeHint();
                }
            }
            foreach (ToolStripItem item in toolStrip.Items)
                if (item.Text == StringTable.Dark()) { item.Text = StringTable.Mode(); item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText; }
            // Both clients live exactly as long as the form and are disposed when it closes.
            FormClosed += delegate { controller.Dispose(); serverClient.Dispose(); };
            // Sets the initial enabled state, so the commands stay disabled until the session and
            // flags allow them.
            UpdateButtonStates();
        }
        /// <summary>
        /// Returns true at once for a signed-in account that is not a guest. Guests and signed-out
        /// users get the login dialog, and the result is true only if that dialog ends with OK.
        /// </summary>
        private bool EnsureSignedIn()
        {
            if (controller.SignedIn && !controller.IsGuest) return true;
            using (LoginForm dialog = new LoginForm(controller, null)) return dialog.ShowDialog(this) == DialogResult.OK;
        }
        private void UpdateConnectionStatus()
        {
            if (IsDisposed) return;
            connectionLabel.Text = StringTable.Account() + controller.ConnectionText;
            // The label is green while connected and dim gray otherwise.
            connectionLabel.ForeColor = controller.Connected ? Color.FromArgb(25, 130, 75) : Color.DimGray;
        }
        /// <summary>
        /// Throws InvalidOperationException while an archive is still loading, or when the active
        /// document fails its save validation. Otherwise it builds the layout, checks it against
        /// the open archive's manifest and returns the serialized bytes. archiveReader must
        /// therefore be set.
        /// </summary>
        private byte[] SerializeLayout()
        {
            if (isLoadingArchive) throw new InvalidOperationException(StringTable.MergingResultsRunning());
            if (activeDocument != null && !activeDocument.ValidateForSave()) throw new InvalidOperationException(StringTable.ResetResultBeforeReleasing());
            FENTEVIK.Player.PlayerLayout metadata = BuildLayout();
            LayoutFile.Validate(metadata, archiveReader.Manifest);
            return PlayerLayoutStore.Serialize(metadata);
        }
        internal static void WriteArchiveSafely(string sourcePath, string targetPath, string status, byte[] newPlayerMetadata)
        {
            // The temporary file is created in the target's directory so that Replace or Move
            // stays on the same volume. The new GUID makes its name unique.
            string saving = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(targetPath)), StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt92());
            try
            {
                File.Copy(sourcePath, saving);
                // File.Copy keeps the source's attributes, so the read-only flag is cleared before
                // the copy is written to.
                File.SetAttributes(saving, File.GetAttributes(saving) & ~FileAttributes.ReadOnly);
                PlayerLayoutStore.Save(saving, status, newPlayerMetadata);
                // The written copy is reopened and every block is validated. A failure throws
                // before the target is touched, so the original stays intact.
                using (ResultArchiveReader verify = new ResultArchiveReader(saving)) verify.ValidateAllBlocks();
                // Replace swaps an existing target without keeping a backup, and Move is used when
                // there is no target yet. The finally block removes the temporary file only when a
                // step threw, because after a successful swap it no longer exists.
                if (File.Exists(targetPath)) File.Replace(saving, targetPath, null); else File.Move(saving, targetPath);
            }
            finally { if (File.Exists(saving)) File.Delete(saving); }
        }
        /// <summary>
        /// The flag is recorded even after disposal. The account menu stays disabled while online
        /// work runs.
        /// </summary>
        private void SetBusy(bool busy)
        {
            isOnlineBusy = busy;
            if (!IsDisposed) { accountMenu.Enabled = !busy; UpdateButtonStates(); }
        }
        private string CreateRunDirectory()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt12(), StringTable.StringAt216(), StringTable.StringAt103());
            // Dereferences controller.Session.user, so a session must exist. The run folder is
            // keyed by server, user id and a fresh GUID.
            return new LocalStore(root).RunDirectory(serverClient.Server, controller.Session.user.id, Guid.NewGuid().ToString(StringTable.StringAt83()));
        }
        /// <summary>
        /// Errors are ignored during shutdown or after disposal. A 401 clears the stored session
        /// before anything else, even when the error is shown afterwards. Cancellation only updates
        /// the status text and shows no error dialog.
        /// </summary>
        private void HandleError(Exception error)
        {
            if (isShuttingDown || IsDisposed) return;
            ApiException apiError = error as ApiException;
            if (apiError != null && apiError.StatusCode == 401) controller.ClearSession();
            if (error is OperationCanceledException) { statusLabel2.Text = StringTable.CalculationCancelled(); return; }
            ShowError(Client.ToUserException(error));
        }
        private void OnSessionChanged(object sender, EventArgs e)
        {
            OpenPlotWindow();
        }
        private void OnCompositionClicked(object sender, EventArgs e)
        {
            EditComposition();
        }
        private Tuple<double, double, int> GetTimeRangeState()
        {
            // Packs the range start, range end and the selected time-unit index into one
            // comparable value.
            return Tuple.Create(timeRange.RangeStart, timeRange.RangeEnd, timeUnitBox.SelectedIndex);
        }
        private void OnPlotWindowClosed(object sender, FormClosedEventArgs e)
        {
            activeDocument = null;
        }
        private void OnRefreshClicked(object sender, EventArgs e)
        {
            RefreshResults();
        }
        private double ScaleToTime(double value)
        {
            // Converts seconds into the selected unit by division. For example, if
            // SelectedUnitSeconds returns 60, then 120 becomes 2.
            return value / SelectedUnitSeconds();
        }
        private double ScaleToPixels(double value)
        {
            return value / SelectedUnitSeconds();
        }
        private bool IsSeriesChecked(Series series, int index)
        {
            // A series counts as checked only when the drop-down item at that index has the same
            // text and a Tag equal to the boxed ARGB int of the series colour. The index must be
            // within the drop-down's items.
            return overviewSeriesButton.DropDownItems[index].Text == series.LegendText && Equals(overviewSeriesButton.DropDownItems[index].Tag, series.Color.ToArgb());
        }
        private bool MatchesSelectedConnection(ResultConnection connection)
        {
            // The key is the active group's kind, a separator and the connection id. The result is
            // true only when the key exists and at least one of its entries is not exact.
            return sizesByGroup.ContainsKey(activeGroup.Kind + StringTable.StringAt514() + connection.Id) && sizesByGroup[activeGroup.Kind + StringTable.StringAt514() + connection.Id].Any(entry => !entry.Exact);
        }
        private bool MatchesSectionKind(ResultEntry entry)
        {
            // entry.Variable must not be null. Its kind is canonicalized before the comparison.
            return CanonicalName(entry.Variable.Kind) == activeGroup.Kind;
        }
        private void OnUpdateRequested(object sender, EventArgs e)
        {
            OpenResultDialog();
        }
        private void OnFitDiagram(object sender, EventArgs e)
        {
            Diagram.FitDiagram();
        }
        private void OnReloadDiagramClicked(object sender, EventArgs e)
        {
            ShowCanvasSettingsClick();
        }
        private void OnDetailsToggled(object sender, EventArgs e)
        {
            mainSplit.Panel2Collapsed = !showAnalysisItem.Checked;
        }
        private void OnFitPanelsClicked(object sender, EventArgs e)
        {
            FitPanelsToWidth();
        }
        private void OnFitDiagramClicked(object sender, EventArgs e)
        {
            Diagram.FitDiagram();
        }
        private void OnZoomOutClicked(object sender, EventArgs e)
        {
            // 0.8333333333333334 is 1 / 1.2, so one zoom-out undoes one zoom-in (1.2 × 0.8333… ≈
            // 1.0).
            Diagram.ChangeZoom(0.8333333333333334);
        }
        private void OnZoomInClicked(object sender, EventArgs e)
        {
            Diagram.ChangeZoom(1.2);
        }
        private void OnShowGridChanged(object sender, EventArgs e)
        {
            // While isRefreshing is set, values pushed into the controls during a refresh are not
            // written back to the diagram.
            if (!isRefreshing) Diagram.ShowGrid = showGridItem.Checked;
        }
        private void OnSnapChanged(object sender, EventArgs e)
        {
            if (!isRefreshing) Diagram.Snap = snapItem.Checked;
        }
        private void OnGridSizeChanged(object sender, EventArgs e)
        {
            if (!isRefreshing) Diagram.GridSize = (int)gridSizeInput.Value;
        }
        private void OnSaveLayoutClicked(object sender, EventArgs e)
        {
            SaveLayout(false);
        }
        private void OnOpenLayoutClicked(object sender, EventArgs e)
        {
            OpenLayout();
        }
        private void OnClearSelection(object sender, EventArgs e)
        {
            OpenPlotWindow(null as ResultVariable);
        }
        private void OnScriptsClicked(object sender, EventArgs e)
        {
            // The click does nothing unless an archive is open and its manifest includes scripts.
            if (archiveReader != null && archiveReader.Manifest.ScriptsIncluded)
            using (ScriptViewerForm dialog = new ScriptViewerForm(archiveReader.Manifest)) dialog.ShowDialog(this);
        }
        private void OnPaneTabChanged(object sender, EventArgs e)
        {
            SwitchPane();
        }
        private bool MatchesSectionKindAndFilter(ResultEntry entry)
        {
            // A stricter form of MatchesSectionKind: the id must also contain both the
            // system-section and the domain-section strings.
            return CanonicalName(entry.Variable.Kind) == activeGroup.Kind && entry.Variable.Id.Contains(StringTable.SystemSection()) && entry.Variable.Id.Contains(StringTable.DomainSection());
        }
        private double ToSelectedUnit(double value)
        {
            return value / SelectedUnitSeconds();
        }
        private void RefreshView()
        {
            // The pending flag is cleared first, so a new refresh can be scheduled even when this
            // call exits early or fails. Exceptions are shown to the user and not rethrown.
            refreshPending = false;
            if (isShuttingDown || IsDisposed) return;
            try { RefreshAll(); } catch (Exception exception) { ShowError(exception); }
        }
        private void CloseForm()
        {
            Close();
        }
        private void SignOutNow()
        {
            controller.ClearSession();
        }
        private sealed class PlotOption
        {
            public string Label;
            public string ScriptId;
            public string Unit;
            public bool HasStartValue;
            public string StartValue;
            /// <summary>
            /// -1 until an output index is assigned.
            /// </summary>
            public int OutputIndex = -1;
            public PlotOption() { }
        }
        /// <summary>
        /// List controls display ToString, so the text is shown while TimeSeconds (possibly null)
        /// carries the value.
        /// </summary>
        private sealed class TimeItem
        {
            public double? TimeSeconds { get; private set; }
            private readonly string text;
            public TimeItem(string text, double? seconds)
            {
                this.text = text;
                TimeSeconds = seconds;
            }
            public override string ToString()
            {
                return text;
            }
        }
        /// <summary>
        /// Pairs a hidden id with display text. ToString supplies the text that list controls show.
        /// </summary>
        private sealed class IdItem
        {
            public string Id { get; private set; }
            private readonly string text;
            public IdItem(string id, string text)
            {
                Id = id;
                this.text = text;
            }
            public override string ToString()
            {
                return text;
            }
        }
        private sealed class SeriesData
        {
            public string Id;
            public string Label;
            public double[] X;
            public double[] Y;
            public SeriesData() { }
        }
        private sealed class GridRow
        {
            /// <summary>
            /// Cells[2] holds the formatted value that ApplyDecimalPlaces rewrites from Raw.
            /// </summary>
            public object[] Cells;
            public string Raw;
            public string SampleTip;
            public ResultVariable Variable;
            public ResultVariable SecondaryVariable;
            public GridRow() { }
        }
        /// <summary>
        /// State of one analysis pane, either inputPane or outputPane: its grid and hosts, the rows
        /// behind the grid, and the sort state. SortColumn stays -1 until a column is sorted.
        /// </summary>
        private sealed class AnalysisPane
        {
            public string Section = StringTable.StringAt23();
            public string Kind;
            public AccessibleDataGridView Grid;
            public Label Empty;
            public TabPage Page;
            public Panel TableHost;
            public Panel ChartHost;
            public TabControl Sections;
            public SplitContainer Split;
            public string SectionOwner;
            public AccessibleDataGridView Components;
            public List<object[]> ComponentRows = new List<object[]>();
            public ResultSample Sample;
            public List<GridRow> Rows = new List<GridRow>();
            public int SortColumn = -1;
            public string Owner;
            public string Filter;
            public bool Descending;
            public AnalysisPane() { }
        }
        private sealed class ResultEntry
        {
            public int Index;
            public ResultVariable Variable;
            public ResultEntry() { }
        }
        private sealed class SizeEntry
        {
            public int Index;
            public double Size;
            /// <summary>
            /// Read by MatchesSelectedConnection, which looks for any entry that is not exact.
            /// </summary>
            public bool Exact;
            public SizeEntry() { }
        }
        private sealed class SampleValue
        {
            public ResultTag Tag;
            public ResultVariable Variable;
            public int Value;
            /// <summary>
            /// -1 until a quality is assigned.
            /// </summary>
            public int Quality = -1;
            public SampleValue() { }
        }
        /// <summary>
        /// The Category and DisplayName attributes group and label these properties when the object
        /// is shown in a property grid.
        /// </summary>
        private sealed class CanvasSettings
        {
            [System.ComponentModel.Category("Canvas")]
            [System.ComponentModel.DisplayName("Background style")]
            public CanvasBackgroundTypes Background { get; set; }
            [System.ComponentModel.Category("Canvas")]
            [System.ComponentModel.DisplayName("Background color")]
            public Color Color { get; set; }
            [System.ComponentModel.Category("Canvas")]
            [System.ComponentModel.DisplayName("Gradient top")]
            public Color Top { get; set; }
            [System.ComponentModel.Category("Canvas")]
            [System.ComponentModel.DisplayName("Gradient bottom")]
            public Color Bottom { get; set; }
            [System.ComponentModel.Category("Grid")]
            [System.ComponentModel.DisplayName("Show grid")]
            public bool Grid { get; set; }
            [System.ComponentModel.Category("Grid")]
            [System.ComponentModel.DisplayName("Snap to grid")]
            public bool Snap { get; set; }
            [System.ComponentModel.Category("Grid")]
            [System.ComponentModel.DisplayName("Grid size")]
            public int Spacing { get; set; }
        }
        private partial struct FormAwaiter : INotifyCompletion
        {
            private readonly MainForm form;
            /// <summary>
            /// The struct is its own awaiter, so GetAwaiter returns a copy of itself.
            /// </summary>
            public FormAwaiter GetAwaiter()
            {
                return this; 
            }
            public bool IsCompleted
            {
                get
                {
                    // Reports completion, letting the await continue synchronously, when the form
                    // is already disposed or the current thread is the one recorded in uiThreadId.
                    return form.IsDisposed || Thread.CurrentThread.ManagedThreadId == form.uiThreadId;
                }
            }
            public FormAwaiter(MainForm form)
            {
                this.form = form; 
            }
        }
    }
}
