/*
 * Deforms a triangle mesh by least squares. Each face's offset from the plane of its three
 * neighbouring dual points is driven toward a target, and flagged handle vertices are pinned
 * through heavily weighted extra rows. The constructor builds the operator A, the lower triangle
 * of A^T A with a native Cholesky factorization, and reduced bases. These bases write vertex
 * positions as one affine map per segment and face targets as one 3x3 map per segment. Callers run
 * Update, which derives face targets (standard) or per-segment rotations (reduced) from the
 * current mesh, then Deform, which solves each coordinate, writes non-handle positions and
 * recomputes the dual points and normals the next Update reads. Move copies handle positions into
 * b, and Dispose or the finalizer frees both native solvers.
 */
using MyGeometry;
using System;
using System.Collections.Generic;
using System.Linq;
using CsGL.OpenGL;
using System.Runtime.InteropServices;

namespace IsolineEditing
{
  public class GeneralReducedDeformer : Deformer, IDisposable
  {
    private Mesh mesh;
    private MeshSegmentation seg;

    /// <summary>
    /// Snapshots taken at construction; old_normal is the rest frame that Update_Reduced compares
    /// current vertex normals against.
    /// </summary>
    private double[] old_pos;
    private double[] old_normal;

    /// <summary>
    /// One coordinate of all n vertices, reused as rest input for A*x, as solver output and as the
    /// R_pos product.
    /// </summary>
    private double[] x;//variable of linear system
    /// <summary>
    /// b[c] for coordinate c holds m face targets followed by one entry per handle vertex, so its
    /// length is ccsA.RowSize.
    /// </summary>
    private double[][] b;//constraint of linear system
    /// <summary>
    /// Face rows of A times the rest positions, i.e. each face's rest offset vector, read by
    /// BuildMatrixR_lap.
    /// </summary>
    private double[][] old_b;
    /// <summary>
    /// h[f] is factor.z from BuildMatrixDL: the signed distance of face f's dual point along the
    /// unit normal of its neighbours' dual triangle.
    /// </summary>
    private double[] h;//thickness of triangles
    private double[] ATb;//storage to compute A^T * b

    private SparseMatrix A;//(n+m)x(n)
    private CCSMatrix ccsA;
    private CCSMatrix ccsATA;
    private SparseMatrix R_pos;//n x 4k
    private CCSMatrix ccsR_pos;
    private double[][] tran_pos;//4k x 1
    private SparseMatrix R_lap;//m x 3k
    private CCSMatrix ccsR_lap;
    private double[][] tran_lap;//3k x 1
    private SparseMatrix AR_pos;//(n+m) x (4k)
    private CCSMatrix ccsAR_pos;
    private double[] RATb;//storage to compute R^T * A^T * b


    public enum EnumDeformMethod
    {
      Standard = 0,
      Reduced = 1
    }
    /// <summary>
    /// Update_Standard fills b while Update_Reduced fills tran_lap, so the method should stay the
    /// same between an Update and the Deform that follows it.
    /// </summary>
    private EnumDeformMethod deformMethod = EnumDeformMethod.Reduced;
    public EnumDeformMethod DeformMethod { get { return deformMethod; } set { deformMethod = value; } }


    private unsafe void* solver = null;
    /// <summary>
    /// Coefficient of each handle row in A and factor on handle positions in Move, so the row asks
    /// x_v = position with weight 100^2 = 10000 in the normal equations.
    /// </summary>
    private double handleConstraintScale = 100;
    private unsafe void* reducedSolver = null;


