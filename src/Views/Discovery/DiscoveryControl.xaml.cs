/*
 * Runs device discovery when the page is entered going forward or when Refresh is clicked, and
 * fills the shared App.ViewModel.Devices list with one entry per address. Each added device gets
 * handlers: a device rename is sent to the device over a client connection, axis check changes
 * enable or disable devices and the Next button, and axis renames are stored. Both discovery runs
 * and renames share the cancellation source in _cts, which StopDiscovery cancels and clears when
 * leaving the page or before a new run.
 */
using Albeno.Common.Ui.Views;
using Albeno.Net.Discovery;
using Albeno.Net.Rpc;
using IDS.ViewModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;

namespace IDS.Views.Discovery
{
	public partial class DiscoveryControl : PageBase
	{
		/// <summary>
		/// Holds the source for the running discovery only; null when none runs.
		/// </summary>
		private CancellationTokenSource _cts;

		public DiscoveryControl() => InitializeComponent();

		public override async void OnNavigatedTo(System.Windows.Navigation.NavigationMode mode)
		{
			// Only forward navigation starts discovery, so returning to this page keeps the list
			// it already has.
			if (mode == System.Windows.Navigation.NavigationMode.Forward)
			{
				await DiscoverAsync();
			}
		}

		public override void OnNavigatingFrom(System.Windows.Navigation.NavigationMode mode)
		{
			StopDiscovery();
		}

		private async void Refresh_Click(object sender, RoutedEventArgs e)
		{
			// The discovery loop has no exit except OperationCanceledException, so cancelling the
			// earlier run is what ends it before the new one starts.
			StopDiscovery();
			await DiscoverAsync();
		}

		private async Task DiscoverAsync()
		{
			btnNext.IsEnabled = false;
			_cts = new CancellationTokenSource();
			// Clearing drops earlier devices together with the handlers attached to them.
			App.ViewModel.Devices.Clear();
			using (var ds = new IdsDiscoveryService(App.Settings.StaticHosts, _cts.Token))
			{
				ds.SendDiscover();
				while (true)
				{
					IdsDiscoveryResult device;
					try
					{
						device = await ds.GetNextResultAsync();
					}
					catch (OperationCanceledException)
					{
						return;
					}

					// A result whose address is already listed is ignored, so repeated replies
					// from one device add it only once.
					if (!App.ViewModel.Devices.Any(x => x.Device.Address == device.Address))
					{
						var idsDevice = new IdsDevice(device) { SamplingInterval = 1 };
						idsDevice.LoadUserData();
						idsDevice.PropertyChanged += async (s, e) =>
						{
							switch (e.PropertyName)
							{
								case nameof(IdsDevice.CustomName):
									// The running discovery's token is used, so a rename is cancelled
									// when discovery stops; with none running (after coming back from the
									// next page) it is sent uncancelled. Failures are dropped
									// without notice, and the client is closed either way.
									var ct = _cts?.Token ?? CancellationToken.None;
									var socket = new IdsClient(idsDevice.Device.JsonControlUrl);
									try
									{
										await socket.ConnectAsync(ct);
										await socket.SetDeviceName(idsDevice.CustomName, ct);
									}
									catch
									{
									}
									finally
									{
										socket.Disconnect();
									}
									break;
							}
						};
						foreach (var ai in idsDevice.Axes)
						{
							ai.PropertyChanged += (s, e) =>
							{
								switch (e.PropertyName)
								{
									case nameof(IdsDevice.AxisInfo.IsChecked):
										// With sel 0 every device is enabled; with sel 1 or more,
										// only selected devices stay enabled and Next becomes
										// clickable.
										var sel = App.ViewModel.Devices.Count(x => x.IsSelected);
										foreach (var dev in App.ViewModel.Devices)
											dev.IsEnabled = sel < 1 || dev.IsSelected;
										btnNext.IsEnabled = sel > 0;
										break;
									case nameof(IdsDevice.AxisInfo.CustomName):
										// An axis rename persists the device's user data right
										// away.
										idsDevice.StoreUserData();
										break;
								}
							};
						}
						App.ViewModel.Devices.Add(idsDevice);
					}
				}
			}
		}

		private void StopDiscovery()
		{
			_cts?.Cancel();
			_cts = null;
		}

		private async void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var source = (TextBlock)sender;
			var path = source.GetBindingExpression(TextBlock.TextProperty);

			// bind a tmp element to the textblock for getting the current value without adding a listener
			var tmpElement = new FrameworkElement();
			// The TwoWay binding reads the TextBlock's source property into Tag and lets a later
			// write to Tag flow back to that property.
			BindingOperations.SetBinding(tmpElement, TagProperty, new Binding(path.ParentBinding.Path.Path)
			{
				Source = path.DataItem,
				Mode = BindingMode.TwoWay,
			});

			var editor = new TextBox
			{
				Text = (string)tmpElement.Tag
			};

			var result = await App.ContentMessageDialog.ShowAsync(editor, "Enter new name", Brushes.LightGray,
				delegate
				{
					// The dialog's check accepts any input.
					return Task.FromResult(true);
				}, "OK", "Cancel");

			// Result 0 is the first button, OK; only then is the edited text written back through
			// the binding.
			if (result == 0)
				tmpElement.Tag = editor.Text;
			// Removing the binding detaches the throwaway element from the source.
			BindingOperations.ClearAllBindings(tmpElement);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			NavigateForward();
		}
	}
}
