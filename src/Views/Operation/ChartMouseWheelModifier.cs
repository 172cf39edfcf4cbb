using System;
using System.Linq;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;
using System.Windows;

namespace IDS.Views.Operation
{
    /// <summary>
    /// The MouseWheelModifier enables zooming in and out using the mouse-wheel.
    /// Attach to a SciChartSurface via the Modifiers collection
    /// </summary>
    public sealed class ChartMouseWheelModifier : ChartModifierBase
    {
        /// <summary>
        /// Defines the Axis Id that this modifier will target with events. If null, the operation will be applied to all axes
        /// </summary>
        private static readonly DependencyProperty AxisIdProperty =
            DependencyProperty.Register(nameof(AxisId), typeof (string), typeof (ChartMouseWheelModifier));

        private static readonly DependencyProperty HandleMouseWheelProperty =
            DependencyProperty.Register(nameof(HandleMouseWheel), typeof (bool), typeof (ChartMouseWheelModifier),
                new PropertyMetadata(true));

        private static readonly DependencyProperty XYDirectionProperty =
            DependencyProperty.Register(nameof(XyDirection), typeof (XyDirection), typeof (ChartMouseWheelModifier),
                new PropertyMetadata(XyDirection.XyDirection));

        /// <summary>
        /// The MouseWheel step represented by WPF on every 'notch' of the mouse wheel
        /// </summary>
        private const int WheelStep = 120;

        public string AxisId
        {
            get { return (string) GetValue(AxisIdProperty); }
            set { SetValue(AxisIdProperty, value); }
        }

        public bool HandleMouseWheel
        {
            get { return (bool) GetValue(HandleMouseWheelProperty); }
            set { SetValue(HandleMouseWheelProperty, value); }
        }

        /// <summary>
        /// When set to Y, only y axis are zoomed, if X then the XAxis is zoomed, if XYDirection, then the entire ViewPort is zoomed
        /// </summary>
        public XyDirection XyDirection
        {
            get { return (XyDirection) GetValue(XYDirectionProperty); }
            set { SetValue(XYDirectionProperty, value); }
        }

        private void MouseZoom(ModifierMouseArgs e)
        {
            // Any direction other than X, Y or both leaves axes null and throws.
            var axes = XyDirection == XyDirection.XDirection
                ? XAxes
                : XyDirection == XyDirection.YDirection
                    ? YAxes
                    : XyDirection == XyDirection.XyDirection
                        ? XAxes.Concat(YAxes)
                        : null;
            if (axes == null)
                throw new NotSupportedException();

            // A null AxisId matches every axis; only the first matching axis under the mouse is
            // zoomed.
            var axis =
                axes.FirstOrDefault(
                    x =>
                        x.Id == (AxisId ?? x.Id) &&
                        IsPointWithinBounds(e.MousePoint, x));

            if (axis == null)
                return;

            if (e.IsMaster)
            {
                // Explicitly disable redraws, animations, zoom events
                // during zoom event
                using (ParentSurface.SuspendUpdates())
                {
                    // Handle the mouse event by zooming in / out, depending on the mouse wheel delta.
                    var zoomFactor = -0.1 * e.Delta / WheelStep;

                    // In the mouse point's frame, as for the hit test above.
                    var bounds = axis.GetBoundsRelativeTo(ModifierSurface);
                    var width = axis.IsHorizontalAxis ? bounds.Width : bounds.Height;
                    // Fraction of the axis lying before the cursor. Vertical axes are measured
                    // from the bottom, so the point under the mouse stays fixed. For example at 30
                    // % along, 0.03 is taken from the low end and 0.07 from the high end.
                    var fLeft = ((axis.IsHorizontalAxis ? e.MousePoint.X - bounds.Left : bounds.Bottom - e.MousePoint.Y) / width);

                    axis.ZoomBy(fLeft * zoomFactor, (1 - fLeft) * zoomFactor);
                }
            }

            // The event is marked handled even when this surface is not the master, so later
            // modifiers do not act on it.
            e.Handled = true;
        }

        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            if (HandleMouseWheel)
                MouseZoom(e);
        }
    }
}
