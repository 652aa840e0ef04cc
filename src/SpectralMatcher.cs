/*
 * Pairs up anchor points across a list of meshes using spectral descriptors, one vector per
 * anchor. Match builds and runs a Skeletonizer for each mesh, then HungarianMatch asks each for
 * descriptors built with Dimension. It compares mesh 0 with every other mesh by Euclidean distance
 * and solves the pairing with the Munkres solver on a square cost matrix, giving matched anchors
 * the same colour index, taken from mesh 0. Setting Dimension re-runs only the matching, on the
 * Skeletonizers made by Match.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace IsolineEditing
{
    [TypeConverter(typeof(DeformerConverter))]
    public class SpectralMatcher : Matcher
    {

        /// <summary>
        /// Indexed as mesh, anchor, vector entry.
        /// </summary>
        double[][][] desMatrix = null;
        int dimension = 1;
       
        /// <summary>
        /// Euclidean distance between two descriptor vectors of equal length; for S = {1, 2} and T
        /// = {4, 6}, the differences 3 and 4 give 5.
        /// </summary>
        private double Similarity(double[] S, double[] T)
        {
            if (S.Length != T.Length)
                throw new System.ArgumentException();

            int n = T.Length;
            double dist = 0;

            for (int i = 0; i < n; i++)
            {
                double diff = S[i] - T[i];
                dist += diff * diff;
            }

            return Math.Sqrt(dist);
        }

        public int Dimension {
            get { return dimension; }
            // Re-runs matching straight away, which needs the Skeletonizers set by Match.
            set { dimension = value; HungarianMatch(); }
        }

        private void HungarianMatch()
        {
            if(desMatrix == null)
                desMatrix = new double[meshList.Count][][];

            int index = 0;
            foreach (MeshRecord mesh in meshList)
            {
                desMatrix[index++] = mesh.Skeletonizer.SpectraDescriptor(dimension);
            }


            // Mesh 0 is the reference every other mesh is paired against.
            int m = desMatrix[0].Length;
            for (int i = 1; i < desMatrix.Length; i++)
            {
                int n = desMatrix[i].Length;

                // The solver needs a square matrix, so the side with fewer anchors goes on the
                // rows and dummy rows fill it up to the larger count.
                if (m <= n)
                {
                    double[,] graph = new double[n, n];
                   
                    double arbmean = 0;
                    for (int r = 0; r < m; r++)
                    {
                        for (int c = 0; c < n; c++)
                        {
                            graph[r, c] = Similarity(desMatrix[0][r], desMatrix[i][c]);
                            arbmean += graph[r,c];
                        }
                    }
                    // Dummy rows get the mean of the m * n real costs; each dummy row holds one
                    // constant, so it prefers no column.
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
                            // A zero left in the solved graph is read as a chosen pair; mesh i
                            // anchors matched to dummy rows get no colour here.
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
                    // Same as above with mesh i on the rows; the colour is the mesh 0 index, now
                    // the column c.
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

        public void Match()
        {
            // A fresh array on each call, so its length follows the current mesh list.
            desMatrix = new double[meshList.Count][][];

            foreach (MeshRecord mesh in meshList)
            {
                Skeletonizer.Options op = new Skeletonizer.Options();
                // For example, an average face area of 0.04 gives 1 / (10 * 0.2) = 0.5.
                op.LaplacianConstraintWeight = 1.0 / (10 * Math.Sqrt(mesh.Mesh.AverageFaceArea()));
                mesh.Skeletonizer = new Skeletonizer(mesh.Mesh, op);
                mesh.Skeletonizer.Process();
            }

            HungarianMatch(); 
        }

        public SpectralMatcher(List<MeshRecord> list)
        {
            ObtainObjects(list); 
        }

        ~SpectralMatcher()
        {
            Dispose();
        }
    }
}
