// Part of the device simulator, a stand-in for RENDANOR hardware: the identification datagrams
// that devices send once a second, and the update server for autoupdater/*.conf, both on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    /// <summary>
    /// Sends one identification datagram per device each second: "RNID", module ID, MAC, IPv4
    /// address, subnet mask, firmware and hardware versions, serial number (16) and product (32).
    /// </summary>
    public class Identification : IDisposable
    {
        public record Device(string ModuleId, byte[] Mac, byte FirmwareMajor, byte FirmwareMinor, byte HardwareMajor, byte HardwareMinor, string Serial, string Product, Func<byte[]> SubnetMask);

        private readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly Timer Timer;

        public Identification(int port, IEnumerable<Device> devices)
        {
            var list = devices.ToList();
            Timer = new Timer(_ =>
            {
                try
                {
                    foreach (var datagram in list.Select(Build))
                        Udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
            }, null, 0, 1000);
        }

        private static byte[] Build(Device device)
        {
            return Encoding.ASCII.GetBytes("RNID" + device.ModuleId).Concat(device.Mac)
                .Concat(new byte[] { 127, 0, 0, 1 }).Concat(device.SubnetMask()).Concat(new byte[] { device.FirmwareMajor, device.FirmwareMinor, device.HardwareMajor, device.HardwareMinor })
                .Concat(Text(device.Serial, 16)).Concat(Text(device.Product, 32)).ToArray();
        }

        private static byte[] Text(string text, int length) => Encoding.ASCII.GetBytes(text.PadRight(length, '\0').Substring(0, length));

        public void Dispose()
        {
            Timer.Dispose();
            // A send still running ends on the closed socket, not on a dropped one.
            Udp.Client.Close();
        }
    }

    /// <summary>
    /// Serves the update files: sections "[module]" with "key=value" lines.
    /// </summary>
    public class UpdateServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly Dictionary<string, string> Files;

        public UpdateServer(int port, Dictionary<string, string> files)
        {
            Files = files;
            Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (Listener.IsListening)
                {
                    var context = Listener.GetContext();
                    using (var response = context.Response)
                    {
                        if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var text))
                        {
                            var body = Encoding.ASCII.GetBytes(text);
                            response.ContentType = "text/plain";
                            response.OutputStream.Write(body, 0, body.Length);
                        }
                        else response.StatusCode = 404;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
        }

        public void Dispose() => Listener.Close();
    }
}
