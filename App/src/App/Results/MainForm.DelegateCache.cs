/*
 * Supplies helper types for the results form. An awaiter resumes continuations through the form's
 * BeginInvoke. Plain classes hold plot-session and compared-trend state. A cache keeps delegate
 * instances, along with the methods they point at, for LINQ queries, sorting and list formatting.
 * Small handler classes hold a reference to the form and route playback, range, export and panel
 * events into its range object, charts and labels. Two form methods add series to a panel, with a
 * cap of 64 series, and start a shared save without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using App.Strings;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using SelsaTix.GraphLib;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        private partial struct FormAwaiter : INotifyCompletion
        {
            /// <summary>
            /// Posts the continuation to the form with BeginInvoke, so the code after an await
            /// resumes on the form's UI thread through its message queue rather than inline on the
            /// completing thread.
            /// </summary>
            public void OnCompleted(Action continuation)
            {
                form.BeginInvoke(continuation);
            }

            /// <summary>
            /// Awaiting this type yields no value and raises nothing here, so the await only
            /// switches the thread.
            /// </summary>
            public void GetResult()
            {
            }
        }

        /// <summary>
        /// Mutable bag of state for one plot session: the open archive and its reader, the current
        /// frame, layout and selection, trend and tag plots with their series data, compared
        /// trends, and open windows keyed to a flag. It has no logic, so callers keep its fields
        /// consistent with each other.
        /// </summary>
        private sealed class PlotSessionState
        {
            public ResultArchive Session;
            public ResultArchiveReader Reader;
            public ResultArchive.IndexedSample Frame;
            public PlayerLayout Layout;
            public string Selection;
            public string LayoutPath;
            public string Fingerprint;
            public string Title;
            public string HistoryTag;
            public string SelectedTag;
            public int Speed;
            public PlotEditorForm ChartWindow;
            public Dictionary<Form, bool> Windows;
            public SavedPlot TrendPlot;
            public SavedPlot TagPlot;
            public ResultVariable TrendVariable;
            public ResultArchive.TrendSeries TrendData;
            public ResultArchive.TrendSeries TagData;
            public List<ComparedTrend> ComparedTrends;
            public bool KeepComparison;
            public SavedPlot TrendAppearance;
            /// <summary>
            /// The view, a parent control and an integer index are kept together so the three can
            /// be read back as one record.
            /// </summary>
            public FlowsheetView NativeView;
            public Control NativeParent;
            public int NativeIndex;
        }

        private sealed class SeriesPayload
        {
            public ResultArchiveReader Reader;
            public string VariableId;
        }

        /// <summary>
        /// One extra trend drawn next to the main one. Right picks the axis side, and the
        /// initialised fields are the starting style for each new trend until a caller changes
        /// them.
        /// </summary>
        private sealed class ComparedTrend
        {
            public ResultVariable Variable;
            public ResultArchive.TrendSeries Data;
            public bool Right;
            public string Label;
            public Color Color;
            public bool ShowValues;
            public PlotTrendline Trendline;
            public int Width = 2;
            public SeriesChartType Style = SeriesChartType.Line;
            public bool Visible = true;
            public ChartDashStyle Dash = ChartDashStyle.Solid;
            public int MovingAveragePeriod = 5;
            public int MarkerSize = 4;
            public MarkerStyle Marker = MarkerStyle.Circle;
        }

        /// <summary>
        /// Holds one shared instance and static delegate fields that point at its methods, so a
        /// query can reuse a delegate instead of allocating a new one on each call. A field stays
        /// null until some code assigns it.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            public static Func<Control, int> BottomEdgeSelector;
            public static Func<Control, int> ControlBottomSelector;
            public static Func<SavedPlotSeries, string> SeriesIdSelector;
            public static Func<ResultVariable, string> VariableOwnerSelector;
            public static Func<ResultConfiguredInput, string> InputOwnerSelector;
            public static Func<ResultEvent, double> EventTimeSelector;
            public static Func<ResultEvent, double> EventTimeSecondsSelector;
            public static Func<ResultEntry, string> IndexedSegmentSelector;
            public static Func<IGrouping<string, ResultEntry>, int> GroupKeyIntSelector;
            public static Func<ResultEntry, ColumnTokens<ResultEntry, string[]>> TokenizeSelector;
            public static Func<ColumnTokens<ResultEntry, string[]>, bool> SevenTokenFilter;
            public static Func<ColumnTokens<ResultEntry, string[]>, string> TokenSegmentSelector;
            public static Func<IGrouping<string, ColumnTokens<ResultEntry, string[]>>, int> TokenGroupKeySelector;
            public static Func<ColumnTokens<ResultEntry, string[]>, int> TokenIndexSelector;
            public static Func<ColumnTokens<ResultEntry, string[]>, ResultEntry> TokenColumnSelector;
            public static Func<IGrouping<string, ColumnTokens<ResultEntry, string[]>>, Dictionary<int, ResultEntry>> IndexedDictionarySelector;
            public static Func<SizeEntry, double> ExactSizeSelector;
            public static Func<bool, bool> BoolIdentitySelector;
            public static Func<SizeEntry, bool> ExactFilter;
            public static Func<Series, string> SeriesTagSelector;
            public static Func<SeriesData, string> PlotIdSelector;
            public static Func<SeriesData, IEnumerable<double>> PlotXSelector;
            public static Func<SeriesData, IEnumerable<double>> PlotXValuesSelector;
            public static Func<SizeEntry, bool> NotExactFilter;
            public static Func<ResultEntry, bool> FilterPairPredicate;
            public static Func<ResultEntry, string> IndexedSegmentThreeSelector;
            public static Func<ResultEntry, int> IndexSelector;
            public static Func<ResultEntry, bool> ContainsFilterPredicate;
            public static Func<ResultEntry, ColumnTokens<ResultEntry, string[]>> TokenizeVariableSelector;
            public static Func<ColumnTokens<ResultEntry, string[]>, bool> SevenTokenPathFilter;
            public static Func<ColumnTokens<ResultEntry, string[]>, string> TokenThreeSelector;
            public static Func<ColumnTokens<ResultEntry, string[]>, string> TokenFiveSelector;
            public static Func<ColumnTokens<ResultEntry, string[]>, int> ColumnIndexSelector;
            public static Func<SizeEntry, double> SizeSelector;
            public static Func<ResultVariable, bool> FirstKindFilter;
            public static Func<ResultVariable, bool> SecondKindFilter;
            public static Func<ResultVariable, string> VariableIdSelector;
            public static Func<SizeEntry, bool> ExactMatchFilter;
            public static Predicate<SizeEntry> ExactPredicate;
            public static Comparison<SizeEntry> SizeComparison;
            public static Func<string, bool> NotEmptyFilter;
            public static Func<ResultEntry, string> SegmentFourSelector;
            public static Func<ResultEntry, ResultEntry> IndexedIdentitySelector;
            public static Func<SizeEntry, double> SizeForSortSelector;
            public static Func<ResultVariable, int, InstallerVersion<ResultVariable, int>> VariableIndexPairSelector;
            public static Func<InstallerVersion<ResultVariable, int>, string> PairVariableIdSelector;
            public static Func<InstallerVersion<ResultVariable, int>, InstallerVersion<ResultVariable, int>> PairIdentitySelector;
            public static Comparison<SampleValue> TagNameComparison;
            public static ListControlConvertEventHandler BackgroundConvertHandler;
            public static Func<Form, bool> FormNotDisposedFilter;
            public static Func<Form, Form> FormIdentitySelector;
            public static Func<Form, bool> FormEnabledFilter;
            public static ListControlConvertEventHandler FirstLabelConvertHandler;
            public static ListControlConvertEventHandler SecondLabelConvertHandler;
            public static Func<SavedPlotSeries, bool> EmptyVariableIdFilter;
            public static Func<SavedPlotSeries, string> SeriesVariableIdSelector;
            public static Func<SeriesCandidate, string> EntryVariableIdSelector;
            public static Func<SeriesCandidate, string> EntryIdSelector;
            public static Func<ComparedTrend, bool> LeftSideFilter;
            public static Func<ComparedTrend, string> LeftUnitSelector;
            public static Func<ComparedTrend, bool> RightSideFilter;
            public static Func<ComparedTrend, string> RightUnitSelector;
            public static Func<Series, bool> EnabledSeriesFilter;
            /// <summary>
            /// The single target object behind every delegate stored in the static fields.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Gives the lowest point a control occupies, counting its bottom margin. For example,
            /// Bottom 120 with Margin.Bottom 3 gives 123.
            /// </summary>
            internal int GetBottomEdge(Control control)
            {
                return control.Bottom + control.Margin.Bottom;
            }

            internal int GetControlBottom(Control control)
            {
                return control.Bottom + control.Margin.Bottom;
            }

            internal string GetSeriesVariableId(SavedPlotSeries series)
            {
                return series.VariableId;
            }

            internal string GetVariableOwnerId(ResultVariable variable)
            {
                return variable.OwnerId;
            }

            internal string GetInputOwnerId(ResultConfiguredInput input)
            {
                return input.OwnerId;
            }

            internal double GetEventTime(ResultEvent resultEvent)
            {
                return resultEvent.TimeSeconds;
            }

            internal double GetEventTimeSeconds(ResultEvent resultEvent)
            {
                return resultEvent.TimeSeconds;
            }

            /// <summary>
            /// Splits the variable id on '/' and takes the fourth segment. For example, "a/b/c/d/e"
            /// gives "d". An id with fewer than four segments throws IndexOutOfRangeException.
            /// </summary>
            internal string GetIdSegment3(ResultEntry entry)
            {
                return entry.Variable.Id.Split('/')[3];
            }

            /// <summary>
            /// Turns a group key into an int with invariant culture. For example, "12" gives 12. A
            /// key that is not an integer throws FormatException.
            /// </summary>
            internal int GetGroupKeyAsInt(IGrouping<string, ResultEntry> group)
            {
                return int.Parse(group.Key, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Pairs the entry with its id already split, so later filters and selectors read the
            /// tokens without splitting the id again.
            /// </summary>
            internal ColumnTokens<ResultEntry, string[]> TokenizeVariable(ResultEntry entry)
            {
                return new ColumnTokens<ResultEntry, string[]>(entry, entry.Variable.Id.Split('/'));
            }

            /// <summary>
            /// Admits only ids with exactly seven segments. This makes indexes 3 and 5 safe for the
            /// selectors that follow.
            /// </summary>
            internal bool HasSevenTokens(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Tokens.Length == 7;
            }

            /// <summary>
            /// For "a/b/c/d/e/f/g" this returns "d", the value used as the grouping key in the
            /// seven-token queries.
            /// </summary>
            internal string GetTokenSegment3(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Tokens[3];
            }

            internal int GetGroupKeyAsInt(IGrouping<string, ColumnTokens<ResultEntry, string[]>> group)
            {
                return int.Parse(group.Key, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Maps each item in a group to its entry, keyed by the number in token 5. Both
            /// selectors are created on the first call and kept in the static fields for later
            /// calls. ToDictionary throws ArgumentException when two items in one group share the
            /// same token-5 number.
            /// </summary>
            internal Dictionary<int, ResultEntry> ToIndexedDictionary(IGrouping<string, ColumnTokens<ResultEntry, string[]>> group)
            {
                return group.ToDictionary(
                    TokenIndexSelector ?? (TokenIndexSelector = new Func<ColumnTokens<ResultEntry, string[]>, int>(Instance.GetTokenIndex5AsInt)),
                    TokenColumnSelector ?? (TokenColumnSelector = new Func<ColumnTokens<ResultEntry, string[]>, ResultEntry>(Instance.GetColumn)));
            }

            /// <summary>
            /// For "a/b/c/d/e/f/g" this parses "f". A non-numeric segment throws FormatException.
            /// </summary>
            internal int GetTokenIndex5AsInt(ColumnTokens<ResultEntry, string[]> item)
            {
                return int.Parse(item.Tokens[5], CultureInfo.InvariantCulture);
            }

            internal ResultEntry GetColumn(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Column;
            }

            internal double GetSizeValue(SizeEntry entry)
            {
                return entry.Size;
            }

            /// <summary>
            /// Identity selector for bool sequences.
            /// </summary>
            internal bool ReturnBool(bool value)
            {
                return value;
            }

            internal bool IsExact(SizeEntry entry)
            {
                return entry.Exact;
            }

            /// <summary>
            /// Uses as, so a Tag that is null or not a string gives null instead of throwing.
            /// </summary>
            internal string GetSeriesTag(Series series)
            {
                return series.Tag as string;
            }

            internal string GetPlotId(SeriesData data)
            {
                return data.Id;
            }

            internal IEnumerable<double> GetPlotX(SeriesData data)
            {
                return data.X;
            }

            internal IEnumerable<double> GetPlotXValues(SeriesData data)
            {
                return data.X;
            }

            internal bool IsNotExact(SizeEntry entry)
            {
                return !entry.Exact;
            }

            /// <summary>
            /// True only when the id contains both tokens. String.Contains is ordinal and
            /// case-sensitive, so case differences do not match.
            /// </summary>
            internal bool HasFilterPair(ResultEntry entry)
            {
                return entry.Variable.Id.Contains(StringTable.FilterPrimaryToken()) && entry.Variable.Id.Contains(StringTable.FilterSecondaryToken());
            }

            /// <summary>
            /// Same rule as GetIdSegment3: the fourth '/' segment, which needs at least four
            /// segments.
            /// </summary>
            internal string GetSegmentThree(ResultEntry entry)
            {
                return entry.Variable.Id.Split('/')[3];
            }

            internal int GetIndex(ResultEntry entry)
            {
                return entry.Index;
            }

            /// <summary>
            /// Ordinal, case-sensitive substring test on the variable id.
            /// </summary>
            internal bool ContainsFilter(ResultEntry entry)
            {
                return entry.Variable.Id.Contains(StringTable.ContainsToken());
            }

            internal ColumnTokens<ResultEntry, string[]> TokenizeVariableId(ResultEntry entry)
            {
                return new ColumnTokens<ResultEntry, string[]>(entry, entry.Variable.Id.Split('/'));
            }

            internal bool IsSevenTokenPath(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Tokens.Length == 7;
            }

            internal string GetTokenSegmentAt3(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Tokens[3];
            }

            /// <summary>
            /// Sixth segment as text. HasSevenTokens or IsSevenTokenPath should run first so the
            /// index exists.
            /// </summary>
            internal string GetTokenSegmentAt5(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Tokens[5];
            }

            /// <summary>
            /// Reads the entry's own Index, not a token from the id.
            /// </summary>
            internal int GetColumnIndex(ColumnTokens<ResultEntry, string[]> item)
            {
                return item.Column.Index;
            }

            internal double GetSize(SizeEntry entry)
            {
                return entry.Size;
            }

            /// <summary>
            /// Compares the canonical form of the kind with a table string using ordinal equality.
            /// IsSecondKind does the same against a different table string.
            /// </summary>
            internal bool IsFirstKind(ResultVariable variable)
            {
                return MainForm.CanonicalName(variable.Kind) == StringTable.StringAt509();
            }

            internal bool IsSecondKind(ResultVariable variable)
            {
                return MainForm.CanonicalName(variable.Kind) == StringTable.StringAt462();
            }

            internal string GetVariableId(ResultVariable variable)
            {
                return variable.Id;
            }

            internal bool IsExactMatch(SizeEntry entry)
            {
                return entry.Exact;
            }

            internal bool IsNotExactMatch(SizeEntry entry)
            {
                return !entry.Exact;
            }

            /// <summary>
            /// Sorts by Size in ascending order. Double.CompareTo places NaN before every number,
            /// so NaN sizes sort first.
            /// </summary>
            internal int CompareSizes(SizeEntry left, SizeEntry right)
            {
                return left.Size.CompareTo(right.Size);
            }

            /// <summary>
            /// Rejects both null and the empty string.
            /// </summary>
            internal bool IsNotNullOrEmpty(string value)
            {
                return !string.IsNullOrEmpty(value);
            }

            /// <summary>
            /// Fifth '/' segment. The id needs at least five segments or the index throws.
            /// </summary>
            internal string GetSegmentFour(ResultEntry entry)
            {
                return entry.Variable.Id.Split('/')[4];
            }

            internal ResultEntry SelectIndexed(ResultEntry entry)
            {
                return entry;
            }

            internal double GetSizeForSort(SizeEntry entry)
            {
                return entry.Size;
            }

            /// <summary>
            /// Has the signature of the Select overload that also passes each element's zero-based
            /// position. This lets a variable travel with its original index through later sorting
            /// or grouping.
            /// </summary>
            internal InstallerVersion<ResultVariable, int> CreateVariableIndexPair(ResultVariable variable, int index)
            {
                return new InstallerVersion<ResultVariable, int>(variable, index);
            }

            /// <summary>
            /// Reads the Id of the pair's Version, so pairs can be keyed or grouped by that id.
            /// </summary>
            internal string GetPairVariableId(InstallerVersion<ResultVariable, int> pair)
            {
                return pair.Version.Id;
            }

            internal InstallerVersion<ResultVariable, int> SelectPair(InstallerVersion<ResultVariable, int> pair)
            {
                return pair;
            }

            /// <summary>
            /// Compares tag names by current culture, ignoring case, so "alpha" and "Alpha" compare
            /// equal and ordering follows the user's locale.
            /// </summary>
            internal int CompareTagNames(SampleValue left, SampleValue right)
            {
                return StringComparer.CurrentCultureIgnoreCase.Compare(left.Tag.Name, right.Tag.Name);
            }

            /// <summary>
            /// Format handler for a list control. It unboxes each list item as a
            /// CanvasBackgroundTypes value and replaces it with a table label. Any other enum value
            /// leaves e.Value unchanged, so the control shows its default text for that item.
            /// </summary>
            internal void ApplyBackgroundType(object sender, ListControlConvertEventArgs e)
            {
                switch ((CanvasBackgroundTypes)e.ListItem)
                {
                    case CanvasBackgroundTypes.FlatColor:
                        e.Value = StringTable.FlatColorLabel();
                        return;
                    case CanvasBackgroundTypes.Gradient:
                        e.Value = StringTable.GradientLabel();
                        return;
                    case CanvasBackgroundTypes.Image:
                        e.Value = StringTable.ImageLabel();
                        return;
                    default:
                        return;
                }
            }

            internal bool IsNotDisposed(Form form)
            {
                return !form.IsDisposed;
            }

            internal Form SelectForm(Form form)
            {
                return form;
            }

            internal bool IsEnabled(Form form)
            {
                return form.Enabled;
            }

            /// <summary>
            /// Relabels only the item whose string form equals the first key. All other items keep
            /// their default text. ApplySecondLabelValue follows the same rule for its own key.
            /// </summary>
            internal void ApplyFirstLabelValue(object sender, ListControlConvertEventArgs e)
            {
                if (Convert.ToString(e.ListItem) == StringTable.FirstLabelKey())
                    e.Value = StringTable.FirstLabelText();
            }

            internal void ApplySecondLabelValue(object sender, ListControlConvertEventArgs e)
            {
                if (Convert.ToString(e.ListItem) == StringTable.SecondLabelKey())
                    e.Value = StringTable.SecondLabelText();
            }

            internal bool IsVariableIdEmpty(SavedPlotSeries series)
            {
                return string.IsNullOrEmpty(series.VariableId);
            }

            internal string GetSeriesVariableIdValue(SavedPlotSeries series)
            {
                return series.VariableId;
            }

            internal string GetEntryVariableId(SeriesCandidate candidate)
            {
                return candidate.Variable.Id;
            }

            internal string GetEntryId(SeriesCandidate candidate)
            {
                return candidate.Variable.Id;
            }

            /// <summary>
            /// Left means Right is false, so each trend falls on exactly one of the two sides.
            /// </summary>
            internal bool IsLeftSide(ComparedTrend trend)
            {
                return !trend.Right;
            }

            /// <summary>
            /// Uses the table's default unit only when Unit is null. An empty string is kept as it
            /// is.
            /// </summary>
            internal string GetLeftUnit(ComparedTrend trend)
            {
                return trend.Variable.Unit ?? StringTable.DefaultUnit();
            }

            internal bool IsRightSide(ComparedTrend trend)
            {
                return trend.Right;
            }

            internal string GetRightUnit(ComparedTrend trend)
            {
                return trend.Variable.Unit ?? StringTable.DefaultUnit();
            }

            internal bool IsSeriesEnabled(Series series)
            {
                return series.Enabled;
            }
        }

        /// <summary>
        /// Event targets for the playback strip and the range inputs. ChartForm and playback must
        /// be set before any handler runs, and tip must be set before the tooltip handlers run.
        /// </summary>
        private sealed class PlaybackControls
        {
            public MainForm ChartForm;
            public FlowLayoutPanel playback;
            public ToolTip tip;

            internal void ToggleCollapsed(object sender, EventArgs e)
            {
                ChartForm.SetCollapsed(!ChartForm.isCollapsed);
            }

            /// <summary>
            /// Sets the selected range to the whole recording, from zero to Duration.
            /// ShowFullWindow does the same for the view window.
            /// </summary>
            internal void ResetRangeToFull(object sender, EventArgs e)
            {
                ChartForm.timeRange.SetRange(0.0, ChartForm.timeRange.Duration);
            }

            /// <summary>
            /// Each button is auto-sized, 28 high with a margin of 2, and runs the given action on
            /// click. Buttons appear in the flow panel in the order they are added.
            /// </summary>
            internal void AddPlaybackButton(string text, string toolTip, Action action)
            {
                Button button = new Button()
                {
                    Text = text,
                    AutoSize = true,
                    Height = 28,
                    Margin = new Padding(2)
                };
                ChartForm.StyleButton(button, toolTip);
                button.Click += (sender, e) => action();
                playback.Controls.Add(button);
            }

            /// <summary>
            /// Pans by the same amount as PanRight in the opposite direction.
            /// </summary>
            internal void PanLeft()
            {
                ChartForm.timeRange.Pan(-0.8);
            }

            internal void PanRight()
            {
                ChartForm.timeRange.Pan(0.8);
            }

            /// <summary>
            /// Zooms about the middle of the current view. For example, a view from 10 to 30 zooms
            /// about 20. ZoomOut uses the same centre with factor 2.0.
            /// </summary>
            internal void ZoomIn()
            {
                ChartForm.timeRange.Zoom(0.5, (ChartForm.timeRange.ViewStart + ChartForm.timeRange.ViewEnd) / 2.0);
            }

            internal void ZoomOut()
            {
                ChartForm.timeRange.Zoom(2.0, (ChartForm.timeRange.ViewStart + ChartForm.timeRange.ViewEnd) / 2.0);
            }

            internal void ShowFullWindow()
            {
                ChartForm.timeRange.SetWindow(0.0, ChartForm.timeRange.Duration);
            }

            /// <summary>
            /// Sets the view window to the currently selected range bounds.
            /// </summary>
            internal void RestoreWindow()
            {
                ChartForm.timeRange.SetWindow(ChartForm.timeRange.RangeStart, ChartForm.timeRange.RangeEnd);
            }

            internal void FocusPlayheadCommand()
            {
                ChartForm.timeRange.FocusPlayhead();
            }

            internal void OnWindowChanged(object sender, EventArgs e)
            {
                ChartForm.UpdateRangeLabel();
            }

            /// <summary>
            /// Returns at once while the form is syncing its controls, so values it writes into the
            /// up-downs are not written back into the range. Otherwise the value is converted to
            /// seconds. For example, 2 in a unit of 60 seconds sets a start of 120 s while the end
            /// stays as it is.
            /// </summary>
            internal void OnStartBoundChanged(object sender, EventArgs e)
            {
                if (ChartForm.isSyncingRange)
                    return;
                ChartForm.timeRange.SetRange((double)ChartForm.startUpDown.Value * ChartForm.SelectedUnitSeconds(), ChartForm.timeRange.RangeEnd);
                ChartForm.UpdateRangeControls();
            }

            /// <summary>
            /// Mirror of OnStartBoundChanged for the end bound. The start stays as it is.
            /// </summary>
            internal void OnEndBoundChanged(object sender, EventArgs e)
            {
                if (ChartForm.isSyncingRange)
                    return;
                ChartForm.timeRange.SetRange(ChartForm.timeRange.RangeStart, (double)ChartForm.endUpDown.Value * ChartForm.SelectedUnitSeconds());
                ChartForm.UpdateRangeControls();
            }

            /// <summary>
            /// Stops the timer first so it fires once per restart, then redraws both charts from
            /// their current data.
            /// </summary>
            internal void OnRedrawTimerTick(object sender, EventArgs e)
            {
                ChartForm.redrawTimer.Stop();
                ChartForm.PlotData(ChartForm.mainChart, ChartForm.plotData);
                ChartForm.PlotData(ChartForm.detailChart, ChartForm.tagData);
            }

            /// <summary>
            /// Without a window handle it draws both charts at once. Otherwise it restarts the
            /// timer, so a burst of range changes leads to one redraw after the last change.
            /// </summary>
            internal void OnRangeChanged(object sender, EventArgs e)
            {
                ChartForm.UpdateRangeControls();
                if (!ChartForm.IsHandleCreated)
                {
                    ChartForm.PlotData(ChartForm.mainChart, ChartForm.plotData);
                    ChartForm.PlotData(ChartForm.detailChart, ChartForm.tagData);
                    return;
                }
                ChartForm.redrawTimer.Stop();
                ChartForm.redrawTimer.Start();
            }

            /// <summary>
            /// Keeps the tooltip text equal to the caption label text. UpdateStatusTooltip does the
            /// same for the status label.
            /// </summary>
            internal void UpdateCaptionTooltip(object sender, EventArgs e)
            {
                tip.SetToolTip(ChartForm.captionLabel, ChartForm.captionLabel.Text);
            }

            internal void UpdateStatusTooltip(object sender, EventArgs e)
            {
                tip.SetToolTip(ChartForm.statusLabel2, ChartForm.statusLabel2.Text);
            }

            internal void RefreshPanels(object sender, EventArgs e)
            {
                ChartForm.RefreshLayout();
            }

            internal void RefreshPanelsOnResize(object sender, EventArgs e)
            {
                ChartForm.RefreshLayout();
            }
        }

        /// <summary>
        /// Closure-style state for filtering one trend by time. The index passed to each method
        /// must be valid for both Times and Values.
        /// </summary>
        private sealed class RangeFilter
        {
            public ResultArchive.TrendSeries data;
            public double from;
            public double to;
            public MainForm ChartForm;

            /// <summary>
            /// Both ends are inclusive. With from 5 and to 10, a sample at exactly 10 is kept.
            /// </summary>
            internal bool IsInRange(int index)
            {
                return data.Times[index] >= from && data.Times[index] <= to;
            }

            /// <summary>
            /// Converts seconds to the selected unit. For example, 120 s with a 60-second unit
            /// gives 2.
            /// </summary>
            internal double GetScaledTime(int index)
            {
                return data.Times[index] / ChartForm.SelectedUnitSeconds();
            }

            internal double GetValue(int index)
            {
                return data.Values[index];
            }
        }

        /// <summary>
        /// Handlers for the context actions of one chart. Each action works on target, so one
        /// instance serves one chart.
        /// </summary>
        private sealed class ExportHandlers
        {
            public Chart target;
            public MainForm ChartForm;
            public EventHandler CaptureTrendHandler;
            public EventHandler CaptureTagHandler;
            public EventHandler ExportImageHandler;

            /// <summary>
            /// Async void matches the EventHandler signature, so the click returns at once while
            /// the editor runs.
            /// </summary>
            internal async void EditTrendChartAsync(object sender, EventArgs e)
            {
                await ChartForm.EditChartAsync(target, 0, null);
            }

            /// <summary>
            /// Names the capture from a table prefix and the formatted time of the current sample,
            /// using 0 when there is none. The capture covers the selected range. Any failure is
            /// shown through ShowError instead of escaping the event.
            /// </summary>
            internal void CaptureTrendPlot(object sender, EventArgs e)
            {
                try
                {
                    ChartForm.AddSavedPlot(SavedPlot.Capture(target, StringTable.TrendPlotPrefix() + ChartForm.FormatTime(ChartForm.currentSample == null ? 0.0 : ChartForm.currentSample.TimeSeconds), ChartForm.timeRange.RangeStart, ChartForm.timeRange.RangeEnd));
                }
                catch (Exception ex)
                {
                    ChartForm.ShowError(ex);
                }
            }

            internal void ExportImage(object sender, EventArgs e)
            {
                try
                {
                    PlotRenderer.ExportImage(ChartForm, target);
                }
                catch (Exception ex)
                {
                    ChartForm.ShowError(ex);
                }
            }

            internal async void EditTagChartAsync(object sender, EventArgs e)
            {
                await ChartForm.EditChartAsync(target, 0, null);
            }

            internal void CaptureTagPlot(object sender, EventArgs e)
            {
                try
                {
                    // Uses a fixed table name instead of a time-stamped one. Errors are reported
                    // the same way as in CaptureTrendPlot.
                    ChartForm.AddSavedPlot(SavedPlot.Capture(target, StringTable.TagPlotName(), ChartForm.timeRange.RangeStart, ChartForm.timeRange.RangeEnd));
                }
                catch (Exception ex)
                {
                    ChartForm.ShowError(ex);
                }
            }

            internal void ExportTagImage(object sender, EventArgs e)
            {
                try
                {
                    PlotRenderer.ExportImage(ChartForm, target);
                }
                catch (Exception ex)
                {
                    ChartForm.ShowError(ex);
                }
            }
        }

        private sealed class PanelBuilder
        {
            public ChartComposition composition;
            public MainForm ChartForm;
            public string path;
            public ResultManifest manifest;

            /// <summary>
            /// Builds an empty time-series panel numbered after the existing ones. For example,
            /// with 2 panels the name ends in "3". It copies the selected range and time unit, and
            /// builds the axis title around the unit symbol.
            /// </summary>
            internal SavedPlot CreatePanel()
            {
                return new SavedPlot()
                {
                    Name = StringTable.PanelNamePrefix() + (composition.Panels.Count + 1).ToString(),
                    Title = StringTable.PanelTitle(),
                    IsTimeSeries = true,
                    FromSeconds = ChartForm.timeRange.RangeStart,
                    ToSeconds = ChartForm.timeRange.RangeEnd,
                    TimeUnitIndex = ChartForm.timeUnitBox.SelectedIndex,
                    XTitle = StringTable.StringAt383() + ChartForm.SelectedUnitSymbol() + StringTable.StringAt384(),
                    Source = StringTable.PanelTitle()
                };
            }

            /// <summary>
            /// Reads with the plot's own TimeUnitIndex rather than the form's current unit
            /// selection, so a saved panel keeps its unit.
            /// </summary>
            internal Task<PlotLoadResult> ReadPanelDataAsync(SavedPlot plot, double from, double to, CancellationToken token)
            {
                return PlotReader.ReadAsync(path, manifest, plot, from, to, plot.TimeUnitIndex, token);
            }
        }

        /// <summary>
        /// Offers only variables not already in the panel, comparing ids ordinally. Returns null
        /// when the dialog is cancelled. Throws when the panel is full or no candidates remain.
        /// </summary>
        private async Task<ReadBatch> PickSeriesAsync(SavedPlot panel, IWin32Window owner, CancellationToken token)
        {
            ResultManifest manifest = archiveReader.Manifest;
            string path = archiveSession.Path;
            HashSet<string> ids = new HashSet<string>(panel.Series.Select(series => series.VariableId), StringComparer.Ordinal);
            List<SeriesCandidate> candidates = ResultLabeling.Create(manifest).Where(candidate => !ids.Contains(candidate.Variable.Id)).ToList();
            // Throws before the dialog opens if the panel already holds 64 or more series or every
            // candidate is already present.
            if (panel.Series.Count >= 64 || candidates.Count == 0)
                throw new InvalidOperationException(StringTable.NoSeriesAvailable());
            List<SeriesCandidate> selection;
            using (SelectionDialog dialog = new SelectionDialog(candidates, inputPaneButton.Checked, panel.FromSeconds, panel.ToSeconds, panel.TimeUnitIndex))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return null;
                selection = dialog.Selection;
            }
            // Checks the cap again after selection. For example, 60 existing plus 5 chosen gives
            // 65 and throws, while 60 plus 4 is allowed.
            if (panel.Series.Count + selection.Count > 64)
                throw new InvalidOperationException(StringTable.TooManySeries());
            // Reads the chosen series over the panel's own time window and unit. The dialog has
            // already been disposed by this point.
            return await SeriesReader.ReadAsync(path, manifest.RunId, selection, panel.FromSeconds, panel.ToSeconds, panel.TimeUnitIndex, token);
        }

        /// <summary>
        /// Async void starts the shared save and returns at once, without waiting for the save to
        /// finish.
        /// </summary>
        private async void SaveInBackground()
        {
            await SaveSharedAsync();
        }
    }
}
