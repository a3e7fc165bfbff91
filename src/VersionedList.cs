using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// A workspace list whose Version moves on every change, so the screen copies it only when it
    /// changed. Every change swaps in a new array, so an enumeration in progress sees one state.
    /// </summary>
    internal sealed class VersionedList<T> : IEnumerable<T>
    {
        private static long LastVersion;

        private T[] Items = Array.Empty<T>();

        public long Version { get; private set; } = Interlocked.Increment(ref LastVersion);

        public int Count => Items.Length;

        public void Add(T item)
        {
            lock (this)
            {
                Items = Items.Concat(new[] { item }).ToArray();
                Version = Interlocked.Increment(ref LastVersion);
            }
        }

        /// <summary>
        /// Takes the new items only when they differ from the current ones, element by element.
        /// </summary>
        public void ReplaceWhenDifferent(IEnumerable<T> items)
        {
            var newItems = items.ToArray();
            lock (this)
            {
                if (!Items.SequenceEqual(newItems))
                {
                    Items = newItems;
                    Version = Interlocked.Increment(ref LastVersion);
                }
            }
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The screen's copy of a VersionedList at one version.
    /// </summary>
    internal sealed class VersionedReadOnlyList<T> : IReadOnlyList<T>
    {
        public static readonly VersionedReadOnlyList<T> Empty = new VersionedReadOnlyList<T>(0, Array.Empty<T>());

        private readonly T[] Items;

        public long Version { get; }

        public VersionedReadOnlyList(long version, T[] items)
        {
            Version = version;
            Items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public VersionedReadOnlyList(VersionedList<T> list)
        {
            lock (list)
            {
                Version = list.Version;
                Items = list.ToArray();
            }
        }

        public int Count => Items.Length;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
