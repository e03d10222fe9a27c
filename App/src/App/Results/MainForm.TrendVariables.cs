/*
 * Loads result variables from the open archive into the trend plot. It also defines small nested
 * classes that capture state for predicates and event handlers. AddVariablesAsync cancels any
 * earlier load and builds a working series list. It loads each new id either through the archive
 * session or by parsing every sample row. It replaces plotSeries and redraws only if the archive
 * it started with is still open and the form is not shutting down. The nested classes hold the id,
 * time range, form reference or dialog that their methods need.
 */
namespace App.Results {
    using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;
    using FENTEVIK.Exchange;
    using Charting;
    using App.Strings;
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Holds one id so its Matches overloads can be passed directly as predicates to Any and
        /// FindIndex; the comparison is ordinal string equality.
        /// </summary>
        sealed class VariableIdFilter
        {
            public string id;
            internal bool Matches(ComparedTrend sender) { return sender.Variable.Id == id; }
            internal bool Matches(ResultVariable sender) { return sender.Id == id; }
        }
        sealed class TimeRange
        {
            public double from, to;
            public MainForm MainWindow;
        }
        sealed class TrendSeriesView
        {
            public ComparedTrend item;
            public TimeRange Range;
            /// <summary>
            /// Both bounds are inclusive, so with from 2 and to 5 a sample at exactly 5 seconds is
            /// in range.
            /// </summary>
            internal bool IsInRange(int index)
            {
                double time = item.Data.Times[index];
                return time >= Range.from && time <= Range.to;
            }
            internal bool IsInvalid(int index)
            {
                double value = item.Data.Values[index];
                return double.IsNaN(value) || double.IsInfinity(value);
            }
            /// <summary>
            /// Converts stored seconds into the unit chosen on the form, for example 120 seconds
            /// with a unit of 60 seconds gives 2.
            /// </summary>
            internal double GetScaledTime(int index)
            {
                return item.Data.Times[index] / Range.MainWindow.SelectedUnitSeconds();
            }
        }
        sealed class SeriesValueReader
        {
            public bool[] empty;
            public TrendSeriesView Series;
            /// <summary>
            /// index selects the sample in the series data while position selects the flag in
            /// empty; a set flag yields 0 without touching the data.
            /// </summary>
            internal double GetValue(int index, int position)
            {
                return empty[position] ? 0d : Series.item.Data.Values[index];
            }
        }
        sealed class WelcomePanelHandlers
        {
            public MainForm MainWindow;
            public Label headline;
            public Label description;
            public FlowLayoutPanel actions;
            public FlowLayoutPanel recent;
            public FlowLayoutPanel welcome;
            internal void OnPrimaryAction(object sender, EventArgs e) { MainWindow.ShowDecimalsDialog(); }

            internal void OnOpenClicked(object sender, EventArgs e) { MainWindow.OpenResultDialog(); }

            internal async void OnLoadedAsync(object sender, EventArgs e) { await MainWindow.DownloadRecordingAsync(); }

            internal void OnLayoutChanged(object sender, EventArgs e)
            {
                // Content width is the panel width minus 40, clamped to 220..430: a 300 px panel
                // gives 260, a 1000 px panel gives 430, a 200 px panel gives 220.
                int save = Math.Min(430, Math.Max(220, MainWindow.welcomePanel.ClientSize.Width - 40));
                headline.Width = save - 6;
                description.Width = actions.Width = save - 6;
                foreach (Control element in recent.Controls)
                {
                    if (element is Button)
                    {
                        element.Width = save - 12;
                    }
                }
                // Below 380 px the headline gets 76 px height instead of 42; below 300 px the
                // description gets 85 instead of 62.
                headline.Height = save < 380 ? 76 : 42;
                description.Height = save < 300 ? 85 : 62;
                // Layout must run first so the centering below reads the updated Width and Height;
                // the result is kept at least 20 px from the left and 24 px from the top.
                welcome.PerformLayout();
                welcome.Location = new Point(Math.Max(20, (MainWindow.welcomePanel.ClientSize.Width - welcome.Width) / 2), Math.Max(24, (MainWindow.welcomePanel.ClientSize.Height - welcome.Height) / 2));
            }
        }
        sealed class OpenFileHandler
        {
            public string path;
            public MainForm MainWindow;
            internal async void OnOpenAsync(object sender, EventArgs e) { await MainWindow.OpenWorkspaceAsync(path, false); }

        }
        sealed class SignInMenuHandlers
        {
            public MainForm MainWindow;
            public ToolStripMenuItem signIn;
            internal async void OnRefreshAsync(object sender, EventArgs e) { await MainWindow.DownloadRecordingAsync(); }

            internal async void OnPublishAsync(object sender, EventArgs e) { await MainWindow.UploadRecordingAsync(); }

            /// <summary>
            /// A guest session counts as not signed in here, so it goes to EnsureSignedIn rather
            /// than SignOut.
            /// </summary>
            internal async void OnSignInToggleAsync(object sender, EventArgs e)
            {
                if (MainWindow.controller.SignedIn && !MainWindow.controller.IsGuest)
                {
                    await MainWindow.controller.SignOut();
                }
                else
                {
                    MainWindow.EnsureSignedIn();
                }
            }

            internal void UpdateSignInText(object sender, EventArgs e)
            {
                signIn.Text = MainWindow.controller.SignedIn && !MainWindow.controller.IsGuest ? StringTable.SignedInAsPrefix() + MainWindow.controller.Session.user.display_name : StringTable.SignInText();
            }
            internal async void OnCheckConnectionAsync(object sender, EventArgs e) { await MainWindow.controller.CheckConnection(); }

