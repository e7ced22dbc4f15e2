/*
 * GatewayComm keeps a CAN-FD session with measurement modules through a gateway microcontroller
 * reached over TCP. Open connects, sets up the microcontroller's CAN interface, filter and message
 * packer, then broadcasts a request and records every reply that arrives within 40 ms. The
 * resulting AllDeviceIds decides how many replies each later request waits for and which slots
 * exist. Requests go through Send, which builds an extended identifier from command, board and
 * channel. ReceiveMessages then polls until the expected count arrives or 40 ms pass, checking
 * identifiers and acknowledgements. Open must precede all other calls; Close drops the connection
 * but keeps the device list.
 */
using RENDANOR.CMMxCH.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.StdCmdSet.Shared.Communication;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RENDANOR.CMMxCH.Shared
{
    public class GatewayComm
    {
        // Constants
        private const byte Microcontroller = 0x01;
        private const CanController FdCanController = default(CanController);
        /// <summary>
        /// Both receive loops are bounded by this many milliseconds, measured with DateTime.Now. A
        /// reply arriving later makes ReceiveMessages throw a timeout.
        /// </summary>
        private const int FdCanRxTimeout = 40;
        /// <summary>
        /// The mask keeps the direction bit, the command and the fixed 0x4D field, and drops board
        /// and channel. Replies from any module to the same command therefore compare equal under
        /// it.
        /// </summary>
        private const uint BroadcastMask = 0xFFFFF000;

        // Members
        /// <summary>
        /// Use BRS mode
        /// </summary>
        bool UseBrs = false;

        /// <summary>
        /// Communication
        /// </summary>
        ICommunication TcpComm = null;

        /// <summary>
        /// List of all devices discovered in the segment
        /// </summary>
        List<uint> AllDeviceIds = null;

        /// <summary>
        /// Object for all MessagePacker related information
        /// </summary>
        MessagePackerInformation MessagePacker = null;

        /// <summary>
        /// Detect baudrate
        /// </summary>
        /// <param name="ip">IP address of gateway</param>
        /// <returns></returns>
        public CanConfigurationEnum DetectBaudrate(string ip)
        {
            // Every nominal and data baudrate pair is tried in enum order, opening and closing the
            // connection each time. The search stops at the first pair where discovery found a
            // device. AllDeviceIds can be read after Close because Close leaves it in place.
            var autoDetected = new CanConfigurationEnum();
            bool found = false;
            GatewayInformation gatewayInformation;
            bool brsActiveForAllMessages = true;

            foreach (var nominalBaudrate in (NominalBaudrate[])System.Enum.GetValues(typeof(NominalBaudrate)))
            {
                foreach (var dataBaudrate in (DataBaudrate[])System.Enum.GetValues(typeof(DataBaudrate)))
                {
                    // Auto detect baudrate
                    autoDetected.TxFrameFormat = TxFrameFormat.FdNoBrs;
                    autoDetected.NominalBaudrate = nominalBaudrate;
                    autoDetected.DataBaudrate = dataBaudrate;

                    gatewayInformation = Open(ip, autoDetected);
                    brsActiveForAllMessages = gatewayInformation.BrsActiveForAllMessages;
                    Close();

                    if (AllDeviceIds.Count != 0)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }
            // The frame format comes from the last attempt. When nothing is found, that attempt
            // saw no replies and the flag stays true, so FdWithBrs is reported together with
            // Result false. The connection is closed on return, so callers must Open again.
            if (brsActiveForAllMessages) autoDetected.TxFrameFormat = TxFrameFormat.FdWithBrs;
            autoDetected.Result = found;

            return autoDetected;
        }

        /// <summary>
        /// Open a TCP/IP connection to the dongle
        /// </summary>
        /// <param name="ip">IP</param>
        /// <param name="nominalBaudrate"></param>
        /// <param name="dataBaudrate"></param>
        /// <returns></returns>
        public GatewayInformation Open(string ip, NominalBaudrate nominalBaudrate, DataBaudrate dataBaudrate)
        {
            // This overload always asks for BRS framing.
            var canConfigurationEnum = new CanConfigurationEnum() { TxFrameFormat = TxFrameFormat.FdWithBrs, NominalBaudrate = nominalBaudrate, DataBaudrate = dataBaudrate };

            return Open(ip, canConfigurationEnum);
        }

        public GatewayInformation Open(string ip, CanConfigurationEnum canConfigurationEnum)
        {
            // UseBrs is set before any message goes out, because Send reads it for every frame,
            // including the discovery broadcast in MicrocontrollerInit.
            UseBrs = canConfigurationEnum.TxFrameFormat == TxFrameFormat.FdWithBrs;

            // The communication layer expects the address and the connection timeout in
            // milliseconds as one space-separated string; the timeout is always 200.
            string connectionString = string.Format("{0} {1}", ip, 200);

            TcpComm = new CommunicationCANny();

            TcpComm.Connect(connectionString);

            return MicrocontrollerInit(canConfigurationEnum);
        }

        public void Close()
        {
            // Close may be called repeatedly or before Open. The device list and MessagePacker
            // survive it.
            if (TcpComm != null)
                TcpComm.Disconnect();
            TcpComm = null;
        }

        public void SystemReset()
        {
            CommandsMicrocontroller.BootloaderReset(TcpComm, Microcontroller);
        }

        public void UpdateSystemInformation(GatewayInformation gatewayInformation)
        {
            // On first initialization (during Open), it is not possible to check error stati, because it is not yet known if BRS is active on all devices.
            // During Open, CAN is not always initialized properly (BRS active, but brs set to zero).
            // Therefore, an error flag polled in this function afterwards.
            CommandsMicrocontroller.ReadSystemInfo(TcpComm, Microcontroller, true, out SystemInformation systemInformation);
            gatewayInformation.SysInfo = systemInformation;

            uint status = gatewayInformation.SysInfo.Status;
            // A nonzero status is only described for firmware major version 10 or later. On older
            // firmware it leaves StatusDescription unchanged, while status 0 always clears it.
            if (gatewayInformation.SysInfo.FirmwareMajor >= 10 && status != 0x00)
            {
                CommandsMicrocontroller.ReadText(TcpComm, Microcontroller);
                gatewayInformation.StatusDescription = CommandsMicrocontroller.GetRegisterText(status);
            }

            if(status == 0x00) gatewayInformation.StatusDescription = string.Empty;
        }

        public void ReadCyclicMessages(List<ushort> slots, out List<MessagePackerDataConverted> messagePackerDataConverted)
        {
            messagePackerDataConverted = new List<MessagePackerDataConverted>();
            CommandsMicrocontroller.MessagePackerReadSlotsAndMessageCounters(TcpComm, Microcontroller, slots.ToArray(), out List<MessagePackerData> messagePackerData);

            foreach (MessagePackerData m in messagePackerData)
            {
                MeasuredValues measuredValues = new MeasuredValues();

                // Each slot's data is unpacked as 12 bytes of MeasuredValues, matching the 12
                // given to the first object in ConfigureCustomMessagePacker. Slot and counter pass
                // through unchanged.
                CmmMm.CheckUnpackStatus(CmmMm.MeasuredValuesUnpack(ref measuredValues, m.Data, 12));
                messagePackerDataConverted.Add(new MessagePackerDataConverted(m.Slot, measuredValues, m.Counter));
            }
        }

        public void ReadCounters(out int[] counters)
        {
            CommandsMicrocontroller.MessagePackerReadCounters(TcpComm, Microcontroller, out counters);
        }

        // Helper Functions

        public void GetAllSlots(out List<ushort> slots)
        {
            // Slots are numbered board times SupportedNumberChannels plus channel, counting
            // channels from 0 up to the number detected on that board. With
            // SupportedNumberChannels 3, board 2 holding two modules gives slots 6 and 7. Only the
            // count is used, so channels are assumed to start at 0 without gaps.
            slots = new List<ushort>();
            var supportedNumberChannels = MessagePacker.SupportedNumberChannels;
            GetAllBoards(out List<int> boards);
            foreach (int board in boards)
            {
                ushort numberChannels = DetermineNumberOfChannels(board, AllDeviceIds);
                for (int channel = 0; channel < numberChannels; channel++)
                    slots.Add((ushort)((supportedNumberChannels * board) + channel));
            }
        }

        /// <summary>
        /// Get board und channel index by ID
        /// </summary>
        /// <param name="id">device ID</param>
        /// <param name="board">board index</param>
        /// <param name="channel">channel index</param>
        public void GetBoardAndChannelById(uint id, out int board, out int channel)
        {
            // The board sits in bits 4 to 11 and the channel in bits 0 to 3, as BuildIdentifier
            // lays them out. For 0x1484D023 this gives board 2 and channel 3.
            board = (int)((id & 0xff0) >> 4);
            channel = (int)(id & 0x00f);
        }

        /// <summary>
        /// Get board and channel index by slot
        /// </summary>
        /// <param name="slot">slot index</param>
        /// <param name="board">board index</param>
        /// <param name="channel">channel index</param>
        public void GetBoardAndChannelBySlot(int slot, out int board, out int channel)
        {
            var supportedNumberChannels = MessagePacker.SupportedNumberChannels;
            // This inverts the numbering used by GetAllSlots. With SupportedNumberChannels 3, slot
            // 7 gives board 2 and channel 1.
            board = slot / supportedNumberChannels;
            channel = slot % supportedNumberChannels;
        }

        /// <summary>
        /// Determine number of channels on given board
        /// </summary>
        /// <param name="boardIndex">board index</param>
        /// <returns>number of channels</returns>
        public ushort DetermineNumberOfChannels(int boardIndex)
        {
            // Counts discovered identifiers whose board field equals boardIndex; an absent board
            // gives 0.
            return DetermineNumberOfChannels(boardIndex, AllDeviceIds);
        }

        internal byte SendReceiveBroadcast(byte commandTx, byte commandRx, byte[] dataTx, out List<byte[]> dataRx)
        {
            // Board 0xff with channel 0x0f addresses every module. One reply is awaited per
            // identifier found during Open.
            Send(commandTx, 0xff, 0x0f, dataTx);
            ReceiveMessages(commandTx, commandRx, 0xff, 0x0f, AllDeviceIds.Count, out dataRx);

            return commandTx;
        }

        internal byte SendReceiveBoard(byte commandTx, byte commandRx, byte board, byte[] dataTx, out List<byte[]> dataRx)
        {
            Send(commandTx, board, 0x0f, dataTx);
            // One reply is awaited per module discovered on this board, so a board without modules
            // yields an empty list immediately.
            ReceiveMessages(commandTx, commandRx, board, 0x0f, DetermineNumberOfChannels(board, AllDeviceIds), out dataRx);

            return commandTx;
        }

        internal byte SendReceiveChannel(byte commandTx, byte commandRx, byte board, byte channel, out byte[] dataRx)
        {
            return SendReceiveChannel(commandTx, commandRx, board, channel, new byte[0], out dataRx);
        }

        internal byte SendReceiveChannel(byte commandTx, byte commandRx, byte board, byte channel, byte[] dataTx, out byte[] dataRx)
        {
            // Board 0xff or channel 0xf is the broadcast address, which would bring several
            // replies while this path reads exactly one.
            if (board == 0xff || channel == 0xf) throw new CmmMmException("Broadcast transmission is not allowed.");

            Send(commandTx, board, channel, dataTx);
            ReceiveMessages(commandTx, commandRx, board, channel, 1, out List<byte[]> dataRxList);
            // ReceiveMessages either returns exactly one entry here or throws.
            dataRx = dataRxList[0];

            return commandTx;
        }

        internal void CheckCommandResponses(byte commandTx, List<byte[]> dataRx)
        {
            foreach (var response in dataRx)
                CheckCommandResponse(commandTx, response);
        }

        internal void CheckCommandResponse(byte commandTx, byte[] dataRx)
        {
            // An acknowledgement is two bytes: the status first, then the echoed command.
            if (dataRx.Length != 2) throw new CmmMmException(string.Format("Invalid response length [received: {0}] [expected: 2].", dataRx.Length));

            // Bit 0x40 is ignored when comparing the echo, so an echo of 0x45 matches a sent 0x05.
            // Status 0xa0 is success; any other value is reported with its name from ExplainError.
            int mask = ~0x40;
            if ((dataRx[1] & mask) != (commandTx & mask)) throw new CmmMmException(string.Format("Mirrored command invalid [received: 0x{0:X2}] [expected: 0x{1:X2}].", dataRx[1], commandTx));

            byte status = dataRx[0];
            if (status != 0xa0) throw new CmmMmException(string.Format("Microcontroller error [0x{0:X2}] ({1}).", status, ExplainError(status)));
        }

        internal string ExplainError(byte status)
        {
            switch (status)
            {
                case 0xa0: return "Ok";
                case 0xe0: return "UnknownCommand";
                case 0xe1: return "InvalidDlc";
                case 0xe2: return "ParameterOutOfRange";
                case 0xe3: return "FlashError";
                case 0xe4: return "FlashVerifyError";
                case 0xe5: return "CommandNotAllowed";
                case 0xe6: return "FirmwareHardwareMismatch";
                case 0xe7: return "FileNotFound";
            }

            return "-unknown-";
        }

        internal int CheckResponseLength(int length, byte[] dataRx)
        {
            // The length is returned so callers can run the check inline as the unpack length
            // argument.
            if (length != dataRx.Length) throw new CmmMmException(string.Format("Invalid response length [received: {0} bytes] [expected: {1} bytes].", dataRx.Length, length));

            return length;
        }

        private GatewayInformation MicrocontrollerInit(CanConfigurationEnum canConfigurationEnum)
        {
            CanBaudrateNominal canBaudrateNominal;
            // Only the baudrates listed in these two switches can be mapped; any other value makes
            // Open throw NotImplementedException.
            switch (canConfigurationEnum.NominalBaudrate)
            {
                case NominalBaudrate.kBitPerSecond500  : canBaudrateNominal = CanBaudrateNominal.KBit500; break;
                case NominalBaudrate.kBitPerSecond1000 : canBaudrateNominal = CanBaudrateNominal.KBit1000; break;
                default: throw new System.NotImplementedException("Cannot convert enum 'NominalBaudrate'.");
            }
            CanBaudrateData canBaudrateData;
            switch (canConfigurationEnum.DataBaudrate)
            {
                case DataBaudrate.kBitPerSecond1000 : canBaudrateData = CanBaudrateData.KBit1000; break;
                case DataBaudrate.kBitPerSecond2000 : canBaudrateData = CanBaudrateData.KBit2000; break;
                case DataBaudrate.kBitPerSecond4000 : canBaudrateData = CanBaudrateData.KBit4000; break;

                default: throw new System.NotImplementedException("Cannot convert enum 'DataBaudrate'.");
            }

            // Reset, transceiver enable and baudrate come first, then the filter and message
            // packer. Discovery runs last, on the bus configured by these steps.
            CommandsMicrocontroller.Reset(TcpComm, Microcontroller, false, true, true, false, false, false, false, false);
            CommandsMicrocontroller.SetCanTransceiverState(TcpComm, Microcontroller, FdCanController, true);
            CommandsMicrocontroller.SetCanBaudrate(TcpComm, Microcontroller, FdCanController, canBaudrateNominal, canBaudrateData);

            uint filterId = BuildIdentifier(false, 0x00, 0, 0);
            // The filter id is BuildIdentifier with all fields zero, which leaves only the fixed
            // 0x4D bits set. The mask covers exactly that field.
            uint filterMask = 0x000FF000;
            CommandsMicrocontroller.SetCanFilter(TcpComm, Microcontroller, new CanFilter(FdCanController, filterId, filterMask));

            // The 32 and 3 passed here are also given to MessagePackerInformation below, and they
            // are the limits applied to maxBoard and maxChannel. firmwareDataSize is reported back
            // by the firmware.
            CommandsMicrocontroller.MessagePackerConfigureCustom(TcpComm, Microcontroller, 77, 4, 255, 0, 15, 32, 3, ConfigureCustomMessagePacker(), out int firmwareDataSize);
            CommandsMicrocontroller.RestoreFifoDefaultBehaviour(TcpComm, Microcontroller, FdCanController);

            // Read System Info
            CommandsMicrocontroller.ReadSystemInfo(TcpComm, Microcontroller, false, out SystemInformation systemInformation);

            // Read SFS serial and product 
            string serial = new string('?', 9);
            // The question marks remain when a read fails. The catch swallows every exception, so
            // a failure on Product.txt still keeps a serial already read.
            string product = new string('?', 32);
            try
            {
                CommandsMicrocontroller.SfsReadFile(TcpComm, Microcontroller, "Serial.txt", out byte[] data);
                serial = System.Text.Encoding.ASCII.GetString(data).Trim();
                CommandsMicrocontroller.SfsReadFile(TcpComm, Microcontroller, "Product.txt", out data);
                product = System.Text.Encoding.ASCII.GetString(data).Trim();
            }
            catch {
                // File Not Found
            }

            // Discovery fills AllDeviceIds. Every later send that waits for replies depends on it.
            DetectAllDeviceIds(out AllDeviceIds, out bool brsActiveForAllMessages);

            DetermineMaxNumberOfBoardsAndChannels(AllDeviceIds, out int maxBoard, out int maxChannel, out int numberBoards);
            // Board indices 0 to 31 and channel indices 0 to 2 are accepted. A module on board 32,
            // or one on channel 3, makes Open fail.
            if (maxBoard  >= 32) throw new CmmMmException("Number of requested boards not supported by MessagePacker.");
            if (maxChannel >= 3) throw new CmmMmException("Number of requested channels not supported by MessagePacker. Check DIP switch settings.");

            MessagePacker = new MessagePackerInformation(77, 32, 3, firmwareDataSize);

            return new GatewayInformation(numberBoards, systemInformation, product, serial, AllDeviceIds, brsActiveForAllMessages, MessagePacker);
        }

        private List<MessagePackerObject> ConfigureCustomMessagePacker()
        {
            return new List<MessagePackerObject>()
            {
                new MessagePackerObject(128, 12, 0x0000,        0x0000),
                new MessagePackerObject(142,  4, 0x0000,        0x000c)
            };
        }

        private void DetectAllDeviceIds(out List<uint> allDeviceIds, out bool brsActiveForAllMessages)
        {
            // The discovery request has no payload and goes to board 0xff and channel 0xff, which
            // BuildIdentifier masks to 0x0f. It uses the same command as Gateway.GetVersion.
            Send(0x48, 0xff, 0xff);
            ReceiveWithTimeout(0x48, out allDeviceIds, out brsActiveForAllMessages);
        }

        private void Send(byte commandTx, byte board, byte channel)
        {
            Send(commandTx, board, channel, new byte[0]);
        }

        private void Send(byte commandTx, byte board, byte channel, byte[] dataTx)
        {
            uint txId = BuildIdentifier(false, commandTx, board, channel);
            var canFdMessage = new CanFdMessage(FdCanController, true, true, UseBrs, txId, dataTx);

            // Buffers are cleared right before each send, so the replies read afterwards belong to
            // this request. UseBrs selects BRS framing for the frame.
            CommandsMicrocontroller.ClearCanTxRxBuffer(TcpComm, Microcontroller, FdCanController, false, true, true);
            CommandsMicrocontroller.SendCanMessage(TcpComm, Microcontroller, canFdMessage);
        }

        private void ReceiveMessages(byte commandTx, byte commandRx, byte board, byte channel, int numberResponses, out List<byte[]> dataRx)
        {
            dataRx = new List<byte[]>();

            // rxId is the identifier of the expected reply, and txId that of a two-byte
            // acknowledgement with command 0x40. For set commands commandRx is 0x40, so both are
            // equal.
            uint rxId = BuildIdentifier(true, commandRx, board, channel);
            uint txId = BuildIdentifier(true,  0x40, board, channel);
            // A reply to one board and channel must match the full identifier. Replies to a board
            // or broadcast command only need the high bits to match, because they carry each
            // module's own board and channel.
            uint mask = (board != 0xff && channel != 0x0f) ? 0xffffffff : BroadcastMask;
            var dateTimeStart = System.DateTime.Now;

            var rawCanFdMessages = new List<CanFdMessage>();
            // Polling stops as soon as the count is reached. The 40 ms check sits at the top of
            // each pass, and an empty read sleeps 4 ms. A request expecting zero replies returns
            // an empty list without reading.
            while (rawCanFdMessages.Count < numberResponses)
            {
                if ((System.DateTime.Now.Subtract(dateTimeStart).TotalMilliseconds) > FdCanRxTimeout)
                    throw new CmmMmException(string.Format("CAN RX timeout [received messages: {0}] [expected messages: {1}].", rawCanFdMessages.Count, numberResponses));

                CommandsMicrocontroller.ReadCanMessages(TcpComm, Microcontroller, FdCanController, 0xff, out List<CanFdMessage> newMessageList);
                if (newMessageList.Count < 1)
                    Thread.Sleep(4);

                rawCanFdMessages.AddRange(newMessageList);
            }

            // One read can return more messages than needed, pushing the count past the target;
            // that case is rejected here.
            if (rawCanFdMessages.Count != numberResponses) throw new CmmMmException(string.Format("Invalid number of messages [received messages: {0}] [expected messages: {1}].", rawCanFdMessages.Count, numberResponses));

            foreach (var msg in rawCanFdMessages)
            {
                // An acknowledgement arriving where data was expected is checked first, so an
                // error status is reported as a microcontroller error. When commandRx is not 0x40,
                // an acknowledgement with status 0xa0 still fails the identifier check below.
                if ((msg.Id & mask) == (txId & mask))
                    CheckCommandResponse(commandTx, msg.Data);
                if ((msg.Id & mask) != (rxId & mask)) throw new CmmMmException(string.Format("Invalid RX ID [received: 0x{0:X8}] [expected: 0x{1:X8}] [mask: 0x{2:X8}].", msg.Id, rxId, mask));
                dataRx.Add(msg.Data);
            }
        }

        private void ReceiveWithTimeout(byte commandRx, out List<uint> allDeviceIds, out bool brsActiveForAllMessages)
        {
            // Receive messages until timeout
            uint rxId = BuildIdentifier(true, commandRx, 0xff, 0x0f);
            var dateTimeStart = System.DateTime.Now;

            allDeviceIds = new List<uint>();
            brsActiveForAllMessages = true;

            // Unlike ReceiveMessages, this loop always waits the full 40 ms, because the number of
            // modules is unknown. With no replies, the list is empty and the BRS flag stays true.
            while ((System.DateTime.Now.Subtract(dateTimeStart).TotalMilliseconds) < FdCanRxTimeout)
            {
                CommandsMicrocontroller.ReadCanMessages(TcpComm, Microcontroller, FdCanController, 0xff, out List<CanFdMessage> canFdMessages);

                if (canFdMessages.Count < 1)
                    Thread.Sleep(4);

                foreach (var msg in canFdMessages)
                {
                    if ((msg.Id & BroadcastMask) == (rxId & BroadcastMask))
                    {
                        // Identifiers must be unique, and a second reply from the same one aborts
                        // discovery. A single reply without BRS clears the flag for all modules.
                        if (allDeviceIds.Contains(msg.Id)) throw new CmmMmException(string.Format("Multiple responses from device 0x{0:X8} detected.", msg.Id));
                        if (!msg.Brs) brsActiveForAllMessages = false;
                        allDeviceIds.Add(msg.Id);
                    }
                }
            }
            // Every matching reply shares the bits kept by BroadcastMask, so sorting orders
            // modules by board and then by channel.
            allDeviceIds.Sort();
        }

        /// <summary>
        /// Build extended CAN identifier
        /// </summary>
        /// <param name="rx">direction</param>
        /// <param name="command">command</param>
        /// <param name="board">board index</param>
        /// <param name="channel">channel index</param>
        /// <returns>extended CAN identifier</returns>
        private uint BuildIdentifier(bool rx, byte command, byte board, byte channel)
        {
            // Sending command 0x44 to board 2, channel 1 gives 0x0444D021. The matching reply
            // identifier, with the rx bit, is 0x1444D021.
            uint identifier; // rx (1) | command (8) | 0x4d (8) | board (8) | channel (4)
            identifier  = rx ? 0x10000000u : 0x00000000u;
            identifier |= ((uint)command) << 20;
            identifier |= 0x0004D000;
            identifier |= ((uint)board)   << 4;
            identifier |= ((uint)channel) & 0x0f;

            return identifier;
        }

        /// <summary>
        /// Determine maximum channel of all detected devices
        /// </summary>
        /// <param name="allDeviceIds">list of all discovered device IDs</param>
        /// <param name="maxChannel">maximum channel of all detected devices</param>
        private void DetermineMaxNumberOfBoardsAndChannels(List<uint> allDeviceIds, out int maxBoard, out int maxChannel, out int numberBoards)
        {
            // Boards are collected without duplicates so they can be counted. An empty list gives
            // zero for all three outputs.
            var boards = new List<int>();
            maxBoard = 0;
            maxChannel = 0;
            foreach (uint id in allDeviceIds)
            {
                GetBoardAndChannelById(id, out int board, out int channel);

                if (!boards.Contains(board))
                    boards.Add(board);

                if (channel > maxChannel)
                    maxChannel = channel;

                if (board > maxBoard)
                    maxBoard = board;
            }
            numberBoards = boards.Count;
        }

        /// <summary>
        /// Determine number of channels on given board 
        /// </summary>
        /// <param name="boardIndex">board index</param>
        /// <param name="allDeviceIds">list of all discovered device IDs</param>
        /// <returns>number of channels</returns>
        private ushort DetermineNumberOfChannels(int boardIndex, List<uint> allDeviceIds)
        {
            ushort numberChannels = 0;
            foreach (uint id in allDeviceIds)
            {
                GetBoardAndChannelById(id, out int board, out int channel);

                if (board == boardIndex)
                    numberChannels++;
            }
            return numberChannels;
        }

        /// <summary>
        /// Get list of boards
        /// </summary>
        /// <param name="boards"></param>
        private void GetAllBoards(out List<int> boards)
        {
            // Boards keep the order of the sorted identifier list, each listed once.
            boards = new List<int>();
            foreach (uint id in AllDeviceIds)
            {
                GetBoardAndChannelById(id, out int board, out int channel);

                if (!boards.Contains(board))
                    boards.Add(board);
            }
        }

    }
}
