using System;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.Attributes;
using SelsaTix.GraphLib.Interfaces;
using System.Drawing;

namespace SelsaTix.GraphLib.BasicShapes
{
    /// <summary>
    /// A rectangular shape with three ports
    /// </summary>
    [SelsaTixGraphShape("Three ports", "ThreePortsDefault", "Defaults", "SelsaTix.GraphLib.BasicShapes.ThreePortsDefault", "Three ports")]
    [System.ComponentModel.Description("Feed/Product/Tail")]
    [Serializable]
    public class ThreePortsDefault : Shape
    {
        private Connector conec01;
        private Connector conec02;
        private Connector conec03;
        /// <summary>
        /// Snapshot of each port side as bound. It is taken once at link time and not changed
        /// anywhere else in this class.
        /// </summary>
        private int originalConec01Location;
        private int originalConec02Location;
        private int originalConec03Location;
        private SelsaTixWarp.EquipmentWarp taggedEquippment = null;

        /// <summary>
        /// Public parameterless constructor required for Undo operation
        /// </summary>
        public ThreePortsDefault()
            : base()
        {
            
            Rectangle = new RectangleF(0, 0, 32f, 32f);


            conec01 = new Connector(this, "01", true);
            // Every port starts at Centre until binding copies its real side from its PortWarp.
            conec01.ConnectorLocation = ConnectorLocations.Center;
            Connectors.Add(conec01);

            conec02 = new Connector(this, "02", true);
            conec02.ConnectorLocation = ConnectorLocations.Center;
            Connectors.Add(conec02);

            conec03 = new Connector(this, "03", true);
            conec03.ConnectorLocation = ConnectorLocations.Center;
            Connectors.Add(conec03);

            Text = "";
            Resizable = false;
        }

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="site">Here is where it is sited</param>
        public ThreePortsDefault(IGraphSite site)
            : base(site)
        {
            Rectangle = new RectangleF(0, 0, 32f, 32f);

            conec01 = new Connector(this, "01", true);
            conec01.ConnectorLocation = ConnectorLocations.Center;
            Connectors.Add(conec01);

            conec02 = new Connector(this, "02", true);
            conec02.ConnectorLocation = ConnectorLocations.Center;
            Connectors.Add(conec02);

            conec03 = new Connector(this, "03", true);
            conec03.ConnectorLocation = ConnectorLocations.Center;
            Connectors.Add(conec03);

            Text = "";
            Resizable = true;
        }


