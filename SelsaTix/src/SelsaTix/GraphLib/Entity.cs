using System.Drawing;

namespace SelsaTix.GraphLib
{
    /// <summary>
    /// Anything on the canvas that the mouse can be over: a shape, a connector or a connection.
    /// </summary>
    public abstract class Entity
    {
        internal Entity()
        {
        }

        /// <summary>
        /// Caller data carried along; the canvas never reads it.
        /// </summary>
        public object Tag { get; set; }

        public virtual string Text { get; set; }

        /// <summary>
        /// Set by the canvas when the item joins or leaves its selection.
        /// </summary>
        public bool Selected { get; internal set; }

        /// <summary>
        /// Replaces a label font with one of the given size and disposes the old one.
        /// </summary>
        internal static void Resize(ref Font font, float size)
        {
            Font old = font;
            font = new Font(FontFamily.GenericSansSerif, size);
            if (old != null)
            {
                old.Dispose();
            }
        }
    }

    /// <summary>
    /// A named port on a shape where connections attach.
    /// </summary>
    public class Connector : Entity
    {
        /// <param name="owner">The shape the connector belongs to.</param>
        /// <param name="name">The connector's Text, by which ConnectorCollection finds it.</param>
        /// <param name="manyConnections">False lets the canvas attach at most one connection.</param>
        public Connector(Shape owner, string name, bool manyConnections)
        {
            BelongsTo = owner;
            Text = name;
            ManyConnections = manyConnections;
            ConnectorLocation = ConnectorLocations.Unlocated;
        }

        public Shape BelongsTo { get; private set; }

        internal bool ManyConnections { get; private set; }

        public ConnectorLocations ConnectorLocation { get; set; }

        /// <summary>
        /// The point on the owner's outline where lines attach, as the owner computes it for this
        /// connector.
        /// </summary>
        public PointF AdjacentPoint
        {
            get { return BelongsTo.ConnectionPoint(this); }
        }
    }
}
