using System;
using System.Collections.Generic;

namespace IsolineEditing
{
    /// <summary>
    /// Splits the vertices by a harmonic field: those between two consecutive isovalues k/n and
    /// (k+1)/n (the levels of the field's n - 1 isolines) form one segment. Empty intervals are
    /// skipped, so the segments are numbered without gaps. SegmentIndex is 1-based: vertex v is in
    /// Segments[SegmentIndex[v] - 1].
    /// </summary>
    public class MeshSegmentation
    {
        public List<int>[] Segments;
        public int[] SegmentIndex;

        public MeshSegmentation(double[] field, int numberOfIsolines)
        {
            int[] interval = new int[field.Length];
            int[] number = new int[numberOfIsolines];
            for (int v = 0; v < field.Length; v++)
            {
                interval[v] = Math.Max(0, Math.Min(numberOfIsolines - 1, (int)Math.Floor(field[v] * numberOfIsolines)));
                number[interval[v]] = 1;
            }
            // number[k] becomes the 1-based segment number of interval k.
            int count = 0;
            for (int k = 0; k < numberOfIsolines; k++)
                if (number[k] != 0)
                    number[k] = ++count;

            Segments = new List<int>[count];
            for (int s = 0; s < count; s++)
                Segments[s] = new List<int>();
            SegmentIndex = new int[field.Length];
            for (int v = 0; v < field.Length; v++)
            {
                SegmentIndex[v] = number[interval[v]];
                Segments[SegmentIndex[v] - 1].Add(v);
            }
        }
    }
}
