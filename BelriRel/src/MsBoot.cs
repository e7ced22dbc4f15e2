/*
 * Runs a full MSBoot firmware update on every node that answers. The BOOTIMG header is checked
 * first. Then the chosen transport is opened, stale frames are drained, PCAN and TCP links
 * broadcast a reset, and nodes are found with an identify request. Set-options, EEPROM clear, a
 * prepare/data/acknowledge cycle for each block of up to 1024 bytes and a final jump follow in
 * that fixed order, and MsBootResponses checks each reply. Any exception is published as a message
 * and rethrown, and the transport is closed on every exit from the try block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    public class MsBoot : Notifier, IBootloader
    {
        public void Start(ProgrammingDevice device, Identifier identifier, string moduleId, string connection, BitTiming nominalTiming, BitTiming dataTiming, FlashImage flashImage)
        {
            // Largest payload per WriteData frame: 8 by default, raised to 1024 for EcbUdp.
            int rxMaxLength = 8;

            // Data frames go out with TxId + 1, apart from the command ID in identifier. Only
            // WriteData uses txIdentifier.
            Identifier txIdentifier = new Identifier(identifier.RxGlobalEnable,
                                                     identifier.RxRangeIsExtendedId,
                                                     identifier.RxRangeMaximumId,
                                                     identifier.RxRangeMaximumId,
                                                     identifier.TxIsExtendedId,
                                                     identifier.TxId + 1);

            var commands = new MsBootCommands();
            var responses = new MsBootResponses();

            BootloaderCommon.LogDeviceConfigurationAndIdentifiers(BootloaderType.MSBoot, device, identifier, connection, nominalTiming, dataTiming, flashImage);
            BootloaderCommon.CheckModuleId(moduleId, flashImage);

            uint bootImgOptions;
            // This runs before any device is opened, so a bad image fails before anything is sent
            // on the bus.
            int effectiveLength = CheckBootImg(flashImage, out bootImgOptions);

            IComm comm;

            if (device == ProgrammingDevice.PCAN)
            {
                comm = new PcanComm();
            }
            else if (device == ProgrammingDevice.EcbUdp)
            {
                rxMaxLength = 1024; // maximum data length which can be received by ECB for this firmware
                comm = new EcbComm(true);
            }
            else if (device == ProgrammingDevice.CANny_EcbTcp)
            {
                comm = new EthernetComm();
            }
            else
            {
                // MesSy2FD and any other value end here, before anything is opened.
                throw new NotImplementedException("Selected programming device not implemented.");
            }

            try
            {
                BootloaderCommon.ConfigureDevice(comm, identifier, connection, nominalTiming, dataTiming);

                Notifier.PublishMessage("Clear RX buffer...");
                // Drains leftover frames so that node detection sees only replies to its own
                // identify request.
                while (comm.ReadMessage(out FdCanMessage _)) { }

                // The reset broadcast is sent only on PCAN and TCP links, not over EcbUdp.
                if (device == ProgrammingDevice.PCAN || device == ProgrammingDevice.CANny_EcbTcp)
                {
                    SendCanReset(comm);
                }

                /*** Identification ***/
                Notifier.PublishMessage("Detect nodes...");

                // Send identification request and receive replies
                var nodeInfos = DetectNodes(comm, commands, responses, identifier);
                if (nodeInfos.Count < 1) throw new BootloaderException("No nodes detected.");

                Notifier.PublishMessage($"{nodeInfos.Count} node(s) detected.");
                int cnt = 0;
                foreach (var nodeInfo in nodeInfos)
                {
                    Notifier.PublishMessage($"Node {++cnt}/{nodeInfos.Count} at 0x{nodeInfo.Id:X8} ({BootloaderCommon.BoolToIdentifier(nodeInfo.IsExtendedId)})" +
                                            $" (BOOTLOADER V{nodeInfo.FirmwareVersionMajor}.{nodeInfo.FirmwareVersionMinor})" +
                                            $" (0x{nodeInfo.FlashOffset:X8})");
                }

                // Map of the detected nodes, passed to every later send and receive call.
                Dictionary<uint, bool> nodeDict = BootloaderCommon.BuildDictionaryFromNodes(nodeInfos);
                // Only the low byte of the 32-bit options word from the BOOTIMG header is sent.
                byte options = (byte)bootImgOptions;

                /*** Set options ***/
                Notifier.PublishMessage($"Set options (0x{options:X2})...");

                responses.SetOptions(BootloaderTxRx.SendReceive(comm, commands.SetOptions(options),
                                                                identifier, nodeDict, responseTimeoutInMs: BootloaderCommon.DefaultTimeout));

                /*** Clear EEPROM ***/
                Notifier.PublishMessage("Clear EEPROM...");

                // Clears the whole range of effectiveLength bytes from StartAddress, with a fixed
                // 2000 ms reply timeout.
                responses.ClearEeprom(BootloaderTxRx.SendReceive(comm, commands.ClearEeprom(flashImage.StartAddress, (uint)effectiveLength),
                                                                identifier, nodeDict, responseTimeoutInMs: 2000));

                /*** Write + Verify ***/
                DateTime startTime = DateTime.Now;

                // Called once with 0x31 before any CalculateCrc8 call below.
                Checksum.InitCrc8(0x31);
                int blockSize = 1024;
                // Ceiling division: for example, 2500 bytes give 3 blocks of 1024, 1024 and 452
                // bytes.
                int numberOfBlocks = (effectiveLength + blockSize - 1) / blockSize;

                Notifier.PublishMessage($"Block size: {blockSize:n0} bytes, maximum data length: {rxMaxLength:n0} bytes");

                int totalBytesWritten = 0;

                for (int blockCnt = 0; blockCnt < numberOfBlocks; blockCnt++)
                {
                    // Determine length of current block
                    int currentByteCnt = effectiveLength - totalBytesWritten;

                    if (currentByteCnt > blockSize)
                    {
                        currentByteCnt = blockSize;
                    }

                    // The CRC-8 covers this block's bytes at its offset in the image data and is
                    // sent in the PrepareWrite command.
                    byte crc = Checksum.CalculateCrc8(flashImage.Data, totalBytesWritten, currentByteCnt);

                    Notifier.PublishMessage($"Write and verify block {blockCnt + 1}/{numberOfBlocks}.");

                    // The target address moves forward by the bytes already written. A block
                    // length of at most 1024 fits the 16-bit field.
                    responses.PrepareWrite(BootloaderTxRx.SendReceive(comm, commands.PrepareWrite(flashImage.StartAddress + (uint)totalBytesWritten, (UInt16)currentByteCnt, crc),
                                                                        identifier, nodeDict, responseTimeoutInMs: BootloaderCommon.DefaultTimeout));

                    int currentPayloadLength;

                    // Splits the block into frames of at most rxMaxLength bytes. With 8, a
                    // 452-byte block becomes 56 frames of 8 bytes and one of 4; with 1024 it is a
                    // single frame.
                    for (int payloadIndex = 0; payloadIndex < currentByteCnt; payloadIndex += currentPayloadLength)
                    {
                        // Determine length of current payload
                        currentPayloadLength = currentByteCnt - payloadIndex;

                        if (currentPayloadLength > rxMaxLength)
                        {
                            currentPayloadLength = rxMaxLength;
                        }

                        // Data frames get no reply of their own and are sent back to back.
                        BootloaderTxRx.Send(comm, commands.WriteData(flashImage.Data.Skip(totalBytesWritten + payloadIndex).Take(currentPayloadLength).ToArray()), txIdentifier);
                    }

                    // One acknowledgment per block follows all of its frames, and every detected
                    // node must send it.
                    responses.WriteData(BootloaderTxRx.Receive(comm, nodeDict, timeoutInMs: BootloaderCommon.DefaultTimeout, allNodesMustRespond: true));

                    totalBytesWritten += currentByteCnt;
                }

                var duration = DateTime.Now.Subtract(startTime).TotalSeconds;
                Notifier.PublishMessage("Transfer rate [KiB/s]: " + (effectiveLength / 1024.0 / duration).ToString("F1"));

                /*** Jump ***/
                Notifier.PublishMessage("Jump to application...");

                BootloaderTxRx.Send(comm, commands.Jump(flashImage.StartAddress), identifier);

                // Unlike the block acknowledgments, this receive does not require a reply from
                // every node.
                var responseFromNodes = BootloaderTxRx.Receive(comm, nodeDict, timeoutInMs: BootloaderCommon.DefaultTimeout, allNodesMustRespond: false);

                responses.Jump(responseFromNodes);

                Notifier.PublishMessage("Operation completed.");
            }
            catch (Exception ex)
            {
                Notifier.PublishMessage(ex.Message);

                throw;
            }
            finally
            {
                comm.Close();
            }
        }

        /// <summary>
        /// Validates the 24-byte BOOTIMG header: options word at offset 8, start address at 12 and
        /// CRC32 at 20, all big-endian. The header address must equal image.StartAddress or one of
        /// two fixed addresses; the transfer itself still uses image.StartAddress. Returns the data
        /// length after the header is removed.
        /// </summary>
        int CheckBootImg(FlashImage image, out uint options)
        {
            options = BigEndianBitConverter.ToUInt32(image.Data, 8);

            var startAddress = BigEndianBitConverter.ToUInt32(image.Data, 12);
            var crc = BigEndianBitConverter.ToUInt32(image.Data, 20);

            if (startAddress != image.StartAddress)
            {
                if (startAddress != 0x80E0000)
                {
                    if (startAddress != 0x80C0000)
                    {
                        throw new BootloaderException($"Unexpected BOOTIMG start address (0x{startAddress:X8}).");
                    }
                }
            }

            // Drops the header. The CRC32 check, the multiple-of-4 check and the returned length
            // all apply to what remains.
            image.Data = image.Data.Skip(24).ToArray();

            uint calculatedCrc = Checksum.CalculateCrc32(image.Data);

            if (crc != calculatedCrc)
            {
                throw new BootloaderException($"CRC32 error (read from BOOTIMG: 0x{crc:X8}, calculated: 0x{calculatedCrc:X8}).");
            }

            if (image.Data.Length % 4 != 0)
            {
                throw new BootloaderException("BOOTIMG data area length must be a multiple of 4.");
            }

            return image.Data.Length;
        }

        /// <summary>
        /// Broadcasts one identify request and collects every frame that arrives within 200 ms.
        /// Each frame must parse as an identify reply, or responses.Identify throws. A node that
        /// answers twice is listed twice.
        /// </summary>
        List<NodeInfo> DetectNodes(IComm comm, MsBootCommands commands, MsBootResponses responses, Identifier identifier)
        {
            comm.WriteMessage(BootloaderCommon.BuildMessage(commands.Identify(), identifier));

            var nodeInfos = new List<NodeInfo>();

            DateTime startTime = DateTime.Now;

            while (DateTime.Now.Subtract(startTime).TotalMilliseconds < 200)
            {
                if (comm.ReadMessage(out FdCanMessage responseFromNode))
                {
                    nodeInfos.Add(responses.Identify(responseFromNode));
                }
                else
                {
                    // Sleeps 1 ms between empty polls instead of spinning for the whole window.
                    System.Threading.Thread.Sleep(1);
                }
            }

            return nodeInfos;
        }

        void SendCanReset(IComm comm)
        {
            Notifier.PublishMessage("Broadcast 'RST!' command to all nodes...");

            byte[] rstCommand = System.Text.Encoding.ASCII.GetBytes("RST!_");
            // The trailing '_' is replaced, giving the 5-byte payload 'RST!' followed by 0xFF.
            rstCommand[4] = 0xFF; // All nodes enter bootloader

            var message = new FdCanMessage(isExtendedId: false, id: 0x400, dlc: rstCommand.Length, data: rstCommand);
                
            comm.WriteMessage(message);

            // Waits 400 ms after the broadcast before detection starts.
            System.Threading.Thread.Sleep(400);
        }
    }
}
