using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using SelsaTixWarp;

namespace SelsaTix.GraphLib
{
    /// <summary>
    /// A bend point of a connection, in canvas units.
    /// </summary>
    public class BezierHandle
    {
        internal BezierHandle(PointF location)
        {
            Location = location;
        }

        internal PointF Location { get; set; }
    }

    /// <summary>
    /// Keeps a connection's bend points in order and lays the connection's path through them.
    /// </summary>
    public class BezierPainter
    {
        internal BezierPainter()
        {
            Handles = new BezierHandleCollection(this);
        }

        internal BezierHandleCollection Handles { get; private set; }

        /// <summary>
        /// The path from start through every bend point, in order, to end.
        /// </summary>
        internal PointF[] Path(PointF start, PointF end)
        {
            PointF[] points = new PointF[Handles.Count + 2];
            points[0] = start;
            for (int i = 0; i < Handles.Count; i++)
            {
                points[i + 1] = Handles[i].Location;
            }

            points[points.Length - 1] = end;
            return points;
        }
    }

    public class ConnectionEventArgs : EventArgs
    {
        internal ConnectionEventArgs(bool manual)
        {
            Manual = manual;
        }

        /// <summary>
        /// True when the user drew the connection with the mouse, false when code added it.
        /// </summary>
        public bool Manual { get; private set; }
    }

    /// <summary>
    /// An edge of the graph: a polyline from one connector through its bend points to another,
    /// with an optional label and a stream flyout near the middle of its length.
    /// </summary>
    public class Connection : Entity
    {
        /// <summary>
        /// The default flyout box is centred this far below the middle of the line.
        /// </summary>
        private const float FlyoutDrop = 18f;
        private readonly BezierPainter painter = new BezierPainter();
        private Font font;
        private float fontSize;

        internal Connection(Connector from, Connector to)
        {
            From = from;
            To = to;
            LineColor = Color.Black;
            TextColor = Color.Black;
            LineStyle = DashStyle.Solid;
            FontSize = 8f;
            FlyoutConfig = new StreamFlyoutConfig();
        }

        public Connector From { get; private set; }

        public Connector To { get; private set; }

        public bool ShowLabel { get; set; }

        /// <summary>
        /// Records that the connection's look was set one by one rather than from defaults; the
        /// canvas does not read it.
        /// </summary>
        public bool UseCustomVisualStyle { get; set; }

        public Color LineColor { get; set; }

        public Color TextColor { get; set; }

        public ConnectionWeight LineWeight { get; set; }

        /// <summary>
        /// DashStyle.Custom draws solid, since no dash pattern is kept.
        /// </summary>
        public DashStyle LineStyle { get; set; }

        public ConnectionEnds LineEnd { get; set; }

        /// <summary>
        /// Size of the label font, which is also the flyout's base font.
        /// </summary>
        public float FontSize
        {
            get { return fontSize; }
            set
            {
                if (!(value > 0) || value == fontSize)
                {
                    return;
                }

                fontSize = value;
                Resize(ref font, value);
            }
        }

        /// <summary>
        /// What the flyout shows and where. The flyout is drawn only while Tag holds a StreamWarp.
        /// </summary>
        public StreamFlyoutConfig FlyoutConfig { get; set; }

        /// <summary>
        /// The bend points in path order.
        /// </summary>
        public BezierHandleCollection InsertionPoints
        {
            get { return painter.Handles; }
        }

        /// <summary>
        /// The whole path in canvas units: From's point, the bend points, To's point.
        /// </summary>
        public PointF[] GetConnectionPoints()
        {
            return painter.Path(From.AdjacentPoint, To.AdjacentPoint);
        }

        public IEnumerable<PointF> GetInsertionPoints()
        {
            return InsertionPoints.Cast<BezierHandle>().Select(h => h.Location).ToArray();
        }

        /// <summary>
        /// Adds a bend point into the segment nearest to it.
        /// </summary>
        public void AddConnectionPoint(PointF point)
        {
            AddConnectionPoint(point, true);
        }

        /// <param name="nearestSegment">True puts the point into the segment nearest to it; false
        /// appends it after the last bend point, as when a saved path is rebuilt in order.</param>
        public void AddConnectionPoint(PointF point, bool nearestSegment)
        {
            if (!nearestSegment)
            {
                InsertionPoints.Add(new BezierHandle(point));
                return;
            }

            PointF[] path = GetConnectionPoints();
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                double d = DistanceToSegment(point, path[i], path[i + 1]);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }

            // Segment i runs from path[i] to path[i + 1], and path[i + 1] is bend point i, so the
            // new point goes in at index i.
            InsertionPoints.Insert(best, new BezierHandle(point));
        }

        /// <summary>
        /// Adds a bend point in the middle of the longest segment.
        /// </summary>
        public void AddConnectionPointAtLongestSegment()
        {
            PointF[] path = GetConnectionPoints();
            int best = 0;
            double bestLength = -1;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                double length = Distance(path[i], path[i + 1]);
                if (length > bestLength)
                {
                    bestLength = length;
                    best = i;
                }
            }

