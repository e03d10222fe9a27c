/*
 * Rebuilds a stored time-series plot for a new time window and unit. ReadAsync checks the bounds,
 * resolves each series of a cloned plot to one manifest variable, reads each distinct variable
 * once for the window and copies the samples into the clone. It then rescales the axis title,
 * interval and limits to the new unit, moves a logarithmic axis to start at the smallest positive
 * sample, validates the plot and returns it with a count of all-empty series and the read stride.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace App.Results
{
    /// <summary>
    /// Result of ReadAsync: the rebuilt plot, how many series have every sample flagged empty, and
    /// the stride of the series read (1 when no variable was read).
    /// </summary>
    internal sealed class PlotLoadResult
    {
        public SavedPlot Plot;
        public int EmptySeries;
        public int Stride;
    }

    internal static class PlotReader
    {
        public static async Task<PlotLoadResult> ReadAsync(
            string path, ResultManifest manifest, SavedPlot original, double from, double to, int unit,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (original == null || !original.IsTimeSeries)
                throw new InvalidOperationException("Layout tools edit only stored time-series plots.");
            // Bounds must be finite, ordered and within zero and the run duration; a zero-width
            // window is accepted only when the run itself lasts zero seconds.
            if (unit < 0 || unit >= TimeUnit.All.Length || double.IsNaN(from) || double.IsNaN(to)
                || double.IsInfinity(from) || double.IsInfinity(to) || from < 0
                || to > manifest.DurationSeconds || to < from || (to == from && manifest.DurationSeconds > 0))
                throw new ArgumentException("The selected time bounds are not valid.");

            var plot = original.Clone();
            var choices = ResultLabeling.Create(manifest);
            var retained = new List<SeriesCandidate>();
            foreach (var item in plot.Series)
            {
                SeriesCandidate choice = null;
                // A saved variable id is matched exactly; without one, current or legacy labels
                // and the variable name are tried, and only a single match is accepted, so two or
                // more count as unresolved.
                if (!string.IsNullOrEmpty(item.VariableId))
                {
                    choice = choices.FirstOrDefault(candidate => candidate.Variable.Id == item.VariableId);
                }
                else
                {
                    var matches = choices.Where(candidate =>
                        candidate.Label == item.SourceLabel || candidate.Label == item.Label
                        || candidate.LegacyLabel == item.SourceLabel || candidate.LegacyLabel == item.Label
                        || candidate.Variable.Name == item.Label).ToArray();
                    if (matches.Length == 1) choice = matches[0];
                }
                if (choice == null)
                    throw new InvalidOperationException("Cannot resolve plot series “" + item.Label + "” from its saved identity.");
                // The resolved id, and a missing source label, are written back so the rebuilt
                // plot carries its identity.
                item.VariableId = choice.Variable.Id;
                if (string.IsNullOrEmpty(item.SourceLabel)) item.SourceLabel = choice.Label;
                // Several series may share one variable; it is added, and read, only once.
                if (!retained.Any(selected => selected.Variable.Id == choice.Variable.Id)) retained.Add(choice);
            }

            ReadBatch subset = null;
            if (retained.Count > 0)
            {
                subset = await SeriesReader.ReadIncludingEmptyAsync(
                    path, manifest.RunId, retained, from, to, unit, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                var lookup = subset.Series
                    .ToDictionary(series => series.VariableId, StringComparer.Ordinal);
                foreach (var item in plot.Series)
                {
                    var loaded = lookup[item.VariableId];
                    // Each series gets its own array copies, so series sharing a variable do not
                    // share arrays.
                    item.X = (double[])loaded.X.Clone();
                    item.Y = (double[])loaded.Y.Clone();
                    item.Empty = (bool[])loaded.Empty.Clone();
                }
            }

            var oldSymbol = TimeUnit.All[plot.TimeUnitIndex].Symbol;
            // Only the default "Time (symbol)" title is renamed; a custom title is kept.
            if (plot.XTitle == "Time (" + oldSymbol + ")") plot.XTitle = "Time (" + TimeUnit.All[unit].Symbol + ")";
            if (plot.XFormat != null)
                plot.XFormat.Interval *= TimeUnit.All[plot.TimeUnitIndex].Seconds / TimeUnit.All[unit].Seconds;
            plot.FromSeconds = from;
            plot.ToSeconds = to;
            plot.TimeUnitIndex = unit;
            plot.XMinimum = from / TimeUnit.All[unit].Seconds;
            // The 1e-12 floor keeps the maximum above the minimum when from equals to, which the
            // bounds check allows only for a zero-duration run.
            plot.XMaximum = Math.Max(plot.XMinimum + 0.000000000001,
                to / TimeUnit.All[unit].Seconds);
            // A logarithmic axis cannot start at zero, so the minimum moves to the smallest
            // positive X in any series; if that reaches the maximum, the maximum becomes 0.1%
            // above it.
            if (plot.LogX && plot.XMinimum <= 0)
            {
                var positives = plot.Series.SelectMany(item => item.X).Where(value => value > 0).ToArray();
                if (positives.Length == 0)
                    throw new InvalidOperationException("The selected range has no positive values for the logarithmic horizontal axis.");
                plot.XMinimum = positives.Min();
                if (plot.XMaximum <= plot.XMinimum) plot.XMaximum = plot.XMinimum * 1.001;
            }
            PlotRenderer.Validate(new List<SavedPlot> { plot });
            // A series with no samples at all also counts as empty, because All is true on an
            // empty array.
            return new PlotLoadResult
            {
                Plot = plot,
                EmptySeries = plot.Series.Count(item => item.Empty.All(empty => empty)),
                Stride = subset == null ? 1 : subset.Stride
            };
        }
    }
}
