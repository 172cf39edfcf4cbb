// Replacement for the maker's native library: min/max downsampling of streamed samples.
namespace Albeno.Net.Streaming
{
    public static class StreamDecoder
    {
        /// <summary>
        /// Writes the min and max of each block of blockSize samples, the earlier one first, and
        /// returns the number of values written. Point 0 of a block stands at its first sample,
        /// point 1 blockSize / 2 samples later; each offset is its value's sample index minus that.
        /// A partial block stays queued; queuedMinMaxOffset holds the min's index in its low and
        /// the max's index in its high 16 bits.
        /// </summary>
        public static int Downsample(double[] src, int srcIndex, double[] dst, short[] dstIndexOffsets, int dstIndex, ref int queueCount, ref double queuedMin, ref double queuedMax, ref uint queuedMinMaxOffset, int blockSize, int items)
        {
            var minIndex = (int) (queuedMinMaxOffset & 0xFFFF);
            var maxIndex = (int) (queuedMinMaxOffset >> 16);
            var written = 0;
            for (var i = srcIndex; i < srcIndex + items; i++)
            {
                var value = src[i];
                if (queueCount == 0 || value < queuedMin)
                {
                    queuedMin = value;
                    minIndex = queueCount;
                }

                if (queueCount == 0 || value > queuedMax)
                {
                    queuedMax = value;
                    maxIndex = queueCount;
                }

                if (++queueCount < blockSize)
                {
                    continue;
                }

                var minFirst = minIndex <= maxIndex;
                var at = dstIndex + written;
                dst[at] = minFirst ? queuedMin : queuedMax;
                dst[at + 1] = minFirst ? queuedMax : queuedMin;
                dstIndexOffsets[at] = (short) (minFirst ? minIndex : maxIndex);
                dstIndexOffsets[at + 1] = (short) ((minFirst ? maxIndex : minIndex) - blockSize / 2);
                written += 2;
                queueCount = 0;
            }

            queuedMinMaxOffset = (uint) minIndex | (uint) maxIndex << 16;
            return written;
        }
    }
}
