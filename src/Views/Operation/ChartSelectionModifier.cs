/*
 * Chart modifier that lets the user pick a time interval on the X axis, held in the bindable
 * SelectedRange. A press within 6 pixels of an edge grabs the nearer edge, a Ctrl-press elsewhere
 * starts a new selection, and any other press goes to the base class. Moves then drag the grabbed
 * edge, and the release ends the drag. _mode carries the drag state between the three mouse
 * handlers.
 */
using System;
using System.Windows;
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace IDS.Views.Operation
{
	class ChartSelectionModifier : ChartModifierBase
	{
		public static readonly DependencyProperty SelectedRangeProperty = DependencyProperty.Register(nameof(SelectedRange), typeof(TimeSpanRange), typeof(ChartSelectionModifier));

		public TimeSpanRange SelectedRange
		{
			get => (TimeSpanRange) GetValue(SelectedRangeProperty);
			set => SetValue(SelectedRangeProperty, value);
		}

		private TimeSpan GetDataAt(ModifierMouseArgs e)
		{
			return (TimeSpan) XAxis.GetDataValue(e.MousePoint.X);
		}

		private double GetMouseAt(TimeSpan time)
		{
			return XAxis.GetCoordinate(time);
		}

		public override void OnModifierMouseDown(ModifierMouseArgs e)
		{
			// An empty range is given a large distance, so its edges can never be grabbed and only
			// a Ctrl-press starts a selection.
			var distToMin = SelectedRange.Diff == TimeSpan.Zero ? 4711 : Math.Abs(GetMouseAt(SelectedRange.Min) - e.MousePoint.X);
			var distToMax = SelectedRange.Diff == TimeSpan.Zero ? 4711 : Math.Abs(GetMouseAt(SelectedRange.Max) - e.MousePoint.X);
			if (Math.Min(distToMin, distToMax) > 6)
			{
				if (!e.Modifier.HasFlag(MouseModifier.Ctrl))
				{
					base.OnModifierMouseDown(e);
					return;
				}
				// The new range starts with zero width at the click, and the drag then moves its
				// Max.
				_mode = ModeType.ChangeMax;
				var data = GetDataAt(e);
				SelectedRange = new TimeSpanRange(data, data);
			}
			else
			{
				_mode = distToMin < distToMax ? ModeType.ChangeMin : ModeType.ChangeMax;
			}
			e.Handled = true;
		}

		private ModeType _mode;

		public override void OnModifierMouseMove(ModifierMouseArgs e)
		{
			if (_mode == ModeType.None)
			{
				return;
			}
			var data = GetDataAt(e);
			switch (_mode)
			{
				// Dragging an edge past the other one swaps their roles, so Min never exceeds Max.
				// Example: a range of 2s–5s with Min dragged to 6s becomes 5s–6s, and the drag
				// continues on Max.
				case ModeType.ChangeMin:
					if (data < SelectedRange.Max)
					{
						SelectedRange = new TimeSpanRange(data, SelectedRange.Max);
					}
					else
					{
						_mode = ModeType.ChangeMax;
						SelectedRange = new TimeSpanRange(SelectedRange.Max, data);
					}

					break;
				case ModeType.ChangeMax:
					if (data > SelectedRange.Min)
					{
						SelectedRange = new TimeSpanRange(SelectedRange.Min, data);
					}
					else
					{
						_mode = ModeType.ChangeMin;
						SelectedRange = new TimeSpanRange(data, SelectedRange.Min);
					}

					break;
			}
			e.Handled = true;
		}

		public override void OnModifierMouseUp(ModifierMouseArgs e)
		{
			if (_mode == ModeType.None)
			{
				return;
			}
			// The release is marked handled only when it ends a drag.
			_mode = ModeType.None;
			e.Handled = true;
		}

		private enum ModeType
		{
			None,
			ChangeMin,
			ChangeMax
		}
	}
}