    /// <summary>
    /// Order matters: handle rows are added before A is converted and squared, old_b is filled
    /// before BuildMatrixR_lap reads it, and AR_pos needs both A and R_pos. A null native handle
    /// makes construction throw.
    /// </summary>
    public unsafe GeneralReducedDeformer(Mesh mesh, MeshSegmentation seg)
    {
      Program.PrintText("Create general reduced deformer");
      int n = mesh.VertexCount;
      int m = mesh.FaceCount;

      this.mesh = mesh;
      this.seg = seg;

      old_pos = mesh.VertexPos.Clone() as double[];
      old_normal = mesh.VertexNormal.Clone() as double[];

      //init matrix
      x = new double[n];
      b = new double[3][];
      old_b = new double[3][];

      h = new double[m];
      ATb = new double[n];

      A = BuildMatrixDL();
      AddHandleConstraint(A);
      ccsA = new CCSMatrix(A);
      ccsATA = MultiplyATA(ccsA);

      solver = Factorization(ccsATA);
      if (solver == null) throw new Exception();


      // For each coordinate c, b[c] = A * rest coordinate, so face rows start at their rest
      // offsets and handle rows at 100 times the handle positions. Only the first m entries
      // (faces) are copied to old_b.
      for (int i = 0; i < 3; i++)
      {
        old_b[i] = new double[m];
        b[i] = new double[ccsA.RowSize];
        for (int j = 0; j < ccsA.RowSize; j++)
        {
          b[i][j] = 0;
        }

        for (int j = 0, k = 0; j < n; j++, k += 3)
        {
          x[j] = mesh.VertexPos[k + i];
        }
        ccsA.Multiply(x, b[i]);

        for (int j = 0; j < m; j++)
        {
          old_b[i][j] = b[i][j];
        }
      }

      R_pos = BuildMatrixR_pos();
      ccsR_pos = new CCSMatrix(R_pos);

      tran_pos = new double[3][];
      for (int i = 0; i < 3; i++)
        tran_pos[i] = new double[seg.Segments.Length * 4];

      R_lap = BuildMatrixR_lap();
      ccsR_lap = new CCSMatrix(R_lap);

      tran_lap = new double[3][];
      for (int i = 0; i < 3; i++)
        tran_lap[i] = new double[seg.Segments.Length * 3];

      AR_pos = BuildMatrixAR_pos(A, R_pos);
      ccsAR_pos = new CCSMatrix(AR_pos);

      RATb = new double[AR_pos.ColumnSize];

      // The reduced normal matrix (A R_pos)^T (A R_pos) has four unknowns per segment and per
      // coordinate, and it is factored once here.
      reducedSolver = Factorization(MultiplyATA(ccsAR_pos));
      if (reducedSolver == null) throw new Exception();
      
      Program.PrintText("...Done");
    }

    ~GeneralReducedDeformer()
    {
      Dispose();
    }



    /// <summary>
    /// Row i expresses face i's dual point v as fx*v0 + fy*v1 + (1-fx-fy)*v2 + fz*n, with n the
    /// unit normal of the neighbours' dual triangle. Each dual point is written as one third of its
    /// face's three vertices. For factor (0.2, 0.3, h) the neighbour weights are -0.2/3, -0.3/3 and
    /// -0.5/3 against +1/3 on face i's own vertices, so every row sums to zero and A*positions
    /// gives h*n. AddValueTo accumulates when faces share vertices.
    /// </summary>
    private SparseMatrix BuildMatrixDL() //dual difference operator
    {
      int n = mesh.VertexCount;
      int m = mesh.FaceCount;
      SparseMatrix mat = new SparseMatrix(m, n);

      for (int i = 0; i < m; i++)
      {
        int t0 = mesh.AdjFF[i][0];
        int t1 = mesh.AdjFF[i][1];
        int t2 = mesh.AdjFF[i][2];

        Vector3d v = mesh.ComputeDualPosition(i);
        Vector3d v0 = mesh.ComputeDualPosition(t0);
        Vector3d v1 = mesh.ComputeDualPosition(t1);
        Vector3d v2 = mesh.ComputeDualPosition(t2);

        Vector3d _v = v - v2;
        Vector3d _v0 = v0 - v2;
        Vector3d _v1 = v1 - v2;
        Vector3d normal_factor = (_v0.Cross(_v1)).Normalize();

        Matrix3d q = new Matrix3d(_v0, _v1, normal_factor);

        Vector3d factor = (q.Inverse()) * _v;

        double value = 1.0 / 3.0;
        for (int j = 0, k = i * 3; j < 3; j++)
        {
          mat.AddValueTo(i, mesh.FaceIndex[k++], value);
        }

        value = factor.x / 3;
        for (int j = 0, k = t0 * 3; j < 3; j++)
        {
          mat.AddValueTo(i, mesh.FaceIndex[k++], -value);
        }

        value = factor.y / 3;
        for (int j = 0, k = t1 * 3; j < 3; j++)
        {
          mat.AddValueTo(i, mesh.FaceIndex[k++], -value);
        }

        value = (1 - factor.x - factor.y) / 3;
        for (int j = 0, k = t2 * 3; j < 3; j++)
        {
          mat.AddValueTo(i, mesh.FaceIndex[k++], -value);
        }

        h[i] = factor.z;
      }
      mat.SortElement();
      return mat;
    }

