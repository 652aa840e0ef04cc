// Replacement for MyCholmodSolver, the maker's managed wrapper of CHOLMOD: the members the program
// calls, doing the real work through the CSparse package. A is rows x cols; by default the system
// is solved in the least-squares sense, (AᵀA) x = Aᵀb, with the factor of AᵀA.
using System;
using System.Collections.Generic;
using CSparse;
using CSparse.Double.Factorization;
using CSparse.Factorization;
using CSparse.Storage;

namespace MyCholmodSolver
{
    public class CholmodSolver
    {
        private int rows, cols, nrhs;
        private bool leastSquares;
        private bool useLLt;
        private Dictionary<long, double> entriesA = new Dictionary<long, double>();
        private Dictionary<long, double> entriesC = new Dictionary<long, double>();
        private int rowsC, colsC;
        private double[] B;
        private CompressedColumnStorage<double> A;
        private CompressedColumnStorage<double> normal;
        private ISolver<double> factor;

        public void InitializeMatrixA(int rows, int cols)
        {
            InitializeMatrixA(rows, cols, true);
        }

        /// <summary>
        /// With leastSquares false, A must be square and A x = b is solved directly.
        /// </summary>
        public void InitializeMatrixA(int rows, int cols, bool leastSquares)
        {
            this.rows = rows;
            this.cols = cols;
            this.leastSquares = leastSquares;
            entriesA.Clear();
        }

        public void Add_Coef(int i, int j, double value)
        {
            double old;
            entriesA.TryGetValue((long)i * cols + j, out old);
            entriesA[(long)i * cols + j] = old + value;
        }

        public void Set_Coef(int i, int j, double value)
        {
            entriesA[(long)i * cols + j] = value;
        }

        /// <summary>
        /// Copies rows x nrhs values; entry (i, j) is b[nrhs * i + j].
        /// </summary>
        public unsafe void InitializeMatrixB(double* b, int rows, int nrhs)
        {
            this.nrhs = nrhs;
            B = new double[rows * nrhs];
            for (int i = 0; i < B.Length; i++)
                B[i] = b[i];
        }

        public void SetCoef_B(int i, int j, double value)
        {
            B[nrhs * i + j] = value;
        }

        public void InitializeSolver()
        {
            UpdateAT();
        }

        /// <summary>
        /// 0 for an LDLᵀ factor (the default), 1 for LLᵀ.
        /// </summary>
        public void SetFinalPack(int pack)
        {
            useLLt = pack == 1;
        }

        public void Factorize()
        {
            normal = leastSquares ? A.Transpose().Multiply(A) : A;
            factor = Factor(normal);
        }

        /// <summary>
        /// Rebuilds A from its coefficients after Add_Coef or Set_Coef changed it.
        /// </summary>
        public void UpdateAT()
        {
            A = Build(rows, cols, entriesA);
        }

        /// <summary>
        /// Solves every right-hand side into x (entry (i, j) at x[nrhs * i + j]). With bIsAtb the
        /// stored B is already Aᵀb, with cols entries per column.
        /// </summary>
        public unsafe void Linear_Solve(double* x, bool bIsAtb)
        {
            int length = bIsAtb || !leastSquares ? cols : rows;
            double[] b = new double[length];
            double[] rhs = new double[cols];
            double[] result = new double[cols];
            for (int j = 0; j < nrhs; j++)
            {
                for (int i = 0; i < length; i++)
                    b[i] = B[nrhs * i + j];
                if (bIsAtb || !leastSquares)
                    Array.Copy(b, rhs, cols);
                else
                    A.TransposeMultiply(b, rhs);
                factor.Solve(rhs, result);
                for (int i = 0; i < cols; i++)
                    x[nrhs * i + j] = result[i];
            }
        }

        public void InitializeMatrixC(int rows, int cols)
        {
            rowsC = rows;
            colsC = cols;
            entriesC.Clear();
        }

        public void AddCoef_C(int i, int j, double value)
        {
            double old;
            entriesC.TryGetValue((long)i * colsC + j, out old);
            entriesC[(long)i * colsC + j] = old + value;
        }

        /// <summary>
        /// Adds C Cᵀ to the factored matrix (update) or subtracts it (downdate) and refactors.
        /// Returns false, keeping the previous factor, when the result cannot be factored.
        /// </summary>
        public bool UpdateFactorization(bool update)
        {
            if (normal == null)
                return false;
            CompressedColumnStorage<double> C = Build(rowsC, colsC, entriesC);
            CompressedColumnStorage<double> product = C.Multiply(C.Transpose());
            if (!update)
                for (int k = 0; k < product.Values.Length; k++)
                    product.Values[k] = -product.Values[k];
            CompressedColumnStorage<double> changed = normal.Add(product);
            try
            {
                factor = Factor(changed);
            }
            catch (Exception)
            {
                return false;
            }
            normal = changed;
            return true;
        }

        public void Release()
        {
            entriesA.Clear();
            entriesC.Clear();
            A = normal = null;
            factor = null;
            B = null;
        }

        private ISolver<double> Factor(CompressedColumnStorage<double> M)
        {
            if (useLLt)
                return SparseCholesky.Create(M, ColumnOrdering.MinimumDegreeAtPlusA);
            return SparseLDL.Create(M, ColumnOrdering.MinimumDegreeAtPlusA);
        }

        private static CompressedColumnStorage<double> Build(int rows, int cols, Dictionary<long, double> entries)
        {
            CoordinateStorage<double> coo = new CoordinateStorage<double>(rows, cols, Math.Max(1, entries.Count));
            foreach (KeyValuePair<long, double> e in entries)
                coo.At((int)(e.Key / cols), (int)(e.Key % cols), e.Value);
            return CompressedColumnStorage<double>.OfIndexed(coo);
        }
    }
}
