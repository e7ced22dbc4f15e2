/*
 * Talks to a remote target in two stages over TCP. Connect first performs a handshake on a system
 * port, or on the next port if that fails, to learn a data port, check the connection ID and
 * optionally a compatibility level. It then opens the lasting connection on that data port. Each
 * request that follows goes through Send and then Receive. Both share TransmissionId: Receive
 * accepts a reply only if it carries the current ID, then increments it. Because of this, every
 * Send must be followed by exactly one Receive. SendReceive wraps user data with a controller byte
 * and a length, and runs the pair under a lock.
 */
using RENDANOR.masp1.Shared;
using RENDANOR.StdCmdSet.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace RENDANOR.StdCmdSet.Shared.Communication
{
    public class CommunicationMesSy : ICommunication
    {
        readonly object LockObject = new object();

        TcpClient TcpSocket = null;
        NetworkStream TcpStream = null;
        /// <summary>
        /// Starts at zero for the data connection and advances by one per accepted reply; it is
        /// never reset, so it keeps counting across Disconnect and Connect.
        /// </summary>
        uint TransmissionId;
        /// <summary>
        /// Polling limit in milliseconds for Receive, set by the private Connect to 800.
        /// </summary>
        int StreamTimeout;

        public void Connect(string connectionString)
        {
            bool ok = true;

            if (TcpSocket != null)
                return;

            string[] splitString = connectionString.Split(' ');
            if (splitString.Length != 5)
            {
                throw new ArgumentException("Connection string must contain 5 values: IP ConnectionTimeout ConnectionId RtTimeout CheckCL?");
            }

            // All three numbers are parsed before any socket is opened, so a bad value throws
            // without touching the network.
            ok &= int.TryParse(splitString[1], out int connectionTimeout);
            ok &= int.TryParse(splitString[2], out int connectionId);
            ok &= uint.TryParse(splitString[3], out uint rtTimeout);
            if (!ok)
            {
                throw new ArgumentException("Failed to parse numeric value.");
            }

            // The fifth field enables the compatibility check only when it reads "true" in any
            // letter case.
            Connect(splitString[0], connectionTimeout, connectionId, splitString[4].ToLower() == "true");
            // Values of 200 ms or less are not sent, so the target keeps its own setting; this
            // request also consumes transmission ID 0.
            if (rtTimeout > 200)
            {
                SetSpiCommandTimeout(rtTimeout);
            }
        }

        public void Disconnect()
        {
            if (TcpSocket != null)
                TcpSocket.Close();

            TcpSocket = null;
        }

        public void SendReceive(List<byte> txUserData, out byte[] rxUserData, byte controller = 1)
        {
            lock (LockObject)
            {
                List<byte> packetToBeSent = new List<byte>();
                int lengthOfUserData = txUserData.Count;

                packetToBeSent.Add(controller);
                // The length is a 4-byte big-endian int, so e.g. three data bytes with controller
                // 1 make an 8-byte payload: 01 00 00 00 03 and the data.
                packetToBeSent.AddRange(BigEndianBitConverter.GetBytes(lengthOfUserData));
                packetToBeSent.AddRange(txUserData);

                Send(packetToBeSent, "SPI_SendReceive");
                byte[] fullRxData;
                Receive(out fullRxData, "SPI_SendReceive");
                // The first four bytes of the reply's data string are dropped before the rest is
                // returned.
                rxUserData = fullRxData.Skip(4).ToArray();
            }
        }

        public void Send(List<byte> txData, string command = "")
        {
            if (command == "")
                throw new ArgumentException("TX: Command not specified.");

            List<byte> packetToBeSent = new List<byte>();
            // The frame body is the ID followed by two length-prefixed strings; the length
            // inserted in front counts the body only. For example, "SPI_RtTimeout" with 4 data
            // bytes gives 4 + 17 + 8 = 29, so 33 bytes are written.
            packetToBeSent.AddRange(BigEndianBitConverter.GetBytes(TransmissionId));
            packetToBeSent.AddRange(BuildLvString(command));
            packetToBeSent.AddRange(BuildLvString(txData));

            int bytesInPacket = packetToBeSent.Count;
            packetToBeSent.InsertRange(0, BigEndianBitConverter.GetBytes(bytesInPacket));

            TcpStream.Write(packetToBeSent.ToArray(), 0, packetToBeSent.Count);
        }

        public void Receive(out byte[] rxData, string commandSent = "")
        {
            if (commandSent == "")
                throw new ArgumentException("RX: Command not specified.");

            byte[] received = new byte[4];
            // Wait for the entire header reception
            DateTime startTimeout = DateTime.Now;
            // Bytes are polled every 10 ms instead of reading with a blocking call, so a silent
            // target fails after StreamTimeout rather than blocking.
            while (TcpSocket.Available < 4)
            {
                if (DateTime.Now.Subtract(startTimeout).TotalMilliseconds > StreamTimeout)
                {
                    throw new TimeoutException("Timeout on header reception (" + commandSent + ").");
                }
                Thread.Sleep(10);
            }
            TcpStream.Read(received, 0, 4);
            // This length counts everything after the 4-byte length field itself, matching how
            // Send builds frames.
            int totalDataLength = BigEndianBitConverter.ToInt32(received, 0);

            if (totalDataLength == 0)
                throw new ArgumentException("No data to receive.");
            if (totalDataLength < 0)
                throw new FormatException("Invalid data length received.");

            // Wait for the entire data reception
            startTimeout = DateTime.Now;
            while (TcpSocket.Available < totalDataLength)
            {
                if (DateTime.Now.Subtract(startTimeout).TotalMilliseconds > StreamTimeout)
                {
                    throw new TimeoutException("Timeout on data reception.");
                }
                Thread.Sleep(10);
            }
            received = new byte[totalDataLength];
            TcpStream.Read(received, 0, totalDataLength);

            int index = 0;
            // An ID that does not match throws before the increment, so the expected ID stays the
            // same.
            uint transmissionId = BigEndianBitConverter.ToUInt32(received, index);
            if (TransmissionId != transmissionId)
            {
                throw new FormatException($"Transmission ID mismatch (expected={TransmissionId} received={transmissionId}).");
            }
            TransmissionId++;
            index += 4;
            // Throws if the target reports an error; otherwise returns the index just past the
            // error source text.
            index = ParseErrorCluster(commandSent, received, index);

            // Two 8-byte fields in the reply are skipped without being read.
            index += 8;
            index += 8;

            int commandLength = BigEndianBitConverter.ToInt32(received, index);
            index += 4;
            CheckLength(received, index, commandLength);
            string commandReceived = Encoding.ASCII.GetString(received, index, commandLength);
            index += commandLength;
            // The target may echo the command name or answer "ACK"; either is accepted.
            if ((commandReceived != commandSent) && (commandReceived != "ACK"))
            {
                throw new FormatException("Wrong command response.");
            }

            int dataLength = BigEndianBitConverter.ToInt32(received, index);
            index += 4;
            CheckLength(received, index, dataLength);
            // Any bytes after the data string are ignored.
            rxData = received.Skip(index).Take(dataLength).ToArray();
        }

        private int Connect(string sbRioIp, int tcpReadTimeout, int connectionId, bool checkCompatibilityLevel)
        {
            if (TcpSocket != null)
                throw new InvalidOperationException("TCP connection already opened.");

            int communicationPort = 50064; // Rio 10k
            int tcpTimeout = 800; // 800 MS
            StreamTimeout = tcpTimeout;

            // The handshake runs on a short-lived client that is closed once the data port is
            // known.
            TcpClient tempSock = new TcpClient();
            tempSock.SendTimeout = tcpTimeout;
            tempSock.ReceiveTimeout = tcpTimeout;

            // If the first port fails, WaitConnect has already closed that client, so a fresh one
            // is built for port + 1.
            if (!WaitConnect(tempSock, sbRioIp, communicationPort, tcpTimeout) && !WaitConnect(tempSock = new TcpClient { SendTimeout = tcpTimeout, ReceiveTimeout = tcpTimeout }, sbRioIp, communicationPort + 1, tcpTimeout))
            {
                throw new InvalidOperationException(
                    $"Failed to open system ports 0x{communicationPort.ToString("X4")}/0x{(communicationPort + 1).ToString("X4")}).");
            }

            List<byte> packetToBeSent = new List<byte>();
            // 14 is the body size after this field: ID 4 + command 2 + timeout 4 + connection ID
            // 4.
            packetToBeSent.AddRange(BigEndianBitConverter.GetBytes(14u)); // Length = 14 Bytes
            packetToBeSent.AddRange(BigEndianBitConverter.GetBytes(1u));  // Transmission Id = 1
            packetToBeSent.AddRange(BigEndianBitConverter.GetBytes((ushort)1));  // Command = Connect
            packetToBeSent.AddRange(BigEndianBitConverter.GetBytes(tcpReadTimeout));
            packetToBeSent.AddRange(BigEndianBitConverter.GetBytes(connectionId));

            byte[] dataToBeSend = packetToBeSent.ToArray();
            NetworkStream tcpStream = tempSock.GetStream();
            tcpStream.Write(dataToBeSend, 0, dataToBeSend.Length);

            // Response length: Size (4) + TransmissionId (4) + FirstPort (2) + AssignedConnectionId (4) + OffsetInformation(OffsetCL) (4) + VersionLengh (4) + [Versionlength]
            int expectedResponseLength = 29;
            // Wait for the entire header reception
            DateTime startTimeout = DateTime.Now;
            // Exactly 29 bytes are read; any extra bytes are left unread on the handshake client.
            while (tempSock.Available < expectedResponseLength)
            {
                if (DateTime.Now.Subtract(startTimeout).TotalMilliseconds > tcpTimeout)
                {
                    throw new TimeoutException("Timeout on communication port reception.");
                }
                Thread.Sleep(10);
            }

            byte[] fullData = new byte[expectedResponseLength];
            tcpStream.Read(fullData, 0, expectedResponseLength);

            int bytePosition = 8;
            // The data port sits after the 4-byte size and the 4-byte transmission ID, at bytes
            // 8–9.
            int firstPort = BigEndianBitConverter.ToUInt16(fullData, bytePosition);
            bytePosition += 2;
            uint assignedConnectionId = BigEndianBitConverter.ToUInt32(fullData, bytePosition);
            // The received ID is unsigned, so a negative requested ID can never match and always
            // throws here.
            if (assignedConnectionId != connectionId)
            {
                throw new FormatException($"Connection ID mismatch (requested: {connectionId}, received: {assignedConnectionId}).");
            }

            bytePosition = 14;
            uint offsetInformationForCL = BigEndianBitConverter.ToUInt32(fullData, bytePosition);
            // The offset may be at most 29 − 22 = 7, so the 4-byte read at 18 + offset ends within
            // the buffer; e.g. offset 7 reads bytes 25–28.
            if (offsetInformationForCL > (uint)(fullData.Length - 22))
            {
                throw new FormatException("Invalid compatibility level offset received.");
            }
            int compatibilityLevel = BigEndianBitConverter.ToInt32(fullData, 18 + (int)offsetInformationForCL);
            // The expected level is the revision part of this assembly's version.
            int compatibilityLevelDll = Assembly.GetExecutingAssembly().GetName().Version.Revision;
            if (checkCompatibilityLevel && compatibilityLevel != compatibilityLevelDll)
            {
                throw new InvalidOperationException($"Compatibility level mismatch (RT: {compatibilityLevel}, DLL: {compatibilityLevelDll}).");
            }

            tempSock.Close();

            TcpSocket = new TcpClient();
            TcpSocket.SendTimeout = tcpTimeout;
            TcpSocket.ReceiveTimeout = tcpTimeout;
            TcpSocket.NoDelay = true;

            if (!WaitConnect(TcpSocket, sbRioIp, firstPort, tcpTimeout))
            {
                // On failure TcpSocket is cleared, so a later Connect does not treat the closed
                // client as an open connection.
                TcpSocket = null;
                throw new TimeoutException($"TCP connection timeout to {sbRioIp}:{firstPort}.");
            }
            TcpStream = TcpSocket.GetStream();

            return firstPort;
        }

        /// <summary>
        /// A port that refuses or does not answer in time leaves its client closed, so the caller
        /// takes a new client for the next try.
        /// </summary>
        private static bool WaitConnect(TcpClient client, string ip, int port, int timeout)
        {
            // A refused connection surfaces from Wait as an AggregateException, which is treated
            // the same as a timeout.
            try
            {
                if (client.ConnectAsync(ip, port).Wait(timeout))
                    return true;
            }
            catch (AggregateException)
            {
            }

            client.Close();
            return false;
        }

        private int ParseErrorCluster(string command, byte[] rxData, int index)
        {
            // The error cluster is one status byte, a 4-byte error code and a length-prefixed
            // source text; with status 0 and an empty source it advances 9 bytes.
            bool status = rxData[index++] != 0;
            int errorCode = BigEndianBitConverter.ToInt32(rxData, index);
            index += 4;
            int lengthOfSource = BigEndianBitConverter.ToInt32(rxData, index);
            index += 4;
            CheckLength(rxData, index, lengthOfSource);
            string source = Encoding.ASCII.GetString(rxData, index, lengthOfSource);
            if (status)
            {
                // The source text is read before the status is tested, so a malformed length
                // throws FormatException even when no error is flagged.
                throw new Exception($"LabVIEW error ({command}) {errorCode} ({source})");
            }

            return index + lengthOfSource;
        }

        private static void CheckLength(byte[] data, int index, int length)
        {
            // Written as length > data.Length − index instead of index + length > data.Length, so
            // large lengths cannot overflow the int sum.
            if (index < 0 || index > data.Length || length < 0 || length > data.Length - index)
            {
                throw new FormatException("Invalid length field received.");
            }
        }

        List<byte> BuildLvString(string s)
        {
            return BuildLvString(Encoding.ASCII.GetBytes(s).ToList());
        }

        List<byte> BuildLvString(List<byte> data)
        {
            int length = data.Count;
            var lvString = new List<byte>();
            // A 4-byte big-endian length comes first, e.g. two bytes become 00 00 00 02 followed
            // by those bytes.
            lvString.AddRange(BigEndianBitConverter.GetBytes(length));
            lvString.AddRange(data);
            return lvString;
        }

        private void SetSpiCommandTimeout(uint newValueMs)
        {
            var sendBuffer = new List<byte>();
            sendBuffer.AddRange(BigEndianBitConverter.GetBytes(newValueMs));
            // The new value is sent as a 4-byte big-endian count of milliseconds, and the target
            // must answer with exactly 4 data bytes.
            Send(sendBuffer, "SPI_RtTimeout");

            byte[] rxData;
            Receive(out rxData, "SPI_RtTimeout");
            if (rxData.Length != 4)
                throw new FormatException("SPI_RtTimeout: Invalid user data length.");
        }

        private void SetSpiResetLine(bool state)
        {
            var sendBuffer = new List<byte>();
            // One byte carries the state, and the target must answer with no data bytes.
            sendBuffer.Add(state ? (byte)0x01 : (byte)0x00);
            Send(sendBuffer, "SYS_ResetUc");

            byte[] rxData;
            Receive(out rxData, "SYS_ResetUc");
            if (rxData.Length != 0)
                throw new ArgumentException("SYS_ResetUc: Invalid user data length.");
        }
    }
}
