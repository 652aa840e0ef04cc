using System;

namespace MyGeometry
{
    /// <summary>
    /// An element that a priority queue orders by CompareTo and finds again by PQIndex.
    /// </summary>
    public interface PriorityQueueElement : IComparable
    {
        int PQIndex { get; set; }
    }
}
