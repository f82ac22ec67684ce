// Stand-in for the maker's CS.Net helper library (the real one can't be had): collection helpers
// that the deployment code calls.
namespace System.Collections.Generic
{
    public static class _Collection
    {
        public static void AddIf<T>(this ICollection<T> collection, T item, Func<T, bool> condition)
        {
            if (condition(item))
            {
                collection.Add(item);
            }
        }

        /// <summary>Adds each pair, replacing the value of a key that is already there.</summary>
        public static void AddRange(this IDictionary<string, string> dictionary, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            foreach (var pair in pairs)
            {
                dictionary[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>A tree node: a value and its child nodes, enumerated in the order they were added.</summary>
    public class RecursiveCollection<T> : IEnumerable<RecursiveCollection<T>>
    {
        private readonly List<RecursiveCollection<T>> _Children = new List<RecursiveCollection<T>>();

        public RecursiveCollection() { }
        public RecursiveCollection(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public void Add(T value)
        {
            _Children.Add(new RecursiveCollection<T>(value));
        }

        public IEnumerator<RecursiveCollection<T>> GetEnumerator() => _Children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace System.Collections.ObjectModel
{
    using System.Collections.Generic;

    /// <summary>Enumerates over the list that a subclass keeps.</summary>
    public abstract class ListContainer<T> : IEnumerable<T>
    {
        protected abstract IList<T> ListItems { get; set; }

        public IEnumerator<T> GetEnumerator() => ListItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
