// Stand-in for the maker's xEngine framework: SyncList<T>, a list whose members lock SyncRoot.
// Next() takes the first item out (the caller adds it back when done), so items are used in turn.
using System.Collections.Generic;

namespace xEngine.Framework
{
    public class SyncList<T> where T : class
    {
        private readonly List<T> m_items = new List<T>();

        public object SyncRoot { get; } = new object();

        public int Count { get { lock (SyncRoot) return m_items.Count; } }

        public T this[int index_] { get { lock (SyncRoot) return m_items[index_]; } }

        public void Add(T item_) { lock (SyncRoot) m_items.Add(item_); }

        public bool Remove(T item_) { lock (SyncRoot) return m_items.Remove(item_); }

        /// <summary>The first item, or null when the list is empty.</summary>
        public T Peek() { lock (SyncRoot) return m_items.Count > 0 ? m_items[0] : null; }

        /// <summary>Takes the first item out of the list and returns it; null when the list is empty.</summary>
        public T Next()
        {
            lock (SyncRoot)
            {
                if (m_items.Count == 0) return null;
                T item = m_items[0];
                m_items.RemoveAt(0);
                return item;
            }
        }
    }
}
