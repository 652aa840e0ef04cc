using System.Collections.Generic;

namespace MyGeometry
{
    /// <summary>
    /// A matrix in 0-based compressed columns: the entries of column j are RowIndex[k] and
    /// Values[k] for ColIndex[j] &lt;= k &lt; ColIndex[j + 1], rows ascending.
    /// </summary>
    public class CCSMatrix
    {
        private int rowSize, columnSize;
        public int[] ColIndex;
        public int[] RowIndex;
        public double[] Values;

        /// <summary>
        /// ColIndex has ColumnSize + 1 zeros; the caller fills it and assigns RowIndex and Values.
        /// </summary>
        public CCSMatrix(int rowSize, int columnSize)
        {
            this.rowSize = rowSize;
            this.columnSize = columnSize;
            ColIndex = new int[columnSize + 1];
        }

        public CCSMatrix(SparseMatrix matrix) : this(matrix.RowSize, matrix.ColumnSize)
        {
            List<int> rowIndex = new List<int>();
            List<double> values = new List<double>();
            for (int j = 0; j < columnSize; j++)
            {
                List<SparseMatrix.Element> column = new List<SparseMatrix.Element>(matrix.Columns[j]);
                column.Sort((a, b) => a.i.CompareTo(b.i));
                foreach (SparseMatrix.Element e in column)
                {
                    rowIndex.Add(e.i);
                    values.Add(e.value);
                }
                ColIndex[j + 1] = rowIndex.Count;
            }
            RowIndex = rowIndex.ToArray();
            Values = values.ToArray();
        }

        public int RowSize { get { return rowSize; } }
        public int ColumnSize { get { return columnSize; } }
        public int NumNonZero { get { return ColIndex[columnSize]; } }

        /// <summary>
        /// y = this * x. Only y[0 .. RowSize - 1] is written.
        /// </summary>
        public void Multiply(double[] x, double[] y)
        {
            for (int i = 0; i < rowSize; i++)
                y[i] = 0;
            for (int j = 0; j < columnSize; j++)
                for (int k = ColIndex[j]; k < ColIndex[j + 1]; k++)
                    y[RowIndex[k]] += Values[k] * x[j];
        }

        /// <summary>
        /// y = thisᵀ * x.
        /// </summary>
        public void PreMultiply(double[] x, double[] y)
        {
            for (int j = 0; j < columnSize; j++)
            {
                double sum = 0;
                for (int k = ColIndex[j]; k < ColIndex[j + 1]; k++)
                    sum += Values[k] * x[RowIndex[k]];
                y[j] = sum;
            }
        }

        /// <summary>
        /// The lower triangle (diagonal included) of thisᵀ * this, as the Cholesky solver takes it.
        /// </summary>
        public CCSMatrix MultiplyATA()
        {
            // Entry (r, c) of the product sums A[k, r] * A[k, c] over the rows k of column c; the
            // rows are gathered once, each holding its (column, value) pairs in column order.
            List<int>[] rowColumns = new List<int>[rowSize];
            List<double>[] rowValues = new List<double>[rowSize];
            for (int i = 0; i < rowSize; i++)
            {
                rowColumns[i] = new List<int>();
                rowValues[i] = new List<double>();
            }
            for (int j = 0; j < columnSize; j++)
            {
                for (int k = ColIndex[j]; k < ColIndex[j + 1]; k++)
                {
                    rowColumns[RowIndex[k]].Add(j);
                    rowValues[RowIndex[k]].Add(Values[k]);
                }
            }

            CCSMatrix ata = new CCSMatrix(columnSize, columnSize);
            List<int> rowIndex = new List<int>();
            List<double> values = new List<double>();
            double[] sum = new double[columnSize];
            bool[] touched = new bool[columnSize];
            List<int> used = new List<int>();
            for (int c = 0; c < columnSize; c++)
            {
                for (int k = ColIndex[c]; k < ColIndex[c + 1]; k++)
                {
                    int row = RowIndex[k];
                    for (int t = 0; t < rowColumns[row].Count; t++)
                    {
                        int r = rowColumns[row][t];
                        if (r < c)
                            continue;
                        sum[r] += Values[k] * rowValues[row][t];
                        if (!touched[r])
                        {
                            touched[r] = true;
                            used.Add(r);
                        }
                    }
                }
                used.Sort();
                foreach (int r in used)
                {
                    if (sum[r] != 0)
                    {
                        rowIndex.Add(r);
                        values.Add(sum[r]);
                    }
                    sum[r] = 0;
                    touched[r] = false;
                }
                used.Clear();
                ata.ColIndex[c + 1] = rowIndex.Count;
            }
            ata.RowIndex = rowIndex.ToArray();
            ata.Values = values.ToArray();
            return ata;
        }
    }
}
