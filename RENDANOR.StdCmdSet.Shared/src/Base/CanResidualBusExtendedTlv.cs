/*
 * Builds the TLV byte payload for an extended CAN residual-bus configuration from public fields,
 * which the constructors fill in groups. Serialize writes the ASCII "TLV" prefix and three fixed
 * records (0xfa, 0xfb carrying the PduAssembler flag, and 0xfc). It then writes the
 * user-data-length (0x04) and signal-group (0x06) records. The PDU header ID, E2E and SecOC
 * records follow only when their identifiers are nonzero, and a 0xfe ASCII summary closes the
 * payload. Any field a constructor leaves at zero suppresses its optional record.
 */
using RENDANOR.masp1.Shared;
using System;
using System.Collections.Generic;
using System.Text;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    public class CanResidualBusExtendedTlv
    {
        public byte UserDataLength;
        public uint PduHeaderId;
        public byte E2eProfileId;
        public ushort E2eDataId;
        public byte SecOcProfileId;
        public ushort SecOcDataId;
        public byte[] DefaultSecret;
        public bool PduAssembler;
        public byte SignalGroupStartIndex;
        public byte SignalGroupLength;

        public CanResidualBusExtendedTlv()
        {
        }

        /// <summary>
        /// PduHeaderId and SecOcProfileId stay zero, so Serialize adds only the E2E record to the
        /// fixed ones, and only if e2eProfileId is nonzero.
        /// </summary>
        public CanResidualBusExtendedTlv(byte userDataLength, byte e2eProfileId, ushort e2eDataId)
        {
            this.UserDataLength = userDataLength;
            this.E2eProfileId = e2eProfileId;
            this.E2eDataId = e2eDataId;
        }

        /// <summary>
        /// With no E2E or SecOC profile set, the only optional record is the PDU header ID record,
        /// which appears when pduHeaderId is nonzero.
        /// </summary>
        public CanResidualBusExtendedTlv(byte userDataLength, uint pduHeaderId, bool pduAssembler)
        {
            this.UserDataLength = userDataLength;
            this.PduHeaderId = pduHeaderId;
            this.PduAssembler = pduAssembler;
        }

        public CanResidualBusExtendedTlv(byte userDataLength, uint pduHeaderId, byte e2eProfileId, ushort e2eDataId, byte secOcProfileId, ushort secOcDataId, string defaultSecret)
        {
            this.UserDataLength = userDataLength;
            this.PduHeaderId = pduHeaderId;
            this.E2eProfileId = e2eProfileId;
            this.E2eDataId = e2eDataId;
            this.SecOcProfileId = secOcProfileId;
            this.SecOcDataId = secOcDataId;
            // When secOcProfileId is nonzero, Serialize requires this to convert to exactly 32
            // bytes.
            this.DefaultSecret = HexString.ToByteArray(defaultSecret);
        }
        public CanResidualBusExtendedTlv(byte userDataLength, uint pduHeaderId, byte e2eProfileId, ushort e2eDataId, byte secOcProfileId, ushort secOcDataId, string defaultSecret, byte signalGroupStartIndex, byte signalGroupLength)
        {
            this.UserDataLength = userDataLength;
            this.PduHeaderId = pduHeaderId;
            this.E2eProfileId = e2eProfileId;
            this.E2eDataId = e2eDataId;
            this.SecOcProfileId = secOcProfileId;
            this.SecOcDataId = secOcDataId;
            this.DefaultSecret = HexString.ToByteArray(defaultSecret);
            this.SignalGroupStartIndex = signalGroupStartIndex;
            this.SignalGroupLength = signalGroupLength;
        }

        public static List<byte> Serialize(CanResidualBusExtendedTlv parameters)
        {
            List<byte> serializedBytes = new List<byte>();

            serializedBytes.AddRange(Encoding.ASCII.GetBytes("TLV"));

            serializedBytes.Add(0xfa); // Type
            serializedBytes.Add((byte)(1)); // Length
            serializedBytes.Add(0x00); // Ethernet MTU 9000 for Jumbo Frames
            serializedBytes.Add(0xfb); // Type
            serializedBytes.Add((byte)(1)); // Length
            serializedBytes.Add(parameters.PduAssembler ? (byte)0x01 : (byte)0x00); // PDU Assembler
            serializedBytes.Add(0xfc); // Type
            serializedBytes.Add((byte)(1)); // Length
            serializedBytes.Add(0xcc); // Enable IP Forwarding

            serializedBytes.Add(0x04); // Type
            serializedBytes.Add((byte)(1)); // Length
            serializedBytes.Add(parameters.UserDataLength);
            serializedBytes.Add(0x06); // Type
            serializedBytes.Add((byte)(2)); // Length
            serializedBytes.Add(parameters.SignalGroupStartIndex);
            // The 0x06 record is written in every case; both bytes are zero unless the
            // nine-argument constructor or the public fields set them.
            serializedBytes.Add(parameters.SignalGroupLength);

            // Zero means no PDU header ID. Otherwise the low 24 bits go out most significant byte
            // first, so 0xABCDEF becomes AB CD EF.
            if (parameters.PduHeaderId != 0)
            {
                serializedBytes.Add(0x05); // Type
                serializedBytes.Add((byte)(3)); // Length
                serializedBytes.Add((byte)(parameters.PduHeaderId >> 16));
                serializedBytes.Add((byte)(parameters.PduHeaderId >> 8));
                serializedBytes.Add((byte)(parameters.PduHeaderId));
            }

            if (parameters.E2eProfileId != 0)
            {
                serializedBytes.Add(0x01); // Type
                serializedBytes.Add((byte)(3)); // Length
                serializedBytes.Add(parameters.E2eProfileId);
                // Length 3 = profile byte + 2-byte big-endian data ID.
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(parameters.E2eDataId));
            }

            if (parameters.SecOcProfileId != 0)
            {
                // Only profile 1 is accepted. Any other nonzero value throws before the SecOC
                // record is written, and the partly built list is never returned.
                if (parameters.SecOcProfileId != 0x01) { throw new NotImplementedException("SecOC profiles other than 1 are not implemented."); }

                if (parameters.DefaultSecret.Length != 32) { throw new ArgumentException("Size of default secret must be 32."); }

                serializedBytes.Add(0x02); // Type
                // 37 = three fixed parameter bytes + 2-byte data ID + 32-byte secret.
                serializedBytes.Add((byte)(37)); // Length
                serializedBytes.Add((byte)(40)); // AE128_CMAC
                serializedBytes.Add((byte)(8)); // Truncated Authenticator
                serializedBytes.Add((byte)(24)); // Truncated Freshness Value
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(parameters.SecOcDataId));
                serializedBytes.AddRange(parameters.DefaultSecret);
            }

            // With all fields zero this reads "E2EProfile=0 E2EDataId=0 SecOCProfile=0
            // SecOCDataId=0 UserDataLength=0 PduHeaderId=0x000000". X6 pads the ID to at least six
            // hex digits.
            string text = String.Format("E2EProfile={0} E2EDataId={1} SecOCProfile={2} SecOCDataId={3} UserDataLength={4} PduHeaderId=0x{5:X6}", parameters.E2eProfileId, parameters.E2eDataId, parameters.SecOcProfileId, parameters.SecOcDataId, parameters.UserDataLength, parameters.PduHeaderId);

            int textLength = text.Length;

            // The length goes into a single byte, which is why the text is capped at 255.
            if (textLength > 255)
            {
                throw new Exception("Text length limited to 255.");
            }

            serializedBytes.Add(0xfe); // Type
            serializedBytes.Add((byte)(textLength)); // Length
            serializedBytes.AddRange(Encoding.ASCII.GetBytes(text));

            return serializedBytes;
        }
    }
}
