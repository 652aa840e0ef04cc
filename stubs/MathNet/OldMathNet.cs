// Stand-in for the old, non-generic Math.NET API that Smoother is written against (Matrix.Create,
// EigenvalueDecomposition, Vector, NormalDistribution). No registry serves it; the work is handed
// to MathNet.Numerics 5.
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace MathNet.Numerics.LinearAlgebra
{
    public class Matrix
    {
        private readonly Matrix<double> values;

        internal Matrix(Matrix<double> values)
        {
            this.values = values;
        }

        public static Matrix Create(double[,] a)
        {
            return new Matrix(Matrix<double>.Build.DenseOfArray(a));
        }

        public double this[int row, int col]
        {
            get { return values[row, col]; }
        }

        public EigenvalueDecomposition EigenvalueDecomposition
        {
            get { return new EigenvalueDecomposition(values.Evd()); }
        }
    }

    public class Vector
    {
        private readonly Vector<double> values;

        internal Vector(Vector<double> values)
        {
            this.values = values;
        }

        public double this[int i]
        {
            get { return values[i]; }
        }
    }

    public class EigenvalueDecomposition
    {
        private readonly Evd<double> evd;

        internal EigenvalueDecomposition(Evd<double> evd)
        {
            this.evd = evd;
        }

        /// <summary>
        /// Eigenvectors as columns, in the order of RealEigenvalues.
        /// </summary>
        public Matrix EigenVectors
        {
            get { return new Matrix(evd.EigenVectors); }
        }

        public Vector RealEigenvalues
        {
            get { return new Vector(evd.EigenValues.Map(c => c.Real)); }
        }
    }
}

namespace MathNet.Numerics.Distributions
{
    public class NormalDistribution
    {
        private readonly Normal normal;

        public NormalDistribution(double mean, double stdev)
        {
            normal = new Normal(mean, stdev);
        }

        public double NextDouble()
        {
            return normal.Sample();
        }
    }
}
