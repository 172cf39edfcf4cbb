// Stand-in for the SciChart chart library (not served by NuGet): a surface that holds axes, series and modifiers and
// hands its mouse and key input to its modifier as the master surface. It draws no chart.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Model;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.Axes.LogarithmicAxis")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals.RenderableSeries")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.ChartModifiers")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Model")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Model.DataSeries")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Data.Model")]

namespace SciChart.Core.Framework
{
    public interface IHitTestable
    {
        Rect GetBoundsRelativeTo(IHitTestable relativeTo);
    }

    public interface IUpdateSuspender : IDisposable
    {
    }

    internal sealed class UpdateSuspender : IUpdateSuspender
    {
        private readonly Action _resume;

        public UpdateSuspender(Action resume) => _resume = resume;

        public void Dispose() => _resume?.Invoke();
    }
}

namespace SciChart.Charting
{
    public enum XyDirection
    {
        XDirection,
        YDirection,
        XyDirection
    }
}

namespace SciChart.Charting.Common.MarkupExtensions
{
    public static class EffectManager
    {
        public static bool EnableDropShadows { get; set; } = true;
    }
}

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control, IHitTestable, IDisposable
    {
        /// <summary>
        /// The key is kept, but no key validates in this stand-in: every surface stays unlicensed.
        /// </summary>
        private static string _runtimeLicenseKey;

        private readonly List<object> _logicalChildren = new List<object>();
        private AxisCollection _yAxes;
        private ChartModifierBase _chartModifier;

        public SciChartSurface()
        {
            Focusable = true;
            XAxes.CollectionChanged += (s, e) => SyncChildren();
            YAxes = new AxisCollection();
            RenderableSeries.CollectionChanged += (s, e) =>
            {
                foreach (var series in e.NewItems?.Cast<IRenderableSeries>().Where(x => x.DataSeries != null) ?? Enumerable.Empty<IRenderableSeries>())
                    series.DataSeries.DataSeriesChanged += (s2, e2) => AutoRangeAxes();
            };
        }

        public static void SetRuntimeLicenseKey(string key) => _runtimeLicenseKey = key;

        public AxisCollection XAxes { get; } = new AxisCollection();

        public AxisCollection YAxes
        {
            get => _yAxes;
            set
            {
                if (_yAxes != null) _yAxes.CollectionChanged -= YAxes_CollectionChanged;
                _yAxes = value;
                _yAxes.CollectionChanged += YAxes_CollectionChanged;
                SyncChildren();
            }
        }

        public IAxis XAxis
        {
            get => XAxes.FirstOrDefault();
            set
            {
                XAxes.Clear();
                XAxes.Add(value);
            }
        }

        public ObservableCollection<IRenderableSeries> RenderableSeries { get; } = new ObservableCollection<IRenderableSeries>();

        public ObservableCollection<object> Annotations { get; } = new ObservableCollection<object>();

        public ChartModifierBase ChartModifier
        {
            get => _chartModifier;
            set
            {
                _chartModifier = value;
                SyncChildren();
            }
        }

        /// <summary>
        /// Disposing the returned object does nothing in this stub, so no update is held back,
        /// while SciChart's surface delays redrawing until the suspender is disposed.
        /// </summary>
        public IUpdateSuspender SuspendUpdates() => new UpdateSuspender(null);

        /// <summary>
        /// The argument is ignored here and the rectangle always starts at the origin with the
        /// surface's own size, while SciChart returns the bounds relative to the element passed in.
        /// </summary>
        public Rect GetBoundsRelativeTo(IHitTestable relativeTo) => new Rect(0, 0, ActualWidth, ActualHeight);

        public void Dispose()
        {
            RenderableSeries.Clear();
            ChartModifier = null;
        }

        protected override IEnumerator LogicalChildren => _logicalChildren.GetEnumerator();

        private void YAxes_CollectionChanged(object sender, EventArgs e) => SyncChildren();

        /// <summary>
        /// Axes and the modifier are logical children, so they inherit the DataContext and find names for bindings.
        /// </summary>
        private void SyncChildren()
        {
            var children = XAxes.Concat(YAxes).Cast<object>().Concat(new[] { _chartModifier }).Where(x => x != null).ToList();
            foreach (var child in _logicalChildren.Except(children).ToList())
            {
                _logicalChildren.Remove(child);
                RemoveLogicalChild(child);
            }
            foreach (var child in children.Except(_logicalChildren).ToList())
            {
                _logicalChildren.Add(child);
                AddLogicalChild(child);
            }
            foreach (var axis in XAxes.Concat(YAxes).OfType<AxisCore>())
                axis.IsXAxis = XAxes.Contains(axis);
        }

        /// <summary>
        /// Axes that range automatically take the extent of the data of the visible series on them.
        /// </summary>
        private void AutoRangeAxes()
        {
            foreach (var axis in XAxes.Concat(YAxes).OfType<AxisCore>())
            {
                if (axis.AutoRange == AutoRange.Never || axis.AutoRange == AutoRange.Once && axis.VisibleRange != null) continue;
                var values = RenderableSeries.Where(x => x.IsVisible && x.DataSeries != null && (axis.IsXAxis ? x.XAxisId : x.YAxisId) == axis.Id)
                    .SelectMany(x => axis.IsXAxis ? x.DataSeries.XValues : x.DataSeries.YValues).Select(axis.ToDouble).ToList();
                if (values.Count > 0) axis.VisibleRange = axis.ToRange(values.Min(), values.Max());
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Transparent, so the surface receives the mouse over its whole area.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Focus();
            CaptureMouse();
            if (e.ClickCount == 2)
                ToModifier(e, 0, (m, a) => m.OnModifierDoubleClick(a));
            else
                ToModifier(e, 0, (m, a) => m.OnModifierMouseDown(a));
        }

        protected override void OnMouseMove(MouseEventArgs e) => ToModifier(e, 0, (m, a) => m.OnModifierMouseMove(a));

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
            ToModifier(e, 0, (m, a) => m.OnModifierMouseUp(a));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e) => ToModifier(e, e.Delta, (m, a) => m.OnModifierMouseWheel(a));

        protected override void OnKeyDown(KeyEventArgs e) => ToModifier(e, m => m.OnModifierKeyDown);

        protected override void OnKeyUp(KeyEventArgs e) => ToModifier(e, m => m.OnModifierKeyUp);

        private void ToModifier(MouseEventArgs e, int delta, Action<ChartModifierBase, ModifierMouseArgs> handler)
        {
            if (_chartModifier == null) return;
            var args = new ModifierMouseArgs { MousePoint = e.GetPosition(this), Delta = delta, Modifier = CurrentModifier(), IsMaster = true };
            handler(_chartModifier, args);
            e.Handled = args.Handled;
        }

        private void ToModifier(KeyEventArgs e, Func<ChartModifierBase, Action<ModifierKeyArgs>> handler)
        {
            if (_chartModifier == null) return;
            var args = new ModifierKeyArgs { IsMaster = true };
            handler(_chartModifier)(args);
            e.Handled = args.Handled;
        }

        private static MouseModifier CurrentModifier()
        {
            var keys = Keyboard.Modifiers;
            return (keys.HasFlag(ModifierKeys.Control) ? MouseModifier.Ctrl : 0) | (keys.HasFlag(ModifierKeys.Shift) ? MouseModifier.Shift : 0) |
                   (keys.HasFlag(ModifierKeys.Alt) ? MouseModifier.Alt : 0);
        }
    }
}
