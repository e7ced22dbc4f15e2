using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Communication;
using RENDANOR.masp1.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RENDANOR.StdCmdSet.Shared.Commands
{
    /// <summary>
    /// Static helpers that each build one binary request, send it with a single SendReceive call to
    /// the selected controller and check the reply. The reply's first byte is always a status byte,
    /// and 0xA0 means success. The only shared state is the two static dictionaries, which are
    /// filled by ReadText.
    /// </summary>
    public class CommandsMicrocontroller
    {
        /// <summary>
        /// Maps user data status to string.
        /// </summary>
        public static Dictionary<uint, string> StatusCodes;
        /// <summary>
        /// Maps error register values to string.
        /// </summary>
        public static Dictionary<uint, string> ErrorCodes;

        /// <summary>
        /// Debug sub command that every message packer operation goes through. The first byte of
        /// the user data then picks the packer function (0xB0 to 0xB5).
        /// </summary>
        private const byte MessagePackerSubCommand = 0xFF;
        /// <summary>
        /// Scratchpad transfers are limited to this many bytes, which is 512 32-bit words.
        /// </summary>
        private const int EepromPageSize = 2048;
  
        #region Debug commands
        /// <summary>
        /// Performs a debug command without any additional input or output data.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="debugCommand">The debug command to be executed.</param>
        public static void Debug(ICommunication comm, byte controller, byte debugCommand)
        {
            // The reply data is discarded; only the status check inside Debug matters here.
            byte[] tmp;
            Debug(comm, controller, debugCommand, new byte[0], out tmp);
        }
        /// <summary>
        /// Performs a debug command without any output data.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="debugCommand">Sub command to perform.</param>
        /// <param name="dataIn">User data to send.</param>
        public static void Debug(ICommunication comm, byte controller, byte debugCommand, byte[] dataIn)
        {
            byte[] tmp;
            Debug(comm, controller, debugCommand, dataIn, out tmp);
        }
        /// <summary>
        /// Performs a debug command without additional input data.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="debugCommand">Sub command to perform.</param>
        /// <param name="dataOut">User data to receive.</param>
        public static void Debug(ICommunication comm, byte controller, byte debugCommand, out byte[] dataOut)
        {
            Debug(comm, controller, debugCommand, new byte[0], out dataOut);
        }
        /// <summary>
        /// Performs a debug command.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="debugCommand">The debug command to be executed.</param>
        /// <param name="dataIn">User data to send.</param>
        /// <param name="dataOut">User data to receive.</param>
        public static void Debug(ICommunication comm, byte controller, byte debugCommand, byte[] dataIn, out byte[] dataOut)
        {
            // Frame layout: 0xF0, sub command, then the caller's data. The reply is status plus
            // payload, and only the payload is returned.
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xF0);
            tx.Add(debugCommand);
            tx.AddRange(dataIn);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // A negative length means a minimum, so this only requires the status byte. Any
            // payload length is accepted.
            CheckAnswer(rx, -1);

            // Strips the status byte. A reply holding only the status gives an empty array, not
            // null.
            dataOut = rx.Skip(1).ToArray();
        }
        /// <summary>
        /// Read all UC description text to parse status messages.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void ReadText(ICommunication comm, byte controller)
        {
            byte[] rx;
            // Reply layout: a 16-bit status text length, a 16-bit error text length, then both
            // ASCII texts back to back. For example, lengths 0x0010 and 0x0020 mean status text at
            // bytes 4..19 and error text at bytes 20..51.
            Debug(comm, controller, 0xB5, out rx);

            int lenStatus = BigEndianBitConverter.ToUInt16(rx, 0);
            int lenError = BigEndianBitConverter.ToUInt16(rx, 2);

            // The error text starts right after the status text, so its offset depends on
            // lenStatus.
            StatusCodes = BuildDictionary(Encoding.ASCII.GetString(rx, 4, lenStatus));
            ErrorCodes = BuildDictionary(Encoding.ASCII.GetString(rx, 4 + lenStatus, lenError));
        }
        /// <summary>
        /// Returns all error register entries which are set.
        /// </summary>
        /// <param name="errorRegister">Error register.</param>
        /// <returns>All entries.</returns>
        public static string GetRegisterText(uint errorRegister)
        {
            string sErrorRegister = string.Empty;

            // One output line per set bit, lowest bit first. For example, 0x00000005 gives the
            // entries for masks 0x1 and 0x4.
            for (int i = 0; i < 32; i++)
            {
                // The uint cast keeps bit 31 as the unsigned mask 0x80000000.
                uint mask = (uint)1 << i;

                if ((errorRegister & mask) > 0)
                {
                    sErrorRegister += GetRegisterEntryText(mask) + Environment.NewLine;
                }
            }

            // Trim removes the trailing newline. A register of zero gives an empty string.
            return sErrorRegister.Trim();
        }
        /// <summary>
        /// The dictionary is keyed by the single-bit mask value, not by the bit number.
        /// </summary>
        private static string GetRegisterEntryText(uint mask)
        {
            if (ErrorCodes == null)
            {
                return string.Format("Unkown error register entry 0x{0:X8} (dictionary not read).", mask);
            }
            if (ErrorCodes.ContainsKey(mask))
            {
                return ErrorCodes[mask];
            }

            return string.Format("Unkown error register entry 0x{0:X8} (not found in dictionary).", mask);
        }
        private static string GetStatusText(byte status)
        {
            if (StatusCodes == null)
            {
                return string.Format("Microcontroller command error 0x{0:X2} (dictionary not read).", status);
            }
            // The byte status widens to the uint key type, so status codes are looked up by their
            // plain numeric value.
            if (StatusCodes.ContainsKey(status))
            {
                return StatusCodes[status];
            }

            return string.Format("Microcontroller command error 0x{0:X2} (not found in dictionary).", status);
        }
        /// <summary>
        /// Parses "key=value" entries separated by commas. Entries without exactly one '=' or with
        /// an unparsable key are skipped silently. Values are trimmed, keys are not. A repeated key
        /// makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<uint, string> BuildDictionary(string text)
        {
            Dictionary<uint, string> ret = new Dictionary<uint, string>();

            string[] entries = text.Split(new char[] { ',' });

            foreach (string entry in entries)
            {
                string[] info = entry.Split(new char[] { '=' });
                uint key;

                if (info.Length == 2 && TextParser.ToUint(info[0], out key))
                {
                    string value = info[1].Trim();
                    ret.Add(key, value);
                }
            }

            return ret;
        }
        /// <summary>
        /// Length rule: a positive expectedLength must match exactly, and zero or a negative value
        /// is a minimum of its absolute value. Every caller's count includes the status byte. An
        /// empty reply always throws, even when checkStatus is false.
        /// </summary>
        private static void CheckAnswer(byte[] data, int expectedLength, bool checkStatus = true)
        {
            int len = data.Length;

            if (len < 1)
            {
                throw new FormatException("No user data status found.");
            }

            byte status = data[0];

            // When checkStatus is false, any status byte is accepted. Callers whose reply has no
            // leading status use this.
            if (checkStatus && status != 0xA0)
            {
                throw new ArgumentException(string.Format("Command error 0x{0:X2} ({1})", status, GetStatusText(status)));
            }

            if (expectedLength > 0)
            {
                if (len != expectedLength)
                {
                    throw new ArgumentException(string.Format("User data length mismatch (expected: {0}, received: {1})", expectedLength, len));
                }
            }
            else
            {
                // Negates the value so that, for example, -6 becomes a minimum length of 6.
                expectedLength = -expectedLength;

                if (len < expectedLength)
                {
                    throw new ArgumentException(string.Format("User data length mismatch (expected MINIMUM: {0}, received: {1})", expectedLength, len));
                }
            }
        }
        /// <summary>
        /// Valid controller indices are 1 to 5. Zero and anything above 5 are rejected before
        /// anything is sent.
        /// </summary>
        private static void CheckControllerIndex(byte controller)
        {
            if (controller == 0 || controller > 5)
            {
                throw new ArgumentException("Microcontroller index out of range (allowed: 1-5).");
            }
        }
        #endregion

        #region Boot loader commands
        /// <summary>
        /// Performs flash erase procedure.
        /// WARNING: Never use that command to erase flash, erase is already done by command update.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void BootloaderClearFlash(ICommunication comm, byte controller)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xDD);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Writes an arbitrary amount of 32 bit words into the flash/EEPROM memory.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="offset">Offset relative to begin of application area.</param>
        /// <param name="data">Multiple list of 32 bit words to write.</param>
        public static void BootloaderWriteFlash(ICommunication comm, byte controller, UInt16 offset, byte[] data)
        {
            int len = data.Length;

            // The firmware counts in 32-bit words, so a partial word cannot be expressed.
            if (len % 4 != 0)
            {
                throw new ArgumentException("Input data length must be a multiple of 4.");
            }

            // Word count on the wire. For example, 12 bytes gives numberU32 = 3.
            UInt16 numberU32 = (UInt16)(len / 4);

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xDE);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
            tx.AddRange(BigEndianBitConverter.GetBytes(offset));
            tx.AddRange(data);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Writes an arbitrary amount of 32 bit words into the flash/EEPROM memory.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="numberU32">Number of 32 bit words to read.</param>
        /// <param name="offset">Offset relative to begin of application area.</param>
        /// <returns>Read data.</returns>
        public static void BootloaderReadFlash(ICommunication comm, byte controller, UInt16 numberU32, UInt16 offset, out byte[] data)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xDF);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
            tx.AddRange(BigEndianBitConverter.GetBytes(offset));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Exact length: the status byte plus 4 bytes per requested word, for example 1 + 4*3 =
            // 13 for three words.
            CheckAnswer(rx, 1 + 4 * numberU32);

            data = rx.Skip(1).ToArray();
        }
        /// <summary>
        /// Performs a micro-controller restart.
        /// WARNING:
        ///  - The answer to this command may get lost.
        ///  - Must not be used from the FAPI level, BIOS update script handles this!
        ///  - Only to be used in case of firmware development or debugging.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void BootloaderReset(ICommunication comm, byte controller)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xE0);

            byte[] rx;
            // The reply is not checked, because the controller restarts and the answer may never
            // arrive.
            comm.SendReceive(tx, out rx, controller);
        }
        #endregion

        #region CAN commands
        /// <summary>
        /// Configure CAN interface baudrate and turn on transceiver by selecting one of the predefined CAN configurations.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canFdInit">CAN configuration.</param>
        public static void CanInit(ICommunication comm, byte controller, CanFdInit canFdInit)
        {
            // Order: termination and transceiver state are set before the baud rate. Each step is
            // a separate command, so a failure leaves the earlier steps applied.
            SetCanTermination(comm, controller, canFdInit.Controller, canFdInit.Termination);
            SetCanTransceiverState(comm, controller, canFdInit.Controller, canFdInit.TransceiverState);

            if (canFdInit.ForceClassicMode)
            {
                SetCanBaudrate(comm, controller, canFdInit.Controller, canFdInit.NominalBaudrate);
            }
            else
            {
                SetCanBaudrate(comm, controller, canFdInit.Controller, canFdInit.NominalBaudrate, canFdInit.DataBaudrate);
            }
        }
        /// <summary>
        /// Sets transceiver the CAN termination state.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN controller.</param>
        /// <param name="value">On / Off.</param>
        public static void SetCanTermination(ICommunication comm, byte controller, CanController canController, TerminationResistorValue value)
        {
            List<byte> tx = new List<byte>();

            // The CAN controller goes in the high nibble and the termination value in the low
            // nibble of one byte.
            int iTxByte = ((int)canController << 4) | (int)value;

            CheckControllerIndex(controller);

            tx.Add(0x01);
            tx.Add((byte)iTxByte);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets the CAN baudrate using specified timing values.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="nominalParameter">Nominal timing parameter.</param>
        /// <param name="dataParameter">Data timing parameter.</param>
        public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, CanFdTimingParameter nominalParameter, CanFdTimingParameter dataParameter, out CanFdTimingResult nominalResult, out CanFdTimingResult dataResult)
        {
            List<byte> tx = new List<byte>();

            // The CAN clock is sent to the firmware together with the timing parameters, so the
            // firmware computes the resulting bit rates from this value.
            const uint canClock_Hz = 40000000;

            // 0x80 marks the explicit timing form of command 0x02, unlike the predefined baud rate
            // forms below. 0x10 selects the second onboard controller.
            byte configControl = 0x80;

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0x02);
            tx.Add(configControl);
            tx.AddRange(CanFdTimingParameter.Serialize(nominalParameter));
            tx.AddRange(CanFdTimingParameter.Serialize(dataParameter));
            tx.AddRange(BigEndianBitConverter.GetBytes(canClock_Hz));
            // Four trailing zero bytes complete the request layout.
            tx.AddRange(new byte[4]);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // 13 = status + nominal (4-byte bitrate, 2-byte sample point) + data (4 + 2).
            CheckAnswer(rx, 13);

            int iRxByte = 1;

            UInt32 bitrate = BigEndianBitConverter.ToUInt32(rx, iRxByte);
            iRxByte += 4;
            // The sample point comes in hundredths of a percent. For example, 8000 becomes 80.00.
            Double samplePoint = (Double)BigEndianBitConverter.ToUInt16(rx, iRxByte) / 100;
            iRxByte += 2;

            nominalResult = new CanFdTimingResult(bitrate, samplePoint);

            bitrate = BigEndianBitConverter.ToUInt32(rx, iRxByte);
            iRxByte += 4;
            samplePoint = (Double)BigEndianBitConverter.ToUInt16(rx, iRxByte) / 100;

            dataResult = new CanFdTimingResult(bitrate, samplePoint);
        }
        /// <summary>
        /// Sets the CAN baudrate using specified pre-defined timing values.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="baudrateNominal">Nominal baudrate.</param>
        /// <param name="baudrateData">Data baudrate.</param>
        public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, CanBaudrateNominal baudrateNominal, CanBaudrateData baudrateData)
        {
            List<byte> tx = new List<byte>();

            // Same byte packing as the termination command. In this form the classic-only bit 0x40
            // stays clear, so FD mode is used.
            int iTxByte = ((int)canController << 4) | (int)baudrateNominal;

            CheckControllerIndex(controller);

            tx.Add(0x02);
            tx.Add((byte)iTxByte);
            tx.Add((byte)baudrateData);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets the CAN baudrate using specified pre-defined timing values.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="useClassicMode">True for classic CAN mode only, false for FD mode.</param>
        /// <param name="baudrateNominal">Nominal baudrate.</param>
        /// <param name="baudrateData">Data baudrate.</param>
        public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, bool useClassicMode, CanBaudrateNominal baudrateNominal, CanBaudrateData baudrateData)
        {
            List<byte> tx = new List<byte>();

            byte nominalConfig = 0x0;

            if (useClassicMode)
            {
                // 0x40 requests classic CAN only. The data baud rate byte is still sent.
                nominalConfig |= 0x40;
            }

            if (canController == CanController.Can2Onboard)
            {
                nominalConfig |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0x02);
            tx.Add((byte)(nominalConfig | (byte)baudrateNominal));
            tx.Add((byte)baudrateData);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configure CAN interface baudrate using predefined CAN configurations.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="baudrate">Nominal Baudrate.</param>
        public static void SetCanBaudrate(ICommunication comm, byte controller, CanController canController, CanBaudrateNominal baudrate)
        {
            List<byte> tx = new List<byte>();

            // 0x40 forces classic mode, and no data baud rate byte follows.
            int iTxByte = 0x40 | ((int)canController << 4) | (int)baudrate;

            CheckControllerIndex(controller);

            tx.Add(0x02);
            tx.Add((byte)iTxByte);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Turns transceiver on or off.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="enable">True to turn on, false to turn off the transceiver.</param>
        public static void SetCanTransceiverState(ICommunication comm, byte controller, CanController canController, bool enable)
        {
            List<byte> tx = new List<byte>();

            int iTxByte = (int)canController << 4;

            if (enable)
            {
                // Bit 0 turns the transceiver on; the controller sits in the high nibble.
                iTxByte |= 0x01;
            }

            CheckControllerIndex(controller);

            tx.Add(0x03);
            tx.Add((byte)iTxByte);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configures the CAN receive filter of the micro controller.
        /// Attention: The hardware filter support extended frame format only!
        /// To acceptance filter, use the FAPI operation that supports software filtering.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="filter">Filter configuration object.</param>
        public static void SetCanFilter(ICommunication comm, byte controller, CanFilter filter)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x05);
            tx.AddRange(CanFilter.Serialize(filter));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sends one CAN 2.0 or FD message.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="message">Message object.</param>
        public static void SendCanMessage(ICommunication comm, byte controller, CanFdMessage message)
        {
            List<CanFdMessage> messages = new List<CanFdMessage>() { message };
            SendCanMessage(comm, controller, messages);
        }
        /// <summary>
        /// Sends one or more CAN 2.0 or FD messages.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="messages">List of message objects.</param>
        public static void SendCanMessage(ICommunication comm, byte controller, List<CanFdMessage> messages)
        {
            List<byte> tx = new List<byte>();

            int numberCanMessages = messages.Count;

            // The message count is sent in one byte, so at most 255 messages fit in one request.
            // An empty list still sends a request with count 0.
            if (numberCanMessages > 0xFF)
            {
                throw new ArgumentException("Number of messages to send out of range.");
            }

            CheckControllerIndex(controller);

            tx.Add(0x06);
            // A second byte of 0x00 selects a plain send. ConfigureExtendedSend and
            // SetExtendedFlags reuse command 0x06 with other values in this byte.
            tx.Add(0x00);
            tx.Add((byte)numberCanMessages);

            foreach (CanFdMessage msg in messages)
            {
                // The second argument to Serialize is true here, so each message is written in the
                // send form.
                tx.AddRange(CanFdMessage.Serialize(msg, true));
            }

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Clears CAN RX and TX hardware FIFO and restores default FIFO behavior.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="clearTxBuffer">True to perform TX buffer clear operation.</param>
        /// <param name="clearRxBuffer">True to perform RX buffer clear operation.</param>
        /// <param name="restoreFifoDefaultBehaviour">True to restore default FIFO mode.</param>
        public static void ClearCanTxRxBuffer(ICommunication comm, byte controller, CanController canController, Boolean clearTxBuffer, Boolean clearRxBuffer, Boolean restoreFifoDefaultBehaviour)
        {
            SetExtendedFlags(comm, controller, canController, clearTxBuffer, clearRxBuffer, restoreFifoDefaultBehaviour);
        }
        /// <summary>
        /// Restores default FIFO behavior.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        public static void RestoreFifoDefaultBehaviour(ICommunication comm, byte controller, CanController canController)
        {
            SetExtendedFlags(comm, controller, canController, false, false, true);
        }
        /// <summary>
        /// Sets the actual CAN ID for classic CAN TX messages.
        /// Is enough to set the TX id once ander open communication session.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="extendedId">True to use extended IDs, false else.</param>
        /// <param name="id">CAN ID to use.</param>
        public static void ConfigureExtendedSend(ICommunication comm, byte controller, CanController canController, Boolean extendedId, UInt32 id)
        {
            // 0x10 selects the second onboard controller and 0x80 an extended ID.
            byte configControl = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }

            if (extendedId)
            {
                configControl |= 0x80;
            }

            // No controller index check happens here, unlike most other commands.
            List<byte> tx = new List<byte>();

            tx.Add(0x06);
            tx.Add(0x80);
            tx.Add((byte)0x00);
            tx.Add(configControl);
            tx.AddRange(BigEndianBitConverter.GetBytes(id));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Builds a command 0x06 frame whose second byte carries 0x80 plus the buffer clear flags.
        /// The CAN2 clear flags (0x08 RX, 0x04 TX) sit in different bits from the other
        /// controller's (0x02 RX, 0x01 TX).
        /// </summary>
        private static void SetExtendedFlags(ICommunication comm, byte controller, CanController canController, Boolean clearTxBuffer, Boolean clearRxBuffer, Boolean restoreFifoDefaultBehaviour)
        {
            byte mask = 0x80;

            if (canController == CanController.Can2Onboard)
            {
                if (clearRxBuffer)
                {
                    mask |= 0x08;
                }

                if (clearTxBuffer)
                {
                    mask |= 0x04;
                }
            }
            else
            {
                if (clearRxBuffer)
                {
                    mask |= 0x02;
                }

                if (clearTxBuffer)
                {
                    mask |= 0x01;
                }
            }

            byte configStatus = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                configStatus |= 0x10;
            }

            // 0x02 in the config status byte restores the default FIFO behaviour. It can be
            // combined with the clear flags in one request.
            if (restoreFifoDefaultBehaviour)
            {
                configStatus |= 0x02;
            }

            List<byte> tx = new List<byte>();

            tx.Add(0x06);
            tx.Add(mask);
            tx.Add((byte)0x00);
            tx.Add(configStatus);
            // The literal is an int, so its byte width on the wire follows the int overload of
            // GetBytes.
            tx.AddRange(BigEndianBitConverter.GetBytes(0x07FF));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);            
        }
        /// <summary>
        /// Reads one or more CAN messages from FIFO buffer.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="numberRequestedMessages">Maximum number of CAN messages to read.</param>
        /// <param name="messages">List of received messages.</param>
        public static byte ReadCanMessages(ICommunication comm, byte controller, CanController canController, byte numberRequestedMessages, out List<CanFdMessage> messages)
        {
            byte overflow;
            bool containsRxTimestamp;
            int numberReadMessages;
            int numberSerializedMessages;
            int numberRemainingMessages;

            // Only the overflow count is returned; the other counters are discarded.
            ReadCanMessages(comm, controller, canController, numberRequestedMessages, out overflow, out containsRxTimestamp, out numberReadMessages, out numberSerializedMessages, out numberRemainingMessages, out messages);

            return overflow;
        }
        /// <summary>
        /// Reads one or more CAN messages from FIFO buffer.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="numberRequestedMessages">Maximum number of CAN messages to read.</param>
        /// <param name="response">Extended response object.</param>
        public static void ReadCanMessages(ICommunication comm, byte controller, CanController canController, byte numberRequestedMessages, out CanReadMessagesResponse response)
        {
            response = new CanReadMessagesResponse();
            ReadCanMessages(comm, controller, canController, numberRequestedMessages, out response.Overflow, out response.ContainsRxTimestamp, out response.NumberRequestedMessages, out response.NumberSerializedMessages, out response.NumberRemainingMessages, out response.Messages);
        }
        /// <summary>
        /// Reads one or more CAN messages from FIFO buffer.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="numberRequestedMessages">Maximum number of CAN messages to read.</param>
        /// <param name="overflow">Amount of CAN messages lost due to local buffer overflow.</param>
        /// <param name="containsRxTimestamp">True if message content contains a RX timestamp, false else.</param>
        /// <param name="numberRequestedMessagesOut">Maximum number of CAN messages to read (as received from micro control).</param>
        /// <param name="numberSerializedMessages">Number of serialized (actual) CAN messages.</param>
        /// <param name="numberRemainingMessages">Number of remaining messages in CAN buffer.</param>
        /// <param name="messages">List of received messages.</param>
        public static void ReadCanMessages(ICommunication comm, byte controller, CanController canController, byte numberRequestedMessages, out byte overflow, out bool containsRxTimestamp, out int numberRequestedMessagesOut, out int numberSerializedMessages, out int numberRemainingMessages, out List<CanFdMessage> messages)
        {
            messages = new List<CanFdMessage>();

            List<byte> tx = new List<byte>();

            byte configControl = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0x07);
            tx.Add(configControl);
            // The request count is one byte, while the echoed count in the reply is 16 bits wide.
            tx.Add((byte)0x00);
            tx.Add(numberRequestedMessages);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Only the status byte is checked first. The real length is known only after every
            // message has been parsed.
            CheckAnswer(rx, -1);

            int iRxByte = 1;

            overflow = rx[iRxByte++];
            // Only bit 0 of this byte is used, as the timestamp flag.
            containsRxTimestamp = (rx[iRxByte++] & 0x1) > 0;
            // The three 16-bit counters occupy reply bytes 3..8, so messages start at byte 9.
            numberRequestedMessagesOut = BigEndianBitConverter.ToUInt16(rx, iRxByte); iRxByte += 2;
            numberSerializedMessages = BigEndianBitConverter.ToUInt16(rx, iRxByte); iRxByte += 2;
            numberRemainingMessages = BigEndianBitConverter.ToUInt16(rx, iRxByte); iRxByte += 2;

            for (int i = 0; i < numberSerializedMessages; i++)
            {
                // Deserialize advances iRxByte past each message, whose size depends on its own
                // DLC.
                messages.Add(CanFdMessage.Deserialize(rx, ref iRxByte));
            }

            // Exact length check after parsing, so trailing bytes beyond the last message are
            // rejected.
            CheckAnswer(rx, iRxByte);
        }
        /// <summary>
        /// Controls the TX/RX streaming.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="globalEnable">True to enable streaming, false to disable.</param>
        /// <param name="applyFlags">True to use a list of CAN messages to enable / disable streaming, false to apply global state only.</param>
        public static void ControlCanStreaming(ICommunication comm, byte controller, CanController canController, Boolean globalEnable, Boolean applyFlags)
        {
            List<byte> tx = new List<byte>();

            byte configControl = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }

            if (globalEnable)
            {
                // 0x80 is the global enable. 0x40 means the per-message flags are applied.
                configControl |= 0x80;
            }

            if (applyFlags)
            {
                configControl |= 0x40;
            }

            CheckControllerIndex(controller);

            tx.Add(0x11);
            tx.Add(configControl);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Performs a CAN ISO TP request/response operation.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="request">ISO TP request object.</param>
        public static void IsoTpRequest(ICommunication comm, byte controller, CanIsoTpRequest request)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x12);
            tx.Add(0x00);
            tx.AddRange(CanIsoTpRequest.Serialize(request));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configure the tester present message for one specified communication object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="isoTpTesterPresent">Object with parameters.</param>
        public static void SetTesterPresentMessage(ICommunication comm, byte controller, IsoTpTesterPresent isoTpTesterPresent)
        {
            SetTesterPresentMessage(comm, controller, isoTpTesterPresent.Controller, isoTpTesterPresent.ObjectIndex, isoTpTesterPresent.Enabled, isoTpTesterPresent.CyleTime);
        }
        /// <summary>
        /// Configure the tester present message for one specified communication object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="objectIndex"></param>
        /// <param name="enable">True to enable, false to disable the object.</param>
        /// <param name="cycleTime"></param>
        public static void SetTesterPresentMessage(ICommunication comm, byte controller, CanController canController, byte objectIndex, Boolean enable, UInt32 cycleTime)
        {
            // Only object indices 0 to 3 are accepted. The index shares a byte with flag bits 0x10
            // and 0x80.
            if(objectIndex > 0x03)
            {
                throw new ArgumentException("Object index out of range.");
            }

            byte subIndex = objectIndex;

            if (enable)
            {
                // The enable flag and the controller flag are ORed into the same byte as the
                // object index.
                subIndex |= 0x80;
            }

            if (canController == CanController.Can2Onboard)
            {
                subIndex |= 0x10;
            }

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x12);
            tx.Add(0x01);
            tx.Add(subIndex);
            // The cycle time goes out as 4 big-endian bytes.
            tx.AddRange(BigEndianBitConverter.GetBytes(cycleTime));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configures RX timeout.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="isoTpRxTimeout">Object with parameters.</param>
        public static void IsoTpRxTimeout(ICommunication comm, byte controller, IsoTpRxTimeout isoTpRxTimeout)
        {
            IsoTpRxTimeout(comm, controller, isoTpRxTimeout.Timeout);
        }
        /// <summary>
        /// Configures RX timeout.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        public static void IsoTpRxTimeout(ICommunication comm, byte controller, UInt16 timeout)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x12);
            tx.Add(0x04);
            // Zero placeholder byte between the sub command and the timeout.
            tx.Add((byte)0x00);
            tx.AddRange(BigEndianBitConverter.GetBytes(timeout));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Evaluates the request/response object .
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="objectIndex">Object index.</param>
        /// <param name="status">Status and error code of request / response operation.</param>
        /// <param name="data">User data.</param>
        public static void IsoTpResponse(ICommunication comm, byte controller, CanController canController, byte objectIndex, out byte status, out byte[] data)
        {
            if (objectIndex > 0x03)
            {
                throw new ArgumentException("Object index out of range.");
            }

            byte subIndex = objectIndex;

            if (canController == CanController.Can2Onboard)
            {
                subIndex |= 0x10;
            }

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x13);
            tx.Add(subIndex);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // A minimum of 6 bytes: status, result status, and a 32-bit payload length.
            CheckAnswer(rx, -6);

            int iRxByte = 1;

            status = rx[iRxByte++];

            uint length = BigEndianBitConverter.ToUInt32(rx, iRxByte);
            iRxByte += 4;

            // Exact check: 6 header bytes plus the announced payload. For example, length 10
            // requires 16 bytes.
            CheckAnswer(rx, 6 + (int)length);

            data = rx.Skip(iRxByte).Take((int)length).ToArray();
        }
        /// <summary>
        /// Configures the CAN residual bus simulation for one specific CAN ID.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="simulationObject">Object with parameters.</param>
        public static void CanConfigureResidualBusObject(ICommunication comm, byte controller, CanResidualBusExtended simulationObject)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x14);
            tx.AddRange(CanResidualBusExtended.Serialize(simulationObject));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets run state for one or more objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="resetCan">True to reset timing parameter of residual bus object [applies all states only].</param>
        /// <param name="runStates">Run states to set [applies list only].</param>
        public static void CanSetRunStateResidualBus(ICommunication comm, byte controller, bool resetCan, params CanObjectRunState[] runStates)
        {
            // resetCan sets the reset bit for both CAN controllers, with no global enable or
            // disable, so the run state list can still be sent.
            CanSetRunStateObject(comm, controller, 0x15, resetCan, resetCan, false, false, false, false, runStates);
        }
        /// <summary>
        /// Sets run state for one or more objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="resetAllTimings">True to reset all timing parameter [applies all states only].</param>
        /// <param name="enableAll">True to enable all objects, false to disable all objects.</param>
        public static void CanSetRunStateResidualBus(ICommunication comm, byte controller, bool resetAllTimings, bool enableAll)
        {
            // Exactly one of the enable and disable bits is set per controller, so both
            // controllers always get the same global state.
            CanSetRunStateObject(comm, controller, 0x15, resetAllTimings, resetAllTimings, enableAll, !enableAll, enableAll, !enableAll);
        }
        /// <summary>
        /// Shared by residual bus (0x15), message counter (0x17) and repeater (0x20). cmdOptions
        /// bits: 0x80/0x40 reset for CAN1/CAN2, 0x08/0x04 enable/disable CAN1, 0x02/0x01
        /// enable/disable CAN2.
        /// </summary>
        private static void CanSetRunStateObject(ICommunication comm, byte controller, byte command, bool resetCan1, bool resetCan2, bool enableCan1, bool disableCan1, bool enableCan2, bool disableCan2, params CanObjectRunState[] runStates)
        {
            List<byte> tx = new List<byte>();

            byte cmdOptions = 0x00;

            if (resetCan1)
            {
                cmdOptions |= 0x80;
            }

            if (resetCan2)
            {
                cmdOptions |= 0x40;
            }

            if (enableCan1)
            {
                cmdOptions |= 0x08;
            }

            if (disableCan1)
            {
                cmdOptions |= 0x04;
            }

            if (enableCan2)
            {
                cmdOptions |= 0x02;
            }

            if (disableCan2)
            {
                cmdOptions |= 0x01;
            }

            int len = runStates.Length;

            // The object count is sent in one byte.
            if (len > 0xFF)
            {
                throw new ArgumentException("Number of objects is limited to 255.");
            }
            // Global options and a per-object list are mutually exclusive. An empty list with no
            // options is still sent.
            if (cmdOptions > 0 && len > 0)
            {
                throw new ArgumentException("Cannot apply global states as well as specific states at one time.");
            }

            CheckControllerIndex(controller);

            tx.Add(command);
            tx.Add(cmdOptions);
            tx.Add((byte)len);

            foreach (CanObjectRunState st in runStates)
            {
                tx.AddRange(CanObjectRunState.Serialize(st));
            }

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configures the CAN message counter for one specific CAN ID.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="counterObject">Object with parameters.</param>
        public static void CanConfigureMessageCounterObject(ICommunication comm, byte controller, CanMessageCounter counterObject)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x16);
            tx.AddRange(CanMessageCounter.Serialize(counterObject));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Enables or disables one or more message counter objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="resetAllTimings">True to reset all timing parameter [applies all states only].</param>
        /// <param name="runStates">Run states to set [applies list only].</param>
        public static void CanSetRunStateMessageCounter(ICommunication comm, byte controller, bool resetAllTimings, params CanObjectRunState[] runStates)
        {
            CanSetRunStateObject(comm, controller, 0x17, resetAllTimings, resetAllTimings, false, false, false, false, runStates);
        }
        /// <summary>
        /// Enables or disables one or more message counter objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="resetAllValues">True to reset all values and restart the objects.</param>
        /// <param name="enableAll">True to enable all objects, false to disable all objects.</param>
        public static void CanSetRunStateMessageCounter(ICommunication comm, byte controller, bool resetAllValues, bool enableAll)
        {
            CanSetRunStateObject(comm, controller, 0x17, resetAllValues, resetAllValues, enableAll, !enableAll, enableAll, !enableAll);
        }
        /// <summary>
        /// Reads CAN message counter object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="objectIndex">Index of object to read.</param>
        /// <param name="canMessgeCounterResponse">CAN message counter response object.</param>
        public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, byte objectIndex, out CanMessgeCounterResponse canMessgeCounterResponse)
        {
            canMessgeCounterResponse = new CanMessgeCounterResponse();
            // The index-lookup form; the id argument is ignored and sent as zero.
            CanReadMessageCounter(comm, controller, canController, false, objectIndex, false, 0, out canMessgeCounterResponse.ObjectEnabled, out canMessgeCounterResponse.Counter, out canMessgeCounterResponse.LastMessage);
        }
        /// <summary>
        /// Reads CAN message counter object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="objectIndex">Index of object to read.</param>
        /// <param name="objectEnabled">True if message counter object is enabled, false if disabled.</param>
        /// <param name="counterValue">Counter value.</param>
        /// <param name="lastMessage">Last received message matching specified ID filter.</param>
        public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, byte objectIndex, out bool objectEnabled, out UInt32 counterValue, out CanFdMessage lastMessage)
        {
            CanReadMessageCounter(comm, controller, canController, false, objectIndex, false, 0, out objectEnabled, out counterValue, out lastMessage);
        }
        /// <summary>
        /// Reads CAN message counter object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="isExtendedId">Extended type or standard type.</param>
        /// <param name="id">Actual ID.</param>
        /// <param name="canMessgeCounterResponse">CAN message counter response object.</param>
        public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, Boolean isExtendedId, UInt32 id, out CanMessgeCounterResponse canMessgeCounterResponse)
        {
            canMessgeCounterResponse = new CanMessgeCounterResponse();
            CanReadMessageCounter(comm, controller, canController, true, 0, isExtendedId, id, out canMessgeCounterResponse.ObjectEnabled, out canMessgeCounterResponse.Counter, out canMessgeCounterResponse.LastMessage);
        }
        /// <summary>
        /// Reads CAN message counter object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="isExtendedId">Extended type or standard type.</param>
        /// <param name="id">Actual ID.</param>
        /// <param name="objectEnabled">True if message counter object is enabled, false if disabled.</param>
        /// <param name="counterValue">Counter value.</param>
        /// <param name="lastMessage">Last received message matching specified ID filter.</param>
        public static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, Boolean isExtendedId, UInt32 id, out bool objectEnabled, out UInt32 counterValue, out CanFdMessage lastMessage)
        {
            CanReadMessageCounter(comm, controller, canController, true, 0, isExtendedId, id, out objectEnabled, out counterValue, out lastMessage);
        }
        /// <summary>
        /// Reads CAN message counter object.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="useIdInsteadIndex">True to use ID for object look-up, false to use index.</param>
        /// <param name="objectIndex">Index of object to read.</param>
        /// <param name="isExtendedId">Extended type or standard type.</param>
        /// <param name="id">Actual ID.</param>
        /// <param name="objectEnabled">True if message counter object is enabled, false if disabled.</param>
        /// <param name="counterValue">Counter value.</param>
        /// <param name="lastMessage">Last received message matching specified ID filter.</param>
        private static void CanReadMessageCounter(ICommunication comm, byte controller, CanController canController, Boolean useIdInsteadIndex, byte objectIndex, Boolean isExtendedId, UInt32 id, out bool objectEnabled, out UInt32 counterValue, out CanFdMessage lastMessage)
        {
            List<byte> tx = new List<byte>();

            byte configControl = 0x00;

            if (isExtendedId)
            {
                configControl |= 0x80;
            }

            // 0x40 selects ID lookup, so the 4-byte field then carries the ID instead of the
            // index.
            if (useIdInsteadIndex)
            {
                configControl |= 0x40;
            }

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0x18);
            tx.Add(configControl);
            if (useIdInsteadIndex)
            {
                tx.AddRange(BigEndianBitConverter.GetBytes(id));
            }
            else
            {
                // Index lookup puts the index in the last byte of the same 4-byte field.
                tx.Add(0x00);
                tx.Add(0x00);
                tx.Add(0x00);
                tx.Add(objectIndex);
            }

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Minimum 6 bytes: status, enabled flag, and a 32-bit counter.
            CheckAnswer(rx, -6);

            int iRxByte = 1;

            objectEnabled = rx[iRxByte++] > 0;
            // The counter sits at fixed offset 2, right after the enabled byte.
            counterValue = BigEndianBitConverter.ToUInt32(rx, 2); iRxByte += 4;

            // The DLC is the low nibble of the first message byte. DLC values up to 8 still use an
            // 8-byte payload slot, and only higher values are mapped through DlcToBytes.
            byte dlc = (byte)(rx[iRxByte] & 0x0F);
            int lenUserData = 8;

            if (dlc > 8)
            {
                lenUserData = CanFdMessage.DlcToBytes[dlc];
            }

            // 15 = the 6 bytes above plus 9 bytes of message fields before the payload. For
            // example, DLC 15 maps to a 64-byte payload and requires 79 bytes.
            CheckAnswer(rx, 15 + lenUserData);

            lastMessage = CanFdMessage.Deserialize(rx, ref iRxByte);
        }
        /// <summary>
        /// Configures the CAN repeater for one specific CAN ID.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="repeaterObject">Object with parameters.</param>
        public static void CanConfigureRepeaterObject(ICommunication comm, byte controller, CanRepeater repeaterObject)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x19);
            tx.AddRange(CanRepeater.Serialize(repeaterObject));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets run state for one or more objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="runStates">Run states to set [applies list only].</param>
        public static void CanSetRunStateRepeater(ICommunication comm, byte controller, params CanObjectRunState[] runStates)
        {
            // The repeater form sends no reset or global bits, so only the list applies.
            CanSetRunStateObject(comm, controller, 0x20, false, false, false, false, false, false, runStates);
        }
        /// <summary>
        /// Sets run state for one or more objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="enableAll">True to enable all objects, false to disable all objects.</param>
        public static void CanSetRunStateRepeater(ICommunication comm, byte controller, bool enableAll)
        {
            CanSetRunStateObject(comm, controller, 0x20, false, false, enableAll, !enableAll, enableAll, !enableAll);
        }
        /// <summary>
        /// Performs special settings of the residual bus simulator - please make sure to understand before use.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="setting">Object with parameters.</param>
        public static void CanResidualBusExpert(ICommunication comm, byte controller, CanResidualBusExpertSetting setting)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x21);
            tx.AddRange(CanResidualBusExpertSetting.Serialize(setting));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Set transmission TX delay for CAN FD cores.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canTxDelay">Delay object to set.</param>
        public static void CanFdSetTxDelay(ICommunication comm, byte controller, CanTxDelay canTxDelay)
        {
            CanFdSetTxDelay(comm, controller, canTxDelay.Controller, canTxDelay.Delay);
        }
        /// <summary>
        /// Set transmission TX delay for CAN FD cores.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="txDelay">Delay (in timestamp counts).</param>
        public static void CanFdSetTxDelay(ICommunication comm, byte controller, CanController canController, byte txDelay)
        {
            // The delay shares a byte with the controller flag 0x10, so only the low nibble (0 to
            // 15) is available.
            if (txDelay > 15)
            {
                throw new ArgumentException("TX delay out of range.");
            }

            byte configControl = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }
            configControl |= txDelay;

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x2B);
            tx.Add(configControl);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Stores all CAN 2.0 properties for both CAN channels and MMC configuration in UC EEPROM to be used after a reset.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="configuration">Absolute configuration object.</param>
        public static void WriteConfiguration(ICommunication comm, byte controller, ConfigurationData configuration)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xDA);
            tx.AddRange(ConfigurationData.Serialize(configuration));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Read all CAN and MMC settings from UC RAM.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="configuration">Configuration object.</param>
        public static void ReadConfiguration(ICommunication comm, byte controller, out ConfigurationData configuration)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xDB);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // 186 = status + 185 serialized configuration bytes.
            CheckAnswer(rx, 186);

            configuration = ConfigurationData.Deserialize(rx.Skip(1).ToArray());
        }
        #endregion

        #region Master control
        /// <summary>
        /// Configures and triggers an Expanded ISO Transport Layer transmission.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="eolRequest">Request configuration object.</param>
        public static void EolRequest(ICommunication comm, byte controller, EolRequest eolRequest)
        {
            if (eolRequest.SetRxTimeout)
            {
                UInt16 previousTimeout;
                // The previous timeout is discarded. The timeout is set before the request so that
                // it already applies to that request.
                EolRxTimeout(comm, controller, eolRequest.RxTimeout, out previousTimeout);
            }

            EolRequest(
                comm,
                controller,
                eolRequest.ObjectIndex,
                eolRequest.Controller,
                eolRequest.TxPadding,
                eolRequest.ExtendedTx,
                eolRequest.IdTx,
                eolRequest.ExtendedRx,
                eolRequest.IdRx,
                eolRequest.UseFdMode,
                eolRequest.UseBrs,
                eolRequest.MaxDlc,
                eolRequest.Data);
        }

        /// <summary>
        /// Configures and triggers an Expanded ISO Transport Layer transmission
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void EolRequest(ICommunication comm, byte controller, byte objectIndex, CanController canController, Boolean txPadding, Boolean extendedTx, UInt32 idTx, Boolean extendedRx, UInt32 idRx, Boolean useFdMode, Boolean useBrs, byte maxDlc, byte[] data)
        {
            int lenUserData = data.Length;

            // The payload length is sent as 16 bits.
            if (lenUserData > 0xFFFF)
            {
                throw new ArgumentException("Too much user data to send.");
            }

            List<byte> tx = new List<byte>();

            byte controlBits = 0x00;

            if (extendedTx)
            {
                controlBits |= 0x80;
            }

            if (useFdMode)
            {
                controlBits |= 0x40;
            }

            if (useBrs)
            {
                controlBits |= 0x20;
            }

            if (canController == CanController.Can2Onboard)
            {
                controlBits |= 0x10;
            }

            if (extendedRx)
            {
                controlBits |= 0x08;
            }

            // 0x04 is always set in this request.
            controlBits |= 0x04;

            if (txPadding)
            {
                controlBits |= 0x01;
            }

            tx.Add(0xEB);
            tx.Add(0x00);
            tx.Add(objectIndex);
            tx.Add(controlBits);
            tx.Add(0x92);
            tx.Add(maxDlc);
            tx.AddRange(BigEndianBitConverter.GetBytes(idTx));
            tx.AddRange(BigEndianBitConverter.GetBytes(idRx));
            // The length field comes after both IDs and before the payload.
            tx.AddRange(BigEndianBitConverter.GetBytes((UInt16)lenUserData));
            tx.AddRange(data);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Polls the result of an Expanded ISO Transport Layer transmission.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="result">Result (success or error code).</param>
        /// <param name="data">User data.</param>
        public static void EolResponse(ICommunication comm, byte controller, byte objectIndex, CanController canController, out byte result, out byte[] data)
        {
            // No controller index check happens here.
            List<byte> tx = new List<byte>();

            byte controlBits = 0x00;

            if (canController == CanController.Can2Onboard)
            {
                controlBits |= 0x10;
            }

            tx.Add(0xEB);
            tx.Add(0x01);
            tx.Add(objectIndex);
            tx.Add(controlBits);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Status plus result byte are the minimum. Only a result of 0xA0 carries a length and
            // a payload.
            CheckAnswer(rx, -2);

            int iRxByte = 1;

            result = rx[iRxByte++];
            int lenUserData = 0;

            if (result == 0xA0)
            {
                CheckAnswer(rx, -4);

                lenUserData = BigEndianBitConverter.ToUInt16(rx, iRxByte);
                iRxByte += 2;

                // Exact length: status, result, 16-bit length, then the payload.
                CheckAnswer(rx, 4 + lenUserData);
            }

            // For any result other than 0xA0, lenUserData stays 0 and data is an empty array.
            data = rx.Skip(iRxByte).Take(lenUserData).ToArray();
        }
        /// <summary>
        /// Sets and reads the current timeout value for master response.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="timeout">Timeout to set.</param>
        /// <param name="previousTimeout">Previous timeout.</param>
        public static void EolRxTimeout(ICommunication comm, byte controller, ushort timeout, out ushort previousTimeout)
        {
            // This request carries no controller index check.
            List<byte> tx = new List<byte>();

            tx.Add(0xEB);
            tx.Add(0x03);
            tx.Add(0x00);
            tx.Add(0x00);
            tx.AddRange(BigEndianBitConverter.GetBytes(timeout));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Exact: status plus the 16-bit previous timeout.
            CheckAnswer(rx, 3);

            int iRxByte = 1;
            previousTimeout = BigEndianBitConverter.ToUInt16(rx, iRxByte);
        }
        #endregion

        #region Simple file system
        /// <summary>
        /// Reads file content from microcontroller file system.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="filename">File name (max. 15 characters).</param>
        /// <param name="content">Content.</param>
        public static void SfsReadFile(ICommunication comm, byte controller, string filename, out byte[] content)
        {
            Debug(comm, controller, 0xBB, SerializeFilename(filename), out content);

            // An empty payload is how the firmware reports a missing file.
            if (content.Length == 0)
            {
                throw new FileNotFoundException("File '" + filename + "' not found (SFS).");
            }
        }
        /// <summary>
        /// Creates or updates a file in microcontroller file system.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="filename">File name (max. 15 characters).</param>
        /// <param name="content">Content.</param>
        public static void SfsUpdateFile(ICommunication comm, byte controller, string filename, byte[] content)
        {
            // Layout: serialized file name, a 4-byte content length (content.Length is an int),
            // then the content.
            IEnumerable<byte> userData = SerializeFilename(filename).Concat(BigEndianBitConverter.GetBytes(content.Length)).Concat(content);
            Debug(comm, controller, 0xBC, userData.ToArray());
        }
        private static byte[] SerializeFilename(string filename)
        {
            int length = filename.Length;

            // 15 characters plus the null terminator gives 16 bytes.
            if (length > 15) //including null terminator
            {
                throw new ArgumentException("File name length is limited to 15 bytes.");
            }

            // The length byte counts the terminator. For example, "log.txt" becomes 0x08, 7 ASCII
            // bytes, 0x00.
            return new byte[] { (byte)(length + 1) }.Concat(Encoding.ASCII.GetBytes(filename)).Concat(new byte[] { 0x00 }).ToArray();
        }
        #endregion

        #region GPIO commands
        /// <summary>
        /// Configures the IO mode of a digital GPIO pin.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="ioPin">GPIO pin index.</param>
        /// <param name="ioMode">Configure input or output direction.</param>
        public static void ConfigureGpio(ICommunication comm, byte controller, IoPin ioPin, IoMode ioMode)
        {
            // The GPIO commands skip the controller index check.
            List<byte> tx = new List<byte>();

            tx.Add(0x80);
            tx.Add((byte)ioPin);
            tx.Add((byte)ioMode);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Writes a digital output bit.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="ioPin">GPIO pin index.</param>
        /// <param name="value">Digital value to set.</param>
        public static void WriteGpioOutputBit(ICommunication comm, byte controller, IoPin ioPin, bool value)
        {
            List<byte> tx = new List<byte>();

            tx.Add(0x81);
            tx.Add((byte)ioPin);
            tx.Add(value ? (byte)0x01 : (byte)0x00);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Reads a digital input bit.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="ioPin">GPIO pin index.</param>
        /// <param name="value">Read digital value.</param>
        public static void ReadGpioInputBit(ICommunication comm, byte controller, IoPin ioPin, out bool value)
        {
            List<byte> tx = new List<byte>();

            tx.Add(0x82);
            tx.Add((byte)ioPin);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 2);

            // Any nonzero second byte counts as high.
            value = rx[1] > 0;
        }
        #endregion

        #region MessagePacker
        /// <summary>
        /// Disables CAN hardware filter.
        /// Required from version 10.06.2017 onwards.
        /// Prior to this version filter was disabled by default.
        /// Setting has to be repeated after power cycle of MMC!
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void MessagePackerDisableHardwareFilter(ICommunication comm, byte controller)
        {
            Debug(comm, controller, 0xE2, SerializeHardwareFilterConfiguration(true));
        }
        /// <summary>
        /// Enables CAN hardware filter.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void MessagePackerEnableHardwareFilter(ICommunication comm, byte controller)
        {
            Debug(comm, controller, 0xE2, SerializeHardwareFilterConfiguration(false));
        }
        /// <summary>
        /// Disables message packer message processing for performance reasons.
        /// Performing the disable operation is equivalent to FAPI open port procedure.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void MessagePackerDisableMessageProcessing(ICommunication comm, byte controller)
        {
            int numberBoards, numberChannels, scratchpadSize, tcpMss;

            // Disabling still sends the full configure request with extension identifier 0. The
            // returned sizes are discarded.
            MessagePackerEnableMessageProcessing(comm, controller, false, 0x00, out numberBoards, out numberChannels, out scratchpadSize, out tcpMss);
        }
        /// <summary>
        /// Enables message packer message processing (counting, filtering, processing, writing to scratchpad RAM).
        /// Performing the disable operation is equivalent to FAPI open port procedure.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="request">Configuration request object.</param>
        /// <param name="response">Configuration response object.</param>
        public static void MessagePackerEnableMessageProcessing(ICommunication comm, byte controller, MessagePackerConfigurationRequest request, out MessagePackerConfigurationResponse response)
        {
            int numberBoards, numberChannels, scratchpadSize, tcpMss;

            MessagePackerEnableMessageProcessing(comm, controller, request.Enable, request.ExtensionIdentifier, out numberBoards, out numberChannels, out scratchpadSize, out tcpMss);

            response = new MessagePackerConfigurationResponse(numberBoards, numberChannels, scratchpadSize, tcpMss);
        }
        /// <summary>
        /// Enables message packer message processing (counting, filtering, processing, writing to scratchpad RAM).
        /// Performing the disable operation is equivalent to FAPI open port procedure.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="enable">True to enable, false to disable.</param>
        /// <param name="extensionIdentifier">Fifth byte of extension identifier for message filter.</param>
        public static void MessagePackerEnableMessageProcessing(ICommunication comm, byte controller, Boolean enable, byte extensionIdentifier, out int numberBoards, out int numberChannels, out int scratchpadSize, out int tcpMss)
        {
            byte[] rx;
            Debug(comm, controller, MessagePackerSubCommand, SerializeEnableMessageProcessing(enable, extensionIdentifier), out rx);

            //microcontroller returns 6 user data bytes for a supported application
            //8 user data bytes (status corrected in V8) for a non-supported application (e.g. normal CAN application
            CheckAnswer(rx, 8, false);

            DeserializeEnableMessageProcessing(rx, out numberBoards, out numberChannels, out scratchpadSize, out tcpMss);
        }
        /// <summary>
        /// Reads back the data in the scratchpad RAM.
        /// Data layout: first block_1-meta_data, then block_1-counters,
        /// then in sequence block_2-meta_data, block_2-counters,
        /// block_3... as a treble, every following byte is an
        /// 8-bit counter value read from the micro controller.
        /// The following shows how to obtain from the data return-array,
        /// which was filled in using function "CH_DebugMessagePackerReadScratchpad"
        /// with the following call: CH_DebugMessagePackerReadScratchpad(0, 0, 16, 8, ref btArrResultReadBack)
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="startSlot">First slot number to process == block_1 in the above samle code.</param>
        /// <param name="numberSlots">Number of blocks to read back = 16 in the above sample code.</param>
        /// <param name="bytesPerSlot">Number of counters per block to be sent = 8 in the above example.</param>
        /// <param name="rx">Received return data array containing serial values of the slots that were fired on the last message cycle.</param>
        public static void MessagePackerReadScratchpad(ICommunication comm, byte controller, ushort startSlot, ushort numberSlots, ushort bytesPerSlot, out byte[] rx)
        {
            bool checkStatus = false;

            Debug(comm, controller, MessagePackerSubCommand, SerializeReadScratchpad(startSlot, numberSlots, bytesPerSlot), out rx);

            //The transmitted block length in the sample code (8+(8+8+8)*16) is only valid if all 8 counters changed
            //within the slot (addr > 0 and addr<=7)!
            //Hence the length check is bypassed by expecting the reply's own length
            CheckAnswer(rx, rx.Length, checkStatus);
        }
        /// <summary>
        /// Reads 32 16-Bit counters, e.g. RX CAN overflow.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="counters">Array of counters.</param>
        public static void MessagePackerReadCounters(ICommunication comm, byte controller, out int[] counters)
        {
            byte[] rx;
            Debug(comm, controller, MessagePackerSubCommand, SerializeReadCounters(), out rx);

            // Expecting the reply's own length only enforces that it is non-empty. The counter
            // count follows from the length.
            CheckAnswer(rx, rx.Length, false);

            DeserializeReadCounters(rx, out counters);
        }
        /// <summary>
        /// Clears given number of slots (each slot is stored n-bytes long, start offset for clearing of the slot content is given by offset parameter).
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="startSlot">Number of first block to be cleared.</param>
        /// <param name="numberSlots">Number of blocks to be cleared.</param>
        /// <param name="offset">Start byte within a block to be cleared.</param>
        /// <param name="bytesPerSlot">Number of cleared bytes per block.</param>
        public static void MessagePackerClearScratchpad(ICommunication comm, byte controller, ushort startSlot, ushort numberSlots, ushort offset, ushort bytesPerSlot)
        {
            Debug(comm, controller, MessagePackerSubCommand, SerializeClearScratchpad(startSlot, numberSlots, offset, bytesPerSlot));

            //V2404 and older return no user data ==> new fw_int_mmc (v8) needed to return OK in case of succes!
        }
        /// <summary>
        /// Read multiple counters of several message packer objects that fired before.
        /// Counters are read and then cleared to allow detection of fired messages
        /// in the next measurement cycle.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="slots">Array of block addresses to read.</param>
        /// <param name="messagePackerData">Array of detected fired CAN IDs in the last round.</param>
        public static void MessagePackerReadSlotsAndMessageCounters(ICommunication comm, byte controller, ushort[] slots, out List<MessagePackerData> messagePackerData)
        {
            byte[] rx;
            Debug(comm, controller, MessagePackerSubCommand, SerializeReadSlotsAndMessageCounters(slots), out rx);

            int len;
            int numberSlots;

            // Parsing happens before the length check, because the slot count and slot size come
            // from the reply.
            DeserializeReadSlotsAndMessageCounters(rx, slots, out numberSlots, out len, out messagePackerData);

            // 8 header bytes plus numberSlots * len. For example, 3 slots of 10 bytes require 38.
            CheckAnswer(rx, 8 + numberSlots * len, false);
        }
        /// <summary>
        /// Re-configures message packer.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="moduleId">Index of module (used for configuring via tunnel message).</param>
        /// <param name="boardLeftShift">Right shift of slot number to get board ID.</param>
        /// <param name="boardMask">Mask for board number in CAN ID.</param>
        /// <param name="channelLeftShift">Left shift of slot number to get channel ID.</param>
        /// <param name="channelMask">Mask for channel number in CAN ID.</param>
        /// <param name="numberBoards">Total number of boards supported (before this command was executed).</param>
        /// <param name="numberChannels">Total number of channels supported (before this command was executed).</param>
        /// <param name="messagePackerObjects">Configuration of all message packer objects.</param>
        /// <param name="calculatedScratchpadSize">Calculated scratchpad size needed to store all information for all objects.</param>
        public static void MessagePackerConfigureCustom(ICommunication comm, byte controller, ushort moduleId, ushort boardLeftShift, ushort boardMask, ushort channelLeftShift, ushort channelMask, ushort numberBoards, ushort numberChannels, List<MessagePackerObject> messagePackerObjects, out int calculatedScratchpadSize)
        {
            byte[] rx;
            Debug(comm, controller, MessagePackerSubCommand, SerializeConfigureCustom(moduleId, boardLeftShift, boardMask, channelLeftShift, channelMask, numberBoards, numberChannels, messagePackerObjects), out rx);

            CheckAnswer(rx, 6, false);

            DeserializeConfigureCustom(rx, out calculatedScratchpadSize);
        }
        private static byte[] SerializeHardwareFilterConfiguration(Boolean acceptAll)
        {
            // 131 is 3 with bit 0x80 added, so the two settings differ only in that bit.
            return new byte[] { (byte)(acceptAll ? 3 : 131) };
        }
        private static byte[] SerializeEnableMessageProcessing(Boolean enable, byte extensionIdentifier)
        {
            // Seven bytes: 0xB0, the enable flag, the extension identifier, and four zero bytes.
            return new byte[] { 0xB0 }.Concat(new byte[] { (byte)(enable ? 1 : 0), extensionIdentifier }).Concat(new byte[4]).ToArray();
        }
        private static byte[] SerializeReadScratchpad(ushort startSlot, ushort numberSlots, ushort bytesPerSlot)
        {
            return new byte[] { 0xB1 }.Concat(BigEndianBitConverter.GetBytes(startSlot)).Concat(BigEndianBitConverter.GetBytes(numberSlots)).Concat(BigEndianBitConverter.GetBytes(bytesPerSlot)).ToArray();
        }
        private static byte[] SerializeReadCounters()
        {
            return new byte[] { 0xB2 };
        }
        private static byte[] SerializeClearScratchpad(ushort startSlot, ushort numberSlots, ushort offset, ushort bytesPerSlot)
        {
            return new byte[] { 0xB3 }.Concat(BigEndianBitConverter.GetBytes(startSlot)).Concat(BigEndianBitConverter.GetBytes(numberSlots)).Concat(BigEndianBitConverter.GetBytes(offset)).Concat(BigEndianBitConverter.GetBytes(bytesPerSlot)).ToArray();
        }
        private static byte[] SerializeReadSlotsAndMessageCounters(ushort[] slots)
        {
            int numberSlots = slots.Length;

            // The slot count is sent as 16 bits, and each slot follows as a 16-bit address.
            IEnumerable<byte> tx = new byte[] { 0xB4 }.Concat(BigEndianBitConverter.GetBytes((UInt16)numberSlots));

            foreach (UInt16 id in slots)
            {
                tx = tx.Concat(BigEndianBitConverter.GetBytes(id));
            }

            return tx.ToArray();
        }
        private static byte[] SerializeConfigureCustom(ushort moduleId, ushort boardLeftShift, ushort boardMask, ushort channelLeftShift, ushort channelMask, ushort numberBoards, ushort numberChannels, List<MessagePackerObject> messagePackerObjects)
        {
            int listLength = messagePackerObjects.Count;

            // After 0xB5 come four zero bytes, then seven 16-bit parameters and the 16-bit object
            // count, then the objects.
            IEnumerable<byte> tx = new byte[] { 0xB5 }.Concat(BigEndianBitConverter.GetBytes((UInt32)0x00)).Concat(BigEndianBitConverter.GetBytes(moduleId)).Concat(BigEndianBitConverter.GetBytes(boardLeftShift)).Concat(BigEndianBitConverter.GetBytes(boardMask)).Concat(BigEndianBitConverter.GetBytes(channelLeftShift)).Concat(BigEndianBitConverter.GetBytes(channelMask)).Concat(BigEndianBitConverter.GetBytes(numberBoards)).Concat(BigEndianBitConverter.GetBytes(numberChannels)).Concat(BigEndianBitConverter.GetBytes((UInt16)listLength));

            foreach (MessagePackerObject obj in messagePackerObjects)
            {
                tx = tx.Concat(obj.Serialize());
            }

            return tx.ToArray();
        }
        private static void DeserializeEnableMessageProcessing(byte[] rx, out int numberBoards, out int numberChannels, out int scratchpadSize, out int tcpMss)
        {
            // Four 16-bit values fill the 8 reply bytes exactly.
            numberBoards = BigEndianBitConverter.ToUInt16(rx, 0);
            numberChannels = BigEndianBitConverter.ToUInt16(rx, 2);
            scratchpadSize = BigEndianBitConverter.ToUInt16(rx, 4);
            tcpMss = BigEndianBitConverter.ToUInt16(rx, 6);
        }
        private static void DeserializeReadCounters(byte[] rx, out int[] counters)
        {
            // An odd trailing byte is ignored.
            int numberCounters = rx.Length / 2;
            counters = new int[numberCounters];

            for (int i = 0; i < numberCounters; i++)
            {
                counters[i] = BigEndianBitConverter.ToUInt16(rx, i * 2);
            }
        }
        private static void DeserializeReadSlotsAndMessageCounters(byte[] rx, ushort[] slots, out int numberSlots, out int length, out List<MessagePackerData> messagePackerData)
        {
            messagePackerData = new List<MessagePackerData>();

            // The first 4 reply bytes are skipped. The slot count is at 4 and the per-slot length
            // at 6.
            int pos = 4;
            numberSlots = BigEndianBitConverter.ToUInt16(rx, pos); pos += 2;
            length = BigEndianBitConverter.ToUInt16(rx, pos); pos += 2;

            // Each slot is length bytes long: length - 2 data bytes followed by a 16-bit counter.
            // For example, length 10 gives 8 data bytes and a counter.
            int toTake = length - 2;

            for (int i = 0; i < numberSlots; i++)
            {
                byte[] messageData = rx.Skip(pos).Take(toTake).ToArray(); pos += toTake;
                int messageCounter = BigEndianBitConverter.ToUInt16(rx, pos); pos += 2;

                // Reply slots are paired with the requested slot addresses by position.
                messagePackerData.Add(new MessagePackerData(slots[i], messageData, messageCounter));
            }
        }
        private static void DeserializeConfigureCustom(byte[] rx, out int scratchpadSizeForOneSlot)
        {
            // Only bytes 4..5 of the 6-byte reply are used.
            scratchpadSizeForOneSlot = BigEndianBitConverter.ToUInt16(rx, 4);
        }
        #endregion

        #region Serial communication interface
        /// <summary>
        /// Set transceiver state to wake up mode or normal mode.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="state">Transceiver wake up or normal mode.</param>
        public static void SetSerialTransceiverState(ICommunication comm, byte controller, SerialTransceiver state)
        {
            SetSerialTransceiverState(comm, controller, state.SerialController, state.Enable);
        }
        /// <summary>
        /// Set transceiver state to wake up mode or normal mode.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="enable">Enabled serial controller.</param>
        public static void SetSerialTransceiverState(ICommunication comm, byte controller, SerialController serialController, Boolean enable)
        {
            List<byte> tx = new List<byte>();

            // The enable flag takes bit 0 of the byte that GetControllerIndex returns.
            byte txByte = SerialBase.GetControllerIndex(serialController);

            if (enable)
            {
                txByte |= 0x01;
            }

            CheckControllerIndex(controller);

            tx.Add(0x40);
            tx.Add(txByte);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configure serial interface.
        /// During runtime, configuration is possible to modify output current of LIN transceiver.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="configuration">Serial configuration object.</param>
        public static void ConfigureSerialInterface(ICommunication comm, byte controller, SerialConfiguration configuration)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x41);
            tx.AddRange(SerialConfiguration.Serialize(configuration));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Send user serial data.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialMessage">Serial message object.</param>
        public static void SendSerialData(ICommunication comm, byte controller, SerialSendMessage serialMessage)
        {
            SendSerialData(comm, controller, serialMessage.SerialController, serialMessage.Data);
        }
        /// <summary>
        /// Send user serial data.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="data">User data.</param>
        public static void SendSerialData(ICommunication comm, byte controller, SerialController serialController, byte[] data)
        {
            int len = data.Length;
            int maxLen = 64; //by serial child TXM_BUFFER_SIZE;

            if (len > maxLen)
            {
                throw new ArgumentException(string.Format("Serial data length is limited to {0} bytes.", maxLen));
            }

            // 0x08 plus flags 0x01, 0x02 and 0x04 are always set in the control byte along with
            // the controller index.
            byte txByte = (byte)(SerialBase.GetControllerIndex(serialController) | 0x08);

            //always try to get number of bytes transmitted and be nice (release TX line & transceiver)
            txByte |= 0x01;
            txByte |= 0x02;
            txByte |= 0x04;

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x42);
            tx.Add(txByte);            
            tx.AddRange(BigEndianBitConverter.GetBytes((UInt16)len));
            tx.AddRange(data);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Read received serial date.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="request">Serial read message request object.</param>
        /// <param name="response">Serial read message response object.</param>
        public static void ReadSerialData(ICommunication comm, byte controller, SerialReadMessageRequest request, out SerialReadMessageResponse response)
        {
            response = new SerialReadMessageResponse();
            ReadSerialData(comm, controller, request.SerialController, request.ClearStoreUserRxFlag, request.NumberRequestedBytes, out response.Overflow, out response.Lin, out response.NumberRequestedBytesOut, out response.NumberSerializedBytes, out response.NumberRemainingBytes, out response.Data);
        }
        /// <summary>
        /// Read received serial date.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="clearStoreUserRxFlag">Performs a buffer clear.</param>
        /// <param name="numberRequestedBytes">Total number of bytes to read.</param>
        /// <param name="overflow">Bytes amount lost due local buffer overflow.</param>
        /// <param name="lin">True if LIN message, false if user data.</param>
        /// <param name="numberRequestedBytesOut">Total number of bytes to read (as received by microcontroller).</param>
        /// <param name="numberSerializedBytes">Number of serialized actual bytes.</param>
        /// <param name="numberRemainingBytes">Remaining bytes in local buffer.</param>
        /// <param name="data">Received user data.</param>
        public static void ReadSerialData(ICommunication comm, byte controller, SerialController serialController, Boolean clearStoreUserRxFlag, ushort numberRequestedBytes, out byte overflow, out byte lin, out int numberRequestedBytesOut, out int numberSerializedBytes, out int numberRemainingBytes, out byte[] data)
        {
            byte configController = 0x00;

            if (clearStoreUserRxFlag)
            {
                configController |= 0x08;
            }

            // 0x04 is always set; 0x08 is added only to clear the stored RX data.
            configController |= 0x04;

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x43);
            tx.Add((byte)(SerialBase.GetControllerIndex(serialController) | configController));
            tx.AddRange(BigEndianBitConverter.GetBytes(numberRequestedBytes));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, -1);

            // Header: status, overflow, LIN flag, then three 16-bit counters at offsets 3, 5 and
            // 7.
            overflow = rx[1];
            lin = rx[2];
            numberRequestedBytesOut = BigEndianBitConverter.ToUInt16(rx, 3);
            numberSerializedBytes = BigEndianBitConverter.ToUInt16(rx, 5);
            numberRemainingBytes = BigEndianBitConverter.ToUInt16(rx, 7);

            // Exact: 9 header bytes plus the serialized byte count.
            CheckAnswer(rx, 9 + numberSerializedBytes);

            data = rx.Skip(9).ToArray();
        }
        /// <summary>
        /// Configures the serial repeater for one specific LIN ID.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="repeaterObject">Serial repeater object.</param>
        public static void ConfigureSerialRepeater(ICommunication comm, byte controller, SerialRepeater repeaterObject)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x44);
            tx.AddRange(SerialRepeater.Serialize(repeaterObject));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets run state for one or more objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="enableAll">True to enable all, false to disable all.</param>
        public static void SetRunStateSerialRepeater(ICommunication comm, byte controller, Boolean enableAll)
        {
            // Exactly one of the enable and disable masks is set, and no object list is sent.
            SetRunStateSerialRepeater(comm, controller, enableAll, !enableAll);
        }
        /// <summary>
        /// Sets run state for one or more objects.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="enableAll">True to enable all objects, false to disable all objects.</param>
        /// <param name="disableAll">True to disable all objects, false to disable all objects.</param>
        /// <param name="runStates">Run states to set [applies list only].</param>
        public static void SetRunStateSerialRepeater(ICommunication comm, byte controller, bool enableAll, bool disableAll, params SerialObjectRunState[] runStates)
        {
            int length = runStates.Length;
            int maxLength = 255; // serial repeater LIST_LENGTH;
            
            if (length > maxLength)
            {
                throw new ArgumentException(string.Format("Number of objects is limited to {0}.", maxLength));
            }

            byte cmdOptions_Enable = 0x00;
            byte cmdOptions_Disable = 0x00;

            if (enableAll)
            {
                // The enable and disable masks are separate bytes. Both can be set at once when
                // called directly.
                cmdOptions_Enable |= 0x1F;
            }

            if (disableAll)
            {
                cmdOptions_Disable |= 0x1F;
            }

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x45);
            tx.Add(cmdOptions_Enable);
            tx.Add(cmdOptions_Disable);
            tx.Add((byte)length);

            foreach (SerialObjectRunState st in runStates)
            {
                tx.AddRange(SerialObjectRunState.Serialize(st));
            }

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Configures the serial scheduler for given time slot (table) and a specific interface.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="table">Serial scheduler table object.</param>
        public static void SerialSetSchedulerTable(ICommunication comm, byte controller, SerialSchedulerTable table)
        {
            SerialSetSchedulerTable(comm, controller, table.SerialController, table.TableIndex, table.Messages);
        }
        /// <summary>
        /// Configures the serial scheduler for given time slot (table) and a specific interface.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="tableIndex">Table index.</param>
        /// <param name="messages">Serial scheduler messages wihin table.</param>
        public static void SerialSetSchedulerTable(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, List<SerialSchedulerMessage> messages)
        {
            int length = messages.Count;
            // The message count is sent in one byte, and more than 64 messages are rejected.
            int maxLength = 64; //by serial child SCHEDULER_MSG_COUNT

            if (length > maxLength)
            {
                throw new ArgumentException(string.Format("Serial data length is limited to {0} bytes.", maxLength));
            }

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x46);
            // Controller and table index are packed into one byte by SerialBase.
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add((byte)length);

            foreach (SerialSchedulerMessage msg in messages)
            {
                tx.AddRange(SerialSchedulerMessage.Serialize(msg));
            }

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Re-configures the serial scheduler but keep all messages in TABLE.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialSchedulerAndTableState">Scheduler and state object.</param>
        public static void SerialSetSchedulerTableAndState(ICommunication comm, byte controller, SerialSchedulerAndTableState serialSchedulerAndTableState)
        {
            SerialSetSchedulerTableAndState(comm, controller, serialSchedulerAndTableState.SerialController, serialSchedulerAndTableState.TableIndex, serialSchedulerAndTableState.State);
        }
        /// <summary>
        /// Re-configures the serial scheduler but keep all messages in TABLE.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="tableIndex">Table index.</param>
        /// <param name="state">Scheduler state.</param>
        public static void SerialSetSchedulerTableAndState(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, SerialSchedulerState state)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x47);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add((byte)state);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);
            
            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Modify a scheduler message on the fly.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="modify">Modify object.</param>
        public static void SerialSchedulerModifyMessage(ICommunication comm, byte controller, SerialSchedulerModifyMessage modify)
        {
            SerialSchedulerModifyMessage(comm, controller, modify.SerialController, modify.TableIndex, modify.MessageIndex, modify.Message);
        }
        /// <summary>
        /// Modify a scheduler message on the fly.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="tableIndex">Table index.</param>
        /// <param name="messageIndex">Message index.</param>
        /// <param name="message">Message to set.</param>
        public static void SerialSchedulerModifyMessage(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, byte messageIndex, SerialSchedulerMessage message)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x48);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add(messageIndex);
            tx.AddRange(SerialSchedulerMessage.Serialize(message));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Reads the received serial data for a specific message in the scheduler table.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="request">Serial scheduler read request object.</param>
        /// <param name="response">Serial scheduler read response object.</param>
        public static void SerialSchedulerReadMessage(ICommunication comm, byte controller, SerialReadSchedulerMessageRequest request, out SerialReadSchedulerMessageResponse response)
        {
            response = new SerialReadSchedulerMessageResponse();
            SerialSchedulerReadMessage(comm, controller, request.SerialController, request.TableIndex, request.MessageIndex, out response.NewData, out response.Data);
        }
        /// <summary>
        /// Reads the received serial data for a specific message in the scheduler table.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="tableIndex">Table index.</param>
        /// <param name="messageIndex">Message index.</param>
        /// <param name="newData">True if scheduler received new valid data, false else.</param>
        /// <param name="data">Array with user data.</param>
        public static void SerialSchedulerReadMessage(ICommunication comm, byte controller, SerialController serialController, byte tableIndex, byte messageIndex, out Boolean newData, out byte[] data)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0x49);
            tx.Add(SerialBase.GetControllerAndTableIndex(serialController, tableIndex));
            tx.Add(messageIndex);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, -1);

            //check if data has been received
            if ((rx[1] & 0x04) == 0x00)
            {
                throw new FormatException("Response invalid (master task requested or no data received).");
            }

            if ((rx[1] & 0x08) == 0x00)
            {
                throw new FormatException("LIN checksum calculation failed.");
            }

            newData = (rx[1] & 0x02) > 0;

            // The payload length sits at byte 2, and the payload starts at byte 4.
            byte lenData = rx[2];

            // 4 header bytes, the payload, and one trailing byte. For example, 8 data bytes
            // require 13.
            CheckAnswer(rx, 4 + lenData + 1);

            data = rx.Skip(4).Take(lenData).ToArray();
        }
        /// <summary>
        /// Controls the streaming of serial messages.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="serialController">Serial interface controller.</param>
        /// <param name="globalEnable">True to enable, false to disable.</param>
        public static void ControlSerialStreaming(ICommunication comm, byte controller, SerialController serialController, Boolean globalEnable)
        {
            List<byte> tx = new List<byte>();

            byte configControl = SerialBase.GetControllerIndex(serialController);

            byte configFlags = globalEnable ? (byte)0x80 : (byte)0x00;

            CheckControllerIndex(controller);

            tx.Add(0x4c);
            tx.Add(configControl);
            tx.Add(configFlags);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        #endregion

        #region EEPROM commands
        /// <summary>
        /// Writes application data into EEPROM scratchpad RAM.
        /// If no FRAM is present, EEPROM instead.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="data">Multiple list of 32 bit words to write.</param>
        public static void WriteScratchpad(ICommunication comm, byte controller, byte[] data)
        {
            int len = data.Length;

            if (len > EepromPageSize)
            {
                throw new ArgumentException("Requested EEPROM data length to write exceeds page size.");
            }

            // The length is sent in 32-bit words, so it must be divisible by 4. An empty array
            // sends a count of 0.
            if (len % 4 > 0)
            {
                throw new ArgumentException("EEPROM data length must be a multiple of 4.");
            }

            UInt16 numberU32 = (UInt16)(len / 4);

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xC0);
            tx.AddRange(BigEndianBitConverter.GetBytes(numberU32));
            tx.AddRange(data);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Reads back written application data in the EEPROM scratchpad RAM.
        /// If no FRAM is present, EEPROM instead.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="numberU32Words">Number of 32 bit words to read.</param>
        /// <param name="data">Read data.</param>
        public static void ReadScratchpad(ICommunication comm, byte controller, int numberU32Words, out byte[] data)
        {
            // The limit is checked in bytes: 512 words is the most allowed.
            if (4 * numberU32Words > EepromPageSize)
            {
                throw new ArgumentException("Requested EEPROM data length to read exceeds page size.");
            }

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xC1);
            tx.AddRange(BigEndianBitConverter.GetBytes((UInt16)numberU32Words));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Exact: status plus 4 bytes per word.
            CheckAnswer(rx, 1 + 4 * numberU32Words);

            data = rx.Skip(1).ToArray();
        }
        #endregion

        #region CPU load estimation
        /// <summary>
        /// Performs a measurement of CPU busy / idle ticks.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="cpuLoad">CPU load object.</param>
        public static void GetCpuLoad(ICommunication comm, byte controller, out CpuLoad cpuLoad)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xCD);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // 15 = status, 16-bit divider, and three 32-bit values.
            CheckAnswer(rx, 15);

            UInt32 t0, t1, sysClockTicks;

            int divider = BigEndianBitConverter.ToUInt16(rx, 1);
            t0 = BigEndianBitConverter.ToUInt32(rx, 3);
            t1 = BigEndianBitConverter.ToUInt32(rx, 7);
            sysClockTicks = BigEndianBitConverter.ToUInt32(rx, 11);

            // A tick value above 0x00FFFFFF is treated as a clock in Hz, and t0/t1 are converted
            // directly. Smaller values take the divider-based path with a fixed 72 MHz clock.
            if(sysClockTicks > 0x00FFFFFF)
            {
                cpuLoad = new CpuLoad(CalculateDuration(t0, sysClockTicks), CalculateDuration(t1, sysClockTicks), sysClockTicks);                
            }
            else
            {
                const UInt32 f_main = 72000000;
                const Int32 f_div = 2001;

                // Integer division. For example, divider 1000 gives 100000 / 2001 = 49, so busy =
                // 51.
                int range = (int)((100 * divider) / f_div);
                int busy = 100 - range;

                UInt32 delta;

                if (t0 > t1)
                {
                    delta = t0 - t1;
                }
                else
                {
                    // The counter wrapped, and sysClockTicks is taken as its top value. For
                    // example, top 0xFFFF, t1 0xFFF0 and t0 0x0010 give 0x10 + 0x10 = 32 ticks.
                    delta = (sysClockTicks + 1 - t1) + t0;
                }

                cpuLoad = new CpuLoad(divider, busy, CalculateDuration(delta, f_main));
            }            
        }
        private static decimal CalculateDuration(uint deltaTicks, uint clock_Hz)
        {
            // Decimal keeps small tick counts exact. For example, 72 ticks at 72 MHz gives
            // 0.000001 s. A zero clock would throw DivideByZeroException.
            return (decimal)deltaTicks * (1.0M / clock_Hz);
        }
        #endregion

        #region Interrupt line
        /// <summary>
        /// Selects the desired function of the host → micro hardware line.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="function">Function of line.</param>
        public static void SetInterruptLineHost2Uc(ICommunication comm, byte controller, Host2UcFunction function)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xC3);
            tx.Add((byte)function);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets the micro → host hardware line to not used.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void SetInterruptLineUc2HostNone(ICommunication comm, byte controller)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xC4);
            tx.Add(0x00);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets the Micro → host hardware line to low at any timestamp where the error condition bit is set.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void SetInterruptLineUc2HostErrorDetected(ICommunication comm, byte controller)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xC4);
            tx.Add(0x01);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets the Micro → host hardware line to low after a defined number of CAN messages arrived.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="canController">CAN Controller.</param>
        /// <param name="isEnabled">Interrupt is enabled.</param>
        /// <param name="isExtendedId">Extended or standard ID.</param>
        /// <param name="id">CAN ID.</param>
        /// <param name="numberMessages">Number of messages.</param>
        public static void SetInterruptLineUc2HostNumberCanMessagesHit(ICommunication comm, byte controller, CanController canController, Boolean isEnabled, Boolean isExtendedId, UInt32 id, UInt16 numberMessages)
        {
            List<byte> tx = new List<byte>();

            byte configControl = 0x00;

            if (isExtendedId)
            {
                configControl |= 0x80;
            }

            if (isEnabled)
            {
                configControl |= 0x40;
            }            

            if (canController == CanController.Can2Onboard)
            {
                configControl |= 0x10;
            }

            CheckControllerIndex(controller);

            tx.Add(0xC4);
            tx.Add(0x02);
            tx.Add(configControl);
            tx.AddRange(BigEndianBitConverter.GetBytes(id));
            tx.AddRange(BigEndianBitConverter.GetBytes(numberMessages));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        #endregion

        #region Micro-controller internals
        /// <summary>
        /// Read FIFO lengths.
        /// Not required in FAPI!
        /// </summary>
        /// <param name="registerId">Index of register to read.</param>
        /// <param name="freeTx">Amount of free CAN TX messages.</param>
        /// <param name="freeRx">Amount of free CAN RX messages..</param>
        public static void ReadRegister(ICommunication comm, byte controller, byte registerId, out UInt16 freeTx, out UInt16 freeRx)
        {
            UInt32 val;

            ReadRegister(comm, controller, registerId, out val);

            // The upper 16 bits hold free TX entries and the lower 16 bits free RX entries.
            freeTx = (UInt16)(val >> 16);
            freeRx = (UInt16)(val);
        }
        /// <summary>
        /// Read UC register values for CAN FIFO lengths or CAN receive counter.
        /// Not required in FAPI!
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="registerId">Register to read (0: CAN FIFO length, 1: counter).</param>
        /// <param name="value">Value from register.</param>
        public static void ReadRegister(ICommunication comm, byte controller, byte registerId, out UInt32 value)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xCF);
            tx.Add(0x00);
            tx.Add(registerId);
            tx.AddRange(BigEndianBitConverter.GetBytes((UInt32)0 /*clearActual*/));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // Exact 6 bytes: status, one byte, then the 32-bit value at offset 2.
            CheckAnswer(rx, 6);

            int iRxByte = 2;
            value = BigEndianBitConverter.ToUInt32(rx, iRxByte);
        }
        /// <summary>
        /// Write UC register values for CAN counter.
        /// Writing in CAN FIFO lengths register is not required in FAPI!        
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="registerId">Register to set.</param>
        /// <param name="value">Value to set.</param>
        public static void WriteRegister(ICommunication comm, byte controller, byte registerId, UInt32 value)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xCF);
            tx.Add(0x01);
            tx.Add(registerId);
            tx.AddRange(BigEndianBitConverter.GetBytes(value));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // The same 6-byte reply shape as the read form.
            CheckAnswer(rx, 6);
        }
        /// <summary>
        /// Performs a communication check by sending a sequence of data and reading back a dedicated pattern.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="number">Number of data elements to send and receive.</param>
        /// <param name="random">True to send and receive random data, false to send and receive static data pattern.</param>
        public static void Mirror(ICommunication comm, byte controller, int number, bool random)
        {
            Random rand = new Random();

            List<byte> tx = new List<byte>();
            // Expected reply: status 0xA0 followed by one byte per sent byte.
            byte[] expRx = new byte[1 + number];

            CheckControllerIndex(controller);

            tx.Add(0xD1);
            expRx[0] = 0xA0;

            for (int i = 0; i < number; i++)
            {
                byte dataTx;

                if (random)
                {
                    dataTx = (byte)rand.Next(0, 256);
                }
                else
                {
                    dataTx = (byte)i;
                }

                tx.Add(dataTx);
                // Each reply byte must be the bitwise complement of the sent byte. For example,
                // 0x12 expects 0xED.
                expRx[1 + i] = (byte)(0xFF - dataTx + 0x00);
            }

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CompareArrays(expRx, rx);
        }
        /// <summary>
        ///  Read UC internal system information.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="clearStatus">True to clear status.</param>
        /// <param name="sysInfo">System information object.</param>
        public static void ReadSystemInfo(ICommunication comm, byte controller, bool clearStatus, out SystemInformation sysInfo)
        {
            UInt32 sysTickCounter, status;
            byte firmwareMajor, firmwareMinor, compatibility, hardwareRevision;

            ReadSystemInfo(comm, controller, clearStatus, out sysTickCounter, out status, out firmwareMajor, out firmwareMinor, out compatibility, out hardwareRevision);

            // Major and minor are combined as major*256 + minor, so 2320 is major 9, minor 16.
            // Only from there is the extended info command issued.
            if((firmwareMajor << 8 | firmwareMinor) >= 2320)
            {
                byte[] rx;
                Debug(comm, controller, 0xB4, out rx);

                byte frequencyMainMHz = rx[0];
                byte frequencyCanMHz = rx[1];
                // Only the low nibble holds the core count.
                byte numberOfPeripheralCores = (byte)(rx[2] & 0x0F);
                byte numberOfCanControllers = rx[3];
                // The rest of the reply after byte 3 is taken as the ASCII product designator.
                string productDesignator = Encoding.ASCII.GetString(rx, 4, rx.Length - 4);

                sysInfo = new SystemInformation(sysTickCounter, status, firmwareMajor, firmwareMinor, compatibility, frequencyMainMHz, frequencyCanMHz, productDesignator, numberOfPeripheralCores, numberOfCanControllers);
            }
            else
            {
                sysInfo = new SystemInformation(sysTickCounter, status, firmwareMajor, firmwareMinor, compatibility, hardwareRevision);
            }
        }
        /// <summary>
        ///  Read UC internal system information.
        /// Allows no access to registers 2,6 and 3 & 7.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="clearStatus">True to clear status.</param>
        /// <param name="sysTickCounter">Application development or debugging.</param>
        /// <param name="status">Warm-start counter.</param>
        /// <param name="firmwareMajor">Firmware major release number.</param>
        /// <param name="firmwareMinor">Firmware minor release number.</param>
        /// <param name="compatibility">Compatibility level.</param>
        /// <param name="hardwareRevision">Hardware revision.</param>
        public static void ReadSystemInfo(ICommunication comm, byte controller, bool clearStatus, out UInt32 sysTickCounter, out UInt32 status, out byte firmwareMajor, out byte firmwareMinor, out byte compatibility, out byte hardwareRevision)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD2);            
            tx.Add(clearStatus ? (byte)0x01 : (byte)0x00);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 13);

            int iRxByte = 1;

            sysTickCounter = BigEndianBitConverter.ToUInt32(rx, iRxByte); iRxByte += 4;
            status = BigEndianBitConverter.ToUInt32(rx, iRxByte); iRxByte += 4;
            firmwareMajor = rx[iRxByte++];
            firmwareMinor = rx[iRxByte++];
            compatibility = rx[iRxByte++];
            hardwareRevision = rx[iRxByte++];
        }
        /// <summary>
        /// Read communication buffer sizes.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="buffers">Buffer object.</param>
        public static void ReadBufferSizes(ICommunication comm, byte controller, out List<BufferSize> buffers)
        {
            buffers = new List<BufferSize>();

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD3);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            // 29 = status + 14 entries of 16 bits, matching labels 0 to 13.
            CheckAnswer(rx, 29);

            int len = rx.Length;
            int i = 0;
            int iRxByte = 1;

            while (iRxByte < len)
            {
                string text;

                switch (i)
                {
                    case 0:
                        text = "Host communication            (both directions)    (bytes)   ";
                        break;
                    case 1:
                        text = "Log                                                (entries) ";
                        break;
                    case 2:
                        text = "CAN TX                        (per CAN controller) (messages)";
                        break;
                    case 3:
                        text = "CAN RX                        (per CAN controller) (messages)";
                        break;
                    case 4:
                        text = "CAN streaming                 (per CAN controller) (messages)";
                        break;
                    case 5:
                        text = "CAN residual bus simulation   (per CAN controller) (objects) ";
                        break;
                    case 6:
                        text = "CAN message counter           (per CAN controller) (objects) ";
                        break;
                    case 7:
                        text = "CAN repeater                  (per CAN controller) (objects) ";
                        break;
                    case 8:
                        text = "CAN message manipulation      (per CAN controller) (objects) ";
                        break;
                    case 9:
                        text = "Serial (both directions)      (per interface)      (bytes)   ";
                        break;
                    case 10:
                        text = "Serial reapeater              (per interface)      (objects) ";
                        break;
                    case 11:
                        text = "Serial scheduler tables       (per interface)      (objects) ";
                        break;
                    case 12:
                        text = "Serial scheduler message      (per table)          (objects) ";
                        break;
                    case 13:
                        text = "Serial scheduler message size (per message)        (bytes) ";
                        break;
                    default:
                        throw new ArgumentException("Unkown buffer index detected.");
                }

                UInt16 size = BigEndianBitConverter.ToUInt16(rx, iRxByte);
                iRxByte += 2;

                i++;

                buffers.Add(new BufferSize(text, size));
            }
        }
        /// <summary>
        /// Increases the SPI clock rate (datasheet says 50 MHz should be possible).
        /// No need to use this command after ESMC power-up.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="prescaler">FAPI SPI prescaler.</param>
        public static void ChangeSpiSpeed(ICommunication comm, byte controller, SpiPrescaler prescaler)
        {
            List<byte> tx = new List<byte>();

            UInt16 command = (UInt16)prescaler;

            CheckControllerIndex(controller);

            tx.Add(0xD4);
            tx.AddRange(BigEndianBitConverter.GetBytes(command));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Retrieve detailed information about errors for debugging.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="clearStatus">True to clear UC logging.</param>
        /// <param name="logFull">True if log is full and further flags are not stored.</param>
        /// <param name="log">List of events.</param>
        public static void ReadLog(ICommunication comm, byte controller, bool clearStatus, out bool logFull, out List<Log> log)
        {
            log = new List<Log>();

            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD5);            
            tx.Add(clearStatus ? (byte)0x01 : (byte)0x00);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, -1);

            // Header: status, the log-full flag, and the entry count at byte 2. Entries start at
            // byte 3.
            int iRxByte = 3;
            int length = rx.Length;

            logFull = rx[1] > 0;

            // Each entry is 6 bytes: available flag, 32-bit timestamp, status bit number.
            CheckAnswer(rx, 3 + 6*rx[2]);

            while (iRxByte < length)
            {
                Boolean available = rx[iRxByte++] > 0;

                UInt32 timestamp = BigEndianBitConverter.ToUInt32(rx, iRxByte);
                iRxByte += 4;

                byte statusBit = rx[iRxByte++];

                // Unavailable entries are still stepped over, so the offsets stay aligned.
                if (available)
                {   
                    Log entry = new Log(timestamp, statusBit, GetStatusErrorText(statusBit));
                    log.Add(entry);
                }                
            }
        }
        /// <summary>
        /// Performs a partial micro-controller reset.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="completeReset">True to perform a complete reset (all other input will be discarded, set all other parameters to 0).</param>
        /// <param name="resetCan1">True to clear CAN1 on-board software queues.</param>
        /// <param name="resetCan2">True to clear CAN2 on-board software queues.</param>
        /// <param name="resetSerial1">True to clear serial 1 software queues.</param>
        /// <param name="resetSerial2">True to clear serial 2 software queues.</param>
        /// <param name="resetSerial3">True to clear serial 3 software queues.</param>
        /// <param name="resetSerial4">True to clear serial 4 software queues.</param>
        /// <param name="resetSerial5">True to clear serial 5 software queues.</param>
        public static void Reset(ICommunication comm, byte controller, bool completeReset, bool resetCan1, bool resetCan2, bool resetSerial1, bool resetSerial2, bool resetSerial3, bool resetSerial4, bool resetSerial5)
        {
            List<byte> tx = new List<byte>();

            ushort optionMask = 0x00;

            if (resetCan1)
            {
                optionMask |= 0x01;
            }

            if (resetCan2)
            {
                optionMask |= 0x02;
            }

            if (resetSerial1)
            {
                optionMask |= 0x04;
            }

            if (resetSerial2)
            {
                optionMask |= 0x08;
            }

            if (resetSerial3)
            {
                optionMask |= 0x10;
            }

            if (resetSerial4)
            {
                optionMask |= 0x20;
            }

            if (resetSerial5)
            {
                optionMask |= 0x40;
            }

            // A complete reset excludes every partial option.
            if (optionMask > 0x00 && completeReset)
            {
                throw new ArgumentException("A controller reset cannot be performed if other components should be cleared too.");
            }

            if (completeReset)
            {
                // Bit 15 selects the complete reset and is sent in the high byte of the 16-bit
                // mask.
                optionMask |= 0x8000;
            }

            CheckControllerIndex(controller);

            tx.Add(0xD6);
            tx.AddRange(BigEndianBitConverter.GetBytes(optionMask));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        ///  Sets the LED functions.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="functionGreen">Green LED function.</param>
        /// <param name="functionOrange">Orange LED function.</param>
        public static void SetLedFunction(ICommunication comm, byte controller, GreenLedFunction functionGreen, OrangeLedFunction functionOrange)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD7);
            tx.Add((byte)functionGreen);
            tx.Add((byte)functionOrange);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Emulates micro-controller und order to provide logging data upon communication errors.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        public static void LogToCan(ICommunication comm, byte controller)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD8);

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 1);
        }
        /// <summary>
        /// Sets a communication timeout.
        /// </summary>
        /// <param name="comm">Communication interface to use.</param>
        /// <param name="controller">Controller index.</param>
        /// <param name="timeoutMs">Timeout in milliseconds.</param>
        /// <param name="previousTimeout">Previous timeout in milliseconds.</param>
        public static void SetTimeout(ICommunication comm, byte controller, UInt16 timeoutMs, out UInt16 previousTimeout)
        {
            List<byte> tx = new List<byte>();

            CheckControllerIndex(controller);

            tx.Add(0xD9);
            tx.AddRange(BigEndianBitConverter.GetBytes(timeoutMs));

            byte[] rx;
            comm.SendReceive(tx, out rx, controller);

            CheckAnswer(rx, 3);

            previousTimeout = BigEndianBitConverter.ToUInt16(rx, 1);
        }
        private static void CompareArrays(byte[] a, byte[] b)
        {
            int lenA = a.Length;
            int lenB = b.Length;

            if (lenA != lenB)
            {
                string addInfo = string.Empty;

                // A one-byte reply is usually a bare status, so it is shown to explain the
                // mismatch.
                if (lenB == 1)
                {
                    addInfo = string.Format(" (status 0x{0:X2})", b[0]);                    
                }
                
                throw new FormatException(string.Format("List length mismatch (a={0} b={1}){2}.", lenA, lenB, addInfo));
            }

            for (int i = 0; i < lenA; i++)
            {
                if (a[i] != b[i])
                {
                    throw new FormatException(string.Format("List data mismatch at index {0}.", i));
                }
            }
        }
        private static string GetStatusErrorText(byte bit)
        {
            switch (bit)
            {
                case 0:
                    return "SPI TX overflow";
                case 1:
                    return "SPI RX overflow";                
                case 2:
                    return "Command TX overflow";
                case 3:
                    return "Log buffer full";
                case 4:
                    return "CAN buffer full";
                case 5:
                    return "Serial FIFO full";
                case 7:
                    return "Generic FIFO full";
                case 8:
                    return "SPI busy";
                case 9:
                    return "Generic communication error";
                case 24:
                    return "CAN controller index out of range";
                case 25:
                    return "Serial controller index out of range";
                case 31:
                    return "Assert failed";
                default:
                    return string.Format("No entry found for bit {0}.", bit);                    
            }
        }
        #endregion
    }
}
