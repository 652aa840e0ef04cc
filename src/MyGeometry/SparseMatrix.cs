using System.Collections.Generic;

namespace MyGeometry
{
    /// <summary>
    /// A sparse matrix kept as lists of elements by row and by column; each element is in both.
    /// </summary>
    public class SparseMatrix
    {
        public class Element
        {
            public int i, j;
            public double value;

            public Element(int i, int j, double value)
            {
                this.i = i;
                this.j = j;
                this.value = value;
            }
        }

        private List<List<Element>> rows = new List<List<Element>>();
        private List<List<Element>> columns = new List<List<Element>>();

        public SparseMatrix(int rowSize, int columnSize)
        {
            for (int i = 0; i < rowSize; i++)
                rows.Add(new List<Element>());
            for (int j = 0; j < columnSize; j++)
                columns.Add(new List<Element>());
        }

        public int RowSize { get { return rows.Count; } }
        public int ColumnSize { get { return columns.Count; } }
        public List<List<Element>> Rows { get { return rows; } }
        public List<List<Element>> Columns { get { return columns; } }

        /// <summary>
        /// Appends an empty row.
        /// </summary>
        public void AddRow()
        {
            rows.Add(new List<Element>());
        }

        /// <summary>
        /// Appends an element without looking for one already at (i, j).
        /// </summary>
        public Element AddElement(int i, int j, double value)
        {
            Element e = new Element(i, j, value);
            rows[i].Add(e);
            columns[j].Add(e);
            return e;
        }

        /// <summary>
        /// The element at (i, j), or null.
        /// </summary>
        public Element FindElement(int i, int j)
        {
            foreach (Element e in rows[i])
                if (e.j == j)
                    return e;
            return null;
        }

        public void AddValueTo(int i, int j, double value)
        {
            Element e = FindElement(i, j);
            if (e == null)
                AddElement(i, j, value);
            else
                e.value += value;
        }

        public void SetValueTo(int i, int j, double value)
        {
            Element e = FindElement(i, j);
            if (e == null)
                AddElement(i, j, value);
            else
                e.value = value;
        }

        /// <summary>
        /// Sorts each row by column and each column by row.
        /// </summary>
        public void SortElement()
        {
            foreach (List<Element> row in rows)
                row.Sort((a, b) => a.j.CompareTo(b.j));
            foreach (List<Element> column in columns)
                column.Sort((a, b) => a.i.CompareTo(b.i));
        }

        /// <summary>
        /// Merges elements at the same position into one, summing their values. The rows have to
        /// be sorted first.
        /// </summary>
        public void UnifyMatrix()
        {
            foreach (List<Element> row in rows)
            {
                for (int k = row.Count - 1; k > 0; k--)
                {
                    if (row[k].j != row[k - 1].j)
                        continue;
                    row[k - 1].value += row[k].value;
                    columns[row[k].j].Remove(row[k]);
                    row.RemoveAt(k);
                }
            }
        }

        /// <summary>
        /// result = this * x.
        /// </summary>
        public void Multiply(double[] x, double[] result)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                double sum = 0;
                foreach (Element e in rows[i])
                    sum += e.value * x[e.j];
                result[i] = sum;
            }
        }
    }
}
