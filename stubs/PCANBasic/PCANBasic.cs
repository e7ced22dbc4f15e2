// Stand-in for the PCAN-Basic driver (namespace PCANBasicCS): only the calls that BelriRel makes.
// Instead of a USB adapter, each channel is a TCP connection to the virtual PCAN channel of the
// device simulator (stubs/DeviceSimulator) on 127.0.0.1, port 65100 or RENDANOR_PCAN_PORT. The
// list of attached channels comes from there too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PCANBasicCS
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_NODRIVER = 0x00400,
        PCAN_ERROR_ILLOPERATION = 0x08000,
        PCAN_ERROR_INITIALIZE = 0x40000,
        PCAN_ERROR_ILLPARAMVAL = 0x80000,
    }

    public enum TPCANParameter : byte
    {
        PCAN_MESSAGE_FILTER = 4,
        PCAN_ATTACHED_CHANNELS_COUNT = 42,
        PCAN_ATTACHED_CHANNELS = 43,
    }

    public enum TPCANMode : byte
    {
        PCAN_MODE_STANDARD = 0,
        PCAN_MODE_EXTENDED = 2,
    }

    [Flags]
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_RTR = 0x01,
        PCAN_MESSAGE_EXTENDED = 0x02,
        PCAN_MESSAGE_FD = 0x04,
        PCAN_MESSAGE_BRS = 0x08,
        PCAN_MESSAGE_ERRFRAME = 0x40,
        PCAN_MESSAGE_STATUS = 0x80,
    }

    public enum TPCANDevice : byte
    {
        PCAN_NONE = 0,
        PCAN_USB = 5,
    }

    public struct TPCANMsgFD
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte DLC;
        public byte[] DATA;
    }

    public struct TPCANChannelInformation
    {
        public ushort channel_handle;
        public uint device_features;
        public uint channel_condition;
    }

    public static class PCANBasic
    {
        public const ushort PCAN_NONEBUS = 0;
        public const uint PCAN_CHANNEL_AVAILABLE = 0x01;
        public const uint PCAN_CHANNEL_OCCUPIED = 0x02;
        public const uint FEATURE_FD_CAPABLE = 0x01;
        public const uint PCAN_FILTER_CLOSE = 0;
        public const uint PCAN_FILTER_OPEN = 1;

        private static readonly Dictionary<ushort, TcpClient> Channels = new Dictionary<ushort, TcpClient>();

        public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, out uint value, uint size)
        {
            value = 0;
            // Only the attached-channel count on PCAN_NONEBUS is answered here, and size is
            // ignored; PCAN-Basic's GetValue supports many more parameters and channels.
            if (channel != PCAN_NONEBUS || parameter != TPCANParameter.PCAN_ATTACHED_CHANNELS_COUNT) return TPCANStatus.PCAN_ERROR_ILLPARAMVAL;
            var status = ListChannels(out var channels);
            value = (uint)channels.Count;
            return status;
        }

        public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, TPCANChannelInformation[] buffer)
        {
            if (channel != PCAN_NONEBUS || parameter != TPCANParameter.PCAN_ATTACHED_CHANNELS) return TPCANStatus.PCAN_ERROR_ILLPARAMVAL;
            var status = ListChannels(out var channels);
            if (channels.Count > buffer.Length) return TPCANStatus.PCAN_ERROR_ILLPARAMVAL;
            channels.CopyTo(buffer);
            return status;
        }

        /// <summary>
        /// The bit rate text ("f_clock_mhz=40, nom_brp=..., data_sjw=...") goes to the simulator,
        /// which runs the channel at the rates it gives.
        /// </summary>
        public static TPCANStatus InitializeFD(ushort channel, string bitrateFd)
        {
            if (Channels.ContainsKey(channel)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
            TcpClient client;
            try
            {
                client = Connect();
            }
            catch (SocketException)
            {
                return TPCANStatus.PCAN_ERROR_NODRIVER;
            }
            var text = Encoding.ASCII.GetBytes(bitrateFd);
            var request = new byte[2 + text.Length];
            request[0] = (byte)(channel >> 8);
            request[1] = (byte)channel;
            text.CopyTo(request, 2);
            var status = Call(client, 'I', request, out _);
            if (status == TPCANStatus.PCAN_ERROR_OK) Channels[channel] = client;
            else client.Close();
            return status;
        }

        public static TPCANStatus SetValue(ushort channel, TPCANParameter parameter, ref uint value, uint size)
        {
            // Only PCAN_MESSAGE_FILTER is accepted and size is ignored; PCAN-Basic's SetValue
            // handles many other parameters.
            if (parameter != TPCANParameter.PCAN_MESSAGE_FILTER) return TPCANStatus.PCAN_ERROR_ILLPARAMVAL;
            return Filter(channel, value == PCAN_FILTER_OPEN ? (byte)0 : (byte)1, 0, 0);
        }

        /// <summary>
        /// Opens reception for the identifiers from fromId to toId, in addition to those open
        /// already.
        /// </summary>
        public static TPCANStatus FilterMessages(ushort channel, uint fromId, uint toId, TPCANMode mode)
        {
            return Filter(channel, mode == TPCANMode.PCAN_MODE_EXTENDED ? (byte)3 : (byte)2, fromId, toId);
        }

        public static TPCANStatus WriteFD(ushort channel, ref TPCANMsgFD message)
        {
            if (!Channels.TryGetValue(channel, out var client)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
            if (message.DLC > 15 || message.DATA == null) return TPCANStatus.PCAN_ERROR_ILLPARAMVAL;
            int length = DlcToLength[message.DLC];
            var request = new byte[6 + length];
            Put32(request, 0, message.ID);
            request[4] = (byte)message.MSGTYPE;
            request[5] = message.DLC;
            Array.Copy(message.DATA, 0, request, 6, Math.Min(length, message.DATA.Length));
            return Call(client, 'W', request, out _);
        }

        public static TPCANStatus ReadFD(ushort channel, out TPCANMsgFD message, out ulong timestamp)
        {
            message = new TPCANMsgFD { DATA = new byte[64] };
            // The timestamp is always 0 in this stub, while PCAN-Basic fills in the reception time
            // in microseconds.
            timestamp = 0;
            if (!Channels.TryGetValue(channel, out var client)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
            var status = Call(client, 'R', new byte[0], out var reply);
            if (status != TPCANStatus.PCAN_ERROR_OK) return status;
            message.ID = (uint)(reply[0] << 24 | reply[1] << 16 | reply[2] << 8 | reply[3]);
            message.MSGTYPE = (TPCANMessageType)reply[4];
            message.DLC = reply[5];
            Array.Copy(reply, 6, message.DATA, 0, reply.Length - 6);
            return status;
        }

        public static TPCANStatus Uninitialize(ushort channel)
        {
            if (!Channels.TryGetValue(channel, out var client)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
            Channels.Remove(channel);
            client.Close();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        private static readonly int[] DlcToLength = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };

        private static TPCANStatus ListChannels(out List<TPCANChannelInformation> channels)
        {
            channels = new List<TPCANChannelInformation>();
            try
            {
                using (var client = Connect())
                {
                    var status = Call(client, 'L', new byte[0], out var reply);
                    for (int i = 0; i + 6 <= reply.Length; i += 6)
                    {
                        var handle = (ushort)(reply[i] << 8 | reply[i + 1]);
                        channels.Add(new TPCANChannelInformation
                        {
                            channel_handle = handle,
                            device_features = reply[i + 2],
                            channel_condition = (uint)(Channels.ContainsKey(handle) ? PCAN_CHANNEL_OCCUPIED : reply[i + 3]),
                        });
                    }
                    return status;
                }
            }
            catch (SocketException)
            {
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        private static TPCANStatus Filter(ushort channel, byte mode, uint fromId, uint toId)
        {
            if (!Channels.TryGetValue(channel, out var client)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
            var request = new byte[9];
            request[0] = mode;
            Put32(request, 1, fromId);
            Put32(request, 5, toId);
            return Call(client, 'F', request, out _);
        }

        private static TcpClient Connect()
        {
            var port = int.TryParse(Environment.GetEnvironmentVariable("RENDANOR_PCAN_PORT"), out var p) ? p : 65100;
            return new TcpClient("127.0.0.1", port) { NoDelay = true };
        }

        /// <summary>
        /// Request: command, 16-bit length, payload. Reply: 32-bit status, 16-bit length, payload.
        /// </summary>
        private static TPCANStatus Call(TcpClient client, char command, byte[] payload, out byte[] reply)
        {
            reply = new byte[0];
            try
            {
                var stream = client.GetStream();
                var request = new byte[3 + payload.Length];
                request[0] = (byte)command;
                request[1] = (byte)(payload.Length >> 8);
                request[2] = (byte)payload.Length;
                payload.CopyTo(request, 3);
                stream.Write(request, 0, request.Length);

                var header = Read(stream, 6);
                reply = Read(stream, header[4] << 8 | header[5]);
                return (TPCANStatus)(uint)(header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]);
            }
            catch (IOException)
            {
                return TPCANStatus.PCAN_ERROR_ILLOPERATION;
            }
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) throw new IOException("Connection closed.");
            return buffer;
        }

        private static void Put32(byte[] buffer, int index, uint value)
        {
            buffer[index] = (byte)(value >> 24);
            buffer[index + 1] = (byte)(value >> 16);
            buffer[index + 2] = (byte)(value >> 8);
            buffer[index + 3] = (byte)value;
        }
    }
}
