/*
 * Hosts one SciChart surface that shows either a time chart or a frequency chart, chosen once in
 * the constructor from ChartConfig.IsTimeChart. The constructor creates one line series per Y
 * axis. For frequency charts it also builds logarithmic twins of the X and Y axes, which are kept
 * aside and swapped in when IsLogX or IsLogY changes. AxisSetupChanged assigns series to axes and
 * sets their colour and visibility from the ChartPair in DataContext. UpdateTimeData and
 * UpdateFreqData copy sample arrays from that pair into the data series. Dispose detaches the
 * handler registered in the constructor.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace IDS.Views.Operation
{
	/// <summary>
	/// Interaction logic for ChartControl.xaml
	/// </summary>
	partial class ChartControl : UserControl, IDisposable
	{
		public ChartConfig ChartConfig { get; }

		/// <summary>
		/// Index i feeds renderable series i; only one of the two arrays is created, depending on
		/// the chart kind.
		/// </summary>
		private readonly XyDataSeries<TimeSpan, double>[] _timeSeries;
		private readonly XyDataSeries<float, float>[] _freqSeries;
		/// <summary>
		/// These axes are not on the chart right now; each swap in ChartConfig_PropertyChanged
		/// exchanges them with the active ones, so while log mode is on they hold the linear axes.
		/// </summary>
		private IAxis _freqXAxis;
		private AxisCollection _freqYAxes;

		public ChartControl()
		{
			InitializeComponent();
		}

		public ChartControl(ChartConfig chartConfig)
		{
			ChartConfig = chartConfig;
			ChartConfig.PropertyChanged += ChartConfig_PropertyChanged;

			InitializeComponent();
			contextMenu.DataContext = chartConfig;

			//dependent on InitializeComponent
			sciChart.XAxes.Clear();
			sciChart.XAxis = ChartConfig.IsTimeChart ? (IAxis) TimeAxis : FreqAxis;

			if (ChartConfig.IsTimeChart)
			{
				_timeSeries = CreateSeries<TimeSpan, double>();
			}
			else
			{
				_freqSeries = CreateSeries<float, float>();
				foreach (var axis in sciChart.YAxes) // initially hide the axis but PYA is needed for renderable series
				{
					axis.VisibleRangeLimit = new DoubleRange(0, 0);
					axis.VisibleRangeLimitMode = RangeClipMode.Max;
				}

				// Each clone takes the same Id as its original, so renderable series keep a
				// matching XAxisId and YAxisId after a swap.
				_freqXAxis = CloneLogarithmicAxisFromLinearAxis((NumericAxis) sciChart.XAxis);
				_freqYAxes = new AxisCollection(sciChart.YAxes.Select(x => CloneLogarithmicAxisFromLinearAxis((NumericAxis) x)));
				sciChart.Annotations.Clear();
			}
			// DataContext may not be set yet at this point, in which case every series and Y axis
			// starts hidden.
			AxisSetupChanged();
		}

		private void ChartConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(ChartConfig.IsMultiAxis):
					AxisSetupChanged();
					break;
				case nameof(ChartConfig.IsLogX):
					(sciChart.XAxis, _freqXAxis) = (_freqXAxis, sciChart.XAxis);
					break;
				case nameof(ChartConfig.IsLogY):
					// Visibility and visible range are copied pairwise onto the waiting axes
					// first, so the swap keeps which axes show and what range they display.
					foreach (var (t, n) in sciChart.YAxes.Zip(_freqYAxes, (x, y) => (x, y)))
					{
						n.Visibility = t.Visibility;
						n.VisibleRange = t.VisibleRange;
					}
					(sciChart.YAxes, _freqYAxes) = (_freqYAxes, sciChart.YAxes);
					break;
			}
		}

		public void AxisSetupChanged()
		{
			var chartPair = (ChartPair) DataContext;
			var visibleSeries = chartPair?.Series.Count ?? 0;
			for (var seriesNr = 0; seriesNr < sciChart.RenderableSeries.Count; seriesNr++)
			{
				// With IsMultiAxis, series i uses Y axis i; otherwise every series shares axis 0.
				var axisId = sciChart.YAxes[ChartConfig.IsMultiAxis ? seriesNr : 0].Id;
				var renderableSeries = sciChart.RenderableSeries[seriesNr];
				if (renderableSeries.YAxisId != axisId)
				{
					renderableSeries.YAxisId = axisId;
				}

				// Example: with 3 renderable series, a pair holding 2 series and IsMultiAxis off,
				// series 0 and 1 show on axis 0, series 2 is hidden, and only axis 0 stays
				// visible.
				renderableSeries.IsVisible = seriesNr < visibleSeries;
				if (chartPair != null && seriesNr < visibleSeries && renderableSeries.Stroke != chartPair.Series[seriesNr].Color)
				{
					renderableSeries.Stroke = chartPair.Series[seriesNr].Color;
				}

				//Set AxisVisibility. Save FPS if not visible.
				sciChart.YAxes[seriesNr].Visibility = seriesNr < visibleSeries && (seriesNr == 0 || ChartConfig.IsMultiAxis) ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public void UpdateTimeData(int numberOfSamples)
		{
			var chartPair = (ChartPair) DataContext;
			// Expects the pair to have no more series than _timeSeries, which has one entry per Y
			// axis.
			for (var i = 0; i < chartPair.Series.Count; i++)
			{
				var chartSeries = _timeSeries[i];
				var series = chartPair.Series[i];
				// A hidden series that is already empty is skipped; a hidden one that still has
				// data is cleared once and then skipped on later calls.
				if (!series.IsVisibleInTimeChart && chartSeries.Count == 0)
				{
					continue;
				}
				// SuspendUpdates groups Clear and Append so the chart refreshes once, after both
				// have run.
				using (chartSeries.SuspendUpdates())
				{
					chartSeries.Clear();
					if (series.IsVisibleInTimeChart)
					{
						chartSeries.Append(series.TimeChartXValues.Take(numberOfSamples), chartPair.Series[i].TimeChartYValues.Take(numberOfSamples));
					}
				}
			}
		}

		public void UpdateFreqData()
		{
			var chartPair = (ChartPair) DataContext;
			for (var i = 0; i < chartPair.Series.Count; i++)
			{
				var chartSeries = _freqSeries[i];
				var series = chartPair.Series[i];
				if (!series.IsVisibleInFreqChart && chartSeries.Count == 0)
				{
					continue;
				}
				// Until the first FFT result exists, the series keeps its previous contents.
				if (!series.FFTValuesAreInitialized)
				{
					continue;
				}
				using (chartSeries.SuspendUpdates())
				{
					chartSeries.Clear();
					if (series.IsVisibleInFreqChart)
					{
						// Appends the whole output arrays, which hold FFT_RESULT_N points each
						// when they are the arrays created by ChartSeries.
						chartSeries.Append(series.FFTOutX, series.FFTOutY);
					}
				}
			}
		}

		public void Dispose()
		{
			sciChart.Dispose();
			sciChart = null;
			// Removing the handler stops ChartConfig from keeping this control reachable through
			// its event.
			ChartConfig.PropertyChanged -= ChartConfig_PropertyChanged;
		}

		/// <summary>
		/// Must run after sciChart.XAxis is set, because each new series copies its XAxisId.
		/// </summary>
		private XyDataSeries<T1, T2>[] CreateSeries<T1, T2>()
			where T1 : IComparable
			where T2 : IComparable
		{
			var dataSeries = new XyDataSeries<T1, T2>[sciChart.YAxes.Count];
			for (var i = 0; i < dataSeries.Length; i++)
			{
				sciChart.RenderableSeries.Add(new FastLineRenderableSeries
				{
					XAxisId = sciChart.XAxis.Id,
					DataSeries = dataSeries[i] = new XyDataSeries<T1, T2>()
				});
			}
			return dataSeries;
		}

		/// <summary>
		/// Copies the linear axis's Id, style and range settings, but raises the lower range limit
		/// to 1e-6 because a log axis cannot show zero or negative values. X axes also get the
		/// rollover label look and share the VisibleRange binding, and both kinds share the
		/// AutoRange binding. The source axis therefore needs these bindings set, since their
		/// ParentBinding is read from it.
		/// </summary>
		private static LogarithmicNumericAxis CloneLogarithmicAxisFromLinearAxis(NumericAxis numericAxis)
		{
			var axis = new LogarithmicNumericAxis
			{
				Id = numericAxis.Id,
				Style = numericAxis.Style,
				TextFormatting = "#.#E+0",
				CursorTextFormatting = numericAxis.CursorTextFormatting,
				VisibleRangeLimit = new DoubleRange{Min = 0.000001, Max = numericAxis.VisibleRangeLimit.AsDoubleRange().Max},
				VisibleRangeLimitMode = numericAxis.VisibleRangeLimitMode,
				GrowBy = numericAxis.GrowBy,
				ScientificNotation = ScientificNotation.Normalized
				
			};
			if (numericAxis.IsXAxis)
			{
				RolloverModifier.SetAxisLabelTemplate(axis, RolloverModifier.GetAxisLabelTemplate(numericAxis));
				RolloverModifier.SetAxisLabelContainerStyle(axis, RolloverModifier.GetAxisLabelContainerStyle(numericAxis));
				axis.SetBinding(AxisCore.VisibleRangeProperty, numericAxis.GetBindingExpression(AxisCore.VisibleRangeProperty).ParentBinding);
			}
			axis.SetBinding(AxisCore.AutoRangeProperty, numericAxis.GetBindingExpression(AxisCore.AutoRangeProperty).ParentBinding);
			return axis;
		}
	}

}
