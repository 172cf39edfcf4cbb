/*
 * Runs FFT and power spectral density calculations on one background worker thread fed by a
 * blocking queue. AddJob enqueues a job followed by a null marker, and the worker runs the job and
 * then takes the marker, so an empty queue means the last job has finished. Init must run first:
 * it starts the worker and builds the shared FFT instances, the PSD accumulator and the cached
 * window buffers. CalcForExport calls ExecuteJob directly on the calling thread and uses those
 * same static buffers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Albeno.Common.Native;

namespace IDS.Views.Operation
{
	internal static class FFTSupport
	{
		private static readonly BlockingCollection<JobInput> _queue = new BlockingCollection<JobInput>();

		private class JobInput
		{
			public double[] Input;
			public int InputLength;
			public int InputFrequency;
			public int Mode; //0 forward, 1 psd, 2 tpsd, 3 hpsd
			public int WindowFunction; //0 none, 1 hanning, 2 hamming, 3 blackman
			public float[] OutputX;
			public float[] OutputY;
			public int MinHz;
			public int MaxHz;
		}

		/// <summary>
		/// Holds FFT instances of size 2048, 4096 and so on, doubling until a size reaches
		/// maxSamples, in ascending order for the binary search.
		/// </summary>
		private class FFTList : List<(int, FFT)>, IComparer<(int, FFT)>
		{
			public FFTList(int maxSamples)
			{
				for (var l = FFT_MIN_INPUT_N;; l <<= 1)
				{
					Add((l, new FFT(l)));
					if (l >= maxSamples)
					{
						break;
					}
				}
			}

			public (int, FFT) GetOptimalFFT(int inputSamples)
			{
				// On a miss, the complement of the index points at the next larger entry, so the
				// result is the smallest size not below inputSamples. Example: 3000 gives 4096,
				// and 100 gives 2048.
				var index = BinarySearch((inputSamples, null), this);
				return this[index < 0 ? ~index : index];
			}

			int IComparer<(int, FFT)>.Compare((int, FFT) x, (int, FFT) y)
			{
				return x.Item1.CompareTo(y.Item1);
			}
		}

		private const int FFT_MIN_INPUT_N = 2048;

		public const int FFT_RESULT_N = 1024;

		private const float PSD_OVERLAP = 0.5f; //50 % overlap is optimal, like (described in Wikipedia articles)

		private static FFTList FFTs;

		private static double[] _psdAccu;

		private static double[][] _windows;

		private static int[] _windowSampleCounts;

		public static void Init()
		{
			new Thread(() =>
			{
				while (true)
				{
					ExecuteJob(_queue.Take());
					_queue.Take(); //eat the null if it did not already read it after the last job
				}
			}) {IsBackground = true}.Start();
			FFTs = new FFTList(App.MaxHistorySamples);
			// The accumulator is half the largest FFT size.
			_psdAccu = new double[FFTs.Max(x => x.Item1) >> 1];
			// One reusable buffer for each window function 1 to 3; _windowSampleCounts records the
			// length each buffer was last filled for.
			_windows = Enumerable.Range(0, 3).Select(_ => new double[App.MaxHistorySamples]).ToArray();
			_windowSampleCounts = new int[3];
		}

		private static void ExecuteJob(JobInput job)
		{
			int psdSize;
			switch (job.Mode)
			{
				case 0:
					psdSize = 0;
					break;
				case 1:
					psdSize = 16;
					break;
				case 2:
					psdSize = 32;
					break;
				case 3:
					psdSize = 64;
					break;
				default:
					throw new NotSupportedException();
			}

			int psdSampleDistance;
			(int fftSize, FFT fft) fftPair;
			if (psdSize == 0)
			{
				psdSampleDistance = job.InputLength;
			}
			else
			{
				while (true)
				{
					// With 50% overlap, psdSize segments of length L span L*(0.5*(psdSize-1)+1)
					// samples, so L is the input length divided by that factor. Example: mode 1
					// with 10000 samples gives 10000/8.5, truncated to 1176, then an FFT of size
					// 2048 and an overlap of 588.
					var vecN = PSD_OVERLAP * (psdSize - 1) + 1;
					psdSampleDistance = (int) (job.InputLength / vecN);
					if (psdSampleDistance > 0 || psdSize == 1)
					{
						break;
					}
					// Too few samples for this segment count, so halve it until each segment holds
					// at least one sample; a count of 1 gives a vecN of 1 and ends the loop, even
					// with no samples.
					psdSize >>= 1;
				}
			}
			fftPair = FFTs.GetOptimalFFT(psdSampleDistance);
			// Outputs passed as null are allocated at half the chosen FFT size; for example, an
			// FFT of 2048 gives 1024 entries.
			if (job.OutputX == null)
			{
				job.OutputX = new float[fftPair.fftSize >> 1];
			}
			if (job.OutputY == null)
			{
				job.OutputY = new float[fftPair.fftSize >> 1];
			}
			if (psdSize == 0)
			{
				fftPair.fft.Forward(job.Input, GetWindowFunction(job.InputLength, job.WindowFunction), job.InputLength, job.InputFrequency, job.MinHz, job.MaxHz, job.OutputX, job.OutputY);
			}
			else
			{
				fftPair.fft.Psd(job.Input, GetWindowFunction(psdSampleDistance, job.WindowFunction), job.InputLength, job.InputFrequency, job.MinHz, job.MaxHz, job.OutputX, job.OutputY, psdSize, psdSampleDistance, (int) (psdSampleDistance * PSD_OVERLAP), _psdAccu);
			}
		}

		private static double[] GetWindowFunction(int sampleCount, int windowFunction)
		{
			if (windowFunction == 0)
			{
				return null;
			}
			// Window codes 1 to 3 map to buffers 0 to 2, and a repeat request for the same length
			// returns the cached buffer without recomputing it.
			var backArray = _windows[windowFunction - 1];
			if (_windowSampleCounts[windowFunction - 1] == sampleCount)
			{
				return backArray;
			}
			_windowSampleCounts[windowFunction - 1] = sampleCount;
			// Dividing by N-1 makes both ends of each window equal. Example: N = 5 gives a step of
			// pi/2, and the Hann value at i = 2 is 1.
			var piN = 2 * Math.PI / (sampleCount - 1);
			switch (windowFunction)
			{
				case 1:
					for (var i = 0; i < sampleCount; i++)
					{
						backArray[i] = 0.5 * (1 - Math.Cos(piN * i));
					}
					break;
				case 2:
					for (var i = 0; i < sampleCount; i++)
					{
						backArray[i] = 0.54 - 0.46 * Math.Cos(piN * i);
					}
					break;
				case 3:
					for (var i = 0; i < sampleCount; i++)
					{
						backArray[i] = 0.42 - 0.5 * Math.Cos(piN * i) + 0.08 * Math.Cos(2 * piN * i);
					}
					break;
				default:
					throw new NotSupportedException();
			}
			return backArray;
		}

		public static void AddJob(double[] samples, int sampleCount, long sampleFrequency, int mode, int windowingFunction, int minHz, int maxHz, float[] outputX, float[] outputY)
		{
			// An empty input queues nothing, neither a job nor a marker.
			if (sampleCount == 0)
			{
				return;
			}
			_queue.Add(new JobInput
			{
				Input = samples,
				InputLength = sampleCount,
				InputFrequency = (int) sampleFrequency,
				Mode = mode,
				WindowFunction = windowingFunction,
				MinHz = minHz,
				MaxHz = maxHz,
				OutputX = outputX,
				OutputY = outputY
			});
			_queue.Add(null); //let the other thread tell when it is complete
		}

		public static void CalcForExport(double[] samples, int sampleCount, long sampleFrequency, int mode, int windowingFunction, ref float[] outputX, ref float[] outputY)
		{
			// Uses the full frequency range and fills the caller's arrays, or allocates them when
			// null and hands them back through the ref parameters.
			var job = new JobInput
			{
				Input = samples,
				InputLength = sampleCount,
				InputFrequency = (int) sampleFrequency,
				Mode = mode,
				WindowFunction = windowingFunction,
				MinHz = 0,
				MaxHz = int.MaxValue,
				OutputX = outputX,
				OutputY = outputY
			};
			ExecuteJob(job);
			outputX = job.OutputX;
			outputY = job.OutputY;
		}

		public static bool IsResultReady()
		{
			// The marker after each job is removed only after that job has run, so a count of zero
			// means no job is pending or running.
			return _queue.Count == 0;
		}
	}
}
