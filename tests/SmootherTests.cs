/*
 * Exercises the smoothing tool through the main window, the way a user would. Each test opens a
 * sphere generated by TestMeshes, switches to the Smoother tool by clicking a menu item, sets
 * options on the property grid's selected object by reflection, and starts operations by clicking
 * more menu items. Results are read from three places: the mesh's vertex arrays, which are changed
 * in place; the text written to Program.Output; and the tool's error writers, whose output is
 * captured into lists of lines. The two static sphere paths are written once and shared by every
 * test, and the noisy sphere comes from a fixed seed, so every run sees the same mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    /// <summary>
    /// Smoothing a sphere with noise along its radii, with the clean sphere as the reference mesh.
    /// </summary>
    public class SmootherTests
    {
        /// <summary>
        /// Three subdivisions of the icosahedron at radius 1, written to a temporary OBJ file whose
        /// path is kept here.
        /// </summary>
        private static readonly string clean = TestMeshes.Sphere(3, 1.0);
        /// <summary>
        /// Built from the same subdivision routine as clean, with only the radial reshaping added,
        /// so vertex i of the noisy mesh matches vertex i of the reference.
        /// </summary>
        private static readonly string noisy = TestMeshes.NoisySphere(3);

        /// <summary>
        /// Opens the noisy sphere, loads the clean one as its reference, then picks the tool and
        /// writes the method into the "Options" object that the property grid is showing.
        /// </summary>
        private static MainForm NoisyWithReference(Smoother.SmoothOption.SmoothMethod method)
        {
            MainForm form = TestMeshes.Open(noisy);
            form.OpenReferenceMesh(clean);
            TestMeshes.Click(form, "Tools", "Smoother");
            TestMeshes.SetInGrid(form, "Options", "SmoothStyle", method);
            return form;
        }

        /// <summary>
        /// The figure of the last "Vextex Positon Error" line in the output.
        /// </summary>
        private static double LastVertexError()
        {
            string text = Program.Output.Text;
            string key = "Vextex Positon Error: ";
            // at lands on the first character after the last occurrence of the key, so figures
            // from earlier measurements are ignored.
            int at = text.LastIndexOf(key) + key.Length;
            // Reads up to the next newline: for a line ending "Error: 0.0123" followed by a
            // newline, this parses 0.0123. If no newline follows, IndexOf returns -1, the length
            // becomes negative, and Substring throws.
            return double.Parse(text.Substring(at, text.IndexOf(Environment.NewLine, at) - at));
        }

        /// <summary>
        /// Returns the largest absolute difference over all coordinates. For a = {0, 1} and b =
        /// {0.5, 1}, it returns 0.5. The loop runs over a's length, so b must be at least that
        /// long.
        /// </summary>
        private static double MaxChange(double[] a, double[] b)
        {
            double change = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // Math.Max returns NaN when either argument is NaN, so without this check a single
                // bad coordinate would turn the result into NaN and the later comparisons would
                // fail with no clear message.
                Assert.False(double.IsNaN(b[i]));
                change = Math.Max(change, Math.Abs(a[i] - b[i]));
            }
            return change;
        }

        /// <summary>
        /// One run for each smoothing method, each starting from a fresh window.
        /// </summary>
        [Theory]
        [InlineData(Smoother.SmoothOption.SmoothMethod.BILATERAL)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.NBILATERAL)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.VLAPLACIAN)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.GlobalBilateralNormalFilter)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.TVCG)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.LocalBilateralNormalFilter)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.ExSGP)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.SGP)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.PMC)]
        [InlineData(Smoother.SmoothOption.SmoothMethod.TEST)]
        public void ProcessSmoothsTheNoisyMesh(Smoother.SmoothOption.SmoothMethod method)
        {
            using (MainForm form = NoisyWithReference(method))
            {
                Mesh mesh = form.Mesh;
                // A copy is needed because Process writes into the same VertexPos array that mesh
                // holds.
                double[] before = (double[])mesh.VertexPos.Clone();
                TestMeshes.Click(form, "Operations", "Vertex error");
                // The error against the reference before smoothing, used as the baseline for the
                // default case.
                double errorBefore = LastVertexError();
                TestMeshes.Click(form, "Operations", "Process");
                // Process must have finished far enough to report its timing.
                Assert.Contains("CPU time: ", Program.Output.Text);
                double change = MaxChange(before, mesh.VertexPos);
                TestMeshes.Click(form, "Operations", "Vertex error");
                double errorAfter = LastVertexError();
                switch (method)
                {
                    case Smoother.SmoothOption.SmoothMethod.TEST:
                        // Only the normals are recomputed.
                        Assert.Equal(0, change);
                        break;
                    // For these two methods only movement is checked, not a smaller error.
                    case Smoother.SmoothOption.SmoothMethod.BILATERAL:
                    case Smoother.SmoothOption.SmoothMethod.SGP:
                        // These move vertices towards their neighbours and shrink the sphere.
                        Assert.True(change > 1e-3);
                        break;
                    default:
                        // The error must drop by more than 40%: a baseline of 0.010 has to end
                        // below 0.006. The message shows both figures if it does not.
                        Assert.True(errorAfter < 0.6 * errorBefore, errorBefore + " -> " + errorAfter);
                        break;
                }
                // The grid's switch shows the starting mesh and then the result again.
                double[] result = (double[])mesh.VertexPos.Clone();
                TestMeshes.SetInGrid(form, "Tool", "DisplayOriginalMesh", true);
                // The array comparison is exact, element by element, so the original positions
                // must come back bit for bit.
                Assert.Equal(before, mesh.VertexPos);
                TestMeshes.SetInGrid(form, "Tool", "DisplayOriginalMesh", false);
                Assert.Equal(result, mesh.VertexPos);
            }
        }

        /// <summary>
        /// ReSolve run after a smoothing pass must give exactly the same positions as ReSolve run
        /// after a restore, so its result does not depend on where the vertices stood when it was
        /// called.
        /// </summary>
        [Fact]
        public void ReSolveStartsFromTheStartingMeshAfterASmoothingRun()
        {
            using (MainForm form = NoisyWithReference(Smoother.SmoothOption.SmoothMethod.NBILATERAL))
            {
                TestMeshes.Click(form, "Operations", "Process");
                TestMeshes.Click(form, "Operations", "ReSolve");
                double[] afterRun = (double[])form.Mesh.VertexPos.Clone();
                // Restore positions returns the vertices to the mesh as it was opened, as the last
                // test checks.
                TestMeshes.Click(form, "Operations", "Restore positions");
                TestMeshes.Click(form, "Operations", "ReSolve");
                Assert.Equal(afterRun, form.Mesh.VertexPos);
            }
        }

        [Fact]
        public void TheMeanCurvatureTriangleConstraintTakesBoundaryEdgesAsFlat()
        {
            // A square pyramid without its base: each face has one boundary edge.
            string path = Path.Combine(Path.GetTempPath(), "isoline-test-pyramid.obj");
            // OBJ indices start at 1. The apex (0,0,1) joins four base corners on the unit circle
            // in z = 0, so every side, slanted or along the base, has length sqrt(2).
            File.WriteAllText(path, "v 0 0 1\nv 1 0 0\nv 0 1 0\nv -1 0 0\nv 0 -1 0\nf 1 2 3\nf 1 3 4\nf 1 4 5\nf 1 5 2\n");
            using (MainForm form = TestMeshes.Open(path))
            {
                TestMeshes.Click(form, "Tools", "Smoother");
                // Choosing the constraint must already fill the private triWeights array, which is
                // read below by reflection. Every entry must equal 2·sqrt(4/3)/9 ≈ 0.2566 to nine
                // decimal places.
                TestMeshes.SetInGrid(form, "Tool", "TriConstraint", Smoother.TriConstraints.MC);
                // Each face is equilateral with sides sqrt(2); across its two other edges the
                // normal jumps by |n0 - n| = sqrt(4/3), so (2·sqrt(2)·sqrt(4/3) / 3) / (3·sqrt(2)).
                foreach (double w in (double[])typeof(Smoother).GetField("triWeights", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form.Tool))
                    Assert.Equal(2 * Math.Sqrt(4.0 / 3) / 9, w, 9);
            }
        }

        [Fact]
        public void GaussianNoiseMovesTheVerticesAlongTheirNormals()
        {
            using (MainForm form = TestMeshes.Open(clean))
            {
                Mesh mesh = form.Mesh;
                double[] before = (double[])mesh.VertexPos.Clone();
                // The normals are copied before the noise is added, so the displacements are
                // checked against the directions the vertices had beforehand.
                double[] normals = (double[])mesh.VertexNormal.Clone();
                double edges = 0;
                for (int f = 0; f < mesh.FaceCount; f++)
                    for (int k = 0; k < 3; k++)
                        edges += (new Vector3d(before, mesh.FaceIndex[f * 3 + k] * 3) - new Vector3d(before, mesh.FaceIndex[f * 3 + (k + 1) % 3] * 3)).Length();
                // Each face adds its three sides, so on a closed mesh every edge is counted twice,
                // and dividing by 3·FaceCount gives the mean edge length. sigma is a tenth of
                // that.
                double sigma = 0.1 * edges / (3 * mesh.FaceCount);
                TestMeshes.Click(form, "Tools", "Smoother");
                TestMeshes.Click(form, "Operations", "Add Gaussian noise");
                int moved = 0;
                double squares = 0;
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    Vector3d d = new Vector3d(mesh.VertexPos, v * 3) - new Vector3d(before, v * 3);
                    Vector3d n = new Vector3d(normals, v * 3);
                    // Removing the component along the normal must leave nothing, so each
                    // displacement lies along its vertex's normal.
                    Assert.True((d - n * d.Dot(n)).Length() < 1e-12);
                    squares += d.Dot(d);
                    // A vertex counts as moved if it shifted by more than 1% of sigma. Over 95% of
                    // the vertices must pass this test.
                    if (d.Length() > 0.01 * sigma)
                        moved++;
                }
                Assert.True(moved > 0.95 * mesh.VertexCount);
                // The root-mean-square displacement must lie within 20% of sigma on either side.
                Assert.InRange(Math.Sqrt(squares / mesh.VertexCount), 0.8 * sigma, 1.2 * sigma);
            }
        }

        /// <summary>
        /// The per-layer errors written after two runs in a row must be those of the second run
        /// alone: the same lines a fresh smoother writes for that run.
        /// </summary>
        [Fact]
        public void ErrorMeasuresWriteOneLinePerSavedLayer()
        {
            // Holds the mesh as it stands after the first run, so the second window can start from
            // exactly that point.
            string middle = Path.GetTempFileName();
            List<string> twoRuns, oneRun;
            using (MainForm form = NoisyWithReference(Smoother.SmoothOption.SmoothMethod.BILATERAL))
            {
                TestMeshes.Click(form, "Operations", "Process");
                form.SaveMesh(middle);
                TestMeshes.Click(form, "Operations", "Process");
                twoRuns = Write(((Smoother)form.Tool).VErrorAccess);
                // These are clicked after the capture, so here they are only required not to
                // throw.
                TestMeshes.Click(form, "Operations", "Vertex error (nearest)");
                TestMeshes.Click(form, "Operations", "Normal error");
            }
            using (MainForm form = TestMeshes.Open(middle))
            {
                form.OpenReferenceMesh(clean);
                TestMeshes.Click(form, "Tools", "Smoother");
                TestMeshes.SetInGrid(form, "Options", "SmoothStyle", Smoother.SmoothOption.SmoothMethod.BILATERAL);
                TestMeshes.Click(form, "Operations", "Process");
                oneRun = Write(((Smoother)form.Tool).VErrorAccess);
            }
            // Five lines, one for each saved layer.
            Assert.Equal(5, twoRuns.Count);
            for (int i = 0; i < 5; i++)
                Assert.Equal(double.Parse(oneRun[i]), double.Parse(twoRuns[i]), 9);

            using (MainForm form = NoisyWithReference(Smoother.SmoothOption.SmoothMethod.TVCG))
            {
                TestMeshes.Click(form, "Operations", "Process");
                List<string> normalErrors = Write(((Smoother)form.Tool).MSAE);
                Assert.Equal(5, normalErrors.Count);
                // The filtered normals come closer to the reference's with every layer.
                Assert.True(double.Parse(normalErrors[4]) < double.Parse(normalErrors[0]));
                TestMeshes.Click(form, "Operations", "Normal error");
                // The reported MSAE must contain the last layer's figure exactly as it was
                // written.
                Assert.Contains("MSAE Error: " + normalErrors[4], Program.Output.Text);
            }
        }

        /// <summary>
        /// Runs a writer callback into memory and returns its output split into lines.
        /// </summary>
        private static List<string> Write(Action<StreamWriter> errors)
        {
            MemoryStream stream = new MemoryStream();
            // Disposing the writer flushes its buffer before ToArray is called. The writer's
            // default UTF-8 encoding, which adds no byte-order mark, matches the decoding below.
            using (StreamWriter sw = new StreamWriter(stream))
                errors(sw);
            List<string> lines = new List<string>();
            using (StringReader sr = new StringReader(System.Text.Encoding.UTF8.GetString(stream.ToArray())))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                    lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Each menu operation must move the mesh, except where noted, and Restore positions must
        /// undo it exactly.
        /// </summary>
        [Theory]
        [InlineData("ReSolve")]
        [InlineData("Bilateral filtering (original)")]
        [InlineData("Bilateral filtering (plain)")]
        [InlineData("Bilateral filtering 1")]
        [InlineData("Global bilateral filtering")]
        [InlineData("Conformal smoothing")]
        [InlineData("Uniform smoothing")]
        public void OperationsChangeTheMeshAndRestoreBringsItBack(string operation)
        {
            using (MainForm form = NoisyWithReference(Smoother.SmoothOption.SmoothMethod.NBILATERAL))
            {
                Mesh mesh = form.Mesh;
                double[] created = (double[])mesh.VertexPos.Clone();
                // Process sets up the areas that plain bilateral filtering weighs by.
                TestMeshes.Click(form, "Operations", "Process");
                TestMeshes.Click(form, "Operations", "Restore positions");
                // The restore must be exact before the operation runs, or the check after it would
                // prove nothing.
                Assert.Equal(created, mesh.VertexPos);
                TestMeshes.Click(form, "Operations", operation);
                // The whole output so far is searched, so no earlier step may have reported
                // "failed" either.
                Assert.DoesNotContain("failed", Program.Output.Text);
                double change = MaxChange(created, mesh.VertexPos);
                // This operation is expected to leave every coordinate exactly where it was.
                if (operation == "Global bilateral filtering")
                    Assert.Equal(0, change);
                else
                    Assert.True(change > 1e-3);
                TestMeshes.Click(form, "Operations", "Restore positions");
                Assert.Equal(created, mesh.VertexPos);
            }
        }

        [Fact]
        public void CurvaturesOfASphereAreOneOverItsRadius()
        {
            // A sphere of radius 2, so the expected principal curvature is 1/2 = 0.5.
            using (MainForm form = TestMeshes.Open(TestMeshes.Sphere(4, 2.0)))
            {
                Mesh mesh = form.Mesh;
                CurvatureFlow curvature = new CurvatureFlow(mesh);
                // The test calls Initialize, then the per-vertex step, then the per-face step, in
                // that order, before reading any results.
                curvature.Initialize();
                curvature.ObtainPerVertexPCurAndDirs();
                curvature.ObtainPerFacePCurAndDirs();
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    // Per-vertex values may be up to 10% from 0.5, and the minimum may not exceed
                    // the maximum.
                    Assert.InRange(curvature.PMaxCurv[v], 0.45, 0.55);
                    Assert.InRange(curvature.PMinCurv[v], 0.45, curvature.PMaxCurv[v]);
                    Vector3d n = new Vector3d(mesh.VertexNormal, v * 3);
                    // The first principal direction must lie in the tangent plane and be
                    // perpendicular to the second.
                    Assert.Equal(0, curvature.PDir1[v].Dot(n), 9);
                    Assert.Equal(0, curvature.PDir1[v].Dot(curvature.PDir2[v]), 9);
                }
                for (int f = 0; f < mesh.FaceCount; f++)
                {
                    // Per-face values are allowed a wider band, about 16% either side of 0.5.
                    Assert.InRange(curvature.PerFacePMaxCurv[f], 0.42, 0.58);
                    Assert.InRange(curvature.PerFacePMinCurv[f], 0.42, 0.58);
                }
            }
        }

        [Fact]
        public void RbfPassesThroughItsPointsAndKeepsAPlane()
        {
            // The constructor is given the number of points that are then added.
            RBF rbf = new RBF(6);
            double[,] points = { { 0, 0 }, { 1, 0 }, { 0, 1 }, { 1, 1 }, { 0.5, 0.3 }, { 0.2, 0.8 } };
            for (int i = 0; i < 6; i++)
                rbf.AddPoint(points[i, 0], points[i, 1], 2 + 3 * points[i, 0] - points[i, 1]);
            rbf.Fitting();
            // The six samples lie on the plane z = 2 + 3x − y, and the fit must reproduce that
            // plane off the samples too: at (0.7, 0.4) the value is 2 + 2.1 − 0.4 = 3.7.
            Assert.Equal(2 + 3 * 0.7 - 0.4, rbf.DEva(0.7, 0.4), 9);

            rbf = new RBF(5);
            double[] values = { 0.1, -0.3, 0.8, 0.2, 0.5 };
            for (int i = 0; i < 5; i++)
                rbf.AddPoint(points[i, 0], points[i, 1], values[i]);
            rbf.Fitting();
            // With five arbitrary values the fit must interpolate, returning each value at its own
            // point.
            for (int i = 0; i < 5; i++)
                Assert.Equal(values[i], rbf.DEva(points[i, 0], points[i, 1]), 9);
        }
    }
}
