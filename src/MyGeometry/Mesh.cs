using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MyGeometry
{
    /// <summary>
    /// A triangle mesh: positions, normals and face centroids as 3 doubles per element, faces as
    /// 3 vertex indices, a flag per vertex (0 free, 1 handle or source, 2 fixed or sink) and the
    /// adjacency the tools walk.
    /// </summary>
    public class Mesh
    {
        private int vertexCount, faceCount;
        private double[] vertexPos, vertexNormal, faceNormal, dualVertexPos, originalPosition;
        private int[] faceIndex;
        private byte[] flag;
        private int[][] adjVV, adjVF, adjFF;

        /// <summary>
        /// Reads a Wavefront OBJ: "v x y z" and triangular "f a b c" lines (1-based, "a/b/c"
        /// forms accepted); other lines are skipped.
        /// </summary>
        public Mesh(StreamReader sr)
        {
            List<double> positions = new List<double>();
            List<int> faces = new List<int>();
            char[] delimiters = { ' ', '\t' };
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                string[] words = line.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 4)
                    continue;
                if (words[0] == "v")
                {
                    for (int i = 1; i < 4; i++)
                        positions.Add(double.Parse(words[i], CultureInfo.InvariantCulture));
                }
                else if (words[0] == "f")
                {
                    for (int i = 1; i < 4; i++)
                        faces.Add(int.Parse(words[i].Split('/')[0]) - 1);
                }
            }
            vertexPos = positions.ToArray();
            faceIndex = faces.ToArray();
            vertexCount = vertexPos.Length / 3;
            faceCount = faceIndex.Length / 3;
            originalPosition = (double[])vertexPos.Clone();
            flag = new byte[vertexCount];
            BuildAdjacency();
            ComputeNormals();
            ComputeDualPosition();
        }

        /// <summary>
        /// Writes the current positions and the faces as OBJ.
        /// </summary>
        public void Write(StreamWriter sw)
        {
            for (int i = 0; i < vertexCount * 3; i += 3)
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0:R} {1:R} {2:R}",
                    vertexPos[i], vertexPos[i + 1], vertexPos[i + 2]));
            for (int i = 0; i < faceCount * 3; i += 3)
                sw.WriteLine("f " + (faceIndex[i] + 1) + " " + (faceIndex[i + 1] + 1) + " " + (faceIndex[i + 2] + 1));
        }

        public int VertexCount { get { return vertexCount; } }
        public int FaceCount { get { return faceCount; } }
        public double[] VertexPos { get { return vertexPos; } set { vertexPos = value; } }
        public double[] VertexNormal { get { return vertexNormal; } set { vertexNormal = value; } }
        public double[] FaceNormal { get { return faceNormal; } set { faceNormal = value; } }
        public double[] DualVertexPos { get { return dualVertexPos; } }
        /// <summary>
        /// The positions as read.
        /// </summary>
        public double[] OriginalPosition { get { return originalPosition; } }
        public int[] FaceIndex { get { return faceIndex; } }
        public byte[] Flag { get { return flag; } }
        /// <summary>
        /// The vertices sharing an edge with each vertex.
        /// </summary>
        public int[][] AdjVV { get { return adjVV; } }
        /// <summary>
        /// The faces around each vertex.
        /// </summary>
        public int[][] AdjVF { get { return adjVF; } }
        /// <summary>
        /// The faces sharing an edge with each face: three on a closed mesh, fewer at a boundary.
        /// </summary>
        public int[][] AdjFF { get { return adjFF; } }

        private void BuildAdjacency()
        {
            List<int>[] vv = new List<int>[vertexCount];
            List<int>[] vf = new List<int>[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vv[i] = new List<int>();
                vf[i] = new List<int>();
            }
            Dictionary<long, List<int>> edgeFaces = new Dictionary<long, List<int>>();
            for (int f = 0; f < faceCount; f++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = faceIndex[f * 3 + k];
                    int b = faceIndex[f * 3 + (k + 1) % 3];
                    vf[a].Add(f);
                    if (!vv[a].Contains(b))
                        vv[a].Add(b);
                    if (!vv[b].Contains(a))
                        vv[b].Add(a);
                    long key = (long)Math.Min(a, b) * vertexCount + Math.Max(a, b);
                    if (!edgeFaces.ContainsKey(key))
                        edgeFaces[key] = new List<int>();
                    edgeFaces[key].Add(f);
                }
            }
            adjFF = new int[faceCount][];
            for (int f = 0; f < faceCount; f++)
            {
                List<int> ff = new List<int>();
                for (int k = 0; k < 3; k++)
                {
                    int a = faceIndex[f * 3 + k];
                    int b = faceIndex[f * 3 + (k + 1) % 3];
                    foreach (int g in edgeFaces[(long)Math.Min(a, b) * vertexCount + Math.Max(a, b)])
                        if (g != f && !ff.Contains(g))
                            ff.Add(g);
                }
                adjFF[f] = ff.ToArray();
            }
            adjVV = new int[vertexCount][];
            adjVF = new int[vertexCount][];
            for (int i = 0; i < vertexCount; i++)
            {
                adjVV[i] = vv[i].ToArray();
                adjVF[i] = vf[i].ToArray();
            }
        }

        public bool IsContainVertex(int f, int v)
        {
            return faceIndex[f * 3] == v || faceIndex[f * 3 + 1] == v || faceIndex[f * 3 + 2] == v;
        }

        public double ComputeFaceArea(int f)
        {
            Vector3d p0 = new Vector3d(vertexPos, faceIndex[f * 3] * 3);
            Vector3d p1 = new Vector3d(vertexPos, faceIndex[f * 3 + 1] * 3);
            Vector3d p2 = new Vector3d(vertexPos, faceIndex[f * 3 + 2] * 3);
            return (p1 - p0).Cross(p2 - p0).Length() / 2;
        }

        /// <summary>
        /// The centroid of face f.
        /// </summary>
        public Vector3d ComputeDualPosition(int f)
        {
            Vector3d p0 = new Vector3d(vertexPos, faceIndex[f * 3] * 3);
            Vector3d p1 = new Vector3d(vertexPos, faceIndex[f * 3 + 1] * 3);
            Vector3d p2 = new Vector3d(vertexPos, faceIndex[f * 3 + 2] * 3);
            return (p0 + p1 + p2) / 3;
        }

        /// <summary>
        /// Recomputes DualVertexPos, the face centroids.
        /// </summary>
        public void ComputeDualPosition()
        {
            dualVertexPos = new double[faceCount * 3];
            for (int f = 0; f < faceCount; f++)
                Store(dualVertexPos, f, ComputeDualPosition(f));
        }

        /// <summary>
        /// Unit normals of the faces from the current positions, by the winding of their vertices.
        /// </summary>
        public void ComputeFaceNormal()
        {
            faceNormal = new double[faceCount * 3];
            for (int f = 0; f < faceCount; f++)
            {
                Vector3d p0 = new Vector3d(vertexPos, faceIndex[f * 3] * 3);
                Vector3d p1 = new Vector3d(vertexPos, faceIndex[f * 3 + 1] * 3);
                Vector3d p2 = new Vector3d(vertexPos, faceIndex[f * 3 + 2] * 3);
                Store(faceNormal, f, (p1 - p0).Cross(p2 - p0).Normalize());
            }
        }

        /// <summary>
        /// Each vertex normal is the area-weighted mean of the current FaceNormal of its faces.
        /// </summary>
        public void ComputeVertexNormal()
        {
            vertexNormal = new double[vertexCount * 3];
            for (int v = 0; v < vertexCount; v++)
                Store(vertexNormal, v, AreaWeightedNormal(adjVF[v]));
        }

        public void ComputeNormals()
        {
            ComputeFaceNormal();
            ComputeVertexNormal();
        }

        /// <summary>
        /// Face normals as ComputeFaceNormal; each vertex normal is the area-weighted mean over
        /// the faces of its two-ring (the faces around the vertex and around its neighbours).
        /// </summary>
        public void ComputeNormals2Ring()
        {
            ComputeFaceNormal();
            vertexNormal = new double[vertexCount * 3];
            for (int v = 0; v < vertexCount; v++)
            {
                Set<int> faces = new Set<int>();
                foreach (int f in adjVF[v])
                    faces.Add(f);
                foreach (int u in adjVV[v])
                    foreach (int f in adjVF[u])
                        faces.Add(f);
                Store(vertexNormal, v, AreaWeightedNormal(faces));
            }
        }

        private Vector3d AreaWeightedNormal(IEnumerable<int> faces)
        {
            Vector3d sum = new Vector3d();
            foreach (int f in faces)
                sum += new Vector3d(faceNormal, f * 3) * ComputeFaceArea(f);
            return sum.Normalize();
        }

        private static void Store(double[] a, int index, Vector3d v)
        {
            a[index * 3] = v.x;
            a[index * 3 + 1] = v.y;
            a[index * 3 + 2] = v.z;
        }
    }
}
