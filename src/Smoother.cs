/*
 * Smooths or denoises a triangle mesh in place with one of several filters chosen by
 * SmoothOption.SmoothStyle and run by Process. Process first refreshes shared data: face areas,
 * boundary flags, per-face weights, the mean spacing avgeLen and a CurvatureFlow helper. The
 * chosen method then either filters vertex positions directly, or filters face normals and moves
 * vertices to fit them, by local iteration or by sparse least squares through native Cholesky
 * calls. Positions and normals are copied at construction, so RestorePositions and the parameter
 * setters rerun from the same starting mesh, and collapsePos keeps the latest result. Stored
 * per-iteration layers feed error measures against a reference mesh, and OpenGL routines draw
 * colour overlays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using MyGeometry;
using CsGL.OpenGL ;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using gl = CsGL.OpenGL.OpenGL;


namespace IsolineEditing
{
    /// <summary>
    /// Holds one mesh and one option set; the smoothing methods read and write the Mesh arrays
    /// (VertexPos, FaceNormal, VertexNormal, DualVertexPos) directly, so a method's result is
    /// whatever it leaves there. Every sparse solve here follows one sequence on the native
    /// library: CreaterCholeskySolver on the symmetric normal matrix through Factorization, Solve
    /// once per right-hand side, then FreeSolver on the returned handle, which the calling method
    /// owns and frees before returning.
    /// </summary>
    [TypeConverter(typeof(DeformerConverter))]
    public class Smoother:IDisposable 
    {
        #region access Taucs Library
        /// <param name="n">size of the CCS matrix(symmetric squared matrix)</param>
        /// <param name="nnz">num of non-zero elements</param>
        /// <param name="rowIndex">row indexes</param>
        /// <param name="colIndex">col indexes</param>
        /// <param name="value">values</param>
        [DllImport("taucs.dll", EntryPoint = "CreaterCholeskySolver")]
        private unsafe static extern void* CreaterCholeskySolver(int n,int nnz,int* rowIndex,int* colIndex,double* value);
        /// <param name="x">the unknown</param>
        /// <param name="b">result of Ax</param>
        [DllImport("taucs.dll", EntryPoint = "Solve")]
        private unsafe static extern int Solve(void* solver, double* x, double *b);
        [DllImport("taucs.dll", EntryPoint = "SolveEx")]
        private unsafe static extern double SolveEx(void *solver,double *x,int xIndex,double *b,int bIndex);
        [DllImport("taucs.dll", EntryPoint = "FreeSolver")]
        private unsafe static extern int FreeSolver(void* sp);
        [DllImport("taucs.dll", EntryPoint = "CreaterSymbolicSolver")]
        private unsafe static extern void* CreaterSymbolicSolver(int n, int nnz, int* rowIndex, int* colIndex, double* value);
        [DllImport("taucs.dll", EntryPoint = "FreeSymbolicSolver")]
        private unsafe static extern void FreeSymbolicSolver (void* sp);
        [DllImport("taucs.dll", EntryPoint = "NumericFactor")]
        private unsafe static extern int NumericFactor(void *sp, int n, int nnz, int* rowIndex, int* colIndex, double* value);
        [DllImport("taucs.dll", EntryPoint = "FreeNumericFactor")]
        private unsafe static extern void FreeNumericFactor(void *sp);
        [DllImport("taucs.dll", EntryPoint = "NumericSolve")]
        private unsafe static extern int NumericSolve(void *sp, double *x, double *b);
        #endregion

        /// <summary>
        /// Mesh edited in place. Some methods install new arrays rather than editing the old ones
        /// (for example mesh.VertexPos = initialPos), so a local reference taken before such a call
        /// keeps pointing at the previous array.
        /// </summary>
        private Mesh mesh;
        /// <summary>
        /// Per-vertex RGB triples in the range 0 to 1, three doubles per vertex, filled by
        /// AssignVColorByGradient or AssignVColorbyGroupId and handed to glColorPointer in
        /// DrawVrtsByColors.
        /// </summary>
        private double[] vcolor;
        /// <summary>
        /// Per-face RGB triples, filled by AssignTColorByGradient when TriConstraint is set and
        /// read one face at a time in DrawTrisByColors.
        /// </summary>
        private double[] tcolor;
        /// <summary>
        /// Position snapshot taken in the constructor. RestorePositions, ReSolve and
        /// DisplayOriginalMesh install clones of it, so the snapshot itself is never handed to the
        /// mesh and stays as it was at construction.
        /// </summary>
        private double[] originalPos;
        /// <summary>
        /// Last result of Process, ReSolve and the bilateral and Laplacian methods (the starting
        /// positions before any), shown when DisplayOriginalMesh is off.
        /// </summary>
        private double[] collapsePos;
        /// <summary>
        /// Per-vertex positional weight, set to opt.VrtposWeight in the constructor and multiplied
        /// by (1 - Lambda) in the constraint rows of TBasedImplicitUpdate.
        /// </summary>
        private double[] vposWeight;
        /// <summary>
        /// Per-face data weight in the normal least-squares system (TNSmooth and
        /// TBasedWNormalLapMatrix); it starts at NomPosWeight and InitialAreasAndWeights replaces
        /// it with area ratios unless UseUniformPosWeight is set.
        /// </summary>
        private double[] fposWeight;
        /// <summary>
        /// Per-face scale of the smoothing row in TBasedWNormalLapMatrix and of the neighbour mean
        /// in StepNormalFiltering; starts at LapPosWeight.
        /// </summary>
        private double[] flapWeight;
        /// <summary>
        /// Face-by-face system matrix built by TBasedWNormalLapMatrix. TNSmooth appends F data rows
        /// to it, which is why TBasedNormalSmoothing rebuilds it before each TNSmooth call.
        /// </summary>
        private SparseMatrix L;
        /// <summary>
        /// Shared option object. The constructor copies several values out of it, and the public
        /// parameter properties write into it and then rerun Process.
        /// </summary>
        public SmoothOption opt;
        /// <summary>
        /// Curvature helper created anew by each Process call and read by the SGP methods and
        /// DrawPDirections, so DrawPDirections needs Process to have run first.
        /// </summary>
        private CurvatureFlow curvaturer;
        /// <summary>
        /// Spatial scale set by ObtainDcDs: the mean distance from the sample vertex to its
        /// one-ring neighbours.
        /// </summary>
        private double dc;
        /// <summary>
        /// Height scale set by ObtainDcDs: the standard deviation of the neighbours' distances from
        /// the sample vertex's tangent plane.
        /// </summary>
        private double ds;
        /// <summary>
        /// Search radius for the neighbour gathering in BilateralFiltering, set to twice dc.
        /// </summary>
        private double kernelSize;
        private bool displayVColor;
        private bool displayTColor;
        /// <summary>
        /// Per-vertex length of the summed anisotropic curvature vector from CalcVMCs, used only to
        /// colour vertices.
        /// </summary>
        private double[] vmcs;
        /// <summary>
        /// Face areas measured on mesh.OriginalPosition, filled by CalcOrigiModelAreas.
        /// </summary>
        private double[] originalMeshAreas;
        /// <summary>
        /// In TNSmooth, false appends the data rows to L, true writes them into rows F to 2F-1 of L
        /// instead; a bool field starts false.
        /// </summary>
        private bool postSmoothing;
        /// <summary>
        /// Set true in InitialAreasAndWeights for faces with fewer than three edge neighbours.
        /// </summary>
        private bool[] fAtBoundary;
        /// <summary>
        /// Set true where a vertex's face count differs from its neighbour-vertex count: a closed
        /// fan of k faces has k neighbours, an open fan of k faces has k+1. TBasedImplicitUpdate
        /// pins such vertices with BoundaryWeight.
        /// </summary>
        private bool[] vAtBoundary;
        /// <summary>
        /// Per-face area, computed in InitialAreasAndWeights and refreshed by
        /// UpdateAreasAndNormals; ExplicitAnisotropicMC and the bilateral area weights read it
        /// without refreshing it.
        /// </summary>
        private double[] triArea;
        /// <summary>
        /// Mean distance from each face's dual point to those of its edge neighbours; FaceWeight
        /// uses it as the spatial scale when UseAdaptiveSpatialDeviation is on.
        /// </summary>
        private double[] perFaceSpatialDist;
        /// <summary>
        /// Mean face area, the divisor that gives an average-sized face a FacePosWeights value of
        /// 1.
        /// </summary>
        private double avgtArea;
        /// <summary>
        /// Normal copies taken in the constructor; AssessError measures how far the face normals
        /// have turned from prevfNormals.
        /// </summary>
        private double[] prevvNormals;
        private double[] prevfNormals;
        /// <summary>
        /// Per-face scores from ObtainTriWeights, recomputed whenever TriConstraint is assigned and
        /// shown as face colours.
        /// </summary>
        private double[] triWeights;
        /// <summary>
        /// Per-face neighbour sets from GetNeighbors, built for the OneRingNeighbor value current
        /// at that time; SimilarityMatrix and NLMeanNormalUpdate_01 read them, and
        /// General_Neighborhood rebuilds them after changing the type.
        /// </summary>
        private List<HashSet<int>> neighbors;
        private bool displayOriginalMesh;

        /// <summary>
        /// When true, BilateralFiltering_original, ItSmartSmooth and the normal filters push
        /// per-iteration copies of positions, face areas or face normals into the lists below;
        /// Process clears the lists before each run.
        /// </summary>
        private bool saveIterativeInfos = true;
        /// <summary>
        /// One face-normal array per normal iteration, replayed by MSAE and NErrorAccess.
        /// </summary>
        private List<double[]> faceNormalLayers = new List<double[]>();
        /// <summary>
        /// One position array per pass of BilateralFiltering_original or ItSmartSmooth; each push
        /// is paired with one push to areaLayers, so index i of both lists belongs to the same pass
        /// in VErrorAccess.
        /// </summary>
        private List<double[]> vertexPosLayers = new List<double[]>();
        private List<double[]> areaLayers = new List<double[]>();
        /// <summary>
        /// Fixed 3D points where DisplayParameters prints the gs and gc values.
        /// </summary>
        private Vector3d fixpos1 = new Vector3d(0.5, 0, 0);
        private Vector3d fixpos2 = new Vector3d(0, 0.5, 0);

        /// <summary>
        /// Takes the position and normal snapshots before any smoothing, so every later restore
        /// starts from the same mesh. The per-element weight arrays are sized to the mesh and
        /// filled from opt, GetNeighbors fills the per-face neighbour cache from the current
        /// OneRingNeighbor, and the three sigma values are copied last. For a mesh with 100
        /// vertices and 196 faces, vcolor holds 300 doubles and tcolor 588.
        /// </summary>
        public Smoother(Mesh m, SmoothOption opt)
        {
            mesh = m;
            this.opt = opt;
            vcolor = new double[3 * m.VertexCount];
            tcolor = new double[3 * m.FaceCount];
            originalPos = mesh.VertexPos.Clone() as double[];
            collapsePos = mesh.VertexPos.Clone() as double[];
            origvnormals = mesh.VertexNormal.Clone() as double[];
            origfnormals = mesh.FaceNormal.Clone() as double[];
            prevvNormals = mesh.VertexNormal.Clone() as double[];
            prevfNormals = mesh.FaceNormal.Clone() as double[];
            vposWeight = new double[m.VertexCount];
            fposWeight = new double[m.FaceCount];
            flapWeight = new double[m.FaceCount];
            vAtBoundary = new bool[m.VertexCount];
            fAtBoundary = new bool[m.FaceCount];
            if (opt != null)
            {
                for (int i = 0; i < m.VertexCount; i++)
                    vposWeight[i] = opt.VrtposWeight;
                for (int i = 0; i < m.FaceCount; i++)
                {
                    fposWeight[i] = opt.NomPosWeight;
                    flapWeight[i] = opt.LapPosWeight;
                }
            }
            GetNeighbors();
            sigma1 = opt.Sigma1;
            sigma2 = opt.Sigma2;
            sigma3 = opt.Sigma3;
        }

        ~Smoother()
        {
            Dispose();
        }

        /// <summary>
        /// Pins the three CCS arrays for the duration of the native call and returns the handle
        /// from CreaterCholeskySolver; callers pass it to Solve for each right-hand side and
        /// release it with FreeSolver. Every caller here passes AᵀA, which is symmetric.
        /// </summary>
        private unsafe void* Factorization(CCSMatrix C)
        {
            fixed (int* ri = C.RowIndex, ci = C.ColIndex)
            {
                fixed (double* val = C.Values)
                {
                    return CreaterCholeskySolver(C.ColumnSize, C.NumNonZero, ri, ci, val);
                }
            }
        }

        /// <summary>
        /// Adds zero-mean normal noise along each vertex normal, scaled to the mesh: the spread is
        /// 0.1 times the mean edge length. Edges are summed once per face side, so an interior edge
        /// counts twice; with 196 faces the divisor is 588. For a mean edge of 0.02 the spread is
        /// 0.002, so nearly all offsets fall within about 0.006 either way. ComputeFaceNormal and
        /// ComputeVertexNormal then run on the noisy positions.
        /// </summary>
        public void AddGaussianNoise()
        {
            double meanEdgeLength = 0;
            for (int i = 0; i < mesh.FaceCount; i++)
            {
                int k = i * 3;
                int fst = mesh.FaceIndex[k];
                int snd = mesh.FaceIndex[k + 1];
                int trd = mesh.FaceIndex[k + 2];
                Vector3d f = new Vector3d(mesh.VertexPos, fst*3);
                Vector3d s = new Vector3d(mesh.VertexPos,snd*3);
                Vector3d t = new Vector3d(mesh.VertexPos,trd*3);
                meanEdgeLength+=(f-s).Length();
                meanEdgeLength+=(f-t).Length();
                meanEdgeLength+=(t-s).Length();
            }
            meanEdgeLength/=(3*mesh.FaceCount);
            double mean = 0.0;
            double stdev = 0.1 * meanEdgeLength;
            MathNet.Numerics.Distributions.NormalDistribution normDistri= new MathNet.Numerics.Distributions.NormalDistribution (mean, stdev);
            // Each vertex draws its own sample and moves only along its own current vertex normal.
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                double offset = normDistri.NextDouble ();
                Vector3d normal = new Vector3d(mesh.VertexNormal, i*3);
                mesh.VertexPos[3 * i] += offset * normal.x;
                mesh.VertexPos[3 * i + 1] += offset * normal.y;
                mesh.VertexPos[3 * i + 2] += offset * normal.z;
            }
            mesh.ComputeFaceNormal();
            mesh.ComputeVertexNormal();
        }

        //calculate dc and ds according to equation (2) and equation (3)
        private void ObtainDcDs()
        {
            //calculate the average length of the edges which are incident at this sample
            dc = avgeLen;
            // Derives the bilateral scales from the one-ring of vertex opt.Sample: dc becomes the
            // mean neighbour distance (replacing the avgeLen value set just before), kernelSize
            // twice dc, and ds the population standard deviation of the neighbours' absolute
            // heights above the sample's tangent plane. Example: heights 0 and 0.02 give mean
            // 0.01, variance 0.0001 and ds = 0.01. opt.Sample must be a valid vertex index;
            // BilateralFiltering returns early on -1.
            int center = opt.Sample;
            int local_size = (mesh.AdjVV[center].Length);
            double[] distri = new double[local_size]; //distributions of distances of neighbors and center from center normal plane
            double sum = 0.0;
            Vector3d center_pos = new Vector3d(mesh.VertexPos , center*3);
            Vector3d center_normal = new Vector3d(mesh.VertexNormal, center*3);
            int p = 0;
            foreach (int v in mesh.AdjVV[center])
            {
                Vector3d v_pos = new Vector3d(mesh.VertexPos, v * 3);
                // Taking the absolute value makes neighbours above and below the tangent plane
                // count alike.
                distri[p++] = Math.Abs((v_pos-center_pos).Dot (center_normal));
                sum += (v_pos - center_pos).Length();
            }
            dc = sum / local_size;
            kernelSize = dc * 2;

            //average distance from the normal plane
            double avg_dist_normal = 0.0;
            for (int i = 0; i < local_size; i++)
                avg_dist_normal += distri[i];
            avg_dist_normal /= local_size;
            //standard-variance 
            double var = 0.0;
            for (int i = 0; i < local_size; i++)
            {
                double tmp = distri[i] - avg_dist_normal;
                var += tmp * tmp;
            }
            ds = Math.Sqrt(var / local_size);
        }

        /// <summary>
        /// Breadth-first walk over vertex adjacency from v that admits a vertex only if its
        /// straight-line distance to v is below r. Vertices outside r are never expanded, so a
        /// vertex inside the ball that is reachable only through outside vertices is left out. The
        /// set includes v itself; BilateralFiltering removes it.
        /// </summary>
        private HashSet<int> ObtainLocalNeighbors(int v,double r)
        {
            Queue<int> Q = new Queue<int>();
            HashSet<int> set = new HashSet<int>();
            Q.Enqueue(v);
            set.Add(v);
            Vector3d center = new Vector3d(mesh.VertexPos, v * 3);
            while (Q.Count > 0)
            {
                int id = Q.Dequeue();
                foreach (int k in mesh.AdjVV[id])
                {
                    Vector3d p = new Vector3d(mesh.VertexPos, k * 3);
                    double dist = (p - center).Length();
                    if (dist < r && !set.Contains(k))
                    {
                        Q.Enqueue(k);
                        set.Add(k);
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Sets opt.Sample to the first vertex whose Flag is nonzero, or to -1 when none is, which
        /// BilateralFiltering treats as nothing to do.
        /// </summary>
        private void ObtainSamplePoint()
        {
            opt.Sample = -1;
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                if (mesh.Flag[i] != 0)
                {
                    opt.Sample = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Runs opt.Iterator passes of a vertex bilateral filter. Each vertex moves along its own
        /// normal by a weighted mean of its neighbours' heights h above its tangent plane, weighted
        /// by exp(-t²/2dc²)·exp(-h²/2ds²) for a neighbour at distance t. dc and ds are fixed once
        /// from the sample before the loop. All new positions are gathered before any is written,
        /// so every vertex in a pass reads the same old mesh; normals are recomputed after each
        /// pass, and positions and face areas are stored per pass when saveIterativeInfos is on.
        /// </summary>
        public void BilateralFiltering_original()
        {
            ObtainDcDs();
            for (int k = 0; k < opt.Iterator; k++)
            {
                Vector3d[] res = new Vector3d[mesh.VertexCount]; //at every iteration, save the result
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    HashSet<int> neighbors = new HashSet<int>();
                    // FIRSTORDER uses the one-ring; otherwise the two-ring is gathered through
                    // each neighbour's ring, which also reaches i itself, so i is removed.
                    if (opt.OneRingNeighbor == SmoothOption.OneRingType.FIRSTORDER)
                    {
                        foreach (int neighbor in mesh.AdjVV[i])
                        {
                            neighbors.Add(neighbor);
                        }
                    }
                    else
                    {
                        foreach (int neighbor in mesh.AdjVV[i])
                        {
                            foreach (int nneighbor in mesh.AdjVV[neighbor])
                            {
                                neighbors.Add(nneighbor);
                            }
                        }
                        neighbors.Remove(i);
                    }

                    double sum1 = 0.0; //sum(W * V)
                    double sum2 = 0.0; //sum(W)
                    Vector3d point = new Vector3d(mesh.VertexPos, i * 3);
                    Vector3d normal = new Vector3d(mesh.VertexNormal, i * 3);
                    foreach (int j in neighbors)
                    {
                        Vector3d nbr_pos = new Vector3d(mesh.VertexPos, j * 3);
                        double t = (nbr_pos - point).Length();
                        double h = normal.Dot(nbr_pos - point);
                        // Example with dc = 0.01 and ds = 0.005: a neighbour at t = 0.01 and h =
                        // 0.005 gets w1 = e^-0.5 ≈ 0.61 and w2 ≈ 0.61, a combined weight of about
                        // 0.37.
                        double w1 = Math.Exp(-t * t / 2.0 / dc / dc);
                        double w2 = Math.Exp(-h * h / 2.0 / ds / ds);
                        sum1 += w1 * w2 * h;
                        sum2 += w1 * w2;
                    }
                    // The shift is the weighted mean height: two equally weighted neighbours at
                    // heights 0.004 and -0.002 move the vertex 0.001 along its normal.
                    point += normal * sum1 / sum2;
                    res[i] = point;
                }
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    mesh.VertexPos[3 * i] = res[i].x;
                    mesh.VertexPos[3 * i + 1] = res[i].y;
                    mesh.VertexPos[3 * i + 2] = res[i].z;
                }

                mesh.ComputeFaceNormal();
                mesh.ComputeVertexNormal();
                if (saveIterativeInfos)
                {
                    double[] vpos = mesh.VertexPos.Clone() as double[];
                    vertexPosLayers.Add(vpos);

                    double[] areaLayer = new double[mesh.FaceCount];
                    for (int i = 0; i < mesh.FaceCount; i++)
                        areaLayer[i] = mesh.ComputeFaceArea(i);
                    areaLayers.Add(areaLayer);
                }
            }
            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        /// <summary>
        /// Same normal-direction update as BilateralFiltering_original, but the neighbours are
        /// every vertex reached within kernelSize (twice dc) by ObtainLocalNeighbors, and
        /// RecalcVNormals runs after each pass. It returns at once when opt.Sample is -1 and stores
        /// no per-pass layers. With opt.Testing it reads triArea as left by the last
        /// InitialAreasAndWeights call.
        /// </summary>
        public void BilateralFiltering()
        {
            if (opt.Sample == -1) return;
            ObtainDcDs(); //incident condition of the sample
            for (int k = 0; k < opt.Iterator; k++)
            {
                Vector3d[] res = new Vector3d[mesh.VertexCount]; //at every iteration, save the result
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    HashSet<int> neighbors = ObtainLocalNeighbors(i, kernelSize);
                    neighbors.Remove(i);
                    double sum1 = 0.0; //sum(W * V)
                    double sum2 = 0.0; //sum(W)
                    Vector3d point = new Vector3d(mesh.VertexPos, i * 3);
                    Vector3d normal = new Vector3d(mesh.VertexNormal, i * 3);
                    foreach (int j in neighbors)
                    {
                        Vector3d nbr_pos = new Vector3d(mesh.VertexPos, j * 3);
                        double t = (nbr_pos - point).Length();
                        double h = normal.Dot(nbr_pos - point);
                        double w1 = Math.Exp(-t * t / 2.0 / dc / dc);
                        double w2 = Math.Exp(-h * h / 2.0 / ds / ds);
                        
                        //append by incident condition
                        double area=0;
                        // With opt.Testing the weight is scaled by the area of the faces around j
                        // that also contain i, which are the faces on edge i–j; a neighbour inside
                        // the radius but not adjacent to i gets area 0 and so no weight.
                        foreach (int f in mesh.AdjVF[j])
                        {
                            if (!mesh.IsContainVertex(f, j))
                                continue;
                            if (!mesh.IsContainVertex(f, i))
                                continue;
                            area += triArea[f];
                        }

                        double w = opt.Testing ? area * w1 * w2 : w1 * w2;
                        sum1 += w * h;
                        sum2 += w;
                    }
                    point += normal * sum1 / sum2;
                    res[i] = point;
                }
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    mesh.VertexPos[3 * i] = res[i].x;
                    mesh.VertexPos[3 * i + 1] = res[i].y;
                    mesh.VertexPos[3 * i + 2] = res[i].z;
                }
                RecalcVNormals();
            }
            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        /// <summary>
        /// Variant that replaces each vertex by the weighted average of its one-ring positions,
        /// using the same distance and height weights, instead of moving it along its normal. The
        /// vertex itself is not in the average, so a vertex at the centre of a flat regular fan
        /// stays put, while one raised above that plane is pulled down to its neighbours' mean.
        /// </summary>
        public void BilateralFiltering1()
        {
            ObtainDcDs();
            for (int k = 0; k < opt.Iterator; k++)
            {
                Vector3d[] res = new Vector3d[mesh.VertexCount]; //at every iteration, save the result
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    HashSet<int> neighbors = new HashSet<int>();
                    foreach(int neighbor in mesh.AdjVV[i])
                    {
                        neighbors.Add(neighbor);
                    }
                    double sum2 = 0.0; //sum(W)
                    Vector3d point = new Vector3d(mesh.VertexPos, i * 3);
                    Vector3d normal = new Vector3d(mesh.VertexNormal, i * 3);
                    Vector3d new_point=new Vector3d();
                    foreach (int j in neighbors)
                    {
                        Vector3d nbr_pos = new Vector3d(mesh.VertexPos, j * 3);
                        double t = (nbr_pos - point).Length();
                        double h = normal.Dot(nbr_pos - point);
                        double w1 = Math.Exp(-t * t / 2.0 / dc / dc);
                        double w2 = Math.Exp(-h * h / 2.0 / ds / ds);

                        new_point += w1 * w2 * nbr_pos;
                        sum2 +=w1 * w2;
                    }
                    new_point /= sum2;
                    res[i] = new_point;
                }
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    mesh.VertexPos[3 * i] = res[i].x;
                    mesh.VertexPos[3 * i + 1] = res[i].y;
                    mesh.VertexPos[3 * i + 2] = res[i].z;
                }

                mesh.ComputeFaceNormal();
                mesh.ComputeVertexNormal();
            }
            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        /// <summary>
        /// Computes dc, ds and kernelSize from the sample vertex and does nothing else.
        /// </summary>
        public void GlobalBilateralFiltering()
        {
            ObtainDcDs();
        }

        /// <summary>
        /// Proposed by mark meyer et.al, 2003 ---"discrete differential geometry operators"
        /// </summary>
        private SparseMatrix CotLaplacianMatrix()
        {
            // Assembles a V×V cotangent Laplacian one face at a time. For each corner, dot over
            // cross length of its two edges is the cotangent of that corner's angle, added to the
            // edge opposite it: alpha, at the corner index1, goes to edge index2–index3. Each edge
            // thus gathers the cotangents of the corners facing it in both of its faces, and each
            // row sums to zero because every +c off the diagonal is matched by -c on it. Example:
            // a right angle adds 0, a 45° corner adds 1.
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;
            SparseMatrix L = new SparseMatrix(V, V); //return the value of this
            int i = 0, j = 0;
            while (i < F)
            {
                int index1 = mesh.FaceIndex[j];
                int index2 = mesh.FaceIndex[j + 1];
                int index3 = mesh.FaceIndex[j + 2];
                Vector3d pos1 = new Vector3d(mesh.VertexPos, index1 * 3);
                Vector3d pos2 = new Vector3d(mesh.VertexPos, index2 * 3);
                Vector3d pos3 = new Vector3d(mesh.VertexPos, index3 * 3);

                double alpha = (pos2 - pos1).Dot (pos3 - pos1) / (pos2 - pos1).Cross(pos3 - pos1).Length();
                double beta = (pos3 - pos2).Dot (pos1 - pos2) / (pos3 - pos2).Cross (pos1 - pos2).Length();
                double gamma = (pos1 - pos3).Dot (pos2 - pos3) / (pos1 - pos3).Cross(pos2 - pos3).Length();

                L.AddValueTo(index2, index2, -alpha);
                L.AddValueTo(index2, index3, +alpha);
                L.AddValueTo(index3, index3, -alpha);
                L.AddValueTo(index3, index2, +alpha);

                L.AddValueTo(index3, index3, -beta);
                L.AddValueTo(index3, index1, +beta);
                L.AddValueTo(index1, index1, -beta);
                L.AddValueTo(index1, index3, +beta);

                L.AddValueTo(index1, index1, -gamma);
                L.AddValueTo(index1, index2, +gamma);
                L.AddValueTo(index2, index2, -gamma);
                L.AddValueTo(index2, index1, +gamma);

                i++;
                j += 3;
            }
            return L;
        }

        /// <summary>
        /// Same assembly with every weight 1, so each face adds +1 to each of its edges in both
        /// directions and -1 to both end vertices' diagonals. An interior edge lies in two faces
        /// and gets +2; an interior vertex with six neighbours gets a diagonal of -12. Rows sum to
        /// zero, so constant positions map to zero.
        /// </summary>
        private SparseMatrix UniformLaplacianMatrix()
        {
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;
            SparseMatrix L = new SparseMatrix(V, V);
            int i = 0, j = 0;
            while (i < F)
            {
                int index1 = mesh.FaceIndex[j];
                int index2 = mesh.FaceIndex[j + 1];
                int index3 = mesh.FaceIndex[j + 2];
                double alpha =1;
                double beta =1;
                double gamma = 1;

                L.AddValueTo(index2, index2, -alpha);
                L.AddValueTo(index2, index3,  alpha);
                L.AddValueTo(index3, index3, -alpha);
                L.AddValueTo(index3, index2,  alpha);

                L.AddValueTo(index3, index3, -beta);
                L.AddValueTo(index3, index1,  beta);
                L.AddValueTo(index1, index1, -beta);
                L.AddValueTo(index1, index3,  beta);

                L.AddValueTo(index1, index1, -gamma);
                L.AddValueTo(index1, index2,  gamma);
                L.AddValueTo(index2, index2, -gamma);
                L.AddValueTo(index2, index1,  gamma);

                i++;
                j += 3;
            }
            return L;
        }

        /// <summary>
        /// Solves a least-squares smoothing for each coordinate: the V×V cotangent Laplacian
        /// stacked over V identity rows of weight 1, with target zero for the Laplacian rows and
        /// the current coordinates for the identity rows. AᵀA is factored once and reused for x, y
        /// and z, since only the right-hand side changes between them. The result replaces
        /// VertexPos and collapsePos; the normals are left untouched.
        /// </summary>
        public unsafe void ConformalSmoothing()
        {
            int V = mesh.VertexCount;
            double weight = 1;
            double[] initialPos = new double[3 * V]; //store the output

            //generate constriants
            double[] originalPos = mesh.VertexPos;
            // originalPos here is a local holding the current VertexPos array, not the constructor
            // snapshot field. Appending one identity row per vertex below makes B 2V×V, which is
            // why b has 2V entries.
            SparseMatrix B = CotLaplacianMatrix();
            List<int> constraints = new List<int>();
            for (int i = 0; i < V; i++)
                    constraints.Add(i);
            foreach (int i in constraints)
            {
                B.AddRow();
                B.AddElement(B.RowSize - 1, i, weight);
            }

            //prepare to solve
            CCSMatrix CL = new CCSMatrix(B);
            CCSMatrix A = CL.MultiplyATA();
            void* solver = this.Factorization(A);
            double[] x = new double[V];
            // The first V entries of b stay zero for all three coordinates: they are the target of
            // the Laplacian rows. Only entries V onward are rewritten per coordinate.
            double[] b = new double[V * 2];
            double[] Atb = new double[V];

            //solve x y z coordinates
            for (int k = 0; k < 3; k++)
            {
                int j = V;
                foreach (int i in constraints)
                    b[j++] = originalPos[3*i+k] * weight; //set the fixed positions
                // Atb = Bᵀb, the right-hand side of the normal equations solved against the
                // factored BᵀB.
                CL.PreMultiply(b, Atb); //obtain A' * b
                fixed (double* px = x, b1 = Atb)
                {
                    Solve(solver, px, b1); //solve equation
                }

                //fill the initialPos
                int curk = 0;
                int curi = 0;
                // Scatters the solved coordinate k into the interleaved xyz layout: x[curk] goes
                // to initialPos[3·curk + k].
                while (curk < V)
                {
                    initialPos[curi + k] = x[curk];
                    curk++;
                    curi += 3;
                }
            }
            if (solver != null)
                FreeSolver(solver);
            mesh.VertexPos = initialPos;
            collapsePos = initialPos.Clone() as double[];
        }

        /// <summary>
        /// Same system as ConformalSmoothing with the uniform Laplacian, which ignores triangle
        /// shape: each vertex is pulled toward its neighbours with weight 2 for an interior edge
        /// and 1 for a boundary edge.
        /// </summary>
        public unsafe void UniformSmoothing()
        {
            int V = mesh.VertexCount;
            double weight = 1;
            double[] initialPos = new double[3 * V]; //store the output

            //generate constriants
            double[] originalPos = mesh.VertexPos;
            SparseMatrix B = UniformLaplacianMatrix();
            List<int> constraints = new List<int>();
            for (int i = 0; i < V; i++)
                    constraints.Add(i);
            foreach (int i in constraints)
            {
                B.AddRow();
                B.AddElement(B.RowSize - 1, i, weight);
            }

            //prepare to solve
            CCSMatrix CL = new CCSMatrix(B);
            CCSMatrix A = CL.MultiplyATA();
            void* solver = this.Factorization(A);
            double[] x = new double[V];
            double[] b = new double[V * 2];
            double[] Atb = new double[V];

            //solve x y z coordinates
            for (int k = 0; k < 3; k++)
            {
                int j = V;
                foreach (int i in constraints)
                    b[j++] = originalPos[3*i+k] * weight; //set the fixed positions
                CL.PreMultiply(b, Atb); //obtain A' * b
                fixed (double* px = x, b1 = Atb)
                {
                    Solve(solver, px, b1); //solve equation
                }

                //fill the initialPos
                int curk = 0;
                int curi = 0;
                while (curk < V)
                {
                    initialPos[curi + k] = x[curk];
                    curk++;
                    curi += 3;
                }
            }
            if (solver != null)
                FreeSolver(solver);
            mesh.VertexPos = initialPos;
            collapsePos = initialPos.Clone() as double[];
        }

        /// <summary>
        /// face vector filed
        /// </summary>
        private void FEFPNormalUpdate()
        {
            // Filters face normals for opt.NormalIterator passes. Each face sums neighbour normals
            // weighted by (n·nj - Threshold)², counting only neighbours whose dot product exceeds
            // Threshold; the face's own normal is not in the sum. Example with Threshold 0.6: a
            // neighbour at dot 0.9 gets weight 0.09, one at 0.5 is ignored. If no neighbour
            // passes, the face keeps its normal. Each pass reads mesh.FaceNormal unchanged and
            // writes res, then installs a copy, so all faces in a pass see the same input.
            int faceCount = mesh.FaceCount;
            double[] res = new double[faceCount * 3];
            switch (opt.OneRingNeighbor)
            {
                case SmoothOption.OneRingType.FIRSTORDER:
                    {
                        for (int i = 0; i < opt.NormalIterator; i++)
                        {
                            for (int k = 0; k < faceCount; k++) //for all faces do
                            {
                                Vector3d normal = new Vector3d(mesh.FaceNormal, k * 3);
                                Vector3d sumnorm = new Vector3d();
                                foreach (int j in mesh.AdjFF[k]) //for n belongs to adjacent face do
                                {
                                    Vector3d adj_normal = new Vector3d(mesh.FaceNormal, j * 3);
                                    double t = normal.Dot(adj_normal) - opt.Threshold;
                                    if (t > 0)
                                    {
                                        double weight = t * t;
                                        sumnorm += adj_normal * weight;
                                    }
                                }
                                if (sumnorm.Length() > 0)
                                {
                                    sumnorm = sumnorm.Normalize();
                                    res[3 * k] = sumnorm.x;
                                    res[3 * k + 1] = sumnorm.y;
                                    res[3 * k + 2] = sumnorm.z;
                                }
                                else
                                {
                                    res[3 * k] = normal.x;
                                    res[3 * k + 1] = normal.y;
                                    res[3 * k + 2] = normal.z;
                                }
                            }
                            mesh.FaceNormal = res.Clone() as double[];
                            if (saveIterativeInfos)
                            {
                                double[] fnormal = mesh.FaceNormal.Clone() as double[];
                                faceNormalLayers.Add(fnormal);
                            }
                        }
                    }; break;
                // SECONDORDER takes every face sharing a vertex with face k, then drops k itself.
                case SmoothOption.OneRingType.SECONDORDER:
                    {
                        for (int i = 0; i < opt.NormalIterator; i++)
                        {
                            for (int k = 0; k < faceCount; k++) //for all faces do
                            {
                                HashSet<int> neighbors = new HashSet<int>();
                                for (int j = 0; j < 3; j++)
                                {
                                    int idx = mesh.FaceIndex[3 * k + j];
                                    foreach (int face_adj_vert in mesh.AdjVF[idx])
                                        neighbors.Add(face_adj_vert);
                                }
                                neighbors.Remove(k);
                                Vector3d normal = new Vector3d(mesh.FaceNormal, k * 3);
                                Vector3d sumnorm = new Vector3d();
                                foreach (int j in neighbors) //for n belongs to adjacent face do
                                {
                                    Vector3d adj_normal = new Vector3d(mesh.FaceNormal, j * 3);
                                    double t = normal.Dot(adj_normal) - opt.Threshold;
                                    if (t > 0)
                                    {
                                        double weight = t * t;
                                        sumnorm += adj_normal * weight;
                                    }
                                }
                                if (sumnorm.Length() > 0)
                                {
                                    sumnorm = sumnorm.Normalize();
                                    res[3 * k] = sumnorm.x;
                                    res[3 * k + 1] = sumnorm.y;
                                    res[3 * k + 2] = sumnorm.z;
                                }
                                else
                                {
                                    res[3 * k] = normal.x;
                                    res[3 * k + 1] = normal.y;
                                    res[3 * k + 2] = normal.z;
                                }
                            }
                            mesh.FaceNormal = res.Clone() as double[];
                            if (saveIterativeInfos)
                            {
                                double[] fnormal = mesh.FaceNormal.Clone() as double[];
                                faceNormalLayers.Add(fnormal);
                            }
                        }
                    }; break;
            }
        }

        /// <summary>
        /// Moves vertices to agree with the current face normals, which it leaves unchanged: for
        /// each adjacent face, the vertex shifts along that face's normal by 1/valence of its
        /// offset from the plane through the face's dual point. The shifts apply one after another
        /// to the same xi, so later faces see earlier moves. Dual points are recomputed at the
        /// start of each of maxIterator passes, and positions are installed only after a pass.
        /// Example: valence 6 and a plane 0.06 above the vertex move it 0.01 along that normal.
        /// </summary>
        private void FEFPVertexUpdate(int maxIterator)
        {
            int size = mesh.VertexCount;
            double[] res = new double[size * 3];

            for (int iterator = 0; iterator < maxIterator; iterator++)
            {
                mesh.ComputeDualPosition();
                for (int i = 0; i < size; i++)
                {
                    Vector3d xi = new Vector3d(mesh.VertexPos, 3 * i);

                    int valence = mesh.AdjVF[i].Length;
                    foreach (int faceindex in mesh.AdjVF[i])
                    {
                        Vector3d normal = new Vector3d(mesh.FaceNormal, 3 * faceindex);
                        Vector3d uxk = new Vector3d(mesh.DualVertexPos, 3 * faceindex);
                        double t = normal.Dot(uxk - xi)/valence;
                        xi += normal * t;
                    }

                    res[3 * i] = xi.x;
                    res[3 * i + 1] = xi.y;
                    res[3 * i + 2] = xi.z;
                }

                mesh.VertexPos = res.Clone() as double[];
            }
        }

        /// <summary>
        /// One pass of the FEFPVertexUpdate rule, installed as a fresh array.
        /// </summary>
        private void SingleStepVUpdate()
        {
            double[] vertices = new double[mesh.VertexCount * 3];
            mesh.ComputeDualPosition();
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                Vector3d xi = new Vector3d(mesh.VertexPos, 3 * i);

                int valence = mesh.AdjVF[i].Length;
                foreach (int faceindex in mesh.AdjVF[i])
                {
                    Vector3d normal = new Vector3d(mesh.FaceNormal, 3 * faceindex);
                    Vector3d uxk = new Vector3d(mesh.DualVertexPos, 3 * faceindex);
                    double t = normal.Dot(uxk - xi) / valence;
                    xi += normal * t;
                }

                vertices[3 * i] = xi.x;
                vertices[3 * i + 1] = xi.y;
                vertices[3 * i + 2] = xi.z;
            }
            mesh.VertexPos = vertices.Clone() as double[];
        }
        #region DISPLAY

        public bool DisplayVColor { get { return displayVColor; } set { displayVColor = value; } } //Display the vertex color in vcolor[](gradient)
        public bool DisplayTColor { get { return displayTColor; } set { displayTColor = value; } } //display the triangle based constrained distributation
        /// <summary>
        /// Half the cross-product length is the triangle area; edges (1,0,0) and (0,1,0) give 0.5.
        /// </summary>
        private void CalcOrigiModelAreas()
        {
            originalMeshAreas = new double[mesh.FaceCount];
            for (int j = 0; j < mesh.FaceCount; j++)
            {
                int p = j * 3;
                Vector3d v0 = new Vector3d(mesh.OriginalPosition, mesh.FaceIndex[p] * 3);
                Vector3d v1 = new Vector3d(mesh.OriginalPosition, mesh.FaceIndex[p + 1] * 3);
                Vector3d v2 = new Vector3d(mesh.OriginalPosition, mesh.FaceIndex[p + 2] * 3);
                originalMeshAreas[j] = (v1 - v0).Cross(v2 - v0).Length() / 2;
            }
        }

        /// <summary>
        /// Builds a per-vertex curvature vector by visiting every face once. For face i it finds
        /// the edge neighbour opposite each corner (t1 lacks v1, so it lies across edge v2–v3),
        /// turns the normal angle into a dihedral angle that is below π when the neighbour's dual
        /// point is on the normal side and above π otherwise, and converts it to s =
        /// 2·edge·cos(angle/2). Each edge adds MCWeight(s)/4 times the unit mean of the two normals
        /// to both its end vertices. A flat pair gives angle π, s = 0, weight 1.
        /// </summary>
        private Vector3d[] AnisotropicMCV()
        {
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;
            Vector3d[] K = new Vector3d[V];
            for (int i = 0; i < V; i++)
                K[i] = new Vector3d();
            for (int i = 0; i < F; i++)
            {
                int v1 = mesh.FaceIndex[3 * i];
                int v2 = mesh.FaceIndex[3 * i + 1];
                int v3 = mesh.FaceIndex[3 * i + 2];

                // obtain three triangles which surround other vertices
                int t1 = -1, t2 = -1, t3 = -1;
                foreach (int j in mesh.AdjFF[i])
                {
                    int p = 3 * j;
                    if (mesh.FaceIndex[p] != v1 && mesh.FaceIndex[p + 1] != v1 && mesh.FaceIndex[p + 2] != v1)
                        t1 = j;
                    else if (mesh.FaceIndex[p] != v2 && mesh.FaceIndex[p + 1] != v2 && mesh.FaceIndex[p + 2] != v2)
                        t2 = j;
                    else if (mesh.FaceIndex[p] != v3 && mesh.FaceIndex[p + 1] != v3 && mesh.FaceIndex[p + 2] != v3)
                        t3 = j;
                }
                Vector3d pos_v1 = new Vector3d(mesh.VertexPos, 3 * v1);
                Vector3d pos_v2 = new Vector3d(mesh.VertexPos, 3 * v2);
                Vector3d pos_v3 = new Vector3d(mesh.VertexPos, 3 * v3);
                Vector3d n0 = new Vector3d(mesh.FaceNormal, 3 * i);
                Vector3d n1 = new Vector3d(mesh.FaceNormal, 3 * t1);
                Vector3d n2 = new Vector3d(mesh.FaceNormal, 3 * t2);
                Vector3d n3 = new Vector3d(mesh.FaceNormal, 3 * t3);
                Vector3d pos_t1 = new Vector3d(mesh.DualVertexPos, 3 * t1);
                Vector3d pos_t2 = new Vector3d(mesh.DualVertexPos, 3 * t2);
                Vector3d pos_t3 = new Vector3d(mesh.DualVertexPos, 3 * t3);

                double cos_alpha = n0.Dot(n1);
                double cos_gamma = n0.Dot(n2);
                double cos_beta = n0.Dot(n3);
                // Clamp to [-1, 1] so that Math.Acos stays defined.
                if (cos_alpha < -1) cos_alpha = -1;
                if (cos_alpha > 1) cos_alpha = 1;
                if (cos_gamma < -1) cos_gamma = -1;
                if (cos_gamma > 1) cos_gamma = 1;
                if (cos_beta < -1) cos_beta = -1;
                if (cos_beta > 1) cos_beta = 1;

                //Compute Mean Curvature at top angle of triangle t
                double alpha = (pos_t1 - pos_v1).Dot(n0) > 0 ? Math.PI - Math.Acos(cos_alpha) : Math.PI + Math.Acos(cos_alpha);
                double gamma = (pos_t2 - pos_v2).Dot(n0) > 0 ? Math.PI - Math.Acos(cos_gamma) : Math.PI + Math.Acos(cos_gamma);
                double beta = (pos_t3 - pos_v3).Dot(n0) > 0 ? Math.PI - Math.Acos(cos_beta) : Math.PI + Math.Acos(cos_beta);
                double s1 = 2 * (pos_v1 - pos_v2).Length() * Math.Cos(0.5 * beta);
                double s2 = 2 * (pos_v1 - pos_v3).Length() * Math.Cos(0.5 * gamma);
                double s3 = 2 * (pos_v2 - pos_v3).Length() * Math.Cos(0.5 * alpha);

                Vector3d mc1 = ((n0 + n3).Normalize()) * (MCWeight(s1) * 0.25);
                Vector3d mc2 = ((n0 + n2).Normalize()) * (MCWeight(s2) * 0.25);
                Vector3d mc3 = ((n0 + n1).Normalize()) * (MCWeight(s3) * 0.25);

                K[v1] = K[v1] + mc1 + mc2;
                K[v2] = K[v2] + mc1 + mc3;
                K[v3] = K[v3] + mc2 + mc3;
            }
            return K;
        }

        /// <summary>
        /// Returns 1 while |mc| is at most opt.Lamda, and beyond that λ²/(10(λ - |mc|)² + λ²). With
        /// the default Lamda 0.002, |mc| = 0.003 gives 4e-6/(1e-5 + 4e-6) ≈ 0.29 and |mc| = 0.004
        /// gives 4e-6/(4e-5 + 4e-6) ≈ 0.091. Just past the threshold the value is still near 1.
        /// </summary>
        private double MCWeight(double mc)
        {
            double lambda = opt.Lamda;
            double beta = 10;
            double dMin = Math.Abs(mc);
            double val = 1;
            if (dMin > lambda)
                val = lambda * lambda / (beta * (lambda - dMin) * (lambda - dMin) + lambda * lambda);
            return val;
        }

        /// <summary>
        /// Stores each vertex's curvature-vector length for colouring and writes the unit vectors
        /// into VertexNormal, replacing the mesh's vertex normals. A zero vector throws
        /// ArgumentException before any normal is written, because the checking loop finishes
        /// before the writing loop starts.
        /// </summary>
        private void CalcVMCs()
        {
            Vector3d[] MCs = AnisotropicMCV();
            vmcs = new double[mesh.VertexCount];
            for (int i = 0; i < mesh.VertexCount; i++)
                vmcs[i] = MCs[i].Length();
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                if (MCs[i].Length() == 0)
                    throw new ArgumentException();
                MCs[i] = MCs[i].Normalize();
            }
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                mesh.VertexNormal[3 * i] = MCs[i].x;
                mesh.VertexNormal[3 * i + 1] = MCs[i].y;
                mesh.VertexNormal[3 * i + 2] = MCs[i].z;
            }
            AssignVColorByGradient(vmcs);
        }

        /// <summary>
        /// Runs PMCMaxIterator explicit steps: each vertex moves against its curvature vector by
        /// 3·Scaler divided by the area of its surrounding faces, so vertices with little
        /// surrounding area move further. The curvature vectors come from the positions at the
        /// start of a step, while positions are written in place. triArea is not refreshed inside,
        /// so every step uses the areas from before the loop. Example: Scaler 0.00002 and
        /// surrounding area 0.006 give a factor of 0.01.
        /// </summary>
        private void ExplicitAnisotropicMC()
        {
            for (int i = 0; i < opt.PMCMaxIterator; i++)
            {
                Vector3d[] MCs = AnisotropicMCV();
                for (int id = 0; id < mesh.VertexCount; id++)
                {
                    Vector3d pos = new Vector3d(mesh.VertexPos, 3 * id);
                    double area = 0;
                    foreach (int neighbor in mesh.AdjVF[id])
                        area += triArea[neighbor];
                    pos = pos - MCs[id] * (3 * opt.Scaler / area);
                    mesh.VertexPos[3 * id] = pos.x;
                    mesh.VertexPos[3 * id + 1] = pos.y;
                    mesh.VertexPos[3 * id + 2] = pos.z;
                }

                mesh.ComputeFaceNormal();
                RecalcVNormals();
            }
        }

        #endregion DISPLAY

        /// <summary>
        /// Refreshes face areas, their mean and the boundary flags. DualVertexPos must be current,
        /// because perFaceSpatialDist averages distances between neighbouring dual points. A NaN
        /// area throws right away; a face with no edge neighbours gives 0/0, a NaN, here, and
        /// CheckModel rejects it afterwards. Unless UseUniformPosWeight is set, fposWeight is
        /// replaced by area ratios and the NomPosWeight values are dropped.
        /// </summary>
        private void InitialAreasAndWeights()
        {
            int vnum = mesh.VertexCount;
            int fnum = mesh.FaceCount;
            triArea = new double[fnum];
            double all_in_one_area = 0;
            for (int i = 0; i < fnum; i++)
            {
                triArea[i] = mesh.ComputeFaceArea(i);
                all_in_one_area+= triArea[i];
                if (Double.IsNaN(triArea[i]))
                    throw new ArgumentException("irregular triangle area!");
                //get boundary triangle
                if (mesh.AdjFF[i].Length < 3)
                    fAtBoundary[i] = true;
            }
            avgtArea = all_in_one_area / fnum;

            perFaceSpatialDist = new double[fnum];
            for (int i = 0; i < fnum; i++)
            {
                Vector3d center = new Vector3d(mesh.DualVertexPos, i * 3);
                perFaceSpatialDist[i] = 0;
                foreach (int nbr in mesh.AdjFF[i])
                {
                    Vector3d nbrcenter = new Vector3d(mesh.DualVertexPos, nbr * 3);
                    perFaceSpatialDist[i] += (center - nbrcenter).Length();
                }
                perFaceSpatialDist[i] /= mesh.AdjFF[i].Length;
            }

            for (int i = 0; i < vnum; i++)
            {
                if (mesh.AdjVF[i].Length != mesh.AdjVV[i].Length)
                    vAtBoundary[i] = true;
            }

            //normal smoothing attribute
            if (!opt.UseUniformPosWeight)
                fposWeight = FacePosWeights();
        }

        /// <summary>
        /// Throws ArgumentException naming the index for a face with no edge neighbours or zero
        /// area, or a vertex with no neighbours. It reads triArea, so it runs after
        /// InitialAreasAndWeights.
        /// </summary>
        private void CheckModel()
        {
            for (int i = 0; i < mesh.FaceCount; i++)
            {
                if (mesh.AdjFF[i].Length == 0)
                    throw new ArgumentException("isolated face: " + i.ToString());
                if (triArea[i] == 0)
                    throw new ArgumentException("0 area face: " + i.ToString());
            }
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                if (mesh.AdjVV[i].Length == 0)
                    throw new ArgumentException("isolated vertex: " + i.ToString());
            }
        }

        private void RecalcVNormals()
        {
            mesh.ComputeNormals();
        }

        /// <summary>
        /// For each vertex, takes the area-weighted mean m of its surrounding face normals and
        /// returns exp(-|m|²/8). For unit normals |m| is at most 1, so results lie between e^-1/8 ≈
        /// 0.88, when all faces agree, and 1, when the normals cancel.
        /// </summary>
        private double[] VertexPosWeights()
        {
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;
            Vector3d[] tempVrt = new Vector3d[V];
            for (int i = 0; i < V; i++)
                tempVrt[i] = new Vector3d();
            for (int i = 0; i < F; i++)
            {
                Vector3d normal = new Vector3d(mesh.FaceNormal, 3 * i);
                Vector3d deltaNormal = triArea[i] * normal ;

                int s = i * 3;
                for (int j = 0; j < 3; j++)
                {
                    int vindex = mesh.FaceIndex[s + j];
                    tempVrt[vindex] += deltaNormal;
                }
            }
            for (int i = 0; i < V; i++)
            {
                double sum = 0;
                foreach (int j in mesh.AdjVF[i])
                    sum += triArea[j];
                tempVrt[i] /= sum;
            }
            double[] ten = new double[V];
            for (int i = 0; i < V; i++)
                ten[i] = tempVrt[i].Length();
            for (int i = 0; i < V; i++)
                ten[i] = Math.Exp(-ten[i] * ten[i] / 2 / 4);
            return ten;
        }

        /// <summary>
        /// For each face, averages the normals of faces sharing any of its vertices, weighted by
        /// dual-point distance, and maps the distance d between that average and the face's own
        /// normal to exp(-½(1-d)²) when d &lt; 1, or to 1 otherwise; the result is then scaled by
        /// area over mean area. An average longer than 1 throws. Example: d = 0.2 gives exp(-0.32)
        /// ≈ 0.73 before the area factor.
        /// </summary>
        private double[] FacePosWeights__()
        {
            int F = mesh.FaceCount;
            double[] weights = new double[F];
            for (int i = 0; i < F; i++)
            {
                HashSet<int> tneighbor = new HashSet<int>();
                int k = i * 3;
                for (int j = 0; j < 3; j++)
                {
                    int vi = mesh.FaceIndex[k + j];
                    foreach (int ti in mesh.AdjVF[vi])
                        tneighbor.Add(ti);
                }
                tneighbor.Remove(i);
                Vector3d ni = new Vector3d(mesh.FaceNormal, 3 * i);
                Vector3d ci = new Vector3d(mesh.DualVertexPos, 3 * i);
                Vector3d v1 = new Vector3d();
                double sumDist = 0;
                foreach (int j in tneighbor)
                {
                    Vector3d cj = new Vector3d(mesh.DualVertexPos, 3 * j);
                    Vector3d nj = new Vector3d(mesh.FaceNormal, 3 * j);
                    double d = (cj - ci).Length();
                    v1 += (nj* d);
                    sumDist += d;
                }
                v1 /= sumDist;
                if (v1.Length() > 1)
                    throw new ArgumentException();
                double v2 = (v1 - ni).Length();
                v2 = (v2 < 1) ? (1 - v2) : 0;
                weights[i] = Math.Exp(-0.5 * v2 * v2);
                weights[i] = weights[i] * (triArea[i] / avgtArea);
            }
            return weights;
        }

        /// <summary>
        /// For each face, takes the distances between its normal and the normals of faces sharing a
        /// vertex, their population standard deviation σ, and returns exp(-½(1-σ)²). Uniform
        /// distances (σ = 0) give e^-0.5 ≈ 0.61; σ = 0.5 gives e^-0.125 ≈ 0.88.
        /// </summary>
        private double[] NormalVariations()
        {
            int F = mesh.FaceCount;
            double[] weights = new double[F];
            for (int i = 0; i < F; i++)
            {
                HashSet<int> tneighbor = new HashSet<int>();
                int k = i * 3;
                for (int j = 0; j < 3; j++)
                {
                    int vi = mesh.FaceIndex[k + j];
                    foreach (int ti in mesh.AdjVF[vi])
                        tneighbor.Add(ti);
                }
                tneighbor.Remove(i);
                Vector3d ni = new Vector3d(mesh.FaceNormal, 3 * i);
                double avgDist=0;
                int nnn=tneighbor.Count;
                double[] tmpDist=new double[nnn];
                int id=0;
                foreach (int j in tneighbor)
                {
                    Vector3d nj = new Vector3d(mesh.FaceNormal, 3 * j);
                    tmpDist[id] = (nj - ni).Length();
                    avgDist += tmpDist[id++];
                }
                avgDist /= nnn;
                double var = 0;
                for (int j = 0; j < nnn; j++)
                {
                    double var_tmp = tmpDist[j] - avgDist;
                    var += var_tmp * var_tmp;
                }
                double percent = 1-Math.Sqrt(var / nnn);
                weights[i] = Math.Exp(-0.5 * percent * percent);
            }
            return weights;
        }

        /// <summary>
        /// Every entry is overwritten with triArea[i] / avgtArea, so an average face gets 1 and a
        /// face twice the mean area gets 2.
        /// </summary>
        private double[] FacePosWeights()
        {
            int F = mesh.FaceCount;
            double[] weights = NormalVariations();
            for (int i = 0; i < F; i++) weights[i] = triArea[i] / avgtArea; 
            return weights;
        }

        /// <summary>
        /// Bilateral weight of face nbr in the filter for face f: a geometric factor, times a
        /// spatial Gaussian of the distance between their dual points, times a Gaussian of the
        /// normal difference when UseSimilarityWeights is on. The spatial scale is GC times either
        /// f's own mean neighbour distance or avgeLen; the normal scale is GS. Example with GS
        /// 0.35: normals 60° apart differ by 1 and get exp(-1/0.245) ≈ 0.017; 20° apart (difference
        /// ≈ 0.347) get ≈ 0.61.
        /// </summary>
        private double FaceWeight(int f, int nbr)
        {
            int f1 = f * 3;
            int f2 = nbr * 3;
            Vector3d n1 = new Vector3d(mesh.FaceNormal, f1);
            Vector3d n2 = new Vector3d(mesh.FaceNormal, f2);
            Vector3d c1 = new Vector3d(mesh.DualVertexPos, f1);
            Vector3d c2 = new Vector3d(mesh.DualVertexPos, f2);

            double geoW = 1;
            double size = triArea[nbr];
            double spatialDist = (c1 - c2).Length();
            if (!opt.NbilateralTest)
            {
                // With NbilateralTest off, the geometric factor is nbr's area times the length of
                // edge p–q, where r is the first corner of f missing from nbr and p, q are f's
                // other two corners. For an edge neighbour p–q is the shared edge; for a neighbour
                // sharing one vertex it is the edge opposite that first missing corner. If no
                // corner is missing, p and q stay -1 and the factor stays 1.
                int p = -1, q = -1;
                for (int i = 0; i < 3; i++)
                {
                    int r = mesh.FaceIndex[f1 + i];
                    if (r != mesh.FaceIndex[f2] && r != mesh.FaceIndex[f2 + 1] && r != mesh.FaceIndex[f2 + 2])
                    {
                        p = mesh.FaceIndex[f1 + (i + 1) % 3];
                        q = mesh.FaceIndex[f1 + (i + 2) % 3];
                        break;
                    }
                }
                if (p != -1 && q != -1)
                {
                    Vector3d p1 = new Vector3d(mesh.VertexPos,p*3);
                    Vector3d q1 = new Vector3d(mesh.VertexPos,q*3);
                    double len = (p1 - q1).Length();
                    geoW = opt.UseGeometricWeights ? size * len : 1;
                }
            }
            else
                geoW = opt.UseGeometricWeights ? size : 1;

            double normalDiff = (n1 - n2).Length();
            // With spatial weighting off, spatialW is 0 and the spatial Gaussian is exp(0) = 1.
            double spatialW = opt.UseSpatialWeights ? spatialDist : 0;
            double spatialDiff = opt.UseAdaptiveSpatialDeviation ? perFaceSpatialDist[f] : avgeLen;
            double gs_2 = opt.GS * opt.GS;
            double gc_2 = opt.GC * opt.GC * spatialDiff * spatialDiff;
            double weight = geoW * Math.Exp(-spatialW * spatialW / gc_2 / 2);
            if (opt.UseSimilarityWeights )
                weight *= Math.Exp(-normalDiff * normalDiff / gs_2 / 2);
            return weight;
        }

        private TriConstraints triConstraint;
        /// <summary>
        /// Assigning a constraint type recomputes triWeights from the current face normals and
        /// recolours the faces; reading it has no side effects.
        /// </summary>
        public TriConstraints TriConstraint 
        { 
            get { return triConstraint; } 
            set 
            { 
                this.triConstraint = value;
                triWeights = ObtainTriWeights();
                AssignTColorByGradient(triWeights);
            } 
        }
        /// <summary>
        /// Scores each face by how well its normal agrees with a weighted mean of neighbour
        /// normals, ni·Σwk·nk / Σwk: 1 on a flat patch, lower where the surface bends. L1 and WL1
        /// use edge neighbours, L2 and WL2 every face sharing a vertex; the W variants weight by
        /// neighbour area, the others by FaceWeight when UpdateUseGaussianWeight is on and by 1
        /// otherwise. Example: one coplanar and one perpendicular neighbour of equal weight score
        /// 0.5. A zero weight sum scores 0.
        /// </summary>
        private double[] ObtainTriWeights()
        {
            int F = mesh.FaceCount;
            double[] weights = new double[F];
            switch (triConstraint)
            {
                case TriConstraints.L1:
                    {
                        for (int i = 0; i < F; i++)
                        {
                            Vector3d normal_i = new Vector3d(mesh.FaceNormal, 3 * i);
                            Vector3d sumv = new Vector3d();
                            double normSumW = 0;
                            foreach (int k in mesh.AdjFF[i])
                            {
                                Vector3d normal_k = new Vector3d(mesh.FaceNormal, 3 * k);
                                double w = opt.UpdateUseGaussianWeight ? FaceWeight(i, k) : 1;
                                sumv += normal_k * w;
                                normSumW += w;
                            }
                            weights[i] = normSumW == 0 ? 0 : normal_i.Dot(sumv) / normSumW;
                        }
                    }; break;
                case TriConstraints.L2:
                    {
                        for (int i = 0; i < F; i++)
                        {
                            HashSet<int> tneighbor = new HashSet<int>();
                            for (int j = 0; j < 3; j++)
                            {
                                int vi = mesh.FaceIndex[3 * i + j];
                                foreach (int ti in mesh.AdjVF[vi])
                                    tneighbor.Add(ti);
                            }
                            tneighbor.Remove(i);
                            Vector3d normal_i = new Vector3d(mesh.FaceNormal, 3 * i);
                            Vector3d sumv = new Vector3d();
                            double normSumW = 0;
                            foreach (int k in tneighbor)
                            {
                                Vector3d normal_k = new Vector3d(mesh.FaceNormal, 3 * k);
                                double w = opt.UpdateUseGaussianWeight ? FaceWeight(i, k) : 1;
                                sumv += normal_k * w;
                                normSumW += w;
                            }
                            weights[i] = normSumW == 0 ? 0 : normal_i.Dot(sumv) / normSumW;
                        }
                    }; break;
                case TriConstraints.WL1:
                    {
                        for (int i = 0; i < F; i++)
                        {
                            Vector3d normal_i = new Vector3d(mesh.FaceNormal, 3 * i);
                            Vector3d sumv = new Vector3d();
                            double normSumW = 0;
                            foreach (int k in mesh.AdjFF[i])
                            {
                                Vector3d normal_k = new Vector3d(mesh.FaceNormal, 3 * k);
                                double w = triArea[k];
                                sumv += normal_k * w;
                                normSumW += w;
                            }
                            weights[i] = normSumW == 0 ? 0 : normal_i.Dot(sumv) / normSumW;
                        }
                    }; break;

                case TriConstraints.WL2:
                    {
                        for (int i = 0; i < F; i++)
                        {
                            HashSet<int> tneighbor = new HashSet<int>();
                            for (int j = 0; j < 3; j++)
                            {
                                int vi = mesh.FaceIndex[3 * i + j];
                                foreach (int ti in mesh.AdjVF[vi])
                                    tneighbor.Add(ti);
                            }
                            tneighbor.Remove(i);
                            Vector3d normal_i = new Vector3d(mesh.FaceNormal, 3 * i);
                            Vector3d sumv = new Vector3d();
                            double normSumW = 0;
                            foreach (int k in tneighbor)
                            {
                                Vector3d normal_k = new Vector3d(mesh.FaceNormal, 3 * k);
                                double w = triArea[k];
                                sumv += normal_k * w;
                                normSumW += w;
                            }
                            weights[i] = normSumW == 0 ? 0 : normal_i.Dot(sumv) / normSumW;
                        }
                    }; break;
                case TriConstraints.MC:
                    weights = AnisotropicMC(); break;
            }
            return weights;
        }

        /// <summary>
        /// 基于三角形的各向异性纯法向扩散
        /// </summary>
        private double[] AnisotropicMC()
        {
            // Scores each face by how far its normal turns across its three edges. For unit
            // normals θ apart, 2·sin(θ/2) is the chord length between them, so each md is an edge
            // length times that chord. The score is the mean of the three md divided by the
            // perimeter. Example: an equilateral face with unit edges, one neighbour turned 90°
            // (chord √2) and two coplanar ones scores (√2/3)/3 ≈ 0.157.
            int F = mesh.FaceCount;
            double[] weights = new double[F];
            for (int i = 0; i < F; i++)
            {
                int k = 3 * i;
                int v0 = mesh.FaceIndex[k];
                int v1 = mesh.FaceIndex[k+1];
                int v2 = mesh.FaceIndex[k+2];

                // obtain three triangles which surround other vertices
                int t0 = i, t1 = i, t2 = i;
                // As in AnisotropicMCV, t0 is the face across v1–v2, t1 across v0–v2 and t2 across
                // v0–v1. Each md pairs an edge with the neighbour across it; a boundary edge has
                // none, keeps the face itself and gives 0.
                foreach (int j in mesh.AdjFF[i])
                {
                    int p = 3 * j;
                    if (mesh.FaceIndex[p] != v0 && mesh.FaceIndex[p + 1] != v0 && mesh.FaceIndex[p + 2] != v0)
                        t0 = j;
                    else if (mesh.FaceIndex[p] != v1 && mesh.FaceIndex[p + 1] != v1 && mesh.FaceIndex[p + 2] != v1)
                        t1 = j;
                    else if (mesh.FaceIndex[p] != v2 && mesh.FaceIndex[p + 1] != v2 && mesh.FaceIndex[p + 2] != v2)
                        t2 = j;
                }
                Vector3d pos_v0 = new Vector3d(mesh.VertexPos, 3 * v0);
                Vector3d pos_v1 = new Vector3d(mesh.VertexPos, 3 * v1);
                Vector3d pos_v2 = new Vector3d(mesh.VertexPos, 3 * v2);
                Vector3d n0 = new Vector3d(mesh.FaceNormal, 3 * i);
                Vector3d n1 = new Vector3d(mesh.FaceNormal, 3 * t0);
                Vector3d n2 = new Vector3d(mesh.FaceNormal, 3 * t1);
                Vector3d n3 = new Vector3d(mesh.FaceNormal, 3 * t2);

                double dist0 = (pos_v0 - pos_v1).Length();
                double dist1 = (pos_v0 - pos_v2).Length();
                double dist2 = (pos_v1 - pos_v2).Length();

                // A dot product of unit normals can round just past 1, where Acos is NaN.
                double md0 = 2 * dist0 * Math.Sin( 0.5 * Math.Acos(Math.Min(1, n0.Dot(n3))));
                double md1 = 2 * dist1 * Math.Sin( 0.5 * Math.Acos(Math.Min(1, n0.Dot(n2))));
                double md2 = 2 * dist2 * Math.Sin( 0.5 * Math.Acos(Math.Min(1, n0.Dot(n1))));
                weights[i] += (md0 + md2 + md1)/3/(dist0+dist1+dist2);
            }
            return weights;
        }

        /// <summary>
        /// Builds the F×F smoothing rows for face normals. Row i puts -flapWeight[i]·w on the
        /// diagonal and spreads the same total over the neighbours in proportion to FaceWeight,
        /// with w = fposWeight[i]·(1 - SmoothNess), so row i applied to the normals gives
        /// w·flapWeight[i]·(weighted neighbour mean - ni). A face whose neighbour weights sum to 0
        /// keeps only its diagonal. Example: SmoothNess 0.1 with both weights 1 gives diagonal -0.9
        /// and neighbour entries summing to 0.9.
        /// </summary>
        private MyGeometry.SparseMatrix TBasedWNormalLapMatrix()
        {
            int F = mesh.FaceCount;
            SparseMatrix L = new SparseMatrix(F, F);
            double smoothingWeight = 1 - opt.SmoothNess;
            // One set serves every face and is cleared at the end of each row, so neighbours of
            // one face never carry into the next.
            HashSet<int> neighbor = new HashSet<int>();
            for (int i = 0; i < F; i++)
            {
                int k = i * 3;
                switch (opt.OneRingNeighbor)
                {
                    case SmoothOption.OneRingType.FIRSTORDER:
                        foreach (int j in mesh.AdjFF[i])
                            neighbor.Add(j);
                        break;
                    case SmoothOption.OneRingType.SECONDORDER:
                        for (int j = 0; j < 3; j++)
                        {
                            int vindex = mesh.FaceIndex[k + j];
                            foreach (int g in mesh.AdjVF[vindex])
                                neighbor.Add(g);
                        }
                        neighbor.Remove(i);
                        break;
                }

                double w = fposWeight[i] * smoothingWeight;

                double wsum=0;
                int p=0;
                
                double[] tmpW=new double[neighbor.Count];

                foreach (int j in neighbor)
                {
                    tmpW[p]=FaceWeight(i,j);
                    wsum+=tmpW[p++];
                }

                L.SetValueTo(i, i, -1*flapWeight[i]*w);
                p=0;
                if (wsum != 0)
                    foreach (int j in neighbor)
                    {
                        double value = tmpW[p++]*flapWeight[i] / wsum;
                        L.AddValueTo(i, j, value*w);
                    }
                neighbor.Clear();
            }
            return L;
        }

        /// <summary>
        /// L is rebuilt before every TNSmooth call because TNSmooth appends rows to it.
        /// </summary>
        private void TBasedNormalSmoothing()
        {
            L = TBasedWNormalLapMatrix();
            TNSmooth();
        }


        /// <summary>
        /// Solves, per coordinate, min |L n|² + |D (n - n0)|², where D holds fposWeight·SmoothNess
        /// per face and n0 is the face normal on entry, by stacking L over F data rows and
        /// factoring the normal matrix once for x, y and z. The solved vectors are divided by their
        /// length and installed as FaceNormal. With SmoothNess 0.1 the data rows weigh 0.1 against
        /// 0.9 for the smoothing rows, so a larger SmoothNess keeps normals closer to their input.
        /// </summary>
        private unsafe void TNSmooth()
        {
            int f = mesh.FaceCount;
            double[] initialNormal = new double[3 * f]; //store the output
            double[] normal = mesh.FaceNormal;
            double dataWeight = opt.SmoothNess;
            
            List<int> constraints = new List<int>();
            for (int i = 0; i < f; i++)
                constraints.Add(i);
            // Appending gives the 2F×F matrix that the 2F entries of b match; the other branch
            // writes the data weights into rows F to 2F-1 of L.
            if (!postSmoothing)
                foreach (int i in constraints)
                {
                    L.AddRow();
                    L.AddElement(L.RowSize - 1, i, fposWeight[i] * dataWeight);
                }
            else
            {
                int vi = f;
                foreach (int i in constraints)
                    L.SetValueTo(vi++, i, fposWeight[i] * dataWeight);
            }

            //prepare to solve
            CCSMatrix CL = new CCSMatrix(L);
            CCSMatrix A = CL.MultiplyATA();
            void* solver = this.Factorization(A);
            double[] x = new double[f];
            double[] b = new double[f * 2];
            double[] Atb = new double[f];

            //solve x y z coordinates
            for (int k = 0; k < 3; k++)
            {
                int j = f;
                foreach (int i in constraints)
                    b[j++] = normal[3 * i + k] * fposWeight[i] * dataWeight; //set the fixed positions
                CL.PreMultiply(b, Atb); //obtain A' * b
                fixed (double* px = x, b1 = Atb)
                {
                    Solve(solver, px, b1); //solve equation
                }

                //fill the initialPos
                int curk = 0;
                int curi = 0;
                while (curk < f)
                {
                    initialNormal[curi + k] = x[curk];
                    curk++;
                    curi += 3;
                }
            }

            if (solver != null)
                FreeSolver(solver);
            //normalize normals back, project x,y,z onto the sphere
            int fi = 0;
            int p = 0;
            while (fi < f)
            {
                double x1 = initialNormal[p];
                double y1 = initialNormal[p + 1];
                double z1 = initialNormal[p + 2];
                double l = Math.Sqrt(x1 * x1 + y1 * y1 + z1 * z1);
                initialNormal[p] /= l;
                initialNormal[p + 1] /= l;
                initialNormal[p + 2] /= l;
                fi++;
                p += 3;
            }
            mesh.FaceNormal = initialNormal;
        }

        /// <summary>
        /// Solves for all vertex positions at once, 3V interleaved unknowns. Each face with unit
        /// normal n adds to the row of each corner Lambda·n·(sum of the other two corners - 2·this
        /// corner), twice the distance along n from the corner to the midpoint of its opposite
        /// edge. Three identity rows per vertex then pull it toward its current position. AᵀA is
        /// factored once and solved with one right-hand side, and the solution becomes VertexPos
        /// directly.
        /// </summary>
        private unsafe void TBasedImplicitUpdate()
        {
            double global = opt.Lambda;

            int V = mesh.VertexCount;
            int F = mesh.FaceCount;

            SparseMatrix A = new SparseMatrix(V, 3 * V);

            int i = 0;
            int j = 0;

            double[] weight = vposWeight;
            // 4V entries to match A's 4V rows: the first V, for the face rows, stay zero, and
            // entries V onward hold the weighted current positions for the 3V constraint rows.
            double[] constraint = new double[4 * V];
            double reverse = 1 - global;

            // initialize global matrix
            while (i < F)
            {
                int p = mesh.FaceIndex[j];
                int q = mesh.FaceIndex[j + 1];
                int r = mesh.FaceIndex[j + 2];
                Vector3d n = new Vector3d(mesh.FaceNormal, i * 3);

                double nx = n.x;
                double ny = n.y;
                double nz = n.z;

                A.AddValueTo(r, 3 * r, -2 * nx * global);
                A.AddValueTo(r, 3 * r + 1, -2 * ny * global);
                A.AddValueTo(r, 3 * r + 2, -2 * nz * global);

                A.AddValueTo(r, 3 * q, nx * global);
                A.AddValueTo(r, 3 * p, nx * global);
                A.AddValueTo(r, 3 * q + 1, ny * global);
                A.AddValueTo(r, 3 * p + 1, ny * global);
                A.AddValueTo(r, 3 * q + 2, nz * global);
                A.AddValueTo(r, 3 * p + 2, nz * global);

                A.AddValueTo(q, 3 * q, -2 * nx * global);
                A.AddValueTo(q, 3 * q + 1, -2 * ny * global);
                A.AddValueTo(q, 3 * q + 2, -2 * nz * global);

                A.AddValueTo(q, 3 * r, nx * global);
                A.AddValueTo(q, 3 * p, nx * global);
                A.AddValueTo(q, 3 * r + 1, ny * global);
                A.AddValueTo(q, 3 * p + 1, ny * global);
                A.AddValueTo(q, 3 * r + 2, nz * global);
                A.AddValueTo(q, 3 * p + 2, nz * global);

                A.AddValueTo(p, 3 * p, -2 * nx * global);
                A.AddValueTo(p, 3 * p + 1, -2 * ny * global);
                A.AddValueTo(p, 3 * p + 2, -2 * nz * global);

                A.AddValueTo(p, 3 * q, nx * global);
                A.AddValueTo(p, 3 * r, nx * global);
                A.AddValueTo(p, 3 * q + 1, ny * global);
                A.AddValueTo(p, 3 * r + 1, ny * global);
                A.AddValueTo(p, 3 * q + 2, nz * global);
                A.AddValueTo(p, 3 * r + 2, nz * global);

                i++;
                j += 3;
            }

            int width = V;
            int cur = 0;
            int cur3 = 0;
            // add constraints
            while (cur < V)
            {
                Vector3d pos = new Vector3d(mesh.VertexPos, 3*cur);
                // Example: with Lambda 0.2 and VrtposWeight 5 an interior vertex gets (1 - 0.2)·5
                // = 4, while a boundary vertex gets the default 50, so boundary vertices barely
                // move.
                double w = (vAtBoundary[cur]) ? opt.BoundaryWeight : reverse * weight[cur];
                Matrix3d identityMatrix = Matrix3d.IdentityMatrix() * w;
                Vector3d cons = pos * w;

                #region  set row value
                A.AddRow();
                A.AddElement(A.RowSize - 1, cur3, identityMatrix[0, 0]);
                A.AddElement(A.RowSize - 1, cur3 + 1, identityMatrix[0, 1]);
                A.AddElement(A.RowSize - 1, cur3 + 2, identityMatrix[0, 2]);

                A.AddRow();
                A.AddElement(A.RowSize - 1, cur3, identityMatrix[1, 0]);
                A.AddElement(A.RowSize - 1, cur3 + 1, identityMatrix[1, 1]);
                A.AddElement(A.RowSize - 1, cur3 + 2, identityMatrix[1, 2]);

                A.AddRow();
                A.AddElement(A.RowSize - 1, cur3, identityMatrix[2, 0]);
                A.AddElement(A.RowSize - 1, cur3 + 1, identityMatrix[2, 1]);
                A.AddElement(A.RowSize - 1, cur3 + 2, identityMatrix[2, 2]);
                #endregion

                constraint[width + cur3] = cons.x;
                constraint[width + cur3 + 1] = cons.y;
                constraint[width + cur3 + 2] = cons.z;
                cur++;
                cur3 += 3;
            }

            CCSMatrix CA = new CCSMatrix(A);
            CCSMatrix A1 = CA.MultiplyATA();
            void* solver = this.Factorization(A1);
            double[] x = new double[3 * V];
            double[] Atb = new double[3 * V];
            CA.PreMultiply(constraint, Atb); //obtain A' * b
            fixed (double* px = x, b1 = Atb)
            {
                Solve(solver, px, b1); //solve equation
            }

            mesh.VertexPos = x;
            if (solver!=null)
                FreeSolver(solver);
        }

        

        /// <summary>
        /// One global normal solve, stored as a layer when enabled, then a position update: with
        /// ImplicitUpdate, RecalcVNormals runs and TBasedImplicitUpdate solves for positions;
        /// otherwise FEFPVertexUpdate runs VertexIterator passes.
        /// </summary>
        private void IterativeNormalSmoothing()
        {
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;

            TBasedNormalSmoothing();
            if (saveIterativeInfos)
            {
                double[] fnormal = mesh.FaceNormal.Clone() as double[];
                faceNormalLayers.Add(fnormal);
            }
            if (opt.ImplicitUpdate)
            {
                RecalcVNormals();
                TBasedImplicitUpdate();
            }
            else
                FEFPVertexUpdate(opt.VertexIterator);
        }

        /// <summary>
        /// Root-mean-square angle in radians between the current face normals and prevfNormals,
        /// after clamping each dot product into the domain of Acos; every face turned by 0.1 rad
        /// gives 0.1.
        /// </summary>
        private double AssessError()
        {
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;

            double sum = 0;
            for (int i = 0; i < F; i++)
            {
                Vector3d n1 = new Vector3d(mesh.FaceNormal, 3 * i);
                Vector3d n2 = new Vector3d(prevfNormals, 3 * i);
                double d = n1.Dot(n2);
                if (d < -1)
                    d = -1;
                if (d > 1)
                    d = 1;
                double theta = Math.Acos(d);
                sum += theta * theta;
            }
            return Math.Sqrt(sum / F);
        }

        /// <summary>
        /// Repeats StepNormalFiltering NormalIterator times, storing each pass's normals when
        /// enabled, and then fits the vertices to them with FEFPVertexUpdate.
        /// </summary>
        private void ItNormalFiltering()
        {
            for (int i = 0; i < opt.NormalIterator; i++)
            {
                StepNormalFiltering();
                if (saveIterativeInfos)
                {
                    double[] fnormal = mesh.FaceNormal.Clone() as double[];
                    faceNormalLayers.Add(fnormal);
                }
            }
            FEFPVertexUpdate(opt.VertexIterator);
        }

        /// <summary>
        /// One local pass: each face's normal becomes the normalised FaceWeight-weighted mean of
        /// its neighbours' normals, the face itself not included. flapWeight[i] scales every term
        /// alike and so drops out in the normalisation. A face whose neighbour weights sum to 0
        /// keeps its normal. New normals are gathered before any is written, so all faces read the
        /// same input.
        /// </summary>
        private void StepNormalFiltering()
        {
            int F = mesh.FaceCount;
            double weightTune = opt.SmoothNess;
            HashSet<int> neighbor = new HashSet<int>();
            Vector3d[] res_normals = new Vector3d[F];
            for (int i = 0; i < F; i++)
            {
                int k = i * 3;
                switch (opt.OneRingNeighbor)
                {
                    case SmoothOption.OneRingType.FIRSTORDER:
                        foreach (int j in mesh.AdjFF[i])
                            neighbor.Add(j);
                        break;
                    case SmoothOption.OneRingType.SECONDORDER:
                        for (int j = 0; j < 3; j++)
                        {
                            int vindex = mesh.FaceIndex[k + j];
                            foreach (int g in mesh.AdjVF[vindex])
                                neighbor.Add(g);
                        }
                        neighbor.Remove(i);
                        break;
                }

                double weight_all = 0;

                // calc normSumW
                int p=0;
                double[] weights=new double[neighbor.Count];
                foreach (int j in neighbor)
                {
                    weights[p]=FaceWeight(i, j);
                    weight_all += weights[p++];
                }

                // calc result
                p=0;
                if (weight_all != 0)
                {
                    res_normals[i] = new Vector3d();
                    foreach (int j in neighbor)
                    {
                        Vector3d normal_j = new Vector3d(mesh.FaceNormal, j*3);
                        double weight = weights[p++]*flapWeight[i] / weight_all;
                        res_normals[i] += weight * normal_j;
                    }
                }
                else 
                    res_normals[i]=new Vector3d(mesh.FaceNormal, 3 * i);
                neighbor.Clear();
            }

            //update normals
            for (int i = 0; i < F; i++)
            {
                res_normals[i] = res_normals[i].Normalize();
                mesh.FaceNormal[3 * i] = res_normals[i].x;
                mesh.FaceNormal[3 * i + 1] = res_normals[i].y;
                mesh.FaceNormal[3 * i + 2] = res_normals[i].z;
            }
        }

        #region NLmean
        /// <summary>
        /// Unit directions from ObtainLCNormals, swapped into the mesh by ShowLCNormals; null until
        /// Process has run.
        /// </summary>
        double[] lcnormals;
        /// <summary>
        /// Constructor copies of the vertex and face normals, installed again by RestorePositions,
        /// ReSolve and DisplayOriginalMesh.
        /// </summary>
        double[] origvnormals;
        double[] origfnormals;
        bool showLCNormals;
        /// <summary>
        /// Turning this on installs lcnormals itself rather than a copy, so later writes to
        /// VertexNormal also change lcnormals; turning it off installs a fresh copy of the
        /// constructor's vertex normals.
        /// </summary>
        public bool ShowLCNormals
        {
            get { return showLCNormals; }
            set { showLCNormals = value;
            if (showLCNormals == true)
                mesh.VertexNormal = lcnormals;
            else
                mesh.VertexNormal = origvnormals.Clone() as double[]; 
            }
        }
        /// <summary>
        /// Applies the cotangent Laplacian to each coordinate column of the positions and scales
        /// each vertex's resulting vector to unit length. Where the vector is zero, as at a vertex
        /// in a flat interior patch, the current vertex normal is used instead. SortElement and
        /// UnifyMatrix run on the matrix before Multiply.
        /// </summary>
        private void ObtainLCNormals()
        {
            SparseMatrix L = CotLaplacianMatrix();
            L.SortElement();
            L.UnifyMatrix();
            double[] vertexpos = mesh.VertexPos;
            int V = mesh.VertexCount;
            double[] norms = new double[V * 3];
            double[] tmp = new double[V];
            for (int i = 0; i < 3; i++)
            {
                double[] res = new double[V];
                for (int j = 0; j < V; j++)
                    tmp[j] = vertexpos[3 * j + i];
                L.Multiply(tmp, res);
                for (int j = 0; j < V; j++)
                    norms[3 * j + i] = res[j];
            }
            int k=0,o=0;
            while (k < V)
            {
                double xx=norms[o];
                double yy=norms[o+1];
                double zz=norms[o+2];
                double l=Math.Sqrt(xx*xx+yy*yy+zz*zz);
                if (l == 0)
                {
                    norms[o] = mesh.VertexNormal[o];
                    norms[o + 1] = mesh.VertexNormal[o + 1];
                    norms[o + 2] = mesh.VertexNormal[o + 2];
                }
                else
                {
                    norms[o] /= l;
                    norms[o + 1] /= l;
                    norms[o + 2] /= l;
                }
                k++;
                o += 3;
            }
            lcnormals = norms;
        }

        /// <summary>
        /// Mean spacing between the dual points of edge-adjacent faces, set by Process and used as
        /// a length scale by ObtainDcDs, FaceWeight and SimilarityMatrix.
        /// </summary>
        double avgeLen = 0;
        /// <summary>
        /// Each adjacent pair is visited from both faces and counted twice, which leaves the mean
        /// unchanged when adjacency is symmetric; a mesh with no face adjacency gives 0/0, a NaN.
        /// </summary>
        private double ObtainAvgELength()
        {
            double value = 0;
            int numOfEdges=0;
            for (int i = 0; i < mesh.FaceCount; i++)
            {
                Vector3d center = new Vector3d(mesh.DualVertexPos, i * 3);
                foreach (int j in mesh.AdjFF[i])
                {
                    Vector3d nb_center = new Vector3d(mesh.DualVertexPos, j * 3);
                    value += (nb_center - center).Length();
                    numOfEdges++;
                }
            }
            return value / numOfEdges;
        }

        /// <summary>
        /// Normal bilateral scales: SetParameters sets both, IterativeNBilateral then overwrites gs
        /// with opt.GS, and DisplayParameters prints them.
        /// </summary>
        double gc;
        double gs;
        /// <summary>
        /// Twice the mean distance from face f's dual point to those of its edge neighbours;
        /// neighbours at 0.01, 0.012 and 0.014 give 0.024.
        /// </summary>
        private double LocalRadius(int f)
        {
            Vector3d ct = new Vector3d(mesh.DualVertexPos, f * 3);
            double r = 0;
            foreach (int a in mesh.AdjFF[f])
            {
                Vector3d c = new Vector3d(mesh.DualVertexPos, a * 3);
                r += (c - ct).Length();
            }
            return r * 2 / mesh.AdjFF[f].Length;
        }

        /// <summary>
        /// Breadth-first over edge adjacency, keeping faces whose dual point lies within d of f's,
        /// always measured from f. The set includes f and is connected through edge adjacency,
        /// since a face is reached only through faces already inside.
        /// </summary>
        private HashSet<int> Neighborhood(int f, double d)
        {
            Queue<int> q = new Queue<int>();
            HashSet<int> set = new HashSet<int>();
            q.Enqueue(f);
            set.Add(f);
            Vector3d ct = new Vector3d(mesh.DualVertexPos, f * 3);
            while (q.Count > 0)
            {
                int fi = q.Dequeue();
                foreach (int a in mesh.AdjFF[fi])
                {
                    Vector3d p = new Vector3d(mesh.DualVertexPos, a * 3);
                    double dist = (p - ct).Length();
                    if (dist < d && !set.Contains(a))
                    {
                        q.Enqueue(a);
                        set.Add(a);
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Fixed topological neighbourhood without f itself: edge neighbours for FIRSTORDER, or
        /// every face sharing a vertex with f for SECONDORDER.
        /// </summary>
        private HashSet<int> Neighborhood(int f)
        {
            HashSet<int> neighbor = new HashSet<int>();
            int k = f * 3;
            switch (opt.OneRingNeighbor)
            {
                case SmoothOption.OneRingType.FIRSTORDER:
                    foreach (int j in mesh.AdjFF[f])
                        neighbor.Add(j);
                    break;
                case SmoothOption.OneRingType.SECONDORDER:
                    for (int j = 0; j < 3; j++)
                    {
                        int vindex = mesh.FaceIndex[k + j];
                        foreach (int g in mesh.AdjVF[vindex])
                            neighbor.Add(g);
                    }
                    neighbor.Remove(f);
                    break;
            }
            return neighbor;
        }

        /// <summary>
        /// Sets gc to LocalRadius(f) and gs to the population standard deviation of the normal
        /// distances from f to the faces within gc, f itself included at distance 0. Example:
        /// distances 0, 0.1 and 0.2 have mean 0.1, variance ≈ 0.0067 and gs ≈ 0.082.
        /// </summary>
        private void SetParameters(int f)
        {
            gc = LocalRadius(f);
            HashSet<int> nb = Neighborhood(f, gc);
            Vector3d cn = new Vector3d(mesh.FaceNormal, f * 3);
            int v = nb.Count;
            double[] ds = new double[v];
            double sum = 0;
            int i = 0;
            foreach (int a in nb)
            {
                Vector3d nd = new Vector3d(mesh.FaceNormal, a * 3);
                ds[i] = (nd - cn).Length();
                sum += ds[i++];
            }
            sum /= nb.Count;
            double var = 0;
            i = 0;
            for (i = 0; i < v; i++)
            {
                double deviation = ds[i] - sum;
                var += deviation * deviation;
            }
            gs = Math.Sqrt(var / v);
        }

        /// <summary>
        /// One pass in which every face's new normal is the normalised sum, over its neighbourhood,
        /// of exp(-c²/2gc²)·exp(-s²/2gs²) times the neighbour's normal, where c is the distance
        /// between dual points and s the difference between normals. Results go into a new array,
        /// so all faces read the old normals. FixNeighbor chooses the topological neighbourhood,
        /// otherwise the faces within gc. With opt.Testing each term is also scaled by c. Example:
        /// c = gc and s = gs give e^-0.5·e^-0.5 ≈ 0.37.
        /// </summary>
        private void NBilateralFilter()
        {
            int F = mesh.FaceCount;
            double gc2 = gc * gc * 2;
            double gs2 = gs * gs * 2;
            double[] fnormal = new double[F * 3];
            for (int i = 0; i < F; i++)
            {
                int k = i * 3;
                Vector3d pj = new Vector3d(mesh.DualVertexPos, k);
                Vector3d nj = new Vector3d(mesh.FaceNormal, k);
                Vector3d temp = new Vector3d();
                var ne = opt.FixNeighbor ? Neighborhood(i) : Neighborhood(i, gc);
                foreach (int j in ne)
                {
                    int o = j * 3;
                    Vector3d pi = new Vector3d(mesh.DualVertexPos, o);
                    Vector3d ni = new Vector3d(mesh.FaceNormal, o);
                    double c = (pj - pi).Length();
                    double s = (nj - ni).Length();
                    double wc = Math.Exp(-c * c / gc2);
                    double ws = Math.Exp(-s * s / gs2);
                    double distanceFactor = opt.Testing ? c : 1;
                    temp += distanceFactor * wc * ws * ni;
                }
                temp = temp.Normalize();
                fnormal[3 * i] = temp.x;
                fnormal[3 * i + 1] = temp.y;
                fnormal[3 * i + 2] = temp.z;
            }
            mesh.FaceNormal = fnormal;
        }

        /// <summary>
        /// Takes gc from face 0's surroundings through SetParameters and replaces the gs computed
        /// there with opt.GS, so one spatial scale and one normal scale serve the whole mesh.
        /// NormalIterator filter passes follow, then VertexIterator passes of FEFPVertexUpdate.
        /// </summary>
        private void IterativeNBilateral()
        {
            int iter = 0;
            SetParameters(0);
            gs = opt.GS;
            while (iter++ < opt.NormalIterator)
            {
                NBilateralFilter();
            }
            FEFPVertexUpdate(opt.VertexIterator);
        }
        #endregion

        #region general_paramters
        /// <summary>
        /// Each parameter setter below writes its value into opt, resets the mesh to the
        /// constructor snapshot with RestorePositions and reruns Process, so every change
        /// recomputes from the same starting mesh instead of stacking on the last result.
        /// </summary>
        public int General_NormalIterater
        {
            get { return general_normalIterater; }
            set
            {
                general_normalIterater = value;
                opt.NormalIterator = general_normalIterater;
                RestorePositions();
                Process();
            }
        }

        public int General_VertexIterator
        {
            get { return general_vertexIterator; }
            set
            {
                general_vertexIterator = value;
                opt.VertexIterator = general_vertexIterator;
                RestorePositions();
                Process();
            }
        }

        SmoothOption.OneRingType general_neighborhood=SmoothOption.OneRingType.FIRSTORDER ;
        public SmoothOption.OneRingType General_Neighborhood
        {
            get { return general_neighborhood; }
            set
            {
                general_neighborhood = value;
                opt.OneRingNeighbor = general_neighborhood;
                // The neighbour cache is rebuilt before Process so the per-face sets match the new
                // neighbourhood type.
                GetNeighbors();
                RestorePositions();
                Process();
            }
        }
        #endregion

        #region tvcg

        double tvcg_threshold = 0.6;
        /// <summary>
        /// Threshold is the cut-off on n·nj in FEFPNormalUpdate.
        /// </summary>
        public double TVCG_Threshold 
        {
            get { return tvcg_threshold; }
            set
            {
                tvcg_threshold = value;
                opt.Threshold = tvcg_threshold;
                RestorePositions();
                Process();
            }
        }
        #endregion

        #region sgp
        double sgp_timeInterval = 0.01;
        /// <summary>
        /// Writes opt.L1, the divisor in the SGP weights exp(-w²/(4·L1)); a smaller value makes the
        /// weights fall off faster with w.
        /// </summary>
        public double Sgp_TimeInterval
        {
            get { return sgp_timeInterval; }
            set
            {
                sgp_timeInterval = value;
                opt.L1 = sgp_timeInterval;
                RestorePositions();
                Process();
            }
        }

        double sgp_curvatureBarrier = 0.85;
        /// <summary>
        /// Writes opt.L2, the curvature magnitude up to which G returns 1.
        /// </summary>
        public double Sgp_CurvatureBarrier
        {
            get { return sgp_curvatureBarrier; }
            set
            {
                sgp_curvatureBarrier = value;
                opt.L2 = sgp_curvatureBarrier;
                RestorePositions();
                Process();
            }
        }

        #endregion

        #region Bilateral Paramters
        int bilateral_sample = 0;
        /// <summary>
        /// Writes opt.Sample, the vertex whose one-ring sets dc and ds.
        /// </summary>
        public int Bilateral_Sample
        {
            get { return bilateral_sample; }
            set
            {
                bilateral_sample = value;
                opt.Sample = bilateral_sample;
                RestorePositions();
                Process();
            }
        }

        #endregion

        #region Our Paramters
        double our_gs=0.35;
        /// <summary>
        /// Writes opt.GS, the normal-difference scale in FaceWeight.
        /// </summary>
        public double Our_GS
        {
            get { return our_gs; }
            set
            {
                our_gs = value;
                opt.GS = our_gs;
                RestorePositions();
                Process();
            }
        }

        double our_smoothness=0.1;
        /// <summary>
        /// Writes opt.SmoothNess, the data weight in TNSmooth; 1 - SmoothNess weights the smoothing
        /// rows.
        /// </summary>
        public double Our_Smoothness 
        { 
            get { return our_smoothness; } 
            set 
            { 
                our_smoothness = value;
                opt.SmoothNess = our_smoothness;
                RestorePositions();
                Process();
            } 
        }
        #endregion

        /// <summary>
        /// old style of smoothing L(x) x = xo, constrains take Gaussian filtered result
        /// </summary>
        private unsafe void BilateralLaplacian()
        {
            // One least-squares solve per coordinate with the uniform Laplacian over V identity
            // rows weighted by PositionalWeight; the Laplacian rows target zero and the identity
            // rows the weighted current coordinates. A larger PositionalWeight keeps vertices
            // closer to their input. The outer loop runs once, and the normal routines run after
            // the solve.
            for(int curiter=0;curiter<1;curiter++){
            int V = mesh.VertexCount;
            double weight = opt.PositionalWeight;
            double[] initialPos = new double[3 * V]; //store the output

            //generate constriants
            double[] originalPos = mesh.VertexPos;
            SparseMatrix B = UniformLaplacianMatrix();
            List<int> constraints = new List<int>();
            for (int i = 0; i < V; i++)
                constraints.Add(i);
            foreach (int i in constraints)
            {
                B.AddRow();
                B.AddElement(B.RowSize - 1, i, weight);
            }

            //prepare to solve
            CCSMatrix CL = new CCSMatrix(B);
            CCSMatrix A = CL.MultiplyATA();
            void* solver = this.Factorization(A);
            double[] x = new double[V];
            double[] b = new double[V * 2];
            double[] Atb = new double[V];

            //solve x y z coordinates
            for (int k = 0; k < 3; k++)
            {
                int j = V;
                foreach (int i in constraints)
                    b[j++] = originalPos[3*i+k] * weight; //set the fixed positions
                CL.PreMultiply(b, Atb); //obtain A' * b
                fixed (double* px = x, b1 = Atb)
                {
                    Solve(solver, px, b1); //solve equation
                }

                //fill the initialPos
                int curk = 0;
                int curi = 0;
                while (curk < V)
                {
                    initialPos[curi + k] = x[curk];
                    curk++;
                    curi += 3;
                }
            }

            if(solver!=null)
                FreeSolver(solver);
            mesh.VertexPos = initialPos;
            mesh.ComputeFaceNormal();
            mesh.ComputeVertexNormal();
            }

            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        //The truncate function, given S_i,j and s is a bilateral filter
        double G(double s)
        {
            // Edge-stopping value of a curvature s: 1 when |s| is at most L2, otherwise 1/(1 +
            // (|s|/L2)^Alpha). Just past the threshold the ratio is about 1, so the value drops
            // from 1 to about ½ there. Example with L2 0.85 and Alpha 2: s = 1.7 gives u = 2 and
            // 1/(1 + 4) = 0.2.
            double alpha = opt.L2;
            if (Math.Abs(s) <= alpha)
                return 1;
            double u = Math.Abs(s / alpha);
            double x = Math.Pow(u, opt.Alpha);
            return 1 / (1 + x);
        }

        /// <summary>
        /// For each vertex, fits in the least-squares sense a 3×3 matrix mapping ring position
        /// offsets to normal offsets: part3·part2 = (N Pᵀ)(P Pᵀ)⁻¹, with P and N the MatrixNd forms
        /// of the position and normal offsets. When all ring offsets lie in one plane, P Pᵀ has
        /// rank 2.
        /// </summary>
        private Matrix3d[] ComputeNJacobis()
        {
            int vnum = mesh.VertexCount;
            Matrix3d[] res = new Matrix3d[vnum];
            for (int i = 0; i < vnum; i++)
            {
                int nnum = mesh.AdjVV[i].Length;
                Vector3d vpj = new Vector3d(mesh.VertexPos, i * 3);
                Vector3d vnj = new Vector3d(mesh.VertexNormal, i * 3);
                Vector3d[] vpi = new Vector3d[nnum];
                Vector3d[] vni = new Vector3d[nnum];
                int j=0;
                foreach(var k in mesh.AdjVV[i])
                {
                    Vector3d vpk = new Vector3d(mesh.VertexPos, k * 3);
                    Vector3d vnk = new Vector3d(mesh.VertexNormal, k * 3);
                    vpi[j] = vpk - vpj;
                    vni[j] = vnk - vnj;
                    j++;
                }
                MatrixNd pm = new MatrixNd(vpi);
                MatrixNd nm = new MatrixNd(vni);

                MatrixNd pmt=pm.Transpose();
                Matrix3d part1 = pm.Mul(pmt).ToMatrix3D();
                Matrix3d part2 = part1.InverseSVD();
                Matrix3d part3 = nm.Mul(pmt).ToMatrix3D();
                res[i] = part3 * part2;
            }
            return res;
        }

        /// <summary>
        /// Builds a vertex tensor from its own curvature estimate instead of curvaturer: a tangent
        /// frame e1, e2 from the first neighbour edge projected off the normal, a 2×2 shape matrix
        /// from the fitted normal map, and its eigen-decomposition for principal values and
        /// directions. When every neighbour offset is exactly perpendicular to the normal, the
        /// frame axes are used with zero curvatures, G gives 1 for both, and the returned matrix is
        /// the identity.
        /// </summary>
        private Matrix3d TensorMatrix__(int i)
        {
            int idx = mesh.AdjVV[i][0];
            Vector3d v1 = new Vector3d(mesh.VertexPos, idx * 3);
            Vector3d v2 = new Vector3d(mesh.VertexPos, i * 3);
            Vector3d delt = v1 - v2;

            Vector3d nvi = new Vector3d(mesh.VertexNormal, i * 3);
            
            //construct a arbitrary vector and then generate the coordinate system
            Vector3d tvi = delt - delt.Dot(nvi) * nvi;
            Vector3d e1 = tvi.Normalize();
            Vector3d e2 = nvi.Cross(e1);

            int vnum = mesh.AdjVV[i].Length;
            Vector3d[] vpi = new Vector3d[vnum];
            Vector3d[] vni = new Vector3d[vnum];
            int j = 0;
            foreach (var k in mesh.AdjVV[i])
            {
                Vector3d vpk = new Vector3d(mesh.VertexPos, k * 3);
                Vector3d vnk = new Vector3d(mesh.VertexNormal, k * 3);
                vpi[j] = vpk - v2;
                vni[j] = vnk - nvi;
                j++;
            }

            //check whether all of the neighbors' normals are in the normal plane of the vertex
            bool result = true;
            for (int k = 0; k < vnum; k++)
            {
                if (nvi.Dot(vpi[k]) != 0)
                {
                    result = false;
                    break;
                }
            }

            Vector3d prin1 = new Vector3d();
            Vector3d prin2 = new Vector3d();
            double lamda1=0;
            double lamda2=0;
            if (result==true)
            {
                prin1 = e1;
                prin2 = e2;
            }
            else
            {
                MatrixNd pm = new MatrixNd(vpi);
                MatrixNd nm = new MatrixNd(vni);

                MatrixNd pmt = pm.Transpose();
                Matrix3d part1 = pm.Mul(pmt).ToMatrix3D();
                Matrix3d part2 = part1.InverseSVD();
                Matrix3d part3 = nm.Mul(pmt).ToMatrix3D();
                Matrix3d prinCurvMatrix = part3 * part2;
                Vector3d res = prinCurvMatrix * e1;
                double a11 = -res.Dot(e1);
                res = prinCurvMatrix * e2;
                double a22 = -res.Dot(e2);
                res = prinCurvMatrix * e1;
                double a12 = -res.Dot(e2);

                double[,] tmp = new double[2,2];
                tmp[0, 0] = a11;
                tmp[0, 1] = a12;
                tmp[1, 0] = a12;
                tmp[1, 1] = a22;

                MathNet.Numerics.LinearAlgebra.Matrix shapeMatrix=MathNet.Numerics.LinearAlgebra.Matrix.Create(tmp);
                MathNet.Numerics.LinearAlgebra.EigenvalueDecomposition e=shapeMatrix.EigenvalueDecomposition;
                MathNet.Numerics.LinearAlgebra.Matrix v=e.EigenVectors;
                MathNet.Numerics.LinearAlgebra.Vector value=e.RealEigenvalues;
                lamda1 = value[0];
                lamda2 = value[1];
                prin1 = v[0, 0] * e1 + v[1, 0] * e2;
                prin2 = v[0, 1] * e1 + v[1, 1] * e2;
            }
            prin1 = prin1.Normalize();
            prin2 = prin2.Normalize();

            // Construct local coordinate system
            Matrix3d prinCurvMatrix1 = new Matrix3d(prin1, prin2, nvi);

            Matrix3d accuCurvMatrix = Matrix3d.IdentityMatrix();
            accuCurvMatrix[0, 0] = G(lamda1);
            accuCurvMatrix[1, 1] = G(lamda2);

            Matrix3d tensorMatrix = prinCurvMatrix1 * accuCurvMatrix * prinCurvMatrix1.Transpose();
            return tensorMatrix.Inverse();
        }

        /// <summary>
        /// Returns the inverse of P·diag(G(k1), G(k2), 1)·Pᵀ, with P built from the two unit
        /// principal directions and the vertex normal. When those three vectors are orthonormal,
        /// the inverse scales each direction by 1/G: low curvature keeps cost 1, while G = 0.2
        /// makes an offset along that direction count five times. With CalcTensorOnTheFly the
        /// curvature is fetched for this vertex instead of read from the precomputed arrays.
        /// </summary>
        private Matrix3d TensorMatrix(int i)
        {
            double lamda1 = curvaturer.PMaxCurv[i];
            double lamda2 = curvaturer.PMinCurv[i];
            Vector3d prin1 = curvaturer.PDir1[i];
            Vector3d prin2 = curvaturer.PDir2[i];


            if (opt.CalcTensorOnTheFly)
            {
                curvaturer.ObtainCurvDirAt(i, ref prin1, ref prin2, ref lamda1, ref lamda2);
            }

            Vector3d normal = new Vector3d(mesh.VertexNormal, i * 3);
            prin1 = prin1.Normalize();
            prin2 = prin2.Normalize();


            Matrix3d prinCurvMatrix = new Matrix3d(prin1, prin2, normal);
            Matrix3d accuCurvMatrix = Matrix3d.IdentityMatrix();
            accuCurvMatrix[0, 0] = G(lamda1);
            accuCurvMatrix[1, 1] = G(lamda2);

            Matrix3d tensorMatrix = prinCurvMatrix * accuCurvMatrix * prinCurvMatrix.Transpose();
            return tensorMatrix.Inverse();
        }

        /// <summary>
        /// Face version of TensorMatrix, built from curvaturer's per-face curvatures and directions
        /// and the face normal.
        /// </summary>
        private Matrix3d TensorMatrixPerFace(int f)
        {
            double lamda1 = curvaturer.PerFacePMaxCurv[f];
            double lamda2 = curvaturer.PerFacePMinCurv[f];
            Vector3d prin1 = curvaturer.PerFacePDir1[f];
            Vector3d prin2 = curvaturer.PerFacePDir2[f];

            Vector3d normal = new Vector3d(mesh.FaceNormal, f * 3);
            prin1 = prin1.Normalize();
            prin2 = prin2.Normalize();


            Matrix3d prinCurvMatrix = new Matrix3d(prin1, prin2, normal);
            Matrix3d accuCurvMatrix = Matrix3d.IdentityMatrix();
            accuCurvMatrix[0, 0] = G(lamda1);
            accuCurvMatrix[1, 1] = G(lamda2);

            Matrix3d tensorMatrix = prinCurvMatrix * accuCurvMatrix * prinCurvMatrix.Transpose();
            return tensorMatrix.Inverse();
        }

        /// <summary>
        /// One anisotropic averaging pass over vertex positions. Each vertex's new position is a
        /// weighted mean of itself and its one-ring, each member weighted by a third of the area of
        /// the vertex's faces that contain it, times exp(-w²/(4·L1)), where w = δᵀMδ uses the
        /// tensor M from TensorMatrix. All positions are computed before any is written, and
        /// positions and face areas are stored per pass when enabled.
        /// </summary>
        private void ItSmartSmooth()
        {
            int V = mesh.VertexCount;
            double local = opt.L1;
            Vector3d[] tmpv = new Vector3d[V];
            for (int i = 0; i < V; i++)
            {
                //The local coordinate axes of S at xi may not be accurate in this case,
                //but they are sufficient for constructing the integration domain.
                //So we construct a coordinate system using the vertex normal and the curvature direction of face Fi.
                Matrix3d tensorMatrix = TensorMatrix(i);

                // Obtain Local Neighbor Vertices
                HashSet<int> one_ring = new HashSet<int>();
                // The vertex itself joins the set, so it takes part in its own average with zero
                // offset and an exponential factor of 1.
                foreach (int neighbor in mesh.AdjVV[i])
                {
                    one_ring.Add(neighbor);
                }
                one_ring.Add(i);
                int len_one_ring = one_ring.Count;
                double[] weights = new double[len_one_ring];
                Vector3d p = new Vector3d(mesh.VertexPos, i*3);
                int ids=0;
                foreach (int j in one_ring)
                {
                    //calcaulate appropriate triangle area
                    double sum = 0;
                    // For j = i every face around i contains i, so the vertex's own area term is a
                    // third of its whole fan, while a ring neighbour gets a third of the one or
                    // two faces on edge i–j. Example: six faces of area 0.03 give 0.06 for the
                    // vertex and 0.02 for an interior neighbour.
                    foreach (int k in mesh.AdjVF[i])
                    {
                        if (!mesh.IsContainVertex(k, j))
                            continue;
                        sum += triArea[k];
                    }
                    sum /=3;

                    Vector3d pj = new Vector3d(mesh.VertexPos, j*3);
                    Vector3d delta = p - pj;
                    double w = (tensorMatrix * delta).Dot(delta);
                    // Example with L1 0.01: w = 0.1 gives exp(-0.01/0.04) ≈ 0.78, and w = 0.2
                    // gives exp(-1) ≈ 0.37.
                    weights[ids++] = sum * Math.Exp(-w * w / 4 / local);
                }

                double sumx = 0;
                int cc;
                for (cc = 0; cc < len_one_ring; cc++)
                    sumx += weights[cc];
                for (cc = 0; cc < len_one_ring; cc++)
                    weights[cc] /= sumx;
                Vector3d sumPos = new Vector3d();
                ids = 0;
                foreach (int j in one_ring)
                {
                    Vector3d temp = new Vector3d(mesh.VertexPos, j * 3);
                    sumPos += temp * weights[ids++];
                }
                tmpv[i] = sumPos;
            }

            for (int i = 0; i < V; i++)
            {
                int j = i * 3;
                mesh.VertexPos[j] = tmpv[i].x;
                mesh.VertexPos[j + 1] = tmpv[i].y;
                mesh.VertexPos[j + 2] = tmpv[i].z;
            }
            if (saveIterativeInfos)
            {
                double[] vpos = mesh.VertexPos.Clone() as double[];
                vertexPosLayers.Add(vpos);

                double[] areaLayer = new double[mesh.FaceCount];
                for (int i = 0; i < mesh.FaceCount; i++)
                    areaLayer[i] = mesh.ComputeFaceArea(i);
                areaLayers.Add(areaLayer);
            }
        }

        /// <summary>
        /// Refreshes triArea from the moved positions, then the normals; SmartSmooth and
        /// ISmartSmooth call it after each pass so the next pass's area weights use the new shape.
        /// </summary>
        private void UpdateAreasAndNormals()
        {
            if (triArea == null)
                triArea = new double[mesh.FaceCount];
            for (int i = 0; i < mesh.FaceCount; i++)
                triArea[i] = mesh.ComputeFaceArea(i);
            RecalcVNormals();
        }

        /// <summary>
        /// Runs NormalIterator passes, each rebuilding the curvature data (per-vertex principal
        /// values in advance, unless CalcTensorOnTheFly makes TensorMatrix fetch them per vertex),
        /// then averaging positions and refreshing areas and normals.
        /// </summary>
        private void SmartSmooth()
        {
            for (int i = 0; i < opt.NormalIterator; i++)
            {
                curvaturer.Initialize();
                if (!opt.CalcTensorOnTheFly)
                    curvaturer.ObtainPerVertexPCurAndDirs();
                ItSmartSmooth();
                UpdateAreasAndNormals();
            }
        }

        /// <summary>
        /// Switches between the constructor snapshot and collapsePos, the last result stored by
        /// Process, ReSolve and the bilateral and Laplacian methods. Either way, face normals are
        /// recomputed and vertex normals reset to the starting ones.
        /// </summary>
        public bool DisplayOriginalMesh
        { get { return displayOriginalMesh; } 
            // Both branches install clones, so later smoothing never writes through the mesh into
            // originalPos or collapsePos.
            set { displayOriginalMesh = value;
            if (displayOriginalMesh)
                mesh.VertexPos = originalPos.Clone() as double[];
            else
                mesh.VertexPos = this.collapsePos.Clone() as double[];
            mesh.ComputeFaceNormal();
            mesh.VertexNormal = origvnormals.Clone() as double[];
            }
        }

        /// <summary>
        /// smooth normal mollification
        /// </summary>
        private void VertexNormalMollification()
        {
            // Replaces each vertex normal with the normalised weighted sum of its ring neighbours'
            // normals, its own excluded, with weight exp(-δ²/2) for δ = 2·(nj - ni)·ni. For unit
            // normals θ apart, (nj - ni)·ni = cos θ - 1, so a neighbour 60° away gives δ = -1 and
            // weight ≈ 0.61. Results are gathered first, so every vertex reads the old normals.
            int V = mesh.VertexCount;
            int F = mesh.FaceCount;

            Vector3d[] temp = new Vector3d[V];
            for (int i = 0; i < V; i++)
            {
                Vector3d vni = new Vector3d(mesh.VertexNormal, i * 3);
                temp[i] = new Vector3d();
                foreach (int j in mesh.AdjVV[i])
                {
                    Vector3d vnj = new Vector3d(mesh.VertexNormal, j * 3);
                    double delta = (vnj - vni).Dot(vni) / 0.5;
                    double weight = Math.Exp(-delta * delta / 2.0);
                    temp[i] += weight * vnj;
                }
                temp[i] = temp[i].Normalize();
            }

            for (int i = 0; i < V; i++)
            {
                int k = i * 3;
                mesh.VertexNormal[k] = temp[i].x;
                mesh.VertexNormal[k + 1] = temp[i].y;
                mesh.VertexNormal[k + 2] = temp[i].z;
            }
        }

        /// <summary>
        /// Face-based pass sequence: each pass rebuilds per-face curvature, filters face normals
        /// with IItSmartSmooth, fits the vertices to them with LocalVIterations passes of
        /// FEFPVertexUpdate, and refreshes areas and normals for the next pass.
        /// </summary>
        private void ISmartSmooth()
        {
            for (int i = 0; i < opt.NormalIterator; i++)
            {
                curvaturer.Initialize();
                curvaturer.ObtainPerFacePCurAndDirs();
                IItSmartSmooth();
                FEFPVertexUpdate(opt.LocalVIterations);
                UpdateAreasAndNormals();
            }
        }

        /// <summary>
        /// Anisotropic averaging of face normals: each face's new normal is the normalised weighted
        /// mean of the normals in its neighbourhood, itself included, each weighted by face area
        /// times exp(-w²/(4·L1)), with w = δᵀMδ over dual-point offsets and M from
        /// TensorMatrixPerFace. Faces with exactly one edge neighbour keep their normal, and a zero
        /// weight sum throws. Results are installed only after every face is done.
        /// </summary>
        private void IItSmartSmooth()
        {
            int F = mesh.FaceCount;
            double local = opt.L1;
            Vector3d[] tmpv = new Vector3d[F];
            for (int i = 0; i < F; i++)
            {
                if (mesh.AdjFF[i].Length == 1)
                {
                    tmpv[i] = new Vector3d(mesh.FaceNormal, i * 3);
                    continue;
                }

                //The local coordinate axes of S at xi may not be accurate in this case,
                //but they are sufficient for constructing the integration domain.
                //So we construct a coordinate system using the vertex normal and the curvature direction of face Fi.
                Matrix3d tensorMatrix = TensorMatrixPerFace(i);

                // Obtain Local Neighbor Faces
                HashSet<int> one_ring = new HashSet<int>();
                
                if (opt.OneRingNeighbor == SmoothOption.OneRingType.FIRSTORDER)
                {
                    foreach (int neighbor in mesh.AdjFF[i])
                    {
                        one_ring.Add(neighbor);
                    }
                    one_ring.Add(i);
                }
                else
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int k = i * 3;
                        int t = mesh.FaceIndex[k + j];
                        foreach (int g in mesh.AdjVF[t])
                            one_ring.Add(g);
                    }
                }
                int len_one_ring = one_ring.Count;
                double[] weights = new double[len_one_ring];
                Vector3d p = new Vector3d(mesh.DualVertexPos, i * 3);
                int ids = 0;
                foreach (int j in one_ring)
                {
                    double area = triArea[j];

                    Vector3d pj = new Vector3d(mesh.DualVertexPos, j * 3);
                    Vector3d delta = p - pj;
                    double w = (tensorMatrix * delta).Dot(delta);
                    weights[ids++] = area * Math.Exp(-w * w / 4 / local);
                }

                double sumx = 0;
                int cc;
                for (cc = 0; cc < len_one_ring; cc++)
                    sumx += weights[cc];
                if (sumx == 0)
                    throw new Exception();
                if (sumx != 0)
                    for (cc = 0; cc < len_one_ring; cc++)
                        weights[cc] /= sumx;
                Vector3d sumPos = new Vector3d();
                ids = 0;
                foreach (int j in one_ring)
                {
                    Vector3d temp = new Vector3d(mesh.FaceNormal, j * 3);
                    sumPos += temp * weights[ids++];
                }
                sumPos=sumPos.Normalize();
                tmpv[i] = sumPos;

            }
            for (int i = 0; i < F; i++)
            {
                int j = i * 3;
                mesh.FaceNormal[j] = tmpv[i].x;
                mesh.FaceNormal[j + 1] = tmpv[i].y;
                mesh.FaceNormal[j + 2] = tmpv[i].z;
            }
        }

        /// <summary>
        /// Variant of IItSmartSmooth in which each neighbour's area term comes from AssociateArea
        /// and the face's own weight is half the sum of its neighbours' area terms, with no
        /// exponential factor. Example: neighbour areas 0.2 and 0.4 give the face itself 0.3 before
        /// normalisation.
        /// </summary>
        private void IItSmartSmooth_01()
        {
            int F = mesh.FaceCount;
            double local = opt.L1;
            Vector3d[] tmpv = new Vector3d[F];
            for (int i = 0; i < F; i++)
            {
                if (mesh.AdjFF[i].Length == 1)
                {
                    tmpv[i] = new Vector3d(mesh.FaceNormal, i * 3);
                    continue;
                }

                //The local coordinate axes of S at xi may not be accurate in this case,
                //but they are sufficient for constructing the integration domain.
                //So we construct a coordinate system using the vertex normal and the curvature direction of face Fi.
                Matrix3d tensorMatrix = TensorMatrixPerFace(i);

                // Obtain Local Neighbor Faces
                HashSet<int> one_ring = new HashSet<int>();

                if (opt.OneRingNeighbor == SmoothOption.OneRingType.FIRSTORDER)
                {
                    foreach (int neighbor in mesh.AdjFF[i])
                    {
                        one_ring.Add(neighbor);
                    }
                    one_ring.Add(i);
                }
                else
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int k = i * 3;
                        int t = mesh.FaceIndex[k + j];
                        foreach (int g in mesh.AdjVF[t])
                            one_ring.Add(g);
                    }
                }
                int len_one_ring = one_ring.Count;
                double[] weights = new double[len_one_ring];
                Vector3d p = new Vector3d(mesh.DualVertexPos, i * 3);
                int ids = 0;
                double weight_sum = 0;

                int localI=0;
                foreach (int j in one_ring)
                {
                    // The face's own slot is skipped here and filled after the loop, once all
                    // neighbour areas are known.
                    if (j == i)
                    {
                        localI = ids;
                        ids++;
                        continue;
                    }
                    double area = AssociateArea(i, j, one_ring);
                    
                    weight_sum+=area;
                    Vector3d pj = new Vector3d(mesh.DualVertexPos, j * 3);
                    Vector3d delta = p - pj;
                    double w = (tensorMatrix * delta).Dot(delta);
                    weights[ids++] = area * Math.Exp(-w * w / 4 / local);
                }
                weights[localI] = weight_sum / 2.0;

                double sumx = 0;
                int cc;
                for (cc = 0; cc < len_one_ring; cc++)
                    sumx += weights[cc];
                if (sumx == 0)
                    throw new Exception();
                if (sumx != 0)
                    for (cc = 0; cc < len_one_ring; cc++)
                        weights[cc] /= sumx;
                Vector3d sumPos = new Vector3d();
                ids = 0;
                foreach (int j in one_ring)
                {
                    Vector3d temp = new Vector3d(mesh.FaceNormal, j * 3);
                    sumPos += temp * weights[ids++];
                }
                sumPos = sumPos.Normalize();
                tmpv[i] = sumPos;

            }
            for (int i = 0; i < F; i++)
            {
                int j = i * 3;
                mesh.FaceNormal[j] = tmpv[i].x;
                mesh.FaceNormal[j + 1] = tmpv[i].y;
                mesh.FaceNormal[j + 2] = tmpv[i].z;
            }
        }

        /// <summary>
        /// Area linking faces i and j, built from dual points. For SECONDORDER it sums the
        /// triangles (i, j, t) over edge neighbours t of j that are in the neighbourhood and are
        /// not i; otherwise it sums the triangles (i, j, t) over edge neighbours t of i other than
        /// j. Each triangle's area is half its cross-product length.
        /// </summary>
        private double AssociateArea(int i, int j, HashSet<int> fset)
        {
            Vector3d pos_i = new Vector3d(mesh.DualVertexPos, 3 * i);
            Vector3d pos_j = new Vector3d(mesh.DualVertexPos, 3 * j);
            double ret = 0;
            if (opt.OneRingNeighbor == SmoothOption.OneRingType.SECONDORDER)
            {
                foreach (int ta in mesh.AdjFF[j])
                {
                    //cause the associated area is constructed by triangles connecting to j, 
                    //and cross point pi* of edge (i,j), so the final associated triangle is the one   
                    if (ta != i)
                        if (fset.Contains(ta))
                        {
                            Vector3d pos_ta = new Vector3d(mesh.DualVertexPos, 3 * ta);
                            Vector3d v1 = pos_i - pos_ta;
                            Vector3d v2 = v1.Cross(pos_j - pos_ta);
                            double area = v2.Length() / 2.0;
                            ret += area;
                        }
                }
            }
            else
            {
                foreach (int ti in mesh.AdjFF[i])
                {
                    if (ti != j )
                    {
                        Vector3d pos_ti = new Vector3d(mesh.DualVertexPos, 3 * ti);
                        Vector3d v1 = pos_i - pos_ti;
                        double area = v1.Cross(pos_j - pos_ti).Length() / 2.0;
                        ret += area;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Fits an RBF to eleven fixed sample points and writes DEva at one location to the
        /// console.
        /// </summary>
        private void TestRBF()
        {
            RBF rbf=new RBF(11);
            rbf.AddPoint(0.104817, -0.050446, -0.065456);
            rbf.AddPoint(0.008798, -0.065808, -0.062776);
            rbf.AddPoint(-0.099703, -0.018528, -0.002578);
            rbf.AddPoint(-0.090321, -0.07977, -0.06277);
            rbf.AddPoint(-0.110625, -0.049173, -0.059205);
            rbf.AddPoint(0.008993, 0.105199, -0.079876);
            rbf.AddPoint(-0.017039, 0.071552, -0.055607);
            rbf.AddPoint(0.124103, 0.086399, -0.046409);
            rbf.AddPoint(0.036165, 0.080137, -0.053995);
            rbf.AddPoint(0.097362, 0.01657, -0.000635);
            rbf.AddPoint(0, 0, 0);
            rbf.Fitting();
            Console.WriteLine(rbf.DEva(0.09776, 0.015533).ToString());
        }

        /// <summary>
        /// The constructor overwrites these defaults with opt's Sigma values; the setters change
        /// only this class's copies, then restore and rerun.
        /// </summary>
        double sigma1=0.4;
        public double Sigma1
        {
            get { return sigma1; }
            set
            {
                sigma1 = value;
                RestorePositions();
                Process();
            }
        }

        /// <summary>
        /// Scales avgeLen into SimilarityMatrix's sigmaC; there is no setter for it here.
        /// </summary>
        double sigma2 = 1;

        /// <summary>
        /// Scales avgeLen into sigmaH, the spatial falloff inside SimilarityMatrix's patch
        /// comparison.
        /// </summary>
        double sigma3=0.75;
        public double Sigma3
        {
            get { return sigma3; }
            set
            {
                sigma3 = value;
                RestorePositions();
                Process();
            }
        }


        /// <summary>
        /// Builds a tangent frame for a normal. t1 zeroes one component and swaps the other two
        /// with a sign change, so it is perpendicular by construction: (0, -z, y)·(x, y, z) = 0.
        /// Choosing by the larger of |x| and |y| keeps t1 long; for a unit normal its squared
        /// length is at least ½ before normalising. t2 = normal × t1 completes the frame.
        /// </summary>
        private void SetVirtualTangents(Vector3d normal,ref Vector3d outt1,ref Vector3d outt2)
        {
            if (Math.Abs(normal.x) < Math.Abs(normal.y))
            {
                outt1.x = 0;
                outt1.y = -normal.z;
                outt1.z = normal.y;
            }
            else
            {
                outt1.x = normal.z;
                outt1.y = 0;
                outt1.z = -normal.x;
            }
            outt1 = outt1.Normalize();
            outt2 = normal.Cross(outt1).Normalize();
        }

        /// <summary>
        /// Unlike Neighborhood(f), FIRSTORDER sets here add the face itself; SECONDORDER sets
        /// gather every face around the face's three vertices.
        /// </summary>
        private HashSet<int> GetNeighbors(int i)
        {
            HashSet<int> neighbor = new HashSet<int>();
            switch (opt.OneRingNeighbor)
            {
                case SmoothOption.OneRingType.FIRSTORDER:
                    foreach (int j in mesh.AdjFF[i])
                        neighbor.Add(j);
                    neighbor.Add(i);
                    break;
                case SmoothOption.OneRingType.SECONDORDER:
                    for (int j = 0; j < 3; j++)
                    {
                        int k = i * 3;
                        int vindex = mesh.FaceIndex[k + j];
                        foreach (int g in mesh.AdjVF[vindex])
                            neighbor.Add(g);
                    }
                    break;
            }
            return neighbor;
        }

        /// <summary>
        /// Rebuilds the per-face cache from scratch for the current OneRingNeighbor, reusing the
        /// list object.
        /// </summary>
        private void GetNeighbors()
        {
            if (neighbors == null)
                neighbors = new List<HashSet<int>>();
            else
                neighbors.Clear();
            for (int i = 0; i < mesh.FaceCount; i++)
                neighbors.Add(GetNeighbors(i));
        }

        /// <summary>
        /// Builds a sparse F×F face-similarity matrix. For face i, an RBF is fitted to its
        /// neighbours' dual points in a tangent frame of ni, with height nj·ni. Each neighbour j
        /// other than i then compares, over its own neighbourhood, every face's height against
        /// rbf.DEva at that face's tangent coordinates relative to j, summing squared differences
        /// with falloff exp(-(x² + y²)/(2 sigmaH²)). K(i, j) = exp(-sum/(2 sigmaS²)), and no
        /// diagonal entry is set.
        /// </summary>
        private SparseMatrix SimilarityMatrix()
        {
            int fnum = mesh.FaceCount;
            SparseMatrix K=new SparseMatrix(this.mesh.FaceCount,this.mesh.FaceCount);
            double sigmaS = sigma1;
            double sigmaC = sigma2*avgeLen;
            double sigmaH = sigma3*avgeLen;

            
            // Stored as reciprocals so the inner loop multiplies; with sigmaS = 0.4, sigmaS_2 =
            // 1/(2·0.16) = 3.125.
            double  sigmaS_2=1 / (2 * sigmaS * sigmaS);
            double  sigmaC_2=1 / (2 * sigmaC * sigmaC);
            double sigmaH_2=1 / (2 * sigmaH * sigmaH);
            for (int i = 0; i < fnum; i++)
            {
                //fetch the neighbors(Np(i)) of triangle i
                HashSet<int> nb = neighbors[i];

                Vector3d normal = new Vector3d(mesh.FaceNormal, i * 3);

                //construct virtual normal plane
                Vector3d normal_t1=new Vector3d();
                Vector3d normal_t2 = new Vector3d();
                SetVirtualTangents(normal, ref normal_t1, ref normal_t2);

                //fetch center of triangle i
                Vector3d center_i = new Vector3d(mesh.DualVertexPos, i * 3);

                //fit rbf
                RBF rbf = new RBF(nb.Count);
                foreach (int nnb in nb)
                {
                    int te=nnb*3;
                    Vector3d center_j = new Vector3d(mesh.DualVertexPos, te);
                    Vector3d normal_j = new Vector3d(mesh.FaceNormal, te);
                    Vector3d center_rel = center_j - center_i;
                    // When the set holds face i itself, it lands at (0, 0) with height ni·ni = 1.
                    rbf.AddPoint(center_rel.Dot(normal_t1), center_rel.Dot(normal_t2), normal_j.Dot(normal));
                }
                rbf.Fitting();
                

                //generate ni
                foreach (int j in nb)
                {
                    if (j == i) continue;

                    int k = j * 3;
                    Vector3d center_j = new Vector3d(mesh.DualVertexPos, k);
                    HashSet<int> nflat = neighbors[j];
                    double sigmaV = 0;
                    foreach (int t in nflat)
                    {
                        int n = t * 3;
                        Vector3d normal_n = new Vector3d(mesh.FaceNormal, n);
                        Vector3d center_n = new Vector3d(mesh.DualVertexPos, n);

                        double dotN = normal_n.Dot(normal);
                        Vector3d deltac = center_n - center_j;
                        double xj = deltac.Dot(normal_t1);
                        double yj = deltac.Dot(normal_t2);
                        double sigmaH_r = rbf.DEva(xj, yj);
                        double sigmaH_t = dotN - sigmaH_r;
                        double disttmp = xj * xj + yj * yj;
                        sigmaV += Math.Exp(-disttmp * sigmaH_2) * sigmaH_t * sigmaH_t; 
                    }
                    // Example with sigmaS = 0.4: a mismatch sum of 0.05 gives exp(-0.05·3.125) ≈
                    // 0.86, and a sum of 0.5 gives ≈ 0.21.
                    double transform = Math.Exp(-sigmaV * sigmaS_2);
                    K.AddElement(i, j, transform);
                }
                
            }
            return K;
        }

        /// <summary>
        /// Builds the similarity matrix once from the starting normals, then NormalIterator times
        /// replaces each face normal by K times the normal field, coordinate by coordinate, and
        /// rescales it to unit length; since rows are not normalised, only the direction of each
        /// weighted sum survives. A zero-length result throws. Vertices are then fitted with
        /// VertexIterator passes of FEFPVertexUpdate.
        /// </summary>
        private void NLMeanNormalUpdate()
        {
            int fnum = mesh.FaceCount;
            SparseMatrix KSI = SimilarityMatrix();

            for (int i = 0; i < opt.NormalIterator; i++)
            {
                double[] x = new double[fnum];
                double[] res = new double[fnum];

                // Columns are handled one at a time; writing column j back leaves the columns
                // still to be read untouched.
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < fnum; k++)
                        x[k] = mesh.FaceNormal[k * 3 + j];
                    KSI.Multiply(x, res);
                    for (int k = 0; k < fnum; k++)
                        mesh.FaceNormal[k * 3 + j] = res[k];
                }

                int a = 0;
                int b=0;
                while(a<fnum){
                    double xx = mesh.FaceNormal[b];
                    double yy = mesh.FaceNormal[b+1];
                    double zz = mesh.FaceNormal[b+2];
                    double l = Math.Sqrt(xx * xx + yy * yy + zz * zz);
                    if (l == 0)
                        throw new Exception();
                    mesh.FaceNormal[b] /= l;
                    mesh.FaceNormal[b + 1] /= l;
                    mesh.FaceNormal[b + 2] /= l;
                    a++;
                    b += 3;
                    }
            }
        
            FEFPVertexUpdate(opt.VertexIterator);
            mesh.ComputeNormals();
        }

        /// <summary>
        /// Like NLMeanNormalUpdate, but every iteration rebuilds the similarity matrix from the
        /// current normals and positions, sets each face's normal to the normalised K-weighted sum
        /// of its cached neighbours' normals (itself skipped), and fits vertices inside the loop,
        /// so each iteration sees the previous one's geometry.
        /// </summary>
        private void NLMeanNormalUpdate_01()
        {
            int fnum = mesh.FaceCount;
            
            for (int i = 0; i < opt.NormalIterator; i++)
            {
                SparseMatrix KSI = SimilarityMatrix();
                Vector3d[] tmp1 = new Vector3d[fnum];
                for (int j = 0; j < fnum; j++)
                {
                    tmp1[j] = new Vector3d();
                    foreach (int k in this.neighbors[j])
                    {
                        if (k == j)
                            continue;
                        Vector3d normal_k = new Vector3d(mesh.FaceNormal, k*3);
                        // FindElement returns the entry SimilarityMatrix added for this pair:
                        // every k in neighbors[j] other than j received one, because both loops
                        // walk the same cached set.
                        double weight = KSI.FindElement(j, k).value;
                        tmp1[j] += weight * normal_k;
                    }
                    tmp1[j] = tmp1[j].Normalize();
                }

                int c = 0;
                int m=0;
                while (c < fnum)
                {
                    mesh.FaceNormal[m] = tmp1[c].x;
                    mesh.FaceNormal[m + 1] = tmp1[c].y;
                    mesh.FaceNormal[m + 2] = tmp1[c].z;
                    c++;
                    m+=3;
                }

                FEFPVertexUpdate(opt.VertexIterator);
                mesh.ComputeNormals();
            }
        }

        #region error for deviation
        /// <summary>
        /// Reference mesh for the error routines, given through GetRefMesh; they match by index, so
        /// it needs the same vertex or face numbering as this mesh.
        /// </summary>
        Mesh ref_mesh;
        public void GetRefMesh(Mesh refmesh)
        { ref_mesh = refmesh; }

        private HashSet<int> OneRingNeighborFaces(int vindex)
        {
            HashSet<int> set = new HashSet<int>();
            foreach (int i in mesh.AdjVF[vindex])
                set.Add(i);
            return set;
        }

        /// <summary>
        /// Faces around the ring neighbours of a vertex; this covers the vertex's own faces as well
        /// as the ring beyond.
        /// </summary>
        private HashSet<int> TwoRingNeighborFaces(int vindex)
        {
            HashSet<int> set = new HashSet<int>();
            foreach (int i in mesh.AdjVV[vindex])
                foreach (int j in mesh.AdjVF[i])
                    set.Add(j);
            return set;
        }

        /// <summary>
        /// Distance from v to the infinite plane of face f in mesh m, through its first corner
        /// along its stored normal, not to the triangle itself; it is the true distance when that
        /// normal has unit length.
        /// </summary>
        private double  Dist2Face(Vector3d v,int f,Mesh m)
        {
            Vector3d normal=new Vector3d(m.FaceNormal,f*3);
            int s = m.FaceIndex[f * 3];
            Vector3d pos = new Vector3d(m.VertexPos, s * 3);
            return Math.Abs((v-pos).Dot(normal));
        }

        /// <summary>
        /// Writes one area-weighted RMS distance per stored position layer: for each vertex, the
        /// smallest plane distance to the reference faces indexed by its two-ring in this mesh,
        /// squared and weighted by its one-ring area in that layer. Dividing by 3 times the total
        /// area normalises the weights, since each face's area is counted once at each of its three
        /// corners. Example: every vertex 0.001 from its nearest plane gives 0.001.
        /// </summary>
        public void VErrorAccess(StreamWriter sw)
        {
            if (ref_mesh == null || ref_mesh.VertexPos.Length != mesh.VertexPos.Length)
                throw new Exception();
            int outputLayers = vertexPosLayers.Count;
            for (int i = 0; i < outputLayers; i++)
            {
                double[] vpos = vertexPosLayers[i];
                double[] areas = areaLayers[i];
                double sum_areas = 0;
                for (int j = 0; j < areas.Length; j++)
                    sum_areas += areas[j];
                double Eerr = 0;

                for (int j = 0; j < mesh.VertexCount; j++)
                {
                    HashSet<int> nearfaces = TwoRingNeighborFaces(j);
                    Vector3d posvi = new Vector3d(vpos, j * 3);
                    double dist = Double.MaxValue;
                    foreach (int k in nearfaces)
                    {
                        double d = Dist2Face(posvi, k, ref_mesh);
                        if (d < dist)
                            dist = d;
                    }
                    HashSet<int> nearf = OneRingNeighborFaces(j);
                    double sum_area = 0;
                    foreach (int k in nearf)
                        sum_area += areas[k];
                    Eerr += sum_area * dist * dist;
                }
                Eerr /= 3 * sum_areas;
                Eerr = Math.Sqrt(Eerr);
                sw.WriteLine(Eerr.ToString());
            }
        }

        /// <summary>
        /// Same measure for the current positions, printed instead of written; it returns silently
        /// when the reference is missing or its vertex count differs, and writes each chosen face
        /// index to the console.
        /// </summary>
        public void VErrorAccess()
        {
            if (ref_mesh == null || ref_mesh.VertexPos.Length != mesh.VertexPos.Length) 
                return;
            double[] vpos = mesh.VertexPos;
            double[] areas=new double[mesh.FaceCount];
            for (int i = 0; i < mesh.FaceCount; i++)
                areas[i]=mesh.ComputeFaceArea(i);
            double sum_areas = 0;
            for (int i = 0; i < areas.Length; i++)
                sum_areas += areas[i];
            double Eerr =0;

            for (int i = 0; i < mesh.VertexCount; i++)
            {
                HashSet<int> nearfaces = TwoRingNeighborFaces(i);
                Vector3d posvi = new Vector3d(vpos, i * 3);
                double dist = Double.MaxValue;
                int cs = -1;
                foreach (int k in nearfaces)
                {
                    
                    double d = Dist2Face(posvi, k, ref_mesh);
                    if (d < dist)
                    {
                        dist = d;
                        cs = k;
                    }
                }
                Console.WriteLine(cs.ToString());
                HashSet<int> nearf = OneRingNeighborFaces(i);
                double sum_area = 0;
                foreach (int k in nearf)
                    sum_area += areas[k];
                Eerr += sum_area * dist * dist;
            }

           
            Eerr /= 3 * sum_areas;
            Eerr = Math.Sqrt(Eerr);
            Program.PrintText("Vextex Positon Error: " + Eerr.ToString());
        }

        /// <summary>
        /// Variant that finds each vertex's nearest reference vertex by scanning all of them, then
        /// takes the smallest plane distance over that vertex's faces in the reference mesh; the
        /// work grows with the product of the two vertex counts.
        /// </summary>
        public void VErrorAccess1()
        {
            if (ref_mesh == null)
                throw new Exception();
            double[] vpos = mesh.VertexPos;
            double[] areas = new double[mesh.FaceCount];
            for (int i = 0; i < mesh.FaceCount; i++)
                areas[i] = mesh.ComputeFaceArea(i);
            double sum_areas = 0;
            for (int i = 0; i < areas.Length; i++)
                sum_areas += areas[i];
            double Eerr = 0;

            for (int i = 0; i < mesh.VertexCount; i++)
            {
                Vector3d posvi = new Vector3d(vpos, i * 3);
                double dist = Double.MaxValue;
                int csi = -1;
                int csv = -1;
                for (int j = 0; j < ref_mesh.VertexCount; j++)
                {
                    Vector3d posvj = new Vector3d(ref_mesh.VertexPos, j*3);
                    double d =( posvi - posvj ).Length();
                    if (d< dist)
                    {
                        dist = d;
                        csv=j;
                    }
                }
                dist = Double.MaxValue;
                foreach(int k in ref_mesh.AdjVF[csv])
                {
                    double d = Dist2Face(posvi,k,ref_mesh);
                    if (d < dist)
                    {
                        dist = d;   
                        csi = k;
                    }
                }
                Console.WriteLine(csi.ToString());
                HashSet<int> nearf = OneRingNeighborFaces(i);
                double sum_area = 0;
                foreach (int k in nearf)
                    sum_area += areas[k];
                Eerr += sum_area * dist * dist;
            }


            Eerr /= 3 * sum_areas;
            Eerr = Math.Sqrt(Eerr);
            Program.PrintText("Vextex Positon Error: " + Eerr.ToString());
        }

        /// <summary>
        /// Writes, per stored normal layer, the mean over faces of the squared angle in radians to
        /// the reference face normal; every face off by 0.1 rad gives 0.01.
        /// </summary>
        public void MSAE(StreamWriter sw)
        {
            if (ref_mesh == null || ref_mesh.FaceCount != mesh.FaceCount)
                throw new Exception();
            int outputLayers = faceNormalLayers.Count;
            for (int i = 0; i < outputLayers; i++)
            {
                double[] fnormal = faceNormalLayers[i];
                double res = 0;
                for (int j = 0; j < mesh.FaceCount; j++)
                {
                    Vector3d normal_j = new Vector3d(fnormal, j*3);
                    Vector3d tru = new Vector3d(ref_mesh.FaceNormal, j*3);
                    double ppr = normal_j.Dot(tru);
                    if (ppr > 1)
                        ppr = 1;
                    if (ppr < -1)
                        ppr = -1;
                    double angle = Math.Acos(ppr);
                    res += angle * angle;
                }
                res /= mesh.FaceCount;
                sw.WriteLine(res.ToString());
            }
        }

        /// <summary>
        /// Same measure as MSAE, printed per layer instead of written.
        /// </summary>
        public void NErrorAccess()
        {
            if (ref_mesh == null || ref_mesh.FaceCount != mesh.FaceCount)
                throw new Exception();
            int outputLayers = faceNormalLayers.Count;
            for (int i = 0; i < outputLayers; i++)
            {
                double[] fnormal=faceNormalLayers[i];
                double res = 0;
                for (int j = 0; j < mesh.FaceCount; j++)
                {
                    Vector3d normal_j = new Vector3d(fnormal, j * 3);
                    Vector3d tru = new Vector3d(ref_mesh.FaceNormal,j*3);
                    double ppr = normal_j.Dot(tru);
                    if (ppr > 1)
                        ppr = 1;
                    if (ppr < -1)
                        ppr = -1;
                    double angle = Math.Acos(ppr);
                    res += angle * angle;
                }
                res /= mesh.FaceCount;
                Program.PrintText("MSAE Error: " + res.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Order matters: areas, boundary flags and weights first, since CheckModel reads triArea;
        /// then vertex normals, the Laplacian directions, avgeLen (read by FaceWeight and
        /// SimilarityMatrix) and a fresh CurvatureFlow on the current mesh, before the layers are
        /// cleared and the chosen method runs. Afterwards vertex normals are refreshed and
        /// collapsePos records the result. It starts from whatever the mesh holds; the parameter
        /// setters call RestorePositions first.
        /// </summary>
        public void Process() {
            InitialAreasAndWeights();
            CheckModel();
            RecalcVNormals();
            ObtainLCNormals();
            avgeLen = ObtainAvgELength();
            curvaturer = new CurvatureFlow(mesh);
            faceNormalLayers.Clear();
            vertexPosLayers.Clear();
            areaLayers.Clear();

            // The timer covers only the selected method, not the preparation above.
            Win32.HiPerfTimer timer = new Win32.HiPerfTimer();
            timer.Start();
            switch (opt.SmoothStyle)
            {
                // BILATERAL runs BilateralFiltering_original; TVCG runs the normal filter and then
                // FEFPVertexUpdate; PMC picks the per-iteration rebuild when opt.Testing is set.
                case SmoothOption.SmoothMethod.BILATERAL: BilateralFiltering_original(); break;
                case SmoothOption.SmoothMethod.NBILATERAL: IterativeNBilateral(); break;
                case SmoothOption.SmoothMethod.VLAPLACIAN: BilateralLaplacian(); break;
                case SmoothOption.SmoothMethod.GlobalBilateralNormalFilter: IterativeNormalSmoothing(); break;
                case SmoothOption.SmoothMethod.TVCG: FEFPNormalUpdate(); FEFPVertexUpdate(opt.VertexIterator); break;
                case SmoothOption.SmoothMethod.ExSGP: ISmartSmooth(); break;
                case SmoothOption.SmoothMethod.LocalBilateralNormalFilter: ItNormalFiltering(); break;
                case SmoothOption.SmoothMethod.SGP: SmartSmooth();break;
                case SmoothOption.SmoothMethod.TEST: this.mesh.ComputeNormals2Ring();break;
                case SmoothOption.SmoothMethod.PMC: if (opt.Testing) NLMeanNormalUpdate_01(); else NLMeanNormalUpdate(); break;
            }
            timer.Stop();
            Program.PrintText("CPU time: " + timer.Duration.ToString() + "\n");
            RecalcVNormals();
            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        /// <summary>
        /// Starts from the starting positions, their face centroids and the starting face normals,
        /// and repeats the normal bilateral method only.
        /// </summary>
        public void ReSolve()
        {
            // Restoring FaceNormal and VertexPos and recomputing the dual points gives
            // IterativeNBilateral the same inputs on every call; ComputeFaceNormal and
            // RecalcVNormals then run on the moved vertices before the result is stored in
            // collapsePos.
            mesh.FaceNormal = origfnormals.Clone() as double[];
            mesh.VertexPos = originalPos.Clone() as double[];
            mesh.ComputeDualPosition();
            IterativeNBilateral();
            mesh.ComputeFaceNormal();
            RecalcVNormals();
            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        /// <summary>
        /// Sets opt.GC only; nothing is recomputed until the next run.
        /// </summary>
        public void UpdateGC(double times)
        {
            opt.GC = times;
        }
        bool displayPDirs;
        /// <summary>
        /// Draws whichever overlays are switched on, in the order vertex colours, face colours,
        /// principal directions.
        /// </summary>
        public void Display()
        {
            if (displayVColor)
                DrawVrtsByColors();
            if (displayTColor)
                DrawTrisByColors();
            if (displayPDirs)
                DrawPDirections();
        }

        /// <summary>
        /// Installs clones of the constructor snapshots, so the snapshots stay untouched, then
        /// recomputes the dual points from the restored positions, since several methods read
        /// DualVertexPos without recomputing it.
        /// </summary>
        public void RestorePositions()
        {
            mesh.VertexPos = originalPos.Clone() as double[];
            mesh.VertexNormal = origvnormals.Clone() as double[];
            mesh.FaceNormal = origfnormals.Clone() as double[];
            mesh.ComputeDualPosition();
        }
        /// <summary>
        /// Prints the current gs and gc in red at fixpos1 and fixpos2; does nothing without an
        /// option set.
        /// </summary>
        private void DisplayParameters()
        {
            if (opt == null) return;
            gl.glColor3f(0.8f, 0, 0);
            Program.Print3DText(fixpos1, "GS: " + gs.ToString());
            Program.Print3DText(fixpos2, "GC: " + gc.ToString());
        }

        /// <summary>
        /// Draws the mesh smooth-shaded from client-side vertex, colour and normal arrays. The
        /// arrays are pinned only around glDrawElements, which reads client arrays during the call.
        /// The client states and lighting are switched off afterwards so later drawing is
        /// unaffected. vcolor must already hold one triple per vertex.
        /// </summary>
        private unsafe void DrawVrtsByColors()
        {
            gl.glShadeModel(gl.GL_SMOOTH);
            gl.glPolygonMode(gl.GL_FRONT_AND_BACK, gl.GL_FILL);
            gl.glEnable(gl.GL_LIGHTING);

            gl.glEnable(gl.GL_NORMALIZE);
            gl.glEnableClientState(gl.GL_VERTEX_ARRAY);
            gl.glEnableClientState(gl.GL_COLOR_ARRAY);
            gl.glEnableClientState(gl.GL_NORMAL_ARRAY);
            fixed (double* vrts = mesh.VertexPos, ncls = vcolor, nmls = mesh.VertexNormal)
            {
                fixed (int* idxes = mesh.FaceIndex)
                {
                    gl.glVertexPointer(3, gl.GL_DOUBLE, 0, vrts);
                    gl.glColorPointer(3, gl.GL_DOUBLE, 0, ncls);
                    gl.glNormalPointer(gl.GL_DOUBLE, 0, nmls);
                    gl.glDrawElements(gl.GL_TRIANGLES, mesh.FaceCount * 3, gl.GL_UNSIGNED_INT, idxes);
                }
            }
            gl.glDisableClientState(gl.GL_VERTEX_ARRAY);
            gl.glDisableClientState(gl.GL_COLOR_ARRAY);
            gl.glDisableClientState(gl.GL_NORMAL_ARRAY);

            gl.glDisable(gl.GL_LIGHTING);
        }

        /// <summary>
        /// Draws each face flat-shaded, setting its colour from tcolor and its face normal through
        /// glNormal3dv before its three glArrayElement calls. Only the vertex array is enabled, so
        /// colour and normal come from the current values rather than from arrays.
        /// </summary>
        private unsafe void DrawTrisByColors()
        {
            gl.glShadeModel(gl.GL_FLAT);
            gl.glPolygonMode(gl.GL_FRONT_AND_BACK, gl.GL_FILL);
            gl.glEnable(gl.GL_LIGHTING);
            gl.glEnable(gl.GL_NORMALIZE);
            gl.glEnableClientState(gl.GL_VERTEX_ARRAY);
            fixed (double* points = mesh.VertexPos, nmls = mesh.FaceNormal)
            {
                gl.glVertexPointer(3, gl.GL_DOUBLE, 0, points);
                gl.glBegin(gl.GL_TRIANGLES);
                for (int i = 0, j = 0; i < mesh.FaceCount; i++, j += 3)
                {
                    gl.glColor3d(tcolor[3 * i], tcolor[3 * i + 1], tcolor[3 * i + 2]);
                    gl.glNormal3dv(nmls + j);
                    gl.glArrayElement(mesh.FaceIndex[j]);
                    gl.glArrayElement(mesh.FaceIndex[j + 1]);
                    gl.glArrayElement(mesh.FaceIndex[j + 2]);
                }
                gl.glEnd();
            }
            gl.glDisableClientState(gl.GL_VERTEX_ARRAY);
            gl.glDisable(gl.GL_LIGHTING);
        }

        public bool DisplayPDirs { get { return displayPDirs; } set { displayPDirs = value; } }

        /// <summary>
        /// Draws two segments from each vertex, along curvaturer's first and second principal
        /// directions, each 0.02 times the direction vector; curvaturer exists only after Process.
        /// </summary>
        private void DrawPDirections()
        {
            gl.glColor3f(0, 0, 1);
            gl.glLineWidth(1f);
            gl.glBegin(gl.GL_LINES);
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                Vector3d pos = new Vector3d(mesh.VertexPos, 3 * i);
                Vector3d prin1 = curvaturer.PDir1[i];
                Vector3d pointp1 = pos + prin1 * 0.02;
                Vector3d prin2 = curvaturer.PDir2[i];
                Vector3d pointp2 = pos + prin2 * 0.02;
                gl.glVertex3d(pos.x, pos.y, pos.z);
                gl.glVertex3d(pointp1.x, pointp1.y, pointp1.z);
                gl.glVertex3d(pos.x, pos.y, pos.z);
                gl.glVertex3d(pointp2.x, pointp2.y, pointp2.z);
            }
            gl.glEnd();
        }

        /// <summary>
        /// Returns the plain minimum and maximum through min and max and prints them; an empty
        /// array leaves MaxValue and MinValue.
        /// </summary>
        private void FindTightRange(double[] distri,ref double min,ref double max)
        {
            double tmpMin=double.MaxValue;
            double tmpMax=double.MinValue;
            for( int i=0;i<distri.Length;i++)
            {
                if (distri[i] < tmpMin)
                    tmpMin = distri[i];
                if (distri[i] > tmpMax)
                    tmpMax = distri[i];
            }
            max=tmpMax;
            min=tmpMin;
            Program.PrintText("inital min and max: " + tmpMin.ToString() + " " + tmpMax.ToString()+"\n");
            Program.PrintText("bounded min and max: " + min.ToString() + " " + max.ToString() + "\n");
        }

        /// <summary>
        /// Maps values to a four-band colour ramp over [min, max], with the quarter points held in
        /// medianc (¼), maxc (½) and minc (¾). Colour runs from (0, 0, 1) at the minimum through
        /// (0, 0.5, 0.5), (0, 1, 0) and (0.5, 0.5, 0) to (1, 0, 0) at the maximum, linear within
        /// each band. Example: range 0 to 4 and value 1 give k = 0 in the second band, colour (0,
        /// 0.5, 0.5).
        /// </summary>
        private void AssignVColorByGradient(double[] gradient)
        {
            double minn=double.MaxValue;
            double maxx=double.MinValue;
            FindTightRange(gradient, ref minn, ref maxx);
            double maxc = (minn + maxx) * 0.5;
            double medianc = (minn + maxc) * 0.5;
            double minc = (maxc + maxx) * 0.5;

            for (int i = 0, j = 0; i < mesh.VertexCount; i++, j += 3)
            {
                double t = gradient[i];
                if (t < medianc)
                {
                    double k = (t - minn) / (medianc - minn);
                    vcolor[j] = 0;
                    vcolor[j + 1] = k * 0.5;
                    vcolor[j + 2] = (2 - k) * 0.5;
                }
                else if (t < maxc)
                {
                    double k = (t - medianc) / (maxc - medianc);
                    vcolor[j] = 0;
                    vcolor[j + 1] = (1 + k) * 0.5;
                    vcolor[j + 2] = (1 - k) * 0.5;
                }
                else if (t < minc)
                {
                    double k = (t - maxc) / (minc - maxc);
                    vcolor[j] = k * 0.5;
                    vcolor[j + 1] = (2 - k) * 0.5;
                    vcolor[j + 2] = 0;
                }
                else
                {
                    double k = (t - minc) / (maxx - minc);
                    vcolor[j] = (1 + k) * 0.5;
                    vcolor[j + 1] = (1 - k) * 0.5;
                    vcolor[j + 2] = 0;
                }
            }
        }

        /// <summary>
        /// Same ramp as AssignVColorByGradient, written per face into tcolor.
        /// </summary>
        private void AssignTColorByGradient(double[] gradient)
        {
            double minn = double.MaxValue;
            double maxx = double.MinValue;
            FindTightRange(gradient, ref minn, ref maxx);
            double maxc = (minn + maxx) * 0.5;
            double medianc = (minn + maxc) * 0.5;
            double minc = (maxc + maxx) * 0.5;

            for (int i = 0, j = 0; i < mesh.FaceCount; i++, j += 3)
            {
                double t = gradient[i];
                if (t < medianc)
                {
                    double k = (t - minn) / (medianc - minn);
                    tcolor[j] = 0;
                    tcolor[j + 1] = k * 0.5;
                    tcolor[j + 2] = (2 - k) * 0.5;
                }
                else if (t < maxc)
                {
                    double k = (t - medianc) / (maxc - medianc);
                    tcolor[j] = 0;
                    tcolor[j + 1] = (1 + k) * 0.5;
                    tcolor[j + 2] = (1 - k) * 0.5;
                }
                else if (t < minc)
                {
                    double k = (t - maxc) / (minc - maxc);
                    tcolor[j] = k * 0.5;
                    tcolor[j + 1] = (2 - k) * 0.5;
                    tcolor[j + 2] = 0;
                }
                else
                {
                    double k = (t - minc) / (maxx - minc);
                    tcolor[j] = (1 + k) * 0.5;
                    tcolor[j + 1] = (1 - k) * 0.5;
                    tcolor[j + 2] = 0;
                }
            }
        }

        /// <summary>
        /// Ids wrap round modulo 42, so only the palette's first 42 colours are used.
        /// </summary>
        private void AssignVColorbyGroupId(int[] groupId)
        {
            // Palette bytes are divided by 255 to give the components from 0 to 1 that
            // glColorPointer reads as doubles.
            for (int i = 0, j = 0; i < mesh.VertexCount; i++, j += 3)
            {
                System.Drawing.Color tmp = Program.displayProperty.ColorMall[groupId[i] % 42];
                vcolor[j] = tmp.R / 255.0;
                vcolor[j + 1] = tmp.G / 255.0;
                vcolor[j + 2] = tmp.B / 255.0;
            }
        }

        #region Dispose
        /// <summary>
        /// Empty; each solving method frees its own native solver handle before returning.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
        #region inner class

        /// <summary>
        /// Option bag edited through a property grid, grouped by the Category attributes. Smoother
        /// reads it live, so a direct change applies on the next method call, while the General_,
        /// TVCG_, Sgp_, Bilateral_ and Our_ properties on Smoother write it and rerun at once.
        /// </summary>
        public class SmoothOption
        {
            /// <summary>
            /// Each value selects one case in the switch in Process.
            /// </summary>
            public enum SmoothMethod : int
            {
                BILATERAL,
                NBILATERAL,
                VLAPLACIAN,
                GlobalBilateralNormalFilter,
                TVCG,
                LocalBilateralNormalFilter,
                ExSGP,
                PMC,
                SGP,
                TEST
            }

            public enum VUpdateMethod : int
            {
                VBASED,
                TBASED
            }
            /// <summary>
            /// FIRSTORDER means faces sharing an edge, or a vertex's one-ring; SECONDORDER means
            /// every face sharing a vertex, or the two-ring in the vertex bilateral filter.
            /// </summary>
            public enum OneRingType : int
            {
                FIRSTORDER,
                SECONDORDER
            }
            [Category("0.General Options")]
            public SmoothMethod SmoothStyle
            {
                get { return smoothStyle; }
                set { smoothStyle = value; }
            }

            [Category("0.General Options")]
            public OneRingType OneRingNeighbor
            {
                get { return oneRingtype; }
                set { oneRingtype = value; }
            }

            [Category("0.General Options")]
            public bool FixNeighbor
            { get { return fixNeighbor; } set { fixNeighbor = value; } }

            /// <summary>
            /// Weight of the identity rows in BilateralLaplacian.
            /// </summary>
            [Category("0.General Options")]
            public double PositionalWeight
            { get { return positionalWeight; } set { positionalWeight = value; } }

            [Category("0.General Options")]
            public int NormalIterator
            { get { return nIterator; } set { nIterator = value; } }

            [Category("0.General Options")]
            public int VertexIterator
            { get { return vIterator; } set { vIterator = value; } }

            #region 1
            /// <summary>
            /// Multiplies the spatial scale in FaceWeight.
            /// </summary>
            [Category("1.Local/Global Normal Bilateral")]
            public double GC
            { get { return gc; } set { gc = value; } }
            [Category("1.Local/Global Normal Bilateral")]
            public double GS
            { get { return gs; } set { gs = value; } }
            [Category("1.Local/Global Normal Bilateral")]
            public double SmoothNess
            { get { return smoothNess; } set { smoothNess = value; } }

            bool nbilateralTest = true;
            [Category("1.Local/Global Normal Bilateral")]
            public bool NbilateralTest
            {
                get { return nbilateralTest; }
                set { nbilateralTest = value; }
            }
            [Category("1.Local/Global Normal Bilateral")]
            public bool UseAdaptiveSpatialDeviation { get { return useAdaptiveSpatialDeviation; } set { useAdaptiveSpatialDeviation = value; } }
            [Category("1.Local/Global Normal Bilateral")]
            public bool UseGeometricWeights { get { return useGeometricWeights; } set { useGeometricWeights = value; } }
            [Category("1.Local/Global Normal Bilateral")]
            public bool UseSpatialWeights { get { return useSpatialWeights; } set { useSpatialWeights = value; } }
            [Category("1.Local/Global Normal Bilateral")]
            public bool UseSimilarityWeights { get { return useSimilarityWeights; } set { useSimilarityWeights = value; } }
            #endregion

            [Category("2.TVCG")]
            public double Threshold { get { return thresh; } set { thresh = value; } }

            #region 3
            [Category("3.SGP")]
            public double Alpha { get { return alpha; } set { alpha = value; } }
            [Category("3.SGP")]
            public double L1 { get { return l1; } set { l1 = value; } }
            [Category("3.SGP")]
            public double L2 { get { return l2; } set { l2 = value; } }
            [Category("3.SGP")]
            public bool CalcTensorOnTheFly { get { return calcTensorOnTheFly; } set { calcTensorOnTheFly = value; } }
            [Category("3.SGP")]
            public bool UseAccurateDualCurvature { get { return useAccurateDualCurvature; } set { useAccurateDualCurvature = value; } }
            [Category("3.SGP")]
            public bool Use2RingNormals { get { return use2RingNormals; } set { use2RingNormals = value; } }
            [Category("3.SGP")]
            public bool ApplyNormalMollification { get { return applyNormalMollification; } set { applyNormalMollification = value; } }
            [Category("3.SGP")]
            public int LocalVIterations { get { return localVIterations; } set { localVIterations = value; } }
            #endregion

            #region 4
            [Category("4.BILATERAL")]
            public int Sample { get { return sample; } set { sample = value; } }
            [Category("4.BILATERAL")]
            public int Iterator { get { return iterator; } set { iterator = value; } }
            #endregion

            #region 5
            [Category("5.Normal Field Smoothing")]
            public byte MaxIteration { get { return maxIteration; } set { maxIteration = value; } }
            [Category("5.Normal Field Smoothing")]
            public double NomPosWeight { get { return nomPosWeight; } set { nomPosWeight = value; } }
            /// <summary>
            /// Lambda sets the balance between face rows and positional rows in
            /// TBasedImplicitUpdate; Lamda, further down, is the separate threshold in MCWeight.
            /// </summary>
            [Category("5.Normal Field Smoothing")]
            public double Lambda { get { return lambda; } set { lambda = value; } }
            [Category("5.Normal Field Smoothing")]
            public bool ImplicitUpdate { get { return useImplicitUpdate; } set { useImplicitUpdate = value; } }
            [Category("5.Normal Field Smoothing")]
            public VUpdateMethod VUpdateScheme { get { return vupdateScheme; } set { vupdateScheme = value; } }
            [Category("5.Normal Field Smoothing")]
            public double PosWeightScale { get { return posweightScale; } set { posweightScale = value; } }
            [Category("5.Normal Field Smoothing")]
            public double LapWeightScale { get { return lapweightScale; } set { lapweightScale = value; } }
            [Category("5.Normal Field Smoothing")]
            public bool UseUniformPosWeight { get { return useUniformPosWeight; } set { useUniformPosWeight = value; } }
            [Category("5.Normal Field Smoothing")]
            public bool UseNormalLayers { get { return useNormalLayers; } set { useNormalLayers = value; } }
            [Category("5.Normal Field Smoothing")]
            public bool UpdateUseGaussianWeight { get { return updateUseGaussianWeight; } set { updateUseGaussianWeight = value; } }
            [Category("5.Normal Field Smoothing")]
            public double GaussianKernelWidth { get { return gaussianKernelWidth; } set { gaussianKernelWidth = value; } }
            [Category("5.Normal Field Smoothing")]
            public double BoundaryWeight { get { return boundaryWeight; } set { boundaryWeight = value; } }
            private bool testing;
            [Category("5.Normal Field Smoothing")]
            public bool Testing { get { return testing; } set { testing = value; } }

            #endregion

            #region 6
            [Category("6.PMC")]
            public double Scaler { get { return scaler; } set { scaler = value; } }
            [Category("6.PMC")]
            public double Lamda { get { return lamda; } set { lamda = value; } }
            [Category("6.PMC")]
            public byte PMCMaxIterator { get { return maxPmcIterator; } set { maxPmcIterator = value; } }
            [Category("6.PMC")]
            public double Sigma1 { get { return sigma1; } set { sigma1 = value; } }
            [Category("6.PMC")]
            public double Sigma2 { get { return sigma2; } set { sigma2 = value; } }
            [Category("6.PMC")]
            public double Sigma3 { get { return sigma3; } set { sigma3 = value; } }

            #endregion

            #region 7
            [Category("7.LocalBilateralNormalFilter")]
            public double VrtposWeight { get { return vrtposWeight; } set { vrtposWeight = value; } }
            #endregion
            #region 8
            [Category("8.Laplacian Smoothing")]
            public double LapPosWeight { get { return lapPosWeight; } set { lapPosWeight = value; } }
            #endregion






            /// <summary>
            /// Defaults: the ExSGP method, first-order neighbourhoods, five normal passes and
            /// twenty vertex passes.
            /// </summary>
            private SmoothMethod smoothStyle = SmoothMethod.ExSGP;
            private VUpdateMethod vupdateScheme = VUpdateMethod.TBASED;
            private OneRingType oneRingtype = OneRingType.FIRSTORDER;
            byte maxIteration = 1;
            byte maxPmcIterator = 10;
            private bool updateUseGaussianWeight = false;
            private bool useGeometricWeights = true;
            private bool useSpatialWeights = true;
            private bool useSimilarityWeights = true;
            private bool fixNeighbor = true;
            private bool useImplicitUpdate;

            //tri  mesh displacement attribute
            double vrtposWeight = 5;
            double lapPosWeight = 1;
            private double nomPosWeight = 1;
            double lambda = 0.2;
            private double posweightScale = 3; // the times of the dc
            private double lapweightScale = 1.5; // the times of the dc
            private double gaussianKernelWidth = 1.0; // used for flat free vertex updating 
            private double boundaryWeight = 50;

            double positionalWeight = 5;// for laplacian editing
            private int nIterator = 5;
            private int vIterator = 20;

            double thresh = 0.6;
            private bool useUniformPosWeight = false;

            double lamda = 0.002;
            double scaler = 0.00002;

            double gc = 1;
            double gs = 0.35;
            double smoothNess = 0.1;

            double l1 = 0.01;
            double l2 = 0.85;

            private bool useAdaptiveSpatialDeviation;

            private bool calcTensorOnTheFly = false;

            private bool useAccurateDualCurvature = false;

            private bool use2RingNormals = false;

            private bool applyNormalMollification = false;

            private bool useNormalLayers = false;

            private int localVIterations = 3;

            double alpha = 2;


  

            private int sample = 0;
            private int iterator = 5;

            /// <summary>
            /// Smoother's constructor copies these into its own sigma fields.
            /// </summary>
            private double sigma1 = 0.4;
            private double sigma2 = 1;
            private double sigma3 = 0.4;
        }

        /// <summary>
        /// Selects the per-face score in ObtainTriWeights: edge-neighbour (L1) or vertex-neighbour
        /// (L2) averages, their area-weighted forms (WL1, WL2), or the normal-turn score (MC).
        /// </summary>
        public enum TriConstraints : int
        {
            L1,
            L2,
            WL1,
            WL2,
            MC
        }

        #endregion inner class

        private List<double[]> normalLayers = new List<double[]>();

        /// <summary>
        /// Backing values for General_NormalIterater and General_VertexIterator; they match opt
        /// only after one of those setters has run.
        /// </summary>
        private int general_normalIterater=5;

        private int general_vertexIterator=5;
    }
}
