// Device stand-in: answers discovery (UDP), control calls (JSON over HTTP) and the sample stream (HTTP) on a loopback address.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Albeno.Net.Discovery;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// Port 0 takes a free port; the bound ports are readable after construction. Each address
    /// (127.0.0.1 unless given) is a device of its own, with a serial number made from the address.
    /// </summary>
    public sealed class StandInDevice : IDisposable
    {
        private static readonly double[] SineHertz = { 50, 130, 310 };
        private const double SineAmplitude = 1_000_000; // 1 µm in pm
        private const double NoiseAmplitude = 2_000;

        private readonly string _address;
        private readonly DeviceState _state;
        private readonly TcpListener _http;
        private readonly UdpClient _discovery;

        public int HttpPort => ((IPEndPoint)_http.LocalEndpoint).Port;

        public int DiscoveryPort => ((IPEndPoint)_discovery.Client.LocalEndPoint).Port;

        public string JsonControlUrl => $"http://{_address}:{HttpPort}/control";

        public string StreamControlUrl => $"http://{_address}:{HttpPort}/stream";

        public StandInDevice(int httpPort, int discoveryPort, string address = "127.0.0.1")
        {
            var ip = IPAddress.Parse(address);
            var bytes = ip.GetAddressBytes();
            _address = address;
            _state = new DeviceState($"SI{bytes[1] << 16 | bytes[2] << 8 | bytes[3]:D6}");
            _http = new TcpListener(ip, httpPort);
            _http.Start();
            _discovery = new UdpClient(new IPEndPoint(ip, discoveryPort));
        }

        public void Start()
        {
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(DiscoveryLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _http.Stop();
            _discovery.Close();
        }

        private void DiscoveryLoop()
        {
            while (true)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    _discovery.Receive(ref sender);
                    var answer = new IdsDiscoveryResult(_address, "Stand-in", _state.FriendlyName, _state.SerialNumber, JsonControlUrl, StreamControlUrl, null, false);
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    _discovery.Send(bytes, bytes.Length, sender);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Windows reports a client that closed before an answer this way.
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _http.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// One HTTP/1.1 request per connection, answered with Connection: close.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var head = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var target = head[0].Split(' ')[1].Split(new[] { '?' }, 2);
                    var length = head.Where(x => x.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(x => int.Parse(x.Substring(15).Trim())).FirstOrDefault();
                    var body = new byte[length];
                    for (var read = 0; read < length;)
                    {
                        var n = stream.Read(body, read, length - read);
                        if (n == 0)
                        {
                            return;
                        }

                        read += n;
                    }

                    switch (target[0])
                    {
                        case "/control":
                            WriteJson(stream, Control(Encoding.UTF8.GetString(body)));
                            break;
                        case "/stream":
                            var query = (target.Length > 1 ? target[1] : "").Split('&').Select(x => x.Split('=')).Where(x => x.Length == 2).ToDictionary(x => x[0], x => int.Parse(x[1]));
                            WriteSamples(stream, query["interval"], query["channels"], query["count"]);
                            break;
                        default:
                            WriteHead(stream, "404 Not Found", "Content-Length: 0");
                            break;
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("Connection closed in the request head");
                }

                head.Add((byte)b);
            }

            return Encoding.ASCII.GetString(head.ToArray());
        }

        private static void WriteHead(Stream stream, string status, string headers)
        {
            var bytes = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteJson(Stream stream, JObject reply)
        {
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            WriteHead(stream, "200 OK", $"Content-Type: application/json\r\nContent-Length: {bytes.Length}");
            stream.Write(bytes, 0, bytes.Length);
        }

        private JObject Control(string body)
        {
            try
            {
                var request = JObject.Parse(body);
                return new JObject { ["result"] = _state.Call((string)request["method"], (JArray)request["params"]) ?? JValue.CreateNull() };
            }
            catch (Exception e) when (e is InvalidOperationException || e is JsonException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                return new JObject { ["error"] = e.Message };
            }
        }

        /// <summary>
        /// Sends packets of count samples of the requested axes (bits of channels), each packet
        /// once its last sample is due, until the client goes away. Per axis a sine of 1 µm with a
        /// little noise, in pm.
        /// </summary>
        private static void WriteSamples(Stream stream, int interval, int channels, int count)
        {
            WriteHead(stream, "200 OK", "Content-Type: application/octet-stream");
            var axes = Enumerable.Range(0, 3).Where(x => (channels & (1 << x)) != 0).ToArray();
            var values = new long[count * axes.Length];
            var packet = new byte[sizeof(int) + values.Length * sizeof(long)];
            BitConverter.GetBytes(count).CopyTo(packet, 0);
            var random = new Random();
            var clock = Stopwatch.StartNew();
            for (long sample = 0; ; sample += count)
            {
                // Elapsed ticks are 100 ns: / 10 gives µs.
                while ((clock.Elapsed.Ticks / 10 / interval) < sample + count)
                {
                    Thread.Sleep(1);
                }

                for (var s = 0; s < count; s++)
                {
                    var seconds = (sample + s) * interval * 1e-6;
                    for (var a = 0; a < axes.Length; a++)
                    {
                        var sine = SineAmplitude * Math.Sin(2 * Math.PI * SineHertz[axes[a]] * seconds);
                        values[s * axes.Length + a] = (long)(sine + NoiseAmplitude * (random.NextDouble() * 2 - 1));
                    }
                }

                Buffer.BlockCopy(values, 0, packet, sizeof(int), values.Length * sizeof(long));
                stream.Write(packet, 0, packet.Length);
            }
        }
    }
}
