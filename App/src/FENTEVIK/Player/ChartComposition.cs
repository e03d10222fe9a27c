/*
 * Turns a list of saved plots into one bitmap, either stacking each plot as its own 310-pixel
 * panel or overlaying all plots on one shared X range. RenderBitmap validates the composition,
 * then picks the path from Layout. For stacked panels it rescales time-series plots to a common
 * time unit and range, renders each through PlotRenderer into a CustomChart, saves it as PNG and
 * draws it onto a tall canvas. RenderOverlay splits independent-scale plots per curve, unifies the
 * X axes and draws transparent layers at one spot, with legend rows showing each curve's visible Y
 * range. Both paths add band shading, a band caption and notes, and hand the bitmap to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using App.Results;
using App.Strings;
using Charting;

namespace FENTEVIK.Player
{
    /// <summary>
    /// A composite chart of up to eight plot panels, stacked on a shared time
    /// axis or overlaid, with up to twelve shaded time bands, a title, a
    /// subtitle and notes.
    /// </summary>
    public sealed partial class ChartComposition
    {
        private string title;
        private string subtitle;
        private string notes;
        /// <summary>
        /// Stacked time-series panels are rescaled to a shared time range unless this is cleared.
        /// </summary>
        private bool alignTime = true;
        private CompositionLayout layout;
        /// <summary>
        /// When set, overlay rendering replaces every series colour with one from GetSeriesColor.
        /// </summary>
        private bool overlayAutoColors = true;
        private List<CompositionPanel> panels = new List<CompositionPanel>();
        private List<CompositionBand> bands = new List<CompositionBand>();

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string Subtitle
        {
            get { return subtitle; }
            set { subtitle = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public bool AlignTime
        {
            get { return alignTime; }
            set { alignTime = value; }
        }

        public CompositionLayout Layout
        {
            get { return layout; }
            set { layout = value; }
        }

        public bool OverlayAutoColors
        {
            get { return overlayAutoColors; }
            set { overlayAutoColors = value; }
        }

        public List<CompositionPanel> Panels
        {
            get { return panels; }
            set { panels = value; }
        }

        public List<CompositionBand> Bands
        {
            get { return bands; }
            set { bands = value; }
        }

        /// <summary>
        /// Throws InvalidDataException for an undefined layout, a null or over-long list, a null
        /// panel or plot, a non-finite reference, or a band that is non-finite, starts below zero,
        /// has end not after start, or has a label over 200 characters. Null title, subtitle, notes
        /// or labels count as empty, and an empty panel list passes. The plots themselves are then
        /// checked by PlotRenderer.Validate.
        /// </summary>
        internal void ValidateComposition()
        {
            if (!Enum.IsDefined(typeof(CompositionLayout), Layout) ||
                Panels == null || Panels.Count > 8 || Panels.Any(p => p == null || p.Plot == null || (p.Reference.HasValue && !Finite(p.Reference.Value))) ||
                Bands == null || Bands.Count > 12 || Bands.Any(b => b == null || !Finite(b.StartSeconds) || !Finite(b.EndSeconds) || b.StartSeconds < 0 || b.EndSeconds <= b.StartSeconds || (b.Label ?? "").Length > 200) ||
                (Title ?? "").Length > 200 || (Subtitle ?? "").Length > 300 || (Notes ?? "").Length > 500)
                throw new InvalidDataException("Chart composition is outside the supported shape or size.");
            PlotRenderer.Validate(Panels.Select(p => p.Plot).ToList());
        }

        private static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }

        /// <summary>
        /// The caller owns the returned bitmap. If drawing fails, the bitmap is disposed before the
        /// exception is rethrown. Overlay layout is validated here before RenderOverlay runs.
        /// </summary>
        internal Bitmap RenderBitmap()
        {
            ValidateComposition();
            if (Layout == CompositionLayout.Overlay) return RenderOverlay();
            // A subtitle takes 30 more pixels of header.
            int head = string.IsNullOrWhiteSpace(Subtitle) ? 70 : 100;
            // Height is header + 310 per panel + 130 for captions. For example, three panels with
            // a subtitle give 100 + 930 + 130 = 1160. An empty list still reserves one panel slot.
            Bitmap b = new Bitmap(1700, head + 310 * Math.Max(1, Panels.Count) + 130);
            try
            {
                using (Graphics g = Graphics.FromImage(b)) using (Font title = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold)) using (Font sub = new Font(FontFamily.GenericSansSerif, 13)) using (SolidBrush ink = new SolidBrush(Color.FromArgb(28, 45, 65))) using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                g.Clear(Color.White);
                g.DrawString(Title ?? "", title, ink, new RectangleF(35, 18, 1630, 44), center);
                g.DrawString(Subtitle ?? "", sub, ink, new RectangleF(35, 63, 1630, 35), center);
                // Align panels before rendering. Every time axis keeps its own
                // area while finite X bounds make the clock columns coincide.
                SavedPlot[] time = Panels.Select(p => p.Plot).Where(p => p.IsTimeSeries).ToArray();
                // Range in seconds over all time-series panels. With none, both are 0, so the
                // alignment test below (to > from) never passes.
                double from = time.Length == 0 ? 0 : time.Min(p => p.FromSeconds), to = time.Length == 0 ? 0 : time.Max(p => p.ToSeconds);
                // The first time-series panel's unit becomes the common unit.
                int unit = time.Length == 0 ? 0 : time[0].TimeUnitIndex;
                for (int i = 0; i < Panels.Count; i++)
                {
                    CompositionPanel panel = Panels[i];
                    SavedPlot plot = panel.Plot;
                    if (AlignTime && plot.IsTimeSeries && to > from)
                    {
                        // The clone keeps the stored panel plot unchanged. The factor converts X
                        // in the plot's unit to the common unit. A plot whose unit is 60 seconds,
                        // aligned to a 1-second unit, gets factor 60, so X = 2 becomes 120.
                        plot = plot.Clone(); double factor = TimeUnit.All[plot.TimeUnitIndex].Seconds / TimeUnit.All[unit].Seconds;
                        foreach (SavedPlotSeries s in plot.Series) s.X = s.X.Select(x => x * factor).ToArray();
                        // The axis title is replaced only when it is exactly the default
                        // translated "in <unit>" title for the old unit. Custom titles are kept.
                        if (plot.XTitle == TextTranslator.Translate("ctxInSeconds") + TimeUnit.All[plot.TimeUnitIndex].Symbol + TextTranslator.Translate("trackParenClose")) plot.XTitle = TextTranslator.Translate("ctxInSeconds") + TimeUnit.All[unit].Symbol + TextTranslator.Translate("trackParenClose");
                        if (plot.XFormat != null) plot.XFormat.Interval *= factor;
                        // precise keeps the plot's own minimum, converted, before XMinimum is
                        // overwritten with the shared range in the common unit.
                        double precise = plot.XMinimum * factor; plot.TimeUnitIndex = unit; plot.AutoX = false; plot.XMinimum = from / TimeUnit.All[unit].Seconds; plot.XMaximum = to / TimeUnit.All[unit].Seconds;
                        // A logarithmic axis cannot start at or below zero. The fallback order is
                        // the converted own minimum if positive, then the smallest positive X
                        // value, then a tenth of the maximum.
                        if (plot.LogX && plot.XMinimum <= 0) plot.XMinimum = precise > 0 ? precise : plot.Series.SelectMany(s => s.X).Where(v => v > 0).DefaultIfEmpty(plot.XMaximum / 10).Min();
                        // Keeps the logarithmic range non-empty when the maximum does not exceed
                        // the chosen minimum.
                        if (plot.LogX && plot.XMaximum <= plot.XMinimum) plot.XMaximum = plot.XMinimum * 1.001;
                    }
                    using (CustomChart v = new CustomChart { Size = new Size(1652, 310) }) using (MemoryStream ms = new MemoryStream())
                    {
                        PlotRenderer.Render(v, plot);
                        ChartArea area = v.ChartAreas[0];
                        // A fixed area and inner-plot position make the plot columns of stacked
                        // panels coincide. With independent scales, only the inner X offset and
                        // width are fixed on every area.
                        if (!plot.IndependentScales)
                        {
                            area.Position = new ElementPosition(0, 10, 100, 80);
                            area.InnerPlotPosition = new ElementPosition(8, 10, 85, 67);
                        }
                        else foreach (ChartArea a in v.ChartAreas) { a.InnerPlotPosition.X = 8; a.InnerPlotPosition.Width = 85; }
                        // Bands are shaded only on a linear time axis.
                        if (plot.IsTimeSeries && !plot.LogX)
                        {
                            // Seconds per axis unit, used to convert between band seconds and axis
                            // values.
                            double sec = TimeUnit.All[plot.TimeUnitIndex].Seconds;
                            foreach (CompositionBand band in Bands)
                            {
                                // Each band is clipped to the visible range in seconds, which
                                // comes from From/To when X is automatic and from the axis limits
                                // otherwise. A band of 5–20 s on a 0–10 s view becomes 5–10 s, and
                                // is drawn at offset 5/sec with width 5/sec.
                                double a1 = Math.Max(band.StartSeconds, plot.AutoX ? plot.FromSeconds : plot.XMinimum * sec), a2 = Math.Min(band.EndSeconds, plot.AutoX ? plot.ToSeconds : plot.XMaximum * sec);
                                // Bands that miss the view add no strip. The band colour is drawn
                                // at alpha 48.
                                if (a2 > a1) area.AxisX.StripLines.Add(new StripLine { IntervalOffset = a1 / sec, StripWidth = (a2 - a1) / sec, BackColor = Color.FromArgb(48, Color.FromArgb(band.ColorArgb)) });
                            }
                        }
                        // The reference is drawn as a dashed horizontal line at that Y value on
                        // the primary axis.
                        if (panel.Reference.HasValue) area.AxisY.StripLines.Add(new StripLine { IntervalOffset = panel.Reference.Value, BorderColor = Color.SlateGray, BorderWidth = 1, BorderDashStyle = ChartDashStyle.Dash });
                        // Panel i is drawn unscaled at x 24, i × 310 pixels below the header.
                        v.SaveImage(ms, ChartImageFormat.Png); ms.Position = 0; using (Image img = Image.FromStream(ms)) g.DrawImageUnscaled(img, 24, head + i * 310);
                    }
                }
                int captionY = head + 310 * Math.Max(1, Panels.Count) + 10;
                // The caption lists every band as its label, or a translated fallback, with start
                // and end in seconds to at most three decimals in the current culture.
                string used = string.Join(TextTranslator.Translate("sepDot"), Bands.Select(band => (band.Label ?? TextTranslator.Translate("compEvent")) + TextTranslator.Translate("arrowRight") + band.StartSeconds.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + TextTranslator.Translate("unitS") + TextTranslator.Translate("arrowRight") + band.EndSeconds.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + TextTranslator.Translate("unitS")));
                g.DrawString(used, sub, ink, new RectangleF(35, captionY, 1630, 50), center);
                g.DrawString(Notes ?? "", sub, ink, new RectangleF(35, captionY + 50, 1630, 62), center);
            }
                return b;
            }
            catch { b.Dispose(); throw; }
        }

        /// <summary>
        /// Strips an axis to nothing visible, so overlaid layers show only their curves.
        /// </summary>
        private static void ConfigureAxis(Axis axis)
        {
            axis.Title = ""; axis.LabelStyle.Enabled = false;
            axis.MajorGrid.Enabled = axis.MinorGrid.Enabled = false;
            axis.MajorTickMark.Enabled = axis.MinorTickMark.Enabled = false;
            axis.LineWidth = 0;
        }

        /// <summary>
        /// The first eight colours come from the palette. After that the hue
        /// advances by the golden angle and the brightness cycles every twelve
        /// colours, keeping wider overlays distinct.
        /// </summary>
        internal static Color GetSeriesColor(int index)
        {
            // Indices below eight, including negative ones, take palette colours.
            if (index < 8) return SeriesReader.PaletteColor(index);
            // This is an HSV-to-RGB conversion. Hue is in sixths of the colour wheel, brightness
            // cycles through 0.72, 0.80 and 0.88 every twelve indices, and saturation is 0.72. For
            // index 8: 1100.06 mod 360 = 20.06, so hue is 0.334, value 0.72, chroma 0.518 and
            // secondary 0.173.
            double hue = (index * 137.507764) % 360 / 60, value = 0.72 + 0.08 * ((index / 12) % 3), chroma = value * 0.72, secondary = chroma * (1 - Math.Abs(hue % 2 - 1));
            double r = 0, g = 0, b = 0;
            if (hue < 1) { r = chroma; g = secondary; }
            else if (hue < 2) { r = secondary; g = chroma; }
            else if (hue < 3) { g = chroma; b = secondary; }
            else if (hue < 4) { g = secondary; b = chroma; }
            else if (hue < 5) { r = secondary; b = chroma; }
            else { r = chroma; b = secondary; }
            // For index 8, m = 0.2016, giving RGB (184, 96, 51).
            double m = value - chroma;
            return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }

        /// <summary>
        /// Draws every plot as a transparent layer over one shared X range.
        /// The Y axes are hidden; legend rows above and below the chart give
        /// each curve's visible range.
        /// </summary>
        internal Bitmap RenderOverlay()
        {
            // This local list shadows the field and holds the expanded panels used for the rest of
            // the method.
            List<CompositionPanel> panels = new List<CompositionPanel>();
            // A plot with independent scales is split into one plot per
            // curve; right-axis curves take over the right axis's scaling.
            foreach (CompositionPanel panel in Panels)
            {
                // Plots without independent scales pass through as the same panel object.
                if (!panel.Plot.IndependentScales) { panels.Add(panel); continue; }
                SavedPlot member = panel.Plot.Clone();
                SavedPlotSeries[] series = member.Series.ToArray();
                // The emptied clone is the template for one single-curve plot per series.
                member.Series.Clear(); member.IndependentScales = false;
                foreach (SavedPlotSeries s in series)
                {
                    SavedPlot column = member.Clone(); bool right = s.RightAxis;
                    // A right-axis curve moves to the left axis, so its Y2 scaling, limits and
                    // format are copied into the Y settings.
                    if (right) { column.AutoY = column.AutoY2; column.YMinimum = column.Y2Minimum; column.YMaximum = column.Y2Maximum; column.YFormat = column.Y2Format; }
                    s.RightAxis = false; column.Series.Add(s);
                    // Only left-axis curves keep the panel's reference line, since the reference
                    // is a primary-axis value.
                    panels.Add(new CompositionPanel { Plot = column, Reference = right ? (double?)null : panel.Reference });
                }
            }
            // Colours, units and ranges below are set on these Clone results, not on the panels'
            // plots.
            SavedPlot[] plots = panels.Select(p => p.Plot.Clone()).ToArray();
            // Automatic colouring gives every overlaid series its own colour.
            if (OverlayAutoColors)
            {
                int color = 0;
                // One counter runs across all plots, including hidden series, so plots with 3 and
                // 2 series get colours 0–4.
                foreach (SavedPlot p in plots) foreach (SavedPlotSeries s in p.Series) s.Color = GetSeriesColor(color++);
            }
            // All overlaid plots must share the kind, scale and direction of
            // their X axis.
            bool time = plots.Length != 0 && plots[0].IsTimeSeries; int unit = time ? plots[0].TimeUnitIndex : 0;
            string xTitle = plots.Length == 0 ? "" : plots[0].XTitle;
            bool logarithmic = plots.Length != 0 && plots[0].LogX;
            bool reversed = plots.Length != 0 && plots[0].XFormat != null && plots[0].XFormat.Reversed;
            if (plots.Any(p => p.IsTimeSeries != time || p.LogX != logarithmic || (p.XFormat != null && p.XFormat.Reversed) != reversed || (!time && p.XTitle != xTitle)))
                throw new InvalidDataException(TextTranslator.Translate("ctxOverlayAxesMismatch"));
            if (time) foreach (SavedPlot p in plots)
            {
                // Same unit conversion as in RenderBitmap, but fixed X limits and the label
                // interval are scaled too.
                double factor = TimeUnit.All[p.TimeUnitIndex].Seconds / TimeUnit.All[unit].Seconds;
                foreach (SavedPlotSeries s in p.Series) s.X = s.X.Select(x => x * factor).ToArray();
                p.XMinimum *= factor; p.XMaximum *= factor;
                if (p.XFormat != null) p.XFormat.Interval *= factor;
                p.TimeUnitIndex = unit;
            }
            List<double> lows = new List<double>(), highs = new List<double>();
            foreach (SavedPlot p in plots)
            {
                // A fixed range counts as given. Automatic time plots use their From/To seconds in
                // the common unit. Other automatic plots use their visible X values, only positive
                // ones on a log axis, and contribute nothing if none remain.
                if (!p.AutoX) { lows.Add(p.XMinimum); highs.Add(p.XMaximum); continue; }
                if (time) { lows.Add(p.FromSeconds / TimeUnit.All[unit].Seconds); highs.Add(p.ToSeconds / TimeUnit.All[unit].Seconds); continue; }
                double[] values = p.Series.Where(s => s.Visible).SelectMany(s => s.X).Where(v => !logarithmic || v > 0).ToArray();
                if (values.Length != 0) { lows.Add(values.Min()); highs.Add(values.Max()); }
            }
            // The shared X range covers every plot's range; an empty or
            // degenerate range is widened.
            double low = lows.DefaultIfEmpty(logarithmic ? 1 : 0).Min(), high = highs.DefaultIfEmpty(logarithmic ? 10 : 1).Max();
            // A non-positive log start is replaced by the smallest positive X of any series,
            // visible or not, or by 1.
            if (logarithmic && low <= 0) low = plots.SelectMany(p => p.Series).SelectMany(s => s.X).Where(v => v > 0).DefaultIfEmpty(1).Min();
            // A degenerate linear range is padded by 5% of |low|, with at least 1. Low = high = 50
            // gives 47.5–52.5, and 0 gives −1 to 1. A degenerate log range spans one decade.
            if (high <= low) { if (logarithmic) high = low * 10; else { double pad = Math.Max(1, Math.Abs(low) * 0.05); low -= pad; high += pad; } }
            // charts holds the layer bitmaps and is disposed in the finally block whether or not
            // rendering succeeds.
            List<LegendEntry> legend = new List<LegendEntry>(); List<Tuple<string, Color>> key = new List<Tuple<string, Color>>(); List<Bitmap> charts = new List<Bitmap>();
            try
            {
                if (plots.Length != 0)
                {
                    // The measure layer is based on the first plot with a visible series, else the
                    // first with any series, else the first plot.
                    SavedPlot host = plots.FirstOrDefault(p => p.Series.Any(s => s.Visible)) ?? plots.FirstOrDefault(p => p.Series.Count > 0) ?? plots[0];
                    SavedPlot measure = host.Clone();
                    // Sorting visible series first and taking one keeps a visible series if any
                    // exists.
                    measure.Series = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(measure.Series.OrderByDescending(s => s.Visible), 1));
                    measure.AutoX = false; measure.XMinimum = low; measure.XMaximum = high; measure.ShowTitle = false; measure.ShowLegend = false;
                    // The kept series is made transparent and unmarked, so this layer draws only
                    // the shared X axis, its title and labels. It becomes the bottom layer.
                    foreach (SavedPlotSeries s in measure.Series) { s.Visible = true; s.Color = System.Drawing.Color.Transparent; s.Marker = MarkerStyle.None; s.ShowValues = false; s.Trendline = PlotTrendline.None; }
                    using (CustomChart view = new CustomChart { Size = new Size(1652, 570) }) using (MemoryStream ms = new MemoryStream())
                    { PlotRenderer.Render(view, measure); view.BackColor = System.Drawing.Color.Transparent; ChartArea area = view.ChartAreas[0]; area.BackColor = System.Drawing.Color.Transparent; area.BorderWidth = 0; area.Position = new ElementPosition(0, 0, 100, 100); area.InnerPlotPosition = new ElementPosition(3, 3, 94, 85); area.AxisX.Title = xTitle; area.AxisX.TitleFont = new Font(FontFamily.GenericSansSerif, Math.Max(12, measure.FontSize)); area.AxisX.LabelStyle.Font = new Font(FontFamily.GenericSansSerif, Math.Max(11, measure.FontSize - 1)); area.AxisX.MajorGrid.Enabled = area.AxisX.MinorGrid.Enabled = false; foreach (Axis axis in new Axis[] { area.AxisY, area.AxisY2, area.AxisX2 }) ConfigureAxis(axis); view.SaveImage(ms, ChartImageFormat.Png); ms.Position = 0; using (Image img = Image.FromStream(ms)) charts.Add(new Bitmap(img)); }
                }
                for (int pi = 0; pi < plots.Length; pi++)
                {
                    // Every layer is forced onto the shared range, so all curves line up with the
                    // measure layer's axis.
                    SavedPlot p = plots[pi]; p.ShowTitle = false; p.ShowLegend = false; p.AutoX = false; p.XMinimum = low; p.XMaximum = high;
                    // Index of this plot's first legend entry, used to fill its view ranges after
                    // rendering.
                    int start = legend.Count;
                    using (CustomChart view = new CustomChart { Size = new Size(1652, 570), BackColor = System.Drawing.Color.Transparent }) using (MemoryStream ms = new MemoryStream())
                    {
                        PlotRenderer.Render(view, p); ChartArea area = view.ChartAreas[0];
                        view.BackColor = System.Drawing.Color.Transparent; area.BackColor = System.Drawing.Color.Transparent;
                        area.BorderWidth = 0; area.Position = new ElementPosition(0, 0, 100, 100); area.InnerPlotPosition = new ElementPosition(3, 3, 94, 85);
                        // X axes are hidden on data layers because the measure layer already draws
                        // them.
                        ConfigureAxis(area.AxisX); ConfigureAxis(area.AxisX2);
                        foreach (bool right in new[] { false, true })
                        {
                            Axis axis = right ? area.AxisY2 : area.AxisY; axis.Title = ""; axis.LabelStyle.Enabled = false; axis.MajorGrid.Enabled = axis.MinorGrid.Enabled = false; axis.MajorTickMark.Enabled = axis.MinorTickMark.Enabled = false; axis.LineWidth = 0;
                            // Label falls back to the panel's text. HasData is true when any point
                            // is not marked empty; without such a point the legend shows no
                            // number.
                            foreach (SavedPlotSeries s in p.Series.Where(s => s.Visible && s.RightAxis == right).ToArray()) legend.Add(new LegendEntry { Axis = axis, LabelText = s.Label ?? panels[pi].ToString(), UnitText = s.Unit ?? "", LineColor = s.Color, HasData = s.Empty.Any(v => !v), IsReversed = axis.IsReversed });
                        }
                        // Bands are clipped to the shared range in the common unit and added only
                        // to the first data layer, so overlapping layers do not stack the tint.
                        // There is no shading on log or non-time axes.
                        if (time && !logarithmic) foreach (CompositionBand band in Bands) { double a = Math.Max(low, band.StartSeconds / TimeUnit.All[unit].Seconds), b = Math.Min(high, band.EndSeconds / TimeUnit.All[unit].Seconds); if (pi == 0 && b > a) area.AxisX.StripLines.Add(new StripLine { IntervalOffset = a, StripWidth = b - a, BackColor = Color.FromArgb(48, Color.FromArgb(band.ColorArgb)) }); }
                        // The dashed reference takes the colour of the most recently added legend
                        // entry at alpha 130, or SlateGray when there is none.
                        if (panels[pi].Reference.HasValue) area.AxisY.StripLines.Add(new StripLine { IntervalOffset = panels[pi].Reference.Value, BorderColor = Color.FromArgb(130, legend.LastOrDefault()?.LineColor ?? Color.SlateGray), BorderWidth = 1, BorderDashStyle = ChartDashStyle.Dash });
                        view.SaveImage(ms, ChartImageFormat.Png); ms.Position = 0; using (Image img = Image.FromStream(ms)) charts.Add(new Bitmap(img));
                        // View limits are read only after SaveImage has drawn the chart, and feed
                        // the legend's range text.
                        foreach (LegendEntry item in legend.Skip(start)) { item.ViewMin = item.Axis.ScaleView.ViewMinimum; item.ViewMax = item.Axis.ScaleView.ViewMaximum; }
                        // The key shows the series label alone when it equals the panel text,
                        // otherwise "panel<separator>label".
                        foreach (SavedPlotSeries s in p.Series.Where(s => s.Visible)) key.Add(Tuple.Create(panels[pi].ToString() == s.Label ? s.Label : panels[pi] + TextTranslator.Translate("sepColon") + s.Label, s.Color));
                    }
                }
                // The legend uses 4 columns, or 8 above 16 entries, never more than the entry
                // count and at least 1. Each row is 48 pixels, so 10 entries give 4 columns, 3
                // rows and 144 pixels per legend block.
                int columns = Math.Max(1, Math.Min(legend.Count > 16 ? 8 : 4, legend.Count)), rowHeight = Math.Max(1, (legend.Count + columns - 1) / columns) * 48;
                int keyColumns = key.Count > 32 ? 8 : 4;
                int head = string.IsNullOrWhiteSpace(Subtitle) ? 70 : 100, keyRows = (key.Count + keyColumns - 1) / keyColumns;
                // With a 70-pixel header, 10 legend entries and 10 key entries: 70 + 288 + 570 +
                // 72 + 140 = 1140 pixels.
                int height = head + rowHeight * 2 + 570 + keyRows * 24 + 140;
                Bitmap result = new Bitmap(1700, height);
                try
                {
                using (Graphics g = Graphics.FromImage(result)) using (Font title = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold)) using (Font item = new Font(FontFamily.GenericSansSerif, 13)) using (Font small = new Font(FontFamily.GenericSansSerif, 10)) using (SolidBrush ink = new SolidBrush(WidgetFactory.Ink)) using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                    g.Clear(Color.White); g.DrawString(Title ?? "", title, ink, new RectangleF(35, 18, 1630, 44), center); if (!string.IsNullOrWhiteSpace(Subtitle)) g.DrawString(Subtitle, item, ink, new RectangleF(35, 63, 1630, 30), center);
                    // Every layer is drawn at the same point, so their transparent backgrounds let
                    // the curves overlay.
                    foreach (Bitmap c in charts) g.DrawImageUnscaled(c, 24, head + rowHeight);
                    // The upper legend rows sit above the chart and the lower rows directly below
                    // its 570 pixels.
                    LegendRows(g, small, legend, head, columns, 1700, true); LegendRows(g, small, legend, head + rowHeight + 570, columns, 1700, false);
                    int y = head + rowHeight * 2 + 570;
                    // Key entries fill a grid of keyColumns columns and 24-pixel rows. Each entry
                    // is a 22-pixel colour stroke followed by a single-line, trimmed label.
                    for (int i = 0; i < key.Count; i++) { float x0 = 36 + 1628f / keyColumns * (i % keyColumns), yy = y + i / keyColumns * 24; using (Pen pen = new Pen(key[i].Item2, 3)) g.DrawLine(pen, x0, yy + 9, x0 + 22, yy + 9); using (StringFormat left = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) g.DrawString(key[i].Item1, item, ink, new RectangleF(x0 + 28, yy, 1628f / keyColumns - 36, 23), left); }
                    y += keyRows * 24 + 12;
                    string used = string.Join(TextTranslator.Translate("sepDot"), Bands.Select(band => (band.Label ?? TextTranslator.Translate("compEvent")) + TextTranslator.Translate("arrowRight") + band.StartSeconds.ToString(StringTable.StringAt353(), System.Globalization.CultureInfo.CurrentCulture) + TextTranslator.Translate("unitS") + TextTranslator.Translate("arrowRight") + band.EndSeconds.ToString(StringTable.StringAt353(), System.Globalization.CultureInfo.CurrentCulture) + TextTranslator.Translate("unitS")));
                    g.DrawString(used, item, ink, new RectangleF(35, y, 1630, 45), center); g.DrawString(Notes ?? "", item, ink, new RectangleF(35, y + 46, 1630, 76), center);
                }
                    return result;
                }
                catch { result.Dispose(); throw; }
            }
            finally { foreach (Bitmap c in charts) c.Dispose(); }
        }

        /// <summary>
        /// Lays out entry k at column k % columns and row k / columns, 48 pixels apart. Each entry
        /// has its label on the first 22 pixels and its range on the next 23.
        /// </summary>
        private static void LegendRows(Graphics graphics, Font font, List<LegendEntry> entries, int top, int columns, int width, bool upper)
        {
            for (int k = 0; k < entries.Count; k++)
            {
                LegendEntry entry = entries[k]; float columnWidth = (float)(width - 96) / columns, x = 48 + columnWidth * (k % columns); float y = top + 48 * (k / columns);
                // Upper rows show the axis maximum and lower rows the minimum, swapped for a
                // reversed axis, whose maximum sits at the bottom.
                bool showMax = upper != entry.IsReversed; double value = showMax ? entry.ViewMax : entry.ViewMin;
                // Entries without data, or with a non-finite limit, show the translated no-data
                // text instead of an arrow and number.
                string range = entry.HasData && Finite(value) ? (showMax ? TextTranslator.Translate("annArrowAscend") : TextTranslator.Translate("annArrowDescend")) + value.ToString(StringTable.StringAt353(), System.Globalization.CultureInfo.CurrentCulture) + (string.IsNullOrEmpty(entry.UnitText) ? "" : TextTranslator.Translate("unitParen") + entry.UnitText) : TextTranslator.Translate("compNoNumericData");
                // The last column is right-aligned when there is more than one column, so text
                // ends at the chart's right edge.
                using (SolidBrush brush = new SolidBrush(entry.LineColor)) using (StringFormat format = new StringFormat { Alignment = k % columns == columns - 1 && columns > 1 ? StringAlignment.Far : StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                { graphics.DrawString(entry.LabelText, font, brush, new RectangleF(x, y, columnWidth - 12, 22), format); graphics.DrawString(range, font, brush, new RectangleF(x, y + 22, columnWidth - 12, 23), format); }
            }
        }
        /// <summary>
        /// One entry per visible overlaid series. It holds its axis so the view range can be read
        /// after the layer is rendered.
        /// </summary>
        private sealed class LegendEntry { internal string LabelText, UnitText; internal Axis Axis; internal double ViewMin, ViewMax; internal Color LineColor; internal bool HasData, IsReversed; }
    }
}
