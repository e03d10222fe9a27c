/*
 * Shows a process flowsheet from a result manifest as a graph whose units and streams cannot be
 * added or deleted by the user. SetManifest clears the previous diagram, builds one shape per unit
 * and one connection per visible, resolvable stream, and turns the manifest variables into
 * index-based bindings; UpdateSample then runs those bindings on each sample row. Stream summary
 * flyouts share one visual configuration but keep their own visibility in flyoutVisibility, which
 * ApplyFlyoutVisibility combines with three display switches and the current selection. The
 * suppress flag, shared by SetManifest, SetSelection and the graph callbacks, keeps programmatic
 * changes from raising SelectionChanged and drives the answers of the shape-removing and
 * new-connection callbacks. CaptureLayout and ApplyLayout carry the edited appearance through a
 * PlayerLayout, and bitmaps created here are kept in imageResources and disposed on the next
 * SetManifest or on Dispose.
 */
using App.Strings;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.UI;
using SelsaTixWarp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Charting
{
    /// <summary>
    /// Topology comes only from SetManifest; the constructor turns off adding shapes, adding
    /// connections, deleting shapes, the context menu and automatic layout, so users can only
    /// select, move and restyle.
    /// </summary>
    internal sealed class FlowsheetView : GraphControl
    {
        /// <summary>
        /// Manifest id of the selected unit or stream, or null; SetSelection stores any id given,
        /// even one that matches nothing.
        /// </summary>
        public string SelectedId { get; private set; }
        public IDictionary<string, Image> Icons { get; set; }
        /// <summary>
        /// Raised only from OnGraphSelectionChanged, only while suppress is false and only when the
        /// resolved id differs from the current one.
        /// </summary>
        public event Action<string> SelectionChanged;
        public event Action<string, float, float> FlyoutMoved;
        /// <summary>
        /// Passes straight through to the graph's AllowMoveShape flag, which the constructor sets
        /// to true.
        /// </summary>
        public bool CanMoveUnits
        {
            get { return AllowMoveShape; }
            set { AllowMoveShape = value; }
        }

        /// <summary>
        /// Unit id to shape, with ordinal keys, so ids that differ only in case are different
        /// units; Add throws on a duplicate unit id, and the finally block in SetManifest still
        /// restores the control.
        /// </summary>
        private readonly Dictionary<string, Shape> equipmentById = new Dictionary<string, Shape>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only streams that were drawn: hidden connections and those with an unknown unit or
        /// port never get an entry, so their variables are not bound.
        /// </summary>
        private readonly Dictionary<string, StreamWarp> streamById = new Dictionary<string, StreamWarp>(StringComparer.Ordinal);
        /// <summary>
        /// Same keys as streamById, since both are filled in the same loop pass;
        /// ApplyFlyoutVisibility and CaptureLayout index flyoutVisibility by these keys, so every
        /// edge needs an entry there too.
        /// </summary>
        private readonly Dictionary<string, Connection> edgeById = new Dictionary<string, Connection>(StringComparer.Ordinal);
        /// <summary>
        /// The stored flyout visibility of each stream, kept apart from FlyoutConfig.Visible, which
        /// ApplyFlyoutVisibility overwrites whenever a switch or the selection changes.
        /// </summary>
        private readonly Dictionary<string, bool> flyoutVisibility = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// IconMode each unit had when loaded; ResetSelectedIcons and ApplyLayout use it to undo a
        /// custom icon.
        /// </summary>
        private readonly Dictionary<string, string> defaultIconModeByUnit = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Bitmaps owned by this control: decoded unit images, per-shape custom icon copies and
        /// layout icon copies.
        /// </summary>
        private readonly List<Bitmap> imageResources = new List<Bitmap>();
        /// <summary>
        /// Rebuilt by UpdateBindings for each manifest; each entry pairs a sample column with the
        /// update it performs.
        /// </summary>
        private readonly List<SampleBinding> variableBindings = new List<SampleBinding>();
        /// <summary>
        /// True while code here changes the graph, so selection and removal callbacks can tell that
        /// apart from user actions.
        /// </summary>
        private bool suppress;
        private bool showStreamSummaries = true;
        private bool showAllStreamSummaries = true;
        private bool useProjectFlyoutVisibility = true;
        /// <summary>
        /// The single legend shape, created anew by each SetManifest and placed under the units.
        /// </summary>
        private LegendShape StreamFlyoutLegendShape;
        /// <summary>
        /// A private copy made by SetCanvasImage and disposed when replaced or when the control is
        /// disposed.
        /// </summary>
        private Bitmap canvasImage;
        /// <summary>
        /// Snapshot taken at the end of SetManifest; ResetSelectedAppearance restores styles from
        /// it and does nothing while it is null.
        /// </summary>
        private PlayerLayout OriginalUnitLayout;
        /// <summary>
        /// Each of the three switches recomputes flyout visibility at once in its setter.
        /// </summary>
        public bool ShowStreamSummaries
        {
            get => showStreamSummaries;
            set
            {
                showStreamSummaries = value;
                ApplyFlyoutVisibility();
            }
        }

        public bool ShowAllStreamSummaries
        {
            get => showAllStreamSummaries;
            set
            {
                showAllStreamSummaries = value;
                ApplyFlyoutVisibility();
            }
        }

        public bool UseProjectFlyoutVisibility
        {
            get => useProjectFlyoutVisibility;
            set
            {
                useProjectFlyoutVisibility = value;
                ApplyFlyoutVisibility();
            }
        }
        /// <summary>
        /// The flag is set through the type name, so it affects every flyout config, not only this
        /// control's.
        /// </summary>
        public FlowsheetView()
        {
            StreamFlyoutConfig.UseMineralProcessingTerminology = true;

            BackColor = Color.White;
            BackgroundColor = Color.White;
            DefaultLineEnd = ConnectionEnds.RightFilledArrow;
            AllowAddShape = false;
            AllowAddConnection = false;
            AllowDeleteShape = false;
            // The pulse is set to the largest interval and the automata is stopped, so no timed
            // behaviour of the graph runs.
            AutomataPulse = int.MaxValue;
            StopAutomata();
            AllowMoveShape = true;
            AllowMoveConnection = true;
            EnableContextMenu = false;
            EnableLayout = false;
            // The selection-removal callback answers false in every case, whatever is selected.
            OnSelectionRemoving += delegate (object sender, int shapeCount, int connectionCount) { return false; };
            OnShapeRemoving += RejectOrCleanRemove;
            OnNewConnection += RejectOrRegisterConnection;
            OnSelectionChanged += OnGraphSelectionChanged;
        }
        /// <summary>
        /// Order matters: suppress is raised and the control hidden before clearing, so the
        /// removals and selection changes caused by rebuilding raise no SelectionChanged and cost
        /// no repaints.
        /// </summary>
        public void SetManifest(ResultManifest manifest, object initialSample = null)
        {
            suppress = true;
            SelectedId = null;
            bool wasVisible = Visible;
            SuspendLayout();
            if (wasVisible) Hide();
            try
            {
                // ToArray takes a snapshot, because RemoveShape changes Nodes while it is being
                // enumerated.
                foreach (Shape shape in Nodes.Cast<Shape>().ToArray())
                    RemoveShape(shape);
                foreach (Bitmap b in imageResources) b.Dispose();
                imageResources.Clear();
                // Render caches are released before the stream dictionary is cleared, as
                // afterwards the wrappers are no longer reachable from here.
                foreach (var stream in streamById.Values)
                {
                    stream.ReleaseRenderCache();
                }
                equipmentById.Clear();
                streamById.Clear();
                edgeById.Clear();
                flyoutVisibility.Clear();
                defaultIconModeByUnit.Clear();
                // Passing null disposes any current canvas image and leaves none.
                SetCanvasImage(null);
                var presentation = manifest.Presentation;
                // The background is reset to flat white first; ApplyLayout is the only place here
                // that sets another background type.
                BackgroundType = CanvasBackgroundTypes.FlatColor;
                BackgroundImage = null;
                BackgroundImagePath = StringTable.StringAt23();
                BackgroundColor = Color.White;
                ShowGrid = presentation != null && presentation.ShowGrid;
                Snap = presentation != null && presentation.SnapToGrid;
                // A missing presentation or a grid size of zero or less falls back to 8.
                GridSize = presentation != null && presentation.GridSize > 0 ? presentation.GridSize : 8;
                // An ARGB value of 0 means "not set" here, so the white default stays.
                if (presentation != null && presentation.BackgroundColorArgb != 0)
                {
                    BackgroundColor = Color.FromArgb(presentation.BackgroundColorArgb);
                }
                foreach (ResultUnit unit in manifest.Units)
                {
                    // An embedded image wins over the shared Icons map; only decoded images are
                    // added to imageResources, because icons from the map are not owned by this
                    // control.
                    Bitmap fentevikImage = ImageFromBase64(unit.ImageBase64);
                    if (fentevikImage != null)
                    {
                        imageResources.Add(fentevikImage);
                    }
                    if (fentevikImage == null && Icons != null)
                    {
                        Image icon;
                        // A missing ModelKey is looked up with the fallback string, and an icon
                        // that is not a Bitmap yields null through the as cast.
                        if (Icons.TryGetValue(unit.ModelKey ?? StringTable.StringAt23(), out icon)) fentevikImage = icon as Bitmap;
                    }
                    // A unit without a positive Number is numbered by load order: the third unit
                    // loaded gets 2 + 1 = 3.
                    EquipmentWarp wrapper = new EquipmentWarp
                    {
                        Id = unit.Id,
                        DefaultImage = fentevikImage,
                        FlowsheetLabel = unit.Name ?? unit.ModelKey,
                        FlowSheetUnitNumber = unit.Number > 0 ? unit.Number : equipmentById.Count + 1,
                        IconScale = unit.IconScale > 0 ? unit.IconScale : 1f,
                        FlipValue = unit.IconFlip ? 1 : 0,
                        IconMode = unit.ImageFitsBounds ? StringTable.StringAt1054() : StringTable.StringAt1053(),
                        StreamSplitterOutputPortsCount = unit.Ports.Count(p => p.Direction == StringTable.StringAt462())
                    };
                    // Recorded before any layout or user icon can change IconMode.
                    defaultIconModeByUnit[unit.Id] = wrapper.IconMode;
                    // Ports whose Direction matches the first compared string come first, then
                    // each group by Order; connectors are matched to ports in this order.
                    List<ResultPort> ports = unit.Ports.OrderBy(p => p.Direction == StringTable.StringAt509() ? 0 : 1).ThenBy(p => p.Order).ToList();
                    Shape shape;
                    // The shape is chosen by port count: more than three ports or the matching
                    // ShapeKey gives a splitter, three or two ports give those shapes, and zero or
                    // one port give the one-port shape.
                    if (ports.Count > 3 || unit.ShapeKey == StringTable.StringAt1055())
                        shape = new SelsaTix.GraphLib.BasicShapes.StreamSplitter01();
                    else if (ports.Count == 3)
                        shape = new SelsaTix.GraphLib.BasicShapes.ThreePortsDefault();
                    else if (ports.Count == 2)
                        shape = new SelsaTix.GraphLib.BasicShapes.TwoPortsDefault();
                    else
                        shape = new SelsaTix.GraphLib.BasicShapes.OnePortDefault();
                    shape.Tag = wrapper;
                    shape.Flip = unit.IconFlip;
                    if (shape is SelsaTix.GraphLib.BasicShapes.StreamSplitter01 splitter)
                        splitter.LinkedToFENTEVIK();
                    // Width or height of zero or less falls back to 32, so a unit with only a
                    // position is drawn 32 by 32.
                    shape.Rectangle = new RectangleF(unit.X, unit.Y, unit.Width > 0 ? unit.Width : 32, unit.Height > 0 ? unit.Height : 32);
                    shape.Resizable = false;
                    // A font size of zero or less falls back to 7.8.
                    shape.FontSize = unit.LabelFontSize > 0 ? unit.LabelFontSize : 7.8f;
                    if (unit.LabelColorArgb != 0)
                    {
                        shape.TextColor = Color.FromArgb(unit.LabelColorArgb);
                    }
                    // A null ShowLabel or ShowBufferIndicator counts as shown.
                    shape.ShowLabel = unit.ShowLabel ?? true;
                    shape.ShowBufferIndicator = unit.ShowBufferIndicator ?? true;
                    // Connectors are paired with ports by position; extra connectors get no
                    // PortWarp tag and so no name, and ports beyond the connector count are
                    // dropped.
                    int connectorIndex = 0;
                    foreach (Connector connector in shape.Connectors)
                    {
                        if (connectorIndex >= ports.Count) break;
                        ResultPort port = ports[connectorIndex++];
                        // PortNumber is the zero-based position, hence the minus one after the
                        // post-increment.
                        connector.Tag = new PortWarp { Name = port.Name, Direction = port.Direction, ConnectorLocation = port.Location, PortNumber = connectorIndex - 1 };
                        connector.Text = port.Name;
                        connector.ConnectorLocation = (ConnectorLocations)port.Location;
                    }
                    shape.GetThumbnail();
                    AddShape(shape, shape.Rectangle.Location);
                    equipmentById.Add(unit.Id, shape);
                }
                // Connections are built after every unit exists, so a stream can point to a unit
                // listed later in the manifest.
                foreach (ResultConnection manifestStream in manifest.Connections)
                {
                    // Only an explicit false hides a stream; a null Visible is drawn.
                    if (manifestStream.Visible == false) continue;
                    Shape from;
                    // A stream with an unknown source unit or port is skipped silently, and it
                    // gets no entry in any stream dictionary.
                    if (!equipmentById.TryGetValue(manifestStream.FromUnitId ?? StringTable.StringAt23(), out from)) continue;
                    Connector fromConnector = Connector(from, manifestStream.FromPort);
                    if (fromConnector == null) continue;
                    Connector toConnector;
                    // A stream with no target unit ends on an invisible one-connector shape placed
                    // 80 units right of the source connector.
                    if (string.IsNullOrEmpty(manifestStream.ToUnitId))
                    {
                        OpenEndShape terminal = new OpenEndShape(fromConnector.AdjacentPoint);
                        AddShape(terminal, terminal.Rectangle.Location);
                        toConnector = terminal.Connectors.Cast<Connector>().Single();
                    }
                    else
                    {
                        Shape to;
                        if (!equipmentById.TryGetValue(manifestStream.ToUnitId, out to)) continue;
                        toConnector = Connector(to, manifestStream.ToPort);
                        if (toConnector == null) continue;
                    }
                    // FindReference lets the wrapper look up other loaded streams by id through
                    // FindStream.
                    StreamWarp wrapper = new StreamWarp
                    {
                        StreamGuid = manifestStream.Id,
                        FlowsheetStreamId = manifestStream.Number,
                        StreamDisplayName = manifestStream.Name,
                        FindReference = FindStream
                    };
                    // Add throws on a duplicate stream id, which ends the load; the finally block
                    // still restores the control.
                    streamById.Add(manifestStream.Id, wrapper);
                    Connection edge = AddEdge(fromConnector, toConnector);
                    edge.Tag = wrapper;
                    // The stream number is formatted with the invariant culture, so the label does
                    // not depend on regional settings.
                    edge.Text = manifestStream.Number.ToString(CultureInfo.InvariantCulture);
                    // A null ShowLabel hides the label here, unlike units, where null shows it.
                    edge.ShowLabel = manifestStream.ShowLabel == true;
                    if (manifestStream.LineColorArgb != 0) edge.LineColor = Color.FromArgb(manifestStream.LineColorArgb);
                    ConnectionWeight weight;
                    // LineWeight and LineStyle are parsed as enum names; unknown text keeps the
                    // connection's defaults, and DashStyle.Custom is refused because it needs a
                    // dash pattern.
                    if (Enum.TryParse(manifestStream.LineWeight, out weight)) edge.LineWeight = weight;
                    DashStyle style;
                    if (Enum.TryParse(manifestStream.LineStyle, out style) && style != DashStyle.Custom) edge.LineStyle = style;
                    // A stream without its own flyout uses the presentation's, and with neither
                    // the default config is used.
                    edge.FlyoutConfig = FlyoutConfigFromResult(manifestStream.Flyout ?? presentation?.Flyout);
                    // The loaded visibility becomes the stored value that the display switches
                    // later combine with.
                    flyoutVisibility.Add(manifestStream.Id, edge.FlyoutConfig.Visible);
                    // Bend points are added in manifest order, after the ends are connected.
                    foreach (ResultPoint point in manifestStream.Points) edge.AddConnectionPoint(new PointF(point.X, point.Y), false);
                    edgeById.Add(manifestStream.Id, edge);
                }
                StreamFlyoutLegendShape = new LegendShape();
                
                // The legend sits at the left-most unit edge, 45 units below the lowest unit
                // bottom: units at left 100 and 40 with bottoms 200 and 260 put it at (40, 305);
                // with no units it goes to (20, 20).
                float left = equipmentById.Count == 0 ? 20 : equipmentById.Values.Min(s => s.Rectangle.Left);
                float bottom = equipmentById.Count == 0 ? 20 : equipmentById.Values.Max(s => s.Rectangle.Bottom) + 45;
                AddShape(StreamFlyoutLegendShape, new PointF(left, bottom));
                // Gives every flyout and the legend a copy of the first config, keeping each
                // stream's own visibility and offset.
                RefreshFlyoutConfigurationSurfaces();
                if (presentation != null && presentation.Zoom > 0) Zoom = presentation.Zoom;
                // Bindings must exist before the initial sample is applied, since UpdateSample
                // only runs bindings; the layout snapshot follows so it reflects the loaded state,
                // and visibility is applied last.
                UpdateBindings(manifest);
                if (initialSample is ResultSample) UpdateSample(manifest, (ResultSample)initialSample);
                OriginalUnitLayout = CaptureLayout(manifest);
                ApplyFlyoutVisibility();
                Invalidate();
            }
            finally
            {
                // Runs even when the load throws, so the control is never left suppressed,
                // suspended or hidden.
                suppress = false;
                ResumeLayout(false);
                if (wasVisible) Show();
            }
        }
        /// <summary>
        /// Finds a connector by its PortWarp name, ignoring case, and returns null when none
        /// matches, which makes callers skip the stream.
        /// </summary>
        private static Connector Connector(Shape shape, string name)
        {
            return shape.Connectors.Cast<Connector>().FirstOrDefault(c => string.Equals((c.Tag as PortWarp)?.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// A null result flyout gives the default config, so each loaded edge always has a
        /// FlyoutConfig.
        /// </summary>
        private static StreamFlyoutConfig FlyoutConfigFromResult(ResultFlyout flyout)
        {
            if (flyout == null) return new StreamFlyoutConfig();
            return new StreamFlyoutConfig
            {
                Visible = flyout.Visible, ShowLabels = flyout.ShowLabels, FieldsCsv = flyout.FieldsCsv,
                DecimalPlacesSettings = flyout.DecimalPlaces, UseManualOffset = flyout.UseManualOffset, OffsetX = flyout.OffsetX, OffsetY = flyout.OffsetY,
                FontSize = flyout.FontSize, TextColorArgb = flyout.TextColorArgb, BackgroundColorArgb = flyout.BackgroundColorArgb, BorderColorArgb = flyout.BorderColorArgb,
                ShowBorder = flyout.ShowBorder, Padding = flyout.Padding, BackgroundOpacity = flyout.BackgroundOpacity
            };
        }
        /// <summary>
        /// A flyout shows only when summaries are on and then either its stored visibility (project
        /// mode) or the show-all switch or selection; with project mode off and show-all off, only
        /// the selected stream's flyout shows.
        /// </summary>
        private void ApplyFlyoutVisibility()
        {
            foreach (KeyValuePair<string, Connection> edge in edgeById)
            {
                edge.Value.FlyoutConfig.Visible = showStreamSummaries && (useProjectFlyoutVisibility ? flyoutVisibility[edge.Key] : showAllStreamSummaries || SelectedId == edge.Key);
            }
            Invalidate();
        }
        /// <summary>
        /// Turns manifest variables into bindings keyed by their position in manifest.Variables;
        /// only variables of one Kind are bound, and each lambda captures its own stream, key,
        /// component or size from the current loop pass.
        /// </summary>
        private void UpdateBindings(ResultManifest manifest)
        {
            variableBindings.Clear();
            // Owners with a variable whose id contains the marker are collected, so the last
            // passing form below is skipped for them and only the explicit size form feeds their
            // Passing.
            HashSet<string> excludedStreamIds = new HashSet<string>(manifest.Variables.Where(v => v.Id.Contains(StringTable.StringAt541())).Select(v => v.OwnerId));
            for (int index = 0; index < manifest.Variables.Count; index++)
            {
                ResultVariable variable = manifest.Variables[index];
                if (!string.Equals(variable.Kind, StringTable.StringAt462(), StringComparison.OrdinalIgnoreCase)) continue;
                Action<double> apply = null;
                StreamWarp stream;
                if (streamById.TryGetValue(variable.OwnerId ?? StringTable.StringAt23(), out stream))
                {
                    // Stream variable ids are slash paths with at least six segments; for
                    // "a/b/c/d/e/f" the category is "c" and the key is "e", the second to last
                    // segment.
                    string[] parts = variable.Id.Split('/');
                    if (parts.Length < 6) continue;
                    var key = parts[parts.Length - 2];
                    if (parts[2] == StringTable.StringAt435()) apply = value => stream.Values[key] = value;
                    else if (parts[2] == StringTable.StringAt1056()) { var component = key.EndsWith(StringTable.StringAt1057()) ? key.Substring(0, key.Length - 6) : key; apply = value => stream.Grades[component] = value; }
                    else if (parts[2] == StringTable.StringAt604() && parts.Length == 7 && parts[5] == StringTable.StringAt605()) { double size; if (double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out size)) apply = value => stream.Passing[size] = value; }
                    else if (parts[2] == StringTable.StringAt198() && key.StartsWith(StringTable.StringAt603()) && !excludedStreamIds.Contains(variable.OwnerId)) { double size; if (double.TryParse(key.Substring(12), NumberStyles.Float, CultureInfo.InvariantCulture, out size)) apply = value => stream.Passing[size] = value; }
                }
                else
                {
                    Shape equipmentShape;
                    // Variables owned by neither a drawn stream nor a unit are skipped.
                    if (!equipmentById.TryGetValue(variable.OwnerId ?? StringTable.StringAt23(), out equipmentShape)) continue;
                    EquipmentWarp equipment = equipmentShape.Tag as EquipmentWarp;
                    string id = variable.Id;
                    if (id.IndexOf(StringTable.StringAt547(), StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf(StringTable.StringAt1058(), StringComparison.OrdinalIgnoreCase) >= 0)
                        apply = value => { if (value == 0 || value == 1 || value == 2) { equipment.ReliabilityEnabled = 1; equipment.State = (int)value; } };
                    else if (id.IndexOf(StringTable.StringAt1059(), StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf(StringTable.StringAt1060(), StringComparison.OrdinalIgnoreCase) >= 0)
                        apply = value => { equipment.haveBuffer = true; equipment.BufferLevelPct = value; };
                }
                // Index is the variable's position in manifest.Variables, which must match the
                // column order of sample.Values.
                if (apply != null) variableBindings.Add(new SampleBinding { Index = index, Apply = apply });
            }
        }
        /// <summary>
        /// Every unit and stream is reset first, so a value missing from this sample shows as
        /// absent instead of the previous sample's value.
        /// </summary>
        public void UpdateSample(ResultManifest manifest, ResultSample sample)
        {
            foreach (Shape shape in equipmentById.Values)
            {
                EquipmentWarp w = shape.Tag as EquipmentWarp;
                if (w != null) w.ReliabilityEnabled = 0;
            }
            foreach (StreamWarp stream in streamById.Values)
            {
                // FrameRevision is raised on every sample, so anything keyed to it can tell that
                // the stream's data changed.
                int revision = stream.FrameRevision;
                stream.FrameRevision = revision + 1; stream.Values.Clear(); stream.Passing.Clear(); stream.Grades.Clear();
            }
            foreach (SampleBinding binding in variableBindings)
            {
                double value;
                // Values are parsed with the invariant culture; text that does not parse, NaN and
                // infinities are skipped and leave the cleared state; a sample shorter than a
                // binding index throws.
                if (double.TryParse(sample.Values[binding.Index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value)) binding.Apply(value);
            }
            Invalidate();
        }
        public void SetStreamSummaries(IDictionary<string, string> unused) { }
        /// <summary>
        /// Selects a unit first, then a stream, and otherwise clears the selection; suppress keeps
        /// the graph's selection callback from echoing the change back through SelectionChanged.
        /// </summary>
        public void SetSelection(string id) { suppress = true; try { SelectedId = id; Shape shape; Connection edge; if (id != null && equipmentById.TryGetValue(id, out shape)) SelectShape(shape); else if (id != null && edgeById.TryGetValue(id, out edge)) SelectConnection(edge); else Deselect(); ApplyFlyoutVisibility(); } finally { suppress = false; } }
        /// <summary>
        /// True when any shape's top-left or any connection point lies left of or above the origin.
        /// </summary>
        public bool HasNegativePresentationCoordinates { get { return Nodes.Cast<Shape>().Any(s => s.Rectangle.Left < 0 || s.Rectangle.Top < 0) || edgeById.Values.SelectMany(e => e.GetConnectionPoints()).Any(p => p.X < 0 || p.Y < 0); } }
        /// <summary>
        /// Does nothing with no units or a zero-width client; otherwise fits the union of all
        /// shapes and connection points, moving the diagram first when part of it is negative.
        /// </summary>
        public void FitDiagram()
        {
            if (equipmentById.Count == 0 || ClientSize.Width <= 0) return;
            RectangleF bounds = Nodes.Cast<Shape>().Select(s => s.Rectangle).Concat(edgeById.Values.SelectMany(e => e.GetConnectionPoints()).Select(p => new RectangleF(p.X, p.Y, 1, 1))).Aggregate(RectangleF.Union);
            if (bounds.Left < 0 || bounds.Top < 0)
            {
                // When either axis is negative, both axes are shifted so each edge is at least 60:
                // left -40 and top 10 give dx = 100 and dy = 50.
                float dx = Math.Max(0, 60 - bounds.Left), dy = Math.Max(0, 60 - bounds.Top);
                // Insertion points are taken and offset before the shapes move, then written back,
                // so the bends shift by the same amount as the units.
                var oldPoints = edgeById.ToDictionary(k => k.Key, k => k.Value.GetInsertionPoints().Select(p => new PointF(p.X + dx, p.Y + dy)).ToArray());
                foreach (Shape shape in Nodes) { RectangleF r = shape.Rectangle; r.Offset(dx, dy); shape.Rectangle = r; }
                foreach (KeyValuePair<string, Connection> edge in edgeById) { edge.Value.InsertionPoints.Clear(); foreach (PointF p in oldPoints[edge.Key]) edge.Value.AddConnectionPoint(p, false); }
                bounds.Offset(dx, dy);
            }
            // Zoom leaves 120 and 160 units of margin and is clamped to 0.05–1.35: a client of 800
            // by 600 with bounds 680 by 440 gives min(1.0, 1.0) = 1.0.
            Zoom = Math.Max(0.05f, Math.Min(1.35f, Math.Min(ClientSize.Width / (bounds.Width + 120), ClientSize.Height / (bounds.Height + 160))));
            // Scrolls so the view starts 60 units before the diagram's top-left, never below zero.
            AutoScrollPosition = new Point(Math.Max(0, (int)((bounds.Left - 60) * Zoom)), Math.Max(0, (int)((bounds.Top - 60) * Zoom)));
            Invalidate();
        }
        /// <summary>
        /// Multiplies the current zoom and clamps it to 0.05–6, so repeated zooming stops at those
        /// limits.
        /// </summary>
        public void ChangeZoom(double factor) { Zoom = (float)Math.Max(.05, Math.Min(6.0, Zoom * factor)); Invalidate(); }
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            // Standard editing keys are intercepted before the generic GraphControl so the player does not create shapes or modify connection topology.
            switch (key) { case Keys.Delete: case Keys.Control | Keys.X: case Keys.Control | Keys.V: case Keys.Control | Keys.N: case Keys.Control | Keys.Insert: case Keys.Shift | Keys.Insert: case Keys.Control | Keys.Z: case Keys.Control | Keys.Y: return true; }
            return base.ProcessCmdKey(ref msg, key);
        }
        /// <summary>
        /// Where the left button went down and whether it has since moved past the drag threshold;
        /// reset on every press.
        /// </summary>
        private Point downPoint;
        private bool dragged;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            downPoint = e.Location;
            dragged = false;
            base.OnMouseDown(e);
        }

        /// <summary>
        /// With no button held and no capture, tracking or rubber-band selection, only hover is
        /// updated and the base handler is not called.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.None && !Capture && !mDoTrack && selector == null)
            {
                Entity before = Hover;
                PointF p = UnzoomPoint(e.Location, true);
                HitHover(p);
                SetCursor(p);
                if (before != Hover) Invalidate();
                return;
            }

            // Until the pointer leaves the system drag rectangle, moves are swallowed, so a small
            // jitter during a click does not move a shape: with a 4 by 4 drag size, 3 pixels is
            // ignored.
            if (e.Button == MouseButtons.Left && Capture && !dragged)
            {
                Size drag = SystemInformation.DragSize;
                if (Math.Abs(e.X - downPoint.X) < drag.Width && Math.Abs(e.Y - downPoint.Y) < drag.Height)
                {
                    return;
                }
                dragged = true;
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// After the base handler, a left click on empty canvas selects the nearest stream within 6
        /// screen pixels; clicks on units, connections or connectors are left to the base handler.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (suppress || e.Button != MouseButtons.Left) return;
            // AutoScrollPosition is negative when scrolled, so subtracting it adds the offset: a
            // click at (100, 50) with scroll (-200, 0) and zoom 2 maps to (150, 25).
            PointF point = new PointF((e.X - AutoScrollPosition.X) / Zoom, (e.Y - AutoScrollPosition.Y) / Zoom);
            if (equipmentById.Values.Any(s => s.Rectangle.Contains(point)) || Hover is Connection || (Hover as Connector) != null) return;
            // Streams are tried in reverse order, so a later-added stream wins where lines
            // overlap.
            foreach (Connection edge in edgeById.Values.Reverse())
            {
                PointF[] points = edge.GetConnectionPoints();
                for (int index = 1; index < points.Length; index++)
                {
                    // The distance is compared in screen pixels, so the hit tolerance stays 6
                    // pixels at any zoom.
                    if (DistancePointSegment(point, points[index - 1], points[index]) * Zoom < 6)
                    {
                        if ((edge.Tag as StreamWarp)?.Id != SelectedId)
                        {
                            SelectConnection(edge);
                        }
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Projects p onto segment ab and clamps the projection to the segment: p (5, 5) with a (0,
        /// 0) and b (10, 0) gives t = 0.5 and distance 5; a zero-length segment gives the distance
        /// to a.
        /// </summary>
        private static double DistancePointSegment(PointF p, PointF a, PointF b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double l2 = vx * vx + vy * vy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2));
            return Math.Sqrt(Math.Pow(a.X + t * vx - p.X, 2) + Math.Pow(a.Y + t * vy - p.Y, 2));
        }
        /// <summary>
        /// Returns null for blank text, text over 1,400,000 characters, undecodable data or an
        /// image larger than 1024 in either dimension; other exception types still propagate.
        /// </summary>
        private static Bitmap ImageFromBase64(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > 1400000) return null;
            try
            {
                using (MemoryStream data = new MemoryStream(Convert.FromBase64String(text)))
                using (Image image = Image.FromStream(data, false, true))
                {
                    // The image is copied into a new Bitmap, because an image read with
                    // Image.FromStream needs its stream open and the stream is disposed here.
                    return image.Width <= 1024 && image.Height <= 1024 ? new Bitmap(image) : null;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OutOfMemoryException || ex is ExternalException)
            {
                return null;
            }
        }
        /// <summary>
        /// Releases the canvas copy, stream render caches and every tracked bitmap before the base
        /// control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SetCanvasImage(null);
                foreach (StreamWarp stream in streamById.Values) stream.ReleaseRenderCache();
                foreach (Bitmap b in imageResources) b.Dispose();
                imageResources.Clear();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The first config enumerated becomes the template; each edge gets its own clone that
        /// keeps its visibility and manual offset, so style edits to one config cannot leak into
        /// another.
        /// </summary>
        private void RefreshFlyoutConfigurationSurfaces()
        {
            StreamFlyoutConfig shared = edgeById.Values.Select(e => e.FlyoutConfig).FirstOrDefault();
            // With no streams there is no template, so the legend keeps its existing config.
            if (shared == null) return;
            foreach (Connection edge in edgeById.Values)
            {
                StreamFlyoutConfig current = edge.FlyoutConfig;
                StreamFlyoutConfig copy = shared.Clone();
                copy.Visible = current.Visible;
                copy.UseManualOffset = current.UseManualOffset;
                copy.OffsetX = current.OffsetX;
                copy.OffsetY = current.OffsetY;
                edge.FlyoutConfig = copy;
            }
            if (StreamFlyoutLegendShape != null)
            {
                StreamFlyoutLegendShape.Config = shared.Clone();
            }
            Invalidate();
        }
        public Bitmap CanvasImage
        {
            get { return canvasImage; }
        }

        /// <summary>
        /// The argument is copied, so the caller keeps ownership of it; the previous copy is
        /// disposed first.
        /// </summary>
        public void SetCanvasImage(Bitmap image)
        {
            if (canvasImage != null) canvasImage.Dispose();
            canvasImage = image == null ? null : new Bitmap(image);
            Invalidate();
        }

        /// <summary>
        /// The canvas image is used only when the background type is Image and an image is loaded;
        /// otherwise the base background is painted.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BackgroundType != CanvasBackgroundTypes.Image || canvasImage == null)
            {
                base.OnPaintBackground(e);
                return;
            }
            e.Graphics.DrawImage(canvasImage, ClientRectangle);
            if (ShowGrid)
            {
                // The grid is drawn over the stretched image, since the base background paint is
                // skipped in this branch.
                ControlPaint.DrawGrid(e.Graphics, ClientRectangle, new Size(GridSize, GridSize), Color.Wheat);
            }
        }

        public IEnumerable<Shape> EquipmentShapes
        {
            get { return equipmentById.Values; }
        }

        public IEnumerable<Connection> StreamConnections
        {
            get { return edgeById.Values; }
        }

        /// <summary>
        /// Only unit shapes carry an EquipmentWarp tag, so open ends and the legend are never
        /// counted as selected equipment.
        /// </summary>
        public List<Shape> SelectedEquipment
        {
            get { return SelectedShapes.Cast<Shape>().Where(s => s.Tag is EquipmentWarp).ToList(); }
        }

        public List<Connection> SelectedStreams
        {
            get { return SelectedConnections.Cast<Connection>().Where(c => c.Tag is StreamWarp).ToList(); }
        }
        /// <summary>
        /// A 1 by 1 invisible end for streams without a target unit, placed 80 units right of the
        /// source and not movable or resizable.
        /// </summary>
        private sealed class OpenEndShape : Shape
        {
            public OpenEndShape(PointF point)
            {
                Rectangle = new RectangleF(point.X + 80, point.Y, 1, 1);
                Mobile = false;Resizable = false;
                Connectors.Add(new Connector(this, StringTable.StringAt23(), true){ConnectorLocation=ConnectorLocations.Unknown});
            }
            /// <summary>
            /// Connections attach at the rectangle's top-left, which is the point the constructor
            /// placed.
            /// </summary>
            public override PointF ConnectionPoint(Connector connector)
            {
                return Rectangle.Location;
            }

            protected override void Paint(Graphics g)
            {
            }
        }
        /// <summary>
        /// Draws a box listing the flyout fields, sized to its text on every paint.
        /// </summary>
        private sealed class LegendShape : Shape
        {
            public StreamFlyoutConfig Config;
            public LegendShape()
            {
                Rectangle = new RectangleF(20, 20, 150, 46);
                Resizable = false;
                ShowLabel = false;
            }
            protected override void Paint(Graphics g)
            {
                // Without a config, the default config's field list is used.
                string text = StreamFlyoutConfig.BuildLegendText(Config == null ? new StreamFlyoutConfig().FieldsCsv : Config.FieldsCsv);
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = StringTable.StringAt1462();
                }
                using (Font font = new Font(FontFamily.GenericMonospace, Config == null ? 8 : Config.FontSize))
                using (SolidBrush brush = new SolidBrush(Color.Blue))
                using (SolidBrush background = new SolidBrush(Color.White))
                using (Pen border = new Pen(Color.Black))
                {
                    SizeF size = g.MeasureString(text, font);
                    // The rectangle is recomputed from the measured text, at least 74 by 22, so
                    // the hit area follows the shown text.
                    Rectangle = new RectangleF(X, Y, Math.Max(74, size.Width + 8), Math.Max(22, size.Height + 6));
                    g.FillRectangle(background, Rectangle);
                    g.DrawRectangle(border, System.Drawing.Rectangle.Round(Rectangle));
                    g.DrawString(text, font, brush, X + 4, Y + 3);
                }
                base.Paint(g);
            }
        }

        /// <summary>
        /// Pairs a sample column index with the action that writes its parsed value.
        /// </summary>
        private sealed class SampleBinding
        {
            public int Index;
            public Action<double> Apply;
        }
        /// <summary>
        /// Live flags are reset to the stored visibility so the dialog starts from the stored
        /// state; only on acceptance is the result copied back and shared, and the finally block
        /// reapplies the display switches even on cancel or exception.
        /// </summary>
        public bool ConfigureFlyouts(IWin32Window owner, bool all)
        {
            foreach (KeyValuePair<string, Connection> edge in edgeById)
            {
                edge.Value.FlyoutConfig.Visible = flyoutVisibility[edge.Key];
            }
            try
            {
                // The dialog is offered the distinct grade component names found across all loaded
                // streams.
                bool accepted = ConfigureGlobalStreamFlyout(owner, streamById.Values.SelectMany(stream => stream.GetComponentGradeComponentNames()).Distinct());
                if (accepted)
                {
                    foreach (KeyValuePair<string, Connection> edge in edgeById)
                    {
                        flyoutVisibility[edge.Key] = edge.Value.FlyoutConfig.Visible;
                    }
                    RefreshFlyoutConfigurationSurfaces();
                }
                return accepted;
            }
            finally
            {
                ApplyFlyoutVisibility();
            }
        }
        /// <summary>
        /// Changes stored and live visibility of the selected streams, or of all streams, before
        /// the display switches are applied on top.
        /// </summary>
        public void SetFlyoutVisibility(bool visible, bool all)
        {
            foreach (KeyValuePair<string, Connection> edge in edgeById)
            {
                if (!all && !edge.Value.Selected) continue;
                flyoutVisibility[edge.Key] = visible;
                edge.Value.FlyoutConfig.Visible = visible;
            }
            ApplyFlyoutVisibility();
        }
        /// <summary>
        /// Resets flyout positions only on selected streams unless all is true.
        /// </summary>
        public void ResetFlyoutPositions(bool all)
        {
            foreach (Connection edge in edgeById.Values)
            {
                if (!all && !edge.Selected) continue;
                edge.ResetFlyoutPosition();
            }
            Invalidate();
        }
        /// <summary>
        /// Only the first selected stream's flyout moves; the client point is converted to diagram
        /// coordinates first.
        /// </summary>
        public void MoveSelectedFlyout(Point clientPosition)
        {
            Connection edge = SelectedStreams.FirstOrDefault();
            if (edge == null) return;
            edge.SetFlyoutManualPosition(UnzoomPoint(clientPosition, true));
            Invalidate();
        }
        /// <summary>
        /// Returns the box of a connection's points, one unit larger on each far side so a single
        /// point or a straight line still has area; empty with no points.
        /// </summary>
        private static RectangleF ConnectionBounds(Connection connection)
        {
            PointF[] points = connection.GetConnectionPoints();
            if (points.Length == 0) return RectangleF.Empty;
            return RectangleF.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X) + 1, points.Max(p => p.Y) + 1);
        }
        /// <summary>
        /// Fits the selection with 100 units of margin, zoom clamped to 0.05–4, then centres it:
        /// centre (500, 300) at zoom 1 in an 800 by 600 client scrolls to (100, 0).
        /// </summary>
        public void FitSelection(bool centerOnly)
        {
            RectangleF[] bounds = SelectedEquipment.Select(s => s.Rectangle).Concat(SelectedStreams.Select(s => ConnectionBounds(s))).ToArray();
            if (bounds.Length == 0) return;
            RectangleF area = bounds.Aggregate(RectangleF.Union);
            if (!centerOnly) Zoom = Math.Max(.05f, Math.Min(4f, Math.Min(ClientSize.Width / Math.Max(1, area.Width + 100), ClientSize.Height / Math.Max(1, area.Height + 100))));
            AutoScrollPosition = new Point(Math.Max(0, (int)((area.Left + area.Width / 2f) * Zoom - ClientSize.Width / 2)), Math.Max(0, (int)((area.Top + area.Height / 2f) * Zoom - ClientSize.Height / 2)));
            Invalidate();
        }
        /// <summary>
        /// Works on two or more selected units; the distribute commands need three.
        /// </summary>
        public void ArrangeSelection(string command)
        {
            List<Shape> shapes = SelectedEquipment;
            if (shapes.Count < 2) return;
            float left = shapes.Min(s => s.Rectangle.Left), right = shapes.Max(s => s.Rectangle.Right), top = shapes.Min(s => s.Rectangle.Top), bottom = shapes.Max(s => s.Rectangle.Bottom);
            if (command.StartsWith(StringTable.StringAt1061()))
            {
                bool horizontal = command.EndsWith(StringTable.StringAt1062());
                if (shapes.Count < 3) return;
                shapes = shapes.OrderBy(s => horizontal ? s.Rectangle.Left : s.Rectangle.Top).ToList();
                // The first and last centres stay and the inner ones are spaced evenly: four
                // shapes with end centres 0 and 300 put the inner centres at 100 and 200.
                float a = horizontal ? shapes[0].Rectangle.Left + shapes[0].Width / 2 : shapes[0].Rectangle.Top + shapes[0].Height / 2;
                float b = horizontal ? shapes.Last().Rectangle.Left + shapes.Last().Width / 2 : shapes.Last().Rectangle.Top + shapes.Last().Height / 2;
                for (int i = 1; i < shapes.Count - 1; i++)
                {
                    RectangleF r = shapes[i].Rectangle;
                    if (horizontal) r.X = a + (b - a) * i / (shapes.Count - 1) - r.Width / 2;
                    else r.Y = a + (b - a) * i / (shapes.Count - 1) - r.Height / 2;
                    shapes[i].Rectangle = r;
                }
            }
            else
            {
                // Alignment uses the selection's bounding box; the size commands copy the first
                // selected shape's width or height; an unknown command leaves every shape
                // unchanged.
                foreach (Shape shape in shapes)
                {
                    RectangleF r = shape.Rectangle;
                    if (command == StringTable.StringAt639()) r.X = left;
                    else if (command == StringTable.StringAt640()) r.X = right - r.Width;
                    else if (command == StringTable.StringAt641()) r.Y = top;
                    else if (command == StringTable.StringAt642()) r.Y = bottom - r.Height;
                    else if (command == StringTable.StringAt643()) r.X = (left + right - r.Width) / 2;
                    else if (command == StringTable.StringAt644()) r.Y = (top + bottom - r.Height) / 2;
                    else if (command == StringTable.StringAt647()) r.Width = shapes[0].Width;
                    else if (command == StringTable.StringAt648()) r.Height = shapes[0].Height;
                    shape.Rectangle = r;
                }
            }
            Invalidate();
        }
        /// <summary>
        /// Keeps the shape's Flip and the wrapper's FlipValue in step, because layouts read one and
        /// the icon drawing uses the other.
        /// </summary>
        public void FlipSelection()
        {
            foreach (Shape shape in SelectedEquipment)
            {
                shape.Flip = !shape.Flip;
                ((EquipmentWarp)shape.Tag).FlipValue = shape.Flip ? 1 : 0;
            }
            Invalidate();
        }
        /// <summary>
        /// Each unit gets its own copy, tracked for disposal, so the caller keeps ownership of
        /// icon.
        /// </summary>
        public void SetSelectedIcon(Bitmap icon)
        {
            foreach (Shape shape in SelectedEquipment)
            {
                EquipmentWarp wrapper = (EquipmentWarp)shape.Tag;
                Bitmap image = new Bitmap(icon);
                imageResources.Add(image);
                wrapper.CustomImage = image;
                wrapper.IconMode = StringTable.StringAt1054();
            }
            Invalidate();
        }
        /// <summary>
        /// Drops the custom icon, resets scale to 1 and restores the IconMode recorded at load.
        /// </summary>
        public void ResetSelectedIcons()
        {
            foreach (Shape shape in SelectedEquipment)
            {
                EquipmentWarp wrapper = (EquipmentWarp)shape.Tag;
                wrapper.CustomImage = null;
                wrapper.IconScale = 1f;
                wrapper.IconMode = defaultIconModeByUnit[wrapper.Id];
            }
            Invalidate();
        }
        /// <summary>
        /// Restores label and line styles from the post-load snapshot; Single throws if a selected
        /// id is not in the snapshot.
        /// </summary>
        public void ResetSelectedAppearance()
        {
            if (OriginalUnitLayout == null) return;
            foreach (Shape shape in SelectedEquipment)
            {
                EquipmentVisual original = OriginalUnitLayout.Equipment.Single(e => e.Id == ((EquipmentWarp)shape.Tag).Id);
                shape.FontSize = original.FontSize; shape.TextColor = Color.FromArgb(original.TextColor); shape.ShowLabel = original.ShowLabel; shape.ShowBufferIndicator = original.ShowBuffer; shape.UseCustomVisualStyle = false;
            }
            foreach (Connection edge in SelectedStreams)
            {
                StreamVisual original = OriginalUnitLayout.Streams.Single(s => s.Id == ((StreamWarp)edge.Tag).Id);
                edge.LineColor = Color.FromArgb(original.LineColor); edge.LineWeight = (ConnectionWeight)original.LineWeight; edge.LineStyle = (DashStyle)original.LineStyle; edge.LineEnd = (ConnectionEnds)original.Arrowheads; edge.FontSize = original.FontSize; edge.TextColor = Color.FromArgb(original.TextColor); edge.ShowLabel = original.ShowLabel; edge.UseCustomVisualStyle = false;
            }
            Invalidate();
        }
        /// <summary>
        /// Inverse of FlyoutConfigFromResult, with visibility passed in separately instead of read
        /// from the config.
        /// </summary>
        private static ResultFlyout FlyoutResult(StreamFlyoutConfig c, bool visible)
        {
            return new ResultFlyout
            {
                Visible = visible, ShowLabels = c.ShowLabels, FieldsCsv = c.FieldsCsv, DecimalPlaces = c.DecimalPlacesSettings,
                UseManualOffset = c.UseManualOffset, OffsetX = c.OffsetX, OffsetY = c.OffsetY, FontSize = c.FontSize,
                TextColorArgb = c.TextColorArgb, BackgroundColorArgb = c.BackgroundColorArgb, BorderColorArgb = c.BorderColorArgb,
                ShowBorder = c.ShowBorder, Padding = c.Padding, BackgroundOpacity = c.BackgroundOpacity
            };
        }
        /// <summary>
        /// Records the current view; scroll is stored as positive offsets, as AutoScrollPosition
        /// reports negatives.
        /// </summary>
        public PlayerLayout CaptureLayout(ResultManifest source)
        {
            PlayerLayout layout = new PlayerLayout { ProjectId = source.ProjectId, BackgroundType = (int)BackgroundType, BackgroundColor = BackgroundColor.ToArgb(), GradientTop = GradientTop.ToArgb(), GradientBottom = GradientBottom.ToArgb(), BackgroundImage = LayoutFile.ToBase64Png(canvasImage), Grid = ShowGrid, Snap = Snap, GridSize = GridSize, Zoom = Zoom, ScrollX = Math.Max(0, -AutoScrollPosition.X), ScrollY = Math.Max(0, -AutoScrollPosition.Y) };
            if (StreamFlyoutLegendShape != null)
            {
                layout.LegendX = StreamFlyoutLegendShape.X;
                layout.LegendY = StreamFlyoutLegendShape.Y;
            }
            foreach (KeyValuePair<string, Shape> item in equipmentById)
            {
                Shape shape = item.Value; EquipmentWarp w = (EquipmentWarp)shape.Tag;
                RectangleF r = shape.Rectangle;
                layout.Equipment.Add(new EquipmentVisual { Id = item.Key, X = r.X, Y = r.Y, Width = r.Width, Height = r.Height, Label = w.FlowsheetLabel, ShowLabel = shape.ShowLabel, ShowBuffer = shape.ShowBufferIndicator, FontSize = shape.FontSize, TextColor = shape.TextColor.ToArgb(), IconScale = w.IconScale, Flip = shape.Flip, Resizable = shape.Resizable, CustomIcon = LayoutFile.ToBase64Png(w.CustomImage), Ports = shape.Connectors.Cast<Connector>().Where(c => c.Tag is PortWarp).Select(c => new PortVisual { Name = ((PortWarp)c.Tag).Name, Position = (int)c.ConnectorLocation }).ToList() });
            }
            // Streams are listed from the manifest, so hidden or unresolved ones are saved too,
            // with manifest values and fixed defaults: Thin, Solid, arrowheads 1, font 8, black.
            foreach (ResultConnection flow in source.Connections)
            {
                // A drawn stream saves its stored visibility, not the live flag, so the display
                // switches and selection do not end up in the saved layout.
                Connection edge; bool live = edgeById.TryGetValue(flow.Id, out edge); StreamFlyoutConfig flyout = live ? edge.FlyoutConfig : FlyoutConfigFromResult(flow.Flyout ?? source.Presentation?.Flyout);
                ConnectionWeight weight; DashStyle style;
                layout.Streams.Add(new StreamVisual { Id = flow.Id, FromUnit = flow.FromUnitId, FromPort = flow.FromPort, ToUnit = flow.ToUnitId, ToPort = flow.ToPort, ShowLabel = live ? edge.ShowLabel : flow.ShowLabel == true, LineColor = live ? edge.LineColor.ToArgb() : flow.LineColorArgb, LineWeight = (int)(live ? edge.LineWeight : Enum.TryParse(flow.LineWeight, out weight) ? weight : ConnectionWeight.Thin), LineStyle = (int)(live ? edge.LineStyle : Enum.TryParse(flow.LineStyle, out style) ? style : DashStyle.Solid), Arrowheads = live ? (int)edge.LineEnd : 1, FontSize = live ? edge.FontSize : 8f, TextColor = live ? edge.TextColor.ToArgb() : Color.Black.ToArgb(), Flyout = FlyoutResult(flyout, live ? flyoutVisibility[flow.Id] : flyout.Visible), Points = live ? edge.GetInsertionPoints().Select(p => new ResultPoint { X = p.X, Y = p.Y }).ToList() : flow.Points.Select(p => new ResultPoint { X = p.X, Y = p.Y }).ToList() });
            }
            return layout;
        }
        /// <summary>
        /// Validates first, then decodes every image before changing anything; the indexers below
        /// assume each layout unit id and port name exists in this diagram.
        /// </summary>
        public void ApplyLayout(PlayerLayout layout, ResultManifest source)
        {
            LayoutFile.Validate(layout, source);
            Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();
            Bitmap background = null;
            try
            {
                background = LayoutFile.FromBase64Png(layout.BackgroundImage);
                // One decoded icon or null per unit id, disposed in the finally block after copies
                // are made.
                foreach (EquipmentVisual e in layout.Equipment) icons[e.Id] = LayoutFile.FromBase64Png(e.CustomIcon);
                foreach (EquipmentVisual item in layout.Equipment)
                {
                    Shape shape = equipmentById[item.Id]; EquipmentWarp w = (EquipmentWarp)shape.Tag;
                    shape.Rectangle = new RectangleF(item.X, item.Y, item.Width, item.Height);
                    shape.ShowLabel = item.ShowLabel; shape.ShowBufferIndicator = item.ShowBuffer;
                    shape.UseCustomVisualStyle = true; shape.FontSize = item.FontSize; shape.TextColor = Color.FromArgb(item.TextColor); shape.Flip = item.Flip; shape.Resizable = item.Resizable;
                    // Any earlier custom icon is dropped and IconMode restored before the layout's
                    // icon, if any, is applied.
                    w.FlowsheetLabel = item.Label; w.IconScale = item.IconScale; w.FlipValue = item.Flip ? 1 : 0; w.CustomImage = null; w.IconMode = defaultIconModeByUnit[item.Id];
                    if (icons[item.Id] != null)
                    {
                        Bitmap icon = new Bitmap(icons[item.Id]);
                        imageResources.Add(icon);
                        w.CustomImage = icon;
                        w.IconMode = StringTable.StringAt1054();
                    }
                    foreach (Connector c in shape.Connectors)
                    {
                        PortWarp p = c.Tag as PortWarp; if (p == null) continue;
                        // The position is set on both the connector and its PortWarp, so later
                        // captures read the same value.
                        int position = item.Ports.Single(port => port.Name == p.Name).Position; c.ConnectorLocation = (ConnectorLocations)position; p.ConnectorLocation = position;
                    }
                }
                // Open stream ends follow their single connector when a unit is moved, so re-place them after all units are placed.
                foreach (Connection edge in edgeById.Values)
                {
                    OpenEndShape openEnd = edge.To.BelongsTo as OpenEndShape;
                    if (openEnd != null) { PointF a = edge.From.AdjacentPoint; openEnd.Rectangle = new RectangleF(a.X + 80, a.Y, 1, 1); }
                }
                foreach (StreamVisual item in layout.Streams)
                {
                    // Layout streams that are not drawn here are skipped.
                    Connection edge; if (!edgeById.TryGetValue(item.Id, out edge)) continue;
                    edge.ShowLabel = item.ShowLabel; edge.UseCustomVisualStyle = true; edge.FontSize = item.FontSize; edge.TextColor = Color.FromArgb(item.TextColor); edge.LineColor = Color.FromArgb(item.LineColor); edge.LineWeight = (ConnectionWeight)item.LineWeight; edge.LineStyle = (DashStyle)item.LineStyle; edge.LineEnd = (ConnectionEnds)item.Arrowheads;
                    // Bend points are replaced, not merged.
                    edge.InsertionPoints.Clear(); foreach (ResultPoint p in item.Points) edge.AddConnectionPoint(new PointF(p.X, p.Y), false);
                    // Each layout stream must carry a flyout, which sets both the live config and
                    // the stored visibility.
                    edge.FlyoutConfig = FlyoutConfigFromResult(item.Flyout); flyoutVisibility[item.Id] = item.Flyout.Visible;
                }
                // Re-sharing runs after the layout configs are applied, so the first of them
                // becomes the template for all flyouts.
                RefreshFlyoutConfigurationSurfaces();
                if (StreamFlyoutLegendShape != null)
                {
                    if (layout.LegendX.HasValue && layout.LegendY.HasValue)
                    {
                        StreamFlyoutLegendShape.Rectangle = new RectangleF(
                            layout.LegendX.Value,
                            layout.LegendY.Value,
                            StreamFlyoutLegendShape.Width,
                            StreamFlyoutLegendShape.Height);
                    }
                }
                // SetCanvasImage copies the bitmap, so disposing background in the finally block
                // is safe for the display.
                SetCanvasImage(background);
                BackgroundType = (CanvasBackgroundTypes)layout.BackgroundType; BackgroundColor = Color.FromArgb(layout.BackgroundColor); GradientTop = Color.FromArgb(layout.GradientTop); GradientBottom = Color.FromArgb(layout.GradientBottom); ShowGrid = layout.Grid; Snap = layout.Snap; GridSize = layout.GridSize; Zoom = layout.Zoom; AutoScrollPosition = new Point(layout.ScrollX, layout.ScrollY); ApplyFlyoutVisibility();
            }
            finally { if (background != null) background.Dispose(); foreach (Bitmap b in icons.Values) if (b != null) b.Dispose(); }
        }
        /// <summary>
        /// Answers with suppress, so removals while code here rebuilds the diagram get a different
        /// answer from those the user starts.
        /// </summary>
        private bool RejectOrCleanRemove(object sender, Shape shape) { return suppress; }
        /// <summary>
        /// Answers true while suppressed or for connections not made by hand.
        /// </summary>
        private bool RejectOrRegisterConnection(object sender, ConnectionEventArgs e) { return suppress || !e.Manual; }
        /// <summary>
        /// A selected unit takes precedence over a stream; shapes without an EquipmentWarp tag give
        /// a null id.
        /// </summary>
        private void OnGraphSelectionChanged(object sender, EventArgs e)
        {
            if (suppress) return;
            Shape shape = SelectedShapes.Cast<Shape>().FirstOrDefault();
            Connection edge = SelectedConnections.Cast<Connection>().FirstOrDefault();
            string id = shape != null ? (shape.Tag as EquipmentWarp)?.Id : (edge?.Tag as StreamWarp)?.Id;
            if (SelectedId == id) return;
            SelectedId = id;
            ApplyFlyoutVisibility();
            if (SelectionChanged != null) SelectionChanged(SelectedId);
        }
        /// <summary>
        /// Used as each stream wrapper's FindReference and returns null for an id that is not
        /// loaded.
        /// </summary>
        private StreamWarp FindStream(string id)
        {
            StreamWarp stream; return streamById.TryGetValue(id, out stream) ? stream : null;
        }
    }
}