            internal async void OnRecheckConnectionAsync(object sender, EventArgs e) { await MainWindow.controller.CheckConnection(); }

            internal async void OnLoadAccountAsync(object sender, EventArgs e) { await MainWindow.SaveArchiveAsAsync(); }

            /// <summary>
            /// The poll timer is stopped and the StateChanged handler removed before the controller
            /// is disposed, and the token is cancelled before its source is disposed.
            /// </summary>
            internal void OnPlotWindowClosed(object sender, FormClosedEventArgs e)
            {
                MainWindow.pollTimer.Stop();
                MainWindow.pollTimer.Dispose();
                MainWindow.controller.StateChanged -= MainWindow.UpdateConnectionStatus;
                MainWindow.cancellation.Cancel();
                MainWindow.controller.Dispose();
                MainWindow.serverClient.Dispose();
                MainWindow.cancellation.Dispose();
            }
        }
        sealed class ExportRequest
        {
            public ResultArchive session;
            public SaveFileDialog dialog;
            public string runId;
            public byte[] bytes;
            /// <summary>
            /// Passes the archive's own path, the chosen file name, the run id and the bytes to the
            /// static WriteArchiveSafely.
            /// </summary>
            internal void SaveFile() { MainForm.WriteArchiveSafely(session.Path, dialog.FileName, runId, bytes); }
        }

        /// <summary>
        /// Adds the given variable ids to the plot, keeping current series when append is true. It
        /// throws InvalidOperationException when more than 64 series would result, and throws
        /// OperationCanceledException when a newer call cancels it. In either case plotSeries is
        /// left unchanged, because it is replaced only at the end.
        /// </summary>
        internal async Task AddVariablesAsync(string[] ids, bool append)
        {
            const int maxSeries = 64;
            if (archiveReader == null)
            {
                return;
            }
            // Cancelling the previous source makes any overlapping earlier call throw at its next
            // token check, so only the newest request can reach the end.
            trendLoadCancellation?.Cancel();
            trendLoadCancellation = new CancellationTokenSource();
            var token = trendLoadCancellation.Token;
            // Captured so that, after each await, the code can tell whether a different archive
            // was opened in the meantime.
            var reader = archiveReader;
            var session = archiveSession;
            // Works on a copy so that plotSeries stays intact until every variable has loaded.
            var series = append ? new List<ComparedTrend>(plotSeries) : new List<ComparedTrend>();
            // ToDictionary throws if two manifest variables share an id.
            var descriptors = ResultLabeling.Create(reader.Manifest).ToDictionary(entry => entry.Variable.Id, StringComparer.Ordinal);
            foreach (var id in ids.Distinct())
            {
                var filter = new VariableIdFilter { id = id };
                token.ThrowIfCancellationRequested();
                if (series.Any(filter.Matches))
                {
                    continue;
                }
                // The duplicate check comes first, so an id already plotted never triggers the
                // limit; only a genuinely new 65th series throws.
                if (series.Count >= maxSeries)
                {
                    throw new InvalidOperationException(StringTable.SeriesLimitReached());
                }
                // Ids that are not in the manifest are skipped silently.
                int index = reader.Manifest.Variables.FindIndex(filter.Matches);
                if (index < 0)
                {
                    continue;
                }
                var variable = reader.Manifest.Variables[index];
                ResultArchive.TrendSeries value;
                if (session != null)
                {
                    value = await session.ReadTrendAsync(index, token);
                }
                else
                {
                    // Without a session every sample row is read, and column index is parsed with
                    // the invariant culture. Text that does not parse becomes NaN, which
                    // TrendSeriesView.IsInvalid later reports as invalid.
                    var times = new List<double>();
                    var values = new List<double>();
                    for (var i = 0; i < reader.Manifest.SampleCount; i++)
                    {
                        ResultSample sample = reader.ReadSample(i);
                        times.Add(sample.TimeSeconds);
                        double parsed;
                        values.Add(double.TryParse(sample.Values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : double.NaN);
                    }
                    value = new ResultArchive.TrendSeries { Times = times.ToArray(), Values = values.ToArray(), Stride = 1 };
                }
                token.ThrowIfCancellationRequested();
                // If the archive or session changed during the await, or the form is closing, the
                // load is abandoned without touching the plot state.
                if ((object)reader != archiveReader || (object)session != archiveSession || isShuttingDown)
                {
                    return;
                }
                var descriptor = descriptors[variable.Id];
                // The first series always uses the left axis; a later series goes on the right
                // only when its unit differs from the first one's, for example a V series added
                // after an A series.
                series.Add(new ComparedTrend { Variable = variable, Data = value, Label = descriptor.Label, Right = series.Count > 0 && series[0].Variable.Unit != variable.Unit });
            }
            token.ThrowIfCancellationRequested();
            if ((object)reader != archiveReader || isShuttingDown)
            {
                return;
            }
            plotSeries.Clear();
            plotSeries.AddRange(series);
            // Comparison mode stays on when appending, or when more than one series was loaded.
            keepComparison = append || series.Count > 1;
            // The single-series fields follow the first series and become null when the list is
            // empty.
            plotData = series.FirstOrDefault()?.Data;
            selectedVariable = series.FirstOrDefault()?.Variable;
            RenderPlot();
        }
    }
}
