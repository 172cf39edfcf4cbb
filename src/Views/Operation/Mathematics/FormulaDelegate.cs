/*
 * Declares a callback shape taking four long arrays, a double destination array, a length and an
 * offset.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using IDS.ViewModel;
using Albeno.Common;

namespace IDS.Views.Operation.Mathematics
{
    public delegate void FormulaDelegate(long[] x, long[] y,long[] z,long[] t, double[] destinationArray, int length, double offset);
}
