/*
 * Saves the player layout for the open result archive, loads an archive together with its stored
 * layout, and starts playback; the small nested classes hold the fields that event handlers,
 * predicates and grid callbacks read. Saving runs through SaveSharedAsync, which lets overlapping
 * callers share one SaveAsync task; that task writes on the thread pool and then checks that the
 * same archive is still open. LoadPathAsync opens and validates off the UI thread, then swaps in
 * the new archive only while its operation number is still the latest. If a later step fails, it
 * restores the captured workspace, and when it succeeds it disposes that workspace. State shared
 * across these paths includes pendingSave, isBusy, loadGeneration, seekVersion, playbackIndex and
 * archiveSession.
 */
using App.Strings;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using Charting;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Callers that arrive while a save is in flight await that same task and get its result
        /// instead of starting a second write.
        /// </summary>
        private async Task<bool> SaveSharedAsync()
        {
            if (pendingSave != null)
            {
                return await pendingSave;
            }
            Task<bool> p = SaveAsync();
            pendingSave = p;
            try
            {
                return await p;
            }
            finally
            {
                // The reference check keeps this caller from clearing pendingSave if it has since
                // been set to a different task.
                if (pendingSave == p) pendingSave = null;
            }
        }

        private async Task<bool> SaveAsync()
        {
            await SwitchToUiThread();
            global::Charting.ResultArchive session = archiveSession;
            // This return comes before the try, so the finally below does not reset isBusy that
            // another operation may be holding.
            if (session == null || isBusy || isOnlineBusy) return false;
            try
            {
                // The layout is serialized before isBusy is set; if this throws, the catch reports
                // it and the finally still clears the busy state.
                byte[] bytes = SerializeLayout();
                isBusy = true;
                UpdateButtonStates();
                ResetPlayback();
                statusLabel2.Text = StringTable.my();
                activeDocument?.SaveStatus(statusLabel2.Text);
                // The run id is read on the UI thread so the background write does not touch
                // archiveReader.
                string runId = archiveReader.Manifest.RunId;
                await Task.Run(() => global::Charting.PlayerLayoutStore.Save(session.Path, runId, bytes));
                await SwitchToUiThread();
                // If the archive was replaced or the form is closing during the write, the bytes
                // are already on disk under the old path, but the fingerprint and status are left
                // alone and false is returned.
                if (isShuttingDown || !ReferenceEquals(session, archiveSession)) return false;
                UpdateFingerprint(bytes);
                statusLabel2.Text = StringTable.mZ() + session.Path;
                activeDocument?.SaveStatus(statusLabel2.Text);
                return true;
            }
            catch (Exception ex)
            {
                // The exception may surface after the thread-pool write, so the UI thread is
                // resumed before the labels are touched.
                await SwitchToUiThread();
                if (!isShuttingDown)
                {
                    statusLabel2.Text = StringTable.mz() + ex.Message;
                    activeDocument?.SaveStatus(statusLabel2.Text);
                }
                return false;
            }
            finally
            {
                // Runs for the false return on the stale-session path as well as for success and
                // failure.
                isBusy = false;
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for event code; because it is async void, an exception from
        /// OpenWorkspaceAsync is raised on the UI synchronization context rather than returned.
        /// </summary>
        private async void LoadResultAsync(string path)
        {
            await OpenWorkspaceAsync(path, false);
        }

        private async Task LoadPathAsync(string path)
        {
            await SwitchToUiThread();
            ResetPlayback();
            // Each load takes a new operation number; any older load that resumes later compares
            // against loadGeneration and backs out, so only the latest request installs its archive.
            int operation = Interlocked.Increment(ref loadGeneration);
            // seekVersion is bumped too, so code that captured the old value sees that a load has
            // started.
            Interlocked.Increment(ref seekVersion);
            if (trendLoadCancellation != null) trendLoadCancellation.Cancel();
            global::Charting.ResultArchive candidate = null;
            PlotSessionState placement = null;
            // nativeInstalled marks the point after which the old workspace has been swapped out
            // and must be rolled back; successful is set only after the last cancellation check;
            // restored turns false when the rollback itself fails.
            bool nativeInstalled = false, successful = false, restored = true;
            isLoadingArchive = true;
            SetControlsEnabled(false);
            statusLabel2.Text = StringTable.NA();
            try
            {
                candidate = await global::Charting.ResultArchive.OpenAsync(path);
                // The layout is read and validated against the new manifest on the thread pool; a
                // null result means no stored layout, and the archive then opens with defaults.
                FENTEVIK.Player.PlayerLayout requestedLayout = await Task.Run(() =>
                {
                    FENTEVIK.Player.PlayerLayout loaded = global::Charting.PlayerLayoutStore.Read(path);
                    if (loaded != null)
                    {
                        global::Charting.LayoutFile.Validate(loaded, candidate.Reader.Manifest);
                        global::Charting.LayoutFile.DisposeImages(loaded);
                    }
                    return loaded;
                });
                await SwitchToUiThread();
                // Nothing in the workspace has changed yet, so a stale or closing load only
                // retires its own archive.
                if (isShuttingDown || IsDisposed || operation != loadGeneration) { candidate.Retire(); return; }
                ReportStatus?.Invoke(StringTable.Na());
                // The captured placement holds the previous view, session, chart window and each
                // window's Enabled flag, used either to restore on failure or to dispose after
                // success.
                placement = CaptureWorkspace();
                foreach (Form window in placement.Windows.Keys) window.Enabled = false;
                // nativeInstalled is set before Diagram and ApplySample run, so an exception from
                // any of them goes through the rollback.
                activeDocument = null; nativeInstalled = true; archiveSession = candidate; archiveReader = candidate.Reader;
                Diagram = CreateView(placement.NativeView);
                ApplySample(candidate.Initial, requestedLayout, null, true, true);
                if (requestedLayout?.DisplayedTrend != null)
                {
                    RefreshAll(); await ApplyDraftPlotAsync(requestedLayout.DisplayedTrend);
                }
                // This is checked again because ApplyDraftPlotAsync awaits; throwing sends a
                // superseded install into the catch, where it is rolled back while successful is
                // still false.
                if (isShuttingDown || IsDisposed || operation != loadGeneration) throw new OperationCanceledException();
                RestoreNativeView(placement);
                ReportStatus?.Invoke(StringTable.NB());
                // Passing null here, where SaveAsync passes the written bytes, gives the
                // fingerprint a separate state for a freshly loaded archive.
                UpdateFingerprint(null);
                successful = true;
                recentFiles.AddRecent(path);
                // The old workspace is torn down only after success; an exception from here on
                // skips the rollback and is reported with the Nc prefix.
                CloseAllPlots();
                if (placement.ChartWindow != null) placement.ChartWindow.CloseDialog();
                if (placement.Session != null) placement.Session.Retire();
                placement.NativeView.Dispose();
            }
            catch (Exception ex)
            {
                await SwitchToUiThread();
                // The install is rolled back while it is still the live one, also for a superseded
                // or closing load; a newer load that has installed its own archive keeps it.
                if (nativeInstalled && !successful && ReferenceEquals(candidate, archiveSession))
                {
                    // A rollback failure is wrapped together with the original error in one
                    // AggregateException, and restored picks the status message below.
                    try { RestoreWorkspace(placement); } catch (Exception restore) { restored = false; ex = new AggregateException(StringTable.Nb(), ex, restore); }
                }
                // The archive is retired only when it is not the live one, meaning it was either
                // never installed or has been rolled back.
                if (candidate != null && !ReferenceEquals(candidate, archiveSession)) candidate.Retire();
                // A superseded or closing load reports nothing, because the newer operation owns
                // the status line.
                if (isShuttingDown || IsDisposed || operation != loadGeneration) return;
                // There are three cases: a failure after success gets the Nc prefix, a failure
                // that was rolled back gets the NC prefix, and a failed rollback shows only the
                // combined message.
                statusLabel2.Text = successful ? StringTable.Nc() + ex.Message : restored ? StringTable.NC() + ex.Message : ex.Message;
                if (ReportError != null) ReportError(ex); else ShowError(ex);
            }
            finally
            {
                // This runs on every path, including the early stale returns, so the loading flags
                // and the disabled windows never stay stuck.
                isLoadingArchive = false;
                isLoading = false;
                if (placement != null)
                {
                    foreach (KeyValuePair<Form, bool> item in placement.Windows)
                        if (!item.Key.IsDisposed) item.Key.Enabled = item.Value;
                }
                // Controls come back only when some archive is open, which may be the restored
                // previous one.
                if (!IsDisposed && !isShuttingDown) SetControlsEnabled(archiveReader != null);
            }
        }

        private async void StartPlayback()
        {
            // Each call takes a new playbackIndex; a call whose number is overtaken during the
            // rewind await stops before starting the timer.
            playbackIndex++;
            int operation = playbackIndex;
            if (archiveReader == null) return;
            // At the end of the timeline playback restarts from sample 0.
            if (timeRange.Value == timeRange.Maximum) await SeekAsync(0, null, false);
            if (archiveReader == null || currentSample == null || isShuttingDown || operation != playbackIndex) return;
            // currentTime and the restarted playClock anchor the timer so that elapsed wall time
            // is measured from the current sample.
            currentTime = currentSample.TimeSeconds;
            playClock.Restart();
            isPlaying = true;
            playPauseButton.Text = StringTable.ND();
            UpdatePlayImage();
            playbackTimer.Start();
        }

        /// <summary>
        /// Carries the references that form-level event handlers use; mainForm and playerForm are
        /// separate fields, and each handler uses the one it names.
        /// </summary>
        private sealed class FormHandlers
        {
            public MainForm mainForm;

            public string initialPath;

            public MainForm playerForm;

            public SplitContainer split;

            internal void RefreshView(object sender, EventArgs e)
            {
                playerForm.OpenResultDialog();
            }

            internal void FitDiagramClick(object sender, EventArgs e)
            {
                playerForm.Diagram.FitDiagram();
            }

            internal void ZoomOutClick(object sender, EventArgs e)
            {
                // The zoom factors are reciprocals, so one zoom in followed by one zoom out
                // returns to the same scale.
                playerForm.Diagram.ChangeZoom(1.0 / 1.2);
            }

            internal void ZoomInClick(object sender, EventArgs e)
            {
                playerForm.Diagram.ChangeZoom(1.2);
            }

            /// <summary>
            /// Passes the neighbouring index as is; at either end of the range it falls outside the
            /// slider, and SetSampleIndex receives that value.
            /// </summary>
            internal void StepBackClick(object sender, EventArgs e)
            {
                playerForm.SetSampleIndex(playerForm.timeRange.Value - 1);
            }

            internal void StepForwardClick(object sender, EventArgs e)
            {
                playerForm.SetSampleIndex(playerForm.timeRange.Value + 1);
            }

            internal void PlayPauseClick(object sender, EventArgs e)
            {
                if (playerForm.isPlaying) playerForm.ResetPlayback();
                else playerForm.StartPlayback();
            }

            /// <summary>
            /// While playing, the clock is re-anchored at the current sample so the new speed
            /// applies from this point rather than over the time already elapsed.
            /// </summary>
            internal void SpeedChanged(object sender, EventArgs e)
            {
                if (playerForm.isPlaying)
                {
                    playerForm.currentTime = playerForm.currentSample.TimeSeconds;
                    playerForm.playClock.Restart();
                }
            }

            /// <summary>
            /// Index 0 hides summaries, 1 shows them, 2 shows all summaries, and 3 shows summaries
            /// with the project's flyout visibility.
            /// </summary>
            internal void ViewOptionsChanged(object sender, EventArgs e)
            {
                playerForm.Diagram.UseProjectFlyoutVisibility = playerForm.flyoutModeBox.SelectedIndex == 3;
                playerForm.Diagram.ShowStreamSummaries = playerForm.flyoutModeBox.SelectedIndex != 0;
                playerForm.Diagram.ShowAllStreamSummaries = playerForm.flyoutModeBox.SelectedIndex == 2;
                playerForm.Diagram.Invalidate();
            }

            internal void ItemSelected(object sender, EventArgs e)
            {
                IdItem id = playerForm.selectionBox.SelectedItem as IdItem;
                // Skipped while loading or when the item is already selected, which avoids a
                // redundant redraw.
                if (!playerForm.isLoading && id != null && playerForm.Diagram.SelectedId != id.Id)
                {
                    playerForm.Diagram.SetSelection(id.Id);
                    playerForm.RequestRedraw();
                }
            }

            internal void SearchKeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    string query = playerForm.selectionBox.Text.Trim();
                    // Picks the first item whose text contains the query, ignoring case; an empty
                    // query matches the first item, since IndexOf of an empty string returns 0.
                    IdItem selected = playerForm.selectionBox.Items.Cast<IdItem>().FirstOrDefault(item => item.ToString().IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (selected != null)
                    {
                        playerForm.selectionBox.SelectedItem = selected;
                    }
                    // SuppressKeyPress keeps the Return key from being processed further by the
                    // combo box.
                    e.SuppressKeyPress = true;
                }
            }

            internal void SelectionBoxLeave(object sender, EventArgs e)
            {
                // When focus leaves with free text and no chosen item, the box is set back to the
                // diagram's current selection.
                if (playerForm.selectionBox.SelectedIndex < 0) playerForm.SelectUnit(playerForm.Diagram.SelectedId);
            }

            internal void FilterTextChanged(object sender, EventArgs e)
            {
                playerForm.RequestRedraw();
            }

            internal void SeekToSelectedTime(object sender, EventArgs e)
            {
                TimeItem item = playerForm.eventList.SelectedItem as TimeItem;
                if (item != null && item.TimeSeconds.HasValue) playerForm.SeekToTime(item.TimeSeconds.Value);
            }

            internal void TimelineValueChanged(object sender, EventArgs e)
            {
                if (!playerForm.isLoading && playerForm.archiveReader != null)
                {
                    try
                    {
                        playerForm.SeekToIndex(playerForm.timeRange.Value);
                    }
                    catch (Exception ex)
                    {
                        // A failing seek is shown to the user instead of escaping the event
                        // handler.
                        playerForm.ShowError(ex);
                    }
                }
            }

            internal void PlaybackTimerTick(object sender, EventArgs e)
            {
                playerForm.OnPlaybackTick(sender, e);
            }

            internal void FormShown(object sender, EventArgs e)
            {
                // Client heights below 650 start with both the view and the panels collapsed.
                if (mainForm.ClientSize.Height < 650)
                {
                    mainForm.SetCollapsed(true);
                    mainForm.SetPanelsCollapsed(true);
                }
                AnalysisPane[] array = new AnalysisPane[2]
                {
                    mainForm.inputPane,
                    mainForm.outputPane
                };
                foreach (AnalysisPane pane in array)
                {
                    int height = pane.Split.ClientSize.Height;
                    // The splitter is placed only when there is room for both minimum sizes and
                    // the splitter; it goes at 40% of the height, but never above Panel1MinSize.
                    // For example, a height of 500 gives 200.
                    if (height > pane.Split.Panel1MinSize + pane.Split.Panel2MinSize + pane.Split.SplitterWidth)
                    {
                        pane.Split.SplitterDistance = Math.Max(pane.Split.Panel1MinSize, (int)((double)height * 0.4));
                    }
                }
                // On wide forms the right panel is fixed and the left one absorbs resizing; for a
                // width of 1200 the splitter sits at 700.
                if (split.ClientSize.Width > 760)
                {
                    split.Panel1MinSize = 300;
                    split.Panel2MinSize = 430;
                    split.SplitterDistance = split.ClientSize.Width - 500;
                    split.FixedPanel = FixedPanel.Panel2;
                }
                if (!string.IsNullOrWhiteSpace(initialPath))
                {
                    // The load is started without awaiting it, so the form finishes showing while
                    // the archive opens.
                    playerForm.LoadResultAsync(initialPath);
                }
            }

            /// <summary>
            /// Tears down plots, saved plots, registered disposables, the playback timer and the
            /// diagram icons once the plot window has closed.
            /// </summary>
            internal void OnPlotWindowClosed(object sender, FormClosedEventArgs e)
            {
                mainForm.CloseAllPlots();
                mainForm.ClosePlotWindow();
                mainForm.savedPlots.Clear();
                foreach (IDisposable item in mainForm.disposables)
                {
                    item.Dispose();
                }
                playerForm.playbackTimer.Stop();
                playerForm.ReleaseResources();
                if (playerForm.Diagram.Icons != null)
                {
                    foreach (Image image in playerForm.Diagram.Icons.Values)
                    {
                        image.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Units and connections are both matched by their Id against the same set.
        /// </summary>
        private sealed class OwnerFilter
        {
            public HashSet<string> owners;

            internal bool MatchesUnit(ResultUnit unit)
            {
                return owners.Contains(unit.Id);
            }

            internal bool MatchesConnection(ResultConnection connection)
            {
                return owners.Contains(connection.Id);
            }
        }

        private sealed class IdFilter
        {
            public string id;

            internal bool MatchesId(IdItem item)
            {
                return item.Id == id;
            }
        }

        private sealed class WindowHandlers
        {
            public MainForm mainForm;

            public HistogramForm window;

            internal bool MatchesVariable(ResultEntry entry)
            {
                // An entry matches when its canonical kind equals the active group's kind and its
                // id contains the Fl marker.
                return MainForm.CanonicalName(entry.Variable.Kind) == mainForm.activeGroup.Kind && entry.Variable.Id.Contains(StringTable.Fl());
            }

            internal void ApplySavedPlot(FENTEVIK.Player.SavedPlot plot)
            {
                mainForm.AddSavedPlot(plot);
            }

            internal void OnWindowClosed(object sender, FormClosedEventArgs e)
            {
                mainForm.panelList.Remove(window);
            }
        }

        private sealed class ApertureFilter
        {
            public double aperture;

            internal bool MatchesAperture(SizeEntry entry)
            {
                // The tolerance is the larger of 1e-8 absolute and 1e-12 relative. For an aperture
                // of 1e5 that is 1e-7; for an aperture of 100 it stays 1e-8.
                return Math.Abs(entry.Size - aperture) <= Math.Max(1e-8, Math.Abs(aperture) * 1e-12);
            }
        }

        private sealed class BinFilter
        {
            public string bin;

            internal bool MatchesBin(ResultEntry entry)
            {
                // Compares the sixth '/'-separated segment of the id; an id with fewer than six
                // segments throws IndexOutOfRangeException.
                return entry.Variable.Id.Split('/')[5] == bin;
            }
        }

        private sealed class GridHandlers
        {
            public MainForm mainForm;

            public DataGridView grid;

            internal void ClearSelection(object sender, EventArgs e)
            {
                mainForm.OpenPlotWindow(null);
            }

            internal void SelectCellUnderCursor(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // The cursor position is converted to grid coordinates so that the cell under the
                // pointer becomes current before the menu opens; header hits, which have index -1,
                // are ignored.
                System.Drawing.Point point = grid.PointToClient(Cursor.Position);
                DataGridView.HitTestInfo hit = grid.HitTest(point.X, point.Y);
                if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0) grid.CurrentCell = grid[hit.ColumnIndex, hit.RowIndex];
            }
        }

        private sealed class AnalysisHandlers
        {
            public MainForm mainForm;

            public ToolStripComboBox units;

            public ToolStripButton components;

            public TabControl analyses;

            public TabPage trendTab;

            internal void OnSummaryToggled(object sender, EventArgs e)
            {
                mainForm.SetPanelsCollapsed(mainForm.collapsePanelsButton.Checked);
            }

            internal void OnUnitsChanged(object sender, EventArgs e)
            {
                // Index 1 of the units box sets sizesInMva. Clearing previousSample makes the next
                // redraw rebuild the display instead of reusing the last sample.
                mainForm.sizesInMva = units.SelectedIndex == 1;
                mainForm.previousSample = null;
                if (mainForm.currentSample != null) mainForm.RequestRedraw();
            }

            internal void OnComponentsToggled(object sender, EventArgs e)
            {
                // Toggling components changes aggregateMode and, like the units box, forces a
                // rebuild on the next redraw.
                mainForm.aggregateMode = components.Checked;
                mainForm.previousSample = null;
                if (mainForm.currentSample != null) mainForm.RequestRedraw();
            }

            internal void OnClearIcons(object sender, EventArgs e)
            {
                // Every icon is disposed before the list is cleared, so the list never keeps
                // disposed images.
                foreach (Image icon in mainForm.legendIcons)
                {
                    icon.Dispose();
                }
                mainForm.legendIcons.Clear();
            }
        }

        private sealed partial class ComponentGridSource
        {
            public AnalysisPane pane;

            public AnalysisHandlers Form;

            internal string GetComponentText(int row, int column)
            {
                // Any row or column out of range returns the StringAt23 text instead of throwing.
                if (row < 0 || row >= pane.ComponentRows.Count || column < 0 || column >= pane.ComponentRows[row].Length) return StringTable.StringAt23();
                // The invariant culture keeps number formatting the same whatever the user's
                // locale.
                return Convert.ToString(pane.ComponentRows[row][column], global::System.Globalization.CultureInfo.InvariantCulture);
            }

            internal void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
            {
                // Each virtual cell asks the pane's CellValueGetter for its value by row and
                // column index.
                e.Value = pane.Components.CellValueGetter(e.RowIndex, e.ColumnIndex);
            }
        }
    }
}
