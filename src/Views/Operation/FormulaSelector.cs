using System.Windows.Controls;
using System.Windows.Data;

namespace IDS.Views.Operation
{
    /// <summary>
    /// Lists the formulas of its DataContext by name; the one chosen is the current item of the list's default view.
    /// </summary>
    internal sealed class FormulaSelector : ListBox
    {
        public FormulaSelector()
        {
            DisplayMemberPath = nameof(Mathematics.Formula.Name);
            IsSynchronizedWithCurrentItem = true;
            SetBinding(ItemsSourceProperty, new Binding());
        }
    }
}
