/*
 * Checks the geometry library directly, without the form: reading and writing OBJ text, adjacency
 * and normals on a closed octahedron, the 3×3 matrix inverse, pseudo-inverse, singular values and
 * orthogonal factor, the sparse row matrix and the compressed-column matrix against dense
 * products, and the insertion-ordered Set. Each expected value comes from small fixed inputs whose
 * numbers are worked out in the comments.
 */
using System;
using System.IO;
using System.Text;
using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Parses OBJ text held in memory, the same way the Mesh constructor reads a file.
        /// </summary>
        private static Mesh Read(string obj)
        {
            return new Mesh(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(obj))));
        }

        /// <summary>
        /// An octahedron: six vertices on the axes, eight faces wound outwards.
        /// </summary>
        private const string Octahedron = "# octahedron\nv 1 0 0\nv -1 0 0\nv 0 1 0\nv 0 -1 0\nv 0 0 1\nv 0 0 -1\n" +
            "vn 0 0 1\nf 1/1/1 3/1/1 5/1/1\nf 3 2 5\nf 2 4 5\nf 4 1 5\nf 3 1 6\nf 2 3 6\nf 4 2 6\nf 1 4 6\n";

        [Fact]
        public void ObjReadThenWriteGivesTheSameMesh()
        {
            Mesh mesh = Read(Octahedron);
            // The comment line and the vn line add no vertex or face: six v lines and eight f
            // lines.
            Assert.Equal(6, mesh.VertexCount);
            Assert.Equal(8, mesh.FaceCount);
            // The first face is written with the v/vt/vn syntax. Only the number before the first
            // slash is kept, and it is shifted from 1-based to 0-based, so "1 3 5" becomes 0, 2,
            // 4.
            Assert.Equal(new[] { 0, 2, 4 }, new[] { mesh.FaceIndex[0], mesh.FaceIndex[1], mesh.FaceIndex[2] });

            MemoryStream stream = new MemoryStream();
            // Disposing the writer flushes it and closes the MemoryStream. ToArray still works on
            // a closed MemoryStream, so the written text can be read back.
            using (StreamWriter sw = new StreamWriter(stream))
                mesh.Write(sw);
            Mesh again = Read(Encoding.ASCII.GetString(stream.ToArray()));
            Assert.Equal(mesh.VertexPos, again.VertexPos);
            Assert.Equal(mesh.FaceIndex, again.FaceIndex);
        }

        [Fact]
        public void AdjacencyAndNormalsOfAClosedMesh()
        {
            Mesh mesh = Read(Octahedron);
            for (int f = 0; f < mesh.FaceCount; f++)
            {
                // On a closed triangle mesh every face has exactly three edge neighbours.
                Assert.Equal(3, mesh.AdjFF[f].Length);
                // Each edge neighbour shares exactly two vertices with f.
                foreach (int g in mesh.AdjFF[f])
                {
                    int shared = 0;
                    for (int k = 0; k < 3; k++)
                        if (mesh.IsContainVertex(g, mesh.FaceIndex[f * 3 + k]))
                            shared++;
                    Assert.Equal(2, shared);
                }
                // Outward unit normals: along the centroid on this symmetric shape.
                Vector3d n = new Vector3d(mesh.FaceNormal, f * 3);
                // For face 0, with corners (1,0,0), (0,1,0) and (0,0,1), the outward normal is
                // (1,1,1)/√3, the same direction as its centroid (1/3,1/3,1/3), so the dot product
                // is 1.
                Assert.Equal(1, n.Dot(mesh.ComputeDualPosition(f).Normalize()), 9);
            }
            for (int v = 0; v < mesh.VertexCount; v++)
            {
                // Each octahedron vertex lies in four faces and has four neighbours: all vertices
                // except itself and its opposite.
                Assert.Equal(4, mesh.AdjVF[v].Length);
                Assert.Equal(4, mesh.AdjVV[v].Length);
                foreach (int f in mesh.AdjVF[v])
                    Assert.True(mesh.IsContainVertex(f, v));
                Assert.DoesNotContain(v, mesh.AdjVV[v]);
                // The vertices are unit vectors, and by symmetry each vertex normal equals the
                // position, e.g. (1,0,0) for vertex 0.
                Assert.Equal(1, new Vector3d(mesh.VertexNormal, v * 3).Dot(new Vector3d(mesh.VertexPos, v * 3)), 9);
            }
            // Vertex 0 (x = 1) has every vertex but its opposite (x = -1) as neighbour.
            Assert.DoesNotContain(1, mesh.AdjVV[0]);
            // Face 0 is equilateral with side √2, so its area is (√3/4)·2 = √3/2.
            Assert.Equal(Math.Sqrt(3) / 2, mesh.ComputeFaceArea(0), 12);
        }

        [Fact]
        public void Matrix3dInversesAndPolarFactor()
        {
            // The three vectors are the columns: a[2,0] = 1 is the third entry of (2,0,1), and
            // a[0,1] = 1 is the first entry of (1,3,0). The rows are [2 1 0], [0 3 1], [1 0 4],
            // with determinant 2·12 + 1 = 25, so a is invertible.
            Matrix3d a = new Matrix3d(new Vector3d(2, 0, 1), new Vector3d(1, 3, 0), new Vector3d(0, 1, 4));
            Assert.Equal(1, a[2, 0]);
            Assert.Equal(1, a[0, 1]);
            AssertClose(Matrix3d.IdentityMatrix(), a * a.Inverse(), 1e-12);

            // Rank 2: the pseudo-inverse inverts the non-zero singular values only.
            Matrix3d d = new Matrix3d(new Vector3d(2, 0, 0), new Vector3d(0, 4, 0), new Vector3d(0, 0, 0));
            // d is diag(2, 4, 0), so its pseudo-inverse is diag(0.5, 0.25, 0).
            Matrix3d p = d.InverseSVD();
            Assert.Equal(0.5, p[0, 0], 12);
            Assert.Equal(0.25, p[1, 1], 12);
            Assert.Equal(0, p[2, 2], 12);
            double[] s = a.SVDSingularMat();
            // The singular values sit at positions 1 to 3, with position 0 unchecked. They must
            // come in descending order and all be positive, since det a is 25.
            Assert.Equal(4, s.Length);
            Assert.True(s[1] >= s[2] && s[2] >= s[3] && s[3] > 0);
            // On an invertible matrix the SVD inverse must also give the identity, checked to a
            // looser 1e-9.
            AssertClose(a * a.InverseSVD(), Matrix3d.IdentityMatrix(), 1e-9);

            // A rotation about z times a symmetric positive stretch: the orthogonal factor is the
            // rotation.
            double c = Math.Cos(0.7), n = Math.Sin(0.7);
            Matrix3d rotation = new Matrix3d(new Vector3d(c, n, 0), new Vector3d(-n, c, 0), new Vector3d(0, 0, 1));
            // The 2×2 block [[2, 0.3], [0.3, 1]] has trace 3 and determinant 1.91, and the third
            // diagonal entry is 0.5, so stretch is symmetric positive definite. rotation·stretch
            // is then a polar decomposition whose orthogonal factor is rotation.
            Matrix3d stretch = new Matrix3d(new Vector3d(2, 0.3, 0), new Vector3d(0.3, 1, 0), new Vector3d(0, 0, 0.5));
            AssertClose(rotation, (rotation * stretch).OrthogonalFactor(1e-10), 1e-8);

            // Despite its name, the result is the outer product u vᵀ: entry [1,2] is u1·v2 = 2·6,
            // and entry [2,0] is u2·v0 = 3·4.
            Matrix3d outer = new Vector3d(1, 2, 3).OuterCross(new Vector3d(4, 5, 6));
            Assert.Equal(2 * 6, outer[1, 2]);
            Assert.Equal(3 * 4, outer[2, 0]);
        }

        [Fact]
        public void CcsProductsMatchTheDenseProducts()
        {
            // dense is 4×3. The sparse matrix starts at 3×3 and gains row 3 through AddRow.
            double[,] dense = { { 1, 0, 2 }, { 0, 3, 0 }, { 4, 0, 5 }, { 0, 6, 7 } };
            SparseMatrix sparse = new SparseMatrix(3, 3);
            // Entries in scrambled order, one split in two and merged by AddValueTo.
            sparse.AddValueTo(2, 2, 5);
            sparse.AddValueTo(0, 2, 1);
            sparse.AddValueTo(2, 0, 4);
            sparse.AddValueTo(0, 0, 1);
            sparse.AddValueTo(1, 1, 3);
            sparse.AddValueTo(0, 2, 1);
            sparse.AddRow();
            sparse.AddElement(3, 2, 7);
            sparse.AddElement(3, 1, 6);
            // Row 3's entries were added with column 2 before column 1. After sorting, the first
            // one is column 1. The two halves of (0,2) were summed by AddValueTo into 2.
            sparse.SortElement();
            Assert.Equal(1, sparse.Rows[3][0].j);
            Assert.Equal(2, sparse.FindElement(0, 2).value);

            // The seven non-zeros of dense are the values 1 to 7.
            CCSMatrix ccs = new CCSMatrix(sparse);
            Assert.Equal(7, ccs.NumNonZero);
            double[] x = { 1, -2, 3 };
            // y has an extra fifth slot holding 99, which Multiply must leave alone because A has
            // only four rows.
            double[] y = { 0, 0, 0, 0, 99 };
            ccs.Multiply(x, y);
            for (int i = 0; i < 4; i++)
                Assert.Equal(dense[i, 0] * x[0] + dense[i, 1] * x[1] + dense[i, 2] * x[2], y[i]);
            Assert.Equal(99, y[4]);

            double[] z = { 1, 2, -1, 3 };
            double[] t = new double[3];
            // PreMultiply gives zᵀA, i.e. Aᵀz, of length 3.
            ccs.PreMultiply(z, t);
            for (int j = 0; j < 3; j++)
                Assert.Equal(dense[0, j] * z[0] + dense[1, j] * z[1] + dense[2, j] * z[2] + dense[3, j] * z[3], t[j]);

            // The lower triangle of AᵀA, rows ascending in each column.
            CCSMatrix ata = ccs.MultiplyATA();
            double[,] expected = new double[3, 3];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c <= r; c++)
                    for (int k = 0; k < 4; k++)
                        expected[r, c] += dense[k, r] * dense[k, c];
            double[,] got = new double[3, 3];
            for (int c = 0; c < 3; c++)
            {
                for (int k = ata.ColIndex[c]; k < ata.ColIndex[c + 1]; k++)
                {
                    Assert.True(ata.RowIndex[k] >= c);
                    Assert.True(k == ata.ColIndex[c] || ata.RowIndex[k] > ata.RowIndex[k - 1]);
                    got[ata.RowIndex[k], c] = ata.Values[k];
                }
            }
            Assert.Equal(expected, got);
        }

        [Fact]
        public void SparseMatrixUnifiesRepeatedEntries()
        {
            // The two entries at (0,1), 2 and 3, must merge into 5, so y[0] = 1·1 + 5·10 = 51.
            SparseMatrix m = new SparseMatrix(2, 2);
            m.AddElement(0, 1, 2);
            m.AddElement(0, 0, 1);
            m.AddElement(0, 1, 3);
            m.SortElement();
            m.UnifyMatrix();
            Assert.Equal(2, m.Rows[0].Count);
            Assert.Single(m.Columns[1]);
            double[] y = new double[2];
            m.Multiply(new double[] { 1, 10 }, y);
            Assert.Equal(51, y[0]);
        }

        [Fact]
        public void SetKeepsFirstInsertionOrder()
        {
            // Duplicate adds are ignored, and each value keeps the place of its first insertion.
            Set<int> set = new Set<int>();
            foreach (int i in new[] { 5, 2, 5, 9, 2 })
                set.Add(i);
            Assert.Equal(new[] { 5, 2, 9 }, set.ToArray());
            Assert.Equal(3, set.Count);
        }

        /// <summary>
        /// Compares entry by entry against an absolute tolerance, and names the first failing entry
        /// in the message.
        /// </summary>
        private static void AssertClose(Matrix3d expected, Matrix3d actual, double tolerance)
        {
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    Assert.True(Math.Abs(expected[r, c] - actual[r, c]) < tolerance, "entry " + r + "," + c + ": " + actual[r, c]);
        }
    }
}
