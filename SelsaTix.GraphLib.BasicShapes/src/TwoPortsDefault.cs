/*
 * Draws a two-connector unit bound to an equipment object in Tag. The constructors give the
 * connectors default left and bottom sides. The first LinkedToFENTEVIK call that finds Tag set
 * stores the equipment and replaces both sides with those of the PortWarp objects on the
 * connectors' tags. Paint, GetThumbnail and ConnectionPoint all call it first; while Tag is null
 * they draw nothing, return a blank bitmap or return the origin. ConnectionPoint then turns each
 * connector's stored side into a point on the icon's scaled bounds.
 */
using System;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.Attributes;
using SelsaTix.GraphLib.Interfaces;
using System.Drawing;

namespace SelsaTix.GraphLib.BasicShapes
{
    /// <summary>
    /// A rectangular shape with two ports: bottom and left
    /// </summary>
    [SelsaTixGraphShape("Two ports", "TwoPortsDefault", "Defaults", "SelsaTix.GraphLib.BasicShapes.TwoPortsDefault", "Two ports")]
    [System.ComponentModel.Description("Feed/Product/Tail")]
    [Serializable]
    public class TwoPortsDefault : Shape
    {
        private Connector conec01;
        private Connector conec02;
        private Connector conecSup;
        /// <summary>
        /// Null until LinkedToFENTEVIK binds it; once set, the side overrides from the PortWarp
        /// tags are not applied again.
        /// </summary>
        private SelsaTixWarp.EquipmentWarp taggedEquippment = null;

        /// <summary>
        /// Public parameterless constructor required for Undo operation
        /// </summary>
        public TwoPortsDefault()
            : base()
        {
            Rectangle = new RectangleF(0, 0, 32f, 32f);
            // These sides hold only until binding, when LinkedToFENTEVIK replaces them from each
            // connector's PortWarp.
            conec01 = new Connector(this, "01", true);
            conec01.ConnectorLocation = ConnectorLocations.Left;
            Connectors.Add(conec01);
            conec02 = new Connector(this, "02", true);
            conec02.ConnectorLocation = ConnectorLocations.Bottom;
            Connectors.Add(conec02);
            Text = "";
            Resizable = false;
        }

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="site">Here is where it is sited</param>
        public TwoPortsDefault(IGraphSite site)
            : base(site)
        {
            Rectangle = new RectangleF(0, 0, 32f, 32f);
            conec01 = new Connector(this, "01", true);
            conec01.ConnectorLocation = ConnectorLocations.Left;
            Connectors.Add(conec01);
            conec02 = new Connector(this, "02", true);
            conec02.ConnectorLocation = ConnectorLocations.Bottom;
            Connectors.Add(conec02);
            Text = "";
            Resizable = true;
        }


        private bool LinkedToFENTEVIK()
        {
            if (taggedEquippment == null)
            {
                if (this.Tag != null)
                {
                    // These casts need Tag to be an EquipmentWarp and both connector tags to be
                    // PortWarp objects. A mismatched type throws, and so does a null connector tag
                    // when its ConnectorLocation is read.
                    this.taggedEquippment = (SelsaTixWarp.EquipmentWarp)this.Tag;
                    conec01.ConnectorLocation = (ConnectorLocations)((SelsaTixWarp.PortWarp)conec01.Tag).ConnectorLocation;
                    conec02.ConnectorLocation = (ConnectorLocations)((SelsaTixWarp.PortWarp)conec02.Tag).ConnectorLocation;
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
                // The new size is measured from mText as it stands before the label is rebuilt
                // below, so it reflects the previous paint's text.
                Rectangle = new RectangleF(new PointF(Rectangle.X, Rectangle.Y), g.MeasureString(mText, mFont));
                recalculateSize = false;
            }

            // Flip is passed as true for FlipValue 1 or 3 and false for any other value.
            EquipmentIconProvider.Default.Draw(g, taggedEquippment, Rectangle, Resource.circulo6464, taggedEquippment.FlipValue == 1 || taggedEquippment.FlipValue == 3);

            if (this.ShowLabel)
            {
                // With unit number 12 and label "Pump" this gives "(12)Pump" plus a newline. A
                // buffer level of 7.456 then adds "7.46%" on the next line.
                string labelText = string.Format("({0}){1}\n", taggedEquippment.FlowSheetUnitNumber, taggedEquippment.FlowsheetLabel);
                if (this.ShowBufferIndicator && taggedEquippment.haveBuffer)
                {
                    labelText += string.Format("{0:0.00}%", taggedEquippment.BufferLevelPct);
                }
                // Assigning only on change leaves mText untouched when the label is the same
                // between paints.
                if (mText != labelText)
                {
                    mText = labelText;
                }

                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    using (SolidBrush textBrush = this.TextBrush as SolidBrush)
                    using (SolidBrush outlineBrush = new SolidBrush(Color.White))
                    {
                        float textX = EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle);
                        // The label sits directly under the shape's rectangle, centred on the X
                        // from the icon provider.
                        float textY = Rectangle.Y + Rectangle.Height + 0f;
                        // A white copy one unit right and down, drawn first, shows as a shadow
                        // behind the text.
                        g.DrawString(mText, mFont, outlineBrush, textX + 1f, textY + 1f, sf);
                        g.DrawString(mText, mFont, textBrush, textX, textY, sf);
                    }
                }
            }
            if (taggedEquippment.ReliabilityEnabled == 1)
            {
                // State 0, and any value other than 1 and 2, leaves the dot red; 1 turns it green
                // and 2 yellow.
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

                // The 5 by 5 dot sits a quarter width left of the shape, at its bottom edge: for a
                // 32 by 32 rectangle at the origin it is drawn at (-8, 32).
                g.FillEllipse(brush, Rectangle.X - 0.5f * (Rectangle.Width / 2), Rectangle.Y + 2 * (Rectangle.Height / 2), 5, 5);

            }
            
            // The base shape is painted last, over the icon and label.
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
            // Bounds are taken before binding is checked, with a null equipment when Tag is not an
            // EquipmentWarp; an unbound shape still returns the origin.
            RectangleF bounds = EquipmentIconProvider.Default.GetScaledBounds(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle);
            if (!LinkedToFENTEVIK())
                return new PointF(0f, 0f);

                // The side comes from the connector's stored location, which binding set from its
                // PortWarp. Center and Unlocated share the bottom-middle point with Bottom. With
                // bounds (0, 0, 32, 32), Left gives (0, 16) and Bottom gives (16, 32).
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
                    case ConnectorLocations.Center:
                    case ConnectorLocations.Unlocated:
                        return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Bottom);
                }
                // Reached only for a location outside the listed values.
                return new PointF(0f, 0f);
        }

  }
}
