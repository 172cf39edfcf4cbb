// Replacement for the maker's device library: one device's answer to a discovery request.
namespace Albeno.Net.Discovery
{
    /// <summary>
    /// The device answers with this object as JSON; the constructor's parameter names are the
    /// JSON property names.
    /// </summary>
    public class IdsDiscoveryResult
    {
        public string Address { get; }

        public string FriendlyName { get; }

        public string SerialNumber { get; }

        public string JsonControlUrl { get; }

        public string StreamControlUrl { get; }

        public IdsDiscoveryResult(string address, string model, string friendlyName, string serialNumber, string jsonControlUrl, string streamControlUrl, string webUrl, bool isBusy)
        {
            Address = address;
            FriendlyName = friendlyName;
            SerialNumber = serialNumber;
            JsonControlUrl = jsonControlUrl;
            StreamControlUrl = streamControlUrl;
        }
    }
}
