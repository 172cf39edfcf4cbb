// Replacement for the maker's device library: what the sample stream carries.
namespace Albeno.Net.Streaming
{
    public enum StreamingMode
    {
        /// <summary>
        /// Every sample of every requested channel.
        /// </summary>
        Full
    }
}
