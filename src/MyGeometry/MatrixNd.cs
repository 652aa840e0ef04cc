/*
 * Holds a dense rows x cols matrix used to collect 3D vectors as columns, multiply and transpose
 * them, then cut the result back to a Matrix3d. Nothing checks that sizes agree: Mul assumes that
 * b has cols rows.
 */
namespace MyGeometry
{
    /// <summary>
    /// A dense rows x cols matrix, zero-filled.
    /// </summary>
    public class MatrixNd
    {
        private int rows, cols;
        private double[,] e;

        public MatrixNd(int rows, int cols)
        {
            this.rows = rows;
            this.cols = cols;
            e = new double[rows, cols];
        }

        /// <summary>
        /// A 3 x n matrix with the vectors as columns.
        /// </summary>
        public MatrixNd(Vector3d[] columns) : this(3, columns.Length)
        {
            for (int c = 0; c < cols; c++)
                for (int r = 0; r < 3; r++)
                    e[r, c] = columns[c][r];
        }

        public double this[int r, int c]
        {
            get { return e[r, c]; }
            set { e[r, c] = value; }
        }

        public MatrixNd Mul(MatrixNd b)
        {
            MatrixNd m = new MatrixNd(rows, b.cols);
            for (int r = 0; r < rows; r++)
                for (int k = 0; k < cols; k++)
                    for (int c = 0; c < b.cols; c++)
                        m.e[r, c] += e[r, k] * b.e[k, c];
            return m;
        }

        public MatrixNd Transpose()
        {
            MatrixNd m = new MatrixNd(cols, rows);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    m.e[c, r] = e[r, c];
            return m;
        }

        /// <summary>
        /// The top-left 3 x 3 block.
        /// </summary>
        public Matrix3d ToMatrix3D()
        {
            // Fewer than 3 rows or columns makes this read throw IndexOutOfRangeException; any
            // further rows or columns are dropped.
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = e[r, c];
            return m;
        }
    }
}
