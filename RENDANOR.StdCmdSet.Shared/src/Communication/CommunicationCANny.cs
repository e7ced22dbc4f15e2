/*
 * Opens a TCP connection to a fixed port, then sends and receives length-prefixed frames. Each
 * frame is a two-byte ASCII signature, a big-endian 16-bit payload length and the payload. Connect
 * must succeed before Send or Receive, because both use the stream it creates. SendReceive pairs
 * one Send with one Receive under a lock, so concurrent callers cannot interleave requests and
 * replies. Disconnect clears both fields so Connect can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Communication
{
    public class CommunicationCANny : ICommunication
    {
        /// <summary>
        /// Only SendReceive takes this lock; direct calls to Send or Receive are not serialized
        /// against each other.
        /// </summary>
        private readonly object LockObject = new object();

        private const string Signature = "Fd";
        TcpClient TcpSocket;
        NetworkStream TcpStream;

        public void Connect(string connectionString)
        {
            // A second Connect while already connected returns without parsing the new string, so
            // the old target and timeout stay in force.
            if (TcpSocket != null)
                return;

            string[] splitString = connectionString.Split(' ');
            if (splitString.Length != 2)
            {
                throw new ArgumentException("Connection string must contain 2 values: IP TIMEOUT");
            }

            string ip = splitString[0];
            if (!int.TryParse(splitString[1], out var tcpTimeout))
            {
                throw new ArgumentException("Failed to parse timeout.");
            }

            const int tcpPort = 65000;

            TcpSocket = new TcpClient { NoDelay = true };
            try
            {
                if (!TcpSocket.ConnectAsync(ip, tcpPort).Wait(tcpTimeout))
                {
                    throw new TimeoutException($"TCP connection timeout to {ip}:{tcpPort}.");
                }
            }
            catch
            {
                // A failed connect leaves no socket behind, so Connect can be tried again.
                Disconnect();
                throw;
            }
            TcpStream = TcpSocket.GetStream();

            TcpSocket.ReceiveBufferSize = 1024 * 1024 * 32;
            TcpSocket.SendTimeout = tcpTimeout;
            TcpSocket.ReceiveTimeout = tcpTimeout;
            TcpStream.WriteTimeout = tcpTimeout;
            TcpStream.ReadTimeout = tcpTimeout;
        }

        public void Disconnect()
        {
            if (TcpStream != null)
                TcpStream.Close();
            if (TcpSocket != null)
                TcpSocket.Close();

            TcpStream = null;
            TcpSocket = null;
        }

        public void SendReceive(List<byte> txData, out byte[] rxData, byte controller = 1)
        {
            lock (LockObject)
            {
                Send(txData);
                Receive(out rxData);
            }
        }

        public void Send(List<byte> txData, string command = "")
        {
            // The 1448-byte cap keeps the length within the 16-bit field; e.g. 10 payload bytes go
            // out as a 14-byte frame with length bytes 00 0A.
            if (txData.Count > 1448)
                throw new ArgumentException($"Maximum user data length limited to {1448} bytes.");

            byte[] dataToBeSent = txData.ToArray();

            var list = new List<byte>();
            // Requests carry the upper-case signature, while replies must carry the lower-case
            // one.
            list.AddRange(Encoding.ASCII.GetBytes(Signature.ToUpper()));
            list.AddRange(BigEndianBitConverter.GetBytes((ushort)dataToBeSent.Length));
            list.AddRange(dataToBeSent);

            TcpStream.Write(list.ToArray(), 0, list.Count);
        }

        public void Receive(out byte[] rxData, string commandSent = "")
        {
            byte[] packet = new byte[4];
            TcpStream.Read(packet, 0, 4);

            string signatureOfAnswer = Encoding.ASCII.GetString(packet, 0, 2);
            if (signatureOfAnswer != Signature.ToLower())
            {
                throw new FormatException("Invalid signature read.");
            }
            // A length of zero skips the loop below and yields an empty array.
            ushort dataToBeReceived = BigEndianBitConverter.ToUInt16(packet, 2);
            packet = new byte[dataToBeReceived];

            // The payload may arrive in several segments.
            for (int received = 0, count; received < packet.Length; received += count)
            {
                count = TcpStream.Read(packet, received, packet.Length - received);
                if (count == 0)
                    throw new FormatException("Connection closed before the data was received.");
            }

            rxData = packet;
        }
    }
}
