/*
 * Dense 3 x 3 double arithmetic with entries held as e[row, column]: construction from column
 * vectors, sums, products with matrices, vectors and scalars, transpose, and three routes to an
 * inverse. Inverse works by cofactors and the determinant, while InverseSVD and SVDSingularMat
 * pass the entries to the SVD from Math.NET. OrthogonalFactor chains Inverse, Transpose, + and
 * scalar * in a fixed-point loop, so it behaves as Inverse does on singular input. Each operator
 * and method writes its result into a fresh matrix; only the constructors and the indexer setter
 * write into an existing one.
 */
using System;
using MathNet.Numerics.LinearAlgebra;

namespace MyGeometry
{
    /// <summary>
    /// A 3 x 3 matrix; new Matrix3d() is zero.
    /// </summary>
    public class Matrix3d
    {
        private double[,] e = new double[3, 3];

        public Matrix3d()
        {
        }

        /// <summary>
        /// a, b and c become the columns.
        /// </summary>
        public Matrix3d(Vector3d a, Vector3d b, Vector3d c)
        {
            // Vector a fills column 0 from top to bottom, so row 0 reads a.x, b.x, c.x; for a =
            // (1, 2, 3) the first column is 1, 2, 3.
            for (int r = 0; r < 3; r++)
            {
                e[r, 0] = a[r];
                e[r, 1] = b[r];
                e[r, 2] = c[r];
            }
        }

        public double this[int r, int c]
        {
            get { return e[r, c]; }
            set { e[r, c] = value; }
        }

        public static Matrix3d IdentityMatrix()
        {
            Matrix3d m = new Matrix3d();
            m[0, 0] = m[1, 1] = m[2, 2] = 1;
            return m;
        }

        public static Matrix3d operator +(Matrix3d a, Matrix3d b)
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = a[r, c] + b[r, c];
            return m;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c];
            return m;
        }

        public static Vector3d operator *(Matrix3d a, Vector3d v)
        {
            // v is treated as a column, so a * (1, 0, 0) yields column 0 of a.
            return new Vector3d(a[0, 0] * v.x + a[0, 1] * v.y + a[0, 2] * v.z,
                a[1, 0] * v.x + a[1, 1] * v.y + a[1, 2] * v.z,
                a[2, 0] * v.x + a[2, 1] * v.y + a[2, 2] * v.z);
        }

        public static Matrix3d operator *(Matrix3d a, double s)
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = a[r, c] * s;
            return m;
        }

        public Matrix3d Transpose()
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = e[c, r];
            return m;
        }

        /// <summary>
        /// The adjugate over the determinant; a singular matrix gives infinite or NaN entries.
        /// </summary>
        public Matrix3d Inverse()
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Row indices come from c and column indices from r, which transposes the
                    // cofactors into the adjugate, and taking the other two indices cyclically
                    // supplies the checkerboard sign. For r = 0, c = 1 this uses rows 2, 0 and
                    // columns 1, 2: e[2,1]e[0,2] - e[2,2]e[0,1], the cofactor of entry (1, 0).
                    int r1 = (c + 1) % 3, r2 = (c + 2) % 3, c1 = (r + 1) % 3, c2 = (r + 2) % 3;
                    m[r, c] = e[r1, c1] * e[r2, c2] - e[r1, c2] * e[r2, c1];
                }
            }
            // Cofactor expansion along row 0, because m[k, 0] holds the cofactor of e[0, k].
            double det = e[0, 0] * m[0, 0] + e[0, 1] * m[1, 0] + e[0, 2] * m[2, 0];
            return m * (1.0 / det);
        }

        /// <summary>
        /// The pseudo-inverse by SVD: singular values below 1e-6 of the largest count as zero.
        /// </summary>
        public Matrix3d InverseSVD()
        {
            // Svd(true) also computes U and VT, which the sum below needs; Math.NET returns the
            // singular values largest first, so s[0] is the largest.
            var svd = Matrix<double>.Build.DenseOfArray(e).Svd(true);
            double[] s = svd.S.ToArray();
            Matrix3d m = new Matrix3d();
            for (int k = 0; k < 3; k++)
            {
                // If s[0] is 0, every k is skipped and the zero matrix comes back. For diag(2, 1,
                // 1e-9) the third value falls under 2e-6, so the result is diag(0.5, 1, 0).
                if (s[k] <= s[0] * 1e-6)
                    continue;
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        m[r, c] += svd.VT[k, r] * svd.U[c, k] / s[k];
            }
            return m;
        }

        /// <summary>
        /// The singular values, largest first, at indices 1, 2 and 3 of the array.
        /// </summary>
        public double[] SVDSingularMat()
        {
            double[] s = Matrix<double>.Build.DenseOfArray(e).Svd(false).S.ToArray();
            // Slot 0 holds 0 and carries no meaning. Svd(false) skips the singular vectors,
            // because only S is read.
            return new double[] { 0, s[0], s[1], s[2] };
        }

        /// <summary>
        /// The orthogonal factor of the polar decomposition, by the iteration Q = (Q + Q⁻ᵀ) / 2
        /// until no entry changes by more than eps.
        /// </summary>
        public Matrix3d OrthogonalFactor(double eps)
        {
            Matrix3d q = this;
            // The loop stops after 100 rounds and returns the last iterate, whether or not it
            // converged. For q = 2I the iterates are 1.25I, then 1.025I, approaching I.
            for (int iter = 0; iter < 100; iter++)
            {
                Matrix3d next = (q + q.Inverse().Transpose()) * 0.5;
                double change = 0;
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        change = Math.Max(change, Math.Abs(next[r, c] - q[r, c]));
                q = next;
                // Written as !(change > eps) so that a NaN change also ends the loop, since
                // Math.Max propagates NaN once an iterate turns singular and Inverse produces NaN.
                if (!(change > eps))
                    break;
            }
            return q;
        }
    }
}
