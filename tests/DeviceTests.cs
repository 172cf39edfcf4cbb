// Tests of the device library replacements: stored axis names, discovery and rename against the device stand-in, stream decoding.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Albeno.Net.Discovery;
using Albeno.Net.Rpc;
using Albeno.Net.Streaming;
using Albeno.Serialization.Json;
using DeviceStandIn;
using IDS.ViewModel;
using Xunit;

namespace IDS.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void RenamedAxisSurvivesStoreAndLoad()
        {
            // A fresh serial per run gives a file name that no earlier run wrote, so loading can
            // only find what this test stored.
            var serial = "test" + Guid.NewGuid().ToString("N");
            var device = new IdsDevice(new IdsDiscoveryResult("127.0.0.1", null, "Device", serial, null, null, null, false));
            device.Axes[1].CustomName = "Left mirror";
            // The file sits under the application data folder, in a folder named after the entry
            // assembly, or after the assembly of JsonSerializer when GetEntryAssembly returns
            // null. The finally block deletes it even when an assertion fails.
            var program = (Assembly.GetEntryAssembly() ?? typeof(JsonSerializer).Assembly).GetName().Name;
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), program, serial + ".json");
            try
            {
                device.StoreUserData();
                var loaded = new IdsDevice(new IdsDiscoveryResult("127.0.0.1", null, "Device", serial, null, null, null, false));
                loaded.LoadUserData();

                // Only axis index 1 was renamed. The others come back with their default names
                // "Noname n", n counting from 1, so a name stored under the wrong axis fails here.
                Assert.Equal(new[] { "Noname 1", "Left mirror", "Noname 3" }, loaded.Axes.Select(x => x.CustomName));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task DiscoveryFindsStandInAndShowsItsNewName()
        {
            using (var standIn = new StandInDevice(0, 0))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                standIn.Start();
                var hosts = "127.0.0.1:" + standIn.DiscoveryPort;

                var device = new IdsDevice(await DiscoverAsync(hosts, cts.Token));
                Assert.Equal("Stand-in device", device.CustomName);

                var client = new IdsClient(device.Device.JsonControlUrl);
                await client.ConnectAsync(cts.Token);
                await client.SetDeviceName("Bench 2", cts.Token);
                client.Disconnect();

                // A second, separate discovery must report the name set over the control
                // connection, so the name has to come from the device's new reply and not from the
                // first result.
                Assert.Equal("Bench 2", new IdsDevice(await DiscoverAsync(hosts, cts.Token)).CustomName);
            }
        }

        [Fact]
        public void DecodeKeepsSplitPacketAndFillsChannelsInOrder()
        {
            // Flags carry no order, yet the assertions expect targets[0] to hold axis 1 and
            // targets[1] to hold axis 3, matching the order in which each sample's values are
            // written below.
            var stream = new IdsStream("http://127.0.0.1:1/stream", StreamingMode.Full, 1000, ChannelType.Axis3 | ChannelType.Axis1);
            var bytes = new MemoryStream();
            using (var writer = new BinaryWriter(bytes))
            {
                // Two packets of two samples; axis 1 holds 10 * sample, axis 3 holds 10 * sample + 3.
                for (var sample = 0; sample < 4; sample++)
                {
                    if (sample % 2 == 0)
                    {
                        // Each packet starts with its sample count as a 4-byte int. Each sample
                        // then writes axis 1, then axis 3, as 8-byte longs.
                        writer.Write(2);
                    }

                    writer.Write(10L * sample);
                    writer.Write(10L * sample + 3);
                }
            }

            var buffer = bytes.ToArray();
            // Each packet is 4 + 2 samples × 2 channels × 8 = 36 bytes, so the buffer holds 72
            // bytes and packetSize is 36.
            var packetSize = buffer.Length / 2;
            var targets = new[] { new long[4], new long[4] };
            var sampleCount = 0;

            // The first read ends inside the second packet.
            Assert.Equal(packetSize, stream.Decode(buffer, 0, buffer.Length - 5, targets, 4, ref sampleCount));
            // The first call got 67 of the 72 bytes, the whole first packet plus 31 bytes of the
            // second, and returned 36. Only whole packets are consumed and counted, and the unread
            // rest is passed again below.
            Assert.Equal(2, sampleCount);
            Assert.Equal(packetSize, stream.Decode(buffer, packetSize, packetSize, targets, 4, ref sampleCount));
            // The second call starts at byte 36 with the complete second packet and appends its
            // two samples after the first two.
            Assert.Equal(4, sampleCount);

            Assert.Equal(new[] { 0L, 10, 20, 30 }, targets[0]);
            Assert.Equal(new[] { 3L, 13, 23, 33 }, targets[1]);
        }

        /// <summary>
        /// Each call opens its own discovery service, sends one request and returns the first
        /// result, and the service is disposed once that result arrives.
        /// </summary>
        private static async Task<IdsDiscoveryResult> DiscoverAsync(string hosts, CancellationToken ct)
        {
            using (var discovery = new IdsDiscoveryService(hosts, ct))
            {
                discovery.SendDiscover();
                return await discovery.GetNextResultAsync();
            }
        }
    }
}
