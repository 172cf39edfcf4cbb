// Stand-in for the SciChart chart library (not served by NuGet): the ranges that axes and the program exchange.
using System;

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; }
        IComparable Max { get; }
        DoubleRange AsDoubleRange();
    }

    public class DoubleRange : IRange
    {
        public DoubleRange()
        {
        }

        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }
        public double Max { get; set; }
        public double Diff => Max - Min;
        IComparable IRange.Min => Min;
        IComparable IRange.Max => Max;
        public DoubleRange AsDoubleRange() => this;
    }

    public class TimeSpanRange : IRange
    {
        public TimeSpanRange(TimeSpan min, TimeSpan max)
        {
            Min = min;
            Max = max;
        }

        public TimeSpan Min { get; }
        public TimeSpan Max { get; }
        public TimeSpan Diff => Max - Min;
        public bool IsZero => Diff == TimeSpan.Zero;
        IComparable IRange.Min => Min;
        IComparable IRange.Max => Max;
        public DoubleRange AsDoubleRange() => new DoubleRange(Min.Ticks, Max.Ticks);
    }
}
