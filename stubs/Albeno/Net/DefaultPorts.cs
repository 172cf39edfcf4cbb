// Replacement for the maker's device library: the default ports of the device's discovery and HTTP services.
namespace Albeno.Net
{
    public static class DefaultPorts
    {
        /// <summary>
        /// Control calls (/control) and the sample stream (/stream).
        /// </summary>
        public const int Http = 9090;

        /// <summary>
        /// UDP discovery requests.
        /// </summary>
        public const int Discovery = 9091;
    }
}
