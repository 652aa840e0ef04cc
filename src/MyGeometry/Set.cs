using System.Collections;
using System.Collections.Generic;

namespace MyGeometry
{
    /// <summary>
    /// A set that enumerates its items in the order they were first added.
    /// </summary>
    public class Set<T> : IEnumerable<T>
    {
        private List<T> items;
        private HashSet<T> lookup = new HashSet<T>();

        public Set()
        {
            items = new List<T>();
        }

        public Set(int capacity)
        {
            items = new List<T>(capacity);
        }

        public int Count { get { return items.Count; } }

        /// <summary>
        /// Adds the item unless it is there already.
        /// </summary>
        public void Add(T item)
        {
            if (lookup.Add(item))
                items.Add(item);
        }

        public void Clear()
        {
            items.Clear();
            lookup.Clear();
        }

        public T[] ToArray()
        {
            return items.ToArray();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