    /// <summary>
    /// Appends one row per flagged vertex, in vertex order, with the single entry
    /// handleConstraintScale in that vertex's column. Move relies on this order.
    /// </summary>
    private void AddHandleConstraint(SparseMatrix A)
    {
      for (int i = 0; i < mesh.VertexCount; i++)
      {
        if (mesh.Flag[i] != 0)
        {
          A.AddRow();
          A.AddElement(A.RowSize - 1, i, handleConstraintScale);
        }
      }
      A.SortElement();
    }

    /// <summary>
    /// Returns only the lower triangle (row &gt;= column) of A^T A in CCS form, the part the
    /// Cholesky factorization is given.
    /// </summary>
    private CCSMatrix MultiplyATA(CCSMatrix A)
    {
      int[] lastIndex = new int[A.RowSize];
      int[] nextIndex = new int[A.NumNonZero];
      int[] columnIndex = new int[A.NumNonZero];
      // -1 marks "no earlier entry in this row" in lastIndex and "end of chain" in nextIndex.
      for (int i = 0; i < lastIndex.Length; i++)
      {
        lastIndex[i] = -1;
      }
      for (int i = 0; i < nextIndex.Length; i++)
      {
        nextIndex[i] = -1;
      }

      int k;
      // First pass links each nonzero to the next nonzero of the same row in a later column, and
      // records the column of every nonzero.
      for (int i = 0; i < A.ColumnSize; i++)
      {
        for (int j = A.ColIndex[i]; j < A.ColIndex[i + 1]; j++)
        {
          k = A.RowIndex[j];
          if (lastIndex[k] != -1)//add
          {
            nextIndex[lastIndex[k]] = j;
          }
          lastIndex[k] = j;
          columnIndex[j] = i;
        }
      }
      lastIndex = null;

      CCSMatrix ATA = new CCSMatrix(A.ColumnSize, A.ColumnSize);
      Set<int> relativeColumn = new Set<int>();
      double[] value = new double[A.ColumnSize];
      List<int> rowIndex = new List<int>();
      List<double> values = new List<double>();

      for (int i = 0; i < A.ColumnSize; i++) value[i] = 0;

      // For column i, each entry A[r,i] walks its row chain forward from itself, adding
      // A[r,i]*A[r,c] into value[c] for columns c >= i. For example, if row 2 holds columns i and
      // i+3, value[i] gains A[2,i]^2 and value[i+3] gains A[2,i]*A[2,i+3].
      for (int i = 0; i < A.ColumnSize; i++)
      {
        for (int j = A.ColIndex[i]; j < A.ColIndex[i + 1]; j++)
        {
          int index = A.RowIndex[j];
          double factor = A.Values[j];

          int temp = j;
          while (true)
          {
            int virtualColumn = columnIndex[temp];
            relativeColumn.Add(virtualColumn);
            value[virtualColumn] += factor * A.Values[temp];

            if (nextIndex[temp] == -1) break;
            temp = nextIndex[temp];
          }
        }

        // Row indices of a CCS column must be ascending, hence the sort of the touched rows.
        int[] temp_index = relativeColumn.ToArray();
        Array.Sort(temp_index);

        int num = 0;
        foreach (int r in temp_index)
        {
          // Sums that cancel to exactly zero are not stored, and each stored slot is reset so
          // value is all zero for the next column.
          if (value[r] != 0)
          {
            rowIndex.Add(r);
            values.Add(value[r]);
            value[r] = 0;
            num++;
          }
        }
        ATA.ColIndex[i + 1] = ATA.ColIndex[i] + num;

        relativeColumn.Clear();
      }

      ATA.RowIndex = rowIndex.ToArray(); rowIndex = null;
      ATA.Values = values.ToArray(); values = null;

      return ATA;
    }

