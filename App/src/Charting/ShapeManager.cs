/*
 * Loads, saves and validates XML chart layouts that carry Base64 PNG images, loads a named image
 * gallery, and keeps a short list of recently used paths. Every XML read prohibits DTDs, sets no
 * resolver and caps the document size. Layout saves and recent-list saves are first written to a
 * temporary file and then replace or move onto the destination, so a failure before that step
 * leaves the previous file untouched. Read does no content checks; Validate compares a decoded
 * layout with a ResultManifest and throws InvalidDataException at the first mismatch. The gallery
 * loader and RecentFiles catch a fixed set of exceptions and return empty results, while
 * LayoutFile lets its failures propagate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using App.Strings;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace Charting
{
    /// <summary>
    /// Static helpers for the layout file: bounded XML deserialization, temporary-file publishing,
    /// PNG/Base64 image conversion and checks against the run manifest.
    /// </summary>
    internal static class LayoutFile
    {
        /// <summary>
        /// The byte cap checked on the file length before parsing and on the serialized buffer
        /// before writing. It is also the reader's character cap, so one limit bounds both input
        /// and output.
        /// </summary>
        private const int MaximumLayoutBytes = 32 * 1024 * 1024;

        /// <summary>Loads one size-bounded layout without following XML external-entity references.</summary>
        /// <param name="path">Layout file to read.</param>
        /// <returns>The restored layout.</returns>
        /// <exception cref="InvalidDataException">Thrown when the layout exceeds its supported size.</exception>
        public static PlayerLayout Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // Rejects oversized files from their length before any XML is parsed, so a huge
                // file costs no parsing work.
                if (stream.Length > MaximumLayoutBytes) throw new InvalidDataException(StringTable.LayoutTooLarge());
                XmlReaderSettings settings = new XmlReaderSettings();
                // With Prohibit, any DOCTYPE in the file makes the reader throw XmlException
                // instead of expanding entities.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                // A null resolver means no external resource named by the document is ever
                // fetched.
                settings.XmlResolver = null;
                // A second bound that applies while reading, as characters rather than bytes.
                settings.MaxCharactersInDocument = MaximumLayoutBytes;
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    // Deserialization goes through the configured reader, so the prohibition and
                    // limits above apply to the serializer too.
                    return (PlayerLayout)new System.Xml.Serialization.XmlSerializer(typeof(PlayerLayout)).Deserialize(reader);
                }
            }
        }

        /// <summary>Serializes a layout and publishes it through a same-directory replacement.</summary>
        /// <param name="path">Destination layout file.</param>
        /// <param name="layout">Layout to save.</param>
        /// <exception cref="InvalidDataException">Thrown when serialization exceeds the layout limit.</exception>
        public static void Write(string path, PlayerLayout layout)
        {
            byte[] content;
            using (MemoryStream buffer = new MemoryStream())
            {
                // Serializes into memory first, so a serializer failure or an oversized result
                // never touches the destination file.
                new System.Xml.Serialization.XmlSerializer(typeof(PlayerLayout)).Serialize(buffer, layout);
                // Uses the same limit as Read, so any layout this method writes stays within what
                // Read accepts on size.
                if (buffer.Length > MaximumLayoutBytes) throw new InvalidDataException(StringTable.LayoutTooLarge());
                content = buffer.ToArray();
            }
            // The temporary file is placed in the destination's own directory, where File.Replace
            // and File.Move can swap it in without crossing volumes.
            string destinationDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
            // A new GUID in the name keeps concurrent writers from sharing one temporary file.
            string temporaryPath = Path.Combine(destinationDirectory, StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt99());
            try
            {
                File.WriteAllBytes(temporaryPath, content);
                // Replace swaps an existing file without keeping a backup (null); Move covers the
                // first save, when there is nothing to replace.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }

        /// <summary>Encodes an image as standard Base64 PNG content.</summary>
        /// <param name="image">Image to embed.</param>
        /// <returns>Base64 PNG text, or <c>null</c> when no image is present.</returns>
        internal static string ToBase64Png(Bitmap image)
        {
            // A missing image becomes null, so layouts without a background or icon serialize no
            // image text.
            if (image == null) return null;
            using (MemoryStream buffer = new MemoryStream())
            {
                // Always re-encodes as PNG, whatever format the bitmap was loaded from.
                image.Save(buffer, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        /// <summary>Restores and size-validates a Base64 image.</summary>
        /// <param name="value">Base64 image content.</param>
        /// <returns>A detached Bitmap, or <c>null</c> when no image is stored.</returns>
        /// <exception cref="InvalidDataException">Thrown when content is too large or has too high a resolution.</exception>
        internal static Bitmap FromBase64Png(string value)
        {
            // Null or empty text means no stored image, matching ToBase64Png's null result.
            if (string.IsNullOrEmpty(value)) return null;
            // Rejects long text before decoding, so no large buffer is allocated for it.
            if (value.Length > 12582912) throw new InvalidDataException(StringTable.BackgroundImageTooLarge());
            // The two final arguments turn off embedded colour management and turn on GDI+ data
            // validation. Malformed Base64 throws FormatException here, and undecodable bytes
            // throw from Image.FromStream.
            using (MemoryStream buffer = new MemoryStream(Convert.FromBase64String(value)))
            using (Image image = Image.FromStream(buffer, false, true))
            {
                // The dimension check runs after decoding, so an image of 4096 by 4096 passes and
                // 4097 in either direction throws.
                if (image.Width > 4096 || image.Height > 4096) throw new InvalidDataException(StringTable.BackgroundImageDimensionsTooLarge());
                // Copying into a new Bitmap detaches the result from the stream, which is disposed
                // on return and which GDI+ otherwise needs kept open.
                return new Bitmap(image);
            }
        }

        /// <summary>Decodes and releases the background and custom icon images stored in a layout.</summary>
        /// <param name="layout">Layout whose images are decoded.</param>
        internal static void DisposeImages(PlayerLayout layout)
        {
            // Each stored image is decoded and disposed at once, so this step only runs
            // FromBase64Png's decoding and size checks on the background image. Any failure
            // propagates as an exception.
            using (FromBase64Png(layout.BackgroundImage)) { }
            // Does the same for every equipment icon in list order, stopping at the first one that
            // throws.
            foreach (EquipmentVisual visual in layout.Equipment) using (FromBase64Png(visual.CustomIcon)) { }
        }

        /// <summary>Validates that a floating-point value is finite and remains inside its range.</summary>
        /// <param name="value">Value to inspect.</param>
        /// <param name="minimum">Inclusive lower bound.</param>
        /// <param name="maximum">Inclusive upper bound.</param>
        /// <returns><c>true</c> when the value is finite and in range; otherwise <c>false</c>.</returns>
        private static bool UsableFloat(float value, float minimum, float maximum) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= minimum && value <= maximum; }

        /// <summary>Validates a layout against the current run manifest.</summary>
        /// <param name="layout">Decoded layout to verify.</param>
        /// <param name="manifest">Current manifest that supplies the topology and timeline domain.</param>
        /// <exception cref="InvalidDataException">Thrown when topology, geometry, ports, flyout values, or background content are inconsistent.</exception>
        public static void Validate(PlayerLayout layout, ResultManifest manifest)
        {
            // The displayed trend is checked before the null-layout test below. The
            // null-conditional lets a null layout reach that test instead of throwing
            // NullReferenceException.
            if (layout?.DisplayedTrend != null)
            {
                PlotRenderer.Validate(new List<SavedPlot> { layout.DisplayedTrend });
                // Ordinal, case-sensitive set of manifest variable ids. For example, series ids
                // "T1" and "t1" are not treated as the same.
                HashSet<string> variableIds = new HashSet<string>(manifest.Variables.Select(variable => variable.Id), StringComparer.Ordinal);
                // The trend must be a time series with at least one series, every series must name
                // a manifest variable, and no variable may appear twice. Series [T1, T1] fails
                // because 1 distinct id is fewer than the 2 series.
                if (!layout.DisplayedTrend.IsTimeSeries || layout.DisplayedTrend.Series.Count == 0 ||
                    layout.DisplayedTrend.Series.Any(series => !variableIds.Contains(series.VariableId)) ||
                    layout.DisplayedTrend.Series.Select(series => series.VariableId).Distinct().Count() != layout.DisplayedTrend.Series.Count)
                    throw new InvalidDataException(StringTable.LayoutDisplayedTrendInvalid());
            }
            // Matching counts here, together with the uniqueness and lookup checks below, give a
            // one-to-one match between visuals and manifest entries. Only version 1 is accepted.
            if (layout == null || layout.Version != 1 || layout.ProjectId != manifest.ProjectId || layout.Equipment == null || layout.Streams == null || layout.Equipment.Count != manifest.Units.Count || layout.Streams.Count != manifest.Connections.Count)
                throw new InvalidDataException(StringTable.LayoutIncompatible());
            if (layout.Equipment.Any(visual => visual == null || visual.Id == null) || layout.Streams.Any(visual => visual == null || visual.Id == null))
                throw new InvalidDataException(StringTable.LayoutEntryMissing());
            // A duplicate id would let one unit be drawn twice while another is missing, so equal
            // counts alone are not enough.
            if (layout.Equipment.Select(visual => visual.Id).Distinct().Count() != layout.Equipment.Count || layout.Streams.Select(visual => visual.Id).Distinct().Count() != layout.Streams.Count)
                throw new InvalidDataException(StringTable.LayoutTopologyChanged());
            // ToDictionary throws ArgumentException if the manifest itself repeats an id.
            Dictionary<string, ResultUnit> units = manifest.Units.ToDictionary(unit => unit.Id);
            Dictionary<string, ResultConnection> connections = manifest.Connections.ToDictionary(connection => connection.Id);
            // Legend coordinates are optional, but when present they must be finite and within
            // ±1,000,000.
            if ((layout.LegendX.HasValue && !UsableFloat(layout.LegendX.Value, -1000000f, 1000000f)) || (layout.LegendY.HasValue && !UsableFloat(layout.LegendY.Value, -1000000f, 1000000f)))
                throw new InvalidDataException(StringTable.LayoutLegendOutOfRange());
            // Range checks on the enumeration fields: BackgroundType 0–2, FlyoutMode 0–3. Zoom
            // must lie in 0.05–6, GridSize in 1–1000, and scroll offsets in 0–6,000,000.
            if (layout.BackgroundType < 0 || layout.BackgroundType > 2 || layout.GridSize < 1 || layout.GridSize > 1000 || !UsableFloat(layout.Zoom, 0.05f, 6f) || layout.ScrollX < 0 || layout.ScrollY < 0 || layout.ScrollX > 6000000 || layout.ScrollY > 6000000 || layout.FlyoutMode < 0 || layout.FlyoutMode > 3)
                throw new InvalidDataException(StringTable.LayoutGeometryOutOfRange());
            // BackgroundType 2 needs image text. Checking here keeps a layout of that type from
            // loading without one.
            if (layout.BackgroundType == 2 && string.IsNullOrEmpty(layout.BackgroundImage))
                throw new InvalidDataException(StringTable.LayoutMissingBackgroundImage());
            // Start and end must both be present or both absent. When present, 0 ≤ start ≤ end ≤
            // DurationSeconds, and NaN in either fails.
            if (layout.TrendStartSeconds.HasValue != layout.TrendEndSeconds.HasValue || (layout.TrendStartSeconds.HasValue && (double.IsNaN(layout.TrendStartSeconds.Value) || double.IsNaN(layout.TrendEndSeconds.Value) || layout.TrendStartSeconds.Value < 0.0 || layout.TrendEndSeconds.Value > manifest.DurationSeconds || layout.TrendEndSeconds.Value < layout.TrendStartSeconds.Value)))
                throw new InvalidDataException(StringTable.LayoutTrendRangeInvalid());
            PlotRenderer.Validate(layout.Charts);
            layout.Composition?.ValidateComposition();
            // Same shape as the trend check, with infinities also rejected and zero-width views
            // refused whenever the run has length. With a duration of 120, a view of 30–30 throws,
            // while a run of duration 0 accepts 0–0.
            if (layout.TimelineViewStartSeconds.HasValue != layout.TimelineViewEndSeconds.HasValue || (layout.TimelineViewStartSeconds.HasValue && (double.IsNaN(layout.TimelineViewStartSeconds.Value) || double.IsNaN(layout.TimelineViewEndSeconds.Value) || double.IsInfinity(layout.TimelineViewStartSeconds.Value) || double.IsInfinity(layout.TimelineViewEndSeconds.Value) || layout.TimelineViewStartSeconds.Value < 0.0 || layout.TimelineViewEndSeconds.Value > manifest.DurationSeconds || layout.TimelineViewEndSeconds.Value < layout.TimelineViewStartSeconds.Value || (manifest.DurationSeconds > 0.0 && layout.TimelineViewEndSeconds.Value == layout.TimelineViewStartSeconds.Value))))
                throw new InvalidDataException(StringTable.LayoutTimelineViewInvalid());
            // Accepts only indices 0 through 6.
            if (layout.TimeUnitIndex < 0 || layout.TimeUnitIndex > 6)
                throw new InvalidDataException(StringTable.LayoutTimeUnitIndexInvalid());
            foreach (EquipmentVisual visual in layout.Equipment)
            {
                // The port check sorts both name lists and compares them, so order doesn't matter
                // but each name's count does. Visual [in, out] matches unit [out, in]; [in, in]
                // against [in, out] fails. Port positions must be 0–5.
                if (!units.TryGetValue(visual.Id, out ResultUnit unit) || !UsableFloat(visual.X, -1000000f, 1000000f) || !UsableFloat(visual.Y, -1000000f, 1000000f) || !UsableFloat(visual.Width, 1f, 4096f) || !UsableFloat(visual.Height, 1f, 4096f) || !UsableFloat(visual.FontSize, 1f, 200f) || !UsableFloat(visual.IconScale, 0.05f, 16f) || (visual.Label != null && visual.Label.Length > 1024) || visual.Ports == null || visual.Ports.Count != unit.Ports.Count || visual.Ports.Any(port => port == null || port.Name == null || port.Position < 0 || port.Position > 5) || !visual.Ports.Select(port => port.Name).OrderBy(value => value).SequenceEqual(unit.Ports.Select(port => port.Name).OrderBy(value => value)))
                    throw new InvalidDataException(StringTable.LayoutPortTopologyChanged());
            }
            foreach (StreamVisual visual in layout.Streams)
            {
                // Endpoints must equal the manifest connection exactly, so a rewired stream is
                // refused. Enumeration fields are range-checked, and the route is capped at 10,000
                // finite points within ±1,000,000.
                if (!connections.TryGetValue(visual.Id, out ResultConnection connection) || visual.FromUnit != connection.FromUnitId || visual.FromPort != connection.FromPort || visual.ToUnit != connection.ToUnitId || visual.ToPort != connection.ToPort || visual.LineWeight < 0 || visual.LineWeight > 2 || visual.LineStyle < 0 || visual.LineStyle > 4 || visual.Arrowheads < 0 || visual.Arrowheads > 6 || !UsableFloat(visual.FontSize, 1f, 200f) || visual.Points == null || visual.Points.Count > 10000 || visual.Points.Any(point => point == null || !UsableFloat(point.X, -1000000f, 1000000f) || !UsableFloat(point.Y, -1000000f, 1000000f)))
                    throw new InvalidDataException(StringTable.LayoutStreamTopologyChanged());
                ResultFlyout flyout = visual.Flyout;
                // Every stream needs a flyout. A null flyout throws instead of falling back to a
                // default.
                if (flyout == null || !UsableFloat(flyout.FontSize, 1f, 200f) || !UsableFloat(flyout.OffsetX, -1000000f, 1000000f) || !UsableFloat(flyout.OffsetY, -1000000f, 1000000f) || flyout.Padding < 0 || flyout.Padding > 100 || flyout.BackgroundOpacity < 0 || flyout.BackgroundOpacity > 255 || (flyout.FieldsCsv != null && flyout.FieldsCsv.Length > 16384) || (flyout.DecimalPlaces != null && flyout.DecimalPlaces.Length > 16384))
                    throw new InvalidDataException(StringTable.LayoutFlyoutInvalid());
            }
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from name to bitmap out of an XML gallery. It accepts two root
    /// layouts, and any listed failure gives an empty map instead of an exception.
    /// </summary>
    internal static class EmbeddedImageLoader
    {
        /// <summary>Loads images keyed by name from the embedded gallery resource or, when it is absent, from a file.</summary>
        /// <param name="path">Gallery file used when no embedded resource exists.</param>
        /// <returns>Decoded images keyed by name; empty when the gallery cannot be read.</returns>
        public static Dictionary<string, Image> Load(string path)
        {
            // OrdinalIgnoreCase means "Pump" and "pump" share one key, so only the first entry
            // with that name is kept.
            Dictionary<string, Image> images = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 33554432L };
                // A resource embedded in the assembly takes priority, and the file path is only
                // read when no such resource exists.
                Stream source = typeof(EmbeddedImageLoader).Assembly.GetManifestResourceStream(StringTable.StringAt241());
                if (source == null)
                {
                    // A missing or oversized file returns the empty map at once without opening
                    // the file.
                    if (!File.Exists(path) || new FileInfo(path).Length > 33554432L) return images;
                    source = File.OpenRead(path);
                }
                // Disposing source here covers both the resource stream and the file stream.
                using (source) using (XmlReader reader = XmlReader.Create(source, settings))
                {
                    XDocument document = XDocument.Load(reader);
                    // A root without the expected format attribute value is ignored entirely.
                    if (document.Root == null || ((string)document.Root.Attribute(StringTable.FormatAttribute())) != StringTable.ShapeGalleryFormat()) return images;
                    // The root name picks the layout. When fentevik is true, images sit under a
                    // page element as shape entries with a bitmap child; otherwise they are the
                    // text of image entries under the other container.
                    bool fentevik = document.Root.Name == StringTable.ShapeRootPrimary();
                    // Any root name other than the two recognized ones gives a null container and
                    // an empty result.
                    XElement container = fentevik ? document.Root.Element(StringTable.PageElement()) : document.Root.Name == StringTable.ShapeRootLegacy() ? document.Root.Element(StringTable.StringAt345()) : null;
                    if (container == null) return images;
                    foreach (XElement entry in container.Elements(fentevik ? StringTable.ShapeElement() : StringTable.ImageElement()))
                    {
                        string symbol = (string)entry.Attribute(StringTable.NameAttribute());
                        string base64 = fentevik ? (string)entry.Element(StringTable.BitmapElement()) : entry.Value;
                        // Skips blank names, blank or overlong data, and repeated names. Bad
                        // entries are passed over instead of failing the whole gallery.
                        if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(base64) || base64.Length > 44000 || images.ContainsKey(symbol)) continue;
                        using (MemoryStream content = new MemoryStream(Convert.FromBase64String(base64), false))
                        using (Image image = Image.FromStream(content, false, true))
                            if (image.Width <= 256 && image.Height <= 256) images.Add(symbol, new Bitmap(image));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is FormatException || ex is ArgumentException || ex is OutOfMemoryException)
            {
                // A failure partway through disposes every bitmap already decoded, so the caller
                // gets an empty map and nothing is left undisposed.
                foreach (Image image in images.Values) image.Dispose();
                images.Clear();
            }
            return images;
        }
    }

    /// <summary>
    /// Keeps a short most-recently-used list of rooted file paths in a small settings file.
    /// </summary>
    internal sealed class RecentFiles
    {
        /// <summary>
        /// Path of the XML file that holds the list, used for both reads and saves.
        /// </summary>
        private readonly string _filePath;

        /// <summary>Creates a recent-files store for one settings file.</summary>
        /// <param name="filePath">Settings file holding the list.</param>
        internal RecentFiles(string filePath) { _filePath = filePath; }

        /// <summary>Reads valid existing entries while tolerating a missing or malformed settings file.</summary>
        /// <returns>Existing, deduplicated paths up to the list limit.</returns>
        internal string[] ReadEntries()
        {
            try
            {
                // No file yet means no entries. This is the normal first-run case, not an error.
                if (!File.Exists(_filePath)) return new string[0];
                // A small character cap keeps reads of this settings file cheap.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32768L };
                using (XmlReader reader = XmlReader.Create(_filePath, settings))
                {
                    XElement root = XDocument.Load(reader).Root;
                    // A different root element is read as an empty list, not as an error.
                    if (root == null || root.Name != StringTable.RecentFilesRoot()) return new string[0];
                    // Invalid paths are dropped before duplicates are removed case-insensitively,
                    // and at most six entries are kept in file order. Listed files are not checked
                    // for existence.
                    return root.Elements(StringTable.StringAt160()).Select(entry => (string)entry).Where(IsResultPath).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is XmlException || ex is ArgumentException) { return new string[0]; }
        }

        /// <summary>
        /// Moves a file path to the front of the recent-files list and saves the list.
        /// </summary>
        /// <param name="resultPath">Path to record.</param>
        internal void AddRecent(string resultPath)
        {
            // Kept outside the try so the finally block knows whether a temporary file may exist.
            string temporaryPath = null;
            try
            {
                // Normalizing to a full path lets relative and absolute spellings of one file
                // collapse into one entry.
                resultPath = Path.GetFullPath(resultPath);
                // A path without the expected extension is ignored silently and nothing is saved.
                if (!IsResultPath(resultPath)) return;
                // The new path comes first and Distinct keeps the first occurrence, so it moves to
                // the front. Adding B to [A, B, C] gives [B, A, C], and a seventh distinct path
                // pushes the oldest off.
                IEnumerable<string> values = new[] { resultPath }.Concat(this.ReadEntries()).Distinct(StringComparer.OrdinalIgnoreCase).Take(6);
                // Creates the settings directory when missing, so the first save works.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                temporaryPath = _filePath + StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt99();
                // The list of values is enumerated only here, while the document is built and
                // saved to the temporary file.
                new XDocument(new XElement(StringTable.RecentFilesRoot(), values.Select(value => new XElement(StringTable.StringAt160(), value)))).Save(temporaryPath);
                // Swaps the new list in only after it is fully written, so a failed save leaves
                // the previous list intact.
                if (File.Exists(_filePath)) File.Replace(temporaryPath, _filePath, null);
                else File.Move(temporaryPath, _filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is ArgumentException || ex is NotSupportedException) { }
            finally
            {
                // Removes any leftover temporary file. File.Delete does nothing for a missing
                // file, and cleanup errors are swallowed so they never hide the save's own
                // outcome.
                if (temporaryPath != null) try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
            }
        }

        /// <summary>Checks that persisted text is a rooted path with the expected extension.</summary>
        /// <param name="value">Candidate element text from the settings file.</param>
        /// <returns><c>true</c> for a rooted path with the expected extension.</returns>
        private static bool IsResultPath(string value)
        {
            // Only rooted paths pass, so relative entries are dropped. Path APIs that reject
            // malformed characters throw ArgumentException, which is treated as an invalid path.
            try { return !string.IsNullOrWhiteSpace(value) && Path.IsPathRooted(value) && string.Equals(Path.GetExtension(value), StringTable.StringAt92(), StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
        }
    }
}
