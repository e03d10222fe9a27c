/*
 * Computes histograms and CSV exports for one variable of a result archive by streaming samples
 * through a ResultArchiveReader and keeping only those inside a time window. Histogram reads the
 * archive once to find an automatic range when asked and a second time to bin values and
 * accumulate mean and standard deviation. ExportCsv writes every row to a temporary file beside
 * the destination and then replaces or moves it into place. Both methods check cancellation once
 * per sample and share Open, which checks the run id and column, and TryValue, which accepts only
 * finite invariant-culture numbers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using App.Results;
using App.Strings;
using FENTEVIK.Exchange;

namespace Charting
{
    /// <summary>
    /// Options of one histogram computation.
    /// </summary>
    internal sealed class HistogramOptions
    {
        /// <summary>
        /// From and To bound sample times inclusively; Minimum and Maximum are read only when
        /// AutomaticRange is false.
        /// </summary>
        public double From;
        public double To;
        public double Minimum;
        public double Maximum;
        public bool Cumulative;
        /// <summary>
        /// Histogram accepts 1 to 500 bins.
        /// </summary>
        public int Bins = 20;
        public bool AutomaticRange = true;
        /// <summary>
        /// Must be one of the Count, Percentage or Density strings, compared by ordinary string
        /// equality.
        /// </summary>
        public string Scale = StringTable.Count();
    }

    /// <summary>
    /// Result of one read-only histogram computation.
    /// </summary>
    internal sealed class HistogramResult
    {
        public double Minimum;
        public double Maximum;
        public double Width;
        public double Mean;
        public double StandardDeviation;
        /// <summary>
        /// Included, Missing, Below and Above together account for every sample inside the time
        /// window; Missing counts text that does not parse to a finite number.
        /// </summary>
        public long Included;
        public long Missing;
        public long Below;
        public long Above;
        public long[] Counts;
        public double[] Heights;
    }

    /// <summary>
    /// Bounded reader-based statistics over full result precision.
    /// The computation never retains a variable series or writes the result archive.
    /// </summary>
    internal static class ResultAnalysis
    {
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Rejecting NaN and infinity means such text counts as missing rather than skewing the
        /// range or moments.
        /// </summary>
        private static bool TryValue(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && Finite(value);
        }

        /// <summary>
        /// The reader is disposed before throwing, so a run id or column mismatch leaves no open
        /// archive.
        /// </summary>
        private static ResultArchiveReader Open(string path, string runId, int column)
        {
            ResultArchiveReader reader = new ResultArchiveReader(path);
            if (reader.Manifest.RunId != runId || column < 0 || column >= reader.Manifest.Variables.Count)
            {
                reader.Dispose();
                throw new InvalidDataException(StringTable.UnknownResultVariable());
            }
            return reader;
        }

        private static void ValidateRange(double from, double to)
        {
            // Equal bounds are allowed and select samples at a single instant.
            if (!Finite(from) || !Finite(to) || from < 0.0 || to < from)
                throw new ArgumentException(StringTable.TimeRangeInvalid());
        }

        public static HistogramResult Histogram(string path, string runId, int column, HistogramOptions options, CancellationToken token)
        {
            ValidateRange(options.From, options.To);
            if (options.Bins < 1 || options.Bins > 500)
                throw new ArgumentException(StringTable.HistogramBinsInvalid());
            if (options.Scale != StringTable.Count() && options.Scale != StringTable.Percentage() && options.Scale != StringTable.Density())
                throw new ArgumentException(StringTable.HistogramScaleInvalid());

            using (ResultArchiveReader reader = Open(path, runId, column))
            {
                double minimum = options.Minimum;
                double maximum = options.Maximum;
                if (options.AutomaticRange)
                {
                    minimum = double.PositiveInfinity;
                    maximum = double.NegativeInfinity;
                    // First pass: finds the range over valid values in the window only.
                    for (int sample = 0; sample < reader.Manifest.SampleCount; sample++)
                    {
                        token.ThrowIfCancellationRequested();
                        double time;
                        string text = reader.ReadValue(sample, column, out time);
                        double value;
                        if (time < options.From || time > options.To || !TryValue(text, out value))
                            continue;
                        minimum = Math.Min(minimum, value);
                        maximum = Math.Max(maximum, value);
                    }
                    // If no value qualified, minimum is still positive infinity.
                    if (!Finite(minimum) || !Finite(maximum))
                        throw new InvalidDataException(StringTable.NoValidHistogramValues());
                    // A degenerate range is widened, for example all values 200 gives margin
                    // max(0.5, 2) = 2 and range 198 to 202.
                    if (minimum == maximum)
                    {
                        double margin = Math.Max(0.5, Math.Abs(minimum) * 0.01);
                        minimum -= margin;
                        maximum += margin;
                    }
                }
                // Checked after the automatic branch too, because a manual range may be reversed,
                // equal or non-finite.
                double width = (maximum - minimum) / options.Bins;
                if (!Finite(minimum) || !Finite(maximum) || maximum <= minimum || !Finite(width) || width <= 0.0)
                    throw new ArgumentException(StringTable.HistogramRangeInvalid());

                HistogramResult analysis = new HistogramResult
                {
                    Minimum = minimum,
                    Maximum = maximum,
                    Width = width,
                    Counts = new long[options.Bins],
                    Heights = new double[options.Bins]
                };

                // Welford recurrence keeps moment precision independent of magnitude and count.
                double mean = 0.0;
                // Running sum of squared deviations, updated with the old and new mean as Welford
                // requires.
                double sumSquares = 0.0;
                for (int sample = 0; sample < reader.Manifest.SampleCount; sample++)
                {
                    token.ThrowIfCancellationRequested();
                    double time;
                    string text = reader.ReadValue(sample, column, out time);
                    if (time < options.From || time > options.To)
                        continue;
                    double value;
                    if (!TryValue(text, out value))
                    {
                        analysis.Missing++;
                        continue;
                    }
                    // Values outside the range are counted but left out of the bins and the
                    // moments.
                    if (value < minimum)
                    {
                        analysis.Below++;
                        continue;
                    }
                    if (value > maximum)
                    {
                        analysis.Above++;
                        continue;
                    }
                    // With range 0 to 10 and 20 bins, width is 0.5, so 3.3 goes to bin 6; 10
                    // itself would compute bin 20, so the maximum is forced into the last bin and
                    // the clamp absorbs rounding.
                    int bin = value == maximum ? options.Bins - 1 : Math.Max(0, Math.Min(options.Bins - 1, (int)((value - minimum) / width)));
                    analysis.Counts[bin]++;
                    analysis.Included++;
                    double delta = value - mean;
                    mean += delta / analysis.Included;
                    sumSquares += delta * (value - mean);
                }
                analysis.Mean = analysis.Included > 0 ? mean : double.NaN;
                // Sample standard deviation with n - 1; the Max guards a tiny negative sum from
                // rounding.
                analysis.StandardDeviation = analysis.Included > 1 ? Math.Sqrt(Math.Max(0.0, sumSquares / (analysis.Included - 1))) : double.NaN;

                long cumulative = 0;
                for (int i = 0; i < analysis.Counts.Length; i++)
                {
                    cumulative += analysis.Counts[i];
                    double count = options.Cumulative ? cumulative : analysis.Counts[i];
                    // Density divides by width so non-cumulative bar areas sum to 1; cumulative
                    // density and percentage end at 1 and 100.
                    if (options.Scale == StringTable.Count())
                        analysis.Heights[i] = count;
                    else if (analysis.Included == 0)
                        analysis.Heights[i] = 0.0;
                    else if (options.Scale == StringTable.Percentage())
                        analysis.Heights[i] = 100.0 * count / analysis.Included;
                    else
                        analysis.Heights[i] = count / analysis.Included / (options.Cumulative ? 1.0 : width);
                }
                return analysis;
            }
        }

        /// <summary>
        /// Quotes a field containing the delimiter, a quote or a line break, doubling inner quotes.
        /// </summary>
        private static string CsvField(string text, char delimiter)
        {
            if (text == null)
                text = StringTable.StringAt23();
            if (text.IndexOfAny(new[] { delimiter, '"', '\r', '\n' }) >= 0)
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            return text;
        }

        /// <summary>
        /// A leading tab keeps spreadsheets from reading text beginning with =, +, - or @ as a
        /// formula; parsed numbers bypass this, so negatives keep their sign.
        /// </summary>
        private static string SpreadsheetText(string text)
        {
            if (!string.IsNullOrEmpty(text) && "=+-@".IndexOf(text[0]) >= 0)
                return "\t" + text;
            return text;
        }

        /// <summary>
        /// Writes one CSV through a temporary file.
        /// Existing output is replaced only after the complete file is flushed.
        /// </summary>
        public static long ExportCsv(string path, string runId, int column, string destination, double from, double to,
            double secondsPerUnit, string timeSymbol, char delimiter, bool decimalComma, CancellationToken token)
        {
            ValidateRange(from, to);
            if (!Finite(secondsPerUnit) || secondsPerUnit <= 0.0 || (delimiter != ',' && delimiter != ';' && delimiter != '\t'))
                throw new ArgumentException(StringTable.CsvOptionsInvalid());
            // Refuses writing over the source archive (compared case-insensitively by full path)
            // and any non-.csv extension.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase) ||
                !Path.GetExtension(destination).Equals(".csv", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(StringTable.CsvDestinationInvalid());

            // The temporary file sits in the destination directory so the final replace or move
            // stays on one volume.
            string temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination)),
                StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt99());
            // InvariantCulture is read-only, so a clone is changed; with a comma decimal and comma
            // delimiter, CsvField quotes each number.
            CultureInfo format = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            format.NumberFormat.NumberDecimalSeparator = decimalComma ? "," : StringTable.StringAt94();
            long written = 0;
            try
            {
                using (ResultArchiveReader reader = Open(path, runId, column))
                using (StreamWriter writer = new StreamWriter(temporary, false, new System.Text.UTF8Encoding(true)))
                {
                    ResultVariable variable = reader.Manifest.Variables[column];
                    writer.WriteLine(CsvField("Time[" + timeSymbol + "]", delimiter) + delimiter +
                        CsvField(SpreadsheetText(variable.Name + " (" + KindNames.Caption(variable.Kind) + ")" +
                        (string.IsNullOrEmpty(variable.Unit) ? StringTable.StringAt23() : " [" + variable.Unit + "]")), delimiter));
                    for (int sample = 0; sample < reader.Manifest.SampleCount; sample++)
                    {
                        token.ThrowIfCancellationRequested();
                        double time;
                        string text = reader.ReadValue(sample, column, out time);
                        if (time < from || time > to)
                            continue;
                        double value;
                        // Numbers use the round-trip format; unparsable text is kept as read.
                        string field = TryValue(text, out value) ? value.ToString("R", format) : SpreadsheetText(text);
                        // Times are divided into the display unit, for example 1.5 s with 0.001
                        // seconds per unit gives 1500.
                        writer.WriteLine(CsvField((time / secondsPerUnit).ToString("R", format), delimiter) + delimiter + CsvField(field, delimiter));
                        written++;
                    }
                }
                // Checked after the writer closes and before the destination is touched, so a
                // cancelled export leaves the old file unchanged.
                token.ThrowIfCancellationRequested();
                if (File.Exists(destination))
                    File.Replace(temporary, destination, null);
                else
                    File.Move(temporary, destination);
                return written;
            }
            finally
            {
                // After a successful replace or move the temporary file is gone; on failure or
                // cancellation it is removed here.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
    }
}
