// Device stand-in: the device's state and its answers to the control calls.
using System;
using System.Diagnostics;
using Albeno.Net.Rpc;
using Newtonsoft.Json.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// Thread-safe: every connection thread calls in.
    /// </summary>
    internal sealed class DeviceState
    {
        private const int StartingMilliseconds = 500;
        private const int ErrorContrast = 500;
        private static readonly int[] BaseContrast = { 850, 780, 520 };
        private static readonly int[] ContrastOffset = { 20, 30, 40 };

        private readonly object _lock = new object();
        private readonly Random _random = new Random();
        private readonly Stopwatch _sinceModeChange = Stopwatch.StartNew();
        private readonly int[] _contrast = (int[])BaseContrast.Clone();
        private readonly string[] _error = new string[3];
        private IdsMode _mode = IdsMode.Idle;
        private IdsPassMode _passMode = IdsPassMode.ThreeAxisMode;
        private int _masterAxis;
        private bool _pilotLaser;
        private bool _ecu;
        private int _initMode;
        private string _friendlyName = "Stand-in device";

        public DeviceState(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; }

        public string FriendlyName
        {
            get
            {
                lock (_lock)
                {
                    return _friendlyName;
                }
            }
        }

        /// <summary>
        /// Answers one control call; throws InvalidOperationException for calls the device refuses.
        /// </summary>
        public JToken Call(string method, JArray args)
        {
            lock (_lock)
            {
                switch (method)
                {
                    case "GetCurrentMode":
                        return (int)GetMode();
                    case "GotoIdleMode":
                        SetMode(IdsMode.Idle);
                        return null;
                    case "StartOpticsAlignment":
                        SetMode(IdsMode.AlignmentStarting);
                        return null;
                    case "StartMeasurement":
                        SetMode(IdsMode.MeasurementStarting);
                        return null;
                    case "GetPilotLaserEnabled":
                        return _pilotLaser;
                    case "SetPilotLaserEnabled":
                        _pilotLaser = (bool)args[0];
                        return null;
                    case "GetEcuEnabled":
                        return _ecu;
                    case "SetEcuEnabled":
                        _ecu = (bool)args[0];
                        return null;
                    case "GetMasterAxis":
                        return _masterAxis;
                    case "SetMasterAxis":
                        RequireIdle(method);
                        _masterAxis = (int)args[0];
                        return null;
                    case "GetPassMode":
                        return (int)_passMode;
                    case "SetPassMode":
                        RequireIdle(method);
                        _passMode = (IdsPassMode)(int)args[0];
                        return null;
                    case "GetInitMode":
                        return _initMode;
                    case "SetInitMode":
                        _initMode = (int)args[0];
                        return null;
                    case "SetDeviceName":
                        _friendlyName = (string)args[0];
                        return null;
                    case "GetActivatedFeatures":
                        // Purchased options: the stand-in has none.
                        return new JArray();
                    case "GetContrastInPermille":
                    {
                        var axis = (int)args[0];
                        var contrast = MeasureContrast(axis);
                        return new JObject
                        {
                            ["error"] = _error[axis],
                            ["recommendation"] = GetRecommendation(axis),
                            ["contrast"] = contrast,
                            ["contrastOffset"] = ContrastOffset[axis],
                            ["calibratedContrast"] = contrast - ContrastOffset[axis]
                        };
                    }
                    case "GetSignalQuality":
                        return MeasureContrast((int)args[0]);
                    case "GetAxisError":
                    {
                        var axis = (int)args[0];
                        return new JObject { ["error"] = _error[axis], ["recommendation"] = GetRecommendation(axis) };
                    }
                    case "ResetError":
                        Array.Clear(_error, 0, _error.Length);
                        return null;
                    default:
                        throw new InvalidOperationException($"Unknown method {method}");
                }
            }
        }

        /// <summary>
        /// A starting mode turns into its running mode after a moment.
        /// </summary>
        private IdsMode GetMode()
        {
            if (_sinceModeChange.ElapsedMilliseconds >= StartingMilliseconds)
            {
                if (_mode == IdsMode.AlignmentStarting)
                {
                    _mode = IdsMode.Alignment;
                }
                else if (_mode == IdsMode.MeasurementStarting)
                {
                    _mode = IdsMode.Running;
                }
            }

            return _mode;
        }

        private void SetMode(IdsMode mode)
        {
            _mode = mode;
            _sinceModeChange.Restart();
        }

        private void RequireIdle(string method)
        {
            if (GetMode() != IdsMode.Idle)
            {
                throw new InvalidOperationException($"{method} needs Idle mode");
            }
        }

        /// <summary>
        /// The contrast wanders a little around the axis' base; below ErrorContrast an error
        /// latches until ResetError.
        /// </summary>
        private int MeasureContrast(int axis)
        {
            var contrast = _contrast[axis] + _random.Next(-10, 11);
            _contrast[axis] = contrast = Math.Max(BaseContrast[axis] - 60, Math.Min(BaseContrast[axis] + 60, contrast));
            if (contrast < ErrorContrast)
            {
                _error[axis] = $"Low signal contrast on axis {axis + 1}";
            }

            return contrast;
        }

        private string GetRecommendation(int axis) => _error[axis] == null ? null : "Check the alignment of the sensor head to the target mirror";
    }
}
