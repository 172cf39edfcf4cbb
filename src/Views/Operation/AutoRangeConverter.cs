/*
 * Maps a bool to a SciChart AutoRange: true becomes Always and false becomes Never.
 */
using System;
using System.Globalization;
using Albeno.Common.Ui;
using SciChart.Charting.Visuals.Axes;

namespace IDS.Views.Operation
{
  public sealed class AutoRangeConverter : OnewayConverter
  {
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return (bool) value ? AutoRange.Always : AutoRange.Never;
    }
  }
}
