using System;
using MathNet.Numerics.LinearAlgebra;

namespace IsolineEditing
{
    /// <summary>
    /// Radial-basis interpolation of scattered values over 2D points: a thin-plate spline
    /// r² log r with an affine part, passing through every point added.
    /// </summary>
    public class RBF
    {
        private double[] u, v, value;
        private int count = 0;
        private Vector<double> weights;

        public RBF(int n)
        {
            u = new double[n];
            v = new double[n];
            value = new double[n];
        }

        public void AddPoint(double u, double v, double value)
        {
            this.u[count] = u;
            this.v[count] = v;
            this.value[count] = value;
            count++;
        }

        /// <summary>
        /// Solves for the kernel weights and the affine part; the system is solved in the
        /// least-squares sense, so collinear points still give a fit.
        /// </summary>
        public void Fitting()
        {
            int n = count + 3;
            Matrix<double> a = Matrix<double>.Build.Dense(n, n);
            Vector<double> b = Vector<double>.Build.Dense(n);
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                    a[i, j] = Kernel(u[i] - u[j], v[i] - v[j]);
                a[i, count] = a[count, i] = 1;
                a[i, count + 1] = a[count + 1, i] = u[i];
                a[i, count + 2] = a[count + 2, i] = v[i];
                b[i] = value[i];
            }
            weights = a.Svd(true).Solve(b);
        }

        /// <summary>
        /// The fitted function at (u, v).
        /// </summary>
        public double DEva(double u, double v)
        {
            double sum = weights[count] + weights[count + 1] * u + weights[count + 2] * v;
            for (int i = 0; i < count; i++)
                sum += weights[i] * Kernel(u - this.u[i], v - this.v[i]);
            return sum;
        }

        private static double Kernel(double du, double dv)
        {
            double r2 = du * du + dv * dv;
            return r2 == 0 ? 0 : 0.5 * r2 * Math.Log(r2);
        }
    }
}
