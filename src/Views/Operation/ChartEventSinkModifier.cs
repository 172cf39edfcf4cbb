/*
 * A SciChart modifier that marks wheel and button-down events as handled when the pointer is
 * outside the modifier surface or Ctrl is held, and otherwise leaves them untouched.
 */
using SciChart.Charting.ChartModifiers;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;

namespace IDS.Views.Operation
{
    public class ChartEventSinkModifier : ChartModifierBase
    {
        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            if (!IsPointWithinBounds(e.MousePoint, ModifierSurface))
                e.Handled = true;

            if (e.Modifier.HasFlag(MouseModifier.Ctrl))
                e.Handled = true;
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            OnModifierMouseWheel(e);
        }
    }
}
