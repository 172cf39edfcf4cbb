// Replacement for the maker's device library: the stream's channels, one bit per axis.
using System;

namespace Albeno.Net.Streaming
{
    /// <summary>
    /// The names of one axis share its bit: position, amplitude, phase and bias of axis 1 are all
    /// Axis1, and so on.
    /// </summary>
    [Flags]
    public enum ChannelType
    {
        None = 0,
        Axis1 = 1,
        Axis2 = 2,
        Axis3 = 4,
        SensorPosition1 = Axis1,
        SensorPosition2 = Axis2,
        SensorPosition3 = Axis3,
        Ampl = Axis1,
        Phase = Axis2,
        Bias = Axis3
    }
}
