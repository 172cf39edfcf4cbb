/*
 * Drives the alignment page for the active device. On arrival it connects a client to the device's
 * JSON control URL, switches the device into alignment and then polls its state every 50 ms. Each
 * poll reads mode, pilot laser, ECU, master axis and pass mode, and in alignment mode also the
 * contrast of each checked axis, writing the results into the page and the device view model. User
 * changes to pass mode, master axis, pilot laser and ECU go through the same client. A one-slot
 * semaphore keeps polls and user actions from reaching the device at the same time, and one
 * cancellation source, created on arrival and cancelled on leaving, stops them all.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Navigation;
using System.Windows.Threading;
using Albeno.Common.Ui.Views;
using Albeno.Net.Rpc;
using IDS.ViewModel;
using Task = System.Threading.Tasks.Task;

namespace IDS.Views.Alignment
{
    public partial class AlignmentControl : PageBase
    {
        /// <summary>
        /// Created on each arrival and cancelled and cleared on leaving; every device call takes
        /// its token.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Created in OnNavigatedTo, so the timer and every handler depend on that call having run
        /// first.
        /// </summary>
        private IdsClient _socket;

        private IdsMode _mode;
        public IdsMode Mode
        {
            get => _mode;
            set => SetProperty(ref _mode, value);
        }

        private bool _isPilotLaserEnabled;
        public bool IsPilotLaserEnabled
        {
            get => _isPilotLaserEnabled;
            set => SetProperty(ref _isPilotLaserEnabled, value);
        }

        private bool _isEcuEnabled;
        public bool IsEcuEnabled
        {
            get => _isEcuEnabled;
            set => SetProperty(ref _isEcuEnabled, value);
        }

        private IdsDevice _device;
        public IdsDevice Device
        {
            get => _device;
            set => SetProperty(ref _device, value);
        }

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so poll results set bound properties there.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// One slot shared by the poll and user actions: the poll skips a tick when the slot is
        /// taken, while user actions wait for it.
        /// </summary>
        private readonly SemaphoreSlim _inTimer = new SemaphoreSlim(1, 1);

        public AlignmentControl()
        {
            InitializeComponent();
            // The handler is async void, so the try/catch keeps poll errors from reaching the
            // dispatcher.
            _timer.Tick += async (sender, args) =>
            {
                // A failed poll is dropped; the next tick polls again.
                try
                {
                    await TimerTick();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            };
        }

        private async Task TimerTick()
        {
            // Wait(0) returns at once, so a tick that finds a poll or user action running is
            // skipped rather than queued, and slow replies do not pile up ticks.
            if (!_inTimer.Wait(0))
            {
                return;
            }

            try
            {
                // The token is captured once, so the whole poll checks one cancellation source.
                var ct = _cts.Token;

                Mode = await _socket.GetCurrentModeAsync(ct);
                // Checks between reads stop the poll as soon as the page is left, before more
                // state is written.
                ct.ThrowIfCancellationRequested();

                IsPilotLaserEnabled = await _socket.GetPilotLaserEnabledAsync(ct);
                ct.ThrowIfCancellationRequested();

                IsEcuEnabled = await _socket.GetEcuEnabledAsync(ct);
                ct.ThrowIfCancellationRequested();

                Device.MasterAxis = await _socket.GetMasterAxisAsync(ct);
                ct.ThrowIfCancellationRequested();

                Device.PassMode = await _socket.GetPassModeAsync(ct);

                // Uses the mode just read: contrast is fetched only in alignment mode, only for
                // checked axes, and by axis index.
                if (Mode == IdsMode.Alignment)
                {
                    for (var i = 0; i < Device.Axes.Length; i++)
                    {
                        if (Device.Axes[i].IsChecked)
                        {
                            ct.ThrowIfCancellationRequested();
                            
                            var (error, recommendation, c, cOff, cCal) = await _socket.GetContrastInPermilleAsync(i, ct);
                            Device.Axes[i].ErrorText = error;
                            Device.Axes[i].ErrorRecommendationText = recommendation;
                            Device.Axes[i].Contrast = c;
                            Device.Axes[i].ContrastOffset = cOff;
                            // Shows the calibrated value first only when it differs. With c = 500
                            // and cCal = 480 this gives "480 - 500 ‰"; with c = cCal = 500 it
                            // gives "500 ‰", because the null interpolates as empty.
                            Device.Axes[i].ContrastText = $"{(c != cCal ? $"{cCal} - " : null)}{c} ‰";
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the poll quietly; the finally block still frees the slot.
                return;
            }
            finally
            {
                _inTimer.Release();
            }
        }


        #region Overrides of PageBase

        /// <inheritdoc />
        public override async void OnNavigatedTo(NavigationMode mode)
        {
            // Only Back and Forward arrivals are handled; any other navigation mode throws
            // NotSupportedException.
            switch (mode)
            {
                case NavigationMode.Back:
                case NavigationMode.Forward:
                    _cts = new CancellationTokenSource();
                    Device = App.ViewModel.ActiveDevice;
                    // At interval 1 with two or more checked axes, the interval is raised to 2;
                    // with one checked axis it stays 1.
                    if (Device.SamplingInterval == 1)
                    {
                        if (Device.Axes.Count(x => x.IsChecked) > 1)
                        {
                            Device.SamplingInterval = 2;
                        }
                    }
                    _socket = new IdsClient(Device.Device.JsonControlUrl);
                    // The busy indicator's cancel action cancels _cts, which makes the pending
                    // device call throw OperationCanceledException and sends the user back.
                    using (var action = CancellableBusyIndicator.Show(() => _cts.Cancel()))
                    {
                        try
                        {
                            action.Title = "Starting Alignment ...";

                            await _socket.ConnectAsync(_cts.Token);
                            // One poll before the alignment switch fills mode and flags, so the
                            // page shows current values at once.
                            await TimerTick();

                            await GotoAlignmentRunning(_cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            NavigateBack();
                            return;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex);
                            NavigateBack();
                            return;
                        }
                    }
                    // The timer starts only after GotoAlignmentRunning has returned, because every
                    // failure path has already navigated back and returned.
                    _timer.Start();
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <inheritdoc />
        public override void OnNavigatingFrom(NavigationMode mode)
        {
            // Stops first so no new tick starts, then cancels so a running poll or action ends,
            // then closes the client.
            _timer.Stop();

            _cts.Cancel();
            _cts = null;

            _socket.Disconnect();
            _socket = null;
        }

        #endregion


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            NavigateForward();
        }

        private void CheckedAxes_OnFilter(object sender, FilterEventArgs e)
        {
            // Keeps only checked axes in the filtered view; each item is cast to AxisInfo.
            e.Accepted = ((IdsDevice.AxisInfo) e.Item).IsChecked;
        }

        /// <summary>
        /// Walks the device into alignment using goto case fall-through: a measurement is stopped
        /// to idle, idle starts optics alignment, and the starting phase is waited out. For
        /// example, Running leads to idle, then alignment start, then polling until the mode leaves
        /// AlignmentStarting. Any other mode is left as it is.
        /// </summary>
        private async Task GotoAlignmentRunning(CancellationToken ct)
        {
            var mode = await _socket.GetCurrentModeAsync(ct);
            switch (mode)
            {
                case IdsMode.MeasurementStarting:
                case IdsMode.Running:
                    await _socket.GotoIdleModeAsync(ct);
                    goto case IdsMode.Idle;

                case IdsMode.Idle:
                    await _socket.StartOpticsAlignmentAsync(ct);
                    goto case IdsMode.AlignmentStarting;

                case IdsMode.AlignmentStarting:
                    // Reads the mode back to back, with no delay, until it leaves
                    // AlignmentStarting or the token is cancelled.
                    do
                    {
                        mode = await _socket.GetCurrentModeAsync(ct);
                    } while (mode == IdsMode.AlignmentStarting);

                    break;
            }
        }

        private async void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = (ComboBox) sender;

            // The changed setting is found from the property the box is bound to, through either
            // SelectedIndex or SelectedValue.
            var bindingExpression = cb.GetBindingExpression(Selector.SelectedIndexProperty)
                                 ?? cb.GetBindingExpression(Selector.SelectedValueProperty);
            var vm = (IdsDevice)bindingExpression.ResolvedSource;

            // ReSharper disable once PossibleNullReferenceException
            switch (bindingExpression.ResolvedSourcePropertyName)
            {
                case nameof(IdsDevice.PassMode):
                    // The item index is cast straight to IdsPassMode, so the item order must match
                    // the enum values.
                    var passMode = (IdsPassMode)cb.SelectedIndex;
                    // Selection changes caused by the poll writing PassMode find the value already
                    // equal and send nothing.
                    if (passMode == vm.PassMode)
                    {
                        break;
                    }
                    using (var action = CancellableBusyIndicator.Show())
                    {
                        action.Title = "Changing Axis Mode ...";

                        try
                        {
                            // Waits for any running poll to finish and holds polls off until the
                            // change is done.
                            await _inTimer.WaitAsync(_cts.Token);
                            try
                            {
                                // The device goes to idle before the change and is brought back
                                // into alignment after it.
                                await _socket.GotoIdleModeAsync(_cts.Token);
                                await _socket.SetPassModeAsync(passMode, _cts.Token);

                                await GotoAlignmentRunning(_cts.Token);
                            }
                            finally
                            {
                                _inTimer.Release();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Leaving the page cancelled the change.
                        }
                        catch (Exception ex)
                        {
                            // A failed change is dropped; the poll shows what the device has.
                            Debug.WriteLine(ex);
                        }
                    }
                    break;

                case nameof(IdsDevice.MasterAxis):
                    var masterAxis = cb.SelectedIndex;
                    // An index of -1 means no item is selected, so nothing is sent.
                    if (masterAxis == vm.MasterAxis || masterAxis == -1)
                    {
                        break;
                    }
                    // Same sequence as the pass mode change, sending the selected index as the
                    // master axis.
                    using (var action = CancellableBusyIndicator.Show())
                    {
                        action.Title = "Changing Master Axis ...";

                        try
                        {
                            await _inTimer.WaitAsync(_cts.Token);
                            try
                            {
                                await _socket.GotoIdleModeAsync(_cts.Token);
                                await _socket.SetMasterAxisAsync(masterAxis, _cts.Token);

                                await GotoAlignmentRunning(_cts.Token);
                            }
                            finally
                            {
                                _inTimer.Release();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex);
                        }
                    }
                    break;

                case nameof(IdsDevice.SamplingInterval):
                    // SamplingInterval × MaxHistorySamples µs is the largest allowed history; e.g.
                    // interval 2 gives 10,000,000 µs = 10 s.
                    var currentRate = Albeno.Tools.MicrosecondsToTimeSpan((long) App.ViewModel.ActiveDevice.SamplingInterval * App.MaxHistorySamples);
                    // Only history lengths up to that limit stay selectable; each item's Tag holds
                    // its TimeSpan.
                    foreach (FrameworkElement item in cbHistory.Items)
                    {
                        item.IsEnabled = (TimeSpan) item.Tag <= currentRate;
                    }

                    // A history that is unset, or longer than the new limit, is replaced by the
                    // longest item that is still enabled.
                    if (App.ViewModel.HistoryTimeSpan == default || App.ViewModel.HistoryTimeSpan > currentRate)
                    {
                        App.ViewModel.HistoryTimeSpan = (TimeSpan)cbHistory.Items.Cast<FrameworkElement>().Last(x => x.IsEnabled).Tag;
                    }
                    break;
            }
        }

        private async void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Nothing is sent when the box already matches the last read state, as when the poll
            // updates the binding.
            if (((CheckBox) sender).IsChecked == IsPilotLaserEnabled)
            {
                return;
            }
            
            using (var action = CancellableBusyIndicator.Show())
            {
                try
                {
                    // Branches on the state last read from the device, not on the box, and sends
                    // its opposite.
                    if (IsPilotLaserEnabled)
                    {
                        action.Title = "Disabling Pilot Laser ...";
                        await _inTimer.WaitAsync(_cts.Token);
                        try
                        {
                            await _socket.SetPilotLaserEnabledAsync(false, _cts.Token);
                            // Read back inside the semaphore, so the box shows what the device applied.
                            IsPilotLaserEnabled = await _socket.GetPilotLaserEnabledAsync(_cts.Token);
                        }
                        finally
                        {
                            _inTimer.Release();
                        }
                    }
                    else
                    {
                        action.Title = "Enabling Pilot Laser ...";
                        await _inTimer.WaitAsync(_cts.Token);
                        try
                        {
                            await _socket.SetPilotLaserEnabledAsync(true, _cts.Token);
                            // Read back inside the semaphore, so the box shows what the device applied.
                            IsPilotLaserEnabled = await _socket.GetPilotLaserEnabledAsync(_cts.Token);
                        }
                        finally
                        {
                            _inTimer.Release();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            }
        }

        private async void EcuCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Same flow as the pilot laser box: skip when the box already matches, otherwise send
            // the opposite of the last read state and read it back.
            if (((CheckBox)sender).IsChecked == IsEcuEnabled)
            {
                return;
            }
            
            using (var action = CancellableBusyIndicator.Show())
            {
                try
                {
                    if (IsEcuEnabled)
                    {
                        action.Title = "Disabling ECU ...";
                        await _inTimer.WaitAsync(_cts.Token);
                        try
                        {
                            await _socket.SetEcuEnabledAsync(false, _cts.Token);
                            // Read back inside the semaphore, so the box shows what the device applied.
                            IsEcuEnabled = await _socket.GetEcuEnabledAsync(_cts.Token);
                        }
                        finally
                        {
                            _inTimer.Release();
                        }
                    }
                    else
                    {
                        action.Title = "Enabling ECU ...";
                        await _inTimer.WaitAsync(_cts.Token);
                        try
                        {
                            await _socket.SetEcuEnabledAsync(true, _cts.Token);
                            // Read back inside the semaphore, so the box shows what the device applied.
                            IsEcuEnabled = await _socket.GetEcuEnabledAsync(_cts.Token);
                        }
                        finally
                        {
                            _inTimer.Release();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            }
        }
    }
}
