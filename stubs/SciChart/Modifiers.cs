// Stand-in for the SciChart chart library (not served by NuGet): the modifier base classes and their event arguments.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using SciChart.Charting.Model;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;

namespace SciChart.Core.Utility.Mouse
{
    [System.Flags]
    public enum MouseModifier
    {
        None = 0,
        Shift = 1,
        Ctrl = 2,
        Alt = 4
    }

    public class ModifierKeyArgs
    {
        public bool Handled { get; set; }
        public bool IsMaster { get; set; }
    }

    public class ModifierMouseArgs : ModifierKeyArgs
    {
        public Point MousePoint { get; set; }
        public MouseModifier Modifier { get; set; }
        public int Delta { get; set; }
    }
}

namespace SciChart.Charting.ChartModifiers
{
    public abstract class ChartModifierBase : FrameworkElement
    {
        /// <summary>
        /// The surface this modifier is set on, directly or through its group.
        /// </summary>
        public SciChartSurface ParentSurface => Parent as SciChartSurface ?? (Parent as ChartModifierBase)?.ParentSurface;

        /// <summary>
        /// The chart surface itself serves as the modifier surface in this stub, while in SciChart
        /// this property returns the separate overlay surface that modifiers draw on, not the chart
        /// surface.
        /// </summary>
        public IHitTestable ModifierSurface => ParentSurface;
        public IAxis XAxis => ParentSurface?.XAxis;
        public AxisCollection XAxes => ParentSurface?.XAxes ?? new AxisCollection();
        public AxisCollection YAxes => ParentSurface?.YAxes ?? new AxisCollection();

        public bool IsPointWithinBounds(Point point, IHitTestable element) => element.GetBoundsRelativeTo(ModifierSurface).Contains(point);

        public virtual void OnModifierMouseDown(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseMove(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseUp(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseWheel(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierDoubleClick(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierKeyDown(ModifierKeyArgs e)
        {
        }

        public virtual void OnModifierKeyUp(ModifierKeyArgs e)
        {
        }
    }

    /// <summary>
    /// Hands each event to its enabled child modifiers in order, until one marks it handled.
    /// </summary>
    [ContentProperty(nameof(ChildModifiers))]
    public class ModifierGroup : ChartModifierBase
    {
        public ObservableCollection<ChartModifierBase> ChildModifiers { get; } = new ObservableCollection<ChartModifierBase>();

        public ModifierGroup()
        {
            ChildModifiers.CollectionChanged += (s, e) =>
            {
                foreach (var child in e.OldItems?.Cast<ChartModifierBase>() ?? Enumerable.Empty<ChartModifierBase>())
                    RemoveLogicalChild(child);
                foreach (var child in e.NewItems?.Cast<ChartModifierBase>() ?? Enumerable.Empty<ChartModifierBase>())
                    AddLogicalChild(child);
            };
        }

        protected override IEnumerator LogicalChildren => ChildModifiers.GetEnumerator();

        public override void OnModifierMouseDown(ModifierMouseArgs e) => ToChildren(e, x => x.OnModifierMouseDown(e));
        public override void OnModifierMouseMove(ModifierMouseArgs e) => ToChildren(e, x => x.OnModifierMouseMove(e));
        public override void OnModifierMouseUp(ModifierMouseArgs e) => ToChildren(e, x => x.OnModifierMouseUp(e));
        public override void OnModifierMouseWheel(ModifierMouseArgs e) => ToChildren(e, x => x.OnModifierMouseWheel(e));
        public override void OnModifierDoubleClick(ModifierMouseArgs e) => ToChildren(e, x => x.OnModifierDoubleClick(e));
        public override void OnModifierKeyDown(ModifierKeyArgs e) => ToChildren(e, x => x.OnModifierKeyDown(e));
        public override void OnModifierKeyUp(ModifierKeyArgs e) => ToChildren(e, x => x.OnModifierKeyUp(e));

        private void ToChildren(ModifierKeyArgs e, System.Action<ChartModifierBase> handler)
        {
            foreach (var child in ChildModifiers.ToList())
            {
                if (e.Handled) return;
                if (child.IsEnabled) handler(child);
            }
        }
    }

    /// <summary>
    /// Only the attached axis label properties; the stand-in shows no rollover.
    /// </summary>
    public static class RolloverModifier
    {
        public static readonly DependencyProperty AxisLabelTemplateProperty =
            DependencyProperty.RegisterAttached("AxisLabelTemplate", typeof(DataTemplate), typeof(RolloverModifier));

        public static readonly DependencyProperty AxisLabelContainerStyleProperty =
            DependencyProperty.RegisterAttached("AxisLabelContainerStyle", typeof(Style), typeof(RolloverModifier));

        public static DataTemplate GetAxisLabelTemplate(DependencyObject element) => (DataTemplate) element.GetValue(AxisLabelTemplateProperty);
        public static void SetAxisLabelTemplate(DependencyObject element, DataTemplate value) => element.SetValue(AxisLabelTemplateProperty, value);
        public static Style GetAxisLabelContainerStyle(DependencyObject element) => (Style) element.GetValue(AxisLabelContainerStyleProperty);
        public static void SetAxisLabelContainerStyle(DependencyObject element, Style value) => element.SetValue(AxisLabelContainerStyleProperty, value);
    }
}
