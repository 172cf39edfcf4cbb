/*
 * Holds one channel's buffers and display state for the charts: the data buffer, a math scratch
 * array, the time chart points, and the FFT input and output arrays. All of them are sized once in
 * the constructor. Color and the two visibility flags raise change notifications through
 * SetProperty; the remaining fields are plain members.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Albeno.Common.Ui;
using IDS.Views.Operation.Mathematics;

namespace IDS.Views.Operation
{
	sealed class ChartSeries : BindableBase
	{
		public static readonly Color[] Colors =
		{
			(Color) ColorConverter.ConvertFromString("#00a914"),
			(Color) ColorConverter.ConvertFromString("#3d64bd"),
			(Color) ColorConverter.ConvertFromString("#ff3f2e")
		};

		private Color _color;

		public Color Color
		{
			get => _color;
			set => SetProperty(ref _color, value);
		}

		public ObservableCollection<DeviceError> Errors { get; } = new ObservableCollection<DeviceError>();

		public double FormulaOffset;

		public Formula Formula { get; }

		public readonly ChannelBuffer Data;

		public readonly double[] MathTemp;

		public readonly TimeSpan[] TimeChartXValues;

		public readonly double[] TimeChartYValues;

		public bool IsVisibleInTimeChart
		{
			get => _isVisibleInTimeChart;
			set => SetProperty(ref _isVisibleInTimeChart, value);
		}

		/// <summary>
		/// By default a series shows in the time chart but not in the frequency chart.
		/// </summary>
		private bool _isVisibleInTimeChart = true;

		/// <summary>
		/// ChartControl.UpdateFreqData leaves the frequency series untouched while this is false.
		/// </summary>
		public bool FFTValuesAreInitialized;

		public readonly double[] FFTInput;

		public readonly float[] FFTOutX;

		public readonly float[] FFTOutY;

		public bool IsVisibleInFreqChart
		{
			get => _isVisibleInFreqChart;
			set => SetProperty(ref _isVisibleInFreqChart, value);
		}

		private bool _isVisibleInFreqChart;

		public ChartSeries(int lod0Capacity, int lodXCapacity, int tempCapacity, Formula formula)
		{
			Formula = formula;

			Data = new ChannelBuffer(lod0Capacity);
			MathTemp = new double[tempCapacity];
			TimeChartXValues = new TimeSpan[lodXCapacity];
			TimeChartYValues = new double[lodXCapacity];

			FFTInput = new double[lod0Capacity];
			// The outputs have a fixed length of FFT_RESULT_N, and FFTSupport allocates output
			// arrays only when they are passed as null, so passing these keeps results in the same
			// arrays.
			FFTOutX = new float[FFTSupport.FFT_RESULT_N];
			FFTOutY = new float[FFTSupport.FFT_RESULT_N];
		}

		public class DeviceError
		{
			public string Error { get; set; }
			public string Recommendation { get; set; }
		}
	}
}
