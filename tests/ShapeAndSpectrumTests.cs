/*
 * Runs the shape descriptor and spectrum tools through the main form, and reads their non-public
 * fields by reflection to check state the public members do not show. The descriptor tests solve
 * on a body with tips and check the feature points, profile sizes and scaling, per-vertex isoline
 * radii and the display switches, plus the single-point and repeated-Solve cases. The spectrum
 * test loads a handmade eigenfunction text whose functions are 1, x, y, z and xy, so isolines,
 * colours and the embedded mesh can be predicted from the vertex coordinates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    public class ShapeAndSpectrumTests
    {
        /// <summary>
        /// Reads a public or non-public instance field by name. A name that GetField cannot find
        /// gives null, so the test then stops with a NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void FeaturePointsLieAtTheTipsAndEachAnchorHasAProfilePerOtherAnchor()
        {
            using (MainForm form = TestMeshes.Open(TestMeshes.Body(4)))
            {
                Mesh mesh = form.Mesh;
                double[] original = (double[])mesh.VertexPos.Clone();
                TestMeshes.Click(form, "Tools", "Shape descriptor");
                ShapeDescriptor descriptor = (ShapeDescriptor)form.Tool;
                TestMeshes.Click(form, "Operations", "Solve");

                List<int> features = (List<int>)Field(descriptor, "featurePoints");
                Assert.Equal(TestMeshes.Tips.Length, features.Count);
                foreach (double[] tip in TestMeshes.Tips)
                {
                    // Each tip lies at 2.5 times its direction in TestMeshes.Tips, and some
                    // feature point must lie within 0.05 of it.
                    Vector3d end = new Vector3d(tip, 0) * 2.5;
                    Assert.Contains(features, v => (new Vector3d(original, v * 3) - end).Length() < 0.05);
                }
                double[][][] profiles = descriptor.Descriptor();
                Assert.Equal(features.Count, profiles.Length);
                // The radii (all but the last, length entry) are scaled by their mean.
                double radii = 0;
                foreach (double[][] anchor in profiles)
                {
                    // An anchor has one profile for each other anchor, not one for itself.
                    Assert.Equal(features.Count - 1, anchor.Length);
                    foreach (double[] profile in anchor)
                    {
                        Assert.Equal(21, profile.Length);
                        foreach (double value in profile)
                            Assert.True(value > 0 && !double.IsInfinity(value));
                        for (int k = 0; k < 20; k++)
                            radii += profile[k];
                    }
                }
                // The mean of all radii must be 1. For example, 5 anchors give 5·4·20 = 400 radii
                // summing to 400.
                Assert.Equal(1, radii / (features.Count * (features.Count - 1) * 20), 9);
                // Solve leaves the displayed mesh at its original positions until a display switch
                // changes it.
                Assert.Equal(original, mesh.VertexPos);
                // Drawing after Solve must not throw.
                form.View.glDraw();

                // Each vertex keeps the isoline of smallest radius among those crossing its faces.
                double[] radius = (double[])Field(descriptor, "occupiedr");
                foreach (object isoline in (IEnumerable)Field(descriptor, "fullIsoList"))
                {
                    // Each isoline has one radius, and its faces hold a face number whose three
                    // corners are read from FaceIndex.
                    double r = (double)Field(isoline, "radii");
                    foreach (object face in (IEnumerable)Field(isoline, "faces"))
                        for (int k = 0; k < 3; k++)
                            Assert.True(radius[mesh.FaceIndex[(int)Field(face, "index") * 3 + k]] <= r);
                }

                // Solve keeps the mesh of its last solve, in which the feature points stay pinned,
                // and the two display switches go back and forth between it and the original.
                TestMeshes.SetInGrid(form, "Tool", "DisplayShrinkedMesh", true);
                double[] shrunk = (double[])mesh.VertexPos.Clone();
                Assert.NotEqual(original, shrunk);
                foreach (int v in features)
                    Assert.True((new Vector3d(shrunk, v * 3) - new Vector3d(original, v * 3)).Length() < 1e-3);
                TestMeshes.SetInGrid(form, "Tool", "DisplayOriginalMesh", true);
                Assert.Equal(original, mesh.VertexPos);
                TestMeshes.SetInGrid(form, "Tool", "DisplayOriginalMesh", false);
                Assert.Equal(shrunk, mesh.VertexPos);
            }
        }

        [Fact]
        public void ASingleFeaturePointGivesOneAnchorWithoutProfiles()
        {
            using (MainForm form = TestMeshes.Open(TestMeshes.Body(3)))
            {
                TestMeshes.Click(form, "Tools", "Shape descriptor");
                // With one feature point there is no other anchor to build a profile towards.
                TestMeshes.SetInGrid(form, "Tool", "FeatureNumber", 1);
                TestMeshes.Click(form, "Operations", "Solve");
                // Solve must not report failure in the output window.
                Assert.DoesNotContain("failed", Program.Output.Text);
                ShapeDescriptor descriptor = (ShapeDescriptor)form.Tool;
                double[][][] profiles = descriptor.Descriptor();
                Assert.Single(profiles);
                Assert.Empty(profiles[0]);

                // A second Solve adds its points to the first one's, here meeting the same tip
                // again: the path from an anchor to itself is that vertex alone.
                TestMeshes.SetInGrid(form, "Tool", "FeatureNumber", 10);
                TestMeshes.Click(form, "Operations", "Solve");
                Assert.DoesNotContain("failed", Program.Output.Text);
                List<int> features = (List<int>)Field(descriptor, "featurePoints");
                // The first point recurs among the later ones, and it still counts as an anchor of
                // its own in Descriptor.
                Assert.Contains(features[0], features.GetRange(1, features.Count - 1));
                Assert.Equal(features.Count, descriptor.Descriptor().Length);
            }
        }

        private static string Functions(Mesh mesh)
        {
            // Not "e" lines are skipped: a comment, a vertex line and a word that only starts
            // with e.
            StringBuilder sb = new StringBuilder("# eigenfunctions\nv 1 2 3\nex 4 5\n");
            for (int k = 0; k < 5; k++)
            {
                // Function 3 starts with a capital E and function 2 separates its values with
                // tabs, so the loader must accept both.
                sb.Append(k == 3 ? "E" : "e");
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    double x = mesh.VertexPos[v * 3], y = mesh.VertexPos[v * 3 + 1], z = mesh.VertexPos[v * 3 + 2];
                    double[] values = { 1, x, y, z, x * y };
                    // "R" with the invariant culture writes each value so that it parses back
                    // exactly, whatever the machine's locale.
                    sb.Append(k == 2 ? "\t" : " ").Append(values[k].ToString("R", CultureInfo.InvariantCulture));
                }
                sb.Append("\n");
            }
            return sb.ToString();
        }

        [Fact]
        public void SpectrumLoadsFunctionsAndPlacesTheMeshAtTheirValues()
        {
            using (MainForm form = TestMeshes.Open(TestMeshes.Sphere(3, 1.0)))
            {
                Mesh mesh = form.Mesh;
                double[] original = (double[])mesh.VertexPos.Clone();
                TestMeshes.Click(form, "Tools", "Spectrum");
                Spectrum spectrum = (Spectrum)form.Tool;
                spectrum.LoadEigenFuncs(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(Functions(mesh)))));
                // Only the five e or E lines count as functions.
                Assert.Equal(5, (int)Field(spectrum, "nspec"));

                TestMeshes.Click(form, "Operations", "Process");
                Array isolines = (Array)Field(spectrum, "isolines");
                // Function 0 is the constant 1 and gets no isoline array, while each of the other
                // four functions gets at least one isoline.
                Assert.Null(isolines.GetValue(0));
                for (int k = 1; k < 5; k++)
                    Assert.NotEmpty((Array)isolines.GetValue(k));

                TestMeshes.SetInGrid(form, "Tool", "KSpectrum", 3);
                double[] colour = (double[])Field(spectrum, "displayClr");
                // Function 3 is z: blue at the bottom, red at the top.
                int bottom = 0, top = 0;
                for (int v = 0; v < mesh.VertexCount; v++)
                {
                    if (original[v * 3 + 2] < original[bottom * 3 + 2])
                        bottom = v;
                    if (original[v * 3 + 2] > original[top * 3 + 2])
                        top = v;
                }
                // The lowest-z vertex must be pure blue (0,0,1) and the highest pure red (1,0,0).
                Assert.Equal(new[] { 0, 0, 1.0 }, new[] { colour[bottom * 3], colour[bottom * 3 + 1], colour[bottom * 3 + 2] });
                Assert.Equal(new[] { 1.0, 0, 0 }, new[] { colour[top * 3], colour[top * 3 + 1], colour[top * 3 + 2] });
                form.View.glDraw();

                TestMeshes.SetInGrid(form, "Tool", "KD", 2);
                // With KD 2, every vertex must sit at the values of functions 1 and 2, which are
                // its x and y, with z set to 0.
                for (int v = 0; v < mesh.VertexCount; v++)
                    Assert.Equal(new[] { original[v * 3], original[v * 3 + 1], 0 }, new[] { mesh.VertexPos[v * 3], mesh.VertexPos[v * 3 + 1], mesh.VertexPos[v * 3 + 2] });
                TestMeshes.SetInGrid(form, "Tool", "KD", 3);
                // With KD 3, functions 1 to 3 give x, y, z back, so the original positions must
                // return exactly.
                Assert.Equal(original, mesh.VertexPos);
                TestMeshes.SetInGrid(form, "Tool", "KD", 2);
                double[] collapsed = (double[])mesh.VertexPos.Clone();
                TestMeshes.SetInGrid(form, "Tool", "DisplayOriginalMesh", true);
                Assert.Equal(original, form.Mesh.VertexPos);
                TestMeshes.SetInGrid(form, "Tool", "DisplayOriginalMesh", false);
                // Turning the switch off must restore the collapsed KD 2 positions, not the
                // original ones.
                Assert.Equal(collapsed, form.Mesh.VertexPos);

                TestMeshes.SelectByX(form, 0.5, 10, 1);
                TestMeshes.Click(form, "Operations", "Anchors from selection");
                int[] anchors = (int[])Field(spectrum, "anchors");
                Assert.NotEmpty(anchors);
                for (int v = 0; v < mesh.VertexCount; v++)
                    Assert.Equal(original[v * 3] >= 0.5, Array.IndexOf(anchors, v) >= 0);
            }
        }
    }
}
