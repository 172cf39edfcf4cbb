// Stand-in for the SciChart chart library (not served by NuGet): data series that hold what is appended, and the
// line series that show them (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SciChart.Core.Framework;

namespace SciChart.Charting.Model.DataSeries
{
    public interface IDataSeries
    {
        IEnumerable<IComparable> XValues { get; }
        IEnumerable<IComparable> YValues { get; }
        event EventHandler DataSeriesChanged;
    }

    public class XyDataSeries<TX, TY> : IDataSeries
        where TX : IComparable
        where TY : IComparable
    {
        private readonly List<TX> _xValues = new List<TX>();
        private readonly List<TY> _yValues = new List<TY>();
        private int _suspendCount;

        public event EventHandler DataSeriesChanged;

        public int Count => _xValues.Count;
        public IEnumerable<IComparable> XValues => _xValues.Cast<IComparable>();
        public IEnumerable<IComparable> YValues => _yValues.Cast<IComparable>();

        public void Append(IEnumerable<TX> xValues, IEnumerable<TY> yValues)
        {
            _xValues.AddRange(xValues);
            _yValues.AddRange(yValues);
            OnChanged();
        }

        public void Clear()
        {
            _xValues.Clear();
            _yValues.Clear();
            OnChanged();
        }

        /// <summary>
        /// Change notification waits until the returned object is disposed.
        /// </summary>
        public IUpdateSuspender SuspendUpdates()
        {
            _suspendCount++;
            return new UpdateSuspender(() =>
            {
                _suspendCount--;
                OnChanged();
            });
        }

        private void OnChanged()
        {
            if (_suspendCount == 0) DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public interface IRenderableSeries
    {
        string XAxisId { get; set; }
        string YAxisId { get; set; }
        SciChart.Charting.Model.DataSeries.IDataSeries DataSeries { get; set; }
        bool IsVisible { get; set; }
        Color Stroke { get; set; }
    }

    public class FastLineRenderableSeries : IRenderableSeries
    {
        public string XAxisId { get; set; } = "DefaultAxisId";
        public string YAxisId { get; set; } = "DefaultAxisId";
        public SciChart.Charting.Model.DataSeries.IDataSeries DataSeries { get; set; }
        public bool IsVisible { get; set; } = true;
        public Color Stroke { get; set; }
    }
}
