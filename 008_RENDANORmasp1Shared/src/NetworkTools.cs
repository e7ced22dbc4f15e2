using System.Net.NetworkInformation;
using System.Text;

namespace RENDANOR.masp1.Shared
{
    public static class NetworkTools
    {
        /// <summary>
        /// Sends one ICMP echo carrying the text and waits up to timeout milliseconds.
        /// </summary>
        public static PingReply Ping(string hostNameOrAddress, string text, int timeout)
        {
            using (var ping = new Ping())
                return ping.Send(hostNameOrAddress, timeout, Encoding.ASCII.GetBytes(text));
        }
    }
}
