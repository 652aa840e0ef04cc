/*
 * Computes a scalar field over a triangle mesh from user-flagged vertices, then extracts, groups
 * and draws its isolines with OpenGL. Start reads the vertex flags into source, sink and seed
 * sets. It then either solves a penalized cotangent-Laplacian system through the CHOLMOD wrapper,
 * or builds one curvature-aware random-walk field per seed face with the taucs native solver and
 * averages the chosen field onto vertices. Both paths leave a per-vertex field and a color array,
 * and ObtainIsolines then cuts that field at evenly spaced levels and links the crossing faces
 * into Isoline pieces. UpdateHarmonicField reuses the kept CHOLMOD factorization when constraints
 * move, so it needs an earlier harmonic solve, and Display only reads the stored results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;

using MyGeometry;
using CsGL.OpenGL;

using MyCholmodSolver;

namespace IsolineEditing
{
    /// <summary>
    /// Owns the mesh reference, the options and the CHOLMOD solver, which Dispose releases; the
    /// field, the colors and the isoline lists are replaced on every solve and read by Display.
    /// </summary>
    [TypeConverter(typeof(DeformerConverter))]
    public class HarmonicSolver : IDisposable
    {
        #region executable options
        /// <summary>
        /// Settings shown in a property grid, grouped by the category strings. The solver reads
        /// them on each solve, except NumberOfIsolines, which the constructor copies once into
        /// regionNum.
        /// </summary>
        public class Option
        {
            public enum EnumFieldType
            {
                Harmonic, Stochastic
            }
            
            /// <summary>
            /// With the default Stochastic, Start builds random-walk fields instead of the harmonic
            /// one.
            /// </summary>
            EnumFieldType fieldType = EnumFieldType.Stochastic;
            [CategoryAttribute("0.General Options")]
            public EnumFieldType FieldType
            {
                get { return fieldType; }
                set { fieldType = value; }
            }
            
            /// <summary>
            /// Number of bands between 0 and 1; GetIsovalues turns 15 into 14 levels, from 1/15 up
            /// to 14/15.
            /// </summary>
            int numberOfIsolines = 15;
            [CategoryAttribute("1.Harmonic Options")]
            public int NumberOfIsolines
            {
                get { return numberOfIsolines; }
                set { numberOfIsolines = value; }
            }
            
            /// <summary>
            /// When true, the harmonic solve passes the constraint targets as a right side with one
            /// row per constraint; when false, it passes an already multiplied A'b vector of vertex
            /// length.
            /// </summary>
            bool useAtb = false;
            [CategoryAttribute("1.Harmonic Options")]
            public bool UseAtb
            {
                get { return useAtb; }
                set { useAtb = value; }
            }

            /// <summary>
            /// The delta of Probabilities: weights fall off as exp(-len*len/(4*delta)), so a
            /// smaller value favors nearer faces more strongly.
            /// </summary>
            double timeInterval = 0.01;
            [CategoryAttribute("2.Stochastic Options")]
            public double TimeInterval
            {
                get { return timeInterval; }
                set { timeInterval = value; }
            }

            /// <summary>
            /// The sigma of G: curvatures up to this magnitude leave the tensor unscaled.
            /// </summary>
            double curvatureThreshold = 0.85;
            [CategoryAttribute("2.Stochastic Options")]
            public double CurvatureThreshold
            {
                get { return curvatureThreshold; }
                set { curvatureThreshold = value; }
            }

            /// <summary>
            /// Exponent in G: above sigma the scale is 1/(1+(|s|/sigma)^Alpha), so a larger value
            /// makes the scale fall faster.
            /// </summary>
            double alpha = 2.0;
            [CategoryAttribute("2.Stochastic Options")]
            public double Alpha
            {
                get { return alpha; }
                set { alpha = value; }
            }

        }
        #endregion

        #region member variables
        Option opt;
        Mesh mesh;      // triangular mesh
        /// <summary>
        /// Kept alive after a harmonic CHOLMOD solve so UpdateHarmonicField can change its
        /// factorization; it is released before a re-solve and in Dispose.
        /// </summary>
        CholmodSolver sparseSolver;
        
        double[] triArea;               // area of each triangle
        double[] isovalues;             // isoline values
        double[] harmonicField;               // 0-harmonic scalar field result

        double[] displayColor;             // color for each vertex 
        double[] triDisplayColor;          // color for each triangle (when displayed as dual Voronoi)
        FaceRecord[][] fullFaceRec;     // record for isoface of each isoline
        /// <summary>
        /// Indexed by level, then by connected piece, then by face record; it exists only while
        /// ObtainIsolines runs.
        /// </summary>
        FaceRecord[][][] isoLines;      // organized isolines

        /// <summary>
        /// Toggled through ShowSeenPoints; Display draws the seed markers only when it is true.
        /// </summary>
        bool showSeedPoints;
        
        #endregion

        #region Externable Functions -- For Parsering
        /// <summary>
        /// Entry points of the native taucs library. Factorization wraps CreaterCholeskySolver, and
        /// the returned handle goes to Solve, which takes pinned pointers to the unknowns and the
        /// right side, and is finally released with FreeSolver.
        /// </summary>
        [DllImport("taucs.dll")]
        static extern unsafe void* CreaterCholeskySolver(
                        int n, int nnz,
                        int* rowIndex, int* colIndex, double* value );
        [DllImport("taucs.dll")]
        static extern unsafe int Solve( void* solver,
                        double* x, double* b );
        [DllImport("taucs.dll")]
        static extern unsafe double SolveEx(void* solver, 
                        double* x, int xIndex, double* b, int bIndex);
        [DllImport("taucs.dll")]
        static extern unsafe int FreeSolver( void* sp );

        /// <summary>
        /// Split symbolic and numeric factorization entry points that take the same compressed
        /// column arrays as CreaterCholeskySolver.
        /// </summary>
        [DllImport("taucs.dll")]
        static extern unsafe void* CreaterSymbolicSolver(
                         int n, int nnz,
                        int* rowIndex, int* colIndex, double* value );
        [DllImport("taucs.dll")]
        static extern unsafe void FreeSymbolicSolver( void* sp );

        [DllImport("taucs.dll")]
        static extern unsafe int NumericFactor( void* sp, 
                         int n, int nnz,
                        int* rowIndex, int* colIndex, double* value );
        [DllImport("taucs.dll")]
        static extern unsafe void FreeNumericFactor( void* sp );

        [DllImport("taucs.dll")]
        static extern unsafe int NumericSolve( void* sp,
                        double* x, double* b );

        #endregion

        #region Construction
        /// <summary>
        /// Caches each triangle's area, which Probabilities and IntegrateColors use as weights, and
        /// sizes the color arrays at three channels per vertex and per face. regionNum is fixed
        /// here from the options.
        /// </summary>
        public HarmonicSolver(Mesh _mesh, Option _opt)
        {
            mesh = _mesh;
            opt = _opt;
            regionNum = opt.NumberOfIsolines;

            int fNum = mesh.FaceCount;
            int vNum = mesh.VertexCount;
            triArea = new double[fNum];
            for (int i = 0; i < fNum; i++)
                triArea[i] = mesh.ComputeFaceArea(i);

            displayColor = new double[vNum * 3];
            triDisplayColor = new double[fNum * 3];
        }

        /// <summary>
        /// Constraints must be read first, because both solvers read the source, sink and seed
        /// sets. A FieldType other than the two listed does nothing after that read.
        /// </summary>
        public void Start()
        {
            ObtainConstrainVertices();
            switch (opt.FieldType)
            {
            case Option.EnumFieldType.Stochastic:
                ApplyStochasticSolver();
                ObtainIsolines();
                break;
            case Option.EnumFieldType.Harmonic:
                ApplyHarmonicSolver_Cholmod();
                ObtainIsolines();
                break;
            }
        }

        // collect source, sink and seed constraints from the vertex flags
        private void ObtainConstrainVertices()
        {
            // The outgoing sets are copied into the previous sets before clearing.
            // UpdateHarmonicField needs them to remove the old constraints from its factorization.
            prevSourceVertices.Clear();
            foreach (int v in sourceVertices)
                prevSourceVertices.Add(v);
            prevSinkVertices.Clear();
            foreach (int v in sinkVertices)
                prevSinkVertices.Add(v);

            sourceVertices.Clear();
            seedVertices.Clear();
            sinkVertices.Clear();
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                // Every flagged vertex yields a seed: its first adjacent face rather than the
                // vertex itself, so seedVertices ends up holding face indices.
                if (mesh.Flag[i] > 0)
                    seedVertices.Add(mesh.AdjVF[i][0]);
                // Flag 1 marks a source and flag 2 a sink; any other positive flag only adds a
                // seed.
                if (mesh.Flag[i] == 1)
                    sourceVertices.Add(i);
                else if (mesh.Flag[i] == 2)
                    sinkVertices.Add(i);
            }
        }
        #endregion

        #region Common Functions

        // Compute A' * A
        private CCSMatrix MultiplyATA(CCSMatrix A)
        {
            // The first pass links every stored entry to the next entry of the same row in a later
            // column. next[j] holds that entry's position or -1, end[j] holds the entry's column,
            // and rowHeader holds the last entry seen for each row while the links are built.
            int[] rowHeader = new int[A.RowSize];
            int[] next = new int[A.NumNonZero];
            int[] end = new int[A.NumNonZero];
            int i, j;

            // find structure for A'*A
            for (i = 0; i < rowHeader.Length; i++)
                rowHeader[i] = -1;
            for (i = 0; i < next.Length; i++)
                next[i] = -1;
            for (i = 0; i < A.ColumnSize; i++)
            {
                for (j = A.ColIndex[i]; j < A.ColIndex[i+1]; j++)
                {
                    int rowIdx = A.RowIndex[j];    // column (varIdx) of A'
                    if (rowHeader[rowIdx] != -1)
                        next[rowHeader[rowIdx]] = j;
                    rowHeader[rowIdx] = j;
                    end[j] = i;
                }
            }
            rowHeader = null;

            // B is square in A's column count. For column k only rows at or after k are produced,
            // because the walk along next starts at the current entry, so B keeps just one
            // triangle of the symmetric A'A. Example: a row with 2 in column 1 and 5 in column 3
            // adds 4 to B(1,1), 10 to B(3,1) and, from column 3, 25 to B(3,3); nothing goes to
            // B(1,3).
            CCSMatrix B = new CCSMatrix(A.ColumnSize, A.ColumnSize);
            Set<int> columnHeader = new Set<int>();
            double[] sums = new double[A.ColumnSize];
            List<int> colIndex = new List<int>();
            List<double> bvalues = new List<double>();
            for (int k = 0; k < A.ColumnSize; k++)
                sums[k] = 0.0f;

            for (int k = 0; k < A.ColumnSize; k++)
            {
                for (i = A.ColIndex[k]; i < A.ColIndex[k+1]; i++)
                {
                    int rowIdx = A.RowIndex[i];

                    double Aki = A.Values[i];
                    int icol = i;
                    // Walks the row chain from the current entry and adds A(row,k)*A(row,jcol) to
                    // sums[jcol]; columnHeader records which result rows column k touched.
                    do
                    {
                        int jcol = end[icol];
                        columnHeader.Add(jcol);
                        sums[jcol] += Aki * A.Values[icol];

                        if (next[icol] == -1)
                            break;
                        icol = next[icol];
                    } while (true);
                }

                // Row indices are sorted so each column of B comes out in ascending order. Sums
                // that are exactly zero are not stored, and each used slot of sums is reset for
                // the next column.
                int[] newCols = columnHeader.ToArray();
                Array.Sort(newCols);
                int numEntries = 0;
                for (i = 0; i < newCols.Length; i++)
                {
                    j = newCols[i];
                    if (sums[j] != 0.0)
                    {
                        colIndex.Add(j);
                        bvalues.Add(sums[j]);
                        sums[j] = 0.0;
                        numEntries++;
                    }
                }

                // Each ColIndex[k+1] is the running total of stored entries, which gives the
                // compressed column pointers.
                B.ColIndex[k + 1] = B.ColIndex[k] + numEntries;
                columnHeader.Clear();
            }

            B.RowIndex = colIndex.ToArray();
            colIndex = null;
            B.Values = bvalues.ToArray();
            bvalues = null;
            return B;
        }
        
        // Factorization with taucs
        private unsafe void* Factorization(CCSMatrix C)
        {
            // Pins the three compressed column arrays only for the native call and returns the
            // opaque taucs handle; the caller must pass it to Solve and release it with
            // FreeSolver.
            fixed (int* rowIdx = C.RowIndex) fixed (int* colIdx = C.ColIndex) fixed (double* val = C.Values)
            {
                return CreaterCholeskySolver(C.ColumnSize, C.NumNonZero,
                                                rowIdx, colIdx, val);
            }
        }

        /// <summary>
        /// Releases the CHOLMOD solver that was kept for incremental updates.
        /// </summary>
        public void Dispose()
        {
            if (sparseSolver != null)
                sparseSolver.Release();
        }

        ///
        /// test case for cholmod solver
        ///
        private void TestCase()
        {
            // Small check of the CHOLMOD call order: fill A, supply B, InitializeSolver,
            // Factorize, then Linear_Solve. It only prints a message and does not inspect X.
            CholmodSolver solver = new CholmodSolver();
            int m = 4;
            int n = 4;
            int NRHS = 2;
            solver.InitializeMatrixA(m, n);
            solver.Add_Coef(0, 0, 4.5);
            solver.Add_Coef(0, 0, 0.1);
            solver.Add_Coef(0, 2, 3.2);
            solver.Add_Coef(1, 0, 3.1);
            solver.Add_Coef(1, 1, 2.9);
            solver.Add_Coef(1, 3, 0.9);
            solver.Add_Coef(2, 1, 1.7);
            solver.Add_Coef(2, 2, 3.0);
            solver.Add_Coef(3, 0, 3.5);
            solver.Add_Coef(3, 1, 0.4);
            solver.Add_Coef(3, 3, 1.0);

            // Two right-hand columns stored with each row's two values side by side: column 0 is
            // all ones and column 1 holds the row number.
            double[] B = new double[m * NRHS];
            for (int i = 0; i < m; i++)
            {
                B[NRHS * i + 0] = 1.0;
                B[NRHS * i + 1] = i;
            }

            unsafe
            {

                fixed (double* b = B)
                {
                    solver.InitializeMatrixB(b, m, NRHS);
                }
            }

            solver.InitializeSolver();
            solver.Factorize();
            
            unsafe
            {
                
                double[] X = new double[m * NRHS];
                fixed (double* x = X)
                {
                    solver.Linear_Solve(x, false);
                }                
                Program.PrintText("success!");
            }


        }

        #endregion

        #region Interactive Operations
        /// <summary>
        /// Copied from NumberOfIsolines by the constructor and used by ObtainIsolines as the number
        /// of bands.
        /// </summary>
        int regionNum = 15;
        /// <summary>
        /// Penalty weight W for every soft constraint row. With W=1000, a row 1000*x=1000 pulls x
        /// toward 1, and in a pre-multiplied right side a source becomes W*W=1e6.
        /// </summary>
        double ConstantWeight = 1000;
        /// <summary>
        /// None draws neither the field nor the isolines, Isolines draws both, and RandomField
        /// draws only the colored field.
        /// </summary>
        public enum EnumDisplayMode
        {
            None, Isolines, RandomField
        }
        EnumDisplayMode displayMode = EnumDisplayMode.RandomField;
        public EnumDisplayMode DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }
        /// <summary>
        /// Exposes showSeedPoints under this property name.
        /// </summary>
        public bool ShowSeenPoints
        {
            get { return showSeedPoints; }
            set { showSeedPoints = value; }
        }
        /// <summary>
        /// The field of the last solve, one value per vertex; null before Start.
        /// </summary>
        [Browsable(false)]
        public double[] HarmonicField
        {
            get { return harmonicField; }
        }
        // isoline graph
        List<List<Isoline>> isolineLists = new List<List<Isoline>>();
        // full isoline list
        List<Isoline> fullIsolineList = new List<Isoline>();

        Set<int> sourceVertices = new Set<int>();   // high potentials
        Set<int> sinkVertices = new Set<int>();     // low potentials
        /// <summary>
        /// Holds face indices, not vertices: ObtainConstrainVertices stores each flagged vertex's
        /// first adjacent face, and both the stochastic code and DrawSeedPoints index faces with
        /// these values.
        /// </summary>
        Set<int> seedVertices = new Set<int>(); // start point for each isoline

        /// <summary>
        /// The constraint sets from the previous read, used to downdate the factorization and to
        /// clear old right-side entries.
        /// </summary>
        Set<int> prevSourceVertices = new Set<int>();   // for updating
        Set<int> prevSinkVertices = new Set<int>();     // for updating

        //===============================================
        // Begin of Stochastic
        //===============================================

        // probability of neighborhood
        private Set<int> Neighborhood_I(int f)
        {
            // Edge-adjacent faces from AdjFF plus the face itself: the one-step neighborhood used
            // by StochasticMatrix.
            Set<int> fNeighbor = new Set<int>();
            foreach(int f1 in mesh.AdjFF[f])
            {
                fNeighbor.Add(f1);
            }
            // and also add itself
            fNeighbor.Add(f);

            return fNeighbor;
        }

        /// <summary>
        /// Every face that shares at least one vertex with face f, gathered through the
        /// vertex-to-face lists of its three corners.
        /// </summary>
        private Set<int> Neighborhood_II(int f)
        {
            Set<int> neighbor = new Set<int>();
            int fIdx = f * 3;
            for (int j = 0; j < 3; j++)
            {
                int vi = mesh.FaceIndex[fIdx + j];
                foreach (int f1 in mesh.AdjVF[vi])
                    neighbor.Add(f1);
            }
            return neighbor;
        }

        /// <summary>
        /// One per-face field for each seed, in seedVertices order; StochasticIndex picks the one
        /// that is shown.
        /// </summary>
        List<double[]> randomFields = new List<double[]>();
        int stochasticIndex = -1;
        public int StochasticIndex
        {
            get { return stochasticIndex; }
            // Setting an index in range at once averages that field onto vertices and rebuilds the
            // colors and isolines. An out-of-range value is stored but changes nothing else.
            set 
            {
                stochasticIndex = value;
                if (stochasticIndex >= 0 && stochasticIndex < randomFields.Count)
                    IntegrateColors(randomFields[stochasticIndex]);
            }
        }
        /// <summary>
        /// Set by ApplyStochasticSolver. TensorMatrixPerFace reads its per-face curvatures, so it
        /// must exist before Probabilities is called.
        /// </summary>
        CurvatureFlow curvaturer;

        /// <summary>
        /// Per-face principal curvatures and directions must be ready before any field is built. At
        /// least one seed is needed, because randomFields[0] is read afterwards.
        /// </summary>
        private void ApplyStochasticSolver()
		{
			// determine BSDF for each face
			this.curvaturer = new CurvatureFlow(this.mesh);
			this.curvaturer.Initialize();
			this.curvaturer.ObtainPerFacePCurAndDirs();
			
			this.randomFields.Clear();
			foreach (int seed in this.seedVertices)
			{
				double[] field = this.ObtainStochasticField(seed);
				this.randomFields.Add(field);
			}
			// Assigning the property rather than the field is what calls IntegrateColors for the
			// first seed's field.
			this.StochasticIndex = 0;

			// triDisplayColor receives the colors of the raw per-face field, which DrawDualSurface
			// uses.
			this.triDisplayColor = this.AssignColors(this.randomFields[this.stochasticIndex]);
		}
        /// <summary>
        /// Direct, not least-squares, formulation; the argument is used as a face index. Faces in
        /// its vertex neighborhood are fixed to their transition probabilities from it. Every other
        /// face i gets the row sum_k p_ik x_k - x_i = 0, which makes its value the expected value
        /// after one step. Negative results are clamped to 0.
        /// </summary>
        private unsafe double[] ObtainStochasticField_(int vi)
        {
			int faceCount = this.mesh.FaceCount;
            SparseMatrix sparseMatrix = new SparseMatrix(faceCount, faceCount);
            double[] rhs = new double[faceCount];
            bool[] isFixed = new bool[faceCount];
			Set<int> neighbors = this.Neighborhood_II(vi);
            double[] probs = this.Probabilities(vi, neighbors);
            int idx = 0;
            // probs was filled by enumerating the same unmodified set, so idx pairs each face with
            // its own probability.
            foreach(int fj in neighbors)
            {
                sparseMatrix.AddValueTo(fj, fj, 1.0);
                rhs[fj] = probs[idx++];
                isFixed[fj] = true;
			}
			for (int i = 0; i < faceCount; i++)
			{
				if (!isFixed[i])
				{
                    Set<int> rowNeighbors = this.Neighborhood_II(i);
                    double[] rowProbs = this.Probabilities(i, rowNeighbors);
					int k = 0;
					foreach (int fk in rowNeighbors)
					{
						sparseMatrix.AddValueTo(i, fk, rowProbs[k++]);
					}
					sparseMatrix.AddValueTo(i, i, -1.0);
				}
			}
            CCSMatrix ccsMatrix = new CCSMatrix(sparseMatrix);
			void* solver = this.Factorization(ccsMatrix);
            double[] result = new double[faceCount];
            fixed (double* px = result) fixed (double* pb = rhs)
            {
                Solve(solver, px, pb);
            }
            for (int j = 0; j < faceCount; j++)
            {
                if (result[j] < 0.0)
                {
                    result[j] = 0.0;
                }
            }
			return result;
        }
		/// <summary>
		/// Random-walk operator over faces: row i holds p_ij for i and its edge neighbors, plus -1
		/// on the diagonal, so it states sum_j p_ij x_j - x_i = 0. Probabilities at or below 1e-10
		/// are left out. The kept probabilities sum to about 1, so each row sums to about 0 and a
		/// constant vector nearly solves the system, which is why callers append constraint rows.
		/// </summary>
		private SparseMatrix StochasticMatrix()
		{
			int faceCount = this.mesh.FaceCount;
			SparseMatrix sparseMatrix = new SparseMatrix(faceCount, faceCount);
            for (int i = 0; i < faceCount; i++)
            {
                Set<int> neighbors = this.Neighborhood_I(i);
                double[] probs = this.Probabilities(i, neighbors);
                int idx = 0;
                foreach (int fj in neighbors)
                {
                    if (probs[idx] > 1e-10)
                        sparseMatrix.AddValueTo(i, fj, probs[idx]);
                    idx++;
                }
                sparseMatrix.AddValueTo(i, i, -1.0);
            }
			return sparseMatrix;
		}
		/// <summary>
		/// Solves the StochasticMatrix system in least squares with soft constraints: this seed's
		/// face is pulled to 1 and every other seed's face to 0. The normal equations are factored
		/// with taucs, negatives are clamped to 0, and the values near the seed and the field's
		/// range are printed.
		/// </summary>
		private unsafe double[] ObtainStochasticField(int seed)
		{
			int faceCount = this.mesh.FaceCount;
			SparseMatrix sparseMatrix = this.StochasticMatrix();
			// The first faceCount entries are zero targets for the walk rows, and the rest leave
			// room for up to faceCount constraint rows.
			double[] B = new double[faceCount * 2];
            Set<int> neighbors = this.Neighborhood_II(seed);
            this.Probabilities(seed, neighbors);
            int row = faceCount;
            double scale = 1.0;
			// The seed's row is appended first and its target written first, at row faceCount. The
			// other seeds follow in the same loop order in both the matrix and B, so rows and
			// targets must stay in step. With W=1000, the row 1000*x_seed≈1000 pins x_seed near 1,
			// while the other seeds are pinned near 0.
			this.AddPositionalWeights(sparseMatrix, seed, scale * ConstantWeight);
            for (int i = 0; i < faceCount; i++)
            {
                B[i] = 0.0;
            }
            B[row++] = scale * ConstantWeight;
            foreach (int otherSeed in this.seedVertices)
            {
                if (otherSeed != seed)
                {
                    this.AddPositionalWeights(sparseMatrix, otherSeed, scale * ConstantWeight);
                    B[row++] = 0.0;
                }
            }               		
            CCSMatrix ccsMatrix = new CCSMatrix(sparseMatrix);
			// Only one triangle of A'A is formed, and that triangle is what CreaterCholeskySolver
			// receives.
			CCSMatrix colMajorATA = this.MultiplyATA(ccsMatrix);
            void* solver = this.Factorization(colMajorATA);
            double[] Atb = new double[faceCount];
			// Fills Atb from B through the rectangular matrix; this is the right side of the
			// normal equations solved below.
			ccsMatrix.PreMultiply(B, Atb);
			double[] X = new double[faceCount];
            fixed (double* px = X) fixed (double* pb = Atb)
            {
                Solve(solver, px, pb);
            }
            // The native handle is freed right after its single solve.
            if (solver != null)
                FreeSolver(solver);
            // Negative values are clamped to 0 so the field stays non-negative for coloring and
            // averaging.
            for (int i = 0; i < faceCount; i++)
            {
                if (X[i] < 0.0)
                {
                    X[i] = 0.0;
                }
            }
            foreach (int f in neighbors)
            {
                Program.PrintText(X[f].ToString());
            }
            double minVal = double.MaxValue;
            double maxVal = double.MinValue;
            for (int i = 0; i < faceCount; i++)
            {
                if (minVal > X[i])
                    minVal = X[i];
                if (maxVal < X[i])
                    maxVal = X[i];
            }
            Program.PrintText("min=" + minVal + " , max=" + maxVal);
            
			return X;
		}
        // Probabilities of a face in the neighborhood
        // p_ij : eq.(5) -- p_II
        private double[] Probabilities(int i, Set<int> fSet)
        {
            // Each face j in fSet gets the weight A_j * exp(-len*len/(4*delta)), where len =
            // (D*(pi-pj))·(pi-pj) uses face i's tensor D and the dual vertex positions of both
            // faces. The weights are then divided by their sum so they total 1, in fSet's
            // enumeration order. Example: delta 0.01 and len 0.1 give exp(-0.25)≈0.78 times the
            // area of j.
            double delta = opt.TimeInterval;

            Matrix3d D = TensorMatrixPerFace(i);
            int fNum = fSet.Count;
            double[] probArray = new double[fNum];

            Vector3d pi = new Vector3d(mesh.DualVertexPos, i * 3);
            int fIdx = 0;
            foreach (int j in fSet)
            {
                double Aj = triArea[j];
                Vector3d pj = new Vector3d(mesh.DualVertexPos, j * 3);
                Vector3d pipj = pi - pj;
                double len = (D * pipj).Dot(pipj);
                probArray[fIdx++] = Aj * Math.Exp(-len * len / 4 / delta);
            }
            
            // normarlization
            double totalSum = 0.0;
            for (int k = 0; k < fNum; k++)
                totalSum += probArray[k];
            // Every weight can underflow to 0 when all neighbors are far away in the tensor
            // metric; that case throws instead of dividing by zero.
            if (totalSum == 0.0)
                throw new Exception();
            if (totalSum != 0.0)
                for (int k = 0; k < fNum; k++)
                    probArray[k] /= totalSum;
            return probArray;
        }

        // D = Inv(RSR')
        Matrix3d TensorMatrixPerFace(int f)
        {
            // Builds a frame from the normalized principal directions and the face normal. The two
            // curvature axes are scaled by G and the normal axis is left at 1. G returns 1 below
            // the threshold, so on faces where both curvatures are under it, S is the identity.
            double PMaxCurv = curvaturer.PerFacePMaxCurv[f];
            double PMinCurv = curvaturer.PerFacePMinCurv[f];
            Vector3d PDir1 = curvaturer.PerFacePDir1[f];
            Vector3d PDir2 = curvaturer.PerFacePDir2[f];
            Vector3d faceNorm = new Vector3d(mesh.FaceNormal, f * 3);
            
            PDir1 = PDir1.Normalize();
            PDir2 = PDir2.Normalize();
            Matrix3d R1 = new Matrix3d(PDir1, PDir2, faceNorm);
            Matrix3d S = Matrix3d.IdentityMatrix();
            S[0, 0] = G(PMaxCurv);
            S[1, 1] = G(PMinCurv);
            Matrix3d H = R1 * S * R1.Transpose();
            return H.Inverse();
        }
        // curvature threshold function -- Eq.(4)
        private double G(double s)
        {
            // Example with sigma 0.85 and Alpha 2: s=1.7 gives x=2 and y=4, so the result is 0.2,
            // while any |s| up to 0.85 returns 1. Just past sigma the value is close to 0.5.
            double sigma = opt.CurvatureThreshold;
            if (Math.Abs(s) <= sigma)
                return 1.0;
            else
            {
                double x = Math.Abs(s / sigma);
                double y = Math.Pow(x, opt.Alpha);
                return 1.0 / (1.0 + y);
            }               
        }
        /// <summary>
        /// Turns a per-face field into a per-vertex one by area-weighted averaging over each
        /// vertex's adjacent faces, then recolors and extracts isolines again. Faces of area 1 and
        /// 3 with values 0.2 and 0.6 give (0.2+1.8)/4=0.5. A field of any other length is ignored.
        /// A vertex with no adjacent faces divides 0 by 0.
        /// </summary>
        private void IntegrateColors(double[] field)
        {
            if (field.Length != mesh.FaceCount)
                return;
            int vNum = mesh.VertexCount;
            harmonicField = new double[vNum];
            for (int i = 0; i < vNum; i++)
            {
                harmonicField[i] = 0.0;
                double totalArea = 0.0;
                foreach (int j in mesh.AdjVF[i])
                {
                    harmonicField[i] += field[j] * triArea[j];
                    totalArea += triArea[j];
                }
                harmonicField[i] /= totalArea;
            }
            displayColor = AssignColors(harmonicField);
            ObtainIsolines();
        }
        //===============================================
        // End of Stochastic
        //===============================================

        //===============================================
        // Begin of Laplacian
        //===============================================

        // get isovalues
        double[] GetIsovalues(double min, double max, int steps)
        {
            // Returns steps-1 interior levels at del_t*(i+1); with min 0, max 1 and steps 15,
            // these are 1/15 up to 14/15. The levels are not shifted by min, and steps 1 gives an
            // empty array.
            double[] isovalues = new double[steps - 1];
            
            double del_t = (max - min) / steps;
            for (int i = 0; i < steps-1; i++)
            {
                isovalues[i] = del_t * (i + 1);
            }
            return isovalues;
        }

        /// obtain the Cotangent weight matrix
        private SparseMatrix CotLaplacianMatrix()
	    {
		    int vNum = mesh.VertexCount;
            int fNum = mesh.FaceCount;

            SparseMatrix sparseMatrix = new SparseMatrix (vNum, vNum);
		
            int faceIdx = 0;
            int faceVIdx = 0; // faceIdx * 3
		    // Each corner's cotangent is added to the edge opposite that corner: +cot on both
		    // off-diagonal entries and -cot on both diagonals. Summed over faces, L(j,k) becomes
		    // the sum of the cotangents opposite edge jk, and every row sums to 0. Example: an
		    // equilateral triangle adds 1/sqrt(3)≈0.577 to each off-diagonal pair and -1.155 to
		    // each diagonal.
		    while (faceIdx < fNum)
            {
                int vi = mesh.FaceIndex[faceVIdx];
                int vj = mesh.FaceIndex[faceVIdx + 1];
                int vk = mesh.FaceIndex[faceVIdx + 2];
                Vector3d pi = new Vector3d(mesh.VertexPos, vi * 3);
                Vector3d pj = new Vector3d(mesh.VertexPos, vj * 3);
                Vector3d pk = new Vector3d(mesh.VertexPos, vk * 3);
                double cotKi, cotIj, cotJk;
                // Each cot is a dot product over the cross-product length of the two edges leaving
                // one corner: cotKi belongs to the angle at vi, cotIj to the angle at vj and cotJk
                // to the angle at vk. A degenerate triangle has cross length 0, which makes the
                // weights infinite or NaN.
                cotKi = (pj - pi).Dot(pk - pi) / ((pj - pi).Cross(pk - pi)).Length();
                cotIj = (pk - pj).Dot(pi - pj) / ((pk - pj).Cross(pi - pj)).Length();
                cotJk = (pi - pk).Dot(pj - pk) / ((pi - pk).Cross(pj - pk)).Length();
                // always use the cot weights [directed graph]
                    // -- [Fi,Fj,Fk]
                    sparseMatrix.AddValueTo(vj, vj, -cotKi);
                    sparseMatrix.AddValueTo(vj, vk, cotKi);
                    
                    sparseMatrix.AddValueTo(vk, vk, -cotKi);
                    sparseMatrix.AddValueTo(vk, vj, cotKi);
                    
                    // -- [Fj, Fk, Fi]
                    sparseMatrix.AddValueTo(vk, vk, -cotIj);
                    sparseMatrix.AddValueTo(vk, vi, cotIj);
                    
                    sparseMatrix.AddValueTo(vi, vi, -cotIj);
                    sparseMatrix.AddValueTo(vi, vk, cotIj);
                    
                    // -- [Fk, Fi, Fj]
                    sparseMatrix.AddValueTo(vi, vi, -cotJk);
                    sparseMatrix.AddValueTo(vi, vj, cotJk);
                    
                    sparseMatrix.AddValueTo(vj, vj, -cotJk);
                    sparseMatrix.AddValueTo(vj, vi, cotJk);    // add with opposite of the sign

                faceIdx++;faceVIdx+=3;
            }
		
            return sparseMatrix;
	    }

        /// add positional weights for the given column vector
        private void AddPositionalWeights(SparseMatrix M, int columnIndex, double weight)
        {
            // Appends one row that holds only weight at columnIndex, so constraint rows follow the
            // call order; callers must write the matching targets into B in the same order.
            M.AddRow();
            M.AddElement(M.RowSize - 1, columnIndex, weight);
        }

        /// apply solver
        private unsafe void ApplyHarmonicSolver_Taucs()
        {
            // Stacks the Laplacian rows over one penalty row per source and then one per sink,
            // forms A'A, factors it with taucs and solves the normal equations. Sources target W
            // and sinks 0, so with W=1000 the field runs from about 1 at the sources to 0 at the
            // sinks.
            SparseMatrix A = CotLaplacianMatrix();
            foreach (int sourceVidx in sourceVertices)
                AddPositionalWeights(A, sourceVidx, 1.0 * ConstantWeight);

            foreach (int sinkVidx in sinkVertices)
                AddPositionalWeights(A, sinkVidx, 1.0 * ConstantWeight);

            
            CCSMatrix cCSA = new CCSMatrix(A);
            CCSMatrix colMajorATA = MultiplyATA(cCSA);
            
            void* solver = Factorization(colMajorATA);

            int vNum = mesh.VertexCount;
            // B covers the vNum Laplacian rows, whose target is 0, and leaves room for up to vNum
            // constraint rows. Source targets come first to match the row order above.
            double[] B = new double[vNum * 2];
            
            double[] Atb = new double[vNum];
            harmonicField = new double[vNum];
            for (int i = 0; i < B.Length; i++)
                B[i] = 0.0f;
            int count = 0;
            int idx = 0;
            while (idx < sourceVertices.Count)
            {
                B[vNum + idx] = 1.0 * ConstantWeight;
                idx++;
                count++;
            }
            for (int i = 0; i < sinkVertices.Count; i++)
            {
                B[vNum + count + i] = 0.0f;
            }
            cCSA.PreMultiply(B, Atb);

            double[] X = new double[vNum];
            fixed (double* x = X) fixed (double* b = Atb)
            {
                Solve(solver, x, b);
            }
            if (solver != null)
                FreeSolver(solver);

            for (int i = 0; i < vNum; i++)
            {
                if (X[i] < 0.0)
                {
                    X[i] = 0.0;
                }
            }
            harmonicField = X;
            {
                displayColor = AssignColors(X);
            }
            
        }

        /// apply cholmod solver
        private unsafe void ApplyHarmonicSolver_Cholmod()
        {
            // Assembles the same stacked system as the taucs path, but in CHOLMOD: A has
            // vNum+cstNum rows and vNum columns. The solver stays in sparseSolver afterwards so
            // UpdateHarmonicField can reuse its factorization.
            int vNum = mesh.VertexCount;
            int fNum = mesh.FaceCount;
            int cstNum = sourceVertices.Count + sinkVertices.Count;
            int cols = vNum + cstNum;

            // Any previous solver is released before a new one replaces it.
            if (sparseSolver != null)
                sparseSolver.Release();
            sparseSolver = new CholmodSolver();
            sparseSolver.InitializeMatrixA(cols, vNum);
            
            /// compute the cot Laplacian matrix by CholmodSolver
            int faceIdx = 0;
            int faceVIdx = 0; // faceIdx * 3
            while (faceIdx < fNum)
            {
                int vi = mesh.FaceIndex[faceVIdx];
                int vj = mesh.FaceIndex[faceVIdx + 1];
                int vk = mesh.FaceIndex[faceVIdx + 2];
                Vector3d pi = new Vector3d(mesh.VertexPos, vi * 3);
                Vector3d pj = new Vector3d(mesh.VertexPos, vj * 3);
                Vector3d pk = new Vector3d(mesh.VertexPos, vk * 3);
                double cotKi, cotIj, cotJk;
                cotKi = (pj - pi).Dot(pk - pi) / ((pj - pi).Cross(pk - pi)).Length();
                cotIj = (pk - pj).Dot(pi - pj) / ((pk - pj).Cross(pi - pj)).Length();
                cotJk = (pi - pk).Dot(pj - pk) / ((pi - pk).Cross(pj - pk)).Length();

                // -- [Fi,Fj,Fk]
                {
                    sparseSolver.Add_Coef(vj, vj, -cotKi);
                    sparseSolver.Add_Coef(vj, vk, cotKi);

                    sparseSolver.Add_Coef(vk, vk, -cotKi);
                    sparseSolver.Add_Coef(vk, vj, cotKi);
                    
                    // -- [Fj, Fk, Fi]
                    sparseSolver.Add_Coef(vk, vk, -cotIj);
                    sparseSolver.Add_Coef(vk, vi, cotIj);

                    sparseSolver.Add_Coef(vi, vi, -cotIj);
                    sparseSolver.Add_Coef(vi, vk, cotIj);
                    
                    // -- [Fk, Fi, Fj]
                    sparseSolver.Add_Coef(vi, vi, -cotJk);
                    sparseSolver.Add_Coef(vi, vj, cotJk);

                    sparseSolver.Add_Coef(vj, vj, -cotJk);
                    sparseSolver.Add_Coef(vj, vi, cotJk);    // add with opposite of the sign
                }
                faceIdx++; faceVIdx += 3;
            }

            /// add constrain degree of freedoms
            int idx = 0;
            // Constraint rows start at vNum, with sources first and then sinks, each in set order;
            // UpdateHarmonicField relies on this same layout.
            foreach (int sourceVidx in sourceVertices)
            {
                sparseSolver.Add_Coef(vNum + idx, sourceVidx, 1.0 * ConstantWeight);
                idx++;
            }

            foreach (int sinkVidx in sinkVertices)
            {
                sparseSolver.Add_Coef(vNum + idx, sinkVidx, 1.0 * ConstantWeight);
                idx++;
            }
            
            // Without UseAtb the right side is vertex-sized, because it is built already
            // multiplied by A'.
            if (!opt.UseAtb)
                cols = vNum;
            
            double[] B = new double[cols];
            double[] X = new double[vNum];
            
            /// add constraints on B for Least-Square solving
            if (opt.UseAtb)
            {
                for (int i = 0; i < B.Length; i++)
                    B[i] = 0.0f;
                idx = 0;
                int idx2 = 0;
                // Constraint targets follow the vNum zero Laplacian targets: W for each source,
                // then 0 for each sink.
                while (idx2 < sourceVertices.Count)
                {
                    B[vNum + idx2] = 1.0 * ConstantWeight;
                    idx2++;
                    idx++;
                }
                for (int i = 0; i < sinkVertices.Count; i++)
                {
                    B[vNum + idx + i] = 0.0f;
                }
            }
            else
            {
                // Each source's row contributes W times its target W to its own column, so for
                // W=1000 the entry is 1e6; sinks contribute 0 and keep their zero entries.
                foreach (int sourceVidx in sourceVertices)
                {
                    B[sourceVidx] = 1.0 * ConstantWeight * ConstantWeight;
                }
            }

            fixed (double* b = B)
            {
                sparseSolver.InitializeMatrixB(b, cols, 1);
            }
            sparseSolver.InitializeSolver();
            sparseSolver.SetFinalPack(0);   // 0 for LDLt decomposition, 1 for LLt decomposition
            sparseSolver.Factorize();

            fixed (double* x = X)
            {
                // The second argument is true exactly when B was built already multiplied.
                sparseSolver.Linear_Solve(x, !opt.UseAtb);
            }
            
            for (int i = 0; i < vNum; i++)
            {
                if (X[i] < 0.0)
                {
                    X[i] = 0.0;
                }
            }
            harmonicField = X;
            displayColor = AssignColors(X);
        }

        /// <summary>
        /// Square-system variant: the Laplacian is assembled vNum by vNum, and each constrained
        /// row's diagonal is overwritten with w=-1e8, with B set to w for sources and 0 for sinks.
        /// The off-diagonal cot terms remain but are tiny next to 1e8, so row v reads about
        /// -1e8*x_v = -1e8, which gives x_v≈1 at sources and 0 at sinks.
        /// </summary>
        private unsafe void ApplyHarmonicSolver_Cholmod2()
        {
            int vNum = mesh.VertexCount;
            int fNum = mesh.FaceCount;

            sparseSolver = new CholmodSolver();
            sparseSolver.InitializeMatrixA(vNum, vNum, false);
            
            /// compute the cot Laplacian matrix by CholmodSolver
            int faceIdx = 0;
            int faceVIdx = 0; // faceIdx * 3
            while (faceIdx < fNum)
            {
                int vi = mesh.FaceIndex[faceVIdx];
                int vj = mesh.FaceIndex[faceVIdx + 1];
                int vk = mesh.FaceIndex[faceVIdx + 2];
                Vector3d pi = new Vector3d(mesh.VertexPos, vi * 3);
                Vector3d pj = new Vector3d(mesh.VertexPos, vj * 3);
                Vector3d pk = new Vector3d(mesh.VertexPos, vk * 3);
                double cotKi, cotIj, cotJk;
                cotKi = (pj - pi).Dot(pk - pi) / ((pj - pi).Cross(pk - pi)).Length();
                cotIj = (pk - pj).Dot(pi - pj) / ((pk - pj).Cross(pi - pj)).Length();
                cotJk = (pi - pk).Dot(pj - pk) / ((pi - pk).Cross(pj - pk)).Length();

                // -- [Fi,Fj,Fk]
                {
                    sparseSolver.Add_Coef(vj, vj, -cotKi);
                    sparseSolver.Add_Coef(vj, vk, cotKi);

                    sparseSolver.Add_Coef(vk, vk, -cotKi);
                    sparseSolver.Add_Coef(vk, vj, cotKi);

                    // -- [Fj, Fk, Fi]
                    sparseSolver.Add_Coef(vk, vk, -cotIj);
                    sparseSolver.Add_Coef(vk, vi, cotIj);

                    sparseSolver.Add_Coef(vi, vi, -cotIj);
                    sparseSolver.Add_Coef(vi, vk, cotIj);

                    // -- [Fk, Fi, Fj]
                    sparseSolver.Add_Coef(vi, vi, -cotJk);
                    sparseSolver.Add_Coef(vi, vj, cotJk);

                    sparseSolver.Add_Coef(vj, vj, -cotJk);
                    sparseSolver.Add_Coef(vj, vi, cotJk);    // add with opposite of the sign
                }
                faceIdx++; faceVIdx += 3;
            }
            
            double[] B = new double[vNum];
            double[] X = new double[vNum];

            double w = -1e8;

            /// set boundary constraints on the assembled stiffness matrix directly!
            foreach (int sourceVidx in sourceVertices)
            {
                sparseSolver.Set_Coef(sourceVidx, sourceVidx, 1.0 * w);
                B[sourceVidx] = 1.0 * w;
            }

            foreach (int sinkVidx in sinkVertices)
            {
                sparseSolver.Set_Coef(sinkVidx, sinkVidx, 1.0 * w);
                B[sinkVidx] = 0.0 * w;
            }

            fixed (double* b = B)
            {
                sparseSolver.InitializeMatrixB(b, vNum, 1);
            }
            sparseSolver.InitializeSolver();
            sparseSolver.Factorize();

            fixed (double* x = X)
            {
                sparseSolver.Linear_Solve(x, false);
            }
            

            for (int i = 0; i < vNum; i++)
            {
                if (X[i] < 0.0)
                {
                    X[i] = 0.0;
                }
            }
            harmonicField = X;
            displayColor = AssignColors(X);
        }

        /// isolines from harmonic value
        private void ObtainIsolines()
        {
            // a normal processing
            this.isovalues = GetIsovalues(0, 1, regionNum);

            // The levels assume a field in [0,1]. fullFaceRec must be stored in the field before
            // ArrangeIsolines runs, because that method searches this.fullFaceRec, and isoLines
            // must be stored before ApplyIsolinesParser reads it. Both are dropped afterwards; the
            // Isoline objects keep the FaceRecords they need.
            this.fullFaceRec = LocateIsolines(this.harmonicField, this.isovalues);
            this.isoLines = ArrangeIsolines(this.fullFaceRec);
            GC.Collect();
            ApplyIsolinesParser();
            this.fullFaceRec = null;
            this.isoLines = null;
            GC.Collect();
        }

        /// locate isoline.
        /// return : both intersecting ratios are record in isoFace 
        private FaceRecord[][] LocateIsolines(double[] harmonicValues, double[] isovalue)
		{
            FaceRecord[][] fullFaceRec = new FaceRecord[isovalue.Length][];
			
			double[] values = harmonicValues;
			for (int i = 0; i < isovalue.Length; i++)
			{
				double level = isovalue[i];
				List<FaceRecord> records = new List<FaceRecord>();
				int faceIdx = 0;
				int faceVIdx = 0;
                // Faces are scanned in index order, so each level's records come out sorted by
                // face index, which the binary search in ArrangeIsolines depends on.
                while (faceIdx < mesh.FaceCount)
                {
                    int vi = mesh.FaceIndex[faceVIdx];
                    int vj = mesh.FaceIndex[faceVIdx + 1];
                    int vk = mesh.FaceIndex[faceVIdx + 2];

					FaceRecord faceRecord = null;
					// Edge 0 runs from vi to vj, edge 1 from vj to vk and edge 2 from vk to vi.
					// The comparisons are inclusive, so an edge ending exactly on the level counts
					// as crossed. The first crossing fills e1 and ratio1 and any later one fills
					// e2 and ratio2, so a third crossing overwrites the second.
					if ((values[vi] <= level && values[vj] >= level) || (values[vj] <= level && values[vi] >= level))
					{
						if (faceRecord == null)
						{
							faceRecord = new FaceRecord();
							faceRecord.index = faceIdx;
						}
						if (faceRecord.e1 == -1)
						{
							faceRecord.e1 = 0;
							// ratio is the fraction along the edge from its first vertex: values
							// 0.2 and 0.6 with level 0.5 give 0.3/0.4 = 0.75, three quarters of
							// the way to vj. An edge whose two values both equal the level gives
							// 0/0.
							faceRecord.ratio1 = (level - values[vi]) / (values[vj] - values[vi]);
						}
						else
						{
							faceRecord.e2 = 0;
							faceRecord.ratio2 = (level - values[vi]) / (values[vj] - values[vi]);
						}
					}
					if ((values[vj] <= level && values[vk] >= level) || (values[vk] <= level && values[vj] >= level))
					{
						if (faceRecord == null)
						{
							faceRecord = new FaceRecord();
							faceRecord.index = faceIdx;
						}
						if (faceRecord.e1 == -1)
						{
							faceRecord.e1 = 1;
							faceRecord.ratio1 = (level - values[vj]) / (values[vk] - values[vj]);
						}
						else
						{
							faceRecord.e2 = 1;
							faceRecord.ratio2 = (level - values[vj]) / (values[vk] - values[vj]);
						}
					}
					if ((values[vk] <= level && values[vi] >= level) || (values[vi] <= level && values[vk] >= level))
					{
						if (faceRecord == null)
						{
							faceRecord = new FaceRecord();
							faceRecord.index = faceIdx;
						}
						if (faceRecord.e1 == -1)
						{
							faceRecord.e1 = 2;
							faceRecord.ratio1 = (level - values[vk]) / (values[vi] - values[vk]);
						}
						else
						{
							faceRecord.e2 = 2;
							faceRecord.ratio2 = (level - values[vk]) / (values[vi] - values[vk]);
						}
					}
					// Only faces with two crossings become records; p lies on edge e1 and q lies
					// on edge e2.
					if (faceRecord != null && faceRecord.e1 != -1 && faceRecord.e2 != -1)
					{
						Vector3d pi = new Vector3d(this.mesh.VertexPos, vi * 3);
                        Vector3d pj = new Vector3d(this.mesh.VertexPos, vj * 3);
                        Vector3d pk = new Vector3d(this.mesh.VertexPos, vk * 3);
                        // op and oq are built from the same positions as p and q, so each pair
                        // ends up equal here.
                        Vector3d pi2 = new Vector3d(this.mesh.VertexPos, vi * 3);
                        Vector3d pj2 = new Vector3d(this.mesh.VertexPos, vj * 3);
                        Vector3d pk2 = new Vector3d(this.mesh.VertexPos, vk * 3);
                        Vector3d n1 = (pj2 - pi2).Cross(pk2 - pi2).Normalize();
                        Vector3d p = new Vector3d();
                        Vector3d q = new Vector3d();
                        Vector3d op = new Vector3d();
                        Vector3d oq = new Vector3d();
						switch (faceRecord.e1)
						{
                        case 0:
                            {
                                op = pj * (faceRecord.ratio1) + pi * (1 - faceRecord.ratio1);
                                p = pj2 * (faceRecord.ratio1) + pi2 * (1 - faceRecord.ratio1);
                            }
							break;
						case 1:
                            {
                                op = pk * (faceRecord.ratio1) + pj * (1 - faceRecord.ratio1);
                                p = pk2 * (faceRecord.ratio1) + pj2 * (1 - faceRecord.ratio1);
                            }
							break;
						case 2:
                            {
                                op = pi * (faceRecord.ratio1) + pk * (1 - faceRecord.ratio1);
                                p = pi2 * (faceRecord.ratio1) + pk2 * (1 - faceRecord.ratio1);
                            }
							break;
						}
						switch (faceRecord.e2)
						{
                        case 0:
                            {
                                oq = pj * (faceRecord.ratio2) + pi * (1 - faceRecord.ratio2);
                                q = pj2 * (faceRecord.ratio2) + pi2 * (1 - faceRecord.ratio2);
                            }
							break;
						case 1:
                            {
                                oq = pk * (faceRecord.ratio2) + pj * (1 - faceRecord.ratio2);
                                q = pk2 * (faceRecord.ratio2) + pj2 * (1 - faceRecord.ratio2);
                            }
							break;
						case 2:
                            {
                                oq = pi * (faceRecord.ratio2) + pk * (1 - faceRecord.ratio2);
                                q = pi2 * (faceRecord.ratio2) + pk2 * (1 - faceRecord.ratio2);
                            }
							break;
						}
						faceRecord.n1 = n1;
						faceRecord.p = p;
						faceRecord.q = q;
						faceRecord.op = op;
						faceRecord.oq = oq;
						faceRecord.iso = q - p;
						// n2 lies in the face plane and is perpendicular to the segment iso = q -
						// p.
						faceRecord.n2 = n1.Cross(faceRecord.iso).Normalize();
						records.Add(faceRecord);
					}
                    faceIdx++;
                    faceVIdx += 3;
				}
				fullFaceRec[i] = records.ToArray();
			}
			return fullFaceRec;
		}

		/// <summary>
		/// Splits each level's records into connected pieces by flood fill over edge-adjacent
		/// faces. visited is reset for each level. Each piece starts from the first record not yet
		/// reached, and all of its records get the same boundaryTag, counting up from 0. A level
		/// with no records yields an empty array of pieces.
		/// </summary>
		private FaceRecord[][][] ArrangeIsolines(FaceRecord[][] records)
		{
			int lineCount = records.Length;
			FaceRecord[][][] result = new FaceRecord[lineCount][][];
			bool[] visited = new bool[this.mesh.FaceCount];
			for (int i = 0; i < lineCount; i++)
			{
				List<List<FaceRecord>> groups = new List<List<FaceRecord>>();
				int startIdx = 0;
				bool done = records[i].Length == 0;
				int tag = 0;
				for (int k = 0; k < this.mesh.FaceCount; k++)
				{
					visited[k] = false;
				}
				while (!done)
				{
					List<FaceRecord> group = new List<FaceRecord>();
					FaceRecord faceRecord = records[i][startIdx];
					int faceIdx = faceRecord.index;
					visited[faceIdx] = true;
					faceRecord.boundaryTag = tag;
					Stack<int> stack = new Stack<int>();
					stack.Push(faceIdx);
					group.Add(faceRecord);
					while (0 < stack.Count)
					{
						int cur = stack.Pop();
						foreach (int adj in mesh.AdjFF[cur])
						{
							if (!visited[adj])
							{
								// A FaceRecord built from just the face index serves as the search
								// key, since CompareTo compares indices; a hit means the neighbor
								// also crosses this level. Neighbors that do not cross are marked
								// visited as well, which only makes later steps skip them.
								int pos = Array.BinarySearch<FaceRecord>(this.fullFaceRec[i], new FaceRecord(adj));
								if (pos >= 0)
								{
									group.Add(this.fullFaceRec[i][pos]);
									this.fullFaceRec[i][pos].boundaryTag = tag;
									stack.Push(adj);
								}
								visited[adj] = true;
							}
						}
					}
					
                    done = true;
					// done stays true only when every record of this level has been reached.
					for (int k = 0; k < records[i].Length; k++)
					{
						FaceRecord rec = this.fullFaceRec[i][k];
						if (!visited[rec.index])
						{
							startIdx = k;
							tag++;
							done = false;
							break;
						}
                        
                    }
					groups.Add(group);
				}
				int count = groups.Count;
				int gi = 0;
				result[i] = new FaceRecord[count][];
				foreach (List<FaceRecord> g in groups)
				{
					result[i][gi++] = g.ToArray();
				}
			}
			return result;
		}
        /// <summary>
        /// Wraps each piece in an Isoline: the first constructor argument is the level index, the
        /// second is the piece's index within that level, and the third is a counter that runs
        /// across all levels. fullIsolineList gets every isoline in that order, and isolineLists
        /// gets one list per level.
        /// </summary>
        private void ApplyIsolinesParser()
		{
			int uniqueId = 0;
			this.fullIsolineList.Clear();
			this.isolineLists.Clear();
            for (int i = 0; i < this.isoLines.Length; i++)
            {
                List<Isoline> lines = new List<Isoline>();
                for (int j = 0; j < this.isoLines[i].Length; j++)
                {
                    Isoline isoline = new Isoline(i, j, uniqueId++);
                    for (int k = 0; k < this.isoLines[i][j].Length; k++)
                    {
                        isoline.isoFace.Add(isoLines[i][j][k]);
                    }
                    lines.Add(isoline);
                    fullIsolineList.Add(isoline);
                }
                isolineLists.Add(lines);
            }
		}
        
        #endregion
        ///===================================================
        /// Harmonic field computation
        ///===================================================
        #region Harmonic field computation

        #region Common Settings
        /// update harmonic field by move the positions of constrains on the mesh
        public unsafe void UpdateHarmonicField()
		{
            // Needs the CHOLMOD solver that a harmonic solve left in sparseSolver, and at least
            // one source and one sink. ObtainConstrainVertices moves the old sets into the
            // previous ones first, so the steps below can add the new constraints and remove the
            // old ones without refactoring.
            if (sparseSolver == null)
                return;

            ObtainConstrainVertices();
            if (sourceVertices.Count == 0 || sinkVertices.Count == 0)
                return;

            /// update relationship between constrains and
            int vNum = mesh.VertexCount;
            // C is a diagonal vNum by vNum matrix with W at each current constraint vertex;
            // UpdateFactorization(true) is the update, as its failure message states.
            sparseSolver.InitializeMatrixC(vNum, vNum);

            foreach (int it1 in sourceVertices)
            {
                sparseSolver.AddCoef_C(it1, it1, 1.0 * ConstantWeight);
            }

            foreach (int it1 in sinkVertices)
            {
                sparseSolver.AddCoef_C(it1, it1, 1.0 * ConstantWeight);
            }
            if (!sparseSolver.UpdateFactorization(true))
            {
                Program.PrintText("fail to update factorization!\n");
            }
            
            // Adding -W cancels the entries just used, and then the previous constraints are
            // entered with W for the downdate call below.
            foreach (int it1 in sourceVertices)
            {
                sparseSolver.AddCoef_C(it1, it1, -1.0 * ConstantWeight);
            }

            foreach (int it1 in sinkVertices)
            {
                sparseSolver.AddCoef_C(it1, it1, -1.0 * ConstantWeight);
            }

            foreach (int it1 in prevSourceVertices)
            {
                sparseSolver.AddCoef_C(it1, it1, 1.0 * ConstantWeight);
            }

            foreach (int it1 in prevSinkVertices)
            {
                sparseSolver.AddCoef_C(it1, it1, 1.0 * ConstantWeight);
            }
            // The update runs before the downdate, and a failure of the downdate is reported as
            // such.
            if (!sparseSolver.UpdateFactorization(false))
            {
                Program.PrintText("fail to downdate factorization!\n");
            }

            /// direct solution on boundary conditions
            /// update the boundary constraints on B
            {
                if (opt.UseAtb)
                {
                    // The constraint rows of A are changed in place: row vNum+j gets +W at the
                    // j-th current constraint and -W at the j-th previous one, in the
                    // source-then-sink order of the original assembly. Example: one source moving
                    // from vertex 10 to 12 puts +W at column 12 and -W at column 10 of row vNum.
                    // UpdateAT is called once the edits are done.
                    int i = vNum;
                    int j = 0;
                    foreach (int v in sourceVertices)
                    {
                        sparseSolver.Add_Coef(i + j, v, 1.0 * ConstantWeight);
                        j++;
                    }
                    foreach (int v in sinkVertices)
                    {
                        sparseSolver.Add_Coef(i + j, v, 1.0 * ConstantWeight);
                        j++;
                    }
                    j = 0;
                    foreach (int v in prevSourceVertices)
                    {
                        sparseSolver.Add_Coef(i + j, v, -1.0 * ConstantWeight);
                        j++;
                    }
                    foreach (int v in prevSinkVertices)
                    {
                        sparseSolver.Add_Coef(i + j, v, -1.0 * ConstantWeight);
                        j++;
                    }
                    sparseSolver.UpdateAT();
                }
                else
                {
                    // Without UseAtb, B is already A'b: W*W at each source column and 0 elsewhere,
                    // because sinks target zero. The previous sources are cleared first, so a
                    // source kept from the previous set ends at W*W.
                    foreach (int v in prevSourceVertices)
                    {
                        sparseSolver.SetCoef_B(v, 0, 0);
                    }
                    foreach (int v in sourceVertices)
                    {
                        sparseSolver.SetCoef_B(v, 0, 1.0 * ConstantWeight * ConstantWeight);
                    }
                }
                
                double[] field = new double[vNum];
                fixed (double* r = field)
                {
                    sparseSolver.Linear_Solve(r, !opt.UseAtb);
                }

                for (int i = 0; i < vNum; i++)
                {
                    if (field[i] < 0.0)
                    {
                        field[i] = 0.0;
                    }
                }

                harmonicField = field;
                displayColor = AssignColors(field);
                ObtainIsolines();
            }
        }
        #endregion
        #endregion
        #region display routines

        /// <summary>
        /// DrawIsolines leaves the polygon mode at GL_LINE, because GL_POLYGON_BIT is not among the
        /// attributes it pushes. DrawHarmonicField, called after it, therefore sets GL_FILL itself
        /// before drawing.
        /// </summary>
        public void Display()
        {
            // isolines
            switch (displayMode)
            {
            case EnumDisplayMode.Isolines:
                DrawIsolines();
                this.DrawHarmonicField();
                break;
            case EnumDisplayMode.RandomField:
                this.DrawHarmonicField();
                break;
            }
            // selected seed points
            if (showSeedPoints)
                DrawSeedPoints();
        }

        /// <summary>
        /// Draws every isoline segment from p to q in red, with the face normal n1 for lighting.
        /// Line and enable state are pushed and popped; the calls after the pop leave polygon
        /// offset fill and face culling on and lighting and normalize off for later drawing.
        /// </summary>
        private void DrawIsolines()
        {
            if (fullIsolineList == null)
                return;
            OpenGL.glPushAttrib(OpenGL.GL_LINE_BIT | OpenGL.GL_ENABLE_BIT);
            OpenGL.glLineWidth(2.0f);
            OpenGL.glEnable(OpenGL.GL_LINE_SMOOTH);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glEnable(OpenGL.GL_NORMALIZE);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_LINE);

            OpenGL.glDisable(OpenGL.GL_POLYGON_OFFSET_FILL);
            OpenGL.glEnable(OpenGL.GL_CULL_FACE);

            OpenGL.glColor3f(0.9f, 0.0f, 0.0f);
            OpenGL.glBegin(OpenGL.GL_LINES);
            foreach (Isoline isoline in fullIsolineList)
            {
                foreach (FaceRecord fRecord in isoline.isoFace)
                {
                    Vector3d p = fRecord.p, 
                        q = fRecord.q, 
                        n = fRecord.n1;
                    OpenGL.glNormal3d(n.x, n.y, n.z);
                    OpenGL.glVertex3d(p.x, p.y, p.z);
                    OpenGL.glVertex3d(q.x, q.y, q.z);
                }
            }
            OpenGL.glEnd();
            OpenGL.glPopAttrib();

            OpenGL.glEnable(OpenGL.GL_POLYGON_OFFSET_FILL);
            OpenGL.glEnable(OpenGL.GL_CULL_FACE);
            OpenGL.glDisable(OpenGL.GL_LIGHTING);
            OpenGL.glDisable(OpenGL.GL_NORMALIZE);
        }
        /// <summary>
        /// Smooth-shaded draw of the mesh with one color per vertex from displayColor, three
        /// doubles each. The arrays stay pinned while glDrawElements reads them from client memory,
        /// and the int face indices are passed as GL_UNSIGNED_INT.
        /// </summary>
        private unsafe void DrawHarmonicField()
        {
            if (displayColor == null)
                return;

            // draw first
            OpenGL.glShadeModel(OpenGL.GL_SMOOTH);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glEnable(OpenGL.GL_NORMALIZE);

            OpenGL.glEnableClientState(OpenGL.GL_VERTEX_ARRAY);
            OpenGL.glEnableClientState(OpenGL.GL_COLOR_ARRAY);
            OpenGL.glEnableClientState(OpenGL.GL_NORMAL_ARRAY);

            fixed (double* p1 = mesh.VertexPos)
            fixed (double* c1 = displayColor)
            fixed (double* n = mesh.VertexNormal)
            fixed (int* f1 = mesh.FaceIndex)
            {
                OpenGL.glVertexPointer(3, OpenGL.GL_DOUBLE, 0, p1);
                OpenGL.glColorPointer(3, OpenGL.GL_DOUBLE, 0, c1);
                OpenGL.glNormalPointer(OpenGL.GL_DOUBLE, 0, n);
                OpenGL.glDrawElements(OpenGL.GL_TRIANGLES, mesh.FaceCount * 3, OpenGL.GL_UNSIGNED_INT, f1);
            }
            OpenGL.glDisableClientState(OpenGL.GL_VERTEX_ARRAY);
            OpenGL.glDisableClientState(OpenGL.GL_COLOR_ARRAY);
            OpenGL.glDisableClientState(OpenGL.GL_NORMAL_ARRAY);

            OpenGL.glDisable(OpenGL.GL_LIGHTING);
        }

        /// <summary>
        /// Seeds are face indices, so each marker sits at the face's dual vertex. ColorMall is
        /// indexed by seed order, so it needs at least as many colors as there are seeds. Each seed
        /// also gets a line of length 0.1 along its face normal, with its order number printed at
        /// 0.12.
        /// </summary>
        private void DrawSeedPoints()
        {
            if (seedVertices == null)
                return;

            OpenGL.glPushAttrib(OpenGL.GL_LIGHTING_BIT | OpenGL.GL_POLYGON_BIT);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);

            GLUquadric quad = GLU.gluNewQuadric();

            int idx = 0;
            foreach (int vi in seedVertices)
            {
                int vi3 = vi * 3;
                Color C = Program.displayProperty.ColorMall[idx++];
                OpenGL.glColor3ub(C.R, C.G, C.B);
                OpenGL.glPushMatrix();
                OpenGL.glTranslated(mesh.DualVertexPos[vi3],
                    mesh.DualVertexPos[vi3 + 1],
                    mesh.DualVertexPos[vi3 + 2]);
                GLU.gluSphere(quad, 0.01, 20, 20);
                OpenGL.glPopMatrix();
            }
            GLU.gluDeleteQuadric(quad);
            OpenGL.glPopAttrib();

            {
                int IndexInVector = 0;
                foreach (int vi in seedVertices)
                {
                    Vector3d piV = new Vector3d(mesh.DualVertexPos, vi * 3);
                    Vector3d normVect = new Vector3d(mesh.FaceNormal, vi * 3);

                    Vector3d pi1 = piV + normVect * 0.1;
                    Vector3d pi2 = piV + normVect * 0.12;

                    string s = IndexInVector.ToString();
                    IndexInVector++;
                    OpenGL.glBegin(OpenGL.GL_LINES);

                    OpenGL.glColor3f(0, 0.4f, 0.6f);
                    OpenGL.glVertex3d(piV.x, piV.y, piV.z);
                    OpenGL.glColor3f(1, 0.8f, 0.8f);
                    OpenGL.glVertex3d(pi1.x, pi1.y, pi1.z);

                    OpenGL.glEnd();
                    OpenGL.glColor3f(0, 0.4f, 0.6f);
                    Program.Print3DText(pi2, s);
                    OpenGL.glArrayElement(vi);
                }
            }
        }

        /// <summary>
        /// Flat-shaded draw with one color and one normal per face, both read from triDisplayColor
        /// and FaceNormal at offset j = 3*face. It returns when no random field exists or
        /// StochasticIndex is past the last one.
        /// </summary>
        private unsafe void DrawDualSurface()
        {
            if (this.randomFields.Count <= 0)
            {
                return;
            }
            if (stochasticIndex >= randomFields.Count)
                return;
            OpenGL.glShadeModel(OpenGL.GL_FLAT);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glEnable(OpenGL.GL_NORMALIZE);
            OpenGL.glEnableClientState(OpenGL.GL_VERTEX_ARRAY);
            fixed (double* p = mesh.VertexPos)
            fixed (double* n = mesh.FaceNormal)
            {
                OpenGL.glVertexPointer(3, OpenGL.GL_DOUBLE, 0, p);
                OpenGL.glBegin(OpenGL.GL_TRIANGLES);
                int i = 0, j = 0;
                while (i < mesh.FaceCount)
                {
                    OpenGL.glColor3d(
                        triDisplayColor[j], 
                        triDisplayColor[j + 1], 
                        triDisplayColor[j + 2]);
                    OpenGL.glNormal3dv(n + j);
                    OpenGL.glArrayElement(mesh.FaceIndex[j]);
                    OpenGL.glArrayElement(mesh.FaceIndex[j + 1]);
                    OpenGL.glArrayElement(mesh.FaceIndex[j + 2]);
                    i++; j += 3;
                }
                OpenGL.glEnd();
            }

            OpenGL.glDisableClientState(OpenGL.GL_VERTEX_ARRAY);
            OpenGL.glDisable(OpenGL.GL_LIGHTING);
        }
        #endregion
        #region Isoline Bundle
        /// <summary>
        /// One face's crossing of one level: edges e1 and e2 (0 to 2, or -1 when unset), the
        /// fractions along them, the end points and the normals. Comparing by index makes the
        /// records sortable and searchable by face.
        /// </summary>
        class FaceRecord : IComparable
        {
            public int index;
            public int e1, e2;
            public int boundaryTag;
            public double ratio1, ratio2;
            public Vector3d n1, n2;
            public Vector3d iso;
            public Vector3d p, q;
            public Vector3d op, oq;
            public bool flag;
            public bool start;

            public FaceRecord()
            {
                e1 = e2 = -1;
            }
            /// <summary>
            /// Leaves e1 and e2 at 0; this constructor only makes search keys for ArrangeIsolines.
            /// </summary>
            public FaceRecord(int index)
            {
                this.index = index;
            }
            public int CompareTo(object obj)
            {
                FaceRecord f2 = (FaceRecord)obj;
                return this.index - f2.index;
            }
        }

        /// <summary>
        /// One connected piece of one level, holding that piece's face records. CompareTo orders
        /// isolines by diff, and PQIndex stores the slot a priority queue assigns.
        /// </summary>
        class Isoline : PriorityQueueElement, IComparable
        {
            /// <summary>
            /// index according to handle
            /// </summary>
            public int handleId = -1;
            /// <summary>
            /// index in isolineList
            /// </summary>
            public int lineId = -1;
            /// <summary>
            /// unique index in list
            /// </summary>
            public int uniqId = -1;
            public bool active;
            public double radious;
            public double curvature;
            public double cutStrength;
            /// <summary>
            /// the maximal distortion with others in a cluster
            /// of candidate-seeding points
            /// </summary>
            public double diff;
            public Vector3d centriodProj = new Vector3d();
            public Vector3d normal = new Vector3d();
            public List<Isoline> adjLine = new List<Isoline>();
            public List<FaceRecord> isoFace = new List<FaceRecord>();
            // for placing glyph
            public List<int> isoVertices = new List<int>();

            private int pqIndex = -1;

            /// <summary>
            /// ApplyIsolinesParser passes the level index as handleid and the piece index within
            /// the level as lineid.
            /// </summary>
            public Isoline(int handleid, int lineid, int uniid)
            {
                this.handleId = handleid;
                this.lineId = lineid;
                this.uniqId = uniid;
            }
            public int PQIndex
            {
                get { return this.pqIndex; }
                set { this.pqIndex = value; }
            }

            public int CompareTo(object obj)
            {
                Isoline l2 = (Isoline)obj;
                if (this.diff < l2.diff)
                {
                    return -1;
                }
                else if (this.diff > l2.diff)
                {
                    return 1;
                }
                return 0;
            }
        }
        #endregion

        #region Interface routines
        /// <summary>
        /// Maps values linearly between their min and max onto four equal bands: blue (0,0,1) to
        /// (0,0.5,0.5), then to green (0,1,0), then to (0.5,0.5,0), then to red (1,0,0). It colors
        /// VertexCount entries of the input. Example with range 0 to 1: the value 0.6 falls in the
        /// third band with x=0.4, giving (0.2,0.8,0). When all values are equal, each one falls in
        /// the last band and x becomes 0/0.
        /// </summary>
        private double[] AssignColors(double[] gradient)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < gradient.Length; i++)
            {
                if (gradient[i] < min)
                    min = gradient[i];
                if (gradient[i] > max)
                    max = gradient[i];
            }
            Program.PrintText("min = " +min.ToString() + " , max = "+max.ToString());
            
            double[] color = new double[gradient.Length * 3];
            double mid = (min + max) * 0.5f;
            double mm, mM;
            mm = (min + mid) * 0.5;
            mM = (mid + max) * 0.5;
            int idxV = 0;
            int idxColor = 0;
            while (idxV < mesh.VertexCount)
            {
                double diff = gradient[idxV];
                if (diff < mm)
                {
                    double x = (diff - min) / (mm - min);
                    color[idxColor] = 0;
                    color[idxColor + 1] = (x * 0.5);
                    color[idxColor + 2] = ((2 - x) * 0.5);
                }
                else if (diff < mid)
                {
                    double x = (diff - mm) / (mid - mm);
                    color[idxColor] = 0;
                    color[idxColor + 1] = ((x+1) * 0.5);
                    color[idxColor + 2] = ((1 - x) * 0.5);
                }
                else if (diff < mM)
                {
                    double x = (diff - mid) / (mM - mid);
                    color[idxColor] = (x * 0.5);
                    color[idxColor + 1] = ((2 - x) * 0.5);
                    color[idxColor + 2] = 0;
                }
                else
                {
                    double x = (diff - mM) / (max - mM);
                    color[idxColor] = ((1 + x) * 0.5);
                    color[idxColor + 1] = ((1 - x) * 0.5);
                    color[idxColor + 2] = 0;
                }
                idxV++;
                idxColor += 3;
            }
            
            return color;
        }

        /// <summary>
        /// Uses bisection to find a max with exactly int(0.95*n) values below it and a min with
        /// exactly int(0.05*n) values below it, which trims 5% at each end. For n=100 the targets
        /// are 95 and 5 values. Each loop ends only when the count equals its target exactly.
        /// </summary>
        private void FindTightRange(double[] distri, 
                    ref double min, ref double max)
        {
            // find its min and max value
            double lowerDist, higherDist;
            lowerDist = double.MaxValue;
            higherDist = double.MinValue;
            // first pass to obtain min and max
            for (int i = 0; i < distri.Length; i++)
            {
                if (distri[i] < lowerDist)
                {
                    lowerDist = distri[i];
                }
                if (distri[i] > higherDist)
                {
                    higherDist = distri[i];
                }
            }
            double percent=0.95;
            double curMax = higherDist, curMin = lowerDist;
            while (true)
            {
                int bound = (int)(percent * distri.Length);
                max = (curMin + curMax) * 0.5f;
                int count = 0;
                for (int i = 0; i < distri.Length; i++)
                {
                    if (distri[i] < max)
                        count++;
                }
                if (count > bound)
                    curMax = max;
                else if (count < bound)
                    curMin = max;
                else
                    break;
            }

            curMax = higherDist;
            curMin = lowerDist;
            while (true)
            {
                int bound = (int)((1.0 - percent) * distri.Length);
                min = (curMin + curMax) * 0.5f;
                int count = 0;
                for (int i = 0; i < distri.Length; i++)
                {
                    if (distri[i] < min)
                        count++;
                }
                if (count > bound)
                    curMax = min;
                else if (count < bound)
                    curMin = min;
                else
                    break;
            }
        }
        #endregion
        
    }
}
