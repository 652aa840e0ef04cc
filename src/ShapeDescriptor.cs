/*
 * Finds feature vertices on a triangle mesh, builds a shape descriptor from them and draws the
 * results with OpenGL. The constructor snapshots the starting positions, normals and face areas.
 * Solve runs ExtractFeatures, which solves a weighted least-squares Laplacian system through the
 * native Cholesky solver over and over, each time taking the vertex whose neighbourhood shrank
 * most as a new anchor. Solve then runs CreatePathsDescriptor, which turns the anchors into hop
 * distances, per-anchor harmonic fields, isolines and per-vertex isoline radii, and finally into a
 * vector of radii sampled along the path between each pair of anchors. Descriptor and the Draw
 * methods read that shared state, so Solve must run first.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using MyGeometry;
using System.Security;
using System.Threading;
using System.Drawing;
using CsGL.OpenGL;

namespace IsolineEditing
{
    /// <summary>
    /// Owns the native Cholesky handle in solver, which Dispose and the finalizer release. Every
    /// intermediate array of the pipeline is kept as a field, so the methods hand data to one
    /// another through this shared state rather than through arguments and return values.
    /// </summary>
    [TypeConverter(typeof(IsolineEditing.DeformerConverter))]
    public class ShapeDescriptor : IDisposable
    {
        /// <summary>
        /// The mesh is held by reference: the solves write contracted coordinates into its
        /// VertexPos and the display properties swap that array, so anything drawing the mesh sees
        /// whichever positions were set last.
        /// </summary>
        private Mesh mesh;
        /// <summary>
        /// Square vertex-by-vertex Laplacian rows, followed by one weighted row per entry of
        /// positionalPoints in that list's order. LinearSolve puts the target for
        /// positionalPoints[j] at row vCount + j, so the two must stay in step.
        /// </summary>
        private SparseMatrix A;
        /// <summary>
        /// Column-compressed copy of A, rebuilt after every change to A; the solves use it to turn
        /// a target vector into the right side for the factored product.
        /// </summary>
        private CCSMatrix ccsA;
        /// <summary>
        /// Output of MultiplyATA: only the lower triangle, diagonal included, of A-transpose times
        /// A. This is the matrix handed to Factorization.
        /// </summary>
        private CCSMatrix ccsATA;
        /// <summary>
        /// Contracted positions saved at the end of ExtractFeatures. It stays null until Solve has
        /// run, and both display properties need it.
        /// </summary>
        private double[] distortPosition;
        /// <summary>
        /// Flat x, y, z triples, with vertex i at 3i to 3i+2, copied in the constructor. The
        /// Laplacian weights, the positional targets, the edge-length average and the feature
        /// spheres all read these rather than the live mesh.
        /// </summary>
        private double[] originalPos;
        private double[] originalVertexNormal;
        private double[] originalFaceNormal;
        private double[] lapWeight;
        /// <summary>
        /// Weight of each vertex's positional row, indexed by vertex. LinearSolve multiplies the
        /// target coordinate by it, so the row reads weight times x equals weight times the
        /// original coordinate.
        /// </summary>
        private double[] posWeight;
        /// <summary>
        /// Absolute face areas at construction, used as the denominators in CalcGradientByFaceArea.
        /// </summary>
        private double[] originalFaceArea;
        /// <summary>
        /// Per-vertex score written by CalcGradientBySVD or CalcGradientByFaceArea; ExtractFeatures
        /// takes the vertex with the smallest value.
        /// </summary>
        private double[] vGradient;
        private double[] displayColor;
        private double[][] harmonicFields;

        /// <summary>
        /// Handle returned by CreaterCholeskySolver for the current ccsATA, or null. An old handle
        /// is passed to FreeSolver before a new factor replaces it, as ExtractFeatures does, and
        /// Dispose frees the last one.
        /// </summary>
        private unsafe void* solver = null;
        private unsafe void* symbolicSolver = null;

        private bool displayShrinkedMesh;
        private bool displayOriginalMesh;
        private int harmonicFieldIndex;

        /// <summary>
        /// First corner of the largest-area face, which seeds the first contraction; it stays -1
        /// until ExtractFeatures runs.
        /// </summary>
        private int initialPoint = -1;
        /// <summary>
        /// Weight of every positional row. It scales both the matrix entry and the target, so a
        /// pinned vertex with weight 1000 that ends d away from its target adds 1000² d² to the
        /// least-squares error.
        /// </summary>
        private double featurePosConstrain = 1000;
        private bool displayFeaturePoints = true;
        /// <summary>
        /// The constructor overwrites this with 10; DrawFeaturePoints labels only the first
        /// featureNumber anchors.
        /// </summary>
        private int featureNumber = 8;

        /// <summary>
        /// Anchors in selection order. A position in this list is the anchor index used by
        /// anchorDist, harmonic, isolines, anchors and anchorColor.
        /// </summary>
        private List<int> featurePoints = new List<int>();
        /// <summary>
        /// Vertices that own a positional row of A, in row order. A vertex can appear more than
        /// once, each time with its own row, which adds its pull again.
        /// </summary>
        private List<int> positionalPoints = new List<int>();
        /// <summary>
        /// Smallest score at the moment each feature was taken, parallel to featurePoints.
        /// </summary>
        private List<double> featurePointsError = new List<double>();

        /// <summary>
        /// anchors
        /// </summary>
        private int[] anchorColor;
        /// <summary>
        /// harmonic[i][v] is the field of anchor i at vertex v, clamped at zero.
        /// </summary>
        private double[][] harmonic;
        /// <summary>
        /// Isovalues of the anchor ObtainIsolines processed last; they are overwritten for each
        /// anchor.
        /// </summary>
        private double[] isovalue;
        /// <summary>
        /// Indexed as isolines[anchor][isovalue step][component]; the entry for an isovalue that no
        /// face crosses stays null.
        /// </summary>
        private Isoline[][][] isolines;
        /// <summary>
        /// Every isoline of every anchor. After ObtainIsolines an isoline's id equals its index
        /// here, which FilterIsolines relies on.
        /// </summary>
        private List<Isoline> fullIsoList;
        /// <summary>
        /// Distinct isolines chosen by at least one vertex, each renumbered so that its id is its
        /// index here.
        /// </summary>
        private List<Isoline> sampleIsoList;
        /// <summary>
        /// One entry per anchor, each holding a descriptor vector and the sampled isolines for
        /// every other anchor.
        /// </summary>
        private Anchor[] anchors;
        /// <summary>
        /// Hop counts between anchors: anchorDist[i][j] is the breadth-first edge count from anchor
        /// i to anchor j.
        /// </summary>
        private int[][] anchorDist;
        /// <summary>
        /// Largest entry of anchorDist[i], which is also the upper bound of the isovalues for
        /// anchor i's field.
        /// </summary>
        private int[] maxAnchordist;
        /// <summary>
        /// Largest value in maxAnchordist; it divides path lengths in the last descriptor entry.
        /// </summary>
        private int max2AnchorsDist;
        /// <summary>
        /// Per vertex, the sampleIsoList index of its isoline, or -1. ObtainFVectors fills the -1
        /// entries it meets along paths.
        /// </summary>
        private int[] occupied;
        /// <summary>
        /// Per vertex, the radius of the isoline in occupied, or an interpolated value for vertices
        /// filled in along paths.
        /// </summary>
        private double[] occupiedr;
        // paras
        double threshold = 0.2;
        /// <summary>
        /// Number of radius samples per path. Each descriptor vector has kDimension + 1 entries,
        /// and the last one holds the relative path length.
        /// </summary>
        int kDimension = 20;

        // average length of original mesh
        double averageELength;
        public bool DisplayShrinkedMesh
        {
            get
            {
                return displayShrinkedMesh;
            }
            set
            {
                displayShrinkedMesh = value;
                // true points the mesh at the distortPosition array itself, so later writes to
                // mesh.VertexPos land in it; false gives the mesh a fresh copy of originalPos.
                mesh.VertexPos = displayShrinkedMesh ? distortPosition : (originalPos.Clone() as double[]);
            }
        }

        public bool DisplayOriginalMesh
        {
            get
            {
                return displayOriginalMesh;
            }
            set
            {
                displayOriginalMesh = value;
                // Showing the original gives the mesh a copy of originalPos and recomputes normals
                // for it. Hiding it gives the mesh a copy of distortPosition, so later edits to
                // the mesh do not reach the saved contracted positions.
                if (displayOriginalMesh)
                {
                    mesh.VertexPos = (originalPos.Clone() as double[]);
                    mesh.ComputeFaceNormal();
                    mesh.ComputeVertexNormal();
                }
                else
                    mesh.VertexPos = (distortPosition.Clone() as double[]);
            }
        }

        public bool DisplayFeaturePoints
        {
            get { return displayFeaturePoints; }
            set { displayFeaturePoints = value; }
        }

        public int FeatureNumber
        {
            get { return featureNumber; }
            set { featureNumber = value; }
        }

        public int HarmonicFieldIndex
        {
            get
            {
                return harmonicFieldIndex;
            }
            set
            {
                harmonicFieldIndex = value;

                // Clamps into 0 to harmonicFields.Length - 1, or to 0 when there are no fields.
                // With 5 fields, 7 becomes 4 and -2 becomes 0.
                if (harmonicFields == null)
                {
                    harmonicFieldIndex = 0;
                }
                else
                {
                    if (harmonicFieldIndex < 0)
                        harmonicFieldIndex = 0;
                    else if (harmonicFieldIndex >= harmonicFields.Length)
                        harmonicFieldIndex = harmonicFields.Length - 1;
                }
            }
        }

        #region ComputeMax2SPDist
        /// <summary>
        /// Derives from PriorityQueueElement and carries a vertex, a group and a gradient.
        /// CompareTo orders elements by Gradient in ascending order, and equal gradients compare as
        /// 0.
        /// </summary>
        public class MeshPoint : PriorityQueueElement, IComparable
        {
            private int groupId = -1;
            private int vIndex = -1;
            private int pqIndex = -1;
            private double gradient;

            public int GroupId
            {
                get { return groupId; }
                set { groupId = value; }
            }
            public int VIndex
            {
                get { return vIndex; }
                set { vIndex = value; }

            }
            public int PQIndex
            {
                get { return pqIndex; }
                set { pqIndex = value; }
            }
            public double Gradient
            {
                get { return gradient; }
                set { gradient = value; }
            }

            public MeshPoint(int gid, int vid, double value)
            {
                groupId = gid;
                vIndex = vid;
                gradient = value;
            }
            public int CompareTo(object obj)
            {
                MeshPoint e2 = obj as MeshPoint;

                if (gradient < e2.gradient)
                    return -1;
                if (gradient > e2.gradient)
                    return 1;
                return 0;
            }


        } // class MeshPoint
        #endregion ComputeMax2SPDist

        #region Isoline
        /// <summary>
        /// One face crossed by one isovalue: which two edges are cut, where along them, the segment
        /// endpoints and the face normal. Records are kept sorted by index so that Convert2Isolines
        /// can find them with Array.BinarySearch through CompareTo.
        /// </summary>
        private class FaceRecord : IComparable
        {
            public int index; // id of the face
            /// <summary>
            /// e1 and e2 code the cut edges: 0 is v1-v2, 1 is v2-v3 and 2 is v3-v1, where v1 to v3
            /// are the face's corners in FaceIndex order. -1 means no edge has been found yet.
            /// </summary>
            public int e1;
            public int e2;
            /// <summary>
            /// Connected-component number within its isovalue, set by Convert2Isolines.
            /// </summary>
            public int boundaryTag;
            /// <summary>
            /// Fraction along the cut edge measured from its first corner: 0 at the first corner, 1
            /// at the second.
            /// </summary>
            public double ratio1;
            public double ratio2;
            /// <summary>
            /// n1 is the unit face normal. n2 is n1 crossed with the segment direction, so it lies
            /// in the face, perpendicular to the segment.
            /// </summary>
            public Vector3d n1;
            public Vector3d n2;
            /// <summary>
            /// Segment vector q minus p; CalcIsolineRadius sums its length.
            /// </summary>
            public Vector3d iso;
            public Vector3d p;
            public Vector3d q;
            public Vector3d op;
            public Vector3d oq;
            public bool flag = false;
            public bool start = false;
            public FaceRecord()
            {
                e1 = e2 = -1;
            }
            /// <summary>
            /// Leaves e1 and e2 at 0 rather than -1. It serves only as a search key in
            /// Convert2Isolines, where just index matters.
            /// </summary>
            public FaceRecord(int index)
            {
                this.index = index;
            }
            /// <summary>
            /// Subtracting the indexes gives a negative, zero or positive result; face indices are
            /// non-negative ints, so the difference cannot overflow.
            /// </summary>
            public int CompareTo(object obj)
            {
                FaceRecord face = obj as FaceRecord;
                return index - face.index;
            }
        }

        /// <summary>
        /// Per-anchor descriptor. Row c of descriptor and of paths belongs to the c-th other
        /// anchor, counting anchors in index order and skipping this one.
        /// </summary>
        private class Anchor
        {
            /// <summary>
            /// Set to the anchor's position in featurePoints, not to a vertex index.
            /// </summary>
            public int nodeIndex = -1;

            //geodesic descriptor
            public double[][] descriptor;
            /// <summary>
            /// Isolines sampled along the path to each other anchor, one per radius taken for the
            /// descriptor.
            /// </summary>
            public Isoline[][] paths;
            public Anchor(int index, int nbrs, int dim)
            {
                nodeIndex = index;
                descriptor = new double[nbrs][];
                paths = new Isoline[nbrs][];
                for (int i = 0; i < nbrs; ++i)
                    descriptor[i] = new double[dim];
            }
        }

        private class Isoline
        {
            /// <summary>
            /// Radius of the equal-perimeter circle, set by CalcIsolineRadius.
            /// </summary>
            public double radii = 0;

            /// <summary>
            /// Faces of one connected component at one isovalue, in the order the flood fill
            /// discovers them; this is not an ordering along the curve.
            /// </summary>
            public List<FaceRecord> faces = new List<FaceRecord>();

            /// <summary>
            /// Global number assigned by ObtainIsolines; FilterIsolines replaces it with the sample
            /// index for the isolines it keeps.
            /// </summary>
            public int id = -1;
            /// <summary>
            /// radius: calculate double value
            /// </summary>
            /// <param name="id_"></param>
            public Isoline(int id_)
            {
                id = id_;
            }

            public Isoline() { }
        }
        #endregion

        /// <summary>
        /// CHOLMOD cholesky solver
        /// </summary>
        /// <param name="n"></param>
        /// <param name="nnz"></param>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [DllImport("taucs.dll")]
        private static extern unsafe void* CreaterCholeskySolver(int n, int nnz, int* rowIndex, int* colIndex, double* value);

        /// <summary>
        /// cholesky solve
        /// </summary>
        /// <param name="solver"></param>
        /// <param name="x"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        [DllImport("taucs.dll")]
        private static extern unsafe int Solve(void* solver, double* x, double* b);
        [DllImport("taucs.dll")]
        private static extern unsafe double SolveEx(void* solver, double* x, int xIndex, double* b, int bIndex);
        [DllImport("taucs.dll")]
        private static extern unsafe int FreeSolver(void* sp);

        /// <summary>
        /// LU decomposition
        /// </summary>
        /// <param name="n"></param>
        /// <param name="nnz"></param>
        /// <param name="rowIndex"></param>
        /// <param name="colIndex"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [DllImport("taucs.dll")]
        private static extern unsafe void* CreaterSymbolicSolver(int n, int nnz, int* rowIndex, int* colIndex, double* value);
        [DllImport("taucs.dll")]
        private static extern unsafe void FreeSymbolicSolver(void* sp);
        [DllImport("taucs.dll")]
        private static extern unsafe int NumericFactor(void* sp, int n, int nnz, int* rowIndex, int* colIndex, double* value);
        [DllImport("taucs.dll")]
        private static extern unsafe void FreeNumericFactor(void* sp);
        [DllImport("taucs.dll")]
        private static extern unsafe int NumericSolve(void* sp, double* x, double* b);

        public ShapeDescriptor(Mesh mesh)
        {
            // Snapshots the geometry before any solve changes mesh.VertexPos. The mesh must
            // already have vertex and face normals, since both are cloned here.
            int vCount = mesh.VertexCount;
            int fCount = mesh.FaceCount;

            this.mesh = mesh;
            featureNumber = 10;
            lapWeight = new double[vCount];
            posWeight = new double[vCount];
            vGradient = new double[vCount];

            originalPos = (double[])mesh.VertexPos.Clone();
            originalVertexNormal = (double[])mesh.VertexNormal.Clone();
            originalFaceNormal = (double[])mesh.FaceNormal.Clone();

            originalFaceArea = new double[fCount];
            displayColor = new double[vCount * 3];

            for (int i = 0; i < fCount; ++i)
                originalFaceArea[i] = Math.Abs(mesh.ComputeFaceArea(i));
            // Needs originalPos to be set above, since AverageELength reads it.
            averageELength = AverageELength();

        }
        /// <summary>
        /// Releases the native handle if Dispose was never called. Dispose sets solver to null, so
        /// running it twice frees the handle once.
        /// </summary>
        ~ShapeDescriptor()
        {
            Dispose();
        }



        /// <summary>
        /// Computation after parameter are given
        /// </summary>
        public void Solve(int maxFeatureNumber)
        {
            // ExtractFeatures must run first: it fills featurePoints and leaves the mesh at its
            // original positions, which the isoline step reads.
            ExtractFeatures(maxFeatureNumber);

            CreatePathsDescriptor();
        }

        /// <summary>
        /// Appends a row holding only weight, in the vertex's column, so the row's residual is
        /// weight times that coordinate minus its target. The vertex's weight is recorded for
        /// building the right side.
        /// </summary>
        private void AddPositionalWeights(SparseMatrix M, int columnIndex, double weight)
        {
            M.AddRow();
            M.AddElement(M.RowSize - 1, columnIndex, weight);
            posWeight[columnIndex] = weight;
        }

        /// <summary>
        /// least square max gradient
        /// </summary>
        private void CalcGradientBySVD()
        {
            // For each vertex, fits the 3 by 3 linear map T that best carries its original
            // one-ring edge vectors W onto the current ones V in least squares, T = V Wᵀ (W Wᵀ)⁻¹.
            // It stores T's largest singular value, the largest stretch of the neighbourhood; 0.5
            // means no direction grew beyond half its original length.
            int vCount = mesh.VertexCount;
            for (int i = 0; i < vCount; ++i)
            {
                int tranNbrhood = mesh.AdjVV[i].Length;
                Vector3d pl = new Vector3d(originalPos, i * 3);
                Vector3d tran = new Vector3d(mesh.VertexPos, i * 3);

                Vector3d[] W = new Vector3d[tranNbrhood];
                Vector3d[] V = new Vector3d[tranNbrhood];

                for (int j = 0; j < tranNbrhood; ++j)
                {
                    W[j] = new Vector3d(originalPos, 3 * mesh.AdjVV[i][j]) - pl;
                    V[j] = new Vector3d(mesh.VertexPos, 3 * mesh.AdjVV[i][j]) - tran;
                }
                MatrixNd Wmat = new MatrixNd(W);
                MatrixNd Vmat = new MatrixNd(V);
               
                Matrix3d pa = Vmat.Mul(Wmat.Transpose()).ToMatrix3D();
                Matrix3d pb = Wmat.Mul(Wmat.Transpose()).ToMatrix3D().InverseSVD();

                Matrix3d tranMat = pa * pb;
                // Only entries 1 to 3 of the returned array are compared; entry 0 is not read.
                double[] se = tranMat.SVDSingularMat();
                double max = se[1];
                if (se[2] > max) max = se[2];
                if (se[3] > max) max = se[3];
                vGradient[i] = max;
            }
        }

        /// <summary>
        /// cal sum of changes of the face area 
        /// </summary>
        private void CalcGradientByFaceArea()
        {
            // Alternative score: the sum, over a vertex's faces, of current area divided by
            // original area. An unchanged vertex with six faces scores 6, and one whose faces have
            // all halved scores 3.
            int vCount = mesh.VertexCount;
            for (int i = 0; i < vCount; ++i)
            {
                vGradient[i] = 0;

                foreach (int f in mesh.AdjVF[i])
                {
                    vGradient[i] += mesh.ComputeFaceArea(f) / originalFaceArea[f];
                }
            }
        }
        /// <summary>
        /// extract feature points by repeated constrained shrinking
        /// </summary>
        /// <param name="maxNumofFeatures"></param>
        private unsafe void ExtractFeatures(int maxNumofFeatures)
        {
            // Contracts the mesh by minimising the Laplacian of the positions while pinning a few
            // vertices. It then repeatedly takes the vertex whose neighbourhood shrank most as a
            // feature and pins it together with its one-ring. Each LinearSolve recomputes all
            // positions from the original targets under the current constraints, so results do not
            // build on each other; the scores compare them against originalPos.
            int vCount = mesh.VertexCount;

            #region initialization
            // calculate the input vertex by comparing all faces using face area

            double maxFaceArea = double.MinValue;
            // Starting from double.MinValue lets the first face win the first comparison. The mesh
            // needs at least one face, or the index stays -1.
            int initialFaceIndex = -1;
            for (int i = 0; i < mesh.FaceCount; ++i)
            {
                double area = mesh.ComputeFaceArea(i);
                area = Math.Abs(area);
                if (area > maxFaceArea)
                {
                    initialFaceIndex = i;
                    maxFaceArea = area;
                }
            }



            // Seed constraints: the largest face's three corners and all their one-ring
            // neighbours. The neighbour lists overlap, so shared vertices are listed, and
            // weighted, more than once.
            initialPoint = mesh.FaceIndex[3 * initialFaceIndex];
            positionalPoints.Add(initialPoint);
            // add its neighbors too
            foreach (int v in mesh.AdjVV[initialPoint])
                positionalPoints.Add(v);
            // add the other vertices of the initial face too
            int initialPoint2 = mesh.FaceIndex[3 * initialFaceIndex + 1];
            int initialPoint3 = mesh.FaceIndex[3 * initialFaceIndex + 2];
            positionalPoints.Add(initialPoint2);
            positionalPoints.Add(initialPoint3);
            // add their neighbors too
            foreach (int v in mesh.AdjVV[initialPoint2])
                positionalPoints.Add(v);
            foreach (int v in mesh.AdjVV[initialPoint3])
                positionalPoints.Add(v);

            // prepare the matrix
            A = CotangentLaplacianMatrix();

            // add the positional weights
            for (int i = 0; i < positionalPoints.Count; ++i)
                AddPositionalWeights(A, positionalPoints[i], featurePosConstrain);

            // A is converted to column form, squared into the normal-equation matrix and factored
            // once per constraint set.
            ccsA = new CCSMatrix(A);
            ccsATA = MultiplyATA(ccsA);
            // A factor kept from an earlier Solve's ObtainHarmonic is freed first.
            if (solver != null)
                FreeSolver(solver);
            solver = Factorization(ccsATA);
            // Writes the first contracted positions into mesh.VertexPos; the first scoring pass
            // compares them against originalPos.
            LinearSolve();

            // Frees this factor before the loop, which builds a new one each round.
            if (solver != null)
                FreeSolver(solver);
            solver = null;
            #endregion


            // Yields the rest of this thread's time slice to other ready threads between heavy
            // steps.
            Thread.Sleep(0);

            #region findfeature
            // At most maxNumofFeatures rounds, and each round adds one feature or stops.
            for (int i = 0; i < maxNumofFeatures; ++i)
            {
                // Scores are taken on the current contracted positions.
                CalcGradientBySVD();
                // find minimum
                double minGradient = double.MaxValue;
                // minGradient ends as the smallest vGradient and fVid as its vertex; ties keep the
                // lowest index.
                int fVid = -1;
                for (int j = 0; j < vCount; ++j)
                {
                    if (vGradient[j] < minGradient)
                    {
                        minGradient = vGradient[j];
                        fVid = j;
                    }
                }

                // Stops once even the best vertex has a largest stretch above threshold (0.2): a
                // minimum of 0.15 adds a feature, while 0.25 ends the search.
                if (minGradient > threshold)
                    break;


                featurePointsError.Add(minGradient);

                // On the first feature the seed constraints are dropped: positionalPoints is
                // emptied and A is rebuilt with Laplacian rows only, so from here on only features
                // and their one-rings are pinned. Later rounds keep all earlier rows.
                if (i == 0)
                {
                    // the first feature vertex, recalculate A
                    //
                    positionalPoints.Clear();
                    A = CotangentLaplacianMatrix();
                }

                // positionalPoints receives the feature and its neighbours in exactly the order
                // their rows are appended to A.
                positionalPoints.Add(fVid);
                featurePoints.Add(fVid);
                AddPositionalWeights(A, fVid, featurePosConstrain);

                // also constrains the one-ring neighbors of vertex vID to prevent long spikes from vID
                foreach (int j in mesh.AdjVV[fVid])
                {
                    positionalPoints.Add(j);
                    AddPositionalWeights(A, j, featurePosConstrain);
                }

                // update matrix here

                ccsA = new CCSMatrix(A);
                // The factor is rebuilt from scratch because A has gained rows.
                ccsATA = MultiplyATA(ccsA);
                solver = Factorization(ccsATA);
                LinearSolve();

                // Normals are updated to follow the new contracted positions for drawing.
                mesh.ComputeFaceNormal();
                mesh.ComputeVertexNormal();

                if (solver != null)
                    FreeSolver(solver);
                solver = null;
                Thread.Sleep(0);
            }
            #endregion

            #region distort
            // Every anchor starts at colour index 0 of ColorMall.
            anchorColor=new int[featurePoints.Count];
            for (int i = 0; i < featurePoints.Count; ++i)
                anchorColor[i] = 0;
            // Keeps the shrunk positions in distortPosition, then restores the original positions.
            distortPosition = (mesh.VertexPos.Clone() as double[]);
            // The mesh gets a copy, so later writes to it do not alter originalPos.
            mesh.VertexPos = (originalPos.Clone() as double[]);
            mesh.ComputeFaceNormal();
            mesh.ComputeVertexNormal();
            #endregion
        }

        /// <summary>
        /// calculating
        /// </summary>
        private unsafe void LinearSolve()
        {
            // Solves the normal equations once per axis with the current factor. Vector a holds 0
            // for every Laplacian row and weight times the original coordinate for each positional
            // row. ccsA turns a into b, the vCount-long right side, and the solution for axis i
            // goes into every third slot of mesh.VertexPos, starting at slot i.
            int vCount = mesh.VertexCount;
            double[] x = new double[vCount];

            // Sized 2 * vCount, so at most vCount positional rows fit; the first vCount entries
            // stay 0 for every axis.
            double[] a = new double[vCount * 2];

            double[] b = new double[vCount];
            for (int i = 0; i < 3; ++i)
            {
                // Row vCount + j gets the target for positionalPoints[j]. A repeated vertex fills
                // two slots with the same value, matching its two rows.
                int j = vCount;
                foreach (int p in positionalPoints)
                    a[j++] = originalPos[p * 3 + i] * posWeight[p];

                // b has vCount entries, one per column of A.
                ccsA.PreMultiply(a, b);

                fixed (double* px = x, pb = b)
                {
                    // Calls the native Solve overload, which is picked by its pointer arguments;
                    // the arrays are pinned only for this call.
                    Solve(solver, px, pb);
                }

                int k = 0, index = 0;
                // The writes happen under a lock on the position array, so any code locking the
                // same array waits until the axis is written.
                lock (mesh.VertexPos)
                {
                    while (k < vCount)
                    {
                        mesh.VertexPos[index + i] = x[k];
                        k++;
                        index += 3;
                    }
                }
            }
        }

        /// <summary>
        /// isovalue, harmonic fields
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="steps"></param>
        /// <returns></returns>
        private double[] AssignUniformIsovalues(double min, double max, int steps)
        {
            // Returns the steps - 1 interior values, without min and max. Example: min 0, max 5
            // and steps 5 give 1, 2, 3, 4. steps of 1 or below gives an empty array.
            double[] isovalue = new double[Math.Max(steps - 1, 0)];
            // With steps 0 the division by zero gives a non-finite range, but the array is empty
            // and the loop never runs.
            double range = (max - min) / (steps);
            for (int i = 0; i < steps - 1; ++i)
                isovalue[i] = range * (i + 1) + min;
            return isovalue;
        }
        //level sets extraction
        private FaceRecord[][] LocateIsolines(double[] f, double[] isovalue)
        {
            // For each isovalue, scans the faces in index order and keeps those where the field f
            // crosses the value on two edges, finding each crossing point by linear interpolation
            // along its edge. Faces are visited in increasing index, so every fr[i] is sorted by
            // index, as the binary search in Convert2Isolines requires.
            FaceRecord[][] fr = new FaceRecord[isovalue.Length][]; // initialize 

            for (int i = 0; i < isovalue.Length; ++i)
            {
                double iso = isovalue[i];

                List<FaceRecord> isoFaces = new List<FaceRecord>();
                // for each face compute its intersection with the scale
                int findex = 0;
                int vindex = 0;
                // Positions are read from mesh.VertexPos as it stands at the time of the call;
                // inside Solve, the original positions have just been restored.
                while (findex < mesh.FaceCount)
                {
                    int v1 = mesh.FaceIndex[vindex];
                    int v2 = mesh.FaceIndex[vindex + 1];
                    int v3 = mesh.FaceIndex[vindex + 2];

                    FaceRecord rec = null;

                    // An edge counts when iso lies between its two end values, ends included.
                    // Example: f[v1] = 0.5, f[v2] = 1.5 and iso = 1 give ratio 0.5, the midpoint
                    // of the edge.
                    if ((f[v1] <= iso && f[v2] >= iso) ||
                        (f[v2] <= iso && f[v1] >= iso))
                    {
                        // v1, v2
                        if (rec == null)
                        {
                            rec = new FaceRecord();
                            rec.index = findex;
                        }
                        if (rec.e1 == -1)
                        {
                            rec.e1 = 0;
                            // The first cut edge fills e1 and any later one fills e2. If all three
                            // edges pass, as when iso equals a corner's value, the third
                            // overwrites the second.
                            rec.ratio1 = (iso - f[v1]) / (f[v2] - f[v1]);
                        }
                        else
                        {
                            rec.e2 = 0;
                            rec.ratio2 = (iso - f[v1]) / (f[v2] - f[v1]);
                        }
                    }

                    if ((f[v2] <= iso && f[v3] >= iso) ||
                        (f[v3] <= iso && f[v2] >= iso))
                    {
                        //v2, v3
                        if (rec == null)
                        {
                            rec = new FaceRecord();
                            rec.index = findex;
                        }
                        if (rec.e1 == -1)
                        {
                            rec.e1 = 1;
                            rec.ratio1 = (iso - f[v2]) / (f[v3] - f[v2]);
                        }
                        else
                        {
                            rec.e2 = 1;
                            rec.ratio2 = (iso - f[v2]) / (f[v3] - f[v2]);
                        }

                    }

                    if ((f[v3] <= iso && f[v1] >= iso) ||
                        (f[v1] <= iso && f[v3] >= iso))
                    {
                        //v3, v1
                        if (rec == null)
                        {
                            rec = new FaceRecord();
                            rec.index = findex;
                        }
                        if (rec.e1 == -1)
                        {
                            rec.e1 = 2;
                            rec.ratio1 = (iso - f[v3]) / (f[v1] - f[v3]);
                        }
                        else
                        {
                            rec.e2 = 2;
                            rec.ratio2 = (iso - f[v3]) / (f[v1] - f[v3]);
                        }
                    }

                    // Faces with only one cut edge are dropped.
                    if (rec != null && rec.e1 != -1 && rec.e2 != -1)
                    {
                        //store the iso-line

                        Vector3d p1 = new Vector3d(mesh.VertexPos, v1 * 3);
                        Vector3d p2 = new Vector3d(mesh.VertexPos, v2 * 3);
                        Vector3d p3 = new Vector3d(mesh.VertexPos, v3 * 3);

                        // tran positions
                        Vector3d t1 = new Vector3d(mesh.VertexPos, v1 * 3);
                        Vector3d t2 = new Vector3d(mesh.VertexPos, v2 * 3);
                        Vector3d t3 = new Vector3d(mesh.VertexPos, v3 * 3);

                        // Unit normal taken from the corner order, so its direction follows the
                        // face's winding.
                        Vector3d n3 = (t2 - t1).Cross(t3 - t1).Normalize();

                        // iso
                        Vector3d np = new Vector3d();
                        Vector3d nq = new Vector3d();

                        // original iso
                        Vector3d onp = new Vector3d();
                        Vector3d onq = new Vector3d();

                        // iso
                        switch (rec.e1)
                        {
                            case 0:
                                {
                                    onp = p2 * rec.ratio1 + p1 * (1 - rec.ratio1);
                                    np = t2 * rec.ratio1 + t1 * (1 - rec.ratio1);
                                }
                                break;
                            case 1:
                                {
                                    onp = p3 * rec.ratio1 + p2 * (1 - rec.ratio1);
                                    np = t3 * rec.ratio1 + t2 * (1 - rec.ratio1);
                                }
                                break;
                            case 2:
                                {
                                    onp = p1 * rec.ratio1 + p3 * (1 - rec.ratio1);
                                    np = t1 * rec.ratio1 + t3 * (1 - rec.ratio1);
                                }
                                break;
                        }

                        switch (rec.e2)
                        {
                            case 0:
                                {
                                    onq = p2 * rec.ratio2 + p1 * (1 - rec.ratio2);
                                    nq = t2 * rec.ratio2 + t1 * (1 - rec.ratio2);
                                }
                                break;
                            case 1:
                                {
                                    onq = p3 * rec.ratio2 + p2 * (1 - rec.ratio2);
                                    nq = t3 * rec.ratio2 + t2 * (1 - rec.ratio2);
                                }
                                break;
                            case 2:
                                {
                                    onq = p1 * rec.ratio2 + p3 * (1 - rec.ratio2);
                                    nq = t1 * rec.ratio2 + t3 * (1 - rec.ratio2);
                                }
                                break;
                        }

                        rec.n1 = n3;
                        rec.p = np;
                        rec.q = nq;
                        rec.op = onp;
                        rec.oq = onq;
                        // p and q are the crossing points on the e1 and e2 edges, and iso runs
                        // from p to q.
                        rec.iso = nq - np;
                        rec.n2 = n3.Cross(rec.iso).Normalize();
                        isoFaces.Add(rec);
                    }
                    findex++;
                    vindex += 3;
                }// end while

                // Can be empty when no face crosses the value; Convert2Isolines then leaves the
                // matching entry null.
                fr[i] = isoFaces.ToArray();
            }// end for i

            return fr;
        }

        /// <summary>
        /// Splits each isovalue's faces into connected components by flood fill over face
        /// adjacency, restricted to faces present in the record list. Each component becomes one
        /// Isoline, and its records get the component number in boundaryTag.
        /// </summary>
        private Isoline[][] Convert2Isolines(FaceRecord[][] records)
        {
            Isoline[][] isolines = new Isoline[records.Length][];
            bool[] flags = new bool[mesh.FaceCount];
            //dfs search
            for (int i = 0; i < records.Length; ++i)
            {
                if (records[i].Length > 0)
                {
                    List<List<FaceRecord>> isolines_ = new List<List<FaceRecord>>();
                    int initial = 0;
                    int tag = 0;
                    bool complete = false;
                    // Visited flags are reset for each isovalue. Faces outside the record list are
                    // flagged too, which only saves repeated lookups.
                    for (int fi = 0; fi < mesh.FaceCount; ++fi)
                        flags[fi] = false;
                    while (!complete)
                    {
                        List<FaceRecord> line = new List<FaceRecord>();

                        FaceRecord tr = records[i][initial];

                        int initialFaceID = tr.index;

                        //mark
                        flags[initialFaceID] = true;
                        tr.boundaryTag = tag;

                        Stack<int> stack = new Stack<int>();
                        stack.Push(initialFaceID);
                        line.Add(tr);

                        int tempIndex;
                        while (0 < stack.Count)
                        {
                            int curFID = stack.Pop();
                            foreach (int fid in mesh.AdjFF[curFID])
                            {
                                if (!flags[fid])
                                {
                                    // Binary search works because records[i] is sorted by face
                                    // index and FaceRecord compares by index. A negative result
                                    // means this isovalue does not cut the neighbour.
                                    tempIndex = Array.BinarySearch(records[i], new FaceRecord(fid));
                                    if (tempIndex >= 0)
                                    {
                                        line.Add(records[i][tempIndex]);
                                        records[i][tempIndex].boundaryTag = tag;
                                        stack.Push(fid);
                                    }
                                    flags[fid] = true;
                                }
                            }
                        }

                        // Looks for a record not yet reached. If one exists it seeds the next
                        // component with the next tag; otherwise the loop ends.
                        complete = true;
                        // search for a new initialFaceID
                        for (int cur = 0; cur < records[i].Length; ++cur)
                        {
                            FaceRecord temp = records[i][cur];
                            if (!flags[temp.index])
                            {
                                initial = cur;
                                tag++;
                                complete = false;
                                break;
                            }
                        }
                        isolines_.Add(line);
                    }// end computer isolines in this val

                    int len = isolines_.Count;
                    int c = 0;
                    // The record lists themselves become the isolines' face lists; they are not
                    // copied.
                    isolines[i] = new Isoline[len];
                    foreach (List<FaceRecord> fr in isolines_)
                    {

                        isolines[i][c] = new Isoline();
                        isolines[i][c++].faces = fr;
                    }
                }
            }
            return isolines;
        } // end convert
        /// <summary>
        /// Radius of the circle with the same perimeter: total segment length divided by 2π. An
        /// isoline of total length 6.283 gives radius 1. Null entries, for isovalues no face
        /// crosses, are skipped.
        /// </summary>
        private void CalcIsolineRadius(Isoline[][] lines)
        {
            for (int i = 0; i < lines.Length; ++i)
            {
                if (lines[i] != null)
                {
                    for (int j = 0; j < lines[i].Length; ++j)
                    {
                        double sum = 0;
                        foreach (FaceRecord fr in lines[i][j].faces)
                            sum += fr.iso.Length(); //isolines radios
                        lines[i][j].radii = sum / (2 * Math.PI);
                    }
                }
            }
        }
        /// <summary>
        /// Builds one field per anchor i by least squares. Laplacian rows ask for a smooth field,
        /// and one weighted row per anchor j asks that vertex to take the hop count
        /// anchorDist[i][j], so anchor i gets 0 and the field grows away from it. The matrix is the
        /// same for every anchor, so it is factored once, reused for every anchor and kept in
        /// solver afterwards.
        /// </summary>
        private unsafe void ObtainHarmonic()
        {
            int nAnchor = featurePoints.Count;
            int vCount = mesh.VertexCount;

            A = CotangentLaplacianMatrix();
            double[] a = new double[vCount * 2];
            double[] b = new double[vCount];

            //compute harmonic fields
            harmonic = new double[nAnchor][];
            // Rows are appended in featurePoints order, so row vCount + j belongs to anchor j,
            // matching the targets set below.
            foreach (int anchor in featurePoints)
                AddPositionalWeights(A, anchor, featurePosConstrain);
            ccsA = new CCSMatrix(A);
            ccsATA = MultiplyATA(ccsA);
            solver = Factorization(ccsATA);
            for (int i = 0; i < nAnchor; ++i)
            {
                for (int j = 0; j < a.Length; ++j)
                    a[j] = 0;
                for (int j = 0; j < nAnchor; ++j)
                {
                    // Example: with anchorDist[i] = {0, 4, 7} the targets are 0, 4000 and 7000, so
                    // the three weighted rows ask for values 0, 4 and 7.
                    a[vCount + j] = anchorDist[i][j] * featurePosConstrain;
                }

                ccsA.PreMultiply(a, b);
                double[] x = new double[vCount];
                fixed (double* px = x, pb = b)
                {
                    Solve(solver, px, pb);
                }
                for (int j = 0; j < vCount; ++j)
                {
                    // Negative values from the least-squares fit are set to 0.
                    if (x[j] < 0)
                        x[j] = 0;
                }
                harmonic[i] = x;
            }
        }

        /// <summary>
        /// BFS over vertex adjacency, so the path has the fewest edges rather than the shortest
        /// length. Stops when target is first seen as a neighbour. path[0] is target and the last
        /// entry is source; an unreachable target, or target equal to source, yields a
        /// single-entry array.
        /// </summary>
        private int[] SingleSourceShortestPath(int source, int target)
        {
            int vCount = mesh.VertexCount;
            // BFS
            bool[] visited = new bool[vCount];
            int[] father = new int[vCount];
            for (int i = 0; i < vCount; i++)
            {
                visited[i] = false;
                father[i] = -1;
            }


            Queue<int> Q = new Queue<int>();
            Q.Enqueue(source);
            // A target equal to source counts as found at once, which gives the one-entry path.
            bool find = source == target;
            visited[source] = true;

            while (0 < Q.Count && !find)
            {
                int v1 = Q.Dequeue();
                foreach (int v2 in mesh.AdjVV[v1])
                {
                    // Target is tested before the visited check, only father[target] is set and
                    // the search then stops, so the path reaches target through the first dequeued
                    // vertex next to it.
                    if (v2 == target)
                    {
                        find = true;
                        father[v2] = v1;
                        break;
                    }
                    if (!visited[v2])
                    {
                        father[v2] = v1;
                        visited[v2] = true;
                        Q.Enqueue(v2);
                    }
                }
            }

            // Follows father links from target back to source, whose father stays -1, so the list
            // runs target first.
            int k = target;
            List<int> path = new List<int>();
            while (-1 != k)
            {
                path.Add(k);
                k = father[k];
            }
            return path.ToArray();
        }

        /// <summary>
        /// Breadth-first hop counts from source to every vertex. Unreachable vertices keep 0, the
        /// array default, the same value as source.
        /// </summary>
        private int[] SingleSourceShortestPath(int source)
        {
            int vCount = mesh.VertexCount;
            // BFS
            int[] dists = new int[vCount];
            dists[source] = 0;
            bool[] visited = new bool[vCount];
            int i;
            for (i = 0; i < vCount; i++)
                visited[i] = false;


            Queue<int> Q = new Queue<int>();
            Q.Enqueue(source);
            visited[source] = true;

            while (0 < Q.Count)
            {
                int v1 = Q.Dequeue();
                foreach (int v2 in mesh.AdjVV[v1])
                {
                    if (!visited[v2])
                    {
                        // Each vertex is first reached from the previous BFS layer, so its count
                        // is one more than its parent's, which is the fewest edges.
                        dists[v2] = dists[v1] + 1;
                        Q.Enqueue(v2);
                        visited[v2] = true;
                    }
                }
            }
            return dists;
        }

        /// <summary>
        /// Example for three anchors with rows {0,4,7}, {4,0,5} and {7,5,0}: maxAnchordist becomes
        /// {7,5,7} and max2AnchorsDist becomes 7.
        /// </summary>
        private void ObtainAnchorsDist()
        {
            int nAnchor = featurePoints.Count;
            //min dist and max dist

            anchorDist = new int[nAnchor][];
            maxAnchordist = new int[nAnchor];
            for (int i = 0; i < nAnchor; ++i)
            {
                // One full BFS per anchor; only the entries at anchor vertices are kept.
                int[] corDist = SingleSourceShortestPath(featurePoints[i]);
                anchorDist[i] = new int[nAnchor];
                for (int j = 0; j < nAnchor; ++j)
                    anchorDist[i][j] = corDist[featurePoints[j]];
                for (int j = 0; j < nAnchor; ++j)
                {
                    if (maxAnchordist[i] < anchorDist[i][j]) maxAnchordist[i] = anchorDist[i][j];
                }
            }
            max2AnchorsDist = int.MinValue;
            for (int i = 0; i < nAnchor; ++i)
            {
                if (max2AnchorsDist < maxAnchordist[i]) max2AnchorsDist = maxAnchordist[i];
            }
        }
        /// <summary>
        /// Sums the three edge lengths of every face and divides by three times the face count, so
        /// an edge shared by two faces counts twice. A single equilateral triangle of side 2 gives
        /// 6 / 3 = 2.
        /// </summary>
        private double AverageELength()
        {
             double  aveLen = 0;
            for (int i = 0; i < mesh.FaceCount; ++i)
            {
                int v0 = mesh.FaceIndex[3 * i];
                int v1 = mesh.FaceIndex[3 * i + 1];
                int v2 = mesh.FaceIndex[3 * i + 2];
                Vector3d p0 = new Vector3d(originalPos, 3 * v0), p1 = new Vector3d(originalPos, 3 * v1), p2 = new Vector3d(originalPos, 3 * v2);
                double curLen = (p1 - p0).Length() + (p2 - p1).Length() + (p0 - p2).Length();
                aveLen += curLen;
            }
           
            aveLen /= 3*mesh.FaceCount;
            return aveLen;
        } 

        /// <summary>
        /// process iso-index
        /// </summary>
        private void ObtainIsolines()
        {
            // For each anchor, takes isovalues 1, 2, ..., maxAnchordist[i] - 1 on its harmonic
            // field, extracts the crossing faces, groups them into isolines and sizes them.
            // Example: maxAnchordist 5 gives isovalues 1 to 4.
            int nAnchor = featurePoints.Count;
            int nCount = 0;
            
            isolines = new Isoline[nAnchor][][];
            fullIsoList = new List<Isoline>();
            for (int i = 0; i < nAnchor; ++i)
            {
            //computing the iso value
                isovalue = AssignUniformIsovalues(0, maxAnchordist[i], maxAnchordist[i]);
                FaceRecord[][] records = LocateIsolines(harmonic[i], isovalue);
                Isoline[][] lines = Convert2Isolines(records);
                CalcIsolineRadius(lines);
                isolines[i] = lines;
                for (int j = 0; j < lines.Length; ++j)
                    for (int k = 0; k < lines[j].Length; ++k)
                    {
                        // ids count up across all anchors in the order isolines are appended, so
                        // an id equals its index in fullIsoList.
                        lines[j][k].id = nCount++;
                        fullIsoList.Add(lines[j][k]);
                    }
                
            }
        }

        /// <summary>
        /// Picks for each vertex the isoline of smallest radius among those crossing its faces and
        /// records its radius in occupiedr. The distinct chosen isolines become sampleIsoList.
        /// Vertices that no isoline reaches keep occupied -1 and radius 0.
        /// </summary>
        private void FilterIsolines()
        {
            int nSamples = fullIsoList.Count;
            int vCount = mesh.VertexCount;
            occupied = new int[vCount];
            occupiedr = new double[vCount];
            for (int i = 0; i < vCount; ++i)
            {
                occupied[i] = -1;
                occupiedr[i] = 0d;
            }
            Isoline[] chosen = new Isoline[vCount];
            double[] minRadius = new double[vCount];
            for (int i = 0; i < vCount; ++i)
                minRadius[i] = double.MaxValue;
            for (int i = 0; i < nSamples; ++i)
            {
                Isoline iso = fullIsoList[i];
                // A set, so a vertex shared by several faces of the same isoline is tested only
                // once.
                Set<int> verts = new Set<int>();
                foreach (FaceRecord fr in iso.faces)
                {
                    for (int j = 0; j < 3; ++j)
                        verts.Add(mesh.FaceIndex[3 * fr.index + j]);
                }
                double radius = iso.radii;
                foreach (int v in verts)
                {
                    // The test is strict, so on equal radii the isoline earlier in fullIsoList
                    // keeps the vertex. At this stage occupied holds the fullIsoList index.
                    if (minRadius[v] > radius)
                    {
                        minRadius[v] = radius;
                        chosen[v] = iso;
                        occupiedr[v] = iso.radii;
                        occupied[v] = i;
                    }
                }
            }


            // produce L
            Set<int> counter = new Set<int>();
            // Collects each distinct chosen isoline once.
            for (int i = 0; i < vCount; ++i)
            {
                if (occupied[i] != -1)
                    counter.Add(occupied[i]);
            }
            sampleIsoList = new List<Isoline>();
            int j2 = 0;
            // Renumbers the chosen isolines 0, 1, 2 and on, in the order the set yields them,
            // making each id its index in sampleIsoList.
            foreach (int iso in counter)
            {
                Isoline original = fullIsoList[iso];
                original.id = j2++;
                sampleIsoList.Add(original);

            }

            // for unassigned, but those are become part II
            for (int i = 0; i < vCount; ++i)
            {
                // Switches occupied from fullIsoList indices to sampleIsoList indices, which
                // ObtainFVectors uses for its lookups.
                if (chosen[i] != null)
                    occupied[i] = chosen[i].id;
            }
        }

        /// <summary>
        /// For every ordered pair of anchors (i, j), takes a fewest-edge path from i to j and gives
        /// each vertex on it that has no isoline one borrowed from its path neighbours. It then
        /// samples kDimension radii along the path into a vector whose last entry is the path's
        /// relative length. All radius entries are finally divided by their mean over every vector.
        /// </summary>
        private void ObtainFVectors()
        {
            int nAnchor = featurePoints.Count;
            anchors = new Anchor[nAnchor];

            // initialize 
            for (int i = 0; i < nAnchor; ++i)
            {
                // nAnchor - 1 rows, one per other anchor. count walks them in increasing j, so the
                // row for anchor j is j when j < i and j - 1 otherwise.
                anchors[i] = new Anchor(i, nAnchor - 1, kDimension + 1);
                int count = 0;
                // assign isovalue as projected
                for (int j = 0; j < nAnchor; ++j)
                {
                    if (j != i)
                    {
                        int[] path = SingleSourceShortestPath(featurePoints[i], featurePoints[j]);

                        // Walks from the path's last entry (anchor i) toward path[0] (anchor j).
                        int k = path.Length - 1;
                        while (k >= 0)
                        {
                            int va = path[k]; // the vertex
                            // A run of vertices without an isoline starts here. It is filled from
                            // the assigned vertex before it (lAssign, an index into path) and the
                            // first assigned vertex after it (rAssign, a vertex id).
                            if (-1 == occupied[va])
                            {
                                //find one, extend the radius
                                List<int> cVertex = new List<int>();
                                cVertex.Add(va);

                                int lAssign = -1;
                                // There is no left neighbour when the run starts at anchor i
                                // itself.
                                if (k < path.Length - 1)
                                    lAssign = k + 1;

                                int rAssign = -1;
                                int tempIndex = k - 1;
                                for (; tempIndex >= 0; --tempIndex)
                                {
                                    if (-1 != occupied[path[tempIndex]])
                                    {
                                        rAssign = path[tempIndex];
                                        break;
                                    }
                                    cVertex.Add(path[tempIndex]);
                                }

                                // With both sides known, the radius is their mean and the isoline
                                // comes from the left; with only the left, it copies the left;
                                // with only the right, it copies the right. Example: left radius
                                // 0.2 and right radius 0.4 give 0.3 for every vertex in the run.
                                foreach (int c in cVertex)
                                {
                                    if (lAssign != -1)
                                    {
                                        if (rAssign != -1)
                                        {
                                            occupiedr[c] = (occupiedr[path[lAssign]] + occupiedr[rAssign]) * 0.5; 
                                        }
                                        else
                                            occupiedr[c] = occupiedr[path[lAssign]];
                                        occupied[c] = occupied[path[lAssign]];
                                    }
                                    else
                                    {
                                        occupied[c] = occupied[rAssign];
                                        occupiedr[c] = occupiedr[rAssign];
                                    }

                                  }

                                // Resumes past the right-hand assigned vertex, which needs no
                                // filling. The filled values stay in occupied and occupiedr, so
                                // later paths treat these vertices as assigned.
                                k = tempIndex - 1; // update k
                            }
                            else k--;
                        }

                       
                            // Step between samples, at least 1. Example: a path of 43 vertices
                            // gives 42 / 21 = 2, so samples sit at indices 40, 38, ..., 2, twenty
                            // in all. A path of 10 vertices gives step 1 and only 9 samples,
                            // leaving the remaining radius entries at 0.
                            int nSamplePathPoints = (path.Length - 1) / (kDimension + 1);
                            if (nSamplePathPoints == 0) nSamplePathPoints = 1;
                            // put nodePairs from the k - 1 to 0. Include the k + 1 to the end
                            // Pick k of them, sampling edge of longer size
                            double[] distort = new double[kDimension + 1];
                            List<Isoline> tLine = new List<Isoline>();
                            // Samples from just inside anchor i toward anchor j. The loop also
                            // stops when ia drops below 0 before cc reaches kDimension.
                            for (int ia = path.Length - 1 - nSamplePathPoints, cc = 0;
                                ia >= 0 && cc < kDimension;
                                cc++)
                            {

                                distort[cc] = occupiedr[path[ia]];
                                // Relies on occupied holding sampleIsoList indices, after
                                // FilterIsolines and the filling above.
                                tLine.Add(sampleIsoList[occupied[path[ia]]]);
                                ia -= nSamplePathPoints;
                            }
                            // Vertex count of the path divided by the largest hop distance between
                            // anchors: 43 vertices with max2AnchorsDist 50 give 0.86.
                            distort[kDimension] = (double)path.Length / max2AnchorsDist; 
                            anchors[i].descriptor[count] = distort;
                            anchors[i].paths[count++] = tLine.ToArray();
                        
                    }
                }
            }
            // Scale factor: the mean of the radius entries of all descriptors. The last (length)
            // entry is left out of both the factor and the scaling below.
            double meanRadius = 0;
            int nEntries = 0;

            for (int i = 0; i < nAnchor; ++i)
            {
                int nPaths = anchors[i].descriptor.Length;
                for (int j = 0; j < nPaths; ++j)
                {
                    int len = anchors[i].descriptor[j].Length - 1;
                    for (int k = 0; k < len; ++k)
                    {
                        meanRadius += anchors[i].descriptor[j][k];
                    }
                    nEntries += len;
                }
            }
            // The unfilled 0 entries of short paths count toward the mean. Example: 40 radius
            // entries summing to 8 give a mean of 0.2, so an entry of 0.3 becomes 1.5.
            meanRadius /= nEntries;

            for (int i = 0; i < nAnchor; ++i)
            {
                int nPaths = anchors[i].descriptor.Length;
            
                    for (int j = 0; j < nPaths; ++j)
                    {
                        int len = anchors[i].descriptor[j].Length - 1;
                        for (int k = 0; k < len; ++k)
                        {
                            anchors[i].descriptor[j][k] = anchors[i].descriptor[j][k] / meanRadius;
                        }
                    }
                
            }
        
        }

        private void CreatePathsDescriptor()
        {
            // Order matters: the harmonic fields need anchorDist, the isolines need the fields and
            // maxAnchordist, filtering needs fullIsoList, and the vectors need occupied,
            // sampleIsoList and max2AnchorsDist.
            ObtainAnchorsDist();
            ObtainHarmonic();
            ObtainIsolines();
            FilterIsolines();
            ObtainFVectors();
        }

        public double[][][] Descriptor()
        {
            // Needs Solve to have run. It returns the anchors' own descriptor arrays, so changes
            // made by the caller show up in later calls. dst[i][c] is the vector for the c-th
            // other anchor of anchor i.
            int nAnchors = anchors.Length;
            double[][][] dst = new double[nAnchors][][];
            for (int i = 0; i < nAnchors; ++i)
            {
                dst[i] = anchors[i].descriptor;
            }
            return dst;
        }

        /// <summary>
        /// color of the isoline
        /// </summary>
        /// <param name="anchor"></param>
        /// <param name="color"></param>
        public void AssignAnchorColor(int anchor, int color)
        {
            // color is an index into Program.displayProperty.ColorMall used when DrawFeaturePoints
            // draws that anchor; anchorColor exists only after Solve has run.
            anchorColor[anchor] = color;
        }
        int source;

        /// <summary>
        /// Anchor index whose isolines DrawIsolines shows and whose paths DrawPaths shows.
        /// </summary>
        public int Source
        {
            get { return source; }
            set { source = value; }
        }
        int target;

        /// <summary>
        /// Row into anchors[Source].paths, so it counts the other anchors, skipping Source itself,
        /// rather than naming an anchor.
        /// </summary>
        public int Target
        {
            get { return target; }
            set { target = value; }
        }
        bool showIsoSamples;

        public bool ShowIsoSamples
        {
            get { return showIsoSamples; }
            set { showIsoSamples = value; }
        }

        bool showIsolines;

        public bool ShowIsolines
        {
            get { return showIsolines; }
            set { showIsolines = value; }
        }
        bool showPath;

        public bool ShowPath
        {
            get { return showPath; }
            set { showPath = value; }
        }

        /// <summary>
        /// about OpenGL
        /// </summary>
        public void Display()
        {
            // Each flag draws one layer over the current GL state; drawing isolines, samples and
            // paths needs Solve to have run.
            if (displayFeaturePoints)
                DrawFeaturePoints();

            if (showIsolines)
            {
                DrawIsolines(source);
            }
            if (showIsoSamples)
            {
                DrawSampleIsolines();
            }
            if (showPath)
                DrawPaths(source, target);
            
        }

        #region drawing
        private void DrawFeaturePoints()
        {
            // The spheres are placed at originalPos, while the labels below use the live mesh
            // positions and normals.
            if (featurePoints.Count <= 0) return;
            if (featurePointsError.Count <= 0) return;


            // draw the feature vertices
            OpenGL.glPushAttrib(OpenGL.GL_LIGHTING_BIT | OpenGL.GL_POLYGON_BIT);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);
            GLUquadric q = GLU.gluNewQuadric();

            int i = 0;
            foreach (int p in featurePoints)
            {
                // While anchorColor has not been created every sphere uses the mesh colour;
                // otherwise feature i takes ColorMall[anchorColor[i]].
                Color c = anchorColor == null ? Program.displayProperty.MeshColor : Program.displayProperty.ColorMall[anchorColor[i++]];
                OpenGL.glColor3ub(c.R, c.G, c.B);
                OpenGL.glPushMatrix();
                OpenGL.glTranslated(originalPos[3 * p], originalPos[3 * p + 1], originalPos[3 * p + 2]);
                GLU.gluSphere(q, 0.01, 20, 20);
                OpenGL.glPopMatrix();
            }
            GLU.gluDeleteQuadric(q);
            OpenGL.glPopAttrib();


            Vector3d p0, v, tip, tip1;
            int tindex=0;
            foreach (int p in featurePoints)
            {
                // Only the first featureNumber features get a label.
                if (tindex >= featureNumber) break;
                // original tip
                p0 = new Vector3d(mesh.VertexPos, p * 3);
                v = new Vector3d(mesh.VertexNormal, p * 3);
                // The line runs 0.1 times the vertex normal from the vertex, and the number is
                // printed at 0.12 times the normal.
                tip = p0 + v * 0.1;
                tip1 = p0 + v * 0.12;
                string text = tindex.ToString();
                tindex++;
                OpenGL.glBegin(OpenGL.GL_LINES);
                OpenGL.glColor3f(0, 0.4f, 0.6f);


                OpenGL.glVertex3d(p0.x, p0.y, p0.z);
                OpenGL.glColor3f(1, 0.8f, 0.8f);
                OpenGL.glVertex3d(tip.x, tip.y, tip.z);
                OpenGL.glEnd();
                OpenGL.glColor3f(0, 0.4f, 0.6f);
                Program.Print3DText(tip1, text);
                OpenGL.glArrayElement(p);


            }

        }

        private void DrawIsolines(int source)
        {
            // Draws every component at every isovalue of anchor source, skipping isovalues that
            // have no isoline.
            if(isolines == null) return;
            Isoline[][] lines = isolines[source];
            if(lines != null)
                for (int i = 0; i < lines.Length; ++i)
                {
                    if (lines[i] != null)
                        for (int j = 0; j < lines[i].Length; ++j)
                        {
                            DrawIsoline(lines[i][j]);                            
                        }
                }
        }
        /// <summary>
        /// lines, colors, width, curvature
        /// </summary>
        private void DrawIsoline(Isoline line)
        {
            // iso lines
            OpenGL.glPushAttrib(OpenGL.GL_LINE_BIT | OpenGL.GL_ENABLE_BIT);
            // Draws each face segment from p to q in red, two pixels wide, lit with the face
            // normal n1. The calls after the pop switch polygon offset fill and culling on and
            // lighting and normalisation off, whatever the caller had before.
            OpenGL.glLineWidth(2f);
            OpenGL.glEnable(OpenGL.GL_LINE_SMOOTH);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glEnable(OpenGL.GL_NORMALIZE);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_LINE);
            OpenGL.glDisable(OpenGL.GL_POLYGON_OFFSET_FILL);
            OpenGL.glEnable(OpenGL.GL_CULL_FACE);

            OpenGL.glColor3f(0.9f, 0, 0);
            OpenGL.glBegin(OpenGL.GL_LINES);

            foreach (FaceRecord fr in line.faces)
            {
                Vector3d p = fr.p;
                Vector3d q = fr.q;
                Vector3d norm = fr.n1;
                OpenGL.glNormal3d(norm.x, norm.y, norm.z);
                OpenGL.glVertex3d(p.x, p.y, p.z);
                OpenGL.glVertex3d(q.x, q.y, q.z);
            }
            OpenGL.glEnd();
            OpenGL.glPopAttrib();
            OpenGL.glEnable(OpenGL.GL_POLYGON_OFFSET_FILL);
            OpenGL.glEnable(OpenGL.GL_CULL_FACE);
            OpenGL.glDisable(OpenGL.GL_LIGHTING);
            OpenGL.glDisable(OpenGL.GL_NORMALIZE);
        }

        private void DrawSampleIsolines()
        {
            // Needs FilterIsolines to have filled sampleIsoList.
            foreach (Isoline iso in sampleIsoList)
            {
                DrawIsoline(iso);
            }
        }

        /// <summary>
        /// iso lines, colors, width, curvature
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private void DrawPaths(int source, int target)
        {
            // target counts the other anchors of source in index order, skipping source; each
            // sampled isoline on that path is drawn.
            Isoline[] paths = anchors[source].paths[target];
            if (paths != null)
            {
                for (int i = 0; i < paths.Length; ++i)
                {
                    DrawIsoline(paths[i]);
                }
            }
        }

        private void DrawVertex(int vertexIndex)
        {
            // draw the feature vertices
            OpenGL.glPushAttrib(OpenGL.GL_LIGHTING_BIT | OpenGL.GL_POLYGON_BIT);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);
            GLUquadric q = GLU.gluNewQuadric();

            // Half the sphere radius used for features, drawn in the point colour at the vertex's
            // original position.
            Color c = Program.displayProperty.PointColor;
            OpenGL.glColor3ub(c.R, c.G, c.B);
            OpenGL.glPushMatrix();
            OpenGL.glTranslated(originalPos[3 * vertexIndex], originalPos[3 * vertexIndex + 1], originalPos[3 * vertexIndex + 2]);
            GLU.gluSphere(q, 0.005, 20, 20);
            OpenGL.glPopMatrix();
            GLU.gluDeleteQuadric(q);
            OpenGL.glPopAttrib();
        }

       

        #endregion //drawing

        #region CotangentLaplacianMatrix
        /// <summary>
        /// Builds L from originalPos, so every rebuild gives the same matrix. For each face, the
        /// cotangent of the angle at a corner (the dot product of its two edges over the length of
        /// their cross product) is added to the opposite edge: +c off the diagonal both ways and -c
        /// on both ends' diagonals. Every row therefore sums to 0 and L is symmetric.
        /// </summary>
        private SparseMatrix CotangentLaplacianMatrix()
        {
            int rowSize = mesh.VertexCount;
            int nFace = mesh.FaceCount;
            SparseMatrix L = new SparseMatrix(rowSize, rowSize);

            int k = 0, l = 0;
            while (k < nFace)
            {
                int v0 = mesh.FaceIndex[l];
                int v1 = mesh.FaceIndex[l + 1];
                int v2 = mesh.FaceIndex[l + 2];

                Vector3d p0 = new Vector3d(originalPos, (v0) * 3);
                Vector3d p1 = new Vector3d(originalPos, (v1) * 3);
                Vector3d p2 = new Vector3d(originalPos, (v2) * 3);

                // Example: a right angle at v0 gives c0 = 0, and 45-degree angles at v1 and v2
                // give c1 = c2 = 1. A face with zero area divides by zero.
                double c0 = (p1 - p0).Dot(p2 - p0) / (p1 - p0).Cross(p2 - p0).Length();
                double c1 = (p2 - p1).Dot(p0 - p1) / (p2 - p1).Cross(p0 - p1).Length();
                double c2 = (p0 - p2).Dot(p1 - p2) / (p0 - p2).Cross(p1 - p2).Length();

                // c0, the cotangent at v0, weights edge v1-v2; c1 weights v2-v0 and c2 weights
                // v0-v1.
                L.AddValueTo(v1, v1, -c0);
                L.AddValueTo(v1, v2, c0);
                L.AddValueTo(v2, v2, -c0);
                L.AddValueTo(v2, v1, c0);
                L.AddValueTo(v2, v2, -c1);
                L.AddValueTo(v2, v0, c1);
                L.AddValueTo(v0, v0, -c1);
                L.AddValueTo(v0, v2, c1);
                L.AddValueTo(v0, v0, -c2);
                L.AddValueTo(v0, v1, c2);
                L.AddValueTo(v1, v1, -c2);
                L.AddValueTo(v1, v0, c2);

                k++;
                l += 3;

            }
            return L;
        }
        #endregion CotangentLaplacianMatrix
        #region UniformLaplacianMatrix
        /// <summary>
        /// Same pattern with weight 1 per face, so an edge shared by two faces ends at 2 and each
        /// diagonal is minus the sum of the rest of its row.
        /// </summary>
        private SparseMatrix UniformLaplacianMatrix()
        {
            int rowSize = mesh.VertexCount;
            int nFace = mesh.FaceCount;
            SparseMatrix L = new SparseMatrix(rowSize, rowSize);

            int k = 0, l = 0;
            while (k < nFace)
            {
                int v0 = mesh.FaceIndex[l];
                int v1 = mesh.FaceIndex[l + 1];
                int v2 = mesh.FaceIndex[l + 2];


                double c0 = 1;
                double c1 = 1;
                double c2 = 1;

                L.AddValueTo(v1, v1, -c0);
                L.AddValueTo(v1, v2, c0);
                L.AddValueTo(v2, v2, -c0);
                L.AddValueTo(v2, v1, c0);
                L.AddValueTo(v2, v2, -c1);
                L.AddValueTo(v2, v0, c1);
                L.AddValueTo(v0, v0, -c1);
                L.AddValueTo(v0, v2, c1);
                L.AddValueTo(v0, v0, -c2);
                L.AddValueTo(v0, v1, c2);
                L.AddValueTo(v1, v1, -c2);
                L.AddValueTo(v1, v0, c2);

                k++;
                l += 3;
            }
            return L;
        }
        #endregion UniformLaplacianMatrix

        #region MultiplyATA
        /// <summary>
        /// Forms Aᵀ A from the column-compressed A without building a transpose. Each entry is
        /// threaded into a forward list through its row, and column c of the product sums A[r,c]
        /// times A[r,col] over the entries from column c onward in row r. Only columns at or after
        /// c are reached, so the result keeps the lower triangle, diagonal included.
        /// </summary>
        private CCSMatrix MultiplyATA(CCSMatrix A)
        {
            // convert to CRS
            int[] rowRoot = new int[A.RowSize];
            // crossLink1[j] is the next entry, in column order, of the same row as entry j, or -1
            // at the end; crossLink2[j] is entry j's column.
            int[] crossLink1 = new int[A.NumNonZero];
            int[] crossLink2 = new int[A.NumNonZero];

            int i;
            for (i = 0; i < rowRoot.Length; ++i)
                rowRoot[i] = -1;
            for (i = 0; i < crossLink1.Length; ++i)
                crossLink1[i] = -1;

            #region conversion to CRS
            // Columns are scanned in order, so each row's list links its entries by increasing
            // column; rowRoot holds the row's latest entry while linking.
            for (int col = 0; col < A.ColumnSize; ++col)
            {
                for (int j = A.ColIndex[col]; j < A.ColIndex[col + 1]; ++j)
                {
                    int row = A.RowIndex[j];

                    // insert into the rowlink list
                    // we insert to the head
                    if (rowRoot[row] != -1)
                    {
                        crossLink1[rowRoot[row]] = j;
                    }
                    rowRoot[row] = j;
                    crossLink2[j] = col;
                }
            }
            rowRoot = null;
            #endregion conversion to CRS


            // now, we need to do a matrix-matrix multiplication, so we apply a CRS to matrix A times a CCS matrix A
            // but the resulting matrix is CCS
            // (1) we know the length of each column (which is the multiplication of the nonzeros in a CRS row and
            // nonzeros in a CCS column).            
            CCSMatrix ret = new CCSMatrix(A.ColumnSize, A.ColumnSize);

            Set<int> colLink = new Set<int>();
            double[] sum = new double[A.ColumnSize];
            List<int> retRowIndex = new List<int>();
            List<double> retValues = new List<double>();
            for (i = 0; i < A.ColumnSize; ++i)
                sum[i] = 0;

            for (int currentCol = 0; currentCol < A.ColumnSize; ++currentCol)
            {
                for (int i1 = A.ColIndex[currentCol]; i1 < A.ColIndex[currentCol + 1]; ++i1)
                {
                    int currentRow = A.RowIndex[i1];
                    double value = A.Values[i1];

                    // Example: row r with entries in columns 2, 5 and 7 adds A[r,5]·A[r,5] at row
                    // 5 and A[r,5]·A[r,7] at row 7 to column 5 of the product, and nothing at row
                    // 2.
                    for (int j = i1; ; j = crossLink1[j])
                    {
                        int col = crossLink2[j];
                        colLink.Add(col);
                        sum[col] += value * A.Values[j];
                        if (crossLink1[j] == -1)
                            break;
                    }
                }

                // Sorted so each column's row indices ascend.
                int[] cols = colLink.ToArray();
                Array.Sort(cols);
                int nonzeroCount = 0;
                foreach (int c in cols)
                {
                    // Sums that come out exactly 0 are not stored. Slots are reset as they are
                    // used, so sum is all zero again for the next column.
                    if (sum[c] != 0)
                    {
                        retRowIndex.Add(c);
                        retValues.Add(sum[c]);
                        sum[c] = 0;
                        nonzeroCount++;
                    }
                }

                // Column pointers accumulate from ColIndex[0] of the new matrix.
                ret.ColIndex[currentCol + 1] = ret.ColIndex[currentCol] + nonzeroCount;
                colLink.Clear();
            }

            ret.RowIndex = retRowIndex.ToArray();
            retRowIndex = null;
            ret.Values = retValues.ToArray();
            retValues = null;

            return ret;
        }
        #endregion MultiplyATA

        #region CholeskyFactorization
        /// <summary>
        /// Passes the pinned CCS arrays to the native factoriser and returns its handle; the arrays
        /// are pinned only for the call. The caller owns the handle and releases it with
        /// FreeSolver.
        /// </summary>
        private unsafe void* Factorization(CCSMatrix C)
        {
            fixed (int* pra = C.RowIndex, pca = C.ColIndex)
            {
                fixed (double* pv = C.Values)
                {
                    return CreaterCholeskySolver(C.ColumnSize, C.NumNonZero, pra, pca, pv);
                }
            }
        }
        #endregion CholeskyFactorization

        #region Dispose
        

        /// <summary>
        /// Must be public to support the using() call.
        /// </summary>
        public unsafe void Dispose()
        {
            // Frees the Cholesky handle and sets it to null, so a second call or the finalizer
            // frees nothing more.
            if (solver != null)
            {
                FreeSolver(solver);
                solver = null;
            }
        }
        #endregion Dispose
    }

}
