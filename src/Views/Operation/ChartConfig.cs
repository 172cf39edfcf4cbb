/*
 * Holds bindable display settings for one chart, either a time chart or a frequency chart as fixed
 * by the constructor. Every setter goes through SetProperty, so bound views can follow changes.
 * The operation view model writes IsLowerMost on both charts of a pair, and writes SignalQuality
 * and SignalQualityBrushes on the time chart only, once per poll.
 */
using IDS.Views.Operation.Mathematics;
using Albeno.Common.Ui;
using SciChart.Data.Model;
using System.Windows.Controls;
using SciChart.Charting.ChartModifiers;
using System.Windows.Media;
using System.Windows;

namespace IDS.Views.Operation
{
    public class ChartConfig : BindableBase
    {
        //--------------------------------------------------------------------------------------------------------------
        private bool _isAutoRangeX;
        /// <summary>
        /// Set only in the constructor and fixed afterwards.
        /// </summary>
        public bool IsTimeChart { get; }
        public bool IsAutoRangeX
        {
            get => _isAutoRangeX;
            set => SetProperty(ref _isAutoRangeX, value);
        }

        private bool _isAutoRangeY = true;
        public bool IsAutoRangeY
        {
            get => _isAutoRangeY;
            set => SetProperty(ref _isAutoRangeY, value);
        }

        private DoubleRange _visibleFrequRange;
        /// <summary>
        /// Has only significance for the freq chart which should not  behave like the time chart.
        /// Has no significance for the time chart.
        /// </summary>
        public DoubleRange VisibleFrequRange
        {
            get => _visibleFrequRange;
            set
            {
                // Ranges narrower than 5 are dropped and the previous range stays: 10..14 (Diff 4)
                // is ignored, while 10..15 (Diff 5) is stored.
                if (value.Diff >= 5)
                    SetProperty(ref _visibleFrequRange, value);
            }
        }

        /// <summary>
        /// True only for the last pair in the view model's Charts list, which rewrites it on both
        /// charts of every pair after each add or remove.
        /// </summary>
        private bool _isLowerMost;
        /// <summary>
        /// Only relevant for Freq chart. (Updating / resetting range)
        /// </summary>
        public bool IsLowerMost
        {
            get => _isLowerMost;
            set => SetProperty(ref _isLowerMost, value);
        }

        private int _signalQuality;
        public int SignalQuality
        {
            get => _signalQuality;
            set => SetProperty(ref _signalQuality, value);
        }

        /// <summary>
        /// A three-entry array taken from the view model's threshold table, and some of its entries
        /// may be null.
        /// </summary>
        private SolidColorBrush[] _signalQualityBrushes;
        public SolidColorBrush[] SignalQualityBrushes
        {
            get => _signalQualityBrushes;
            set => SetProperty(ref _signalQualityBrushes, value);
        }

        private bool _isMultiAxis;
        public bool IsMultiAxis
        {
            get => _isMultiAxis;
            set => SetProperty(ref _isMultiAxis, value);
        }

        private int _windowingFunction;
        public int WindowingFunction
        {
            get => _windowingFunction;
            set => SetProperty(ref _windowingFunction, value);
        }

        private int _fftMode;
        public int FFTMode
        {
            get => _fftMode;
            set => SetProperty(ref _fftMode, value);
        }

        private bool _isLogX;
        public bool IsLogX
        {
            get => _isLogX;
            set => SetProperty(ref _isLogX, value);
        }

        private bool _isLogY;
        public bool IsLogY
        {
            get => _isLogY;
            set => SetProperty(ref _isLogY, value);
        }

        public ChartConfig(bool isTimeChart)
        {
            IsTimeChart = isTimeChart;
            // X auto-range starts on for a frequency chart and off for a time chart, and Y
            // auto-range starts on for both.
            IsAutoRangeX = !isTimeChart;
        }

    }
}
