/*
 * Starts a measurement on the active device through a control client, opens a streaming
 * connection, and shows the incoming samples live in charts with optional recording, FFT and CSV
 * export. A background network thread reads raw bytes, decodes one batch of samples into shared
 * raw arrays, runs every series' formula in parallel and appends the results to each series'
 * channel buffer under the global channel lock. A dispatcher timer picks a level of detail for the
 * visible range, copies that window into each series' chart arrays, refreshes charts when the data
 * is marked dirty and queues FFT jobs for the selected range. Time ranges changed on the UI thread
 * are mirrored into static microsecond fields that both the thread and the timer read.
 * OnNavigatedTo builds this state and OnNavigatingFrom tears it down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Albeno;
using Albeno.Common.Ui;
using Albeno.Common.Ui.Views;
using Albeno.Net;
using Albeno.Net.Discovery;
using Albeno.Net.Rpc;
using Albeno.Net.Streaming;
using IDS.ViewModel;
using IDS.Views.Operation.Mathematics;
using Microsoft.Win32;
using SciChart.Data.Model;

namespace IDS.Views.Operation
{
    /// <summary>
    /// Operation display
    /// </summary>
    internal partial class OperationControl : PageBase
    {
        public OperationViewModel ViewModel { get; } = new OperationViewModel();

        /// <summary>
        /// Snapshot of the app view model's pause flag and time ranges in microseconds, written on
        /// the UI thread by Update and read without locking by the network thread and the timer.
        /// All ranges are negative offsets from the newest sample, which sits at zero.
        /// </summary>
        private static class UIThreadData
        {
            public static bool IsPaused;
            public static long VisibleRangeMicrosecondsMin;
            public static long VisibleRangeMicrosecondsMax;
            public static long SelectedRangeMicrosecondsMin;
            public static long SelectedRangeMicrosecondsMax;

            public static void Update()
            {
                var visibleRange = App.ViewModel.VisibleTimeRange;
                var selectedRange = App.ViewModel.SelectedTimeRange;
                IsPaused = App.ViewModel.IsPaused;
                VisibleRangeMicrosecondsMin = visibleRange.Min.TimeSpanToMicroseconds();
                VisibleRangeMicrosecondsMax = visibleRange.Max.TimeSpanToMicroseconds();
                // With no selection, the selected range falls back to the visible one, so FFT
                // input and CSV export then cover the whole visible window.
                if (selectedRange.IsZero)
                    selectedRange = visibleRange;
                SelectedRangeMicrosecondsMin = selectedRange.Min.TimeSpanToMicroseconds();
                SelectedRangeMicrosecondsMax = selectedRange.Max.TimeSpanToMicroseconds();
            }
        }

        /// <summary>
        /// Length of the kept history; every visible range lies within [-_historyTimeSpan, 0].
        /// </summary>
        private TimeSpan _historyTimeSpan;
        /// <summary>
        /// Smallest allowed width of the visible range. OnNavigatedTo sets it to 100 sampling
        /// intervals; until then it is zero and the width check in the constructor's handler never
        /// applies.
        /// </summary>
        private static TimeSpan MinTimeSpan = TimeSpan.Zero;
        /// <summary>
        /// Receive buffer for the stream. Bytes that could not yet be decoded stay at its front
        /// between reads, counted by bufferS in the network thread.
        /// </summary>
        private static readonly byte[] _httpBuffer = new byte[1024 * 1024];
        /// <summary>
        /// Decoded samples of one batch, one array per axis. Their length is the sample limit
        /// passed to Decode and the temp size given to each new ChartSeries.
        /// </summary>
        private static readonly long[] _rawX = new long[512 * 1024];
        private static readonly long[] _rawY = new long[512 * 1024];
        private static readonly long[] _rawZ = new long[512 * 1024];
        /// <summary>
        /// Timestamps in microseconds for the current batch, filled from _rawTCurrent.
        /// </summary>
        private static readonly long[] _rawT = new long[512 * 1024];
        private static long _rawTCurrent;
        /// <summary>
        /// Buffer sizes for level 0 (samples covering the history) and for the coarser levels
        /// (screen width in pixels), both adjusted by ChannelBuffer.GetAdjustedCapacities before
        /// use.
        /// </summary>
        private static int _lod0Capacity;
        private static int _lodXCapacity;
        private IdsStream _ids;
        private Thread _networkThread;
        private CancellationTokenSource _cts;
        private IdsClient _socket;
        /// <summary>
        /// Recording target. It is set and cleared under the lock on _streamSaveFileDialog, the
        /// same lock the network thread holds while writing, so a file is never disposed mid-write.
        /// </summary>
        private volatile Stream _idsblogStream;
        /// <summary>
        /// Recording header with a $DATE$ placeholder that is replaced when the first bytes go to a
        /// new file.
        /// </summary>
        private string _idsblogStreamHeader;
        /// <summary>
        /// Set from any thread when chart data changed; TimerTick clears it and refreshes the time
        /// charts once.
        /// </summary>
        private volatile bool _isTimeDataDirty;
        private readonly DispatcherTimer _timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(5)};
        private readonly SaveFileDialog _streamSaveFileDialog = new SaveFileDialog
            {Filter = "albeno wave stream (*.aws)|*.aws", DefaultExt = ".aws"};
        private readonly SaveFileDialog _saveAsCsvDialog = new SaveFileDialog
            {Filter = "CSV documents (.csv)|*.csv", DefaultExt = ".csv"};

        /// <summary>
        /// FFTSupport is initialised once per process, before any instance exists.
        /// </summary>
        static OperationControl()
        {
            FFTSupport.Init();
        }

        public OperationControl()
        {
            // Command Bindings
            CommandBindings.Add(new CommandBinding(ControlCommands.AddChartCommand, AddChartCommandAction));
            CommandBindings.Add(new CommandBinding(ControlCommands.RemoveChartCommand, RemoveChartCommandAction));
            // A chart has a colour and a Y axis for three series at most.
            CommandBindings.Add(new CommandBinding(ControlCommands.AddSeriesCommand, AddSeriesCommandAction, (s, e) => e.CanExecute = e.Parameter is ChartPair chart && chart.Series.Count < ChartSeries.Colors.Length));
            CommandBindings.Add(new CommandBinding(ControlCommands.RemoveSeriesCommand, RemoveSeriesCommandAction));
            CommandBindings.Add(new CommandBinding(ControlCommands.ResetChartCommand, ResetChartCommandAction));
            CommandBindings.Add(new CommandBinding(ControlCommands.InvalidateChartsCommand, InvalidateChartsCommandAction));
            CommandBindings.Add(new CommandBinding(ControlCommands.ExportChartCommand, ExportChartCommandAction));
            CommandBindings.Add(new CommandBinding(ControlCommands.ResetErrorsCommand, ResetErrorsCommandAction));

            InitializeComponent();

            _timer.Tick += TimerTick;
            // Keeps the visible range valid. While live, the range must end at zero and be at
            // least MinTimeSpan wide; a corrected value is assigned and the handler returns,
            // because the assignment raises this event again and the second pass reaches Update.
            // Example: live range [-3 s, -1 s] becomes [-2 s, 0], which then passes.
            App.ViewModel.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(AppViewModel.VisibleTimeRange):
                    {
                        var range = App.ViewModel.VisibleTimeRange;
                        // True when the range is narrower than MinTimeSpan.
                        var isInRange = range.Diff < MinTimeSpan;
                        if (!App.ViewModel.IsPaused)
                        {
                            if (range.Max != TimeSpan.Zero || isInRange)
                            {
                                App.ViewModel.VisibleTimeRange = new TimeSpanRange(-(isInRange ? MinTimeSpan : range.Diff), TimeSpan.Zero);
                                return;
                            }
                        }
                        else if (isInRange)
                        {
                            // Paused and too narrow: the range is widened to MinTimeSpan around
                            // its center, then pushed back inside [-history, 0] if it crosses an
                            // edge. Example: MinTimeSpan 100 ms, range [-5.02 s, -5.00 s] gives
                            // center -5.01 s and [-5.06 s, -4.96 s].
                            var center = range.Min + TimeSpan.FromTicks(range.Diff.Ticks / 2);
                            var delta2 = TimeSpan.FromTicks(MinTimeSpan.Ticks / 2);
                            if (center - delta2 < -_historyTimeSpan)
                                App.ViewModel.VisibleTimeRange = new TimeSpanRange(-_historyTimeSpan, -_historyTimeSpan + MinTimeSpan);
                            else if (center + delta2 > TimeSpan.Zero)
                                App.ViewModel.VisibleTimeRange = new TimeSpanRange(-MinTimeSpan, -TimeSpan.Zero);
                            else
                                App.ViewModel.VisibleTimeRange = new TimeSpanRange(center - delta2, center + delta2);
                            return;
                        }

                        // Reached only with a range that needs no correction.
                        UIThreadData.Update();
                        _isTimeDataDirty = true;
                        break;
                    }

                    case nameof(AppViewModel.SelectedTimeRange):
                    case nameof(AppViewModel.IsPaused):
                    {
                        UIThreadData.Update();
                        _isTimeDataDirty = true;
                        break;
                    }
                }
            };
        }

        /// <summary>
        /// Runs the startup in order: features, optional init mode, measurement start, signal
        /// polling, buffer sizes, formulas, stream, ranges, charts, stream connect, network thread
        /// and timer. Only forward navigation is supported; any failure before the thread starts
        /// navigates back.
        /// </summary>
        public override async void OnNavigatedTo(NavigationMode mode)
        {
            if (mode != NavigationMode.Forward)
                throw new NotSupportedException();

            // Config
            _historyTimeSpan = App.ViewModel.HistoryTimeSpan;
            _cts = new CancellationTokenSource();
            var activeDevice = App.ViewModel.ActiveDevice;

            // Init
            _socket = new IdsClient(activeDevice.Device.JsonControlUrl);

            try
            {
                // Check for initialization dialog
                var activatedFeatures = await _socket.GetActivatedFeaturesAsync(_cts.Token);
                App.ViewModel.IsFeatureMath = activatedFeatures.Contains("WAVE Feature Math");
                App.ViewModel.IsFeatureVibro = activatedFeatures.Contains("WAVE Feature Vibro");
                // Holds the index of the chosen button, or -1 when the quick-init feature is
                // absent, in which case no init mode is sent.
                var initMode = activatedFeatures.Contains("Quick Init") ? await App.ContentMessageDialog.ShowAsync(new TextBlock {Text = "Which type of initialization do you want to use?"}, "Initialization Mode", Brushes.LightGray, _ => Task.FromResult(true), new string[] {"High Accuracy", "Quick"}) : -1;
                using (var busy = CancellableBusyIndicator.Show(null))
                {
                    busy.Title = "Starting Measurement ...";
                    await _socket.ConnectAsync(_cts.Token);
                    await _socket.GotoIdleModeAsync(_cts.Token);
                    if (initMode >= 0)
                        await _socket.SetInitModeAsync(initMode, _cts.Token);
                    await _socket.StartMeasurementAsync(_cts.Token);
                    // Polls until the device leaves MeasurementStarting; each iteration awaits one
                    // mode request.
                    while (await _socket.GetCurrentModeAsync(_cts.Token) == IdsMode.MeasurementStarting)
                    {
                    }
                }
            }
            catch (Exception)
            {
                // As for the stream's connect below: a failed start goes back, unless leaving the
                // page cancelled it and has already gone back.
                if (!_cts.Token.IsCancellationRequested)
                    NavigateBack();
                return;
            }

            // Attach to Server
            ViewModel.BeginPollSignalQualitiesAsync(_socket, _cts.Token);

            // Create CircularArrays
            _lod0Capacity = (int)(_historyTimeSpan.TimeSpanToMicroseconds() / activeDevice.SamplingInterval);
            _lodXCapacity = (int)SystemParameters.PrimaryScreenWidth;
            ChannelBuffer.GetAdjustedCapacities(ref _lod0Capacity, ref _lodXCapacity);

            // Add Block Values
            ViewModel.Formulas.Clear();
            // Each checked axis gets a read-only formula named by its index ('x' + i gives x, y,
            // z), so Formulas lists the checked axes in axis order.
            for (var i = 0; i < activeDevice.Axes.Length; i++)
                if (activeDevice.Axes[i].IsChecked)
                    ViewModel.Formulas.Add(new Formula {Value = ((char) ('x' + i)).ToString(), Name = activeDevice.Axes[i].CustomName, IsReadOnly = true});
            FormulaCompiler.Compile(ViewModel.Formulas.Select(x => x.Value)).Apply(ViewModel.Formulas);

            var channels = activeDevice.Axes.Where(x => x.IsChecked).Select(x => x.ChannelType).ToList();
            // The checked channel types are OR-combined into one channel mask; at least one axis
            // must be checked, as Aggregate throws on an empty list.
            _ids = new IdsStream(activeDevice.Device.StreamControlUrl, StreamingMode.Full, activeDevice.SamplingInterval, channels.Aggregate((x, y) => x | y));

            // The header lines are joined with CRLF; the two empty entries end it with a blank
            // line. Channel names are URI-escaped.
            _idsblogStreamHeader = string.Join("\r\n",
                "ALBENOWAVESTREAM/1.0",
                "Date: $DATE$",
                "Mode: " + StreamingMode.Full,
                "Channels: id=Time;" + string.Join(";", activeDevice.Axes.Where(x => x.IsChecked).Select(x => $"id={x.ChannelType},name={Uri.EscapeDataString(x.CustomName)},offs=0")),
                "SampleInterval: " + activeDevice.SamplingInterval,
                "SampleCount: " + _ids.PerPacketSampleCount,
                "",
                ""
            );

            // Example: a 25 µs sampling interval gives a MinTimeSpan of 2.5 ms.
            MinTimeSpan = TimeSpan.FromTicks(Albeno.Tools.MicrosecondsToTimeSpan(activeDevice.SamplingInterval).Ticks * 100);
            // Shows the whole history with no selection; these assignments go through the range
            // handler above.
            App.ViewModel.VisibleTimeRangeLimit = new TimeSpanRange(-_historyTimeSpan, TimeSpan.Zero);
            App.ViewModel.VisibleTimeRange = new TimeSpanRange(App.ViewModel.VisibleTimeRangeLimit.Min, App.ViewModel.VisibleTimeRangeLimit.Max);
            App.ViewModel.SelectedTimeRange = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);

            // Create Charts
            for (var i = 0; i < activeDevice.Axes.Length; i++)
            {
                // One chart per checked axis. Charts.Count - 1 indexes the formula of the same
                // axis because both lists grow in the same order from empty, and OnNavigatingFrom
                // removes all charts.
                if (activeDevice.Axes[i].IsChecked)
                {
                    AddChartCommandAction(null, null);
                    CreateChartSeries(ViewModel.Charts.Last(), ViewModel.Formulas[ViewModel.Charts.Count - 1]);
                }
            }

            try
            {
                // A cancellation caused by leaving the page does not navigate back again; any
                // other failure does.
                await _ids.ConnectAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                if (!_cts.Token.IsCancellationRequested)
                    NavigateBack();
                return;
            }
            catch (Exception)
            {
                NavigateBack();
                return;
            }

            // Reads, decodes, computes and stores samples until the token is cancelled or the
            // stream returns zero bytes.
            _networkThread = new Thread(() =>
            {
                // Each session starts with cleared axis arrays and time zero; _rawT is overwritten
                // for each batch.
                Array.Clear(_rawX, 0, _rawX.Length);
                Array.Clear(_rawY, 0, _rawY.Length);
                Array.Clear(_rawZ, 0, _rawZ.Length);
                _rawTCurrent = 0;

                // Number of bytes currently held at the front of _httpBuffer.
                var bufferS = 0;
                // Target arrays of the checked axes in axis order. Example: with x and z checked
                // this is {_rawX, _rawZ}.
                var dataRequests = activeDevice.Axes.Select(x => x.IsChecked).Zip(new[] {_rawX, _rawY, _rawZ}, (x, y) => (x, y)).Where(x => x.Item1).Select(x => x.Item2).ToArray();
                (ChannelBuffer, double[], FormulaDelegate, double)[] series = null;
                while (!_cts.Token.IsCancellationRequested)
                {
                    // New bytes are appended after the leftover ones.
                    var bytesRead = _ids.Read(_httpBuffer, bufferS, _httpBuffer.Length - bufferS);
                    if (bytesRead == 0)
                        break;
                    bufferS += bytesRead;

                    var isPaused = UIThreadData.IsPaused;
                    var sampleCount = 0;
                    // While paused, null is passed in place of the targets and no series data is
                    // computed below.
                    var bytesProcessed = _ids.Decode(_httpBuffer, 0, bufferS, isPaused ? null : dataRequests, _rawX.Length, ref sampleCount);

                    // Each sample gets the running time, which advances by one sampling interval
                    // per sample.
                    for (var i = 0; i < sampleCount; i++)
                    {
                        _rawT[i] = _rawTCurrent;
                        _rawTCurrent += activeDevice.SamplingInterval;
                    }

                    if (!isPaused && sampleCount != 0)
                    {
                        // Snapshot of buffer, temp array, formula and offset per series, taken
                        // while the view model blocks updates; the array is reused and resized to
                        // the current series count.
                        using (ViewModel.PreventUpdates())
                        {
                            var allSeries = ViewModel.AllSeries;
                            Array.Resize(ref series, allSeries.Length);
                            for (var i = 0; i < series.Length; i++)
                                series[i] = (allSeries[i].Data, allSeries[i].MathTemp, allSeries[i].Formula.Execute, allSeries[i].FormulaOffset);
                        }

                        // Each formula reads the shared raw arrays and time and writes only its
                        // own temp array, so they run in parallel.
                        Parallel.ForEach(series, x => x.Item3(_rawX, _rawY, _rawZ, _rawT, x.Item2, sampleCount, x.Item4));

                        using (ViewModel.PreventUpdates())
                        using (ChannelBuffer.GlobalLock())
                        {
                            foreach (var serie in ViewModel.AllSeries)
                            {
                                // Space is ensured first, then the results are appended at Start +
                                // Count of the level-0 buffer.
                                serie.Data.Lod0.EnsureSpace(sampleCount);
                                foreach (var data in series)
                                {
                                    if (data.Item1 == serie.Data)
                                    {
                                        Array.Copy(data.Item2, 0, data.Item1.Lod0.Buffer, data.Item1.Lod0.Start + data.Item1.Lod0.Count, sampleCount);
                                        break;
                                    }
                                }

                                serie.Data.Lod0.Count += sampleCount;
                                serie.Data.Added(sampleCount);
                            }
                        }

                        // Re-reads the pause flag so a pause taken during this batch leaves the
                        // charts alone.
                        _isTimeDataDirty = !UIThreadData.IsPaused;
                    }

                    // Nothing complete was decoded: read more bytes before writing or shifting.
                    if (bytesProcessed == 0)
                        continue;

                    lock (_streamSaveFileDialog)
                    {
                        if (_idsblogStream != null)
                        {
                            // A new file is at position 0, so it gets the header once with the
                            // current UTC date in RFC 1123 form.
                            if (_idsblogStream.Position == 0)
                            {
                                var headerBytes = Encoding.UTF8.GetBytes(_idsblogStreamHeader.Replace("$DATE$", DateTime.UtcNow.ToString("R")));
                                _idsblogStream.Write(headerBytes, 0, headerBytes.Length);
                            }

                            // Only the decoded bytes are recorded.
                            _idsblogStream.Write(_httpBuffer, 0, bytesProcessed);
                        }
                    }

                    // Moves the undecoded tail to the front. Example: 5000 buffered, 4096
                    // processed leaves 904 bytes at index 0.
                    bufferS -= bytesProcessed;
                    Buffer.BlockCopy(_httpBuffer, bytesProcessed, _httpBuffer, 0, bufferS);
                }
            });
            _networkThread.Start();
            // Spins until the thread has left the Unstarted state.
            while (_networkThread.ThreadState == ThreadState.Unstarted)
            {
                Console.WriteLine("Hell yeah");
            }

            _timer.Start();
        }

        /// <summary>
        /// Teardown for back navigation only. The timer stops first so no tick reads buffers while
        /// they are released.
        /// </summary>
        public override void OnNavigatingFrom(NavigationMode mode)
        {
            if (mode != NavigationMode.Back)
                throw new NotSupportedException();

            _timer.Stop();
            try
            {
                _cts.Cancel();
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.RequestCanceled)
            {
                // ignore
            }

            // The thread must have ended before the stream and socket it uses are disposed.
            // It does not exist yet when the stream's connect failed or was left.
            _networkThread?.Join();
            _networkThread = null;

            _ids?.Dispose();
            _ids = null;

            _socket.Disconnect();
            _socket = null;

            // Charts are removed from last to first while updates are blocked.
            using (ViewModel.PreventUpdates())
                for (var i = ViewModel.Charts.Count; --i >= 0;)
                    ViewModel.Charts.RemoveAt(i);

            _idsblogStream?.Dispose();
            _idsblogStream = null;

            // The app-wide flags are reset so the next session starts live and not recording.
            App.ViewModel.IsPaused = false;
            App.ViewModel.IsRecording = false;
        }

        /// <summary>
        /// Runs every 5 ms on the UI thread. Chooses one level of detail for all series, copies the
        /// visible window's X and Y values into each visible series' chart arrays, then refreshes
        /// charts and FFT as needed. Series 0 defines sizes and positions for all series.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            var allSeries = ViewModel.AllSeries;
            if (allSeries.Length == 0)
                return;

            var timeRange_us_min = UIThreadData.VisibleRangeMicrosecondsMin;
            var timeRange_us_max = UIThreadData.VisibleRangeMicrosecondsMax;
            var selectedRange_us_min = UIThreadData.SelectedRangeMicrosecondsMin;
            var selectedRange_us_max = UIThreadData.SelectedRangeMicrosecondsMax;

            // accept one fifth off screen for scrolling smoothness
            var delta_us = (timeRange_us_max - timeRange_us_min) / 10;
            timeRange_us_min = Math.Max(timeRange_us_min - delta_us, -_historyTimeSpan.TimeSpanToMicroseconds());
            timeRange_us_max = Math.Min(timeRange_us_max + delta_us, 0);

            var samplingInterval = App.ViewModel.ActiveDevice.SamplingInterval;
            int count;
            using (ChannelBuffer.GlobalLock())
            {
                // The level rises until the level-0 point count, halved per level, fits the
                // chart's X array. Example: 1,000,000 points and an X array of 4000 give level 8,
                // since 1,000,000 >> 8 = 3906.
                var maxPointCountLod0 = Math.Min(allSeries[0].Data.Lod0.Capacity, (int) ((timeRange_us_max - timeRange_us_min) / samplingInterval));
                var lodLevel = 0;
                while ((maxPointCountLod0 >> lodLevel) > allSeries[0].TimeChartXValues.Length)
                    lodLevel++;

                // All series use the same level so their buffer indexes line up.
                foreach (var it in allSeries)
                    it.Data.SetLod(lodLevel);

                var currentLodbuffer = allSeries[0].Data.CurrentLodBuffer;
                // One point at this level spans samplingInterval << lodLevel microseconds.
                long lodStepSize_us = samplingInterval << lodLevel;
                var maxPointCountForLod = Math.Min(currentLodbuffer.Count, allSeries[0].Data.Lod0.Capacity >> lodLevel);
                // numberOfHidden counts points from the window's start to now,
                // numberOfHiddenSelected from its end to now; count is the points in between.
                // Example: step 100 µs, window [-1 s, -0.2 s] gives 10000 and 2000, so count 8000.
                var numberOfHidden = Math.Min(maxPointCountForLod, (int) (-timeRange_us_min / lodStepSize_us));
                var numberOfHiddenSelected = Math.Min(maxPointCountForLod, (int) (-timeRange_us_max / lodStepSize_us));

                var sourceStart = currentLodbuffer.Start + currentLodbuffer.Count - numberOfHidden;
                count = numberOfHidden - numberOfHiddenSelected;
                // Time of the first copied point, counted back from zero.
                var microsecondsCurrent = -numberOfHidden * lodStepSize_us;
                foreach (var serie in allSeries.Where(x => x.IsVisibleInTimeChart))
                {
                    var currentTime = microsecondsCurrent;
                    var xValues = serie.TimeChartXValues;
                    // At level 0 points are evenly spaced; at higher levels each point is moved by
                    // its in-bucket sample offset from LodBufferIndexOffsets.
                    if (lodLevel == 0)
                    {
                        for (var i = 0; i < count; i++)
                        {
                            xValues[i] = currentTime.MicrosecondsToTimeSpan();
                            currentTime += lodStepSize_us;
                        }
                    }
                    else
                    {
                        var indexOffsets = serie.Data.LodBufferIndexOffsets.Buffer;
                        for (var i = 0; i < count; i++)
                        {
                            xValues[i] = (currentTime + indexOffsets[sourceStart + i] * samplingInterval).MicrosecondsToTimeSpan();
                            currentTime += lodStepSize_us;
                        }
                    }

                    Array.Copy(serie.Data.CurrentLodBuffer.Buffer, sourceStart, serie.TimeChartYValues, 0, count);
                }
            }

            // Charts are redrawn only when something marked the data dirty.
            if (_isTimeDataDirty)
            {
                _isTimeDataDirty = false;
                foreach (var chart in ViewModel.Charts)
                    chart.Time.UpdateTimeData(count);
            }

            // When the previous FFT jobs are done, their results are shown and new jobs are queued
            // for the selected range.
            if (ViewModel.IsFFTVisible && FFTSupport.IsResultReady())
            {
                foreach (var chart in ViewModel.Charts)
                    chart.Freq.UpdateFreqData();

                using (ChannelBuffer.GlobalLock())
                {
                    // Samples back to the selection's start and end, capped by what level 0 holds;
                    // cnt is the number between them, copied oldest first into each series' FFT
                    // input.
                    var maxPointCountFFT0 = Math.Min(allSeries[0].Data.Lod0.Count, (int) (-selectedRange_us_min / samplingInterval));
                    var minPointCountFFT0 = Math.Min(allSeries[0].Data.Lod0.Count, (int) (-selectedRange_us_max / samplingInterval));
                    var cnt = maxPointCountFFT0 - minPointCountFFT0;
                    // Samples per second, passed to each job.
                    var offset = TimeSpan.FromSeconds(1).TimeSpanToMicroseconds() / samplingInterval;
                    foreach (var chart in ViewModel.Charts)
                    {
                        var config = chart.Freq.ChartConfig;
                        foreach (var serie in chart.Series.Where(x => x.IsVisibleInFreqChart))
                        {
                            var buffer = serie.Data.Lod0;
                            Array.Copy(buffer.Buffer, buffer.Start + buffer.Count - maxPointCountFFT0, serie.FFTInput, 0, cnt);
                            FFTSupport.AddJob(serie.FFTInput, cnt, offset, config.FFTMode, config.WindowingFunction, config.IsAutoRangeX ? 0 : (int) config.VisibleFrequRange.Min, config.IsAutoRangeX ? int.MaxValue : (int) config.VisibleFrequRange.Max, serie.FFTOutX, serie.FFTOutY);
                            serie.FFTValuesAreInitialized = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles pause. Resuming keeps the current width, moves the window to end at now and
        /// clears the selection.
        /// </summary>
        private void UnPause_Click(object sender, RoutedEventArgs e)
        {
            App.ViewModel.IsPaused = !App.ViewModel.IsPaused;
            if (!App.ViewModel.IsPaused)
            {
                App.ViewModel.VisibleTimeRange = new TimeSpanRange(-App.ViewModel.VisibleTimeRange.Diff, TimeSpan.Zero);
                App.ViewModel.SelectedTimeRange = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Toggles recording. Starting opens the chosen file in create mode and publishes it under
        /// the shared lock; the network thread writes the header on its next batch.
        /// </summary>
        private void Record_Click(object sender, RoutedEventArgs e)
        {
            if (_idsblogStream != null)
            {
                lock (_streamSaveFileDialog)
                {
                    _idsblogStream.Dispose();
                    _idsblogStream = null;
                }

                App.ViewModel.IsRecording = false;
                return;
            }

            if (!(_streamSaveFileDialog.ShowDialog() ?? false))
                return;

            var stream = File.Open(_streamSaveFileDialog.FileName, FileMode.Create);
            lock (_streamSaveFileDialog)
            {
                _idsblogStream = stream;
            }

            App.ViewModel.IsRecording = true;
        }

        private void ShowHideFFT_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsFFTVisible = !ViewModel.IsFFTVisible;
        }

        /// <summary>
        /// Writes the selected range of the given series as semicolon-separated text: a header
        /// block, then time rows for a time chart or spectrum rows for a frequency chart.
        /// </summary>
        private void SaveAsCsv(ChartConfig chartConfig, ChartSeries[] series)
        {
            if (!(_saveAsCsvDialog.ShowDialog() ?? false))
                return;

            using (var writer = new StreamWriter(_saveAsCsvDialog.FileName))
            {
                var activeDevice = App.ViewModel.ActiveDevice;

                // Write column header information
                var frequency = 1_000_000 / activeDevice.SamplingInterval;
                writer.WriteLine($"Frequency [kHz];{frequency / 1000.0f}");
                writer.WriteLine($"Start of Measurement;{DateTime.Now:F}");

                var allSeries = ViewModel.AllSeries;
                // With no series only the first two header lines are written.
                if (allSeries.Length == 0)
                    return;

                var selectedRangeMicrosecondsMin = UIThreadData.SelectedRangeMicrosecondsMin;
                var selectedRangeMicrosecondsMax = UIThreadData.SelectedRangeMicrosecondsMax;
                int maxPoints, cnt;
                // Under the global lock, as the network thread moves Start and Count meanwhile.
                using (ChannelBuffer.GlobalLock())
                {
                    // minPoints and maxPoints are samples back to the selection's start and end;
                    // every series' range is copied into its FFT input, oldest sample at index 0.
                    var minPoints = Math.Min(ViewModel.AllSeries[0].Data.Lod0.Count, (int) (-selectedRangeMicrosecondsMin / activeDevice.SamplingInterval));
                    maxPoints = Math.Min(ViewModel.AllSeries[0].Data.Lod0.Count, (int) (-selectedRangeMicrosecondsMax / activeDevice.SamplingInterval));
                    cnt = minPoints - maxPoints;
                    foreach (var serie in ViewModel.AllSeries)
                    {
                        var lod0 = serie.Data.Lod0;
                        Array.Copy(lod0.Buffer, lod0.Start + lod0.Count - minPoints, serie.FFTInput, 0, cnt);
                    }
                }

                if (chartConfig.IsTimeChart)
                {
                    writer.WriteLine("Unit Time;s");
                    writer.WriteLine("Unit Position;nm");
                    writer.WriteLine();

                    if (series.Length != 0)
                    {
                        // Write header
                        writer.WriteLine("Time;" + string.Join(";", series.Select(x => x.Formula.Name)));

                        // Write values in rows
                        for (var i = 0; i < cnt; i++)
                        {
                            // Rows run from the selection's end backwards. Example: frequency
                            // 1000, maxPoints 0, cnt 3 gives times 0, -0.001, -0.002 with values
                            // at indexes 2, 1, 0.
                            writer.Write((((decimal) -maxPoints - i) / frequency).ToString());
                            var index = cnt - i - 1;
                            foreach (var it in series)
                            {
                                writer.Write(';');
                                writer.Write(it.FFTInput[index]);
                            }

                            writer.WriteLine();
                        }
                    }
                }
                else
                {
                    writer.WriteLine("Unit Freq;Hz");
                    // FFTMode 0 is written as amplitude in nm, any other mode as nm/sqrt(Hz).
                    writer.WriteLine($"Unit Amplitude;{(chartConfig.FFTMode == 0 ? "nm" : "nm/sqrt(Hz)")}");
                    writer.WriteLine();

                    if (series.Length != 0)
                    {
                        // Write header
                        writer.WriteLine("Freq;" + string.Join(";", series.Select(x => x.Formula.Name)));

                        // Wait for all jobs to finish
                        while (!FFTSupport.IsResultReady())
                        {
                        }

                        float[] freqY = null;
                        float[] freqX = null;
                        foreach (var serie in series)
                        {
                            // The ref arrays are reused across series; freqY supplies the first
                            // column and freqX is copied back into each series' FFT input as its
                            // column.
                            FFTSupport.CalcForExport(serie.FFTInput, cnt, frequency, chartConfig.FFTMode, chartConfig.WindowingFunction, ref freqY, ref freqX);
                            Array.Copy(freqX, 0, serie.FFTInput, 0, freqX.Length);
                        }

                        for (var i = 0; i < freqY.Length; i++)
                        {
                            writer.Write(freqY[i]);
                            foreach (var it in series)
                            {
                                writer.Write(';');
                                writer.Write(it.FFTInput[i]);
                            }

                            writer.WriteLine();
                        }

                        // Clean
                        freqX = null;
                        freqY = null;
                        GC.Collect();
                    }
                }
            }
        }

        /// <summary>
        /// Creates a series for the formula and adds it to the chart. With existing series, all are
        /// set back to level 0 and the new one takes Start and Count from series 0, so its indexes
        /// line up with theirs.
        /// </summary>
        private ChartSeries CreateChartSeries(ChartPair chart, Formula formula)
        {
            var serie = new ChartSeries(_lod0Capacity, _lodXCapacity, _rawX.Length, formula)
            {
                IsVisibleInFreqChart = !App.ViewModel.IsFeatureMath
            };

            var allSeries = ViewModel.AllSeries;
            using (ViewModel.PreventUpdates())
            using (ChannelBuffer.GlobalLock())
            {
                if (allSeries.Length != 0)
                {
                    foreach (var x in allSeries)
                        x.Data.SetLod(0);
                    serie.Data.Lod0.Start = allSeries[0].Data.Lod0.Start;
                    serie.Data.Lod0.Count = allSeries[0].Data.Lod0.Count;
                }

                chart.Series.Add(serie);
            }

            chart.Time.AxisSetupChanged();
            chart.Freq.AxisSetupChanged();
            _isTimeDataDirty = true;
            return serie;
        }

        /// <summary>
        /// The requery lets AddSeries re-evaluate its limit of three series per chart.
        /// </summary>
        private void AddChartCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            var chart = new ChartPair();
            using (ViewModel.PreventUpdates())
                ViewModel.Charts.Add(chart);
            _isTimeDataDirty = true;
            CommandManager.InvalidateRequerySuggested();
        }

        private void RemoveChartCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            var chart = (ChartPair) e.Parameter;
            using (ViewModel.PreventUpdates())
                ViewModel.Charts.Remove(chart);
        }

        /// <summary>
        /// Offers the formulas not yet on this chart; button 0 is OK and the picked formula is the
        /// list view's current item.
        /// </summary>
        private async void AddSeriesCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            var chart = (ChartPair) e.Parameter;
            var formulas = ViewModel.Formulas.Except(chart.Series.Select(x => x.Formula)).ToList();
            var selector = new FormulaSelector {DataContext = formulas};
            var dialogResult = await App.ContentMessageDialog.ShowAsync(selector, "Add To Chart", Brushes.LightGray, _ => Task.FromResult(true), "OK", "Cancel");
            if (dialogResult == 0)
            {
                if (CollectionViewSource.GetDefaultView(formulas).CurrentItem is Formula result)
                    CreateChartSeries(chart, result);
            }
        }

        private void RemoveSeriesCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            var series = (ChartSeries) e.Parameter;
            // Single throws unless exactly one chart holds the series.
            var chart = ViewModel.Charts.Single(x => x.Series.Contains(series));
            using (ViewModel.PreventUpdates())
                chart.Series.Remove(series);

            chart.Time.AxisSetupChanged();
            chart.Freq.AxisSetupChanged();
            _isTimeDataDirty = true;
        }

        private void ResetChartCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            var chart = (ChartPair) e.Parameter;
            // Lowers each series' offset by its newest level-0 value; the network thread passes
            // this offset to the formula on each batch.
            using (ChannelBuffer.GlobalLock())
                foreach (var series in chart.Series)
                    if (series.Data.Lod0.Count > 0)
                        series.FormulaOffset -= series.Data.Lod0.Buffer[series.Data.Lod0.Start + series.Data.Lod0.Count - 1];

            _isTimeDataDirty = true;
        }

        private void InvalidateChartsCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            _isTimeDataDirty = true;
        }

        private void ExportChartCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            // Finds the chart that owns the config and exports only the series visible in that
            // chart kind.
            var config = (ChartConfig) e.Parameter;
            var chart = ViewModel.Charts.Single(x => x.Time.ChartConfig == config || x.Freq.ChartConfig == config);
            var series = chart.Series.Where(x => config.IsTimeChart ? x.IsVisibleInTimeChart : x.IsVisibleInFreqChart).ToArray();
            SaveAsCsv(config, series);
        }

        private void ResetErrorsCommandAction(object sender, ExecutedRoutedEventArgs e)
        {
            // Sends an error reset through the control client, cancelled with the page's token.
            _socket.ResetErrorAsync(_cts.Token);
        }

        /// <summary>
        /// Edits copies of the formulas while acquisition is paused, then restores the previous
        /// pause state. Read-only formulas are fixed and formulas in use cannot be deleted. A
        /// compile error reopens the editor with the edits kept and the faulty entry selected.
        /// </summary>
        private async void FormulaEditor_Click(object sender, RoutedEventArgs e)
        {
            var usedFormulas = new HashSet<Formula>(ViewModel.AllSeries.Select(x => x.Formula));
            var formulas = new ObservableCollection<FormulaEditor.FormulaVM>(ViewModel.Formulas.Select(x => new FormulaEditor.FormulaVM
            {
                Model = x,
                Name = x.Name,
                Value = x.Value,
                IsEditable = !x.IsReadOnly,
                IsDeletable = !x.IsReadOnly && !usedFormulas.Contains(x)
            }));

            var pauseState = App.ViewModel.IsPaused;
            App.ViewModel.IsPaused = true;

            while (true)
            {
                if (await ContentMessageDialog2.ShowAsync(new FormulaEditor {ItemsSource = formulas}, "Formulas") != 0)
                    break;

                FormulaCompiler.Result result = null;
                // Recompiles the whole list only when a formula is new (no Model) or its value
                // changed; otherwise result stays null and nothing is reapplied.
                if (formulas.Any(x => x.Model == null || x.Model.Value != x.Value))
                {
                    result = FormulaCompiler.Compile(formulas.Select(x => x.Value));
                    if (result.IsError)
                    {
                        await App.ContentMessageDialog.ShowAsync(new TextBlock {Text = string.Format("The content of '{0}' is invalid. Please fix the issue and try again.\n\nFormula: '{1}'\nError: {2}", formulas[result.Index].Name, formulas[result.Index].Value, result.ErrorText)}, "Compile Error", Brushes.LightGray, _ => Task.FromResult(true), "OK");
                        CollectionViewSource.GetDefaultView(formulas).MoveCurrentTo(formulas[result.Index]);
                        continue;
                    }
                }

                using (ViewModel.PreventUpdates())
                {
                    // Applies the edits in order: drop removed formulas, add new ones, update
                    // existing ones, then apply the compiled result to the final list.
                    foreach (var formula in ViewModel.Formulas.Except(formulas.Select(x => x.Model)).ToArray())
                        ViewModel.Formulas.Remove(formula);
                    foreach (var formula in formulas.Where(x => x.Model == null))
                        ViewModel.Formulas.Add(new Formula {Name = formula.Name, Value = formula.Value});
                    foreach (var formula in formulas.Where(x => x.Model != null))
                    {
                        formula.Model.Name = formula.Name;
                        formula.Model.Value = formula.Value;
                    }

                    result?.Apply(ViewModel.Formulas);
                }

                break;
            }

            App.ViewModel.IsPaused = pauseState;
        }
    }
}
