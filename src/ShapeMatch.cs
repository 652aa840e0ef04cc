/*
 * Matches skeleton joints across a list of shapes and carries the first shape's joint colours over
 * to the others. Shapes are added with AddObject; ObtainDescriptors must then fill the per-joint
 * descriptors, and only after that can Match run. Match pairs each later shape with the first one
 * through SBMatch and then refreshes every shape's colouring and display. OSBMatch holds an
 * order-preserving matching: it builds a graph over (row, column) pairs of a descriptor cost
 * matrix and takes the shortest path through it with Dijkstra.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IsolineEditing
{
    public class ShapeMatch: IDisposable
    {

        /// <summary>
        /// Priority-queue entry holding a graph node id and its tentative distance; CompareTo
        /// orders by cost ascending, so DeleteMin yields the closest node.
        /// </summary>
        public class node : PriorityQueueElement, IComparable
        {
            public int id = -1;
            public double cost = double.MaxValue;

            private int pqIndex = -1;
            public int PQIndex { get { return pqIndex; } set { pqIndex = value; } }

            public node(int id_, double cost_)
            {
                id = id_;
                cost = cost_;
            }

            public int CompareTo(object obj)
            {
                node n= obj as node;
                if (this.cost < n.cost)
                    return -1;
                else if (this.cost > n.cost)
                    return 1;
                else
                    return 0;
            }
        }

        
        /// <summary>
        /// d[i][j] is the descriptor vector of joint j of object i, filled by ObtainDescriptors.
        /// </summary>
        private double[][][] d;

        private List<Skeletonizer> objectList = new List<Skeletonizer>();
        /// <summary>
        /// Passed unchanged to JointDescriptor for every object.
        /// </summary>
        private int dimension = 10;


         private double pathLengthWeight = 100; //cost weight for path length
        private double volumeWeight = 0.1;     //cost weight for volume

        /// <summary>
        /// Sums squared relative differences |s-t|/(s+t+theta) over all but the last two entries,
        /// adds the last two weighted by pathLengthWeight and volumeWeight, and returns the square
        /// root. Example s=[1,3,2,2], t=[3,1,2,4]: 0.25+0.25, then 0 for the path entry,
        /// 0.1*(1/3)^2≈0.011 for volume, giving sqrt(0.511)≈0.715.
        /// </summary>
        private double Similarity(double[] s, double[] t)
        {
            int dim = s.Length;
            // Keeps the denominator non-zero when both entries are zero.
            double theta = 0.00000001;

            if (dim != t.Length)
                throw new ArgumentException();

            double cost = 0;

            for (int i = 0; i < dim - 2; i++)
            {
                double diff = Math.Abs(s[i] - t[i]) / (s[i] + t[i] + theta);
                cost += diff * diff;
            }

            double pathDiff = Math.Abs(s[dim-2] - t[dim-2]) / (s[dim-2] + t[dim-2] + theta);
            double volDiff = Math.Abs(s[dim-1] - t[dim-1]) / (s[dim-1] + t[dim-1] + theta);
            
            cost += pathLengthWeight * pathDiff * pathDiff;
            cost += volumeWeight * volDiff * volDiff;

            return Math.Sqrt(cost);
        }

        private double[,] AllCostMatrix(double[][] s, double[][] t)
        {
            int ns = s.Length;
            int nt = t.Length;
            double[,] costMat = new double[ns, nt];

            for (int i = 0; i < ns; i++)
                for (int j = 0; j < nt; j++)
                    costMat[i, j] = Similarity(s[i], t[j]);

            return costMat;
        }

        /// <summary>
        /// Returns mean plus population standard deviation; for [1,3] that is 2+1=3. An empty array
        /// gives NaN.
        /// </summary>
        private double SkipCost(double[] distri)
        {
            int n = distri.Length;
            double mean = 0;
            double variance = 0;
            double[] diff = new double[n];

            for (int i = 0; i < n; i++)
                mean += distri[i];
            mean /= n;

            for (int i = 0; i < n; i++)
            {
                diff[i] = distri[i] - mean;
                variance += diff[i] * diff[i];
            }
            variance = Math.Sqrt(variance / n);

            return mean + variance;
        }

        private int[] OSBMatch(double[][] A, double[][] B, ref double totCost)
        {
            int n = A.Length;
            int m = B.Length;
            // Rows index A's joints, columns B's.
            double[,] costMatrix = AllCostMatrix(A, B);
            double skipCost = 0;

            double meanCost = 0;
            double variance = 0;
            double[] mins = new double[n];

            // Best possible cost of each row of A, whatever column it takes.
            for (int i = 0; i < n; i++)
            {
                mins[i] = double.MaxValue;
                for (int j = 0; j < m; j++)
                    if (mins[i] > costMatrix[i, j])
                        mins[i] = costMatrix[i, j];
                meanCost += mins[i];
            }

            meanCost /= n;
            for (int i = 0; i < n; i++)
            {
                double diff = mins[i] - meanCost;
                variance += diff * diff;
            }

            // Skip penalty per unmatched row: mean plus standard deviation of the row minima, as
            // in SkipCost.
            skipCost = meanCost + Math.Sqrt(variance/n);

            
            Program.PrintText("Skip Cost = " + skipCost);
            // Graph node i stands for pair (i/m, i%m); with m=3, node 5 is row 1, column 2.
            int dim = n * m;
            double[,] newCost = new double[dim, dim];
            for (int i = 0; i < dim; i++)
            {
                int ii = i / m;
                int iii = i % m;
                for (int j = 0; j < dim; j++)
                {
                    int jj = j / m;
                    int jjj = j % m;
                    // An edge to the next row requires a strictly larger column and costs the
                    // current pair; jumping several rows charges skipCost per skipped row. Rows
                    // and columns therefore both increase along any path, keeping the match in
                    // order.
                    if (ii + 1 == jj && iii + 1 <= jjj)
                        newCost[i, j] = costMatrix[ii, iii];
                    else if(ii + 1 < jj && iii + 1 <= jjj)
                        newCost[i,j] = (jj - ii - 1) * skipCost;     
                    else
                        newCost[i, j] = double.MaxValue;
                }
            }

            double dist = 0;
            totCost = 0;
            // Path runs from pair (0,0) to pair (n-1,m-1) and comes back target first.
            int[] path = Dijkstra(newCost, 0, dim - 1, ref dist);
            int[] match = new int[n];
            for (int i = 0; i < n; i++)
            {
                match[i] = -1;
            }
            // Every node on the path, both ends included, becomes a matched pair; skipped rows
            // keep -1.
            for (int i=0; i < path.Length; i++)
            {
                int c = path[i];
                int ci = c / m;
                int cii = c % m;

                totCost += costMatrix[ci, cii];
                match[ci] = cii;
                Program.PrintText("(" + ci + " " + cii + ")");
            }
   
            // Any NaN cost aborts the match rather than returning it.
            if (double.IsNaN(totCost))
                throw new ArgumentException();

            Program.PrintText("Total Cost = " + totCost);

            return match;
        }

        /// <summary>
        /// Dense Dijkstra over an adjacency cost matrix; every node starts in the queue at MaxValue
        /// except the source at 0.
        /// </summary>
        private int[] Dijkstra(double[,] cost, int source, int target, ref double tdist)
        {
            int dim = cost.GetLength(0);
            double[] dist = new double[dim];
            int[] prev = new int[dim];

            for (int i = 0; i < dim; i++)
            {
                dist[i] = double.MaxValue;
                prev[i] = -1;
            }

            dist[source] = 0;
            PriorityQueue pq = new PriorityQueue();
            for (int i = 0; i < dim; i++)
                pq.Insert(new node(i, dist[i]));
            while (!pq.IsEmpty())
            {
                node min = pq.DeleteMin() as node;
                // Keys are not decreased in the queue: a shorter distance is inserted again, and
                // an entry whose key is no longer its node's distance is passed over.
                if (min.cost > dist[min.id])
                    continue;
                // Relaxes edges to every node; a better distance is pushed as a new entry.
                for (int i = 0; i < dim; i++)
                {
                    double alt = dist[min.id] + cost[min.id, i];
                    if (alt < dist[i])
                    {
                        dist[i] = alt;
                        prev[i] = min.id;
                        pq.Insert(new node(i, alt));
                    }
                }
            }
            // Walks prev back from the target, so the array runs target to source; if the target
            // was never reached it holds only the target and tdist stays MaxValue.
            tdist = dist[target];
            List<int> path = new List<int>();
            int current = target;
            while (current != -1)
            {
                path.Add(current);
                current = prev[current];
            }

            return path.ToArray();
        }

        

        /// <summary>
        /// Ignores the descriptors: the first k joints of A map to the same index in B, and the
        /// rest to -1.
        /// </summary>
        private int[] SBMatch(double[][] A, double[][] B, int k)
        {
            int[] match = new int[A.Length];
            for (int i = 0; i < match.Length; i++)
            {
                if (i < k)
                    match[i] = i;
                else
                    match[i] = -1;
            }
            return match;
        }

        public void AddObject(Skeletonizer s)
        {
            objectList.Add(s);
        }

        /// <summary>
        /// Rebuilds d from the current objectList, so it must be called again after adding objects.
        /// </summary>
        public void ObtainDescriptors()
        {
            int n = objectList.Count;
            d = new double[n][][];
            for (int i = 0; i < n; i++)
            {
                d[i] = objectList[i].JointDescriptor(dimension);
            }
        }

        public void Match()
        {
            int n = d.Length;
            // Object 0's colours are the reference that all other objects copy.
            objectList[0].InitialJMatchColor();

            for (int i = 1; i < n; i++)
            {
                // Only the first two joints are paired, by index.
                int[] match = SBMatch(d[0], d[i], 2);

                for (int j = 0; j < match.Length; j++)
                {
                    if (match[j] != -1)
                    {
                        byte color = objectList[0].JMatchColor(j);
                        // Joint j of object 0 and joint match[j] of object i get the same colour.
                        objectList[i].AssignJMatchColor(match[j], color);
                    }
                    else
                    {
                        // Unmatched joints of the reference object are reset to colour 0.
                        objectList[0].AssignJMatchColor(j, 0);
                    }
                }

            }

            // Object 0 is included, so its reset colours are shown too.
            foreach (Skeletonizer s in objectList)
            {
                s.BranchDisplayType = Skeletonizer.DisplayBranchType.MATCH;
              s.AssignBMatchColor();
                s.ContractSkeleton();
                s.AssignBColors();
                s.AssignVColors();
                s.DisplaySegmentation();
            }
        }

        public ShapeMatch()
        {

        }

        /// <summary>
        /// Calls Dispose, which does nothing.
        /// </summary>
        ~ShapeMatch()
        {
            Dispose();
        }
	
        public void Dispose()
        {
        }
}
}
