using System;
using System.Drawing;
using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    /// <summary>
    /// The harmonic field on a bar along x, with the sources (Flag 1) selected over one end and the
    /// sinks (Flag 2) over the other.
    /// </summary>
    public class HarmonicTests
    {
        private static MainForm BarWithSourceAndSink()
        {
            MainForm form = TestMeshes.Open(TestMeshes.Bar(3));
            TestMeshes.SelectByX(form, -10, -2.7, 1);
            TestMeshes.SelectByX(form, 2.7, 10, 2);
            TestMeshes.Click(form, "Tools", "Harmonic field");
            return form;
        }

        private static double[] Start(MainForm form, HarmonicSolver.Option.EnumFieldType type, bool useAtb)
        {
            TestMeshes.SetInGrid(form, "Options", "FieldType", type);
            TestMeshes.SetInGrid(form, "Options", "UseAtb", useAtb);
            TestMeshes.Click(form, "Operations", "Start");
            return (double[])((HarmonicSolver)form.Tool).HarmonicField.Clone();
        }

        /// <summary>
        /// 1 at the sources, 0 at the sinks, and in between a field that falls along the bar,
        /// about 1/2 at its middle.
        /// </summary>
        private static void AssertFieldBetweenSourceAndSink(Mesh mesh, double[] field)
        {
            for (int v = 0; v < mesh.VertexCount; v++)
            {
                double x = mesh.VertexPos[v * 3];
                if (mesh.Flag[v] == 1)
                    Assert.Equal(1, field[v], 4);
                else if (mesh.Flag[v] == 2)
                    Assert.Equal(0, field[v], 4);
                else
                    Assert.InRange(field[v], 0, 1.0001);
                if (Math.Abs(x) < 0.05)
                    Assert.InRange(field[v], 0.45, 0.55);
                if (x < -1.5)
                    Assert.True(field[v] > 0.75);
                if (x > 1.5)
                    Assert.True(field[v] < 0.25);
            }
        }

        [Fact]
        public void HarmonicStartSolvesTheFieldThroughCholmod()
        {
            using (MainForm form = BarWithSourceAndSink())
            {
                double[] field = Start(form, HarmonicSolver.Option.EnumFieldType.Harmonic, false);
                AssertFieldBetweenSourceAndSink(form.Mesh, field);
                Assert.Contains("min = 0 , max = 1.0000", Program.Output.Text);
            }
        }

        [Fact]
        public void StochasticStartBuildsAFieldPerSeedThroughTheNativeSolver()
        {
            using (MainForm form = TestMeshes.Open(TestMeshes.Bar(3)))
            {
                // The vertex at each end of the bar, flagged in a small rectangle: each is a seed.
                Mesh mesh = form.Mesh;
                int left = 0, right = 0;
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    if (mesh.VertexPos[v * 3] < mesh.VertexPos[left * 3])
                        left = v;
                    if (mesh.VertexPos[v * 3] > mesh.VertexPos[right * 3])
                        right = v;
                }
                foreach (int v in new[] { left, right })
                {
                    Point p = Point.Round(form.View.Project(v));
                    form.View.SelectRectangle(new Point(p.X - 1, p.Y - 1), new Point(p.X + 1, p.Y + 1), (byte)(v == left ? 1 : 2));
                }
                TestMeshes.Click(form, "Tools", "Harmonic field");
                HarmonicSolver solver = (HarmonicSolver)form.Tool;
                TestMeshes.Click(form, "Operations", "Start");

                // Seeds follow the vertex order. Each field is 1 at its seed's face and 0 at the
                // other seeds' faces, so the shown field moves from one end to the other.
                Assert.True(left < right);
                double[] first = (double[])solver.HarmonicField.Clone();
                solver.StochasticIndex = 1;
                double[] second = solver.HarmonicField;
                Assert.True(first[left] > 0.9 && first[right] < 0.1);
                Assert.True(second[left] < 0.1 && second[right] > 0.3);
            }
        }

        [Fact]
        public void UseAtbGivesTheSameField()
        {
            using (MainForm form = BarWithSourceAndSink())
            {
                double[] withoutAtb = Start(form, HarmonicSolver.Option.EnumFieldType.Harmonic, false);
                double[] withAtb = Start(form, HarmonicSolver.Option.EnumFieldType.Harmonic, true);
                for (int v = 0; v < withAtb.Length; v++)
                    Assert.Equal(withoutAtb[v], withAtb[v], 9);
            }
        }

        [Fact]
        public void UpdateFieldMatchesAFreshStart()
        {
            using (MainForm form = BarWithSourceAndSink())
            {
                HarmonicSolver solver = (HarmonicSolver)form.Tool;
                // Without a Harmonic Start there is no factor to update: nothing happens.
                TestMeshes.Click(form, "Operations", "Update field");
                Assert.Null(solver.HarmonicField);

                Start(form, HarmonicSolver.Option.EnumFieldType.Harmonic, false);
                // A second source region; the first one stays a source.
                TestMeshes.SelectByX(form, -1.0, -0.8, 1);
                TestMeshes.Click(form, "Operations", "Update field");
                double[] updated = (double[])solver.HarmonicField.Clone();
                double[] fresh = Start(form, HarmonicSolver.Option.EnumFieldType.Harmonic, false);
                Mesh mesh = form.Mesh;
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    Assert.Equal(fresh[v], updated[v], 9);
                    if (mesh.Flag[v] == 1)
                        Assert.True(updated[v] > 0.99);
                }
            }
        }
    }
}
