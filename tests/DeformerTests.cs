/*
 * Drives the deformer through the main form the way a user would: a bar is split into a handle
 * region and a fixed region, a harmonic field is solved, the handle is dragged upward, and the
 * vertex positions are checked for both deform methods. The handle must move as a rigid vertical
 * translation, the fixed end must keep its y, and the free vertices must follow the field between
 * them. The bent mesh must also save and reload unchanged. Two more tests check that the deformer
 * will not open without a field, and how MeshSegmentation groups values into isovalue intervals.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    /// <summary>
    /// A bar along x with the handle (Flag 1) over its left end and the fixed part (Flag 2) over its
    /// right end, segmented by the harmonic field between them.
    /// </summary>
    public class DeformerTests
    {
        /// <summary>
        /// The order matters: the field is solved with Start before the Deformer tool is chosen,
        /// because the deformer only opens once a harmonic field exists (see
        /// TheDeformerNeedsAHarmonicField). The selections at |x| &gt; 2.4 flag the handle as 1 and
        /// the fixed end as 2.
        /// </summary>
        private static MainForm BarReadyToDeform(GeneralReducedDeformer.EnumDeformMethod method)
        {
            MainForm form = TestMeshes.Open(TestMeshes.Bar(3));
            TestMeshes.SelectByX(form, -10, -2.4, 1);
            TestMeshes.SelectByX(form, 2.4, 10, 2);
            TestMeshes.Click(form, "Tools", "Harmonic field");
            TestMeshes.SetInGrid(form, "Options", "FieldType", HarmonicSolver.Option.EnumFieldType.Harmonic);
            TestMeshes.Click(form, "Operations", "Start");
            TestMeshes.Click(form, "Tools", "Deformer");
            TestMeshes.SetInGrid(form, "Tool", "DeformMethod", method);
            return form;
        }

        [Theory]
        [InlineData(GeneralReducedDeformer.EnumDeformMethod.Reduced)]
        [InlineData(GeneralReducedDeformer.EnumDeformMethod.Standard)]
        public void DraggingTheHandleBendsTheBar(GeneralReducedDeformer.EnumDeformMethod method)
        {
            using (MainForm form = BarReadyToDeform(method))
            {
                Assert.IsType<GeneralReducedDeformer>(form.Tool);
                Mesh mesh = form.Mesh;
                double[] rest = (double[])mesh.VertexPos.Clone();
                // Drag the mouse up by a fifth of the view's height, in ten steps.
                int steps = 10, pixels = form.View.Height / 5;
                Point at = new Point(form.View.Width / 2, form.View.Height / 2);
                // This zero-length drag at the centre comes first, so each following step starts
                // where the previous one ended. Step k runs from at.Y - k*pixels/steps to at.Y -
                // (k+1)*pixels/steps, in integer pixels. For a 400-pixel-high view, pixels is 80,
                // so each step moves 8 pixels up.
                StartTests.Drag(form.View, MouseButtons.Left, at, at);
                for (int k = 0; k < steps; k++)
                    StartTests.Drag(form.View, MouseButtons.Left, new Point(at.X, at.Y - k * pixels / steps), new Point(at.X, at.Y - (k + 1) * pixels / steps));
                // -1 means "not yet set": the first handle vertex's dy becomes the offset that
                // every other handle vertex must match to 9 places. The check at the end, offset >
                // 0.5, also fails if no handle vertex moved upward.
                double offset = -1;
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    double dy = mesh.VertexPos[v * 3 + 1] - rest[v * 3 + 1];
                    Assert.False(double.IsNaN(dy));
                    if (mesh.Flag[v] == 1)
                    {
                        if (offset < 0)
                            offset = dy;
                        Assert.Equal(offset, dy, 9);
                        // Handle vertices keep their x, so the handle is translated straight up
                        // and not swung sideways.
                        Assert.Equal(rest[v * 3], mesh.VertexPos[v * 3], 9);
                    }
                    else if (mesh.Flag[v] == 2)
                    {
                        // This is an exact comparison with no precision argument: the fixed
                        // vertices must keep their rest y bit for bit.
                        Assert.Equal(rest[v * 3 + 1], mesh.VertexPos[v * 3 + 1]);
                    }
                }
                // Dragging up the screen must move the handle towards +y by more than half a unit.
                Assert.True(offset > 0.5);
                // The free vertices follow in between: near the handle almost all the way, near the
                // fixed end hardly, about half way at the middle.
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    if (mesh.Flag[v] != 0)
                        continue;
                    double x = rest[v * 3], dy = mesh.VertexPos[v * 3 + 1] - rest[v * 3 + 1];
                    // This allows 5% overshoot either way of the range from 0 to the handle's
                    // offset.
                    Assert.InRange(dy, -0.05 * offset, 1.05 * offset);
                    if (Math.Abs(x) < 0.2)
                        Assert.InRange(dy, 0.25 * offset, 0.75 * offset);
                    if (x < -2)
                        Assert.True(dy > 0.8 * offset);
                    if (x > 2)
                        Assert.True(dy < 0.2 * offset);
                }

                // Assert.Equal on double arrays is exact, so the written coordinates must read
                // back bit for bit.
                string saved = Path.GetTempFileName();
                form.SaveMesh(saved);
                using (StreamReader sr = new StreamReader(saved))
                    Assert.Equal(mesh.VertexPos, new Mesh(sr).VertexPos);
            }
        }

        /// <summary>
        /// Without a field, choosing Deformer keeps the previous tool and only prints a message.
        /// </summary>
        [Fact]
        public void TheDeformerNeedsAHarmonicField()
        {
            using (MainForm form = TestMeshes.Open(TestMeshes.Bar(2)))
            {
                // A tool is chosen first so there is an object whose identity can be compared
                // after the failed switch.
                TestMeshes.Click(form, "Tools", "Shape descriptor");
                object before = form.Tool;
                TestMeshes.Click(form, "Tools", "Deformer");
                Assert.Same(before, form.Tool);
                Assert.Contains("needs a harmonic field", Program.Output.Text);
            }
        }

        [Fact]
        public void SegmentsAreTheIntervalsBetweenIsovaluesWithoutGaps()
        {
            // Five isolines' intervals of width 0.2; the interval [0.4, 0.6) is empty.
            double[] field = { 0.05, 0.95, 0.25, 0.7, 0.0, 1.0, 0.21, 0.399 };
            MeshSegmentation seg = new MeshSegmentation(field, 5);
            // Only the four non-empty intervals become segments. The empty [0.4, 0.6) leaves no
            // gap, so the value 0.7 gets segment number 3, not 4.
            Assert.Equal(4, seg.Segments.Length);
            // SegmentIndex counts from 1 while Segments counts from 0. For example, vertex 0
            // (0.05) has index 1 and sits in Segments[0]. The value 1.0 falls in the top interval
            // along with 0.95, and 0.399 stays below 0.4.
            Assert.Equal(new[] { 1, 4, 2, 3, 1, 4, 2, 2 }, seg.SegmentIndex);
            Assert.Equal(new[] { 0, 4 }, seg.Segments[0].ToArray());
            Assert.Equal(new[] { 2, 6, 7 }, seg.Segments[1].ToArray());
            Assert.Equal(new[] { 1, 5 }, seg.Segments[3].ToArray());
        }
    }
}
