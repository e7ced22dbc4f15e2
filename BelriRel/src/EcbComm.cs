/*
 * Implements the communication interface over UDP instead of a CAN adapter. Each frame is wrapped
 * in an ASCII-tagged datagram, and replies come back as one datagram holding fixed-size message
 * records. All socket and queue state is static, so instances share one TX and one RX client, and
 * each Init replaces the previous pair. Init must run first: it validates the connection string,
 * opens the sockets, queries the firmware version and switches the target into its bootloader,
 * while Close switches it back and releases the sockets. After each WriteMessage, the next
 * ReadMessage blocks for one reply datagram and queues its records, and later reads drain that
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal class EcbComm : IComm
    {
        // stick with single instance as we can only open UDP ports once
        private static UdpClient UdpTx = null;
        private static UdpClient UdpRx = null;
        private static IPEndPoint EcbRxEndPoint = null;

        private static List<FdCanMessage> LastMessages = new List<FdCanMessage>();
        private static bool UdpSendWasTriggered = false;
        /// <summary>
        /// Set in Init from the firmware major version; frames with extended IDs require it.
        /// </summary>
        private static bool ExtendedCommandSet = false;
        /// <summary>
        /// Chooses the enter command and, when false, makes the extended command set mandatory.
        /// </summary>
        private static bool ResetCurrentSources;

        private static string ExtendedCommandSetError;

        public EcbComm(bool resetCurrentSources)
        {
            ResetCurrentSources = resetCurrentSources;
        }

        public void Init(string connection, BitTiming nominal, BitTiming data)
        {
            // ip=192.168.222.1;clock=40000000;brs=1
            if (!KeyParser.ToString(connection, "ip", out string ip))
            {
                throw new ArgumentException("Key 'ip' not found in connection string.");
            }

            if (!KeyParser.ToInt(connection, "clock", out int device_clock))
            {
                throw new ArgumentException("Key 'clock' not found in connection string.");
            }

            if (KeyParser.ToBool(connection, "fd", out bool fd))
            {
                if (fd)
                {
                    throw new ArgumentException("FD mode not supported.");
                }
            }

            if (KeyParser.ToBool(connection, "brs", out bool brs))
            {
                if (brs)
                {
                    throw new ArgumentException("BRS not supported.");
                }
            }

            if (device_clock != 40000000)
            {
                throw new ArgumentException("Kernel clock of 40 MHz is required.");
            }

            // Sockets from a previous Init are closed first, because the fixed local ports could
            // not be bound a second time.
            if (UdpTx != null) UdpTx.Close();
            if (UdpRx != null) UdpRx.Close();

            // TX port always 55555
            UdpTx = new UdpClient(55555);
            // The TX client sends from local port 55555 to port 55111 on the device.
            UdpTx.Connect(ip, 55111);

            // RX port always 55112
            UdpRx = new UdpClient(55112);
            // Receives on this socket block for at most 2000 ms, and a timeout raises
            // SocketException.
            UdpRx.Client.ReceiveTimeout = 2000;
            EcbRxEndPoint = new IPEndPoint(IPAddress.Any, 55112);

            // The version query runs before the bootloader command because its result decides
            // whether that command is allowed.
            ReadFirmwareVersion(out int versionmajor, out _);

            // ECB firmware V2.0 introduces extended CAN commands like leave/enter bootloader(flash) and is generally a mandatory version
            ExtendedCommandSet = (versionmajor >= 2);

            // Since V1.4 enter bootloader is activated by <ENTERBOOTLOADER?> while <ENTERNRSTLOADER?> will only start the bootloader and won't boot from flash via NRST and BOOT0.
            // Since V2.0 all commands are always available.

            ExtendedCommandSetError = "Extended command set not supported by connected ECB (firmware >= V2.0 required).";

            if (!ResetCurrentSources && !ExtendedCommandSet)
            {
                throw new System.NotSupportedException(ExtendedCommandSetError);
            }

            // ECB firmware V2.0 and newer have bootloader start via NRST and BOOT0 after downloaded program quits or times out!
            EnterLeaveBootloader(ResetCurrentSources ? "ENTERBOOTLOADER?" : "ENTERNRSTLOADER?");
        }

        public void ConfigureFilter(bool enableAll)
        {
            // "clock=40000000;fd=0" UDP is always bypassing the CAN-Bus
        }

        public void ConfigureFilter(bool isExtendedId, uint rangeMin, uint rangeMax)
        {
            // "clock=40000000;fd=0" UDP is always bypassing the CAN-Bus
        }

        public void WriteMessage(FdCanMessage message)
        {
            byte[] bytes;

            // The per-frame timeout sent to the device is 100 ms by default and is raised to 1500
            // ms for the frames matched below by DLC and first payload byte.
            UInt16 timeout = 100; // ms

            // Call Read_Write_To_Flash
            if ((message.Dlc == 8) && (message.Data[0] == 0x43))
            {
                timeout = 1500;
            }

            // Call Erase_Flash_App(App_Flash_Pages, Request.Tail);
            if ((message.Dlc == 14) && (message.Data[0] == 0x00))
            {
                timeout = 1500;
            }

            // Call Erase_Flash_App(App_Flash_Pages, Request.Tail);
            if ((message.Dlc == 14) && (message.Data[0] == 0xC8))
            {
                timeout = 1500;
            }

            // Extended IDs use the longer header, which needs firmware with the extended command
            // set. After the tag come the constant words 65535, 65535 and 0, the bytes 0x00 and
            // 0x01, then the ID, the timeout and the payload.
            if (message.IsExtendedId)
            {
                if (!ExtendedCommandSet)
                {
                    throw new NotSupportedException(ExtendedCommandSetError);
                }

                bytes = Encoding.ASCII.GetBytes("BOOTLOADERCOMMAND?")
                    .Concat(BigEndianBitConverter.GetBytes((UInt16)65535))
                    .Concat(BigEndianBitConverter.GetBytes((UInt16)65535))
                    .Concat(BigEndianBitConverter.GetBytes((UInt16)0))
                    .Concat(new byte[] { 0x00 })
                    .Concat(new byte[] { 0x01 })
                    .Concat(BigEndianBitConverter.GetBytes(message.Id))
                    .Concat(BigEndianBitConverter.GetBytes(timeout))
                    .Concat(message.Data)
                    .ToArray();
            }
            else
            {
                // Standard IDs are cast to 16 bits, so only the low 16 bits of Id are sent,
                // followed by the timeout and the payload.
                bytes = Encoding.ASCII.GetBytes("BOOTLOADERCOMMAND?")
                    .Concat(BigEndianBitConverter.GetBytes((UInt16)message.Id))
                    .Concat(BigEndianBitConverter.GetBytes(timeout))
                    .Concat(message.Data)
                    .ToArray();
            }

            UdpTx.Send(bytes, bytes.Length);
            
            // Flags that the next ReadMessage must wait for the device's reply datagram.
            UdpSendWasTriggered = true;
        }

        /// <summary>
        /// Returns false only when nothing is queued and no send is pending; a pending send makes
        /// this call block until a datagram arrives or the receive timeout throws.
        /// </summary>
        public bool ReadMessage(out FdCanMessage message)
        {
            // for flash write and erase operations we must wait for the response of the entire program download
            if (UdpSendWasTriggered)
            {
                UdpSendWasTriggered = false;
                // Unread records from an earlier reply are dropped before the new datagram is
                // parsed.
                LastMessages.Clear();
                byte[] received = UdpRx.Receive(ref EcbRxEndPoint);
                LastMessages = DeserializeMessages(received);
            }

            if (LastMessages.Count == 0)
            {
                message = new FdCanMessage();
                return false;
            }

            // Records are handed out in datagram order, one per call.
            message = LastMessages[0];
            LastMessages.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// LEAVEBOOTLOADER? is sent only while the TX socket is open, so a second Close does
        /// nothing; the RX socket is still needed to read the echo, which is why it closes
        /// afterwards.
        /// </summary>
        public void Close()
        {
            // enter_leave_bootloader_t toggle so we use LEAVEBOOTLOADER this time
            if (UdpTx != null)
            {
                EnterLeaveBootloader("LEAVEBOOTLOADER?");
                UdpTx.Close();
                UdpTx = null;
            }

            if (UdpRx != null)
            {
                UdpRx.Close();
                UdpRx = null;
            }
        }

        private void EnterLeaveBootloader(string txMessage)
        {
            // The expected answer is the request with '?' replaced by '!', so 'LEAVEBOOTLOADER?'
            // expects 'LEAVEBOOTLOADER!'; any other text throws.
            string rxMessage = txMessage.Replace("?", "!");
            byte[] tx = Encoding.ASCII.GetBytes(txMessage);
            UdpTx.Send(tx, tx.Length);

            byte[] rx = UdpRx.Receive(ref EcbRxEndPoint);
            string answer = Encoding.ASCII.GetString(rx);
            if (rxMessage != answer)
            {
                throw new BootloaderException("Failed to enter/leave bootloader.");
            }

            // ECB seems to need a lot of time between CAN frames and takes too long to enter the bootloader
            System.Threading.Thread.Sleep(100);
        }

        private void ReadFirmwareVersion(out int major, out int minor)
        {
            // defaults to oldest version when query fails
            major = 1;
            minor = 20;

            byte[] tx = Encoding.ASCII.GetBytes("READREGISTER?")
                    .Concat(BigEndianBitConverter.GetBytes(0U))
                    .ToArray();

            UdpTx.Send(tx, tx.Length);

            byte[] response;

            try
            {
                response = UdpRx.Receive(ref EcbRxEndPoint);
            }
            catch (SocketException)
            {
                return;
            }

            // A valid reply has 17 bytes and starts with 'READREGISTER!'; bytes 15 and 16 hold the
            // major and minor version.
            if (response.Length != 17)
                return;

            if (Encoding.ASCII.GetString(response, 0, "READREGISTER".Length + 1) != "READREGISTER!")
                return;

            major = response[15];
            minor = response[16];
        }

        private List<FdCanMessage> DeserializeMessages(byte[] rx)
        {
            // Each received message (14 bytes)
            //  0   DLC
            //  1   USE_FD_TRANSCEIVER
            //  2   ID 
            //  6   payload[8]

            List<FdCanMessage> messages = new List<FdCanMessage> { };

            const int header_size  = 6;
            const int payload_size = 8;

            int index = 0;
            while (index < rx.Length)
            {
                if (rx.Length - index < header_size)
                {
                    throw new BootloaderException("Malformed response received from ECB (truncated message header).");
                }

                // The count byte becomes the message DLC, and the flag byte becomes IsExtendedId
                // through the constructor's first argument.
                int byte_count      = rx[index++];
                int use_fd          = rx[index++];
                uint id             = BigEndianBitConverter.ToUInt32(rx, index); index += 4;

                // Counts above 8, or beyond the remaining bytes, throw instead of reading past the
                // buffer; a final record may omit its unused padding because the index then simply
                // moves past the end.
                if ((byte_count > payload_size) || (rx.Length - index < byte_count))
                {
                    throw new BootloaderException(string.Format("Malformed response received from ECB (invalid payload length {0}).", byte_count));
                }

                byte[] payload      = rx.Skip(index).Take(byte_count).ToArray(); index += payload_size; // skip payload and packing

                messages.Add(new FdCanMessage(use_fd > 0, id, byte_count, payload));
            }

            return messages;
        }
    }
}
