/*
 * Tests the CAN command groups of CommandsMicrocontroller. Each theory runs once over CANny and
 * once over MesSy, chosen by Connect(transport). After both controllers are initialized, most
 * tests send on controller 1 (Can1External) and read what controller 2 (Can2Onboard) receives, or
 * read echoes back on controller 1. Bit rates, filters, repeaters, counters and timeouts stay set
 * on the simulated microcontroller for the rest of a test. Each assertion therefore depends on the
 * calls made before it, and reordering steps changes what is received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Commands;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// The CAN command groups of CommandsMicrocontroller against the firmware stand-in.
    /// </summary>
    [Collection("Simulator")]
    public class CanCommandsTests : CommandsTest
    {
        /// <summary>
        /// Short aliases: C1 sends and C2 receives in most steps.
        /// </summary>
        private const CanController C1 = CanController.Can1External, C2 = CanController.Can2Onboard;

        /// <summary>
        /// Asks for up to 0xff messages; the tests rely on each read removing what it returns, so a
        /// later read sees only frames sent after it.
        /// </summary>
        private List<CanFdMessage> Read(CanController controller)
        {
            CommandsMicrocontroller.ReadCanMessages(Comm, Uc, controller, 0xff, out List<CanFdMessage> messages);
            return messages;
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void CanSetUpDecidesWhatTheOtherControllerReceives(string transport)
        {
            Connect(transport);
            InitBothControllers();
            // Termination and bit rate are set on C1 only; the later steps show that C2 receives
            // only while both ends agree on the rate.
            CommandsMicrocontroller.SetCanTermination(Comm, Uc, C1, TerminationResistorValue.Ohm60);
            CommandsMicrocontroller.SetCanBaudrate(Comm, Uc, C1, new CanFdTimingParameter(2, 2, 14, 5), new CanFdTimingParameter(1, 1, 7, 2), out var nominal, out var data);
            // The out values report the rate and sample point the firmware computed from the two
            // timing parameter sets.
            Assert.Equal((1000000u, 75.0), (nominal.Bitrate, nominal.SamplePoint));
            Assert.Equal((4000000u, 80.0), (data.Bitrate, data.SamplePoint));
            CommandsMicrocontroller.ConfigureExtendedSend(Comm, Uc, C1, true, 0x123);
            CommandsMicrocontroller.ControlCanStreaming(Comm, Uc, C1, true, false);

            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Frame(C1, 0x0CDA10F1, 1, 2, 3));
            // The frame arrives at C2 with its 29-bit identifier and with FD and BRS set.
            var received = Assert.Single(Read(C2));
            Assert.Equal((0x0CDA10F1u, true, true), (received.Id, received.FdMode, received.Brs));
            Assert.Equal(new byte[] { 1, 2, 3 }, received.Data);
            // This constructor builds a remote frame with length 2; the receiver sees RTR set and
            // ESI clear.
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, new CanFdMessage(C1, true, 0x0CDA10F2, 2));
            Assert.Equal((true, false), Read(C2).Select(m => (m.Rtr, m.Esi)).Single());

            // Another bit rate, and then the transceiver off, keep the frames away.
            CommandsMicrocontroller.SetCanBaudrate(Comm, Uc, C1, false, CanBaudrateNominal.KBit500, CanBaudrateData.KBit2000);
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Frame(C1, 0x0CDA10F1, 4));
            CommandsMicrocontroller.SetCanBaudrate(Comm, Uc, C1, CanBaudrateNominal.KBit1000);
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, new CanFdMessage(C1, true, 0x0CDA10F1, new byte[] { 5 }));
            CommandsMicrocontroller.SetCanTransceiverState(Comm, Uc, C2, false);
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, new CanFdMessage(C1, true, 0x0CDA10F1, new byte[] { 6 }));
            CommandsMicrocontroller.SetCanTransceiverState(Comm, Uc, C2, true);
            // Frame 4 was lost at 500 kbit/s and frame 6 while C2's transceiver was off, so only
            // frame 5, sent after the return to 1000 kbit/s, is queued.
            Assert.Equal(new byte[] { 5 }, Assert.Single(Read(C2)).Data);

            // The filter passes only its identifiers, and fourteen 29-bit pairs fit one controller;
            // clearing the buffer empties the FIFO.
            var filter = new CanFilter(C2, 0x100u, 0x1FFFFFFFu);
            // Values 1 to 13 add thirteen pairs (identifiers 0x301 to 0x30D, each with mask
            // 0x1FFFFFFF) to the pair from the constructor, making the fourteen.
            for (uint i = 1; i < 14; i++) filter.CanOnboard32BitMask.AddRange(new[] { 0x300u + i, 0x1FFFFFFFu });
            CommandsMicrocontroller.SetCanFilter(Comm, Uc, filter);
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, new List<CanFdMessage> { new CanFdMessage(C1, true, 0x100, new byte[] { 7 }), new CanFdMessage(C1, true, 0x101, new byte[] { 8 }) });
            // Clearing C2's receive side discards the first batch, so the empty read proves the
            // clear, not the filter.
            CommandsMicrocontroller.ClearCanTxRxBuffer(Comm, Uc, C2, false, true, false);
            CommandsMicrocontroller.RestoreFifoDefaultBehaviour(Comm, Uc, C2);
            Assert.Empty(Read(C2));
            // Sent again with the filter still set, only 0x100 passes; 0x101 matches no pair.
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, new List<CanFdMessage> { new CanFdMessage(C1, true, 0x100, new byte[] { 7 }), new CanFdMessage(C1, true, 0x101, new byte[] { 8 }) });
            Assert.Equal(0x100u, Assert.Single(Read(C2)).Id);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void MessagesAreReadWithRemainingAndOverflowCounts(string transport)
        {
            Connect(transport);
            InitBothControllers();
            // Three frames 0x200, 0x201 and 0x202 carry data bytes 0, 1 and 2.
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Enumerable.Range(0, 3).Select(i => Frame(C1, 0x200 + (uint)i, (byte)i)).ToList());

            // Reading one message at a time: the first call returns the overflow count (0), the
            // second reports one requested, one serialized and one still waiting, and the third
            // asks for 5 but gets only 0x202 with none remaining.
            var overflow = CommandsMicrocontroller.ReadCanMessages(Comm, Uc, C2, 1, out List<CanFdMessage> first);
            CommandsMicrocontroller.ReadCanMessages(Comm, Uc, C2, 1, out CanReadMessagesResponse response);
            CommandsMicrocontroller.ReadCanMessages(Comm, Uc, C2, 5, out _, out bool timestamps, out int requested, out int serialized, out int remaining, out List<CanFdMessage> last);
            Assert.Equal(0, overflow);
            Assert.Equal(0x200u, Assert.Single(first).Id);
            Assert.Equal((1, 1, 1), (response.NumberRequestedMessages, response.NumberSerializedMessages, response.NumberRemainingMessages));
            Assert.Equal((5, 1, 0), (requested, serialized, remaining));
            Assert.Equal(0x202u, last[0].Id);
            Assert.True(timestamps);

            // 1100 frames are sent with no read in between; the read's return value is the
            // overflow count, asserted as 76.
            for (int round = 0; round < 11; round++)
                CommandsMicrocontroller.SendCanMessage(Comm, Uc, Enumerable.Range(0, 100).Select(i => new CanFdMessage(C1, true, 0x300, new byte[] { 1 })).ToList());
            Assert.Equal(76, CommandsMicrocontroller.ReadCanMessages(Comm, Uc, C2, 10, out List<CanFdMessage> _));
        }

        /// <summary>
        /// Controller 2's repeater stands for an ECU that answers one request.
        /// </summary>
        private void Responder(uint requestId, byte[] request, uint responseId, byte[] response)
        {
            var mask = request.Select(_ => (byte)0xFF).ToArray();
            CommandsMicrocontroller.CanConfigureRepeaterObject(Comm, Uc, new CanRepeater(1, C2, true, true, requestId, responseId, mask, request, response));
            CommandsMicrocontroller.CanSetRunStateRepeater(Comm, Uc, true);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void IsoTpRequestGetsItsResponseOrTimesOut(string transport)
        {
            Connect(transport);
            InitBothControllers();
            // The request is an ISO-TP single frame (first byte 0x02 gives two data bytes, 0x10
            // 0x03) padded with 0x33; the response single frame has 0x06, so six data bytes
            // follow.
            Responder(0x18DA10F1, new byte[] { 0x02, 0x10, 0x03, 0x33, 0x33, 0x33, 0x33, 0x33 }, 0x18DAF110, new byte[] { 0x06, 0x50, 0x03, 0x00, 0x32, 0x01, 0xF4, 0x00 });

            // Padding byte 0x33 matches the padding in the responder's request, so the bytes on
            // the bus equal the repeater's pattern in full.
            CommandsMicrocontroller.IsoTpRequest(Comm, Uc, new CanIsoTpRequest(C1, 0, false, 0, true, 0x33, false, 8, true, false, false, 0x18DA10F1, true, 0x18DAF110, new byte[] { 0x10, 0x03 }));
            CommandsMicrocontroller.IsoTpResponse(Comm, Uc, C1, 0, out byte status, out byte[] data);
            // 0xA0 marks a complete response; the six bytes after the length byte are returned
            // without it.
            Assert.Equal(0xA0, status);
            Assert.Equal(new byte[] { 0x50, 0x03, 0x00, 0x32, 0x01, 0xF4 }, data);

            CommandsMicrocontroller.IsoTpRxTimeout(Comm, Uc, 300);
            CommandsMicrocontroller.IsoTpRequest(Comm, Uc, new CanIsoTpRequest(C1, 1, true, 0x7E5, true, 0x7ED, new byte[] { 0x22, 0xF1, 0x90 }));
            // Nothing answers 0x7E5, so right after the request the status is 0xA1; after sleeping
            // past the 300 set by IsoTpRxTimeout it becomes 0xE7 with no data.
            CommandsMicrocontroller.IsoTpResponse(Comm, Uc, C1, 1, out status, out data);
            Assert.Equal(0xA1, status);
            Thread.Sleep(350);
            CommandsMicrocontroller.IsoTpResponse(Comm, Uc, C1, 1, out status, out data);
            Assert.Equal(0xE7, status);
            Assert.Empty(data);

            // Counter 2 on C2 counts frames with identifier 0x18DA10F1, which the tester-present
            // message is sent under.
            CommandsMicrocontroller.CanConfigureMessageCounterObject(Comm, Uc, new CanMessageCounter(2, C2, true, 0x18DA10F1));
            CommandsMicrocontroller.CanSetRunStateMessageCounter(Comm, Uc, false, true);
            CommandsMicrocontroller.SetTesterPresentMessage(Comm, Uc, C1, 0, true, 10);
            Thread.Sleep(100);
            CommandsMicrocontroller.SetTesterPresentMessage(Comm, Uc, new IsoTpTesterPresent { Enabled = false });
            CommandsMicrocontroller.CanReadMessageCounter(Comm, Uc, C2, true, 0x18DA10F1, out bool enabled, out uint count, out CanFdMessage tester);
            // After about 100 ms of tester present every 10, more than three frames are counted;
            // the data starts 02 3E 80, a UDS TesterPresent that suppresses the positive response.
            Assert.True(count > 3);
            Assert.Equal(new byte[] { 0x02, 0x3E, 0x80 }, tester.Data.Take(3));
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void ResidualBusObjectsSendCyclicallyAndCountersCountThem(string transport)
        {
            Connect(transport);
            InitBothControllers();
            // Residual bus object 1 sends 0x400 with AA BB on C1, and counter 3 on C2 counts that
            // identifier.
            CommandsMicrocontroller.CanConfigureResidualBusObject(Comm, Uc, new CanResidualBusExtended(1, 100, 0, Frame(C1, 0x400, 0xAA, 0xBB)));
            CommandsMicrocontroller.CanConfigureMessageCounterObject(Comm, Uc, new CanMessageCounter(3, C2, true, 0x400));
            CommandsMicrocontroller.CanSetRunStateMessageCounter(Comm, Uc, false, new CanObjectRunState(C2, 3, true, true));
            CommandsMicrocontroller.CanFdSetTxDelay(Comm, Uc, new CanTxDelay());

            // The stopwatch brackets the start and stop of sending, so the expected count can be
            // derived from the elapsed time.
            var run = System.Diagnostics.Stopwatch.StartNew();
            CommandsMicrocontroller.CanSetRunStateResidualBus(Comm, Uc, false, new CanObjectRunState(C1, 1, false, true));
            Thread.Sleep(100);
            // The expert setting replaces the data with CC DD halfway through, which LastMessage
            // shows below.
            CommandsMicrocontroller.CanResidualBusExpert(Comm, Uc, new CanResidualBusExpertSetting(C1, 1, "CCDD"));
            Thread.Sleep(100);
            CommandsMicrocontroller.CanSetRunStateResidualBus(Comm, Uc, false, false);
            run.Stop();

            CommandsMicrocontroller.CanReadMessageCounter(Comm, Uc, C2, 3, out CanMessgeCounterResponse byIndex);
            CommandsMicrocontroller.CanReadMessageCounter(Comm, Uc, C2, true, 0x400, out CanMessgeCounterResponse byId);
            Assert.True(byIndex.ObjectEnabled);
            // A cycle time of 100 in 0.1 ms sends every 10 ms.
            Assert.InRange(byIndex.Counter / (run.Elapsed.TotalMilliseconds / 10), 0.6, 1.4);
            // Reading counter 3 by index and by identifier 0x400 must give the same counter.
            Assert.Equal(byIndex.Counter, byId.Counter);
            Assert.Equal(new byte[] { 0xCC, 0xDD }, byId.LastMessage.Data);

            // 30 ms after the stop the count has not moved, so sending has ended; the next
            // run-state call clears and disables the counter.
            Thread.Sleep(30);
            CommandsMicrocontroller.CanReadMessageCounter(Comm, Uc, C2, 3, out CanMessgeCounterResponse stopped);
            Assert.Equal(byIndex.Counter, stopped.Counter);
            CommandsMicrocontroller.CanSetRunStateMessageCounter(Comm, Uc, true, false);
            CommandsMicrocontroller.CanReadMessageCounter(Comm, Uc, C2, 3, out CanMessgeCounterResponse reset);
            Assert.Equal((false, 0u), (reset.ObjectEnabled, reset.Counter));
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void RepeaterEchoesMatchingFramesWhileEnabled(string transport)
        {
            Connect(transport);
            InitBothControllers();
            // Of the two frames on 0x500, only 0x1F has 1 in the upper nibble of its first byte,
            // which the 0xF0 and 0x10 arrays select; the single echo on standard identifier 0x123
            // carries the twelve bytes 0 to 11.
            CommandsMicrocontroller.CanConfigureRepeaterObject(Comm, Uc, new CanRepeater(4, C2, true, false, 0x500, true, true, 0x123, new byte[] { 0xF0 }, new byte[] { 0x10 }, Enumerable.Range(0, 12).Select(i => (byte)i).ToArray()));
            CommandsMicrocontroller.CanSetRunStateRepeater(Comm, Uc, new CanObjectRunState(C2, 4, false, true));

            CommandsMicrocontroller.SendCanMessage(Comm, Uc, new List<CanFdMessage> { Frame(C1, 0x500, 0x1F), Frame(C1, 0x500, 0x2F) });
            var echo = Assert.Single(Read(C1), m => m.Id == 0x123);
            Assert.False(echo.IsExtendedId);
            Assert.Equal(12, echo.Data.Length);

            // Disabling all repeaters stops the echo, even for a frame that matched before.
            CommandsMicrocontroller.CanSetRunStateRepeater(Comm, Uc, false);
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Frame(C1, 0x500, 0x1F));
            Assert.DoesNotContain(Read(C1), m => m.Id == 0x123);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void ConfigurationDataIsWrittenAndReadBack(string transport)
        {
            Connect(transport);
            // Covers each field type: byte arrays, serial numbers, the date and the user text.
            var written = new ConfigurationData
            {
                BaseCommHwVersion = new byte[] { 1, 2, 3, 4 }, DigitalOutHwVersion = new byte[4], AnalogInHwVersion = new byte[] { 9, 9, 9, 9 },
                BaseCommSerialNumber = "BC-1", DigitalOutSerialNumber = "DO-2", AnalogInSerialNumber = "AI-3", MesSySerialNumber = "MS-4",
                CalibrationDate = new byte[] { 0x20, 0x26, 0x12, 0x14 }, UserText = "line 7",
            };

            CommandsMicrocontroller.WriteConfiguration(Comm, Uc, written);
            CommandsMicrocontroller.ReadConfiguration(Comm, Uc, out ConfigurationData read);

            Assert.Equal(written.AnalogInHwVersion, read.AnalogInHwVersion);
            // Strings read back are trimmed, so padding to a fixed field width does not fail the
            // comparison.
            Assert.Equal("MS-4", read.MesSySerialNumber.Trim());
            Assert.Equal(written.CalibrationDate, read.CalibrationDate);
            Assert.Equal("line 7", read.UserText.Trim());
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void EolRequestGetsItsResponse(string transport)
        {
            Connect(transport);
            InitBothControllers();
            Responder(0x600, new byte[] { 0x31, 0x01 }, 0x601, new byte[] { 0x71, 0x01, 0x00 });

            // Setting 200 returns the value that was in force before, expected to be 1000.
            CommandsMicrocontroller.EolRxTimeout(Comm, Uc, 200, out ushort previous);
            // 0x31 0x01 is a UDS RoutineControl request; the responder answers on 0x601 with 0x71
            // 0x01 0x00, its positive response.
            CommandsMicrocontroller.EolRequest(Comm, Uc, new EolRequest { ObjectIndex = 1, ExtendedTx = true, IdTx = 0x600, ExtendedRx = true, IdRx = 0x601, MaxDlc = 8, Data = new byte[] { 0x31, 0x01 } });
            CommandsMicrocontroller.EolResponse(Comm, Uc, 1, C1, out byte result, out byte[] data);

            Assert.Equal(1000, previous);
            Assert.Equal(0xA0, result);
            Assert.Equal(new byte[] { 0x71, 0x01, 0x00 }, data);
        }

        [Theory]
        [InlineData("CANny")]
        [InlineData("MesSy")]
        public void MessagePackerCollectsTheModulesFrames(string transport)
        {
            Connect(transport);
            InitBothControllers();
            // The hardware filter is off while the packer runs and is turned back on at the end,
            // so later tests start with it enabled.
            CommandsMicrocontroller.MessagePackerDisableHardwareFilter(Comm, Uc);
            // The configuration gives 2 boards with 3 channels each and 12-byte slots, hence six
            // counters and the slot size checked below.
            CommandsMicrocontroller.MessagePackerConfigureCustom(Comm, Uc, 0x4D, 4, 255, 0, 15, 2, 3, new List<MessagePackerObject> { new MessagePackerObject(0x80, 12, 0, 0) }, out int slotSize);
            CommandsMicrocontroller.MessagePackerEnableMessageProcessing(Comm, Uc, new MessagePackerConfigurationRequest { Enable = true, ExtensionIdentifier = 0x4D }, out MessagePackerConfigurationResponse configuration);
            // Gives the simulated modules time to send frames into the scratchpad before anything
            // is read.
            Thread.Sleep(250);

            CommandsMicrocontroller.MessagePackerReadCounters(Comm, Uc, out int[] counters);
            CommandsMicrocontroller.MessagePackerReadScratchpad(Comm, Uc, 3, 1, 12, out byte[] slot);
            // Board 1, channel 0 (slot 3) stops sending: channel configuration with interval 0.
            CommandsMicrocontroller.SendCanMessage(Comm, Uc, Frame(C1, 0x0054D010, 1, 0, 0, 0, 0));
            // Slot 3 is cleared after that module stops, so the following read finds it all zero
            // while slot 5 still has data.
            CommandsMicrocontroller.MessagePackerClearScratchpad(Comm, Uc, 3, 1, 0, 12);
            CommandsMicrocontroller.MessagePackerReadSlotsAndMessageCounters(Comm, Uc, new ushort[] { 3, 5 }, out List<MessagePackerData> data);
            CommandsMicrocontroller.MessagePackerEnableHardwareFilter(Comm, Uc);

            Assert.Equal(12, slotSize);
            Assert.Equal((2, 3, 12), (configuration.NumberBoards, configuration.NumberChannels, configuration.ScratchpadSize));
            Assert.Equal(6, counters.Length);
            // Slot 2 is expected to stay at zero while slots 3 and 5 count frames, because the
            // counters were read before slot 3's channel stopped.
            Assert.Equal(0, counters[2]);
            Assert.True(counters[3] > 0 && counters[5] > 0);
            Assert.NotEqual(new byte[12], slot);
            Assert.Equal(new byte[12], data[0].Data);
            Assert.NotEqual(new byte[12], data[1].Data);
        }
    }
}
