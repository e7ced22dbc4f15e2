using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.StdCmdSet.Shared.Communication;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// The other command groups of CommandsMicrocontroller against the firmware stand-in.
    /// </summary>
    [Collection("Simulator")]
    public class ControllerCommandsTests : CommandsTest
    {
        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void DebugCommandsAndRegisterTexts(string transport)
        {
            Connect(transport);
            // The Debug overloads differ only in whether they send extra bytes and whether they
            // return the reply payload.
            CommandsMicrocontroller.Debug(Comm, Uc, 0xB2);
            CommandsMicrocontroller.Debug(Comm, Uc, 0xE2, new byte[] { 0x03 });
            CommandsMicrocontroller.Debug(Comm, Uc, 0xB4, out byte[] variant);
            // The payload is a length byte of 11 followed by "Serial.txt" and its terminating
            // zero: 10 characters plus the terminator. The reply is the content of that file.
            CommandsMicrocontroller.Debug(Comm, Uc, 0xBB, new byte[] { 11 }.Concat(Encoding.ASCII.GetBytes("Serial.txt\0")).ToArray(), out byte[] serial);
            // The variant reply starts with four bytes ahead of the text, so the text is read from
            // offset 4.
            Assert.Equal("CANny FD", Encoding.ASCII.GetString(variant, 4, variant.Length - 4));
            Assert.Equal("CN2600042", Encoding.ASCII.GetString(serial));

            // GetRegisterText takes no connection, so it is called only after ReadText has run on
            // this link.
            CommandsMicrocontroller.ReadText(Comm, Uc);
            // 0x30 has two bits set, 0x10 and 0x20, and the text gives one line per set bit,
            // joined with Environment.NewLine.
            Assert.Equal("CAN buffer full" + Environment.NewLine + "Serial FIFO full", CommandsMicrocontroller.GetRegisterText(0x30));
            // An error status in the reply is turned into an ArgumentException whose message names
            // the status byte and its meaning.
            Assert.Equal("Command error 0xE0 (Unknown command)", Assert.Throws<ArgumentException>(() => CommandsMicrocontroller.Debug(Comm, Uc, 0x01)).Message);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void BootLoaderFlashIsWrittenInWordsAndReadBack(string transport)
        {
            Connect(transport);
            // The data is 12 bytes, 1 through 12, which is three 4-byte words.
            var data = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();

            // Clearing leaves the flash erased (0xFF), which is what the word before the written
            // range reads back as.
            CommandsMicrocontroller.BootloaderClearFlash(Comm, Uc);
            CommandsMicrocontroller.BootloaderWriteFlash(Comm, Uc, 0x40, data);
            // This reads 4 words starting at 0x3C, four bytes before the write address 0x40. That
            // gives 16 bytes: one erased word, then the 12 written bytes.
            CommandsMicrocontroller.BootloaderReadFlash(Comm, Uc, 4, 0x3C, out byte[] read);
            CommandsMicrocontroller.BootloaderReset(Comm, Uc);

            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(data), read);
            // Flash writes are word based, so a 6-byte input is rejected with this exact message.
            Assert.Equal("Input data length must be a multiple of 4.", Assert.Throws<ArgumentException>(() => CommandsMicrocontroller.BootloaderWriteFlash(Comm, Uc, 0, new byte[6])).Message);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void FilesAreUpdatedAndReadAndAMissingFileIsReported(string transport)
        {
            Connect(transport);
            // SfsUpdateFile writes the whole file content under the given name, and SfsReadFile
            // returns it unchanged.
            CommandsMicrocontroller.SfsUpdateFile(Comm, Uc, "Notes.txt", Encoding.ASCII.GetBytes("line 7"));
            CommandsMicrocontroller.SfsReadFile(Comm, Uc, "Notes.txt", out byte[] content);

            Assert.Equal("line 7", Encoding.ASCII.GetString(content));
            // A missing file is reported as a FileNotFoundException whose message carries the file
            // name.
            Assert.Equal("File 'Missing.txt' not found (SFS).", Assert.Throws<FileNotFoundException>(() => CommandsMicrocontroller.SfsReadFile(Comm, Uc, "Missing.txt", out _)).Message);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void GpioOutputsAreWrittenAndInputsRead(string transport)
        {
            Connect(transport);
            // Gpio0 is driven as a push-pull output, while Gpio1 and Debug0 are left to their
            // pull-up and pull-down resistors.
            CommandsMicrocontroller.ConfigureGpio(Comm, Uc, IoPin.Gpio0, IoMode.OutputPushPull);
            CommandsMicrocontroller.ConfigureGpio(Comm, Uc, IoPin.Gpio1, IoMode.InputPullUp);
            CommandsMicrocontroller.ConfigureGpio(Comm, Uc, IoPin.Debug0, IoMode.InputPullDown);
            CommandsMicrocontroller.WriteGpioOutputBit(Comm, Uc, IoPin.Gpio0, true);

            // Reading the input bit of an output pin returns the level it is driving.
            CommandsMicrocontroller.ReadGpioInputBit(Comm, Uc, IoPin.Gpio0, out bool output);
            CommandsMicrocontroller.ReadGpioInputBit(Comm, Uc, IoPin.Gpio1, out bool pullUp);
            CommandsMicrocontroller.ReadGpioInputBit(Comm, Uc, IoPin.Debug0, out bool pullDown);

            // With nothing driving them, the pull-up input reads true and the pull-down input
            // reads false.
            Assert.Equal((true, true, false), (output, pullUp, pullDown));
            // Gpio1 is configured as an input, so writing its output bit is refused.
            Assert.Throws<ArgumentException>(() => CommandsMicrocontroller.WriteGpioOutputBit(Comm, Uc, IoPin.Gpio1, true));
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void SerialDataLoopsBackAndTheRepeaterAnswers(string transport)
        {
            Connect(transport);
            var serial = SerialController.Serial1;
            // Serial1 is set up at 19200 baud with even parity, one stop bit and slave mode, with
            // streaming turned off before data is sent.
            CommandsMicrocontroller.SetSerialTransceiverState(Comm, Uc, new SerialTransceiver { SerialController = serial, Enable = true });
            CommandsMicrocontroller.ConfigureSerialInterface(Comm, Uc, new SerialConfiguration { SerialController = serial, Baudrate = 19200, Parity = SerialParity.Even, StopBit = SerialStopbit.Bit1, Mode = LinMode.Slave });
            CommandsMicrocontroller.ControlSerialStreaming(Comm, Uc, serial, false);
            // Repeater object 1 compares against 0x55 0x01 under the mask 0xFF 0x0F and answers
            // with 0xAA.
            CommandsMicrocontroller.ConfigureSerialRepeater(Comm, Uc, new SerialRepeater(1, serial, 0, new byte[] { 0x55, 0x01 }, new byte[] { 0xFF, 0x0F }, new byte[] { 0xAA }));
            // Object 1 on Serial1 is set running, so received data is now checked against its
            // pattern.
            CommandsMicrocontroller.SetRunStateSerialRepeater(Comm, Uc, false, false, new SerialObjectRunState(serial, 1, true));

            // The sent bytes loop back. Since 0x71 & 0x0F = 0x01, the masked compare matches 0x55
            // 0x01 and the repeater appends 0xAA, so four bytes end up buffered.
            CommandsMicrocontroller.SendSerialData(Comm, Uc, serial, new byte[] { 0x55, 0x71, 0x02 });
            // Only 2 of the 4 buffered bytes are requested: 2 are requested, 2 are returned, and 2
            // (0x02 and 0xAA) remain.
            CommandsMicrocontroller.ReadSerialData(Comm, Uc, serial, true, 2, out byte overflow, out _, out int requested, out int serialized, out int remaining, out byte[] data);
            Assert.Equal((0, 2, 2, 2), (overflow, requested, serialized, remaining));
            Assert.Equal(new byte[] { 0x55, 0x71 }, data);
            // The request-object overload asks for 10 bytes but returns only the 2 that are left.
            CommandsMicrocontroller.ReadSerialData(Comm, Uc, new SerialReadMessageRequest { SerialController = serial, NumberRequestedBytes = 10 }, out SerialReadMessageResponse rest);
            Assert.Equal(new byte[] { 0x02, 0xAA }, rest.Data);

            // With the repeater stopped, the same matching frame comes back without 0xAA appended.
            CommandsMicrocontroller.SetRunStateSerialRepeater(Comm, Uc, false);
            CommandsMicrocontroller.SendSerialData(Comm, Uc, new SerialSendMessage { SerialController = serial, Data = new byte[] { 0x55, 0x01 } });
            CommandsMicrocontroller.ReadSerialData(Comm, Uc, serial, false, 10, out _, out _, out _, out _, out _, out data);
            Assert.Equal(new byte[] { 0x55, 0x01 }, data);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void SchedulerMessagesAreReadOnceTheTableRuns(string transport)
        {
            Connect(transport);
            var serial = SerialController.Serial2;
            CommandsMicrocontroller.SetSerialTransceiverState(Comm, Uc, serial, true);
            // Table 1 on Serial2 holds two messages, for ids 0x10 and 0x11. The message index used
            // below is the position in this list.
            CommandsMicrocontroller.SerialSetSchedulerTable(Comm, Uc, serial, 1, new List<SerialSchedulerMessage>
            {
                new SerialSchedulerMessage(true, true, LinChecksumMode.LinV13, true, 10, 0x10, new byte[] { 1, 2 }),
                new SerialSchedulerMessage(true, true, LinChecksumMode.LinV13, true, 10, 0x11, new byte[] { 3 }),
            });
            // Until the table is running there is no data to read, and the read fails with this
            // FormatException.
            Assert.Equal("Response invalid (master task requested or no data received).",
                Assert.Throws<FormatException>(() => CommandsMicrocontroller.SerialSchedulerReadMessage(Comm, Uc, serial, 1, 0, out _, out _)).Message);

            // The table is started with StartAfterCompleted. Only after this do reads of its
            // messages return data.
            CommandsMicrocontroller.SerialSetSchedulerTableAndState(Comm, Uc, serial, 1, SerialSchedulerState.StartAfterCompleted);
            // Message 1 (id 0x11) is replaced so that it carries three bytes.
            CommandsMicrocontroller.SerialSchedulerModifyMessage(Comm, Uc, serial, 1, 1, new SerialSchedulerMessage(true, true, LinChecksumMode.LinV13, true, 10, 0x11, new byte[] { 4, 5, 6 }));
            CommandsMicrocontroller.SerialSchedulerReadMessage(Comm, Uc, serial, 1, 1, out bool newData, out byte[] data);
            // A second read of the same message reports no new data, so a read clears the new-data
            // flag.
            CommandsMicrocontroller.SerialSchedulerReadMessage(Comm, Uc, serial, 1, 1, out bool again, out _);

            Assert.True(newData);
            Assert.False(again);
            Assert.Equal(new byte[] { 4, 5, 6 }, data);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void ScratchpadIsWrittenInWordsAndReadBack(string transport)
        {
            Connect(transport);
            // 8 bytes are two 32-bit words, which is why the read below asks for 2.
            CommandsMicrocontroller.WriteScratchpad(Comm, Uc, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            CommandsMicrocontroller.ReadScratchpad(Comm, Uc, 2, out byte[] data);

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, data);
            // A 6-byte input is not a whole number of words and is rejected.
            Assert.Throws<ArgumentException>(() => CommandsMicrocontroller.WriteScratchpad(Comm, Uc, new byte[6]));
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void CpuLoadIsEstimatedFromTheTicks(string transport)
        {
            Connect(transport);
            CommandsMicrocontroller.GetCpuLoad(Comm, Uc, out CpuLoad load);

            Assert.False(load.Legacy);
            // MainLoopDuration_s is a decimal, so 0.0001M compares exactly with no float rounding.
            Assert.Equal(0.0001M, load.MainLoopDuration_s);
            Assert.Equal(80000000u, load.SystemClock_Hz);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void InterruptLineSignalsTheNumberOfMessages(string transport)
        {
            Connect(transport);
            // Both CAN controllers are initialised, because frames are sent on one controller and
            // counted on the other.
            InitBothControllers();
            CommandsMicrocontroller.SetInterruptLineHost2Uc(Comm, Uc, Host2UcFunction.TriggerErrorOut);
            CommandsMicrocontroller.SetInterruptLineUc2HostErrorDetected(Comm, Uc);
            // The interrupt line should rise once Can2Onboard has received 3 frames with id 0x700.
            CommandsMicrocontroller.SetInterruptLineUc2HostNumberCanMessagesHit(Comm, Uc, CanController.Can2Onboard, true, true, 0x700, 3);

            // Two frames sent on Can1External are counted on Can2Onboard. This is below the
            // threshold of 3, so the line stays low.
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Enumerable.Range(0, 2).Select(_ => Frame(CanController.Can1External, 0x700, 1)).ToList());
            Assert.False(Simulator.Firmware.InterruptLine);
            // The third frame reaches the count of 3 and raises the line.
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Frame(CanController.Can1External, 0x700, 1));
            Assert.True(Simulator.Firmware.InterruptLine);

            // Turning the uC-to-host function off drops the line again.
            CommandsMicrocontroller.SetInterruptLineUc2HostNone(Comm, Uc);
            Assert.False(Simulator.Firmware.InterruptLine);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void ControllerInternalsAnswer(string transport)
        {
            Connect(transport);
            CommandsMicrocontroller.WriteRegister(Comm, Uc, 5, 0x12345678);
            CommandsMicrocontroller.ReadRegister(Comm, Uc, 5, out uint value);
            // The register 0 overload returns two 16-bit values, the free TX and RX space, and the
            // simulator reports 1024 for each.
            CommandsMicrocontroller.ReadRegister(Comm, Uc, 0, out ushort freeTx, out ushort freeRx);
            Assert.Equal(0x12345678u, value);
            Assert.Equal((1024, 1024), (freeTx, freeRx));

            // The first mirror call uses 200 bytes with the flag off. The second uses 64 bytes
            // with the flag on.
            CommandsMicrocontroller.Mirror(Comm, Uc, 200, false);
            CommandsMicrocontroller.Mirror(Comm, Uc, 64, true);

            CommandsMicrocontroller.ReadSystemInfo(Comm, Uc, false, out SystemInformation info);
            Assert.Equal((10, 1, "CANny FD"), (info.FirmwareMajor, info.FirmwareMinor, info.VariantText));
            CommandsMicrocontroller.ReadBufferSizes(Comm, Uc, out List<BufferSize> buffers);
            Assert.Equal(14, buffers.Count);
            Assert.Equal(1448, buffers[0].NumberElements);

            // Status 0x9 is binary 1001, so bits 0 and 3 are set and the log lists exactly those
            // two bits.
            Simulator.Firmware.Status = 0x9;
            CommandsMicrocontroller.ReadLog(Comm, Uc, true, out bool full, out List<Log> log);
            Assert.False(full);
            Assert.Equal(new[] { 0, 3 }, log.Select(entry => (int)entry.Bit));
            // After the first read the log has no entries left, so the second read returns an
            // empty list.
            CommandsMicrocontroller.ReadLog(Comm, Uc, false, out _, out log);
            Assert.Empty(log);

            CommandsMicrocontroller.ChangeSpiSpeed(Comm, Uc, SpiPrescaler.Prescaler4);
            CommandsMicrocontroller.SetLedFunction(Comm, Uc, GreenLedFunction.Flash, OrangeLedFunction.LampTest);
            CommandsMicrocontroller.LogToCan(Comm, Uc);
            // SetTimeout returns the value it replaces. The first call gets back 1000, the value
            // in place after connecting, and the second gets back the 500 set just before. So the
            // tuple reads (1000, 500).
            CommandsMicrocontroller.SetTimeout(Comm, Uc, 500, out ushort previous);
            CommandsMicrocontroller.SetTimeout(Comm, Uc, 1000, out ushort set);
            Assert.Equal((1000, 500), (previous, set));
            // Only the first reset flag is set.
            CommandsMicrocontroller.Reset(Comm, Uc, true, false, false, false, false, false, false, false);
        }

        [Fact]
        public void OldFirmwareReportsNoVariantAndALongMirrorFails()
        {
            // The version is set before connecting so the link and ReadSystemInfo see 9.15. That
            // is just below the 9.16 threshold that DiscoveryTests uses for reading the variant
            // text.
            Simulator.Firmware.FirmwareMajor = 9;
            Simulator.Firmware.FirmwareMinor = 15;
            Connect("MesSy");

            CommandsMicrocontroller.ReadSystemInfo(Comm, Uc, false, out SystemInformation info);

            Assert.Null(info.VariantText);
            Assert.Equal(0x21, info.HardwareRevision);
            // On this firmware a 2000-byte mirror fails with a list length mismatch, reported as a
            // FormatException.
            Assert.Equal("List length mismatch (a=2001 b=1) (status 0xE1).", Assert.Throws<FormatException>(() => CommandsMicrocontroller.Mirror(Comm, Uc, 2000, false)).Message);
        }

        [Fact]
        public void FailedConnectsLeaveNoLinkBehind()
        {
            // On 127.0.0.2 only a MesSy fallback system port listens; it hands out data port
            // 50002, where nothing listens.
            var systemPort = new TcpListener(IPAddress.Parse("127.0.0.2"), 50065);
            systemPort.Start();
            try
            {
                // The accept is started before Connect, so the listener is already waiting when
                // the client arrives.
                var accepted = systemPort.AcceptTcpClientAsync();
                var mesSy = new CommunicationMesSy();
                // Connect runs on its own task because it blocks on the handshake that this test
                // answers by hand.
                var connect = Task.Run(() => mesSy.Connect("127.0.0.2 -1 1 0 FALSE"));
                Assert.True(accepted.Wait(5000));
                using (var client = accepted.Result)
                {
                    // The client's 18-byte request is consumed before the reply is written.
                    client.GetStream().ReadExactly(new byte[18]);
                    // The reply hands out the data port named above. Nothing listens there, so
                    // Connect ends in a timeout.
                    client.GetStream().Write(new byte[] { 0, 0, 0, 25, 0, 0, 0, 1, 0xC3, 0x52, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1 }.Concat(Encoding.ASCII.GetBytes("V1.0.0 ")).ToArray());
                    // GetAwaiter().GetResult() rethrows the task's own exception instead of
                    // wrapping it in an AggregateException, so TimeoutException can be matched
                    // directly.
                    Assert.Throws<TimeoutException>(() => connect.GetAwaiter().GetResult());
                }
                var canny = new CommunicationCANny();
                // Only some exception is required here, because the type depends on how the CANny
                // connect fails against this address.
                Assert.ThrowsAny<Exception>(() => canny.Connect("127.0.0.2 1000"));

                // The same objects whose connects just failed are connected again to the
                // simulator. A full command round trip then shows the failed attempts left no link
                // behind.
                foreach (var comm in new ICommunication[] { mesSy, canny })
                {
                    comm.Connect(comm == mesSy ? "127.0.0.1 -1 1 0 FALSE" : "127.0.0.1 1000");
                    CommandsMicrocontroller.ReadSystemInfo(comm, Uc, false, out SystemInformation info);
                    comm.Disconnect();
                }
            }
            finally
            {
                // The listener is stopped in finally so the port is released even when an
                // assertion fails.
                systemPort.Stop();
            }
        }

        [Fact]
        public void GatewayReplyArrivingInPiecesIsReadWhole()
        {
            var gateway = new TcpListener(IPAddress.Parse("127.0.0.2"), 65000);
            gateway.Start();
            try
            {
                var canny = new CommunicationCANny();
                // The connect only needs the listener's backlog. The peer is accepted afterwards.
                canny.Connect("127.0.0.2 1000");
                using (var peer = gateway.AcceptTcpClient())
                {
                    var replying = Task.Run(() =>
                    {
                        // The client's 5-byte request is consumed before answering.
                        peer.GetStream().ReadExactly(new byte[5]);
                        // The header is 'f' 'd' followed by a 16-bit length, high byte first (0, 4
                        // means 4 bytes), and only 2 of those 4 bytes are sent here.
                        peer.GetStream().Write(new byte[] { (byte)'f', (byte)'d', 0, 4, 1, 2 });
                        Thread.Sleep(100);
                        // The remaining 2 bytes arrive after a 100 ms pause, so the client's first
                        // read sees only part of the reply.
                        peer.GetStream().Write(new byte[] { 3, 4 });
                    });
                    // SendReceive must keep reading until the length in the header is satisfied.
                    canny.SendReceive(new List<byte> { 0xB2 }, out byte[] reply);
                    // Waiting on the writer task lets any exception it threw surface in the test.
                    replying.Wait();
                    Assert.Equal(new byte[] { 1, 2, 3, 4 }, reply);
                }
                canny.Disconnect();
            }
            finally
            {
                gateway.Stop();
            }
        }
    }
}
