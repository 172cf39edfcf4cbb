/*
 * Declares shared RoutedCommand instances for adding, removing, resetting, invalidating and
 * exporting charts, adding and removing series, and resetting errors. The commands hold no logic
 * of their own; their handlers come from CommandBindings on the elements that use them.
 */
using System.Windows.Input;

namespace IDS.Views.Operation
{
  internal static class ControlCommands
  {
    public static RoutedCommand AddChartCommand { get; } = new RoutedCommand();
    public static RoutedCommand RemoveChartCommand { get; } = new RoutedCommand();
    public static RoutedCommand AddSeriesCommand { get; } = new RoutedCommand();
    public static RoutedCommand RemoveSeriesCommand { get; } = new RoutedCommand();
    public static RoutedCommand ResetChartCommand { get; } = new RoutedCommand();
    public static RoutedCommand InvalidateChartsCommand { get; } = new RoutedCommand();
    public static RoutedCommand ExportChartCommand { get; } = new RoutedCommand();
    public static RoutedCommand ResetErrorsCommand { get; } = new RoutedCommand();
  }
}
