/*
 * Pairs up anchor points across a list of meshes by comparing skeleton-based descriptors. Match
 * builds and runs a Skeletonizer for each mesh, then HungarianMatch reads every mesh's anchor
 * descriptors and compares mesh 0 with each other mesh in turn. Each anchor-to-anchor cost is
 * itself a small assignment problem, which Similarity solves over the anchors' distributions with
 * skip and padding costs. The outer pairing is then solved by the Munkres solver on a square cost
 * matrix, and matched anchors get the same colour index, taken from mesh 0.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Generic;

namespace IsolineEditing
{
    [TypeConverter(typeof(DeformerConverter))]
    public class SkeletonAnchorMatcher : Matcher
    {
        int dimension = 10;
        /// <summary>
        /// Indexed as mesh, anchor, distribution, bin; the last bin of each distribution is treated
        /// as a path length by MeasureDifference.
        /// </summary>
        double[][][][] desMatrix = null;
        /// <summary>
        /// Scales only the last-bin term in MeasureDifference.
        /// </summary>
        double pathLengthWeight = 0.9;

        /// <summary>
        /// Cost of matching two anchors, where each row of S and T is one distribution; lower means
        /// more alike. It assigns each S row to a T row or to a skip column, and returns the mean
        /// squared cost of the chosen cells per S row.
        /// </summary>
        private double Similarity(double[][] S, double[][] T)
        {
            int m = S.Length;
            int n = T.Length;
           //Construct an augmented matrix, with extra column as the skip cost and extra
            //rows as arbitrary cost; S rows beyond n + 1 get a skip column each
            int size = Math.Max(m, n + 1);
            // For example m = 3, n = 2 gives size 3, with column 2 as the only skip column and no
            // padding rows; m = 2, n = 4 gives size 5, one skip column and three padding rows.
            // Since size is at least n + 1, there is always at least one skip column.
            double[,] augmatrix = new double[size, size];

            //Calculate skip cost
            double[] t = new double[m];
            // Padding-row cost, built from the real S-to-T costs as they are filled in; after each
            // row the running total is divided by n.
            double arbCost = 0.0;
            for (int i = 0; i < m; i++)
            {
                double[] sDistri = S[i];
                // Starts at MaxValue so the first real cost replaces it; t[i] ends as the cost of
                // the closest T distribution to S row i.
                double mSim = Double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    double[] tDistri = T[j];
                    augmatrix[i, j] = MeasureDifference(sDistri, tDistri);
                    arbCost += augmatrix[i, j];

                    if (mSim > augmatrix[i, j])
                        mSim = augmatrix[i, j];
                }

                arbCost = arbCost / n;
                t[i] = mSim;
            }

            // Because the skip cost comes from the rows' best matches, a row whose best real match
            // costs more than is typical tends to take the skip column instead.
            double skipCost = SkipCost(t);

            //Assign skip cost
            for (int i = 0; i < m; i++)
            {
                for (int j = n; j < size; j++)
                    augmatrix[i, j] = skipCost;
            }

            //Assign arbitrary cost
            for (int i = m; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    augmatrix[i, j] = arbCost;
                }
            }

            // The solver changes graph in place, so augmatrix is kept to read back the real costs
            // of the chosen cells.
            double[,] graph = augmatrix.Clone() as double[,];
            Munkres munkSolver = new Munkres();
            munkSolver.solve(ref graph, size, size);

            double dist = 0;
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    // A zero left in the solved graph is read as a chosen pair; only rows of S are
                    // summed, so padding rows add nothing.
                    if (graph[i, j] == 0.0)
                        dist += augmatrix[i, j] * augmatrix[i, j];
                }
            }

            // Dividing by m keeps costs comparable between anchors with different numbers of
            // distributions.
            return dist / m;
        }

        //mesaure the difference using chi-square distance
        private double MeasureDifference(double[] s, double[] t)
        {
            int n = s.Length;
            if (n != t.Length)
                throw new System.ArgumentException();

            double dist = 0;
            // Stops before the last bin, which is added below with its own weight.
            for (int i = 0; i < n - 1; i++)
            {
                double diff = s[i] - t[i];
                // A bin empty in both adds nothing (0 / 0 would be NaN).
                if (s[i] + t[i] != 0)
                    dist += diff * diff / (s[i] + t[i]);
            }

            double diffPath = s[n - 1] - t[n - 1];
            // For example s = {1, 0, 2} and t = {0, 0, 4}: bin 0 gives 1 / 1 = 1, bin 1 is
            // skipped, the last bin adds 0.9 * 4 / 6 = 0.6, and the result is sqrt(1.6), about
            // 1.26.
            dist += pathLengthWeight * diffPath * diffPath / (s[n - 1] + t[n - 1]);


            return Math.Sqrt(dist);
        }

        //Use mean + deviation of the minimal distribution as the expected skip cost
        private double SkipCost(double[] distri)
        {
            int n = distri.Length;
            double mean = 0;
            double deviation = 0;
            double[] diff = new double[n];

            for (int i = 0; i < n; i++)
            {
                mean += distri[i];
            }

            mean = mean / n;

            for (int i = 0; i < n; i++)
            {
                diff[i] = distri[i] - mean;
                deviation += diff[i] * diff[i];
            }

            // Population deviation, divided by n. For t = {1, 3}: mean 2, deviation sqrt((1 + 1) /
            // 2) = 1, skip cost 3.
            deviation = Math.Sqrt(deviation / n);

            return mean + deviation;

        }

        private void HungarianMatch()
        {
            // Allocated only when null; Match resets it so its length follows the current mesh
            // count.
            if (desMatrix == null)
                desMatrix = new double[meshList.Count][][][];

            int index = 0;

            foreach (MeshRecord mesh in meshList)
            {
                // Needs the Skeletonizer set up by Match; dimension is passed on, so changing
                // Dimension rebuilds the descriptors.
                mesh.Skeletonizer.CreateDescriptor(dimension);
                desMatrix[index++] = mesh.Skeletonizer.Descriptor();
            }


            // Mesh 0 is the reference: every other mesh is paired against it alone, never against
            // each other.
            int m = desMatrix[0].Length;
            for (int i = 1; i < desMatrix.Length; i++)
            {
                int n = desMatrix[i].Length;

                // The cost matrix must be square, so the mesh with fewer anchors goes on the rows
                // and dummy rows pad it up to the larger count.
                if (m <= n)
                {
                    double[,] graph = new double[n, n];

                    double arbmean = 0;
                    for (int r = 0; r < m; r++)
                    {
                        for (int c = 0; c < n; c++)
                        {
                            graph[r, c] = Similarity(desMatrix[0][r], desMatrix[i][c]);
                            arbmean += graph[r, c];
                        }
                    }
                    // Mean of the m * n real costs; e.g. m = 2, n = 3 averages six costs and fills
                    // row 2 with that value, so a dummy row prefers no column.
                    arbmean /= m * n;

                    for (int r = m; r < n; r++)
                    {
                        for (int c = 0; c < n; c++)
                            graph[r, c] = arbmean;
                    }

                    Munkres munkSolver = new Munkres();
                    munkSolver.solve(ref graph, n, n);
                    // Each anchor of mesh 0 keeps its own index as its colour, and the anchor
                    // matched to it on mesh i takes that colour, so all meshes agree.
                    for (int r = 0; r < m; r++)
                    {
                        for (int c = 0; c < n; c++)
                        {
                            // Anchors of mesh i matched to dummy rows are not read back, so they
                            // get no colour from this pass.
                            if (graph[r, c] == 0)
                            {
                                meshList[0].Skeletonizer.AssignAnchorColor(r, r);
                                meshList[i].Skeletonizer.AssignAnchorColor(c, r);
                            }
                        }
                    }
                }
                else
                {
                    // Mirror of the branch above with mesh i on the rows; the colour still comes
                    // from the mesh 0 index, which is now the column c.
                    double[,] graph = new double[m, m];
                    double arbmean = 0;
                    for (int r = 0; r < n; r++)
                    {
                        for (int c = 0; c < m; c++)
                        {
                            graph[r, c] = Similarity(desMatrix[i][r], desMatrix[0][c]);
                            arbmean += graph[r, c];
                        }
                    }
                    arbmean /= m * n;

                    for (int r = n; r < m; r++)
                    {
                        for (int c = 0; c < m; c++)
                            graph[r, c] = arbmean;
                    }

                    Munkres munkSolver = new Munkres();
                    munkSolver.solve(ref graph, m, m);

                    for (int r = 0; r < n; r++)
                    {
                        for (int c = 0; c < m; c++)
                        {
                            if (graph[r, c] == 0)
                            {
                                meshList[i].Skeletonizer.AssignAnchorColor(r, c);
                                meshList[0].Skeletonizer.AssignAnchorColor(c, c);
                            }
                        }
                    }
                }

            }

        }

        public int Dimension
        {
            get { return dimension; }
            set
            {
                dimension = value;
                // Re-runs matching at once, so Match must have been called first to give each mesh
                // a Skeletonizer.
                HungarianMatch();
            }
        }

        public void Match()
        {
            // A fresh array on each call, so HungarianMatch never reuses one sized for an older
            // mesh list.
            desMatrix = new double[meshList.Count][][][];

            foreach (MeshRecord mesh in meshList)
            {
                Skeletonizer.Options op = new Skeletonizer.Options();
                // The weight shrinks as faces grow: an average face area of 0.01 gives 1 / (10 *
                // 0.1) = 1.0, and an area of 1 gives 0.1.
                op.LaplacianConstraintWeight = 1.0 / (10 * Math.Sqrt(mesh.Mesh.AverageFaceArea()));
                mesh.Skeletonizer = new Skeletonizer(mesh.Mesh, op);
                mesh.Skeletonizer.Process();
            }

            HungarianMatch();
        }

        public SkeletonAnchorMatcher(List<MeshRecord> list)
        {
            ObtainObjects(list); 
        }

        ~SkeletonAnchorMatcher()
        {
            Dispose();
        }
    }
}
