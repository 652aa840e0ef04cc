using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MyGeometry;

namespace IsolineEditing.Tests
{
    /// <summary>
    /// Closed meshes made for the tests (subdivided icosahedra, reshaped), written as OBJ files,
    /// and a way to click the window's menu items.
    /// </summary>
    public static class TestMeshes
    {
        /// <summary>
        /// A unit sphere: an icosahedron subdivided the given number of times.
        /// </summary>
        public static void Sphere(int subdivisions, List<double[]> vertices, List<int[]> faces)
        {
            double t = (1 + Math.Sqrt(5)) / 2;
            double[][] ico = {
                new[] { -1, t, 0 }, new[] { 1, t, 0 }, new[] { -1, -t, 0 }, new[] { 1, -t, 0 },
                new[] { 0, -1, t }, new[] { 0, 1, t }, new[] { 0, -1, -t }, new[] { 0, 1, -t },
                new[] { t, 0, -1 }, new[] { t, 0, 1 }, new[] { -t, 0, -1 }, new[] { -t, 0, 1 } };
            int[] tri = { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2,
                10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10,
                8, 6, 7, 9, 8, 1 };
            foreach (double[] v in ico)
                vertices.Add(Unit(v));
            for (int i = 0; i < tri.Length; i += 3)
                faces.Add(new[] { tri[i], tri[i + 1], tri[i + 2] });
            for (int s = 0; s < subdivisions; s++)
            {
                Dictionary<long, int> middle = new Dictionary<long, int>();
                List<int[]> next = new List<int[]>();
                foreach (int[] f in faces)
                {
                    int a = Middle(f[0], f[1], vertices, middle);
                    int b = Middle(f[1], f[2], vertices, middle);
                    int c = Middle(f[2], f[0], vertices, middle);
                    next.Add(new[] { f[0], a, c });
                    next.Add(new[] { f[1], b, a });
                    next.Add(new[] { f[2], c, b });
                    next.Add(new[] { a, b, c });
                }
                faces.Clear();
                faces.AddRange(next);
            }
        }

