// Replacement for the maker's device library: the device's operating modes.
namespace Albeno.Net.Rpc
{
    public enum IdsMode
    {
        Idle,
        AlignmentStarting,
        Alignment,
        MeasurementStarting,
        Running
    }
}