            InsertionPoints.Insert(best, new BezierHandle(new PointF((path[best].X + path[best + 1].X) / 2, (path[best].Y + path[best + 1].Y) / 2)));
        }

        /// <summary>
        /// Removes the bend point nearest to the middle of the path's length; does nothing when
        /// there is none.
        /// </summary>
        public void RemoveConnectionPointNearestCenter()
        {
            if (InsertionPoints.Count == 0)
            {
                return;
            }

            PointF center = Middle();
            BezierHandle nearest = InsertionPoints.Cast<BezierHandle>().OrderBy(h => Distance(h.Location, center)).First();
            InsertionPoints.Remove(nearest);
        }

        /// <summary>
        /// Puts the flyout back at its default place below the middle of the line.
        /// </summary>
        public void ResetFlyoutPosition()
        {
            FlyoutConfig.ResetPosition();
        }

        /// <summary>
        /// Pins the flyout's top-left corner at location, kept relative to the middle of the line
        /// so that it follows the line when the line moves.
        /// </summary>
        public void SetFlyoutManualPosition(PointF location)
        {
            FlyoutConfig.SetManualPosition(Middle(), location);
        }

        internal float PenWidth
        {
            get
            {
                switch (LineWeight)
                {
                    case ConnectionWeight.Thin: return 1f;
                    case ConnectionWeight.Normal: return 2f;
                    default: return 3f;
                }
            }
        }

        /// <summary>
        /// Whether point lies within tolerance of the path.
        /// </summary>
        internal bool Hit(PointF point, float tolerance)
        {
            PointF[] path = GetConnectionPoints();
            for (int i = 0; i + 1 < path.Length; i++)
            {
                if (DistanceToSegment(point, path[i], path[i + 1]) <= tolerance + PenWidth / 2)
                {
                    return true;
                }
            }

            return false;
        }

        internal BezierHandle HandleAt(PointF point, float tolerance)
        {
            return InsertionPoints.Cast<BezierHandle>().LastOrDefault(h => Distance(h.Location, point) <= tolerance);
        }

        /// <summary>
        /// Draws the line, its end mark and its label in canvas units. With decorate, a hovered or
        /// selected connection gets a halo under the line and a selected one shows its bend points.
        /// </summary>
        internal void PaintLine(Graphics g, bool hovered, bool decorate)
        {
            PointF[] path = GetConnectionPoints();
            float width = PenWidth;
            if (decorate && (hovered || Selected))
            {
                using (Pen halo = new Pen(Color.FromArgb(Selected ? 110 : 55, 30, 144, 255), width + 5f))
                {
                    halo.LineJoin = LineJoin.Round;
                    g.DrawLines(halo, path);
                }
            }

            using (Pen pen = new Pen(LineColor, width))
            {
                pen.DashStyle = LineStyle == DashStyle.Custom ? DashStyle.Solid : LineStyle;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, path);
            }

            if (LineEnd == ConnectionEnds.RightFilledArrow)
            {
                PaintArrow(g, path[path.Length - 2], path[path.Length - 1], width, LineColor);
            }

            if (ShowLabel && !string.IsNullOrEmpty(Text))
            {
                PointF middle = Middle();
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
                using (Brush brush = new SolidBrush(TextColor))
                {
                    g.DrawString(Text, font, Brushes.White, middle.X + 1, middle.Y - 2 + 1, format);
                    g.DrawString(Text, font, brush, middle.X, middle.Y - 2, format);
                }
            }

            if (decorate && Selected)
            {
                foreach (BezierHandle handle in InsertionPoints)
                {
                    g.FillRectangle(Brushes.White, handle.Location.X - 3, handle.Location.Y - 3, 6, 6);
                    g.DrawRectangle(Pens.RoyalBlue, handle.Location.X - 3, handle.Location.Y - 3, 6, 6);
                }
            }
        }

        /// <summary>
        /// Draws the stream flyout through StreamFlyoutRenderer, anchored at the middle of the
        /// line.
        /// </summary>
        internal void PaintFlyout(Graphics g)
        {
            StreamWarp stream = Tag as StreamWarp;
            if (stream == null || FlyoutConfig == null)
            {
                return;
            }

            PointF middle = Middle();
            StreamFlyoutRenderer.Draw(g, stream, FlyoutConfig, font, middle, new PointF(middle.X, middle.Y + FlyoutDrop));
        }

        private static void PaintArrow(Graphics g, PointF from, PointF tip, float width, Color color)
        {
            double length = Distance(from, tip);
            if (length <= 0)
            {
                return;
            }

            float size = 5f + 2f * width;
            float ux = (float)((tip.X - from.X) / length), uy = (float)((tip.Y - from.Y) / length);
            PointF back = new PointF(tip.X - ux * size, tip.Y - uy * size);
            PointF[] head =
            {
                tip,
                new PointF(back.X - uy * size / 2, back.Y + ux * size / 2),
                new PointF(back.X + uy * size / 2, back.Y - ux * size / 2)
            };
            using (Brush brush = new SolidBrush(color))
            {
                g.FillPolygon(brush, head);
            }
        }

        /// <summary>
        /// The point halfway along the path's length.
        /// </summary>
        private PointF Middle()
        {
            PointF[] path = GetConnectionPoints();
            double total = 0;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                total += Distance(path[i], path[i + 1]);
            }

            double left = total / 2;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                double length = Distance(path[i], path[i + 1]);
                if (length > 0 && left <= length)
                {
                    float t = (float)(left / length);
                    return new PointF(path[i].X + (path[i + 1].X - path[i].X) * t, path[i].Y + (path[i + 1].Y - path[i].Y) * t);
                }

                left -= length;
            }

            return path[0];
        }

        private static double Distance(PointF a, PointF b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double DistanceToSegment(PointF p, PointF a, PointF b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double l2 = vx * vx + vy * vy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2));
            return Distance(p, new PointF((float)(a.X + t * vx), (float)(a.Y + t * vy)));
        }
    }
}
