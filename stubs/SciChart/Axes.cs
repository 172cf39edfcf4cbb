// Stand-in for the SciChart chart library (not served by NuGet): axes that convert linearly between pixels and data
// over their VisibleRange and the surface's size. They draw nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals;
using SciChart.Core.Framework;
using SciChart.Data.Model;

namespace SciChart.Charting.Model
{
    public class AxisCollection : ObservableCollection<SciChart.Charting.Visuals.Axes.IAxis>
    {
        public AxisCollection()
        {
        }

        public AxisCollection(IEnumerable<SciChart.Charting.Visuals.Axes.IAxis> axes) : base(axes)
        {
        }
    }
}

namespace SciChart.Charting.Visuals.Axes
{
    public enum AutoRange
    {
        Once,
        Always,
        Never
    }

    public enum RangeClipMode
    {
        MinMax,
        Min,
        Max
    }

    public enum ScientificNotation
    {
        None,
        Normalized
    }

    public interface IAxis : IHitTestable
    {
        string Id { get; set; }
        IRange VisibleRange { get; set; }
        IRange VisibleRangeLimit { get; set; }
        RangeClipMode VisibleRangeLimitMode { get; set; }
        Visibility Visibility { get; set; }
        bool IsXAxis { get; }
        bool IsHorizontalAxis { get; }
        double GetCoordinate(IComparable value);
        IComparable GetDataValue(double coordinate);
        void ZoomBy(double minFraction, double maxFraction);
    }

    public abstract class AxisCore : Control, IAxis
    {
        public static readonly DependencyProperty VisibleRangeProperty = DependencyProperty.Register(nameof(VisibleRange), typeof(IRange), typeof(AxisCore),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty VisibleRangeLimitProperty = DependencyProperty.Register(nameof(VisibleRangeLimit), typeof(IRange), typeof(AxisCore));

        public static readonly DependencyProperty AutoRangeProperty = DependencyProperty.Register(nameof(AutoRange), typeof(AutoRange), typeof(AxisCore));

        public IRange VisibleRange
        {
            get => (IRange) GetValue(VisibleRangeProperty);
            set => SetValue(VisibleRangeProperty, value);
        }

        public IRange VisibleRangeLimit
        {
            get => (IRange) GetValue(VisibleRangeLimitProperty);
            set => SetValue(VisibleRangeLimitProperty, value);
        }

        /// <summary>
        /// Nothing reads AutoRange here, so VisibleRange never fits the data by itself, as Once and
        /// Always make it do in SciChart.
        /// </summary>
        public AutoRange AutoRange
        {
            get => (AutoRange) GetValue(AutoRangeProperty);
            set => SetValue(AutoRangeProperty, value);
        }

        public string Id { get; set; } = "DefaultAxisId";
        /// <summary>
        /// TextFormatting, CursorTextFormatting, GrowBy and ScientificNotation are only stored;
        /// SciChart uses them for labels, cursor text, auto-range padding and notation.
        /// </summary>
        public string TextFormatting { get; set; }
        public string CursorTextFormatting { get; set; }
        public RangeClipMode VisibleRangeLimitMode { get; set; }
        public DoubleRange GrowBy { get; set; }
        public ScientificNotation ScientificNotation { get; set; }
        public bool IsXAxis { get; internal set; }
        /// <summary>
        /// Horizontal here just means X axis; in SciChart it follows the axis alignment, so an X
        /// axis placed left or right is vertical there.
        /// </summary>
        public bool IsHorizontalAxis => IsXAxis;

        private SciChartSurface Surface => Parent as SciChartSurface;
        private double Length => Surface == null ? 0 : IsHorizontalAxis ? Surface.ActualWidth : Surface.ActualHeight;

        /// <summary>
        /// Ignores relativeTo and returns the whole surface from the origin; SciChart returns the
        /// axis's own area.
        /// </summary>
        public Rect GetBoundsRelativeTo(IHitTestable relativeTo) => new Rect(0, 0, Surface?.ActualWidth ?? 0, Surface?.ActualHeight ?? 0);

        public double GetCoordinate(IComparable value)
        {
            var (min, max) = AxisRange();
            var pixels = (ToAxis(ToDouble(value)) - min) / (max - min) * Length;
            return IsHorizontalAxis ? pixels : Length - pixels;
        }

        public IComparable GetDataValue(double coordinate)
        {
            var (min, max) = AxisRange();
            var fraction = (IsHorizontalAxis ? coordinate : Length - coordinate) / Length;
            return FromDouble(FromAxis(min + fraction * (max - min)));
        }

        /// <summary>
        /// Grows the range by the given fractions of its width at either end (negative fractions zoom in), clipped to
        /// VisibleRangeLimit where one is set.
        /// </summary>
        public void ZoomBy(double minFraction, double maxFraction)
        {
            var (min, max) = AxisRange();
            var width = max - min;
            var newMin = FromAxis(min - minFraction * width);
            var newMax = FromAxis(max + maxFraction * width);
            if (VisibleRangeLimit != null)
            {
                var limit = VisibleRangeLimit.AsDoubleRange();
                if (VisibleRangeLimitMode != RangeClipMode.Max) newMin = Math.Max(newMin, limit.Min);
                if (VisibleRangeLimitMode != RangeClipMode.Min) newMax = Math.Min(newMax, limit.Max);
            }
            VisibleRange = ToRange(newMin, newMax);
        }

        private (double Min, double Max) AxisRange()
        {
            var range = VisibleRange?.AsDoubleRange() ?? new DoubleRange(0, 1);
            return (ToAxis(range.Min), ToAxis(range.Max));
        }

        protected virtual double ToAxis(double value) => value;
        protected virtual double FromAxis(double value) => value;
        internal virtual double ToDouble(IComparable value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);
        internal virtual IComparable FromDouble(double value) => value;
        internal virtual IRange ToRange(double min, double max) => new DoubleRange(min, max);
    }

    public class NumericAxis : AxisCore
    {
    }

    public class TimeSpanAxis : AxisCore
    {
        internal override double ToDouble(IComparable value) => ((TimeSpan) value).Ticks;
        internal override IComparable FromDouble(double value) => TimeSpan.FromTicks((long) value);
        internal override IRange ToRange(double min, double max) => new TimeSpanRange(TimeSpan.FromTicks((long) min), TimeSpan.FromTicks((long) max));
    }
}

namespace SciChart.Charting.Visuals.Axes.LogarithmicAxis
{
    /// <summary>
    /// Base 10 only; SciChart's LogarithmicBase property, 10 by default, isn't offered.
    /// </summary>
    public class LogarithmicNumericAxis : NumericAxis
    {
        protected override double ToAxis(double value) => Math.Log10(value);
        protected override double FromAxis(double value) => Math.Pow(10, value);
    }
}
