/*
 * Holds data for CAN-related requests and responses, and converts single CAN and CAN FD frames to
 * and from bytes. CanFdMessage.Serialize writes a flag/DLC byte, then a big-endian ID word whose
 * top three bits carry FD, BRS and RTR, then the data. Deserialize reads the same layout followed
 * by a 4-byte timestamp and moves a caller-held index forward, so a buffer of several frames can
 * be read in a loop. Both methods use the DlcToBytes table to convert between the 4-bit DLC and a
 * byte count. CanFdTimingParameter.Serialize packs four 16-bit timing values, and the other
 * classes only hold fields and their defaults.
 */
using RENDANOR.masp1.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    /// The parameterless constructor leaves LastMessage null, Counter 0 and ObjectEnabled false.
    /// </summary>
    public class CanMessgeCounterResponse
    {
        public bool ObjectEnabled;
        public uint Counter;
        public CanFdMessage LastMessage;

        public CanMessgeCounterResponse()
        {
        }

        public CanMessgeCounterResponse(bool objectEnabled, uint counter, CanFdMessage lastMessage)
        {
            this.ObjectEnabled = objectEnabled;
            this.Counter = counter;
            this.LastMessage = lastMessage;
        }
    }

    /// <summary>
    /// The parameterless constructor leaves Messages null, so a caller must check it or assign a
    /// list before adding frames.
    /// </summary>
    public class CanReadMessagesResponse
    {
        public byte Overflow;
        public bool ContainsRxTimestamp;
        public int NumberRequestedMessages;
        public int NumberSerializedMessages;
        public int NumberRemainingMessages;
        public List<CanFdMessage> Messages;

        public CanReadMessagesResponse()
        {

        }

        public CanReadMessagesResponse(byte overflow, bool containsRxTimestamp, int numberRequestedMessages, int numberSerializedMessages, int numberRemainingMessages, List<CanFdMessage> messages)
        {
            this.Overflow = overflow;
            this.ContainsRxTimestamp = containsRxTimestamp;
            this.NumberRequestedMessages = numberRequestedMessages;
            this.NumberSerializedMessages = numberSerializedMessages;
            this.NumberRemainingMessages = numberRemainingMessages;
            this.Messages = messages;
        }

    }

    public class CanTxDelay
    {
        public CanController Controller;
        public byte Delay;

        public CanTxDelay()
        {
            Controller = CanController.Can1External;
            Delay = 10;
        }
    }

    public class EolRequest
    {
        public byte ObjectIndex;
        public CanController Controller;
        public bool TxPadding;
        public bool ExtendedTx;
        public uint IdTx;
        public bool ExtendedRx;
        public uint IdRx;
        public bool UseFdMode;
        public bool UseBrs;
        public byte MaxDlc;
        public byte[] Data;
        public bool SetRxTimeout;
        public ushort RxTimeout;

        public EolRequest()
        {
            Controller = CanController.Can1External;
            // Data starts as 16 zero bytes rather than null. All other fields keep their language
            // defaults, so MaxDlc, IdTx and IdRx start at 0.
            Data = new byte[16];
        }
    }

    public class IsoTpRxTimeout
    {
        public System.UInt16 Timeout;

        public IsoTpRxTimeout()
        {
            Timeout = 1000;
        }
    }

    public class IsoTpTesterPresent
    {
        public CanController Controller;
        public byte ObjectIndex;
        public bool Enabled;
        public uint CyleTime;

        public IsoTpTesterPresent()
        {
            Controller = CanController.Can1External;
            Enabled = true;
            CyleTime = 1000;
        }

    }

    public class BufferSize
    {
        public string Name;
        public int NumberElements;

        public BufferSize()
        {
            // Name starts empty rather than null. Only the two-argument constructor sets
            // NumberElements.
            Name = String.Empty;
        }

        public BufferSize(string name, int numberElements)
        {
            this.Name = name;
            this.NumberElements = numberElements;
        }
    }

    /// <summary>
    /// A CAN or CAN FD frame with its serialize and parse logic. The serialized layout is 1
    /// flag/DLC byte, a 4-byte ID word, then data padded to at least 8 bytes.
    /// </summary>
    public class CanFdMessage
    {
        public CanController Controller;
        public bool IsExtendedId;
        public bool FdMode;
        public bool Brs;
        public bool Esi;
        public bool Rtr;
        public bool ClearRxBuffer;
        public bool ClearTxBuffer;
        public uint Id;
        [System.Xml.Serialization.XmlElement(DataType = "hexBinary")]
        public byte[] Data;
        /// <summary>
        /// Deserialize fills this from a 4-byte field, so received frames only ever set the low 32
        /// bits.
        /// </summary>
        public ulong TimestampRx;


        /// <summary>
        /// DLC to bytes lookup table
        /// </summary>
        public static readonly byte[] DlcToBytes = new byte[]
        {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64
        };

        public CanFdMessage()
        {
            // The buffer holds 64 zero bytes, which is the largest FD payload. If Serialize gets
            // it unchanged, it picks DLC 15 and throws unless FdMode is set.
            Data = new byte[64];

        }

        public CanFdMessage(CanController canController, bool isExtendedId, uint id, byte[] data)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = 0;
            this.FdMode = false;
            this.Brs = false;
            this.Esi = false;
            this.Rtr = false;
        }

        /// <summary>
        /// A remote frame: Data only reserves the expected length, and the byte count is used as
        /// the DLC.
        /// </summary>
        public CanFdMessage(CanController canController, bool isExtendedId, uint id, byte expectedDlc)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            // Serialize takes the DLC from the length of this zero-filled array. For example,
            // expectedDlc 3 gives DLC 3, three zero data bytes and five padding bytes.
            this.Data = new byte[expectedDlc];
            this.TimestampRx = 0;
            this.FdMode = false;
            this.Brs = false;
            this.Esi = false;
            this.Rtr = true;
        }



        public CanFdMessage(CanController canController, bool isExtendedId, bool fdMode, bool brs, uint id, byte[] data)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = 0;
            this.FdMode = fdMode;
            this.Brs = brs;
            this.Esi = false;
            this.Rtr = false;
        }

        public CanFdMessage(CanController canController, bool isExtendedId, bool fdMode, bool brs, uint id, string data)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = masp1.Shared.HexString.ToByteArray(data);
            this.TimestampRx = 0;
            this.FdMode = fdMode;
            this.Brs = brs;
            this.Esi = false;
            this.Rtr = false;
        }

        public CanFdMessage(CanController canController, bool isExtendedId, uint id, byte[] data, ulong timestampRx)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = timestampRx;
            this.FdMode = false;
            this.Brs = false;
            this.Esi = false;
            this.Rtr = false;
        }

        public CanFdMessage(CanController canController, bool isExtendedId, bool fdMode, bool brs, bool esi, uint id, byte[] data, ulong timestampRx)
        {
            this.Controller = canController;
            this.IsExtendedId = isExtendedId;
            this.Id = id;
            this.Data = data;
            this.TimestampRx = timestampRx;
            this.FdMode = fdMode;
            this.Brs = brs;
            this.Esi = esi;
            this.Rtr = false;
        }

        /// <summary>
        /// With padding, data rounds up to the next valid length, e.g. 10 bytes become 12 with DLC
        /// 9. This replaces message.Data on the caller's object. Without padding the length must
        /// match a table entry exactly.
        /// </summary>
        public static byte[] Serialize(CanFdMessage message, bool addPadding = true)
        {
            List<byte> serializedBytes = new List<byte>();

            byte flags = 0;

            // The DLC uses the low nibble of the flag byte, and bits 7 to 4 hold extended ID,
            // clear-RX, clear-TX and controller, so the options never overlap the DLC.
            if (message.IsExtendedId) { flags |= 0x80; }
            if (message.ClearRxBuffer) { flags |= 0x40; }
            if (message.ClearTxBuffer) { flags |= 0x20; }
            // Only Can2Onboard sets bit 4, so any other controller value goes out as 0.
            // Deserialize maps the bit back to controller value 1 or 0.
            if (message.Controller == CanController.Can2Onboard) { flags |= 0x10; }

            // Calculate DLC
            int dlcIndex = -1;
            // A null Data throws NullReferenceException here.
            int dataLength = message.Data.Length;

            if (addPadding)
            {
                // Picks the smallest table entry that is at least the data length. For example, 33
                // bytes select index 14 (48 bytes), and an empty array selects index 0.
                for (int i = 0; i < DlcToBytes.Length; i++)
                {
                    if (DlcToBytes[i] >= dataLength)
                    {
                        dlcIndex = i;
                        break;
                    }
                }

                if (dlcIndex >= 0)
                {
                    // The new array starts zeroed, so the bytes added past the original length are
                    // zeros. A new copy is made even when the length already matches an entry.
                    byte[] paddedData = new byte[DlcToBytes[dlcIndex]];
                    for (int i = 0; i < dataLength; i++)
                    {
                        paddedData[i] = message.Data[i];
                    }
                    message.Data = paddedData;
                }
            }
            else
            {
                // Without padding the length must match a table entry exactly. For example, 12
                // bytes give index 9, but 13 bytes find nothing and throw below.
                for (int i = 0; i < DlcToBytes.Length; i++)
                {
                    if (DlcToBytes[i] == dataLength)
                    {
                        dlcIndex = i;
                        break;
                    }
                }
            }

            // Reached when the length exceeds 64, or without padding it is a value such as 9.
            if (dlcIndex < 0)
            {
                throw new System.ArgumentException("Unable to match user data length with correct DLC.");
            }

            // Check settings and raw data
            if (!message.FdMode && dlcIndex > 8) { throw new System.ArgumentException("FD mode must be enabled to send more than 8 data bytes within one frame."); }
            // dlcIndex never exceeds 15, so this branch never fires.
            if (message.FdMode && dlcIndex > 64) { throw new System.ArgumentException("Length limited to 64 bytes."); }

            // Set DLC
            flags |= (byte)dlcIndex;

            // Parse ID
            uint id = message.Id & 0x1FFFFFFF;

            // Only the low 29 bits of Id are kept, because bits 31 to 29 carry FD, BRS and RTR.
            // For example, Id 0x7FF with FdMode and Brs becomes 0xC00007FF.
            if (message.FdMode) { id |= 0x80000000; }
            if (message.Brs) { id |= 0x40000000; }
            if (message.Rtr) { id |= 0x20000000; }

            // Byte order on the wire is the flag byte, then the ID word big-endian, then the data.
            serializedBytes.Add(flags);
            serializedBytes.AddRange(masp1.Shared.BigEndianBitConverter.GetBytes(id));
            serializedBytes.AddRange(message.Data);

            // Classic frames always occupy 8 data bytes on the wire, e.g. DLC 3 gets 5 zero bytes.
            if (dlcIndex < 8)
            {
                // Below index 8 the DLC equals the byte count, so this loop adds exactly 8 minus
                // the data length.
                for (int i = dlcIndex; i < 8; i++)
                {
                    serializedBytes.Add(0x00);
                }
            }

            // The result is 5 + max(8, data bytes) long. That gives 13 bytes for any classic frame
            // and 69 bytes for a 64-byte FD frame.
            return serializedBytes.ToArray();
        }

        /// <summary>
        /// Reads one frame at index and advances index past it, including a 4-byte timestamp.
        /// </summary>
        public static CanFdMessage Deserialize(byte[] rx, ref int index)
        {
            // index must already point inside rx. If it does not, this read throws
            // IndexOutOfRangeException before the length check below runs.
            byte flags = rx[index];
            int dlc = (flags & 0xF);
            // Masking with 0xF keeps every DLC inside the 16-entry table, so this lookup cannot go
            // out of range.
            int byteCnt = DlcToBytes[dlc];
            // Bits 6 and 5, the clear-buffer flags used on transmit, are not read back, so
            // ClearRxBuffer and ClearTxBuffer stay false.
            bool isExtendedId = ((flags & 0x80) > 0);
            // Bit 4 maps to controller value 1, otherwise 0.
            int controllerIndex = ((flags & 0x10) > 0) ? 1 : 0;

            // Requires the flag byte, ID, data (at least 8) and timestamp, i.e. 9 + max(8, bytes).
            if ((9 + ((byteCnt < 8) ? 8 : byteCnt) + index) > rx.Length) { throw new System.FormatException("Insufficient input data."); }
            else { index++; }

            // index now points just past the flag byte, at the big-endian ID word.
            uint id = masp1.Shared.BigEndianBitConverter.ToUInt32(rx, index);
            index += 4;

            bool fdMode = (id & 0x80000000) != 0;
            bool brs = (id & 0x40000000) != 0;
            bool rtr = (id & 0x20000000) != 0;
            id &= 0x1FFFFFFF;


            byte[] data;

            // Below DLC 8 the DLC is also the byte count, which is why dlc is passed to Take here.
            if (dlc < 8)
            {
                // For short frames only the DLC bytes are kept, but all 8 padding bytes are
                // skipped.
                data = rx.Skip(index).Take(dlc).ToArray();
                index += 8;
            }
            else
            {
                // From DLC 8 upward the table supplies the count. For example, DLC 13 reads 32
                // bytes and moves index forward by 32.
                data = rx.Skip(index).Take(byteCnt).ToArray();
                index += byteCnt;
            }

            // One frame uses 1 + 4 + max(8, bytes) + 4 bytes, e.g. 17 for a classic frame. This
            // matches the length check above, so the timestamp read stays inside rx.
            uint timeStamp = masp1.Shared.BigEndianBitConverter.ToUInt32(rx, index);
            index += 4;

            // The received frame carries no ESI bit.
            CanFdMessage msg = new CanFdMessage((CanController)controllerIndex, isExtendedId, fdMode, brs, false, id, data, timeStamp);
            // This constructor always sets Rtr to false, so the decoded RTR bit has to be restored
            // afterwards.
            msg.Rtr = rtr;

            return msg;
        }
    }

    public class CanFdTimingParameter
    {
        public UInt16 Prescaler;
        public UInt16 Sjw;
        public UInt16 Ts1;
        public UInt16 Ts2;

        public CanFdTimingParameter()
        {
        }

        public CanFdTimingParameter(UInt16 prescaler, UInt16 sjw, UInt16 ts1, UInt16 ts2)
        {
            this.Prescaler = prescaler;
            this.Sjw = sjw;
            this.Ts1 = ts1;
            this.Ts2 = ts2;
        }

        /// <summary>
        /// Produces 8 bytes: prescaler, SJW, TS1, TS2, each big-endian.
        /// </summary>
        public static byte[] Serialize(CanFdTimingParameter config)
        {
            List<byte> data = new List<byte>();

            // Each 16-bit value is written high byte first, e.g. prescaler 0x0102 becomes 01 02.
            // Field order is fixed, so the receiver must read them in the same order.
            data.AddRange(masp1.Shared.BigEndianBitConverter.GetBytes(config.Prescaler));
            data.AddRange(masp1.Shared.BigEndianBitConverter.GetBytes(config.Sjw));
            data.AddRange(masp1.Shared.BigEndianBitConverter.GetBytes(config.Ts1));
            data.AddRange(masp1.Shared.BigEndianBitConverter.GetBytes(config.Ts2));

            return data.ToArray();
        }
    }

    public class CanFdTimingResult
    {
        public UInt32 Bitrate;
        public double SamplePoint;

        public CanFdTimingResult()
        {
        }

        public CanFdTimingResult(UInt32 bitrate, double samplePoint)
        {
            this.Bitrate = bitrate;
            this.SamplePoint = samplePoint;
        }
    }

}