    [DllImport("taucs.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
    private unsafe static extern void* CreaterCholeskySolver(
      int n, int nnz, int* rowIndex, int* colIndex, double* value);

    [DllImport("taucs.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
    private unsafe static extern int Solve(
      void* solver, double* x, double* b);

    [DllImport("taucs.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
    private unsafe static extern double SolveEx(
      void* solver, double* x, int xIndex, double* b, int bIndex);

    [DllImport("taucs.dll", CharSet = CharSet.Ansi, ExactSpelling = false)]
    private unsafe static extern int FreeSolver(
      void* sp);

    /// <summary>
    /// The three CCS arrays are pinned only for the duration of the native call, which returns a
    /// factorization handle or null.
    /// </summary>
    private unsafe void* Factorization(CCSMatrix C)
    {
      fixed (int* rowIndex = C.RowIndex)
      {
        fixed (int* colIndex = C.ColIndex)
        {
          fixed (double* val = C.Values)
          {
            return CreaterCholeskySolver(C.ColumnSize, C.NumNonZero, rowIndex, colIndex, val);
          }
        }
      }
    }

    /// <summary>
    /// Row i places vertex i's rest (x, y, z, 1) in its segment's four columns, so R_pos*tran
    /// applies one affine row per segment. With segment index 2 and tran[4..7] = (1, 0, 0, 0.5), x'
    /// = x + 0.5.
    /// </summary>
    private SparseMatrix BuildMatrixR_pos() //position reduced matrix
    {
      int n = mesh.VertexCount;
      int m = mesh.FaceCount;
      int s = seg.Segments.Length * 4;

      SparseMatrix R = new SparseMatrix(n, s);

      for (int i = 0, j = 0; i < n; i++, j += 3)
      {
        Vector3d v = new Vector3d(mesh.VertexPos, j);

        // Segment indices are 1-based, and segment s owns columns 4(s-1) to 4(s-1)+3.
        int k = (seg.SegmentIndex[i] - 1) * 4;
        R.AddElement(i, k, v.x);
        R.AddElement(i, k + 1, v.y);
        R.AddElement(i, k + 2, v.z);
        R.AddElement(i, k + 3, 1);
      }

      R.SortElement();
      return R;
    }

    /// <summary>
    /// Each face splits its rest offset vector old_b into thirds, one per vertex, and routes each
    /// third to that vertex's segment's three columns. R_lap*tran_lap[c] then sums row c of each
    /// segment's 3x3 map applied to those thirds. When all three vertices share a segment, the face
    /// receives the full rest vector under one map.
    /// </summary>
    private SparseMatrix BuildMatrixR_lap() //laplacian reduced matrix
    {
      int n = mesh.VertexCount;
      int m = mesh.FaceCount;
      int s = seg.Segments.Length * 3;

      SparseMatrix R = new SparseMatrix(m, s);

      for (int i = 0, j = 0; i < m; i++, j += 3)
      {
        int t0 = mesh.FaceIndex[j];
        int t1 = mesh.FaceIndex[j + 1];
        int t2 = mesh.FaceIndex[j + 2];

        int _j0 = (seg.SegmentIndex[t0] - 1) * 3;
        int _j1 = (seg.SegmentIndex[t1] - 1) * 3;
        int _j2 = (seg.SegmentIndex[t2] - 1) * 3;

        double v0 = old_b[0][i] / 3;
        double v1 = old_b[1][i] / 3;
        double v2 = old_b[2][i] / 3;

        // The first vertex creates the entries and the next two add to them, so vertices in the
        // same segment accumulate rather than duplicate.
        R.AddElement(i, _j0, v0); R.AddElement(i, _j0 + 1, v1); R.AddElement(i, _j0 + 2, v2);
        R.AddValueTo(i, _j1, v0); R.AddValueTo(i, _j1 + 1, v1); R.AddValueTo(i, _j1 + 2, v2);
        R.AddValueTo(i, _j2, v0); R.AddValueTo(i, _j2 + 1, v1); R.AddValueTo(i, _j2 + 2, v2);
      }

      R.SortElement();
      return R;
    }

    private SparseMatrix BuildMatrixAR_pos(SparseMatrix A, SparseMatrix R_pos)
    {
      int n = mesh.VertexCount;
      int m = mesh.FaceCount;

      SparseMatrix AR = new SparseMatrix(A.RowSize, R_pos.ColumnSize);

      // Each entry of A*R_pos is the dot product of A's row i with an R_pos column, restricted to
      // columns of segments that the row touches. A face row touches up to nine vertices and a
      // handle row one.
      for (int i = 0; i < A.RowSize; i++)
      {
        Set<int> set = new Set<int>(4);

        List<SparseMatrix.Element> v = A.Rows[i];
        foreach (SparseMatrix.Element element in v) set.Add(seg.SegmentIndex[element.j] - 1);
        
        foreach (int j in set)
        {
          for (int k = 0; k < 4; k++)
          {
            int index = j * 4 + k;
            List<SparseMatrix.Element> vc = R_pos.Columns[index];
            int l = 0, r = 0;
            double value = 0;
            bool flag = false;
            // Sorted merge of two lists keyed by vertex index; it depends on SortElement having
            // ordered A's rows and R_pos's columns.
            while (l < v.Count && r < vc.Count)
            {
              SparseMatrix.Element l_element = v[l];
              SparseMatrix.Element r_element = vc[r];
              
              if (l_element.j < r_element.i) { l++; }
              else if (l_element.j > r_element.i) { r++; }
              else
              {
                value += l_element.value * r_element.value;
                l++; r++; flag = true;
              }
            }
            // Entries are stored only where the two sparsity patterns meet, even if the product
            // sums to zero.
            if (flag) AR.AddElement(i, index, value);
          }
        }
      }

      AR.SortElement();
      return AR;
    }

    /// <summary>
    /// Sets each face target to h[f] times the unit normal of its neighbours' current dual
    /// triangle, keeping the rest offset length but following rotation. Handle rows of b are left
    /// unchanged.
    /// </summary>
    private unsafe void Update_Standard()
    {
      int m = mesh.FaceCount;
      for (int f = 0; f < m; f++)
      {
        int t0 = mesh.AdjFF[f][0];
        int t1 = mesh.AdjFF[f][1];
        int t2 = mesh.AdjFF[f][2];

        Vector3d dual_v0 = new Vector3d(mesh.DualVertexPos, t0 * 3);
        Vector3d dual_v1 = new Vector3d(mesh.DualVertexPos, t1 * 3);
        Vector3d dual_v2 = new Vector3d(mesh.DualVertexPos, t2 * 3);

        Vector3d normal = (dual_v0 - dual_v2).Cross(dual_v1 - dual_v2).Normalize() * h[f];
        
        b[0][f] = normal.x;
        b[1][f] = normal.y;
        b[2][f] = normal.z;
      }
    }

    /// <summary>
    /// For each segment, fits the linear map q that best sends rest vertex normals to current ones,
    /// q = (sum n2 n1^T)(sum n1 n1^T)^-1. It then passes q through OrthogonalFactor and stores row
    /// c of q at tran_lap[c][3s..3s+2].
    /// </summary>
    private unsafe void Update_Reduced()
    {
      int j = 0;
      for (int i = 0; i < seg.Segments.Length; i++)
      {
        List<int> seg_i = seg.Segments[i];

        Matrix3d A1 = new Matrix3d();
        Matrix3d A2 = new Matrix3d();

        foreach (int p in seg_i)
        {
          int _p = p * 3;
          Vector3d n1 = new Vector3d(old_normal, _p);
          Vector3d n2 = new Vector3d(mesh.VertexNormal, _p);
          A1 += n1.OuterCross(n1);
          A2 += n2.OuterCross(n1);
        }

        Matrix3d q = A2 * A1.Inverse();
        q = q.OrthogonalFactor(1E-4);
        tran_lap[0][j] = q[0, 0];
        tran_lap[0][j + 1] = q[0, 1];
        tran_lap[0][j + 2] = q[0, 2];

        tran_lap[1][j] = q[1, 0];
        tran_lap[1][j + 1] = q[1, 1];
        tran_lap[1][j + 2] = q[1, 2];

        tran_lap[2][j] = q[2, 0];
        tran_lap[2][j + 1] = q[2, 1];
        tran_lap[2][j + 2] = q[2, 2];

        j += 3;
      }
    }

    /// <summary>
    /// Solves A^T A x = A^T b per coordinate with the prefactored solver. Handle rows are not
    /// refreshed here; they hold whatever the constructor or the last Move stored.
    /// </summary>
    private unsafe void Deform_Standard()
    {
      int n = mesh.VertexCount;
      for (int i = 0; i < 3; i++)
      {
        ccsA.PreMultiply(b[i], ATb);

        fixed (double* _x = x, _ATb = ATb)
        {
          Solve(solver, _x, _ATb);
        }

        // Handle vertices keep their positions; only unflagged vertices receive the solution.
        for (int j = 0, k = i; j < n; j++, k += 3)
        {
          if (mesh.Flag[j] == 0)
          {
            mesh.VertexPos[k] = x[j];
          }
        }
      }
      // Dual points and normals are recomputed because the next Update reads DualVertexPos or
      // VertexNormal.
      mesh.ComputeDualPosition();
      mesh.ComputeFaceNormal();
      mesh.ComputeVertexNormal();
    }

    /// <summary>
    /// Per coordinate, it builds the face targets from the segment rotations, refreshes the handle
    /// rows, then solves the reduced normal equations for the 4k affine coefficients. The solution
    /// is mapped back to vertex positions through R_pos.
    /// </summary>
    private unsafe void Deform_Reduced()
    {
      int n = mesh.VertexCount;
      double[] tran = new double[seg.Segments.Length * 4];
      for (int i = 0; i < 3; i++)
      {
        ccsR_lap.Multiply(tran_lap[i], b[i]);//b = R_lap * tran_lap[i]
        // R_lap has only m rows, so the handle entries after the face targets are written by Move.
        Move();
        ccsAR_pos.PreMultiply(b[i], RATb);

        fixed (double* _tran = tran, _RATb = RATb)
        {
          Solve(reducedSolver, _tran, _RATb);
        }

        ccsR_pos.Multiply(tran, x);

        for (int j = 0, k = i; j < n; j++, k += 3)
        {
          if (mesh.Flag[j] == 0)
          {
            mesh.VertexPos[k] = x[j];
          }
        }
      }
      mesh.ComputeDualPosition();
      mesh.ComputeFaceNormal();
      mesh.ComputeVertexNormal();
    }

    /// <summary>
    /// Draws every vertex as a point, coloured by its segment with six colours cycling in segment
    /// order. The position array is pinned while glArrayElement reads it.
    /// </summary>
    private unsafe void DrawSegmentation()
    {
      OpenGL.glPointSize(4);
      OpenGL.glEnableClientState(OpenGL.GL_VERTEX_ARRAY);
      fixed (double* vertices = mesh.VertexPos)
      {
        OpenGL.glVertexPointer(3, OpenGL.GL_DOUBLE, 0, vertices);

        OpenGL.glBegin(OpenGL.GL_POINTS);
        int j = 0;
        foreach (List<int> list in seg.Segments)
        {
          switch (j % 6)
          {
            case 0:
              OpenGL.glColor3f(1, 1, 0); break;
            case 1:
              OpenGL.glColor3f(1, 0, 0); break;
            case 2:
              OpenGL.glColor3f(0, 1, 0); break;
            case 3:
              OpenGL.glColor3f(0, 0, 1); break;
            case 4:
              OpenGL.glColor3f(0, 1, 1); break;
            case 5:
              OpenGL.glColor3f(1, 0, 1); break;
          }
          j++;

          foreach (int i in list)
          {
            OpenGL.glArrayElement(i);
          }
        }
        OpenGL.glEnd();
      }
      OpenGL.glDisableClientState(OpenGL.GL_VERTEX_ARRAY);
    }


    public void Deform()
    {
      switch (deformMethod)
      {
        case EnumDeformMethod.Standard: Deform_Standard(); break;
        case EnumDeformMethod.Reduced: Deform_Reduced(); break;
        default: break;
      }
    }

    public void Update()
    {
      switch (deformMethod)
      {
        case EnumDeformMethod.Standard: Update_Standard(); break;
        case EnumDeformMethod.Reduced: Update_Reduced(); break;
        default: break;
      }
    }

    
    public void Display()
    {
      DrawSegmentation();
    }

    /// <summary>
    /// Walks vertices in the same order AddHandleConstraint used, so the t-th flagged vertex fills
    /// b[c][m + t] with 100 times its coordinate.
    /// </summary>
    public void Move()
    {
      int m = mesh.FaceCount;
      for (int j = 0, k = 0; j < mesh.VertexCount; j++, k += 3)
      {
        if (mesh.Flag[j] != 0)
        {
          b[0][m] = mesh.VertexPos[k] * handleConstraintScale;
          b[1][m] = mesh.VertexPos[k + 1] * handleConstraintScale;
          b[2][m++] = mesh.VertexPos[k + 2] * handleConstraintScale;
        }
      }
    }


    public void MouseDown()
    {

    }

    public void MouseUp()
    {

    }

    /// <summary>
    /// Frees each native solver once and nulls its handle, so a later call, including one from the
    /// finalizer, does nothing.
    /// </summary>
    public unsafe void Dispose()
    {
      if (solver != null)
      {
        FreeSolver(solver);
        solver = null;
      }
      if (reducedSolver != null)
      {
        FreeSolver(reducedSolver);
        reducedSolver = null;
      }
    }
  }
}
