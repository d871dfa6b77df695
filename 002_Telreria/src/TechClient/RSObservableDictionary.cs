using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    /// <summary>
    /// Rows of an account grid keyed by their Id. Values is one observable collection for the
    /// life of the dictionary, so a grid bound to it follows every add, replace and removal.
    /// </summary>
    public class RSObservableDictionary<T> : IEnumerable<KeyValuePair<int, T>> where T : IdRow
    {
        private readonly Dictionary<int, T> rows = new Dictionary<int, T>();
        private readonly ObservableCollection<T> values = new ObservableCollection<T>();

        public RSObservableDictionary()
        {
            Values = new ReadOnlyObservableCollection<T>(values);
        }

        /// <summary>
        /// A later row with the Id of an earlier one replaces it.
        /// </summary>
        public RSObservableDictionary(IEnumerable<T> items) : this()
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public ReadOnlyObservableCollection<T> Values { get; }

        /// <summary>
        /// A copy, so rows can be removed while the keys are enumerated.
        /// </summary>
        public List<int> Keys => rows.Keys.ToList();

        public int Count => rows.Count;

        public bool IsEmpty => rows.Count == 0;

        public T this[int key]
        {
            get => rows[key];
            set
            {
                if (rows.TryGetValue(key, out var old))
                {
                    values[values.IndexOf(old)] = value;
                }
                else
                {
                    values.Add(value);
                }
                rows[key] = value;
            }
        }

        /// <summary>
        /// Adds the row under its Id, replacing a row already held under that Id.
        /// </summary>
        public void Add(T item)
        {
            this[item.Id] = item;
        }

        public bool TryGetValue(int key, [MaybeNullWhen(false)] out T value)
        {
            return rows.TryGetValue(key, out value);
        }

        public bool Remove(int key)
        {
            if (!rows.Remove(key, out var old))
            {
                return false;
            }
            values.Remove(old);
            return true;
        }

        public IEnumerator<KeyValuePair<int, T>> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
