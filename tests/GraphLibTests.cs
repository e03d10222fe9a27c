/*
 * Exercises the diagram control through its public surface and its protected mouse handlers.
 * TestCanvas turns those handlers into Press, Drag and Release calls, and Unit builds a tagged
 * two-port shape that each test places with AddShape. Every test runs inside UiThread.Run and
 * disposes its canvas. The tests check hit-testing and selection events, grid snapping after a
 * drag, and the points a connection passes through as bend points are added and removed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.BasicShapes;
using SelsaTixWarp;
using Xunit;

namespace Tests
{
    public class GraphLibTests
    {
        /// <summary>
        /// Exposes the mouse handlers so a test can press, drag and release like a user.
        /// </summary>
        private sealed class TestCanvas : GraphControl
        {
            /// <summary>
            /// Press and Release send a click count of 1, while Drag sends 0 with the left button
            /// still held, as a real drag reports it; a test must call them in that order to make
            /// one gesture.
            /// </summary>
            public void Press(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
            public void Drag(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0)); }
            public void Release(int x, int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        }

        /// <summary>
        /// A bound 32 by 32 two-port unit: port "01" on the left, port "02" on the right.
        /// </summary>
        private static TwoPortsDefault Unit(string id)
        {
            TwoPortsDefault shape = new TwoPortsDefault();
            // Connector 0 gets a left-side port with the default port number, and connector 1 a
            // right-side port numbered 1, so ConnectionPoint can place each on its side.
            shape.Connectors[0].Tag = new PortWarp { Name = "in", ConnectorLocation = (int)ConnectorLocations.Left };
            shape.Connectors[1].Tag = new PortWarp { Name = "out", ConnectorLocation = (int)ConnectorLocations.Right, PortNumber = 1 };
            shape.Tag = new EquipmentWarp { Id = id, FlowsheetLabel = id };
            return shape;
        }

        [Fact]
        public void ClickOnShapeSelectsIt()
        {
            UiThread.Run(() =>
            {
                using (TestCanvas canvas = new TestCanvas { Size = new Size(400, 300) })
                {
                    TwoPortsDefault shape = Unit("A");
                    canvas.AddShape(shape, new PointF(40, 60));
                    int changes = 0;
                    canvas.OnSelectionChanged += delegate { changes++; };

                    // The shape sits at (40, 60) and is 32 by 32, so (56, 76) is its centre, 16
                    // pixels in from each edge.
                    canvas.Press(56, 76);
                    canvas.Release(56, 76);

                    Assert.Same(shape, canvas.Hover);
                    Assert.True(shape.Selected);
                    Assert.Equal(new Shape[] { shape }, canvas.SelectedShapes.Cast<Shape>());
                    // The press and release together must raise the selection event exactly once,
                    // not once per mouse event.
                    Assert.Equal(1, changes);
                }
            });
        }

        [Fact]
        public void DraggedShapeSnapsToGrid()
        {
            UiThread.Run(() =>
            {
                using (TestCanvas canvas = new TestCanvas { Size = new Size(400, 300), GridSize = 10, Snap = true })
                {
                    TwoPortsDefault shape = Unit("A");
                    canvas.AddShape(shape, new PointF(10, 10));
                    int layouts = 0;
                    canvas.OnGraphLayoutChanged += delegate { layouts++; };

                    // Dragging by (23, 17) would put the corner at (33, 27); the grid takes it to (30, 30).
                    canvas.Press(20, 20);
                    // The move is reported only once, at the final position, so the snap must come
                    // from the total offset and not from a per-move step.
                    canvas.Drag(43, 37);
                    canvas.Release(43, 37);

                    Assert.Equal(new RectangleF(30, 30, 32, 32), shape.Rectangle);
                    // The whole press, drag and release is expected to raise exactly one layout
                    // change.
                    Assert.Equal(1, layouts);
                }
            });
        }

        [Fact]
        public void ConnectionRunsThroughConnectorsAndBendPoints()
        {
            UiThread.Run(() =>
            {
                using (TestCanvas canvas = new TestCanvas())
                {
                    TwoPortsDefault a = Unit("A"), b = Unit("B");
                    canvas.AddShape(a, new PointF(0, 0));
                    canvas.AddShape(b, new PointF(200, 100));
                    Connection edge = canvas.AddEdge(a.Connectors[1], b.Connectors[0]);

                    // With no zoom the points are in model units: A's right connector is the
                    // middle of its right edge (0 + 32, 0 + 16), and B's left connector is (200,
                    // 100 + 16).
                    PointF start = a.ConnectionPoint(a.Connectors[1]), end = b.ConnectionPoint(b.Connectors[0]);
                    Assert.Equal(new PointF(32, 16), start);
                    Assert.Equal(new PointF(200, 116), end);
                    Assert.Equal(new[] { start, end }, edge.GetConnectionPoints());

                    // The only segment runs from (32, 16) to (200, 116), so the new bend lands at
                    // its midpoint, ((32 + 200) / 2, (16 + 116) / 2) = (116, 66).
                    edge.AddConnectionPointAtLongestSegment();
                    Assert.Equal(new[] { start, new PointF(116, 66), end }, edge.GetConnectionPoints());
                    // Insertion points list only the bends, never the two connector ends.
                    Assert.Equal(new[] { new PointF(116, 66) }, edge.GetInsertionPoints());

                    // Removing the only bend brings the path back to a straight two-point line.
                    edge.RemoveConnectionPointNearestCenter();
                    Assert.Equal(new[] { start, end }, edge.GetConnectionPoints());
                    Assert.Empty(edge.GetInsertionPoints());

                    // A flipped unit's connector without a port keeps its side from call to call.
                    OnePortDefault flipped = new OnePortDefault { Tag = new EquipmentWarp { Id = "C" }, Flip = true };
                    // The connector has no PortWarp tag, so its side comes from the shape and the
                    // flip alone.
                    PointF first = flipped.ConnectionPoint(flipped.Connectors[0]);
                    Assert.Equal(first, flipped.ConnectionPoint(flipped.Connectors[0]));
                }
            });
        }
    }
}
