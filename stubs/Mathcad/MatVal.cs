// Stands in for the host program's runtime (namespace Mcd): its array value, column-major,
// whose elements are numbers or, in a nested array, other objects (arrays, strings).
using System.Collections;

namespace Mcd
{
    public struct MatData
    {
        public int m_rows;
        public int m_cols;
    }

    public class MatVal
    {
        public MatData Data;
        public double[] m_rarr;
        public double[] m_iarr;
        public Hashtable m_parr;

        public MatVal(int rows, int cols)
            : this(new double[rows * cols], null, rows, cols, rows, new Hashtable())
        {
        }

        public MatVal(double[] re, double[] im, int rows, int cols, int ld)
            : this(re, im, rows, cols, ld, null)
        {
        }

        public MatVal(double[] re, double[] im, int rows, int cols, int ld, Hashtable table)
        {
            Data.m_rows = rows;
            Data.m_cols = cols;
            m_rarr = Compact(re, rows, cols, ld);
            m_iarr = im == null ? null : Compact(im, rows, cols, ld);
            m_parr = table;
        }

        private static double[] Compact(double[] values, int rows, int cols, int ld)
        {
            if (ld == rows)
            {
                return values;
            }
            double[] compacted = new double[rows * cols];
            for (int col = 0; col < cols; col++)
            {
                System.Array.Copy(values, col * ld, compacted, col * rows, rows);
            }
            return compacted;
        }

        public bool HasPtrs
        {
            get { return m_parr != null && m_parr.Count != 0; }
        }

        public bool HasImag
        {
            get { return m_iarr != null; }
        }

        public int Rows
        {
            get { return Data.m_rows; }
        }

        public int Cols
        {
            get { return Data.m_cols; }
        }

        public object GetElement(int row, int col)
        {
            int index = col * Data.m_rows + row;
            if (m_parr != null && m_parr.ContainsKey(index))
            {
                return m_parr[index];
            }
            return new NumVal(m_rarr[index], m_iarr == null ? 0.0 : m_iarr[index]);
        }

        public void SetElement(int row, int col, object value)
        {
            int index = col * Data.m_rows + row;
            NumVal number = value as NumVal;
            if (number == null)
            {
                m_rarr[index] = 0.0;
                m_parr = m_parr ?? new Hashtable();
                m_parr[index] = value;
                return;
            }
            m_parr?.Remove(index);
            m_rarr[index] = number.Data.rp;
            if (number.Data.ip != 0.0 && m_iarr == null)
            {
                m_iarr = new double[m_rarr.Length];
            }
            if (m_iarr != null)
            {
                m_iarr[index] = number.Data.ip;
            }
        }

        public object mcd_get_2(uint row, uint col)
        {
            return GetElement((int)row, (int)col);
        }

        public double get_real(int row, int col)
        {
            return m_rarr[col * Data.m_rows + row];
        }

        public double get_imag(int row, int col)
        {
            return m_iarr == null ? 0.0 : m_iarr[col * Data.m_rows + row];
        }

        public double[] PackReal()
        {
            return (double[])m_rarr.Clone();
        }

        public double[] PackImag()
        {
            return m_iarr == null ? new double[m_rarr.Length] : (double[])m_iarr.Clone();
        }
    }
}
