using System;
using System.Drawing;
using SelsaTix.GraphLib.Interfaces;

namespace SelsaTix.GraphLib
{
    /// <summary>
    /// A node of the graph: a rectangle in canvas units with connectors, a text and a font.
    /// Derived shapes draw themselves in Paint and place their connectors in ConnectionPoint.
    /// </summary>
    public class Shape : Entity
    {
        /// <summary>
        /// Backs Text. Derived shapes may build their label in it while painting.
        /// </summary>
        protected string mText = string.Empty;
        /// <summary>
        /// The label font, rebuilt at FontSize whenever FontSize changes.
        /// </summary>
        protected Font mFont;
        /// <summary>
        /// Asks a derived shape's next paint to fit its rectangle to its text. The base class never
        /// sets it.
        /// </summary>
        protected bool recalculateSize;
        private float fontSize;
        /// <summary>
        /// True while the canvas paints the shape on screen, where selection marks belong; false
        /// for thumbnails and exported images.
        /// </summary>
        private bool decorate;

        public Shape()
        {
            Connectors = new ConnectorCollection();
            Mobile = true;
            Resizable = true;
            ShowLabel = true;
            TextColor = Color.Black;
            FontSize = 8.25f;
        }

        public Shape(IGraphSite site)
            : this()
        {
        }

        public RectangleF Rectangle { get; set; }

        public float X
        {
            get { return Rectangle.X; }
        }

        public float Y
        {
            get { return Rectangle.Y; }
        }

        public float Width
        {
            get { return Rectangle.Width; }
        }

        public float Height
        {
            get { return Rectangle.Height; }
        }

        public ConnectorCollection Connectors { get; private set; }

        public override string Text
        {
            get { return mText; }
            set { mText = value; }
        }

        /// <summary>
        /// Lets the user drag the bottom-right corner of the selected shape.
        /// </summary>
        public bool Resizable { get; set; }

        /// <summary>
        /// Lets the user drag the shape. An immobile shape can still be selected.
        /// </summary>
        public bool Mobile { get; set; }

        /// <summary>
        /// Asks a derived shape to draw mirrored; the base class does not read it.
        /// </summary>
        public bool Flip { get; set; }

        public bool ShowLabel { get; set; }

        public bool ShowBufferIndicator { get; set; }

        /// <summary>
        /// Records that the shape's look was set one by one rather than from defaults; the canvas
        /// does not read it.
        /// </summary>
        public bool UseCustomVisualStyle { get; set; }

        public float FontSize
        {
            get { return fontSize; }
            set
            {
                // A size that is not positive is ignored, since Font rejects it.
                if (!(value > 0) || value == fontSize)
                {
                    return;
                }

                fontSize = value;
                Resize(ref mFont, value);
            }
        }

        public Color TextColor { get; set; }

        /// <summary>
        /// A new brush in TextColor on every read; the caller owns and disposes it.
        /// </summary>
        public Brush TextBrush
        {
            get { return new SolidBrush(TextColor); }
        }

        /// <summary>
        /// Draws the shape as it looks on the canvas into a bitmap of its own size.
        /// </summary>
        public virtual Bitmap GetThumbnail()
        {
            RectangleF bounds = Rectangle;
            Bitmap bitmap = new Bitmap(Math.Max(1, (int)Math.Ceiling(bounds.Width)), Math.Max(1, (int)Math.Ceiling(bounds.Height)));
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.TranslateTransform(-bounds.X, -bounds.Y);
                Paint(g);
            }

            return bitmap;
        }

        /// <summary>
        /// The point where connector c meets the outline, in canvas units: the middle of the side
        /// the connector is on, or the centre for a connector on no side.
        /// </summary>
        public virtual PointF ConnectionPoint(Connector c)
        {
            RectangleF r = Rectangle;
            switch (c.ConnectorLocation)
            {
                case ConnectorLocations.Top:
                    return new PointF(r.Left + r.Width / 2, r.Top);
                case ConnectorLocations.Right:
                    return new PointF(r.Right, r.Top + r.Height / 2);
                case ConnectorLocations.Bottom:
                    return new PointF(r.Left + r.Width / 2, r.Bottom);
                case ConnectorLocations.Left:
                    return new PointF(r.Left, r.Top + r.Height / 2);
                default:
                    return new PointF(r.Left + r.Width / 2, r.Top + r.Height / 2);
            }
        }

        /// <summary>
        /// Draws in canvas units. The base drawing marks each connector's point while the shape is
        /// selected on screen; derived shapes draw themselves and then call it.
        /// </summary>
        protected virtual void Paint(Graphics g)
        {
            if (!decorate || !Selected)
            {
                return;
            }

            using (Brush mark = new SolidBrush(Color.FromArgb(170, 30, 144, 255)))
            {
                foreach (Connector connector in Connectors)
                {
                    PointF p = connector.AdjacentPoint;
                    g.FillEllipse(mark, p.X - 2.5f, p.Y - 2.5f, 5f, 5f);
                }
            }
        }

        internal void PaintShape(Graphics g, bool onScreen)
        {
            decorate = onScreen;
            try
            {
                Paint(g);
            }
            finally
            {
                decorate = false;
            }
        }
    }
}
