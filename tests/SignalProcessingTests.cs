/*
 * Tests the sample buffers and FFT helpers of the operation view. A ChannelBuffer is filled batch
 * by batch, and its level-2 detail buffer is checked against every sample added. Capacity
 * adjustment is checked on two cases. FFTSupport is checked on a 1 kHz sine of amplitude 3 sampled
 * at 100 kHz, both by direct export and through a background job. FFTSupport.Init runs once in the
 * static constructor, before any test here uses FFTSupport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDS.Views.Operation;
using Xunit;

namespace IDS.Tests
{
    public class SignalProcessingTests
    {
        /// <summary>
        /// Sample rate in Hz, so the 100,000-sample sines below last one second.
        /// </summary>
        private const int Fs = 100000;

        static SignalProcessingTests()
        {
            FFTSupport.Init();
        }

        private static double[] Sine(int count, double hz, double amplitude)
        {
            return Enumerable.Range(0, count).Select(i => amplitude * Math.Sin(2 * Math.PI * hz * i / Fs)).ToArray();
        }

        // As the network thread adds a batch.
        private static void Add(ChannelBuffer buffer, List<double> all, Random random, int count)
        {
            // Writes go straight after the stored data at Start + Count, so space must be ensured
            // first. Count grows only after all values are written, and then Added lets the buffer
            // take in the new samples.
            buffer.Lod0.EnsureSpace(count);
            for (var i = 0; i < count; i++)
            {
                all.Add(random.NextDouble());
                buffer.Lod0.Buffer[buffer.Lod0.Start + buffer.Lod0.Count + i] = all[all.Count - 1];
            }

            buffer.Lod0.Count += count;
            buffer.Added(count);
        }

        // Places each point as TimerTick does (the newest point one LOD step before now) and
        // checks that it lands on its own sample and that each pair is its block's min and max.
        private static void AssertLod2(ChannelBuffer buffer, List<double> all)
        {
            // At level 2 each block of 8 samples yields a pair of points placed one step of 4
            // samples apart, and the offsets move each point onto its own sample.
            var lod = buffer.CurrentLodBuffer;
            var offsets = buffer.LodBufferIndexOffsets.Buffer;
            Assert.True(lod.Count > 0);
            for (var i = 0; i < lod.Count; i++)
            {
                var p = lod.Start + i;
                // Point i starts (lod.Count − i) steps of 4 before the end and is then moved by
                // its offset. With 32 samples and 8 points, point 7 starts at 28 and point 6 at
                // 24.
                var sample = all.Count - (lod.Count - i) * 4 + offsets[p];
                Assert.Equal(all[sample], lod.Buffer[p]);
                if (i % 2 == 1)
                {
                    // An odd point closes a pair whose block starts one step before the odd
                    // point's own base. The pair therefore covers blockStart to blockStart + 7,
                    // and the even point must lie between blockStart and the odd point's sample.
                    var blockStart = all.Count - (lod.Count - i) * 4 - 4;
                    var block = all.Skip(blockStart).Take(8).ToList();
                    var previous = blockStart + offsets[p - 1];
                    Assert.InRange(previous, blockStart, sample);
                    Assert.InRange(sample, blockStart, blockStart + 7);
                    // The pair may hold min and max in either order, so its values are sorted
                    // before comparing.
                    Assert.Equal(new[] {block.Min(), block.Max()}, new[] {lod.Buffer[p - 1], lod.Buffer[p]}.OrderBy(x => x));
                }
            }
        }

        [Fact]
        public void ChannelBufferLodPlacesMinAndMaxAtTheirSamples()
        {
            var random = new Random(1);
            var all = new List<double>();
            var buffer = new ChannelBuffer(64);
            Add(buffer, all, random, 32);
            // The detail level is set only after 32 samples are stored, so it must be built from
            // data already in the buffer.
            buffer.SetLod(2);
            AssertLod2(buffer, all);

            // Partial blocks stay queued; many more batches wrap both buffers several times.
            for (var batch = 0; batch < 40; batch++)
            {
                Add(buffer, all, random, 12);
                // The total is 32 + 12k, a multiple of 8 only after an even number of batches. In
                // between, half a block is still queued and the placement check would not line up.
                if (all.Count % 8 == 0)
                {
                    AssertLod2(buffer, all);
                }
            }

            // The 40 batches add 480 samples, 512 in all, and the 64-sample buffer keeps only the
            // newest 64, in order from Start.
            Assert.Equal(64, buffer.Lod0.Count);
            Assert.Equal(all.Skip(all.Count - 64), buffer.Lod0.Buffer.Skip(buffer.Lod0.Start).Take(64));
        }

        [Theory]
        [InlineData(5000000, 1000000, 5000000, 625000)]
        [InlineData(1000, 2000, 1000, 1000)]
        public void GetAdjustedCapacitiesGivesAPowerOfTwoMultiple(int capacity, int maxLodCapacity, int expectedCapacity, int expectedMaxLodCapacity)
        {
            // In the first row, capacity 5,000,000 with a requested 1,000,000 gives 625,000, which
            // is capacity / 8, because capacity / 4 = 1,250,000 is still too large. In the second
            // row, 1000 with 2000 gives 1000, a ratio of 1.
            ChannelBuffer.GetAdjustedCapacities(ref capacity, ref maxLodCapacity);
            Assert.Equal(expectedCapacity, capacity);
            Assert.Equal(expectedMaxLodCapacity, maxLodCapacity);
            Assert.Equal(0, capacity % maxLodCapacity);
            var ratio = capacity / maxLodCapacity;
            // ratio & (ratio − 1) is zero only for a power of two here, since the ratio is
            // positive.
            Assert.Equal(0, ratio & (ratio - 1));
        }

        [Fact]
        public void CalcForExportFindsTheSine()
        {
            var samples = Sine(100000, 1000, 3);
            float[] x = null, y = null;
            // The input is one second of a 1000 Hz sine of amplitude 3. With mode 0 the peak must
            // lie within 1 Hz of 1000 and have a height near 3.
            FFTSupport.CalcForExport(samples, samples.Length, Fs, 0, 1, ref x, ref y);
            var peak = Array.IndexOf(y, y.Max());
            Assert.InRange(x[peak], 999, 1001);
            Assert.InRange(y[peak], 2.85, 3.05);

            x = y = null;
            FFTSupport.CalcForExport(samples, samples.Length, Fs, 1, 1, ref x, ref y);
            peak = Array.IndexOf(y, y.Max());
            // With mode 1 only the peak's place is checked, to within Fs / 2 / x.Length of 1000
            // Hz.
            Assert.InRange(x[peak], 1000 - Fs / 2.0 / x.Length, 1000 + Fs / 2.0 / x.Length);

            // Nothing recorded yet: a PSD of no samples still returns.
            x = y = null;
            // The call runs on a background thread joined for at most 10 seconds, so a hang fails
            // the test and the thread cannot keep the process alive.
            var export = new Thread(() => FFTSupport.CalcForExport(samples, 0, Fs, 1, 1, ref x, ref y)) { IsBackground = true };
            export.Start();
            Assert.True(export.Join(10000));
        }

        [Theory]
        [InlineData(0, 500, 2000)]
        [InlineData(2, 0, int.MaxValue)]
        public void AddJobFillsTheChartOutputsWithinRange(int mode, int minHz, int maxHz)
        {
            var samples = Sine(100000, 1000, 3);
            var x = new float[FFTSupport.FFT_RESULT_N];
            var y = new float[FFTSupport.FFT_RESULT_N];
            FFTSupport.AddJob(samples, samples.Length, Fs, mode, 1, minHz, maxHz, x, y);
            // x and y are read only after IsResultReady turns true, waited for at most 10 seconds.
            Assert.True(SpinWait.SpinUntil(FFTSupport.IsResultReady, 10000));

            Assert.InRange(x.First(), minHz, minHz + 100);
            // The upper end is capped at Fs / 2 = 50,000 Hz, which the int.MaxValue row tests, and
            // the x values must rise strictly from one to the next.
            Assert.InRange(x.Last(), Math.Min(maxHz, Fs / 2) - 100, Math.Min(maxHz, Fs / 2));
            Assert.True(x.Zip(x.Skip(1), (a, b) => a < b).All(b => b));
            Assert.InRange(x[Array.IndexOf(y, y.Max())], 900, 1100);
        }
    }
}
