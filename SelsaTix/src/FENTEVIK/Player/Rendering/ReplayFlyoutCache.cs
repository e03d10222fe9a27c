/*
 * Caches a stream flyout's text, font and measured size so repeated paints rebuild only what
 * changed. Update compares each input with the values saved on the last call: font settings,
 * stream revision and display options, then DPI, transform scale and text hint. Text and Size are
 * only meaningful after Update has run. The cache owns its Font and releases it on Dispose.
 */
using System;
using System.Drawing;
using SelsaTix.GraphLib;
using SelsaTixWarp;

namespace FENTEVIK.Player.Rendering
{
    internal sealed class ReplayFlyoutCache : IDisposable
    {
        /// <summary>
        /// Revision starts at -1, so the first Update rebuilds the text for any stream whose
        /// FrameRevision is non-negative.
        /// </summary>
        int revision = -1; string fields, decimals, balance; bool labels;
        float dpiX, dpiY, scaleX, scaleY;
        System.Drawing.Text.TextRenderingHint hint;
        public string Text { get; private set; }
        public Font Font { get; private set; }
        public SizeF Size { get; private set; }

        public void Update(StreamWarp stream, StreamFlyoutConfig config, Font original, Graphics graphics)
        {
            // The configured size wins only when it is positive and differs by more than .01; with
            // an original size of 9, a config of 12 gives 12, while 0 or 9.005 gives 9.
            var size = config.FontSize > 0 && Math.Abs(config.FontSize - original.Size) > .01f ? config.FontSize : original.Size;
            bool fontChanged = Font == null || Font.FontFamily.Name != original.FontFamily.Name ||
                Font.Size != size || Font.Style != original.Style || Font.Unit != original.Unit;
            // The previous Font is disposed before it is replaced, because the cache owns it.
            if (fontChanged) { Font?.Dispose(); Font = new Font(original.FontFamily, size, original.Style, original.Unit); }
            bool contentChanged = revision != stream.FrameRevision || fields != config.FieldsCsv ||
                decimals != config.DecimalPlacesSettings || labels != config.ShowLabels || balance != stream.BalanceOverlayText;
            if (contentChanged) { Text = StreamFlyoutRenderer.BuildText(stream, config); revision = stream.FrameRevision; fields = config.FieldsCsv; decimals = config.DecimalPlacesSettings; labels = config.ShowLabels; balance = stream.BalanceOverlayText; }
            // Graphics.Transform returns a matrix that must be disposed; Elements[0] and [3] are
            // the horizontal and vertical scale factors.
            float currentScaleX, currentScaleY; using (var matrix = graphics.Transform) { var elements = matrix.Elements; currentScaleX = elements[0]; currentScaleY = elements[3]; }
            if (fontChanged || contentChanged || dpiX != graphics.DpiX || dpiY != graphics.DpiY ||
                scaleX != currentScaleX || scaleY != currentScaleY || hint != graphics.TextRenderingHint)
            {
                // Blank text skips measuring and reports an empty size.
                Size = string.IsNullOrWhiteSpace(Text) ? SizeF.Empty : graphics.MeasureString(Text, Font);
                dpiX = graphics.DpiX; dpiY = graphics.DpiY; scaleX = currentScaleX; scaleY = currentScaleY; hint = graphics.TextRenderingHint;
            }
        }

        public void Dispose() { if (Font != null) { Font.Dispose(); Font = null; } }
    }
}
