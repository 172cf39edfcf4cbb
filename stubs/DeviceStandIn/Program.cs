// Device stand-in: console entry point; arguments [httpPort] [discoveryPort] [address], runs until stopped (Ctrl+C).
using System;
using System.Threading;
using Albeno.Net;

namespace DeviceStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var httpPort = args.Length > 0 ? int.Parse(args[0]) : DefaultPorts.Http;
            var discoveryPort = args.Length > 1 ? int.Parse(args[1]) : DefaultPorts.Discovery;
            var address = args.Length > 2 ? args[2] : "127.0.0.1";
            var device = new StandInDevice(httpPort, discoveryPort, address);
            device.Start();
            Console.WriteLine($"Discovery: udp {address}:{device.DiscoveryPort}");
            Console.WriteLine($"Control:   {device.JsonControlUrl}");
            Console.WriteLine($"Stream:    {device.StreamControlUrl}");
            Console.WriteLine("Running until stopped (Ctrl+C).");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
