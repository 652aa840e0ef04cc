using System;
using System.Collections.Generic;
using MyGeometry;

namespace IsolineEditing
{
    /// <summary>
    /// Principal curvatures and directions of a mesh surface. At a vertex or face, the shape
    /// operator S (the change of the unit normal along the surface, dn = S dp) is fitted by least
    /// squares to the edges there and the normal changes along them, in the tangent plane; its
    /// eigenvalues are the curvatures (1/r on a sphere of radius r with outward normals) and its
    /// eigenvectors the directions. PMaxCurv goes with PDir1, PMinCurv with PDir2.
    /// </summary>
    public class CurvatureFlow
    {
        private Mesh mesh;
        private double[] vertexNormal;
        private double[] faceNormal;

        public double[] PMaxCurv, PMinCurv;
        public Vector3d[] PDir1, PDir2;
        public double[] PerFacePMaxCurv, PerFacePMinCurv;
        public Vector3d[] PerFacePDir1, PerFacePDir2;

        public CurvatureFlow(Mesh mesh)
        {
            this.mesh = mesh;
        }

        /// <summary>
        /// Takes the normals of the current positions (Mesh.ComputeNormals): face normals by
        /// winding, vertex normals as the area-weighted mean of their faces'.
        /// </summary>
        public void Initialize()
        {
            mesh.ComputeNormals();
            faceNormal = (double[])mesh.FaceNormal.Clone();
            vertexNormal = (double[])mesh.VertexNormal.Clone();
        }

        public void ObtainPerVertexPCurAndDirs()
        {
            int n = mesh.VertexCount;
            PMaxCurv = new double[n];
            PMinCurv = new double[n];
            PDir1 = new Vector3d[n];
            PDir2 = new Vector3d[n];
            for (int v = 0; v < n; v++)
                ObtainCurvDirAt(v, ref PDir1[v], ref PDir2[v], ref PMaxCurv[v], ref PMinCurv[v]);
        }

        public void ObtainPerFacePCurAndDirs()
        {
            int m = mesh.FaceCount;
            PerFacePMaxCurv = new double[m];
            PerFacePMinCurv = new double[m];
            PerFacePDir1 = new Vector3d[m];
            PerFacePDir2 = new Vector3d[m];
            for (int f = 0; f < m; f++)
            {
                List<int> from = new List<int>(), to = new List<int>();
                for (int k = 0; k < 3; k++)
                {
                    from.Add(mesh.FaceIndex[f * 3 + k]);
                    to.Add(mesh.FaceIndex[f * 3 + (k + 1) % 3]);
                }
                Fit(new Vector3d(faceNormal, f * 3), from, to, ref PerFacePDir1[f], ref PerFacePDir2[f],
                    ref PerFacePMaxCurv[f], ref PerFacePMinCurv[f]);
            }
        }

        /// <summary>
        /// Curvatures and directions at vertex v, from the edges to its one-ring.
        /// </summary>
        public void ObtainCurvDirAt(int v, ref Vector3d dir1, ref Vector3d dir2, ref double kMax, ref double kMin)
        {
            List<int> from = new List<int>(), to = new List<int>();
            foreach (int u in mesh.AdjVV[v])
            {
                from.Add(v);
                to.Add(u);
            }
            Fit(new Vector3d(vertexNormal, v * 3), from, to, ref dir1, ref dir2, ref kMax, ref kMin);
        }

        /// <summary>
        /// Fits the symmetric S = [a b; b c] in a tangent frame (t1, t2) of normal to the edges
        /// from[k] -> to[k]: S (e·t1, e·t2) ≈ (dn·t1, dn·t2).
        /// </summary>
        private void Fit(Vector3d normal, List<int> from, List<int> to, ref Vector3d dir1, ref Vector3d dir2,
            ref double kMax, ref double kMin)
        {
            Vector3d t1 = Math.Abs(normal.x) < Math.Abs(normal.y)
                ? new Vector3d(0, -normal.z, normal.y) : new Vector3d(normal.z, 0, -normal.x);
            t1 = t1.Normalize();
            Vector3d t2 = normal.Cross(t1);

            // Normal equations m (a, b, c) = r of the 3 unknowns.
            Matrix3d m = new Matrix3d();
            Vector3d r = new Vector3d();
            for (int k = 0; k < from.Count; k++)
            {
                Vector3d e = Position(to[k]) - Position(from[k]);
                Vector3d dn = new Vector3d(vertexNormal, to[k] * 3) - new Vector3d(vertexNormal, from[k] * 3);
                double eu = e.Dot(t1), ev = e.Dot(t2);
                // Rows (eu, ev, 0) -> dn·t1 and (0, eu, ev) -> dn·t2.
                AddRow(m, ref r, new Vector3d(eu, ev, 0), dn.Dot(t1));
                AddRow(m, ref r, new Vector3d(0, eu, ev), dn.Dot(t2));
            }
            Vector3d abc = m.InverseSVD() * r;
            double a = abc.x, b = abc.y, c = abc.z;

            double mean = (a + c) / 2;
            double radius = Math.Sqrt((a - c) * (a - c) / 4 + b * b);
            kMax = mean + radius;
            kMin = mean - radius;
            // The eigenvector of kMax is at angle theta in the (t1, t2) frame.
            double theta = 0.5 * Math.Atan2(2 * b, a - c);
            dir1 = t1 * Math.Cos(theta) + t2 * Math.Sin(theta);
            dir2 = normal.Cross(dir1);
        }

        private static void AddRow(Matrix3d m, ref Vector3d r, Vector3d row, double target)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] += row[i] * row[j];
            r += row * target;
        }

        private Vector3d Position(int v)
        {
            return new Vector3d(mesh.VertexPos, v * 3);
        }
    }
}
