// Part of the device simulator, a stand-in for RENDANOR hardware: the FDCAN standard bootloader of
// a node. Requests are 48 bytes (command, 3 reserved, address, length, 32 data bytes, 4 reserved);
// replies are 6 bytes (command, status, 32-bit value).
using System;
using System.Buffers.Binary;

namespace DeviceSimulator
{
    public class FdCanBootloaderNode
    {
        private const byte Ok = 0xA0, UnknownCommand = 0xE0, InvalidDlc = 0xE1;

        /// <summary>
        /// Milliseconds the application needs after a reset, reported by the reset command.
        /// </summary>
        public uint ResetDelay = 100;

        public void Command(CmmMmModule module, byte[] request)
        {
            if (request.Length != 48)
            {
                module.Send(0x4B, Reply(request.Length > 0 ? request[0] : (byte)0, InvalidDlc, 0));
                return;
            }

            switch (request[0])
            {
                case 0x03:
                    module.Send(0x4B, Reply(request[0], Ok, ResetDelay));
                    module.Restart();
                    break;
                default:
                    module.Send(0x4B, Reply(request[0], UnknownCommand, 0));
                    break;
            }
        }

        private static byte[] Reply(byte command, byte status, uint value)
        {
            var reply = new byte[6];
            reply[0] = command;
            reply[1] = status;
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(2), value);
            return reply;
        }
    }
}
