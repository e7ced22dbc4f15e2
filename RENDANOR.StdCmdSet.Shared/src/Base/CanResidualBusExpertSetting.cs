/*
 * Builds a TLV-formatted byte payload for expert CAN residual-bus settings. Each non-empty
 * constructor fills one group of fields and raises one of three flags, and the static Serialize
 * reads those flags to decide which records to emit. The payload starts with the ASCII bytes
 * "TLV", then an optional type 0x01 record, zero-filled type 0x02 and 0x03 records, optional 0x04
 * and 0x05 records, and a closing 0xfe record that holds an ASCII summary of the values written.
 * Multi-byte numbers go out big-endian through BigEndianBitConverter, and the private hex helper
 * formats bytes for the summary text.
 */
using RENDANOR.masp1.Shared;
using System;
using System.Collections.Generic;
using System.Text;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    public class CanResidualBusExpertSetting
    {
        /// <summary>
        /// Each non-empty constructor sets exactly one of these three flags, so Serialize emits at
        /// most one of the 0x01, 0x04 and 0x05 records.
        /// </summary>
        private readonly bool SerializeNewMessage;
        private readonly bool SerializeFreshnessManager;
        private readonly bool SerializeCustomTickCounterMessage;
        private readonly CanController Controller;
        private readonly byte ObjectIndex;
        private readonly byte[] NewMessage;
        private readonly byte[] FreshnessValue;
        private readonly ushort Ticks;
        private readonly byte ObjectIndexB;
        private readonly bool IsExtendedId;
        private readonly bool FdMode;
        private readonly bool Brs;
        private readonly uint Id;
        private readonly uint CycleTime;
        private readonly uint Offset;
        private readonly byte[] PduHeaderId;
        private readonly byte[] Key;

        /// <summary>
        /// With no flag set, Serialize still writes "TLV", the two zero records and an empty 0xfe
        /// record: 3 + 7 + 8 + 2 = 20 bytes.
        /// </summary>
        public CanResidualBusExpertSetting()
        {
        }

        public CanResidualBusExpertSetting(CanController controller, byte objectIndex, string newMessage)
        {
            this.SerializeNewMessage = true;
            this.Controller = controller;
            this.ObjectIndex = objectIndex;
            this.NewMessage = HexString.ToByteArray(newMessage);
        }

        public CanResidualBusExpertSetting(CanController controller, string freshnessValue, ushort ticks)
        {
            this.SerializeFreshnessManager = true;
            this.Controller = controller;
            this.FreshnessValue = HexString.ToByteArray(freshnessValue);
            this.Ticks = ticks;
            // Exactly 8 bytes keeps the 0x04 record at its fixed length of 11.
            if (this.FreshnessValue.Length != 8) { throw new ArgumentException("Size of freshness value must be 8."); }
        }

        public CanResidualBusExpertSetting(CanController controller, byte objectIndexA, byte objectIndexB, bool isExtendedId, bool fdMode, bool brs, uint id, uint cycleTime, uint offset, uint pduHeaderId, byte[] key)
        {
            this.SerializeCustomTickCounterMessage = true;
            this.Controller = controller;
            this.ObjectIndex = objectIndexA;
            this.ObjectIndexB = objectIndexB;
            this.IsExtendedId = isExtendedId;
            this.FdMode = fdMode;
            this.Brs = brs;
            this.Id = id;
            this.CycleTime = cycleTime;
            this.Offset = offset;
            this.Key = key;
            // Keeps the low 24 bits, most significant byte first: 0x123456 becomes 12 34 56.
            // Values above 0xFFFFFF are rejected by the next check.
            this.PduHeaderId = new byte[] { (byte)(pduHeaderId >> 16), (byte)(pduHeaderId >> 8), (byte)pduHeaderId };
            if (pduHeaderId > 0xffffff) { throw new ArgumentOutOfRangeException("PDU header ID out of range."); }
            // The key must be 16 bytes because the 0x05 record length of 34 counts that many.
            if (this.Key.Length != 16) { throw new ArgumentException("Size of key must be 16."); }
        }

        public static List<byte> Serialize(CanResidualBusExpertSetting settings)
        {
            List<byte> serializedBytes = new List<byte>();
            string text = String.Empty;
            serializedBytes.AddRange(Encoding.ASCII.GetBytes("TLV"));

            if (settings.SerializeNewMessage)
            {
                serializedBytes.Add(0x01); // Type
                // The length counts the controller byte and the object index plus the message, so
                // an 8-byte message gives 10.
                serializedBytes.Add((byte)(2 + settings.NewMessage.Length)); // Length
                // The controller byte is 0x10 for Can2Onboard and 0x00 for every other controller;
                // the 0x04 record and the 0x05 flags use the same rule.
                serializedBytes.Add(settings.Controller == CanController.Can2Onboard ? (byte)0x10 : (byte)0x00);
                serializedBytes.Add(settings.ObjectIndex);
                serializedBytes.AddRange(settings.NewMessage);
            }

            // Freshness value offset and CRC offset are not supported at the moment
            serializedBytes.Add(0x02); // Type
            // Serialize writes these two records for every settings object, even when no flag is
            // set.
            serializedBytes.Add((byte)(5)); // Length
            serializedBytes.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 });

            serializedBytes.Add(0x03); // Type
            serializedBytes.Add((byte)(6)); // Length
            serializedBytes.AddRange(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

            if (settings.SerializeFreshnessManager)
            {
                serializedBytes.Add(0x04); // Type
                // 11 = 1 controller byte + 8 freshness bytes + 2 bytes of big-endian Ticks.
                serializedBytes.Add((byte)(11)); // Length
                serializedBytes.Add(settings.Controller == CanController.Can2Onboard ? (byte)0x10 : (byte)0x00);
                serializedBytes.AddRange(settings.FreshnessValue);
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(settings.Ticks));

                // The leading space is removed by the Trim below.
                text += String.Format(" FreshnessValue=0x{0} Ticks={1}", ByteArrayToHexString(settings.FreshnessValue), settings.Ticks);
            }

            if (settings.SerializeCustomTickCounterMessage)
            {
                byte flags = 0;
                // In the flags byte, 0x80 marks an extended ID and 0x10 marks Can2Onboard, so an
                // extended ID on Can2Onboard gives 0x90.
                if (settings.IsExtendedId) { flags |= 0x80; }
                if (settings.Controller == CanController.Can2Onboard) { flags |= 0x10;  }

                uint id = settings.Id;
                // FD mode and BRS ride in the top two bits of the ID word: ID 0x123 with both set
                // is written as 0xC0000123.
                if (settings.FdMode)    { id |= 0x80000000; }
                if (settings.Brs)       { id |= 0x40000000; }

                serializedBytes.Add(0x05); // Type
                // 34 = flags and two object indexes (3) + cycle time, offset and ID (12) + PDU
                // header ID (3) + key (16).
                serializedBytes.Add((byte)(34)); // Length
                serializedBytes.Add(flags);
                serializedBytes.Add(settings.ObjectIndex);
                serializedBytes.Add(settings.ObjectIndexB);
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(settings.CycleTime));
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(settings.Offset));
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(id));
                serializedBytes.AddRange(settings.PduHeaderId);
                serializedBytes.AddRange(settings.Key);

                text += String.Format(" CycleTime={0} Offset={1} PduHeaderId=0x{2} Key=0x{3}", settings.CycleTime, settings.Offset, ByteArrayToHexString(settings.PduHeaderId), ByteArrayToHexString(settings.Key, true));
            }

            text = text.Trim();

            int textLength = text.Length;

            // The 0xfe length field is one byte, so longer text is refused instead of truncated.
            if (textLength > 255)
            {
                throw new Exception("Text length limited to 255.");
            }

            serializedBytes.Add(0xfe); // Type
            serializedBytes.Add((byte)(textLength)); // Length
            serializedBytes.AddRange(Encoding.ASCII.GetBytes(text));

            return serializedBytes;
        }

        /// <summary>
        /// Appends two hex digits per byte: {0xAB, 0x01} gives "AB01", or "ab01" when lowerCase is
        /// true. An empty array gives an empty string.
        /// </summary>
        private static string ByteArrayToHexString(byte[] data, bool lowerCase = false)
        {
            string format = lowerCase ? "x2" : "X2";
            string rx = String.Empty;
            foreach (byte text in data)
            {
                rx += text.ToString(format);
            }

            return rx;
        }
    }
}
