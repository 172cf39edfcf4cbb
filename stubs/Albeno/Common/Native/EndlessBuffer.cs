// Replacement for the maker's native library: a buffer of the newest Capacity items, appended at Start + Count.
using System;

namespace Albeno.Common.Native
{
    public sealed class EndlessBuffer<T>
    {
        public EndlessBuffer(int capacity)
        {
            Capacity = capacity;
            // Twice the capacity, so the kept items have to be moved back only now and then.
            Buffer = new T[2 * capacity];
        }

        public T[] Buffer { get; }

        public int Start { get; set; }

        public int Count { get; set; }

        public int Capacity { get; }

        /// <summary>
        /// Makes room for n items at Start + Count, dropping the oldest beyond Capacity. The result
        /// depends only on Start, Count, n and Capacity, so equal buffers move alike.
        /// </summary>
        public void EnsureSpace(int n)
        {
            var excess = Math.Min(Count + n - Capacity, Count);
            if (excess > 0)
            {
                Start += excess;
                Count -= excess;
            }

            if (Start + Count + n > Buffer.Length)
            {
                Array.Copy(Buffer, Start, Buffer, 0, Count);
                Start = 0;
            }
        }
    }
}
