/*
 * Draws a splitter unit bound to an equipment object in Tag, with one feed connector and one
 * connector per output stream. LinkedToFENTEVIK is the gate every other method passes first. On
 * the first call that finds Tag set, it stores the equipment and creates the connectors. Until
 * then GetThumbnail returns a blank 32 by 32 bitmap, Paint draws nothing and ConnectionPoint
 * returns the origin. Paint draws the icon, a haloed label and a reliability dot from the bound
 * equipment. ConnectionPoint places each connector along a side chosen by the equipment's
 * FlipValue and writes that side back onto the connector.
 */
using System;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.Attributes;
using SelsaTix.GraphLib.Interfaces;
using System.Drawing;

namespace SelsaTix.GraphLib.BasicShapes
{
    /// <summary>
    /// A splitter shape with one feed port and one port per output stream
    /// </summary>
    [SelsaTixGraphShape("Splitter ports", "StreamSplitter01", "Defaults", "SelsaTix.GraphLib.BasicShapes.StreamSplitter01", "Splitter ports")]
    [System.ComponentModel.Description("Splitter ports")]
    [Serializable]
    public class StreamSplitter01 : Shape
    {
        private Connector[] conecs;
        /// <summary>
        /// Scratch slot reused while creating connectors; after binding it refers to the last
        /// connector created.
        /// </summary>
        private Connector editingConec;
        /// <summary>
        /// Null until LinkedToFENTEVIK binds it from Tag; once set it is never cleared, so the
        /// connectors are created only once per instance.
        /// </summary>
        private SelsaTixWarp.EquipmentWarp taggedEquippment = null;

        /// <summary>
        /// Public parameterless constructor required for Undo operation
        /// </summary>
        public StreamSplitter01()
            : base()
        {
            Rectangle = new RectangleF(0, 0, 32f, 32f);
            if (taggedEquippment==null)
                return;
            
            Text = "";
            Resizable = false;
        }

        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="site">Here is where it is sited</param>
        public StreamSplitter01(IGraphSite site)
            : base(site)
        {
            // No connectors are created here; they depend on the output-port count and are added
            // when LinkedToFENTEVIK first binds.
            Rectangle = new RectangleF(0, 0, 32f, 32f);
            
            Text = "";
            Resizable = true;
        }


        public bool LinkedToFENTEVIK()
        {
            if (taggedEquippment == null)
            {
                if (this.Tag != null)
                {
                    // A Tag that is not an EquipmentWarp throws here, before any connector is
                    // added.
                    this.taggedEquippment = (SelsaTixWarp.EquipmentWarp)this.Tag;

                    // The feed connector is added first, named "0" and placed at the top.
                    editingConec = new Connector(this, "0", true);
                    editingConec.ConnectorLocation = ConnectorLocations.Top;
                    Connectors.Add(editingConec);

                    // One right-side connector is added per output stream, named "1" up to the
                    // count. For a count of 3 the shape ends with connectors "0", "1", "2" and
                    // "3", and a count of zero or less adds none.
                    for (int i = 0; i < taggedEquippment.StreamSplitterOutputPortsCount; i++)
                    {
                        editingConec = new Connector(this, (i+1).ToString(), true);
                        editingConec.ConnectorLocation = ConnectorLocations.Right;
                        Connectors.Add(editingConec);
                    }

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
            // The new size is measured from mText as it stands before this call rebuilds it below,
            // so it reflects the previous label.
            if (recalculateSize)
            {
                Rectangle = new RectangleF(new PointF(Rectangle.X, Rectangle.Y), g.MeasureString(mText, mFont));
                recalculateSize = false;
            }

            EquipmentIconProvider.Default.Draw(g, taggedEquippment, Rectangle, Resource.circulo6464, Flip);

            if (this.ShowLabel)
            {
                // If reading the unit number or label throws, the exception is swallowed. mText
                // then keeps what it held before, or only the "(number)" part if the label read
                // failed.
                try
                {
                    mText = "(" + taggedEquippment.FlowSheetUnitNumber.ToString() + ")";
                    mText += taggedEquippment.FlowsheetLabel + System.Environment.NewLine;
                }
                catch (Exception)
                {
                }

                if (this.ShowBufferIndicator && taggedEquippment.haveBuffer)
                {
                    try
                    {
                        // Formatted to two decimals after the line break, so 42.5 becomes
                        // "42.50%".
                        mText += taggedEquippment.BufferLevelPct.ToString("0.00") + "%";
                    }
                    catch (Exception)
                    {
                    }
                }

                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                SolidBrush sh = new SolidBrush(Color.White);
                // Four white copies, offset diagonally around the final text position (0, 15),
                // form a light halo behind the label drawn last in TextBrush.
                g.DrawString(mText, mFont, sh, 0.5f + EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 15.5f + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
                g.DrawString(mText, mFont, sh, -0.5f + EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 14.5f + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
                g.DrawString(mText, mFont, sh, 1.5f + EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 16.5f + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
                g.DrawString(mText, mFont, sh, -1.5f + EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 13.5f + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
                sh = this.TextBrush as SolidBrush;
                g.DrawString(mText, mFont, sh, EquipmentIconProvider.Default.GetLabelCenterX(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle), 15 + EquipmentIconProvider.Default.GetLabelTop(this.Tag as SelsaTixWarp.EquipmentWarp, Rectangle, 0f), sf);
            }
            // State 0, and any value other than 1 and 2, leaves the dot red; 1 turns it green and
            // 2 yellow.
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

            // Requires c.Tag to be a PortWarp; its PortNumber sets the offset along the chosen
            // side.
            float connecNumber = ((SelsaTixWarp.PortWarp)c.Tag).PortNumber;
            // A connector whose Text is "Feed" is pinned to the centre whatever the flip value.
            if (c.Text == "Feed")
            {
                c.ConnectorLocation = ConnectorLocations.Center;
                return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Top + bounds.Height * 1 / 2);
            }

            // Division is in float, so each step is half a side. With bounds (0, 0, 32, 32), case
            // 0 puts port 1 at (16, 32), case 1 puts port 2 at (32, 32) and case 3 puts port 1 at
            // (32, 0). Cases 0 and 2 give the same point and differ only in the side written to
            // the connector.
            switch (taggedEquippment.FlipValue)
            {
                case 0:
                    c.ConnectorLocation = ConnectorLocations.Right;
                    return new PointF(bounds.Left + bounds.Width * 1/ 2, bounds.Top  + bounds.Height * 1/2* (connecNumber+1));
                case 1:
                    c.ConnectorLocation = ConnectorLocations.Bottom;
                    return new PointF(bounds.Left + bounds.Width * 1 / 2 *connecNumber, bounds.Bottom);
                case 2:
                    c.ConnectorLocation = ConnectorLocations.Left;
                    return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Top + bounds.Height * 1 / 2 * (connecNumber + 1));
                case 3:
                    c.ConnectorLocation = ConnectorLocations.Top;
                    return new PointF(bounds.Left + bounds.Width * 1/2 * (connecNumber+1), bounds.Top);
            }
            // A FlipValue outside 0 to 3 falls back to the centre point.
            c.ConnectorLocation = ConnectorLocations.Center;
            return new PointF(bounds.Left + bounds.Width * 1 / 2, bounds.Top + bounds.Height * 1 / 2);
        }

        
    }
}
