/*
 * Keeps the chart's modifier group from acting on events relayed to it. Each input override hands
 * the event to the base ModifierGroup only when the args have IsMaster set; any other event is
 * dropped here.
 */
namespace IDS.Views.Operation
{
    #region Using Directives

    using SciChart.Charting.ChartModifiers;
    using SciChart.Core.Utility.Mouse;

    #endregion

    /// <summary>
    /// In SciChart, IsMaster is true when the event started on this chart, rather than being sent
    /// on from another chart in the same mouse event group.
    /// </summary>
    public class ChartModifierGroup : ModifierGroup
    {
        public override void OnModifierDoubleClick(ModifierMouseArgs e)
        {
            // A relayed double-click is ignored, so the modifiers react only to clicks made on
            // this chart.
            if (e.IsMaster)
            {
                base.OnModifierDoubleClick(e);
            }
        }

        public override void OnModifierKeyDown(ModifierKeyArgs e)
        {
            if (e.IsMaster)
            {
                base.OnModifierKeyDown(e);
            }
        }

        public override void OnModifierKeyUp(ModifierKeyArgs e)
        {
            if (e.IsMaster)
            {
                base.OnModifierKeyUp(e);
            }
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (e.IsMaster)
            {
                base.OnModifierMouseDown(e);
            }
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (e.IsMaster)
            {
                base.OnModifierMouseUp(e);
            }
        }

        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            if (e.IsMaster)
            {
                base.OnModifierMouseWheel(e);
            }
        }
    }
}
