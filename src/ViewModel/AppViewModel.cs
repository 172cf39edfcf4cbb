/*
 * Holds the application's shared view state and a list of devices built from IdsDiscoveryResult
 * values, each with three fixed axes whose custom names can be saved and restored per serial
 * number. AppViewModel keeps the device collection, the chart time ranges and the run and feature
 * flags. The active device is the one device that has at least one checked axis. IdsDevice builds
 * its axes through the same callback used during deserialization and persists itself as a JSON
 * file named after its encoded serial number. In design mode the view model fills itself with
 * sample devices so the designer has data to show.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Windows;
using Albeno.Common.Ui;
using Albeno.Net.Discovery;
using Albeno.Net.Rpc;
using Albeno.Net.Streaming;
using Albeno.Serialization.Json;
using SciChart.Data.Model;

namespace IDS.ViewModel
{
    public class AppViewModel : BindableBase
    {
        /// <summary>
        /// Single throws when no device, or more than one device, has a checked axis, so callers
        /// rely on exactly one device being selected.
        /// </summary>
        public IdsDevice ActiveDevice => Devices.Where(x => x.IsSelected).Single();

        /// <summary>
        /// Get-only, so bindings always see one collection instance and its contents change in
        /// place.
        /// </summary>
        public ObservableCollection<IdsDevice> Devices { get; } = new ObservableCollection<IdsDevice>();

        private TimeSpan _historyTimeSpan;
        public TimeSpan HistoryTimeSpan
        {
            get => _historyTimeSpan;
            set => SetProperty(ref _historyTimeSpan, value);
        }

        private TimeSpanRange _visibleTimeRangeLimit;
        public TimeSpanRange VisibleTimeRangeLimit
        {
            get => _visibleTimeRangeLimit;
            set => SetProperty(ref _visibleTimeRangeLimit, value);
        }

        private TimeSpanRange _visibleTimeRange;
        public TimeSpanRange VisibleTimeRange
        {
            get => _visibleTimeRange;
            set => SetProperty(ref _visibleTimeRange, value);
        }

        /// <summary>
        /// Starts as an empty zero-to-zero range, while the other two ranges have no initializer.
        /// </summary>
        private TimeSpanRange _selectedTimeRange = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);
        public TimeSpanRange SelectedTimeRange
        {
            get => _selectedTimeRange;
            set => SetProperty(ref _selectedTimeRange, value);
        }

        private bool _isPaused;
        public bool IsPaused
        {
            get => _isPaused;
            set => SetProperty(ref _isPaused, value);
        }

        private bool _isRecording;
        public bool IsRecording
        {
            get => _isRecording;
            set => SetProperty(ref _isRecording, value);
        }

        private bool _isFeatureMath;
        public bool IsFeatureMath
        {
            get => _isFeatureMath;
            set => SetProperty(ref _isFeatureMath, value);
        }

        private bool _isFeatureVibro;

        public bool IsFeatureVibro
        {
            get => _isFeatureVibro;
            set => SetProperty(ref _isFeatureVibro, value);
        }

        public AppViewModel()
        {
            // Only the designer path fills Devices; at run time the constructor leaves the
            // collection empty.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                for (var i = 0; i < 10; i++)
                {
                    var device = new IdsDevice(new IdsDiscoveryResult("127.0.0.1", "Albeno IDS3010", "MyFriendlyName", "00001099", "http://127.0.0.1/", "http://localhost/", "http://localhost/", false)) { MasterAxis = 1, PassMode = IdsPassMode.OneAxisMode};
                    // i % 3 cycles the checked axis through 0, 1, 2, 0, and so on, so the fourth
                    // device (i = 3) again has its first axis checked.
                    device.Axes[i % 3].IsChecked = true;
                    device.Axes[0].Contrast = 500;
                    device.Axes[0].ContrastOffset = 100;
                    device.Axes[0].ContrastText = "0 - xxx";
                    device.Axes[1].Contrast = 750;
                    device.Axes[1].ContrastOffset = 200;
                    Devices.Add(device);
                }
            }
        }
    }

    /// <summary>
    /// Only members marked [DataMember] take part in data-contract serialization: here Axes, and
    /// inside each axis only CustomName.
    /// </summary>
    [DataContract]
    public class IdsDevice : BindableBase
    {
        public IdsDiscoveryResult Device { get; }
        private const string DefaultName = "Noname";

        private string _customName;
        public string CustomName
        {
            get => _customName;
            set => SetProperty(ref _customName, value);
        }

        private int _masterAxis;
        public int MasterAxis
        {
            get => _masterAxis;
            set => SetProperty(ref _masterAxis, value);
        }

        private IdsPassMode _passMode;
        public IdsPassMode PassMode
        {
            get => _passMode;
            set => SetProperty(ref _passMode, value);
        }
        
        /// <summary>
        /// Filled by OnDeserializing, both when the constructor runs and before deserialized data
        /// is read.
        /// </summary>
        private AxisInfo[] _axes;
        [DataMember]
        public AxisInfo[] Axes => _axes;

        [DataContract]
        public class AxisInfo : BindableBase
        {
            public string Name { get; }

            private string _customName;
            [DataMember]
            public string CustomName
            {
                get => _customName;
                set => SetProperty(ref _customName, value);
            }

            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set => SetProperty(ref _isChecked, value);
            }

            private int _contrast;
            public int Contrast
            {
                get => _contrast;
                set => SetProperty(ref _contrast, value);
            }

            private int _contrastOffset;
            public int ContrastOffset
            {
                get => _contrastOffset;
                set => SetProperty(ref _contrastOffset, value);
            }

            private string _contrastText;
            public string ContrastText
            {
                get => _contrastText;
                set => SetProperty(ref _contrastText, value);
            }

            private string _errorText;
            public string ErrorText
            {
                get => _errorText;
                set => SetProperty(ref _errorText, value);
            }

            private string _errorRecommendationText;
            public string ErrorRecommendationText
            {
                get => _errorRecommendationText;
                set => SetProperty(ref _errorRecommendationText, value);
            }

            public ChannelType ChannelType { get; }

            public AxisInfo(string name, ChannelType channelType)
            {
                // The chained assignment gives both the same value, but the object initializers in
                // OnDeserializing then replace CustomName, so Name stays "Axis 1" while CustomName
                // becomes "Noname 1".
                Name = CustomName = name;
                ChannelType = channelType;
            }
        }

        /// <summary>
        /// The serial number is URL-encoded so characters not allowed in a URL become escapes; for
        /// example, serial 00001099 gives "00001099.json".
        /// </summary>
        private string StoragePath => WebUtility.UrlEncode(Device.SerialNumber) + ".json";

        /// <summary>
        /// A device counts as selected as soon as one of its axes is checked, and ActiveDevice
        /// depends on this.
        /// </summary>
        public bool IsSelected => Axes.Any(x => x.IsChecked);

        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        private int _samplingInterval;
        public int SamplingInterval
        {
            get => _samplingInterval;
            set => SetProperty(ref _samplingInterval, value);
        }

        public IdsDevice(IdsDiscoveryResult device)
        {
            Device = device;

            // Falls back to "Noname" when the friendly name is null, empty or only whitespace.
            _customName = string.IsNullOrWhiteSpace(Device.FriendlyName) ? DefaultName : device.FriendlyName;

            // Reusing the deserialization callback gives new and deserialized devices the same
            // three default axes.
            OnDeserializing(default(StreamingContext));
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext ctx)
        {
            _axes = new []
                    {
                        new AxisInfo("Axis 1", ChannelType.Axis1){ CustomName = "Noname 1"},
                        new AxisInfo("Axis 2", ChannelType.Axis2){ CustomName = "Noname 2"},
                        new AxisInfo("Axis 3", ChannelType.Axis3){ CustomName = "Noname 3"}
                    };
        }

        public void LoadUserData()
        {
            // When nothing is loaded, the axes keep their current names.
            if (JsonSerializer.TryLoadApplicationData(StoragePath, out IdsDevice data))
            {
                // Only CustomName is copied back, matched by array index; the stored copy's other
                // values are dropped.
                for (var i = 0; i < Axes.Length; i++)
                {
                    Axes[i].CustomName = data.Axes[i].CustomName;
                }
            }
        }

        public void StoreUserData()
        {
            // Writes the whole device under its serial-based file name; the serializer decides
            // which members land in the file.
            JsonSerializer.StoreApplicationData(StoragePath, this);
        }
    }
}