        /// <summary>
        /// Writes a sphere reshaped by the function as an OBJ file and returns its path.
        /// </summary>
        public static string Write(int subdivisions, Func<double[], double[]> reshape)
        {
            List<double[]> vertices = new List<double[]>();
            List<int[]> faces = new List<int[]>();
            Sphere(subdivisions, vertices, faces);
            StringBuilder sb = new StringBuilder();
            foreach (double[] v in vertices)
            {
                double[] p = reshape(v);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0:R} {1:R} {2:R}", p[0], p[1], p[2]));
            }
            foreach (int[] f in faces)
                sb.AppendLine("f " + (f[0] + 1) + " " + (f[1] + 1) + " " + (f[2] + 1));
            string path = Path.Combine(Path.GetTempPath(), "isoline-test-" + Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        public static string Sphere(int subdivisions, double radius)
        {
            return Write(subdivisions, v => new[] { v[0] * radius, v[1] * radius, v[2] * radius });
        }

        /// <summary>
        /// A unit sphere with each vertex moved along its radius by a normal-distributed amount of
        /// standard deviation 0.015 (a tenth of the edge length at 3 subdivisions), from a fixed
        /// seed.
        /// </summary>
        public static string NoisySphere(int subdivisions)
        {
            Random random = new Random(1);
            return Write(subdivisions, v =>
            {
                double noise = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
                double r = 1 + 0.015 * noise;
                return new[] { v[0] * r, v[1] * r, v[2] * r };
            });
        }

        /// <summary>
        /// A bar along x: the unit sphere, turned so that no ring of its vertices lies in a plane
        /// x = const, stretched to half-length 3 with half-widths 0.5.
        /// </summary>
        public static string Bar(int subdivisions)
        {
            return Write(subdivisions, v =>
            {
                double c = Math.Cos(0.4), s = Math.Sin(0.4);
                double x = c * v[0] - s * v[1], y = s * v[0] + c * v[1];
                double x2 = c * x + s * v[2], z = -s * x + c * v[2];
                return new[] { x2 * 3, y * 0.5, z * 0.5 };
            });
        }

        /// <summary>
        /// The directions of Body's protrusions.
        /// </summary>
        public static readonly double[][] Tips = {
            new double[] { 1, 0, 0 }, new double[] { -1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, -1, 0 }, new double[] { 0, 0, 1 } };

        /// <summary>
        /// A unit sphere with a cone-like protrusion of length 1.5 around each of the Tips.
        /// </summary>
        public static string Body(int subdivisions)
        {
            return Write(subdivisions, v =>
            {
                double r = 1;
                foreach (double[] d in Tips)
                    r += 1.5 * Math.Max(0, (v[0] * d[0] + v[1] * d[1] + v[2] * d[2] - 0.85) / 0.15);
                return new[] { v[0] * r, v[1] * r, v[2] * r };
            });
        }

        /// <summary>
        /// Clicks the item with this text in the top-level menu with that text.
        /// </summary>
        public static void Click(MainForm form, string menu, string item)
        {
            foreach (ToolStripMenuItem top in form.MainMenuStrip.Items)
            {
                if (top.Text != menu)
                    continue;
                foreach (ToolStripItem sub in top.DropDownItems)
                {
                    if (sub.Text == item)
                    {
                        sub.PerformClick();
                        return;
                    }
                }
            }
            throw new ArgumentException(menu + " > " + item + " is not in the menu");
        }

        /// <summary>
        /// A window of a known view size with the mesh at path open.
        /// </summary>
        public static MainForm Open(string path)
        {
            MainForm form = new MainForm();
            form.View.Size = new Size(600, 400);
            form.OpenMesh(path);
            return form;
        }

        /// <summary>
        /// Drags a rectangle in the view over the vertices with lo &lt;= x &lt;= hi (the whole
        /// height of the view), giving them the flag.
        /// </summary>
        public static void SelectByX(MainForm form, double lo, double hi, byte flag)
        {
            Mesh m = form.Mesh;
            float minX = float.MaxValue, maxX = float.MinValue;
            for (int v = 0; v < m.VertexCount; v++)
            {
                if (m.VertexPos[3 * v] < lo || m.VertexPos[3 * v] > hi)
                    continue;
                minX = Math.Min(minX, form.View.Project(v).X);
                maxX = Math.Max(maxX, form.View.Project(v).X);
            }
            form.View.SelectRectangle(new Point((int)Math.Floor(minX), -1), new Point((int)Math.Ceiling(maxX), form.View.Height + 1), flag);
        }

        /// <summary>
        /// Sets a property of the tool ("Tool") or of its options ("Options") as the grid would.
        /// </summary>
        public static void SetInGrid(MainForm form, string part, string property, object value)
        {
            object selection = Find<PropertyGrid>(form).SelectedObject;
            object target = selection.GetType().GetProperty(part).GetValue(selection, null);
            target.GetType().GetProperty(property).SetValue(target, value, null);
        }

        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T)
                    return (T)c;
                T found = Find<T>(c);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static double[] Unit(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return new[] { v[0] / l, v[1] / l, v[2] / l };
        }

        private static int Middle(int a, int b, List<double[]> vertices, Dictionary<long, int> middle)
        {
            long key = (long)Math.Min(a, b) * 1000000 + Math.Max(a, b);
            int index;
            if (middle.TryGetValue(key, out index))
                return index;
            double[] p = vertices[a], q = vertices[b];
            vertices.Add(Unit(new[] { (p[0] + q[0]) / 2, (p[1] + q[1]) / 2, (p[2] + q[2]) / 2 }));
            middle[key] = vertices.Count - 1;
            return vertices.Count - 1;
        }
    }
}
