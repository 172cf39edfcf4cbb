/*
 * Pairs two ChartControls, built with ChartConfig true and false, that both bind to this object
 * and its Series collection. Dispose disposes each one and clears its DataContext.
 */
using System;
using System.Collections.ObjectModel;

namespace IDS.Views.Operation
{
  internal sealed class ChartPair : IDisposable
  {
    public ChartControl Time { get; }
    public ChartControl Freq { get; }
    public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();

    public ChartPair()
    {
      Time = new ChartControl(new ChartConfig(true))
      {
        DataContext = this
      };
      Freq = new ChartControl(new ChartConfig(false))
      {
        DataContext = this
      };
    }

    public void Dispose()
    {
      Time.Dispose();
      Time.DataContext = null;
      Freq.Dispose();
      Freq.DataContext = null;
    }
  }
}
