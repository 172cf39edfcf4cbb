// Replacement for the maker's native library: amplitude spectrum and Welch PSD of real samples.
using System;
using MathNet.Numerics.IntegralTransforms;

namespace Albeno.Common.Native
{
    public sealed class FFT
    {
        private readonly int _n;
        private double[] _work; // allocated on first use: many lengths are constructed at once

        public FFT(int n)
        {
            _n = n;
        }

        /// <summary>
        /// Amplitude spectrum: a sine of amplitude A reads A, corrected for the window's gain.
        /// </summary>
        public void Forward(double[] input, double[] window, int inputLength, int inputFrequency, int minHz, int maxHz, float[] outX, float[] outY)
        {
            var length = Math.Min(inputLength, _n);
            Transform(input, 0, length, window);
            var scale = 2 / WindowSum(window, length, 1);
            for (var k = 0; k < _n / 2; k++)
            {
                // In place: bin k is read from 2k and 2k + 1, never below k.
                _work[k] = scale * Math.Sqrt(_work[2 * k] * _work[2 * k] + _work[2 * k + 1] * _work[2 * k + 1]);
            }

            WriteOutput(_work, inputFrequency, minHz, maxHz, outX, outY);
        }

        /// <summary>
        /// Welch's method: the one-sided PSD averaged over the overlapping windowed segments that
        /// fit into the input, in units per sqrt(Hz).
        /// </summary>
        public void Psd(double[] input, double[] window, int inputLength, int inputFrequency, int minHz, int maxHz, float[] outX, float[] outY, int segments, int segmentLength, int overlap, double[] accu)
        {
            var length = Math.Min(segmentLength, _n);
            var scale = 2 / (inputFrequency * WindowSum(window, length, 2));
            Array.Clear(accu, 0, _n / 2);
            var used = 0;
            for (var start = 0; used < segments && start + length <= inputLength; start += segmentLength - overlap, used++)
            {
                Transform(input, start, length, window);
                for (var k = 0; k < _n / 2; k++)
                {
                    accu[k] += _work[2 * k] * _work[2 * k] + _work[2 * k + 1] * _work[2 * k + 1];
                }
            }

            for (var k = 0; k < _n / 2; k++)
            {
                accu[k] = Math.Sqrt(accu[k] * scale / Math.Max(used, 1));
            }

            WriteOutput(accu, inputFrequency, minHz, maxHz, outX, outY);
        }

        private void Transform(double[] input, int start, int length, double[] window)
        {
            if (_work == null)
            {
                _work = new double[_n + 2];
            }

            Array.Copy(input, start, _work, 0, length);
            Array.Clear(_work, length, _work.Length - length);
            if (window != null)
            {
                for (var i = 0; i < length; i++)
                {
                    _work[i] *= window[i];
                }
            }

            Fourier.ForwardReal(_work, _n, FourierOptions.NoScaling);
        }

        private static double WindowSum(double[] window, int length, int power)
        {
            if (window == null)
            {
                return length;
            }

            var sum = 0.0;
            for (var i = 0; i < length; i++)
            {
                sum += power == 1 ? window[i] : window[i] * window[i];
            }

            return sum;
        }

        /// <summary>
        /// Spreads outX.Length points over the bins from minHz to maxHz (at most half the input
        /// frequency); each point takes the largest bin in its span, or the nearest if it has none.
        /// </summary>
        private void WriteOutput(double[] bins, int inputFrequency, int minHz, int maxHz, float[] outX, float[] outY)
        {
            var hzPerBin = (double) inputFrequency / _n;
            var last = _n / 2 - 1;
            var first = (int) Math.Min(Math.Ceiling(Math.Max(minHz, 0) / hzPerBin), last);
            var end = (int) Math.Max(Math.Min(Math.Floor(Math.Min(maxHz, inputFrequency / 2.0) / hzPerBin), last), first) + 1;
            var points = outX.Length;
            for (var j = 0; j < points; j++)
            {
                var lo = first + (int) ((long) j * (end - first) / points);
                var hi = Math.Max(first + (int) ((long) (j + 1) * (end - first) / points), lo + 1);
                var best = lo;
                for (var k = lo + 1; k < hi; k++)
                {
                    if (bins[k] > bins[best])
                    {
                        best = k;
                    }
                }

                outX[j] = (float) (best * hzPerBin);
                outY[j] = (float) bins[best];
            }
        }
    }
}
