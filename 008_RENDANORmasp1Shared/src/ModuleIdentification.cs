/*
 * A socket bound to the port on every local address takes datagrams until a deadline fixed once at
 * the start. Each datagram goes to IdentificationMessage.Parse, and any it returns null for are
 * dropped. The rest are keyed by their Mac, so a later message from the same address replaces an
 * earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using RENDANOR.masp1.Shared.Base;

namespace RENDANOR.masp1.Shared
{
    public static class ModuleIdentification
    {
        /// <summary>
        /// Listens on the UDP port for the whole timeout and returns one message per MAC address,
        /// the last one received.
        /// </summary>
        public static void ReceiveAllBlocking(int port, int timeoutSeconds, out List<IdentificationMessage> messages)
        {
            var byMac = new Dictionary<string, IdentificationMessage>();
            // A timeout of 0 or less leaves no time, so the loop never runs and the list comes
            // back empty.
            var end = DateTime.Now.AddSeconds(timeoutSeconds);

            using (var udp = new UdpClient())
            {
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));

                for (var left = end - DateTime.Now; left > TimeSpan.Zero; left = end - DateTime.Now)
                {
                    // The receive timeout is recomputed on each pass from the time left. It is at
                    // least 1 ms because 0 would make the socket wait without limit; for example,
                    // 2.4 s left gives 2400.
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
                    byte[] data;
                    try
                    {
                        IPEndPoint remote = null;
                        data = udp.Receive(ref remote);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        // Only a timeout ends the wait quietly; any other socket error leaves the
                        // method as an exception.
                        break;
                    }

                    var message = IdentificationMessage.Parse(data);
                    if (message != null)
                        byMac[message.Mac] = message;
                }
            }

            messages = byMac.Values.ToList();
        }
    }
}
