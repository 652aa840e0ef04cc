/*
 * Turns per-vertex scalar rows read from a text stream into isolines on a triangle mesh and draws
 * them with OpenGL, together with anchor markers and a colour-mapped surface. LoadEigenFuncs must
 * run first; Process, KD and KSpectrum all index the loaded rows. Process runs ObtainIsocurves.
 * For every row except row 0, it cuts 49 evenly spaced levels: LocateIsolines finds the segment
 * each level leaves in each crossed face, Convert2Isolines groups those faces into connected
 * rings, and CalcIsolineRadius sizes each ring. The mesh's VertexPos array is shared state. KD
 * overwrites it with row values, and DisplayOriginalMesh swaps between the saved original and
 * mapped layouts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MyGeometry;
using CsGL.OpenGL;
using System.IO;

namespace IsolineEditing
{
    /// <summary>
    /// Holds one mesh, the rows loaded for it and every derived structure. isolines is indexed as
    /// [row][level][ring], and fullIsoList holds the same rings flattened, with ids numbered from
    /// 0.
    /// </summary>
    [TypeConverter(typeof(DeformerConverter))]
    public class Spectrum : IDisposable
    {        
        private bool showAnchors = true;
        private bool showGradient = true;

        private Mesh mesh = null;
        private int[] anchors = null;
        /// <summary>
        /// Three doubles per vertex, in the same order as mesh.VertexPos, read by DrawGradient as
        /// the GL colour array.
        /// </summary>
        private double[] displayClr = null;
        /// <summary>
        /// Positions as they were at construction, kept so DisplayOriginalMesh can restore them
        /// after KD has overwritten the mesh.
        /// </summary>
        private double[] originalPos = null;        
        /// <summary>
        /// Positions produced by the last KD mapping; assigned only by MappingGeometry2Kd and
        /// ReconstructGeometry2Kd.
        /// </summary>
        private double[] collapsePos = null;

        private int nspec = 0;
        /// <summary>
        /// spectrum[r][v] is the value of row r at vertex v; indexing by vertex assumes every row
        /// used has at least VertexCount entries.
        /// </summary>
        private double[][] spectrum = null;
        private double[] isovalue = null;
        private Isoline[][][] isolines = null;
        private List<Isoline> fullIsoList = null;

        private int kd = 0;
        private bool displayOriginalMesh = false;
        /// <summary>
        /// -1 means no row is chosen; Display draws isolines only when this is above 0.
        /// </summary>
        private int kSpectrum = -1;

        public Spectrum(Mesh m)
        {
            mesh = m;
            displayClr = new double[3 * m.VertexCount];
            // Cloned before any KD mapping can overwrite VertexPos in place.
            originalPos = mesh.VertexPos.Clone() as double[];
            for (int i = 0; i < m.VertexCount; i++)
            {
                // Every vertex starts with the same blue until KSpectrum assigns colours from a
                // row.
                displayClr[i * 3] = 16.0 / 255.0;
                displayClr[i * 3 + 1] = 160.0 / 255.0;
                displayClr[i * 3 + 2] = 1.0;
            }
        }

        #region Isocurve Calculation

        /// <summary>
        /// One face crossed by one level. e1 and e2 are edge codes: 0 is va→vb, 1 is vb→vc, 2 is
        /// vc→va. Each ratio is measured from the first vertex of its edge, and p→q is the segment
        /// the level leaves inside the face.
        /// </summary>
        private class FaceRecord : IComparable
        {
            public int index = 0;
            public int e1 = 0;
            public int e2 = 0;
            public int boundaryTag = 0;
            public double ratio1 = 0d;
            public double ratio2 = 0d;
            public Vector3d n1;
            public Vector3d n2;
            public Vector3d iso;
            public Vector3d p;
            public Vector3d q;
            public Vector3d op;
            public Vector3d oq;
            public bool flag = false;
            public bool start = false;
            
            public FaceRecord()
            {
                // -1 marks "no crossing yet"; LocateIsolines fills e1 before e2 by testing this.
                e1 = e2 = -1;
            }
            /// <summary>
            /// Used only as a search key for Array.BinarySearch, so only index matters and e1/e2
            /// stay 0.
            /// </summary>
            public FaceRecord(int index)
            {
                this.index = index;
            }

            #region IComparable Members
            public int CompareTo(object obj)
            {
                FaceRecord fr = obj as FaceRecord;
                // Orders by face index, which is what lets Convert2Isolines binary-search a
                // level's records.
                return this.index - fr.index;
            }
            #endregion
        }
        /// <summary>
        /// Splits [min, max] into steps parts and returns the steps-1 inner boundaries, leaving out
        /// both ends. Example: min 0, max 1, steps 50 gives step 0.02 and values 0.02 … 0.98. steps
        /// must be at least 1, since steps 0 asks for an array of length -1.
        /// </summary>
        private double[] AssignUniformIsovalues(double min, double max, int steps)
        {
            double[] isos = new double[steps - 1];
            double step = (max - min) / steps;
            for (int i = 0; i < steps - 1; i++)
            {
                isos[i] = step * (i + 1) + min;
            }
            return isos;
        }
        /// <summary>
        /// Locate faces which contribute to isoline
        /// </summary>
        private FaceRecord[][] LocateIsolines(double[] f, double[] isovalue)
        {
            // One array per level, each listing crossed faces in increasing face index because
            // faces are scanned in order.
            FaceRecord[][] records = new FaceRecord[isovalue.Length][];
            for (int i = 0; i < isovalue.Length; i++)
            {
                double freq = isovalue[i];
                List<FaceRecord> isoFaces = new List<FaceRecord>();
                int k = 0;
                int k3 = 0;
                while (k < mesh.FaceCount)
                {
                    #region Locate faces which contribute to isocurve

                    // Faces are stored as three consecutive vertex indices, so k3 always equals
                    // 3·k.
                    int va = mesh.FaceIndex[k3];
                    int vb = mesh.FaceIndex[k3 + 1];
                    int vc = mesh.FaceIndex[k3 + 2];
                    FaceRecord record = null;

                    // An edge counts as crossed when freq lies between its end values, ends
                    // included. Example: f[va] 0.2, f[vb] 0.6, freq 0.5 gives ratio 0.75, i.e. 75%
                    // of the way from va to vb.
                    if ((f[va] <= freq && f[vb] >= freq) || (f[vb] <= freq && f[va] >= freq))
                    {
                        if (record == null)
                        {
                            record = new FaceRecord();
                            record.index = k;
                        }
                        if (record.e1 == -1)
                        {
                            record.e1 = 0;
                            record.ratio1 = (freq - f[va]) / (f[vb] - f[va]);
                        }
                        else
                        {
                            record.e2 = 0;
                            record.ratio2 = (freq - f[va]) / (f[vb] - f[va]);
                        }
                    }
                    if ((f[vb] <= freq && f[vc] >= freq) || (f[vc] <= freq && f[vb] >= freq))
                    {
                        if (record == null)
                        {
                            record = new FaceRecord();
                            record.index = k;
                        }
                        if (record.e1 == -1)
                        {
                            record.e1 = 1;
                            record.ratio1 = (freq - f[vb]) / (f[vc] - f[vb]);
                        }
                        else
                        {
                            record.e2 = 1;
                            record.ratio2 = (freq - f[vb]) / (f[vc] - f[vb]);
                        }
                    }
                    // If all three edges pass (for instance when a vertex value equals freq
                    // exactly), this third match overwrites the e2 set by the second.
                    if ((f[vc] <= freq && f[va] >= freq) || (f[va] <= freq && f[vc] >= freq))
                    {
                        if (record == null)
                        {
                            record = new FaceRecord();
                            record.index = k;
                        }
                        if (record.e1 == -1)
                        {
                            record.e1 = 2;
                            record.ratio1 = (freq - f[vc]) / (f[va] - f[vc]);
                        }
                        else
                        {
                            record.e2 = 2;
                            record.ratio2 = (freq - f[vc]) / (f[va] - f[vc]);
                        }
                    }
                    #endregion

                    #region Normal Calculation
                    // Faces with only one matching edge are dropped; only faces holding a full
                    // segment are kept.
                    if (record != null && record.e1 != -1 && record.e2 != -1)
                    {                        
                        Vector3d pa = new Vector3d(mesh.VertexPos, va * 3);
                        Vector3d pb = new Vector3d(mesh.VertexPos, vb * 3);
                        Vector3d pc = new Vector3d(mesh.VertexPos, vc * 3);

                        // ta/tb/tc read the same current VertexPos as pa/pb/pc, so op/oq come out
                        // equal to p/q. Both use whatever layout the mesh holds when Process runs.
                        Vector3d ta = new Vector3d(mesh.VertexPos, va * 3);
                        Vector3d tb = new Vector3d(mesh.VertexPos, vb * 3);
                        Vector3d tc = new Vector3d(mesh.VertexPos, vc * 3);
                        Vector3d n, p, q, op, oq;
                        
                        Vector3d v1 = tb - ta;
                        Vector3d v2 = tc - ta;
                        // Unit face normal from (b−a)×(c−a), so its direction follows the face's
                        // vertex winding.
                        Vector3d normal = v1.Cross(v2);
                        n = normal.Normalize();

                        p = q = op = oq = default(Vector3d);

                        switch (record.e1)
                        {
                            case 0:
                                // Linear interpolation along edge a→b: ratio 0 gives a, ratio 1
                                // gives b.
                                op = pb * record.ratio1 + pa * (1d - record.ratio1);
                                p = tb * record.ratio1 + ta * (1d - record.ratio1);
                                break;
                            case 1:
                                op = pc * record.ratio1 + pb * (1d - record.ratio1);
                                p = tc * record.ratio1 + tb * (1d - record.ratio1);
                                break;
                            case 2:
                                op = pa * record.ratio1 + pc * (1d - record.ratio1);
                                p = ta * record.ratio1 + tc * (1d - record.ratio1);
                                break;
                        }

                        switch (record.e2)
                        {
                            case 0:
                                oq = pb * record.ratio2 + pa * (1d - record.ratio2);
                                q = tb * record.ratio2 + ta * (1d - record.ratio2);
                                break;
                            case 1:
                                oq = pc * record.ratio2 + pb * (1d - record.ratio2);
                                q = tc * record.ratio2 + tb * (1d - record.ratio2);
                                break;
                            case 2:
                                oq = pa * record.ratio2 + pc * (1d - record.ratio2);
                                q = ta * record.ratio2 + tc * (1d - record.ratio2);
                                break;
                        }
                        record.n1 = n;
                        record.p = p;
                        record.q = q;
                        record.op = op;
                        record.oq = oq;
                        record.iso = q - p;                        
                        // n2 lies in the face plane, perpendicular to the segment p→q.
                        record.n2 = n.Cross(record.iso).Normalize();

                        isoFaces.Add(record);
                    }
                    #endregion
                    k++;        
                    k3 += 3;
                }
                records[i] = isoFaces.ToArray();
            }
            return records;
        }

        /// <summary>
        /// One connected ring of crossed faces at a single level; radii is filled by
        /// CalcIsolineRadius and id by ObtainIsocurves.
        /// </summary>
        private class Isoline
        {
            public double radii = 0;
            public List<FaceRecord> faces = new List<FaceRecord>();
            public int id = -1;

            public Isoline(int id_)
            {
                this.id = id_;
            }
            public Isoline()
            {
            }
        }

        /// <summary>
        /// Splits each level's crossed faces into connected components by flood fill over
        /// mesh.AdjFF, making one Isoline per component. Levels with no crossed faces stay null in
        /// the result.
        /// </summary>
        private Isoline[][] Convert2Isolines(FaceRecord[][] records)
        {
            Isoline[][] lines = new Isoline[records.Length][];
            // Shared across levels and cleared at the start of each one.
            bool[] selectedFaces = new bool[mesh.FaceCount];
            for (int i = 0; i < records.Length; i++)
            {
                if (records[i].Length > 0)
                {
                    List<List<FaceRecord>> curs = new List<List<FaceRecord>>();

                    int seedCur = 0;
                    bool exit = false;

                    for (int i1 = 0; i1 < mesh.FaceCount; i1++)
                    {
                        selectedFaces[i1] = false;
                    }

                    int boundaryId = 0;
                    while (exit == false)
                    {
                        List<FaceRecord> curRecords = new List<FaceRecord>();
                        // The first seed is the level's first record; later seeds come from the
                        // rescan below.
                        FaceRecord iniRecord = records[i][seedCur];
                        int seed = iniRecord.index;
                        selectedFaces[seed] = true;
                        iniRecord.boundaryTag = boundaryId;
                        Stack<int> iterField = new Stack<int>();
                        iterField.Push(seed);
                        curRecords.Add(iniRecord);
                        while (0 < iterField.Count)
                        {
                            int bufIndex = iterField.Pop();
                            foreach (var index in mesh.AdjFF[bufIndex])
                            {
                                if (!selectedFaces[index])
                                {
                                    // The records are sorted by face index, so a binary search
                                    // tells whether a neighbouring face is crossed by this level.
                                    int temp = Array.BinarySearch(records[i], new FaceRecord(index));
                                    if (temp >= 0)
                                    {
                                        curRecords.Add(records[i][temp]);
                                        records[i][temp].boundaryTag = boundaryId;
                                        iterField.Push(index);
                                    }
                                    // Neighbours that are not crossed are marked too, so they are
                                    // never tested again. They are never pushed, so the fill stays
                                    // within crossed faces.
                                    selectedFaces[index] = true;
                                }
                            }
                        }
                        exit = true;
                        // Rescans the level's records for one not yet reached; it becomes the seed
                        // of the next component, and boundaryId numbers that component.
                        for (int i1 = 0; i1 < records[i].Length; i1++)
                        {
                            FaceRecord record = records[i][i1];
                            if (!selectedFaces[record.index])
                            {
                                seedCur = i1;
                                boundaryId++;
                                exit = false;
                                break;
                            }
                        }
                        curs.Add(curRecords);
                    }
                    int boundaryCount = curs.Count;
                    int k = 0;
                    lines[i] = new Isoline[boundaryCount];
                    foreach (var curRecord in curs)
                    {
                        lines[i][k] = new Isoline();
                        lines[i][k++].faces = curRecord;
                    }                    
                }
            }
            return lines;
        }
        /// <summary>
        /// Sums segment lengths into the ring's perimeter and stores the radius of a circle with
        /// that perimeter. Example: a perimeter of 6.283 gives radii ≈ 1.
        /// </summary>
        private void CalcIsolineRadius(Isoline[][] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] != null)
                {
                    for (int j = 0; j < lines[i].Length; j++)
                    {
                        double rad = 0d;
                        foreach (var face in lines[i][j].faces)
                        {
                            rad += face.iso.Length();
                        }
                        // Uses the length of p→q (the iso vector) for each face in the ring.
                        lines[i][j].radii = rad / (2 * Math.PI);
                    }
                }
            }
        }
        /// <summary>
        /// Compile isocurves
        /// </summary>
        private void ObtainIsocurves()
        {
            // The loop starts at 1, so row 0 gets no isolines and isolines[0] stays null.
            int n = nspec;
            int k = 0;
            isolines = new Isoline[n][][];

            fullIsoList = new List<Isoline>();

            for (int i = 1; i < n; i++)
            {
                double min = 0d;
                double max = 0d;
                FindMinMax(spectrum[i], ref min, ref max);
                // 50 steps give 49 levels per row; the isovalue field is overwritten on every
                // pass, so afterwards it holds the last row's levels.
                isovalue = AssignUniformIsovalues(min, max, 50);
                FaceRecord[][] records = LocateIsolines(spectrum[i], isovalue);
                Isoline[][] rings = Convert2Isolines(records);
                CalcIsolineRadius(rings);
                isolines[i] = rings;

                #region record isocurves

                for (int j = 0; j < rings.Length; j++)
                {
                    if (rings[j] != null)
                    {
                        for (int l = 0; l < rings[j].Length; l++)
                        {
                            // Ids continue across rows, so each ring in fullIsoList has a distinct
                            // id matching its position in the list.
                            rings[j][l].id = k++;
                            fullIsoList.Add(rings[j][l]);
                        }
                    }
                }

                #endregion
            }
        }

        public int KD
        {
            get { return kd; }
            // Any value above 0 remaps the mesh; 0 or below only stores the value.
            set 
            { 
                kd = value;
                if (kd > 0)
                {
                    MappingGeometry2Kd(kd);
                }
            }
        }
        /// <summary>
        /// Visualize first 3 bases of Kd in embedding space of original geometry
        /// </summary>
        private void MappingGeometry2Kd(int k)
        {
            // Rows 1 and 2 become x and y; row 3 becomes z when k > 2, otherwise z is 0. Example:
            // kd = 2 gives a flat layout. Needs at least 3 rows, or 4 when k > 2.
            int n = mesh.VertexCount;
            for (int i = 0; i < n; i++)
            {
                mesh.VertexPos[i * 3] = spectrum[1][i];
                mesh.VertexPos[i * 3 + 1] = spectrum[2][i];
                mesh.VertexPos[i * 3 + 2] = k > 2 ? spectrum[3][i] : 0.0;
            }

            // Saved so DisplayOriginalMesh(false) can bring this layout back.
            collapsePos = mesh.VertexPos.Clone() as double[];           

            // Normals are recomputed because the positions changed; lighting and the anchor
            // markers read them.
            mesh.ComputeFaceNormal();
            mesh.ComputeVertexNormal();

        }
        /// <summary>
        /// Reconstruct geometry(first k bases) in Kd
        /// </summary>
        private void ReconstructGeometry2Kd(int k)
        {
            int n = mesh.VertexCount;
            // S is n×k, and column i holds row i of spectrum, starting from row 0.
            MatrixNd S = new MatrixNd(n, k);
            for (int i = 0; i < k; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    S[j, i] = spectrum[i][j];
                }
            }            
            MatrixNd TS = S.Transpose();            
            MatrixNd X = new MatrixNd(n, 3);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    X[i, j] = originalPos[i * 3 + j];
                }
            }
            // Computes S·(Sᵀ·X), an n×3 matrix, where X holds the saved original positions; when
            // the k columns are orthonormal, this projects X onto their span.
            MatrixNd result = S.Mul(TS.Mul(X));

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    mesh.VertexPos[i * 3 + j] = result[i, j];
                }
            }
            collapsePos = mesh.VertexPos.Clone() as double[];
        }

        #endregion

        /// <summary>
        /// Main process of sampled data analysis
        /// </summary>
        public void Process()
        {            
            // Requires rows already loaded by LoadEigenFuncs and reads the current mesh positions.
            ObtainIsocurves();
        }
        public void Display()
        {
            // Draw order is anchors, then the coloured surface, then the chosen row's isolines.
            if (showAnchors)
            {
                DrawAnchors();
            }
            if (showGradient)
            {
                DrawGradient(); 
            }
            if (kSpectrum > 0)
            {
                DrawSpectrumIsolines(kSpectrum);
            }
        }
        /// <summary>
        /// Load file containing eigenvalues and eigenfunctions
        /// </summary>
        public void LoadEigenFuncs(StreamReader sr)
        {
            // Reads whitespace-separated lines. Only lines whose first token is "e" (in any case)
            // are used, and each becomes one row, in file order. All other lines are ignored.
            List<List<double>> lis = new List<List<double>>();
            char[] delimiterChars = { ' ', '\t' };
            string line = "";
            while (sr.Peek() > -1)
            {
                line = sr.ReadLine();
                string[] words = line.Split(delimiterChars);
                switch (words[0].ToLower())
                {
                    case "e":
                        var li = new List<double>();
                        for (int i = 1; i < words.Length; i++)
                        {
                            // Repeated spaces or tabs produce empty tokens, which are skipped.
                            // Double.Parse follows the current culture and throws on malformed
                            // numbers.
                            if (!words[i].Equals(""))
                                li.Add(Double.Parse(words[i]));
                        }
                        lis.Add(li);
                        break;
                }
            }
            int m = lis.Count;            
            // Replaces any previously loaded rows; isolines from an earlier Process are not
            // rebuilt here.
            spectrum = new double[m][];
            nspec = m;
            for (int i = 0; i < m; i++)
            {
                spectrum[i] = lis[i].ToArray();
            }            
        }
        public void ObtainAnchors(int[] acr)
        {
            // Keeps the caller's array itself, so later changes to it show up in DrawAnchors.
            anchors = acr;
        }
        
        public bool DisplayOriginalMesh
        {
            get { return displayOriginalMesh; }
            set 
            {
                // Each branch assigns a clone, so later edits to VertexPos leave the saved layouts
                // intact. Normals are then recomputed for the new positions.
                displayOriginalMesh = value;
                if (displayOriginalMesh)
                {
                    mesh.VertexPos = originalPos.Clone() as double[];
                }
                else
                {
                    mesh.VertexPos = collapsePos.Clone() as double[];
                }
                mesh.ComputeFaceNormal();
                mesh.ComputeVertexNormal();
            }
        }
        public bool ShowAnchors
        {
            get { return showAnchors; }
            set { showAnchors = value; }
        }
        public bool ShowGradient
        {
            get { return showGradient; }
            set { showGradient = value; }
        }
        public int KSpectrum
        {
            get { return kSpectrum; }
            set 
            { 
                kSpectrum = value;
                // Any index from 0 up recolours vertices from that row and must be below the
                // number of loaded rows; only values above 0 also draw isolines.
                if (kSpectrum >= 0)
                {
                    AssignVColorByGradient(spectrum[kSpectrum]);   
                }
            }
        }

        /// <summary>
        /// Show anchors in GL
        /// </summary>
        private void DrawAnchors()
        {
            if (anchors == null || anchors.Length <= 0)
            {
                return;
            }
            // Saves polygon mode and lighting so the sphere pass can change them freely.
            OpenGL.glPushAttrib(OpenGL.GL_POLYGON_BIT | OpenGL.GL_LIGHTING_BIT);            
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);

            //size of kernel
            GLUquadric quadric = GLU.gluNewQuadric();                 
            int index = 0;
            foreach (var vi in anchors)
            {
                Vector3d p = new Vector3d(mesh.VertexPos, 3 * vi);                
                // The anchor's position in the list picks its colour, so ColorMall needs at least
                // as many entries as there are anchors.
                var clr = Program.displayProperty.ColorMall[index++];
                OpenGL.glColor3ub(clr.R, clr.G, clr.B);                
                OpenGL.glPushMatrix();
                OpenGL.glTranslated(p.x, p.y, p.z);                
                GLU.gluSphere(quadric, 0.012, 20, 20);
                OpenGL.glPopMatrix();
            }
            GLU.gluDeleteQuadric(quadric);
            OpenGL.glPopAttrib();

            //normal of vertices of interest            
            int j = 0;
            // This pass runs after glPopAttrib, so it draws with the lighting state the caller
            // had.
            foreach (var vi in anchors)
            {
                Vector3d p = new Vector3d(mesh.VertexPos, 3 * vi);
                Vector3d normal = new Vector3d(mesh.VertexNormal, 3 * vi);
                // A short stick of length 0.10 along the vertex normal, with the anchor's list
                // position printed just beyond it, at 0.12.
                Vector3d extra = p + normal * 0.10;
                Vector3d text = p + normal * 0.12;
                string indexStr = j.ToString();
                ++j;
                
                OpenGL.glBegin(OpenGL.GL_LINES);
                OpenGL.glColor3f(0.0f, 0.4f, 0.6f);
                OpenGL.glVertex3d(p.x, p.y, p.z);
                OpenGL.glColor3f(1.0f, 0.8f, 0.8f);
                OpenGL.glVertex3d(extra.x, extra.y, extra.z);
                OpenGL.glEnd();

                OpenGL.glColor3f(0.0f, 0.4f, 0.6f);
                Program.Print3DText(text, indexStr);
            }
        }
        /// <summary>
        /// Draw isocurves of one spectrum (kSpec)
        /// </summary>
        private void DrawSpectrumIsolines(int kSpec)
        {
            // Null until Process has run.
            if (isolines == null)
                return;
            var level = isolines[kSpec];
            if (level != null)
            {
                for (int i = 0; i < level.Length; i++)
                {
                    if (level[i] != null)
                    {
                        for (int j = 0; j < level[i].Length; j++)
                        {
                            DrawIsoline(level[i][j]); 
                        }
                    }
                }
            }
        }
        private void DrawIsoline(Isoline line)
        {
            // Only enable and line state are pushed; polygon mode is not among the pushed bits, so
            // it is still GL_LINE when this method returns.
            OpenGL.glPushAttrib(OpenGL.GL_ENABLE_BIT | OpenGL.GL_LINE_BIT);
            OpenGL.glLineWidth(2.0f);            
            OpenGL.glEnable(OpenGL.GL_LINE_SMOOTH);
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glEnable(OpenGL.GL_NORMALIZE);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_LINE);
            OpenGL.glDisable(OpenGL.GL_POLYGON_OFFSET_FILL);
            OpenGL.glEnable(OpenGL.GL_CULL_FACE);

            OpenGL.glColor3f(0.9f, 0.0f, 0.0f);
            
            OpenGL.glBegin(OpenGL.GL_LINES);            
            // Each face record draws one segment p→q, lit with that face's normal.
            foreach (var cr in line.faces)
            {
                Vector3d p = cr.p;
                Vector3d q = cr.q;
                Vector3d n = cr.n1;
                OpenGL.glNormal3d(n.x, n.y, n.z);
                OpenGL.glVertex3d(p.x, p.y, p.z);
                OpenGL.glVertex3d(q.x, q.y, q.z);
            }
            OpenGL.glEnd();
            OpenGL.glPopAttrib();
            // Set explicitly after the pop, so these four states always end as offset-fill on,
            // culling on, lighting off and normalize off.
            OpenGL.glEnable(OpenGL.GL_POLYGON_OFFSET_FILL);
            OpenGL.glEnable(OpenGL.GL_CULL_FACE);
            OpenGL.glDisable(OpenGL.GL_LIGHTING);
            OpenGL.glDisable(OpenGL.GL_NORMALIZE);
        }
       
        /// <summary>
        /// Linear scan for extremes; an empty array returns double.MaxValue as min and
        /// double.MinValue as max.
        /// </summary>
        private void FindMinMax(double[] distri, ref double min, ref double max)
        {
            double minD = double.MaxValue;
            double maxD = double.MinValue;
            for (int i = 0; i < distri.Length; i++)
            {
                if (minD > distri[i])
                {
                    minD = distri[i];
                }
                if (maxD < distri[i])
                {
                    maxD = distri[i];
                }
            }
            min = minD;
            max = maxD;
        }
        /// <summary>
        /// Assign color for each vertex based on its gradient
        /// </summary>
        private void AssignVColorByGradient(double[] gradient)
        {
            double minD = double.MaxValue;
            double maxD = double.MinValue;
            FindMinMax(gradient, ref minD, ref maxD);

            // Splits the range into four equal bands. Example: min 0, max 1 gives boundaries 0.25,
            // 0.5 and 0.75.
            double mid = (minD + maxD) * 0.5;
            double lowerMid = (minD + mid) * 0.5;
            double upperMid = (mid + maxD) * 0.5;
            int i = 0;
            int j = 0;
            while (i < mesh.VertexCount)
            {
                double v = gradient[i];
                // Colour moves blue → cyan-grey → green → olive → red. With the example above, v=0
                // gives (0,0,1), 0.25 gives (0,0.5,0.5), 0.5 gives (0,1,0), 0.75 gives (0.5,0.5,0)
                // and 1 gives (1,0,0).
                if (v < lowerMid)
                {
                    double ratio = (v - minD) / (lowerMid - minD);
                    displayClr[j] = 0;
                    displayClr[j + 1] = ratio * 0.5;
                    displayClr[j + 2] = (2 - ratio) * 0.5;
                }
                else if (v < mid)
                {
                    double ratio = (v - lowerMid) / (mid - lowerMid);
                    displayClr[j] = 0;
                    displayClr[j + 1] = (1 + ratio) * 0.5;
                    displayClr[j + 2] = (1 - ratio) * 0.5;
                }
                else if (v < upperMid)
                {
                    double ratio = (v - mid) / (upperMid - mid);
                    displayClr[j] = (ratio) * 0.5;
                    displayClr[j + 1] = (2 - ratio) * 0.5;
                    displayClr[j + 2] = 0;
                }
                else
                {
                    double ratio = (v - upperMid) / (maxD - upperMid);
                    displayClr[j] = (1 + ratio) * 0.5;
                    displayClr[j + 1] = (1 - ratio) * 0.5;
                    displayClr[j + 2] = 0;
                }
                ++i;
                j += 3;
            }
        }
        /// <summary>
        /// Show gradient if gradient field is available
        /// </summary>
        private unsafe void DrawGradient()
        {
            OpenGL.glShadeModel(OpenGL.GL_SMOOTH);
            OpenGL.glPolygonMode(OpenGL.GL_FRONT_AND_BACK, OpenGL.GL_FILL);            
            OpenGL.glEnable(OpenGL.GL_LIGHTING);
            OpenGL.glEnable(OpenGL.GL_NORMALIZE);

            OpenGL.glEnableClientState(OpenGL.GL_VERTEX_ARRAY);
            OpenGL.glEnableClientState(OpenGL.GL_COLOR_ARRAY);
            OpenGL.glEnableClientState(OpenGL.GL_NORMAL_ARRAY);
            // The arrays are pinned only inside these blocks, so glDrawElements, which reads them,
            // must be called inside too.
            fixed (double* vp = mesh.VertexPos, cp = displayClr, vnp = mesh.VertexNormal)
            {
                fixed (int* fp = mesh.FaceIndex)
                {
                    OpenGL.glVertexPointer(3, OpenGL.GL_DOUBLE, 0, vp);
                    OpenGL.glColorPointer(3, OpenGL.GL_DOUBLE, 0, cp);
                    OpenGL.glNormalPointer(OpenGL.GL_DOUBLE, 0, vnp);            

                    // FaceIndex is read as unsigned ints, three per face.
                    OpenGL.glDrawElements(OpenGL.GL_TRIANGLES, mesh.FaceCount * 3, OpenGL.GL_UNSIGNED_INT, fp); 
                }
            }            
            // Client states are switched off so later immediate-mode drawing doesn't read these
            // pointers.
            OpenGL.glDisableClientState(OpenGL.GL_VERTEX_ARRAY);
            OpenGL.glDisableClientState(OpenGL.GL_COLOR_ARRAY);
            OpenGL.glDisableClientState(OpenGL.GL_NORMAL_ARRAY);

            OpenGL.glDisable(OpenGL.GL_LIGHTING);
        }

        #region IDisposable Members

        /// <summary>
        /// Resource release
        /// </summary>
        ~Spectrum()
        {
            Dispose();
        }

        public void Dispose()
        {            
        }

        #endregion        
    }
}
