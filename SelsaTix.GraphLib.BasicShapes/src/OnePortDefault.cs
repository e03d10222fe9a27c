using System;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.Attributes;
using SelsaTix.GraphLib.Interfaces;
using System.Drawing;

namespace SelsaTix.GraphLib.BasicShapes
{
    /// <summary>
    /// A rectangular shape with one port
    /// </summary>
    [SelsaTixGraphShape("One port", "OnePortDefault", "Defaults", "SelsaTix.GraphLib.BasicShapes.OnePortDefault", "One port")]
    [System.ComponentModel.Description("Feed/Product/Tail")]
    [Serializable]
    public class OnePortDefault : Shape
    {
        /// <summary>
        /// Bound lazily from Tag by LinkedToFENTEVIK and kept after that. Null means the shape is not
        /// bound yet.
        /// </summary>
        private Connector conec01;
        private SelsaTixWarp.EquipmentWarp taggedEquippment = null;

        /// <summary>
        /// Public parameterless constructor required for Undo operation
        /// </summary>
        public OnePortDefault()
            : base()
        {
            Rectangle = new RectangleF(0, 0, 32f, 32f);
            conec01 = new Connector(this, "01", true);
            conec01.ConnectorLocation = ConnectorLocations.Left;
            Connectors.Add(conec01);
            Text = "";
            Resizable = false;
        }

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="site">Here is where it is sited</param>
        public OnePortDefault(IGraphSite site)
            : base(site)
        {
            Rectangle = new RectangleF(0, 0, 32f, 32f);
            conec01 = new Connector(this, "01", true);
            conec01.ConnectorLocation = ConnectorLocations.Left;
            Connectors.Add(conec01);
            Text = "";
            Resizable = true;
        }


