// Replacement for the maker's device library: finds devices by a UDP request sent to the given hosts or, without hosts, broadcast.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Albeno.Net.Discovery
{
    public sealed class IdsDiscoveryService : IDisposable
    {
        private static readonly byte[] Request = Encoding.ASCII.GetBytes("discover");

        private readonly string _staticHosts;
        private readonly CancellationToken _ct;
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };

        /// <summary>
        /// Completes (cancelled) when the token is cancelled.
        /// </summary>
        private readonly Task _cancelled;

        /// <summary>
        /// Kept across calls, so a receive that lost the race against cancellation is not lost.
        /// </summary>
        private Task<UdpReceiveResult> _pendingReceive;

        /// <summary>
        /// staticHosts: "host[:port]" entries separated by ';'; null or empty for a broadcast.
        /// </summary>
        public IdsDiscoveryService(string staticHosts, CancellationToken ct)
        {
            _staticHosts = staticHosts;
            _ct = ct;
            _cancelled = Task.Delay(Timeout.Infinite, ct);
        }

        public void SendDiscover()
        {
            if (string.IsNullOrWhiteSpace(_staticHosts))
            {
                _udp.Send(Request, Request.Length, new IPEndPoint(IPAddress.Broadcast, DefaultPorts.Discovery));
                return;
            }

            foreach (var host in _staticHosts.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = host.Trim().Split(':');
                var port = parts.Length > 1 ? int.Parse(parts[1]) : DefaultPorts.Discovery;
                var address = Dns.GetHostAddresses(parts[0]).First(x => x.AddressFamily == AddressFamily.InterNetwork);
                _udp.Send(Request, Request.Length, new IPEndPoint(address, port));
            }
        }

        /// <summary>
        /// Waits for the next answer; throws OperationCanceledException once the token is cancelled.
        /// </summary>
        public async Task<IdsDiscoveryResult> GetNextResultAsync()
        {
            while (true)
            {
                if (_pendingReceive == null)
                {
                    _pendingReceive = _udp.ReceiveAsync();
                }

                await Task.WhenAny(_pendingReceive, _cancelled).ConfigureAwait(false);
                _ct.ThrowIfCancellationRequested();

                var receive = _pendingReceive;
                _pendingReceive = null;
                try
                {
                    var result = JsonConvert.DeserializeObject<IdsDiscoveryResult>(Encoding.UTF8.GetString((await receive.ConfigureAwait(false)).Buffer));
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (JsonException)
                {
                    // Not an answer of a device: wait for the next one.
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Windows reports an unreachable host's port this way on the next receive.
                }
            }
        }

        public void Dispose()
        {
            _udp.Close();
        }
    }
}
