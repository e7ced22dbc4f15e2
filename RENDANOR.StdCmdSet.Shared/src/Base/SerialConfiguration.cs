/*
 * Holds UART settings and packs them into a 9-byte command payload. The constructors only store
 * values, and Serialize maps each setting to its wire code. SerialBase.GetControllerIndex supplies
 * the first byte and throws ArgumentException for a controller other than Serial1 to Serial5.
 */
using System;
using System.Collections.Generic;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Serial object
    /// </summary>
    [Serializable]
    public class SerialConfiguration
    {
        /// <summary>
        ///     Serial controller
        /// </summary>
        public SerialController SerialController;

        /// <summary>
        ///     Baudrate
        /// </summary>
        public uint Baudrate;

        /// <summary>
        ///     Word length
        /// </summary>
        public SerialWorldLength WordLength;

        /// <summary>
        ///     Mode
        /// </summary>
        public SerialParity Parity;

        /// <summary>
        ///     Stop bits
        /// </summary>
        public SerialStopbit StopBit;

        /// <summary>
        ///     LIN mode
        /// </summary>
        public LinMode Mode;

        /// <summary>
        ///     .ctor
        /// </summary>
        public SerialConfiguration()
        {
            // With these defaults Serialize yields 0x10, the four baudrate bytes, 0x08, 0x6E and
            // 0x0A, followed by the raw LIN mode byte.
            SerialController = SerialController.Serial1;
            Baudrate = 19200;
            WordLength = SerialWorldLength.Bit8;
            Parity = SerialParity.None;
            StopBit = SerialStopbit.Bit1;
            Mode = LinMode.Raw;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="serialController">Serial controller</param>
        /// <param name="baudrate">Baudrate</param>
        /// <param name="wordLength">Word length</param>
        /// <param name="parity">Mode</param>
        /// <param name="stopBit">Stop bits</param>
        /// <param name="mode">LIN mode</param>
        public SerialConfiguration(SerialController serialController, uint baudrate, SerialWorldLength wordLength,
            SerialParity parity, SerialStopbit stopBit, LinMode mode)
        {
            SerialController = serialController;
            Baudrate = baudrate;
            WordLength = wordLength;
            Parity = parity;
            StopBit = stopBit;
            Mode = mode;
        }

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="configuration">serial configuration</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(SerialConfiguration configuration)
        {
            #region Local variables

            // Any word length other than Bit8 is sent as 9.
            byte wordLength = configuration.WordLength == SerialWorldLength.Bit8 ? (byte) 8 : (byte) 9;
            byte modeSerial = 0x6E; // 'n'
            // The stop-bit codes 0x05, 0x0A, 0x0F and 0x14 (5, 10, 15, 20) track 0.5, 1, 1.5 and 2
            // stop bits; any other setting keeps 0x0A.
            byte stopBit = 0x0A;

            #endregion

            #region Serialize object

            // Parity values other than Odd and Even keep the 'n' code.
            if (configuration.Parity == SerialParity.Odd)
                modeSerial = 0x6F; // 'o'

            if (configuration.Parity == SerialParity.Even)
                modeSerial = 0x65; // 'e'

            if (configuration.StopBit == SerialStopbit.Bit05)
                stopBit = 0x05;

            if (configuration.StopBit == SerialStopbit.Bit15)
                stopBit = 0x0F;

            if (configuration.StopBit == SerialStopbit.Bit2)
                stopBit = 0x14;

            // The controller number sits in the upper nibble, so Serial3 gives 0x30; the lower
            // nibble stays zero here.
            byte serial = SerialBase.GetControllerIndex(configuration.SerialController);

            List<byte> serializedBytes = new List<byte>
            {
                serial
            };

            // The baudrate is written as four big-endian bytes, so 19200 becomes 0x00 0x00 0x4B
            // 0x00.
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(configuration.Baudrate));
            serializedBytes.Add(wordLength);
            serializedBytes.Add(modeSerial);
            serializedBytes.Add(stopBit);
            // The mode is written as the enum's underlying value cast to a single byte.
            serializedBytes.Add((byte) configuration.Mode);

            return serializedBytes.ToArray();

            #endregion
        }
    }
}
