// Replacement for the maker's device library: how the device uses its axes; the alignment page lists the values in this order.
namespace Albeno.Net.Rpc
{
    public enum IdsPassMode
    {
        ThreeAxisMode,
        OneAxisMode
    }
}
