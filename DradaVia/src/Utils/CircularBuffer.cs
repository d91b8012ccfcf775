using System.Text;

namespace DradaVia.Utils
{
    /// <summary>
    /// Holds the last Capacity values pushed. Index 0 is the oldest value held.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] m_items;
        private int m_start;

        public CircularBuffer(int capacity)
        {
            m_items = new T[capacity];
        }

        public int Count { get; private set; }

        public bool IsFull => Count == m_items.Length;

        public T this[int index] => m_items[(m_start + index) % m_items.Length];

        public void Push(T value)
        {
            if (IsFull)
            {
                m_items[m_start] = value;
                m_start = (m_start + 1) % m_items.Length;
            }
            else
            {
                m_items[(m_start + Count) % m_items.Length] = value;
                Count++;
            }
        }

        /// <summary>
        /// The values held, bitWidth to a line, oldest first.
        /// </summary>
        public string DebugString(int bitWidth)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Count; i++)
            {
                sb.Append(this[i]).Append(i % bitWidth == bitWidth - 1 ? "\n" : " ");
            }
            return sb.ToString();
        }
    }
}