        private bool LinkedToFENTEVIK()
        {
            // Binds to the EquipmentWarp in Tag once and copies all three port sides from their
            // PortWarp bindings. Each connector must carry a PortWarp by then, or this throws.
            // Returns false while Tag is null.
            if (taggedEquippment == null)
            {
                if (this.Tag != null)
                {
                    this.taggedEquippment = (SelsaTixWarp.EquipmentWarp)this.Tag;
                    conec01.ConnectorLocation = (ConnectorLocations)((SelsaTixWarp.PortWarp)conec01.Tag).ConnectorLocation;
                    conec02.ConnectorLocation = (ConnectorLocations)((SelsaTixWarp.PortWarp)conec02.Tag).ConnectorLocation;
                    conec03.ConnectorLocation = (ConnectorLocations)((SelsaTixWarp.PortWarp)conec03.Tag).ConnectorLocation;
                    // Taken after the copy above, so the snapshot holds the bound sides and not
                    // the Centre defaults.
                    originalConec01Location = (int)conec01.ConnectorLocation;
                    originalConec02Location = (int)conec02.ConnectorLocation;
                    originalConec03Location = (int)conec03.ConnectorLocation;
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
        /// Gets the thumbnail
        /// </summary>
        /// <returns>Returns this shape as a thumbnail</returns>
        /// 
        public override Bitmap GetThumbnail()
        {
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
            if (recalculateSize)
            {
                Rectangle = new RectangleF(new PointF(Rectangle.X, Rectangle.Y), g.MeasureString(mText, mFont));
                recalculateSize = false;
            }

            // Only the odd flip values 1 and 3 draw the icon mirrored.
            EquipmentIconProvider.Default.Draw(g, taggedEquippment, Rectangle, Resource.circulo6464, taggedEquippment.FlipValue == 1 || taggedEquippment.FlipValue == 3);

            if (this.ShowLabel)
            {
                // Rebuilt on every paint. With the indicator on and the buffer at 45.5, the label
                // ends in "45.50%", with a culture-dependent decimal separator.
                mText = "(" + taggedEquippment.FlowSheetUnitNumber.ToString() + ")";
                mText += taggedEquippment.FlowsheetLabel + System.Environment.NewLine;

                if (this.ShowBufferIndicator && taggedEquippment.haveBuffer)
                {
                    mText += taggedEquippment.BufferLevelPct.ToString("0.00") + "%";
                }

                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    using (SolidBrush textBrush = this.TextBrush as SolidBrush)
                    {
                        float textX = EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle);
                        // The label sits one unit below the rectangle. The shared Brushes.White
                        // copy, one unit right and down, is drawn first to give the TextBrush copy
                        // a light edge.
                        float textY = Rectangle.Y + Rectangle.Height + 1f;
                        g.DrawString(mText, mFont, Brushes.White, textX + 1f, textY + 1f, sf);
                        g.DrawString(mText, mFont, textBrush, textX, textY, sf);
                    }
                }
            }
            if (taggedEquippment.ReliabilityEnabled == 1)
            {
                // State 0 gives red, 1 green and 2 yellow. Any other value keeps red.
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

                g.FillEllipse(brush, Rectangle.X - 0.5f * (Rectangle.Width / 2), Rectangle.Y + 2 * (Rectangle.Height / 2), 5, 5);

            }

            // The base drawing runs last, over the icon, the label and the dot.
            base.Paint(g);
        }

        /// <summary>
        /// Gets the new location for a connector based on the current location and the flip count.
        /// </summary>
        /// <param name="currentLocation">The current location of the connector</param>
        /// <param name="flipValue">The number of left flips since the original drawing</param>
        /// <returns>The new location</returns>
        private ConnectorLocations GetNewLocation(ConnectorLocations currentLocation, int flipValue)
        {
            // Guard: center or unlocated connectors are not rotated.
            if (currentLocation == ConnectorLocations.Center || currentLocation == ConnectorLocations.Unlocated)
            {
                return currentLocation;
            }

            // For example, side 3 with flipValue 2 gives 5 % 4 = 1. A negative flipValue can give
            // a negative remainder, such as (0 - 1) % 4 = -1, which is no side.
            return (ConnectorLocations)(((int)currentLocation + flipValue) % 4);
        }

        /// <summary>
        /// Returns the ConnectionPoint for connector Conn in absolute coordinates relative to the Graph.
        /// It is important that the connection point is exactly on the edge of the shape's path.
        /// </summary>
        /// <param name="c">The connector for which the point is requested</param>
        /// <returns>The point's location</returns>
        public override PointF ConnectionPoint(Connector c)
        {
            RectangleF bounds = EquipmentIconProvider.Default.GetScaledBounds(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle);
            if (!LinkedToFENTEVIK())
                return new PointF(0f, 0f);

                // The port side comes only from the connector's stored value. c must not be null.
                switch (c.ConnectorLocation)
                {
                    case ConnectorLocations.Top:
                        return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Top);
                    case ConnectorLocations.Right:
                        return new PointF(bounds.Right, bounds.Top + bounds.Height * 1 / 2);
                    case ConnectorLocations.Bottom:
                        return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Bottom);
                    case ConnectorLocations.Left:
                        return new PointF(bounds.Left, bounds.Top + bounds.Height * 1 / 2);
                    // Centre and unlocated ports attach at the bottom middle, like Bottom.
                    case ConnectorLocations.Center:
                    case ConnectorLocations.Unlocated:
                        return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Bottom);

                }
                return new PointF(0f, 0f);
        }
    }
}
