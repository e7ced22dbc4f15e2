using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Tx&Rx scheduler message configuration structure. This structure will be mapped 1:1 from interface to uC. Therefore ist must be blittable.
    /// </summary>
    public class SerialSchedulerMessage
    {
        /// <summary>
        ///     add synchronisation (inter byte space (IBS), break, synchronisation (0x55))
        /// </summary>
        public bool AddSync;

        /// <summary>
        ///     add checksum (if checksum calculation is enabled, the number of TX-data bytes has to be greater than zero)
        /// </summary>
        public bool AddChecksum;

        /// <summary>
        ///     enhanced checksum calculation is activated
        /// </summary>
        public LinChecksumMode CrcMode;

        /// <summary>
        ///     add parity to identifier field according to lin spec
        /// </summary>
        public bool AddParity;

        /// <summary>
        ///     delay before this message is sent (in microseconds)
        /// </summary>
        public ushort Delay;

        /// <summary>
        ///     parity-free message identifer (0x00 to 0x40), parity can be added by AddParity option
        /// </summary>
        public byte MessageIdentifier;

        /// <summary>
        ///     tx data for master response or master message
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] DataTx;

        /// <summary>
        ///     SchedulerMessage constructor (generates object with invalid parameters, use only for serializer)
        /// </summary>
        public SerialSchedulerMessage()
        {
        }

        /// <summary>
        ///     SchedulerMessage constructor (genrates scheduler command object)
        /// </summary>
        /// <param name="addSync">add synchronisation (inter byte space (IBS), break, synchronisation (0x55))</param>
        /// <param name="addChecksum">
        ///     add checksum (if checksum calculation is enabled, the number of TX-data bytes has to be
        ///     greater than zero)
        /// </param>
        /// <param name="checksumMode">checksum mode (according lin spec V1.x or V2.x)</param>
        /// <param name="addParity">add parity to identifier field according to lin spec</param>
        /// <param name="delay">delay before this message is sent (in microseconds)</param>
        /// <param name="messageIdentifier">parity-free message identifer (0x00 to 0x40), parity can be added by AddParity option</param>
        /// <param name="dataTx">tx data for master response or master message</param>
        public SerialSchedulerMessage(bool addSync, bool addChecksum, LinChecksumMode checksumMode, bool addParity, ushort delay, byte messageIdentifier, byte[] dataTx)
        {
            AddSync = addSync;
            AddChecksum = addChecksum;
            CrcMode = checksumMode;
            AddParity = addParity;
            Delay = delay;
            MessageIdentifier = messageIdentifier;
            DataTx = dataTx;

            // Fields are assigned before this check, and a null dataTx throws here whenever
            // addChecksum is set.
            if (addChecksum && (dataTx.Length < 1))
            {
                throw new ArgumentException("Checksum calculation activated, TX data must not be empty.");
            }
        }

        /// <summary>
        ///     serialize SerialSchedulerMessage object to binary value
        /// </summary>
        /// <param name="message">SerialSchedulerMessage object</param>
        public static byte[] Serialize(SerialSchedulerMessage message)
        {
            byte addSync = 0;
            // Serialize does not repeat the empty-data checksum check, so an object filled through
            // the parameterless constructor can pass with AddChecksum and no data.
            var dataTxLength = message.DataTx.Length;
            int maxDataTxLength = 16;

            // The length goes out as one byte, but this limit of 16 is far below 255; an empty
            // array is accepted.
            if (dataTxLength > maxDataTxLength)
            {
                throw new ArgumentException(string.Format("TX length is limited to {0}.", maxDataTxLength));
            }

            if (message.AddSync)
            {
                // Flag byte layout: 0x80 sync, 0x40 checksum, 0x20 enhanced (LinV20) checksum,
                // 0x10 parity; the low nibble stays zero. Example: sync plus V2.0 checksum gives
                // 0xE0.
                addSync |= 0x80;
            }

            if (message.AddChecksum)
            {
                addSync |= 0x40;
            }

            if (message.CrcMode == LinChecksumMode.LinV20)
            {
                addSync |= 0x20;
            }

            if (message.AddParity)
            {
                addSync |= 0x10;
            }

            var result = new List<byte> {addSync};
            // The delay is written as two big-endian bytes, so the frame is 1 + 2 + 1 + 1 + data
            // length bytes long, e.g. 13 bytes for 8 data bytes.
            result.AddRange(BigEndianBitConverter.GetBytes(message.Delay));
            result.Add((byte) dataTxLength);
            result.Add(message.MessageIdentifier);
            result.AddRange(message.DataTx);

            return result.ToArray();
        }
    }
}