        /// <summary>
        /// Binds to the EquipmentWarp in Tag on the first call with a non-null Tag, then returns
        /// true without reading Tag again. Returns false while Tag is null, and callers then draw
        /// nothing. Tag must hold an EquipmentWarp, or the cast throws.
        /// </summary>
        private bool LinkedToFENTEVIK()
        {
            if (taggedEquippment == null)
            {
                if (this.Tag != null)
                {
                    this.taggedEquippment = (SelsaTixWarp.EquipmentWarp)this.Tag;
                    // The port binding fixes the connector side once, at bind time.
                    conec01.ConnectorLocation = GetConnectorLocation(conec01);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// The side of a connector comes from its bound PortWarp if it has one, otherwise from the
        /// connector's own value. A null connector gives Unlocated.
        /// </summary>
        private ConnectorLocations GetConnectorLocation(Connector connector)
        {
            if (connector == null)
                return ConnectorLocations.Unlocated;

            SelsaTixWarp.PortWarp portWarp = connector.Tag as SelsaTixWarp.PortWarp;

            if (portWarp != null)
            {
                return (ConnectorLocations)portWarp.ConnectorLocation;
            }

            // Fallback: use the connector's own property if binding is missing.
            return connector.ConnectorLocation;
        }

        /// <summary>
        /// Gets the thumbnail
        /// </summary>
        /// <returns>Returns this shape as a thumbnail</returns>
        /// 
        public override Bitmap GetThumbnail()
        {
            // Before binding there is no equipment to pick an icon from, so a blank 32 by 32
            // bitmap is returned.
            if (!LinkedToFENTEVIK())
                return new Bitmap(32, 32);

            return EquipmentIconProvider.Default.ResolveBitmap(taggedEquippment, Resource.circulo6464);
        }

        /// <summary>
        /// Thumbnail callback - used by System.Drawing to get thumbnail images, this goes unused in this context but must be present.
        /// </summary>
        /// <returns>Always returns false</returns>
        public bool ThumbnailCallback()
        {
            return false;
        }


        /// <summary>
        /// Paints this shape into the graphic handle
        /// </summary>
        /// <param name="g">Graphics handle, supplied by graph-lib</param>
        protected override void Paint(Graphics g)
        {
            if (!LinkedToFENTEVIK())
                return;
            // One-shot resize to the measured text, so later paints keep this size. The text
            // measured is whatever mText held before this paint rebuilds the label.
            if (recalculateSize)
            {
                Rectangle = new RectangleF(new PointF(Rectangle.X, Rectangle.Y), g.MeasureString(mText, mFont));
                recalculateSize = false;
            }

            EquipmentIconProvider.Default.Draw(g, taggedEquippment, Rectangle, Resource.circulo6464, Flip);

            if (this.ShowLabel)
            {
                // A failure while building the label is swallowed, and the text from the previous
                // paint is drawn.
                try
                {
                    mText = "(" + taggedEquippment.FlowSheetUnitNumber.ToString() + ")";
                    mText += taggedEquippment.FlowsheetLabel + System.Environment.NewLine;
                }
                catch (Exception)
                {
                }

                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                SolidBrush sh = new SolidBrush(Color.White);
                // A white copy half a unit right and down is drawn first, so the TextBrush copy on
                // top gets a light edge. Both copies sit 15 units below the label top.
                g.DrawString(mText, mFont, sh, 0.5f + EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 15.5f + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
                sh = this.TextBrush as SolidBrush;
                g.DrawString(mText, mFont, sh, EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 15 + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
            }
            // State 0 gives red, 1 green and 2 yellow. Any other value keeps the initial red.
            if (taggedEquippment.ReliabilityEnabled == 1)
            {
                SolidBrush brush = new SolidBrush(Color.Red);
                if (taggedEquippment.State == 0)
                {
                    brush.Color = Color.Red;
                }
                if (taggedEquippment.State == 1)
                {
                    brush.Color = Color.Green;
                }
                if (taggedEquippment.State == 2)
                {
                    brush.Color = Color.Yellow;
                }

                // The 5 by 5 dot sits a quarter width left of the shape, at its bottom edge. For a
                // 32 by 32 rectangle at (0, 0) its corner is at (-8, 32).
                g.FillEllipse(brush, Rectangle.X - 0.5f * (Rectangle.Width / 2), Rectangle.Y + 2 * (Rectangle.Height / 2), 5, 5);
            }
            base.Paint(g);

        }

        /// <summary>
        /// Returns the ConnectionPoint for connector Conn in absolute coordinates relative to the Graph.
        /// It is important that the connection point is exactly on the edge of the shape's path.
        /// </summary>
        /// <param name="c">The connector for which the point is requested</param>
        /// <returns>The point's location</returns>
        public override PointF ConnectionPoint(Connector c)
        {
            // The "as" cast gives null instead of throwing while Tag is unset, so this line can
            // run before the link check.
            RectangleF bounds = EquipmentIconProvider.Default.GetScaledBounds(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle);
            if (!LinkedToFENTEVIK())
                return new PointF(0f, 0f);

            ConnectorLocations effectiveLocation = GetConnectorLocation(c);
            switch (effectiveLocation)
            {
                case ConnectorLocations.Top:
                    // Multiplying before dividing keeps the whole expression float, so 1 / 2 is
                    // not integer zero. With bounds (10, 20, 40, 30) the top point is (30, 20).
                    return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Top);
                case ConnectorLocations.Right:
                    // With Flip set, Left and Right ports swap sides. A connector bound to a
                    // PortWarp has its own value overwritten with the side actually used, and the
                    // PortWarp stays the source for the next call; an unbound connector keeps its
                    // own side as that source.
                    if (Flip)
                    {
                        if (c != null && c.Tag is SelsaTixWarp.PortWarp)
                            c.ConnectorLocation = ConnectorLocations.Left;

                        return new PointF(bounds.Left, bounds.Top + bounds.Height * 1 / 2);
                    }
                    else
                    {
                        if (c != null)
                            c.ConnectorLocation = ConnectorLocations.Right;

                        return new PointF(bounds.Right, bounds.Top + bounds.Height * 1 / 2);
                    }
                case ConnectorLocations.Bottom:
                    return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Bottom);
                case ConnectorLocations.Left:
                    if (Flip)
                    {
                        if (c != null && c.Tag is SelsaTixWarp.PortWarp)
                            c.ConnectorLocation = ConnectorLocations.Right;

                        return new PointF(bounds.Right, bounds.Top + bounds.Height * 1 / 2);
                    }
                    else
                    {
                        if (c != null)
                            c.ConnectorLocation = ConnectorLocations.Left;

                        return new PointF(bounds.Left, bounds.Top + bounds.Height * 1 / 2);
                    }
                // Centre and unlocated ports attach at the bottom middle, the same point as
                // Bottom.
                case ConnectorLocations.Center:
                case ConnectorLocations.Unlocated:
                    return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Bottom);
            }
            return new PointF(0f, 0f);
        }
    }
}
