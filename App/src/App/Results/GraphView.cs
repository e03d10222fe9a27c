/*
 * Draws a scaled-down map of a GraphControl's nodes and edges, with a translucent rectangle over
 * the part that control currently shows, and scrolls that control when the user clicks or drags
 * the left button in the map. Assigning GraphControl subscribes to its viewport, layout, selection
 * and resize events, and each of them repaints the map. Each paint with nodes recomputes
 * worldBounds and frameBounds, and every coordinate conversion, including the one ScrollTo uses
 * for mouse input, relies on the values from the latest such paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Strings;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.UI;

namespace App.Results
{
    internal sealed class GraphView : Control
    {
        private GraphControl graphControl;
        /// <summary>
        /// Graph-space extent from the last paint with nodes. The conversion methods divide by its
        /// width and height, which GetWorldBounds keeps at 1 or more.
        /// </summary>
        private RectangleF worldBounds;
        /// <summary>
        /// Client-space rectangle that worldBounds is mapped onto. It stays zero-sized until the
        /// first paint with nodes, and ScrollTo does nothing while it is zero-sized.
        /// </summary>
        private RectangleF frameBounds;
        /// <summary>
        /// Set by a left-button press and cleared by any mouse-up. While it is set, mouse moves
        /// keep scrolling.
        /// </summary>
        private bool dragging;

        public GraphView()
        {
            Size = new Size(300, 210);
            MinimumSize = new Size(220, 150);
            BackColor = System.Drawing.Color.White;
            Cursor = Cursors.Hand;
            // ResizeRedraw is needed because the fitted frame depends on the client size. Double
            // buffering keeps the full repaint from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public GraphControl GraphControl
        {
            get
            {
                return graphControl;
            }

            set
            {
                // Assigning the same instance again returns here, so its handlers are not added a
                // second time.
                if (ReferenceEquals(graphControl, value))
                {
                    return;
                }

                // Unhooks the previous control so its events stop repainting this view.
                if (!ReferenceEquals(graphControl, null))
                {
                    graphControl.OnViewportChanged -= OnGraphChanged;
                    graphControl.OnGraphLayoutChanged -= OnGraphChanged;
                    graphControl.OnSelectionChanged -= OnGraphChanged;
                    graphControl.Resize -= OnGraphChanged;
                }

                graphControl = value;

                if (!ReferenceEquals(graphControl, null))
                {
                    graphControl.OnViewportChanged += OnGraphChanged;
                    graphControl.OnGraphLayoutChanged += OnGraphChanged;
                    graphControl.OnSelectionChanged += OnGraphChanged;
                    graphControl.Resize += OnGraphChanged;
                }

                Invalidate();
            }
        }

        private void OnGraphChanged(object sender, global::System.EventArgs args)
        {
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Assigning null removes this view's handlers from the graph control's events.
                GraphControl = null;
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(BackColor);

            if (ReferenceEquals(graphControl, null) || ReferenceEquals(graphControl.Nodes, null) || (graphControl.Nodes.Count == 0))
            {
                TextRenderer.DrawText(e.Graphics, StringTable.StringAt7(), Font, ClientRectangle, System.Drawing.SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            // worldBounds must be set before FitToClient and WorldToView read it, and frameBounds
            // before any drawing is mapped.
            worldBounds = GetWorldBounds();
            frameBounds = FitToClient(worldBounds);

            using (var edge_pen = new Pen(System.Drawing.Color.FromArgb(115, 105, 112, 120), 1f))
            {
                foreach (object edge_object in graphControl.Edges)
                {
                    Connection edge = (Connection)edge_object;
                    global::System.Drawing.PointF[] points = edge.GetConnectionPoints();

                    // DrawLines needs at least two points, so a connection with fewer than two is
                    // skipped.
                    if ((points == null) || (points.Length < 2))
                    {
                        continue;
                    }

                    var transformed = new global::System.Drawing.PointF[points.Length];

                    for (int i = 0; i < points.Length; i++)
                    {
                        transformed[i] = WorldToView(points[i]);
                    }

                    e.Graphics.DrawLines(edge_pen, transformed);
                }
            }

            foreach (Shape shape in graphControl.Nodes)
            {
                RectangleF rect = WorldToViewRect(shape.Rectangle);
                // A node that is in SelectedShapes gets a different fill from the others.
                var fill_color = (!ReferenceEquals(graphControl.SelectedShapes, null) && graphControl.SelectedShapes.Contains(shape))
                    ? System.Drawing.Color.FromArgb(225, 255, 167, 38)
                    : System.Drawing.Color.FromArgb(220, 91, 132, 164);

                using (var fill = new SolidBrush(fill_color))
                {
                    using (var outline = new Pen(System.Drawing.Color.FromArgb(80, 86, 94), 1f))
                    {
                        e.Graphics.FillRectangle(fill, rect);
                        e.Graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width, rect.Height);
                    }
                }
            }

            // The viewport rectangle is drawn after the nodes so it sits on top of them.
            RectangleF viewport_world = GetViewportWorld();
            RectangleF viewport_frame = WorldToViewRect(viewport_world);

            using (var fill = new SolidBrush(System.Drawing.Color.FromArgb(28, 0, 120, 215)))
            {
                using (var outline = new Pen(System.Drawing.Color.FromArgb(0, 102, 190), 2f))
                {
                    e.Graphics.FillRectangle(fill, viewport_frame);
                    e.Graphics.DrawRectangle(outline, viewport_frame.X, viewport_frame.Y, viewport_frame.Width, viewport_frame.Height);
                }
            }

            using (var border = new Pen(System.Drawing.Color.FromArgb(185, 185, 185)))
            {
                // A 1-pixel rectangle covers one pixel past its width and height, so Width - 1 and
                // Height - 1 keep the right and bottom edges visible.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if ((e.Button != MouseButtons.Left) || ReferenceEquals(graphControl, null))
            {
                return;
            }

            dragging = true;
            // Capturing the mouse keeps move and up events arriving when the pointer leaves the
            // map mid-drag.
            Capture = true;
            // A single click also jumps the view, even without a drag.
            ScrollTo(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (dragging)
            {
                ScrollTo(e.Location);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        /// <summary>
        /// Builds the union of every node rectangle and a 1x1 box at each edge point, then pads it
        /// by 30 on each side. For example, a single node at (0,0,10,10) gives (-30,-30,70,70).
        /// </summary>
        private RectangleF GetWorldBounds()
        {
            RectangleF bounds = global::System.Drawing.RectangleF.Empty;

            foreach (Shape shape in graphControl.Nodes)
            {
                bounds = bounds.IsEmpty ? shape.Rectangle : RectangleF.Union(bounds, shape.Rectangle);
            }

            foreach (object edge_object in graphControl.Edges)
            {
                Connection edge = (Connection)edge_object;

                foreach (global::System.Drawing.PointF point in edge.GetConnectionPoints())
                {
                    var edge_rect = new RectangleF(point.X, point.Y, 1f, 1f);
                    bounds = bounds.IsEmpty ? edge_rect : RectangleF.Union(bounds, edge_rect);
                }
            }

            bounds.Inflate(30f, 30f);

            // The width and height are clamped to 1 or more so the divisions in the mapping
            // methods never divide by zero.
            if (bounds.Width < 1f)
            {
                bounds.Width = 1f;
            }

            if (bounds.Height < 1f)
            {
                bounds.Height = 1f;
            }

            return bounds;
        }

        /// <summary>
        /// Scales the world box uniformly to fit inside the client area minus a 10-pixel margin on
        /// each side, then centres it. For example, world 200x100 in a 300x210 client leaves
        /// 280x190 of space, so the factor is min(1.4, 1.9) = 1.4 and the result is (10, 35, 280,
        /// 140).
        /// </summary>
        private RectangleF FitToClient(RectangleF world)
        {
            float available_width = Math.Max(1f, ClientSize.Width - 20f);
            float available_height = Math.Max(1f, ClientSize.Height - 20f);
            float factor = Math.Min(available_width / world.Width, available_height / world.Height);
            float width = world.Width * factor;
            float height = world.Height * factor;
            return new RectangleF((ClientSize.Width - width) / 2f, (ClientSize.Height - height) / 2f, width, height);
        }

        /// <summary>
        /// Maps a point linearly from worldBounds to frameBounds. ViewToWorld is its inverse.
        /// </summary>
        private PointF WorldToView(PointF world)
        {
            return new PointF(frameBounds.Left + ((world.X - worldBounds.Left) * frameBounds.Width / worldBounds.Width), frameBounds.Top + ((world.Y - worldBounds.Top) * frameBounds.Height / worldBounds.Height));
        }

        private RectangleF WorldToViewRect(RectangleF world)
        {
            PointF location = WorldToView(world.Location);
            return new RectangleF(location.X, location.Y, world.Width * frameBounds.Width / worldBounds.Width, world.Height * frameBounds.Height / worldBounds.Height);
        }

        private PointF ViewToWorld(Point view)
        {
            return new PointF(worldBounds.Left + ((view.X - frameBounds.Left) * worldBounds.Width / frameBounds.Width), worldBounds.Top + ((view.Y - frameBounds.Top) * worldBounds.Height / frameBounds.Height));
        }

        /// <summary>
        /// AutoScrollPosition reads back as negative offsets, so they are negated, then divided by
        /// the zoom to get graph units. The zoom is floored at 0.05 to avoid dividing by zero. For
        /// example, scroll (-200,-100) at zoom 2 with a 400x300 client gives (100, 50, 200, 150).
        /// </summary>
        private RectangleF GetViewportWorld()
        {
            float factor = Math.Max(0.05f, graphControl.CurrentZoomFactor);
            Point scroll = graphControl.AutoScrollPosition;
            return new RectangleF(-scroll.X / factor, -scroll.Y / factor, graphControl.ClientSize.Width / factor, graphControl.ClientSize.Height / factor);
        }

        /// <summary>
        /// Centres the graph control's visible area on the graph point under the mouse. For
        /// example, world point (300,200) at zoom 1 with a 400x300 client gives scroll (100, 50).
        /// Values below 0 are clamped to 0, and the positive values are assigned as
        /// AutoScrollPosition expects.
        /// </summary>
        private void ScrollTo(Point location)
        {
            // Before any paint with nodes, frameBounds is zero-sized and ViewToWorld would divide
            // by zero.
            if ((frameBounds.Width <= 0f) || (frameBounds.Height <= 0f))
            {
                return;
            }

            PointF world = ViewToWorld(location);
            float factor = Math.Max(0.05f, graphControl.CurrentZoomFactor);
            int x = Math.Max(0, (int)Math.Round((world.X * factor) - (graphControl.ClientSize.Width / 2f)));
            int y = Math.Max(0, (int)Math.Round((world.Y * factor) - (graphControl.ClientSize.Height / 2f)));
            graphControl.AutoScrollPosition = new Point(x, y);
            // Both controls are invalidated so the graph and the map's viewport rectangle repaint
            // together.
            graphControl.Invalidate();
            Invalidate();
        }
    }
}
