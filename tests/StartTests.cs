/*
 * Checks that a mesh round-trips through open and save, and that dragging a rectangle in the view
 * flags the vertices projected inside it. Mouse drags are simulated by calling MeshView's
 * non-public mouse handlers through reflection, in the order down, move, up.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpenThenSaveWritesTheMesh()
        {
            string path = TestMeshes.Sphere(2, 1.5);
            using (MainForm form = TestMeshes.Open(path))
            {
                // Two subdivisions give 12 + 30 + 120 = 162 vertices and 20·16 = 320 faces.
                Assert.Equal(162, form.Mesh.VertexCount);
                Assert.Contains("162 vertices, 320 faces", Program.Output.Text);
                string saved = Path.GetTempFileName();
                form.SaveMesh(saved);
                Mesh original, written;
                using (StreamReader sr = new StreamReader(path))
                    original = new Mesh(sr);
                using (StreamReader sr = new StreamReader(saved))
                    written = new Mesh(sr);
                // Exact equality, so saving must write back every coordinate unchanged.
                Assert.Equal(original.VertexPos, written.VertexPos);
                Assert.Equal(original.FaceIndex, written.FaceIndex);
            }
        }

        [Fact]
        public void ARectangleFlagsTheVerticesProjectedInsideWithTheButtonsFlag()
        {
            using (MainForm form = TestMeshes.Open(TestMeshes.Sphere(2, 1.0)))
            {
                Mesh mesh = form.Mesh;
                // The fitted projection: x right, y up, the unit sphere across 0.9 of the height.
                PointF top = form.View.Project(Array.FindIndex(Enumerate(mesh.VertexCount), v => mesh.VertexPos[v * 3 + 1] == 1));
                int w = form.View.Width, h = form.View.Height;
                Assert.Equal(w / 2f, top.X, 3);
                // For the 600×400 view set up by Open, the top vertex projects to (300, 200 −
                // 0.45·400) = (300, 20).
                Assert.Equal(h / 2f - 0.45f * Math.Min(w, h), top.Y, 3);

                // Upper right and lower left quarters of the view, corners given in either order.
                Drag(form.View, MouseButtons.Left, new Point(w / 2, h / 2), new Point(w, 0));
                // Starting at h/2 + 1 keeps this rectangle off the row y = h/2, so no vertex can
                // fall inside both rectangles.
                Drag(form.View, MouseButtons.Right, new Point(w / 2, h), new Point(0, h / 2 + 1));
                int flagged = 0;
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    PointF p = form.View.Project(v);
                    byte expected = 0;
                    // w / 2 is integer division, here 300. The bounds are inclusive, matching the
                    // expected rectangle edges.
                    if (p.X >= w / 2 && p.X <= w && p.Y >= 0 && p.Y <= h / 2)
                        expected = 1;
                    else if (p.X >= 0 && p.X <= w / 2 && p.Y >= h / 2 + 1 && p.Y <= h)
                        expected = 2;
                    Assert.Equal(expected, mesh.Flag[v]);
                    if (expected != 0)
                        flagged++;
                }
                // Guards against passing vacuously with no vertex selected.
                Assert.True(flagged > 10);

                TestMeshes.Click(form, "File", "Clear selection");
                // Clearing must reset every flag to zero.
                Assert.DoesNotContain(mesh.Flag, f => f != 0);
            }
        }

        private static int[] Enumerate(int n)
        {
            int[] a = new int[n];
            for (int i = 0; i < n; i++)
                a[i] = i;
            return a;
        }

        /// <summary>
        /// Presses the button at a, moves to b and releases it there, as the mouse would.
        /// </summary>
        public static void Drag(MeshView view, MouseButtons button, Point a, Point b)
        {
            // The click count is 1 for press and release and 0 for the move.
            Raise(view, "OnMouseDown", new MouseEventArgs(button, 1, a.X, a.Y, 0));
            Raise(view, "OnMouseMove", new MouseEventArgs(button, 0, b.X, b.Y, 0));
            Raise(view, "OnMouseUp", new MouseEventArgs(button, 1, b.X, b.Y, 0));
        }

        private static void Raise(MeshView view, string handler, MouseEventArgs e)
        {
            // GetMethod with these flags finds the inherited protected handler, and Invoke on the
            // virtual method runs the view's override.
            typeof(MeshView).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { e });
        }
    }
}
