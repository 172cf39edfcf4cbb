/*
 * Keeps the chart pairs in step with derived state: series colors by position, the flattened
 * AllSeries array, and which pair is lowest. Adding a pair runs its existing series through the
 * series handler and then subscribes to it. Removing a pair empties it, detaches it and disposes
 * it. A loop started by the caller with a cancellation token polls the quality and errors of three
 * device axes every second and pushes them into each series and time-chart config.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using IDS.Views.Operation.Mathematics;
using Albeno.Common.Ui;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Albeno.Net.Rpc;
using Albeno.Net.Streaming;
using Microsoft.Win32;

namespace IDS.Views.Operation
{
    //======================================================================================================================
    internal sealed class OperationViewModel : BindableBase
    {
        private bool _isFFTVisible;

        public bool IsFFTVisible
        {
            get => _isFFTVisible;
            set => SetProperty(ref _isFFTVisible, value);
        }

        /// <summary>
        /// Only add or remove pairs here, because the handler throws NotSupportedException on
        /// Replace and Reset, and Clear raises Reset.
        /// </summary>
        public ObservableCollection<ChartPair> Charts { get; } = new ObservableCollection<ChartPair>();

        public ObservableCollection<Formula> Formulas { get; } = new ObservableCollection<Formula>();

        /// <summary>
        /// Rebuilt as a new array, in Charts order and then series order, whenever a subscribed
        /// series collection changes or a pair is added.
        /// </summary>
        public ChartSeries[] AllSeries { get; private set; } = new ChartSeries[0];

     
        //------------------------------------------------------------------------------------------------------------------
        public OperationViewModel()
        {
            Charts.CollectionChanged += Chart_CollectionChanged;

        }


        //------------------------------------------------------------------------------------------------------------------
        public IDisposable PreventUpdates()
        {
            // Blocks on the one static LockDisposer shared by every instance, then returns it for
            // the caller to dispose.
            _lockDisposer.Wait();
            return _lockDisposer;
        }
        private static readonly LockDisposer _lockDisposer = new LockDisposer();

        //------------------------------------------------------------------------------------------------------------------
        private void Chart_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    foreach (var chart in e.NewItems.Cast<ChartPair>())
                    {
                        // Passing the existing series through the handler as one Add colors them
                        // and puts them in AllSeries, and subscribing afterwards catches later
                        // changes.
                        Chart_Series_CollectionChanged(chart.Series,
                            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                                chart.Series, 0));

                        chart.Series.CollectionChanged += Chart_Series_CollectionChanged;
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:

                    foreach (var chart in e.OldItems.Cast<ChartPair>())
                    {

                        // Series are removed from the end one at a time, and each removal raises a
                        // change. Because the pair has already left Charts, the handler skips
                        // recoloring and only rebuilds AllSeries.
                        var i = chart.Series.Count;
                        while (--i >= 0)
                        {
                            chart.Series.RemoveAt(i);
                        }

                        chart.Series.CollectionChanged -= Chart_Series_CollectionChanged;
                        chart.Dispose();
                    }

                    break;

                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    throw new NotSupportedException();
            }

            // Runs after add, remove and move alike. With three pairs, only index 2 gets
            // IsLowerMost true on both its configs.
            for (int i = 0; i < Charts.Count; i++)
            {
                Charts[i].Time.ChartConfig.IsLowerMost = Charts[i].Freq.ChartConfig.IsLowerMost =
                    i == Charts.Count - 1;
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        private void Chart_Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Matched by reference. The result is null once the pair has left Charts, and
            // SingleOrDefault throws if two pairs share one Series collection.
            var chart = Charts.SingleOrDefault(x => x.Series == sender);

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                default:

                    // After an (Re-)Init, some properties are lost -> fill them back in here
                    if (chart != null)
                        for (int i = 0; i < chart.Series.Count; ++i)
                        {
                            // Colors follow position, so removing the first of two series gives
                            // the remaining one ChartSeries.Colors[0].
                            chart.Series[i].Color = ChartSeries.Colors[i];
                        }

                    AllSeries = Charts.SelectMany(x => x.Series).ToArray();
                    break;
                case NotifyCollectionChangedAction.Reset:
                case NotifyCollectionChangedAction.Replace:
                    throw new NotSupportedException();
            }
        }
        
        //------------------------------------------------------------------------------------------------------------------
        public async void BeginPollSignalQualitiesAsync(IdsClient socket, CancellationToken ct)
        {
            // A cancelled delay or call throws OperationCanceledException, which is swallowed so
            // that the loop test ends the loop.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);

                    // Slots 0, 1 and 2 match Ampl, Phase and Bias in the channel map below. An
                    // axis reporting neither error nor recommendation is stored as null.
                    var deviceErrors = new (int Quality, ChartSeries.DeviceError Error)[3];
                    for (int i = 0; i < deviceErrors.Length; i++)
                    {
                        var quality = await socket.GetSignalQualityAsync(i, ct);
                        var error = await socket.GetAxisError(i, ct);

                        deviceErrors[i] = (
                            quality,
                            error.Error == null && error.Recommendation == null
                                ? null
                                : new ChartSeries.DeviceError
                                {
                                    Error = error.Error,
                                    Recommendation = error.Recommendation
                                });
                    }

                    // Checked again so that results fetched during cancellation are not written
                    // into the charts.
                    ct.ThrowIfCancellationRequested();

                    var deviceErrorsBuffer = new List<ChartSeries.DeviceError>();
                    foreach (var chart in Charts)
                    {
                        // Falls to the lowest quality of any axis a series in the pair uses. A
                        // pair whose series use no axis keeps int.MaxValue and gets the 1050
                        // entry.
                        int chartQuality = int.MaxValue;
                        foreach (var series in chart.Series)
                        {
                            deviceErrorsBuffer.Clear();
                            var errors = series.Errors;

                            foreach (var x in new[]
                            {
                                (ChannelType.Ampl, 0), (ChannelType.Phase, 1), (ChannelType.Bias, 2)
                            })
                            {
                                // Tested as a bit set, so a formula using Ampl and Bias reads axes
                                // 0 and 2.
                                if ((series.Formula.UsedChannelTypes & x.Item1) == 0)
                                    continue;

                                var (quality, error) = deviceErrors[x.Item2];
                                chartQuality = Math.Min(chartQuality, quality);
                                if (error != null)
                                    deviceErrorsBuffer.Add(error);
                            }

                            // The error list is updated in place. Entries with matching Error text
                            // are kept even if their recommendation differs, new entries are
                            // appended and extra ones are trimmed, so [A, B] against [A] keeps A
                            // and drops B.
                            for (int i = 0; i < deviceErrorsBuffer.Count; ++i)
                            {
                                if (errors.Count <= i)
                                    errors.Add(deviceErrorsBuffer[i]);
                                else if (errors[i].Error != deviceErrorsBuffer[i].Error)
                                    errors[i] = deviceErrorsBuffer[i];
                            }

                            while (errors.Count > deviceErrorsBuffer.Count)
                                errors.RemoveAt(errors.Count - 1);
                        }

                        // The frequency chart's config is left as it is.
                        chart.Time.ChartConfig.SignalQuality = chartQuality;
                        // Takes the last entry whose threshold is at or below the quality, so 500
                        // selects 475 and 1000 selects 950. A negative quality matches no entry,
                        // so Last throws and the general catch logs it.
                        chart.Time.ChartConfig.SignalQualityBrushes =
                            _signalQualityBrushes.Last(x => x.Item1 <= chartQuality).Item2;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ignored
                }
                catch (Exception ex)
                {
                    // A failed poll is dropped; the next one follows a second later.
                    System.Diagnostics.Debug.WriteLine(ex);
                }
            }
        }


        /// <summary>
        /// Thresholds must stay ascending for the lookup above, and the 475 entry repeats one brush
        /// instance three times.
        /// </summary>
        private static readonly ValueTuple<int, SolidColorBrush[]>[] _signalQualityBrushes = new[]
        {
            (0, new SolidColorBrush[]
            {
                Brushes.Red, null, null
            }),
            (250, new[]
            {
                Brushes.OrangeRed, Brushes.OrangeRed, null
            }),
            (475, Enumerable.Repeat(new SolidColorBrush(ChartSeries.Colors[0]), 3).ToArray()),
            (950, new[]
            {
                Brushes.OrangeRed, Brushes.OrangeRed, null
            }),
            (1050, Enumerable.Repeat(Brushes.Red, 3).ToArray()),
        };


    }
}
