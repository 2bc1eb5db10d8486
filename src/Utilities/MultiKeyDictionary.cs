using System;
using System.Collections.Generic;

namespace Solnevex.Utilities
{
    /// <summary>
    /// A dictionary whose values are stored under a primary key and may be found by a secondary
    /// key as well. Disposing it disposes no value; it only empties the dictionary.
    /// </summary>
    public class MultiKeyDictionary<K1, K2, V> : IDisposable
    {
        private Dictionary<K1, V> values = new Dictionary<K1, V>();
        private Dictionary<K2, K1> primaryKeys = new Dictionary<K2, K1>();

        public V this[K1 key]
        {
            get { return values[key]; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        public ICollection<V> Values
        {
            get { return values.Values; }
        }

        public void Add(K1 primaryKey, K2 secondaryKey, V value)
        {
            values.Add(primaryKey, value);
            primaryKeys.Add(secondaryKey, primaryKey);
        }

        public bool ContainsKey(K1 key)
        {
            return values.ContainsKey(key);
        }

        public bool ContainsKey(K2 key)
        {
            return primaryKeys.ContainsKey(key);
        }

        public K1 GetPrimaryKey(K2 key)
        {
            return primaryKeys[key];
        }

        public bool TryGetValue(K2 key, out V value)
        {
            K1 primaryKey;
            if (primaryKeys.TryGetValue(key, out primaryKey))
            {
                return values.TryGetValue(primaryKey, out value);
            }
            value = default(V);
            return false;
        }

        public void Dispose()
        {
            values.Clear();
            primaryKeys.Clear();
        }
    }
}
