/*
 * Drives the gateway client against a device simulator the way the main window's handlers do. Each
 * test opens a connection to the loopback address, sends commands for a board and channel, and
 * checks what the simulated modules answer. The shared Comm instance holds the open connection, so
 * tests call Connect before any command, and Dispose closes it whether or not the test already
 * did. Tests that need a different module setup dispose the base class's simulator and start a new
 * one before connecting. ReadMeasuredValues and CheckCounters repeat the window's multi-call
 * sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using DeviceSimulator;
using RENDANOR.CMMxCH.Shared;
using RENDANOR.CMMxCH.Shared.Base;
using RENDANOR.masp1.Shared;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// The jobs of the CMM-xCH main window, each as its handler calls Gateway.
    /// </summary>
    [Collection("Simulator")]
    public class GatewayTests : SimulatorTest
    {
        /// <summary>
        /// Loopback address where the simulator answers; every test and the ping test use it.
        /// </summary>
        private const string Ip = "127.0.0.1";
        /// <summary>
        /// Holds the connection for one test; xUnit creates a new test class instance for each
        /// test, so no open connection carries over between tests.
        /// </summary>
        private readonly Gateway Comm = new Gateway();

        /// <summary>
        /// The module firmware revision given here is what StatusAndSerialNumberAreRead expects
        /// GetVersion to report.
        /// </summary>
        public GatewayTests() : base(new Options { ModuleFirmware = 0x0102 })
        {
        }

        public override void Dispose()
        {
            // The connection is closed before the base class cleanup runs; Close may run here even
            // after a test closed the gateway itself, which the first test shows is allowed.
            Comm.Close();
            base.Dispose();
        }

        private GatewayInformation Connect(string canConfiguration = "")
        {
            // An empty text yields the defaults that CanConfigurationEnum.Deserialize falls back
            // to; tests that changed the modules' bitrate pass the matching settings text instead.
            return Comm.Open(Ip, CanConfigurationEnum.Deserialize(canConfiguration));
        }

        [Fact]
        public void ConnectListsTheChannelsAndReadsTheirSettings()
        {
            var info = Connect();

            // Two boards with 2 and 3 channels give five device ids, and each id maps back to a
            // board and channel in ascending order.
            Assert.Equal(2, info.NumberBoards);
            Assert.Equal("CN2600042", info.SerialNumber);
            Assert.Equal("CANny FD Ethernet/CAN gateway", info.Product);
            Assert.True(info.BrsActiveForAllMessages);
            var names = info.AllDeviceIds.Select(id => { Comm.GetBoardAndChannelById(id, out int b, out int c); return $"Board {b}, channel {c}"; });
            Assert.Equal(new[] { "Board 0, channel 0", "Board 0, channel 1", "Board 1, channel 0", "Board 1, channel 1", "Board 1, channel 2" }, names);
            Assert.Equal(3, Comm.DetermineNumberOfChannels(1));

            // Board 1, channel 2 is the last of the five devices; its settings are read one getter
            // at a time, as the window does.
            Comm.GetCanConfiguration(1, 2, out var txFrameFormat, out var nominal, out var data);
            Assert.Equal((TxFrameFormat.FdWithBrs, NominalBaudrate.kBitPerSecond1000, DataBaudrate.kBitPerSecond4000), (txFrameFormat, nominal, data));
            Comm.GetChannelConfiguration(1, 2, out var channelConfiguration);
            Assert.Equal(0.1f, channelConfiguration.MeasuredValuesInterval);
            Comm.GetMinRange(1, 2, out byte range);
            Assert.Equal(0, range);
            Comm.GetIsoTpConfiguration(1, 2, out var isoTp);
            Assert.Equal(0u, isoTp.LocalId);
            Comm.ReadCalibration(1, 2, out var calibration);
            Assert.Equal(5, calibration.NumberRanges);
            Assert.Equal(1f, calibration.Gain3);

            // The text form of the information includes the device count.
            Assert.Contains("Number of detected devices: 5", info.ToString());
            // A second Close on a gateway that is already closed must not throw.
            Comm.Close();
            Comm.Close();
        }

        [Fact]
        public void AWrongBitRateFindsNoDevicesAndDetectionFindsTheModulesSetup()
        {
            // The replacement simulator gives its modules a CAN setup that differs from the
            // defaults Connect sends, so the first open finds no devices.
            Simulator.Dispose();
            Simulator = new Simulator(new Options { ModuleCan = new byte[] { 2, 1, 1 } }).Start();

            Assert.Empty(Connect().AllDeviceIds);
            Comm.Close();

            // DetectBaudrate runs on a closed gateway and returns the setup it found, with Result
            // true; passing that result to Open then finds all five devices.
            var detected = Comm.DetectBaudrate(Ip);

            Assert.True(detected.Result);
            Assert.Equal(TxFrameFormat.FdWithBrs, detected.TxFrameFormat);
            Assert.Equal(NominalBaudrate.kBitPerSecond500, detected.NominalBaudrate);
            Assert.Equal(DataBaudrate.kBitPerSecond2000, detected.DataBaudrate);
            Assert.Equal(5, Comm.Open(Ip, detected).AllDeviceIds.Count);
        }

        [Fact]
        public void GatewayInformationReportsStatusTextAndResetAnswers()
        {
            var info = Connect();
            Assert.Equal(10, info.SysInfo.FirmwareMajor);

            // Status 0x30 produces two description lines, joined with Environment.NewLine in the
            // order shown.
            Simulator.Firmware.Status = 0x30;
            Comm.UpdateSystemInformation(info);
            Assert.Equal(0x30u, info.SysInfo.Status);
            Assert.Equal("CAN buffer full" + Environment.NewLine + "Serial FIFO full", info.StatusDescription);

            // The second update reads a status that has no description, so the text becomes empty;
            // StatusDescription reflects the latest read and does not accumulate.
            Comm.UpdateSystemInformation(info);
            Assert.Equal(string.Empty, info.StatusDescription);

            Comm.SystemReset();
        }

        [Fact]
        public void ANewCanSetupTakesEffectWhenTheChannelsAreReset()
        {
            Connect();
            // The new setup can be read back at once, but the modules keep their old bitrate until
            // ResetAllChannels; after the reset, a connection with the defaults finds nothing.
            Comm.SetAllCanConfigurations(TxFrameFormat.FdNoBrs, NominalBaudrate.kBitPerSecond500, DataBaudrate.kBitPerSecond1000);
            Comm.GetCanConfiguration(0, 1, out var txFrameFormat, out var nominal, out var data);
            Assert.Equal((TxFrameFormat.FdNoBrs, NominalBaudrate.kBitPerSecond500, DataBaudrate.kBitPerSecond1000), (txFrameFormat, nominal, data));

            Comm.ResetAllChannels();
            Comm.Close();

            Assert.Empty(Connect().AllDeviceIds);
            Comm.Close();
            // Only a connection with the same three settings finds the modules again; FdNoBrs
            // makes BrsActiveForAllMessages false.
            var info = Connect("txFrameFormat=FdNoBrs; nominalBaudrate=kBitPerSecond500; dataBaudrate=kBitPerSecond1000");
            Assert.Equal(5, info.AllDeviceIds.Count);
            Assert.False(info.BrsActiveForAllMessages);
        }

        [Fact]
        public void ChannelConfigurationIsSetForOneChannelOrAll()
        {
            Connect();
            // Setting one channel leaves the neighbouring channel at its 0.1 s default interval.
            Comm.SetChannelConfiguration(0, 1, new ChannelConfiguration { OnOffDefaultValue = 0, MeasuredValuesInterval = 0.5f });
            Comm.GetChannelConfiguration(0, 1, out var one);
            Comm.GetChannelConfiguration(0, 0, out var other);
            Assert.Equal((0, 0.5f), (one.OnOffDefaultValue, one.MeasuredValuesInterval));
            Assert.Equal(0.1f, other.MeasuredValuesInterval);

            // The all-channels form reaches both boards; three channels are checked as a sample.
            Comm.SetAllChannelConfigurations(new ChannelConfiguration { OnOffDefaultValue = 1, MeasuredValuesInterval = 0.25f });
            foreach (var (board, channel) in new[] { (0, 0), (0, 1), (1, 2) })
            {
                Comm.GetChannelConfiguration((byte)board, (byte)channel, out var configuration);
                Assert.Equal(0.25f, configuration.MeasuredValuesInterval);
            }
        }

        [Fact]
        public void BroadcastAndBoardCommandsReachASingleModule()
        {
            Simulator.Dispose();
            // A single module on board 7 is used because the default setup has no board 7
            // (GetMinRange times out there in the last-but-one test). This checks that broadcast
            // and board-wide commands reach it.
            Simulator = new Simulator(new Options { Modules = new List<(byte, byte)> { (7, 0) } }).Start();
            Connect();

            Comm.SetAllChannelConfigurations(new ChannelConfiguration { OnOffDefaultValue = 1, MeasuredValuesInterval = 0.25f });
            // The second argument is a channel bit mask for the board, so 0x01 switches channel 0
            // on.
            Comm.ModuleOnOffControl(7, 0x01);

            Comm.GetChannelConfiguration(7, 0, out var configuration);
            Assert.Equal(0.25f, configuration.MeasuredValuesInterval);
        }

        [Fact]
        public void MinimumRangeIsSetAndRefusedOutOfRange()
        {
            Connect();
            // A value of 3 is accepted and read back, while 9 is refused.
            Comm.SetMinRange(1, 1, 3);
            Comm.GetMinRange(1, 1, out byte range);
            Assert.Equal(3, range);

            // The exception message carries the device's answer code and its name.
            var error = Assert.Throws<CmmMmException>(() => Comm.SetMinRange(1, 1, 9));
            Assert.Contains("0xE2", error.Message);
            Assert.Contains("ParameterOutOfRange", error.Message);
        }

        [Fact]
        public void ChannelsAndBoardsAreSwitchedOnAndOff()
        {
            Connect();
            // The three-argument form switches one channel. The two-argument form takes a mask for
            // the whole board, so 0x05 (bits 0 and 2) turns channels 0 and 2 on and channel 1 off.
            Comm.ModuleOnOffControl(0, 1, false);
            Comm.ModuleOnOffControl(1, 0x05);
            // At the 0.1 s default interval, this wait lets fresh cyclic messages arrive, so the
            // on/off states read next reflect both commands.
            Thread.Sleep(300);

            var onOff = ReadMeasuredValues().ToDictionary(m => (m.Board, m.Channel), m => m.Values.OnOff);
            Assert.Equal(1, onOff[(0, 0)]);
            Assert.Equal(0, onOff[(0, 1)]);
            Assert.Equal(1, onOff[(1, 0)]);
            Assert.Equal(0, onOff[(1, 1)]);
            Assert.Equal(1, onOff[(1, 2)]);
        }

        [Fact]
        public void IsoTpConfigurationIsWrittenAndReadBack()
        {
            Connect();
            // The grid holds ids as text, and Result reports that every key parsed; Convert turns
            // the grid into the device structure that is written.
            var grid = IsoTpConfigurationGrid.Deserialize("localIdIsExtended=True; localId=0x18DA10F1; remoteIdIsExtended=False; remoteId=0x7E8; cyclicLegacyEnabled=True; cyclicLegacyIdIsExtended=False; cylicLegacyId=0x123");
            Assert.True(grid.Result);
            Comm.SetIsoTpConfiguration(0, 0, IsoTpConfigurationGrid.Convert(grid));

            Comm.GetIsoTpConfiguration(0, 0, out var read);
            // Both sides are compared as serialized text, so every field, including the extended
            // flags, must survive the write and the read.
            Assert.Equal(IsoTpConfigurationGrid.Serialize(grid), IsoTpConfigurationGrid.Serialize(IsoTpConfigurationGrid.Convert(read)));
        }

        [Fact]
        public void CalibrationIsDisabledAndEnabledAndAWrongPasswordIsRefused()
        {
            Connect();
            // Disabling calibration sets 0x10 in the warning register, which the status text
            // names; enabling clears the register back to 0.
            Comm.CalibrationDisableEnableControl(1, 0, true);
            Comm.GetVersion(1, 0, out var status);
            Assert.Equal(0x10, status.WarningRegister);
            Assert.Contains("DisabledCalibration", status.ToString());

            Comm.CalibrationDisableEnableControl(1, 0, false);
            Comm.GetVersion(1, 0, out status);
            Assert.Equal(0, status.WarningRegister);

            // Deserializing an empty text gives the identity calibration, so Gain0 starts at 1 and
            // is changed to 2 for the write.
            var calibration = CalibrationDataGrid.Convert(CalibrationDataGrid.Deserialize(""));
            calibration.Gain0 = 2f;
            // A wrong password is refused with a plain Exception, and the module still reads Gain0
            // as 1 afterwards.
            var error = Assert.Throws<Exception>(() => Comm.WriteCalibration("wrong password", 1, 0, calibration));
            Assert.Equal("Invalid password.", error.Message);
            Comm.ReadCalibration(1, 0, out var read);
            Assert.Equal(1f, read.Gain0);
        }

        [Fact]
        public void StatusAndSerialNumberAreRead()
        {
            Connect();
            Comm.GetVersion(1, 2, out var status);
            // Matches the firmware revision passed to the simulator in the constructor.
            Assert.Equal(0x0102, status.FirmwareRevision);
            Assert.Contains("CMM-MM-3CH", status.ToString());

            Comm.GetSerialNumber(1, 2, out string serialNumber);
            Assert.Equal("MM01020815", serialNumber);
        }

        [Fact]
        public void MinAverageMaxCoversTheSamplesSinceTheLastRead()
        {
            Connect();
            // The first result is discarded, so the second covers only the 450 ms wait. At the 0.1
            // s interval about four samples are expected; the range of 2 to 10 allows for timing.
            Comm.GetMinMaxAverage(0, 1, out _);
            Thread.Sleep(450);
            Comm.GetMinMaxAverage(0, 1, out var values);

            Assert.InRange(values.NumberSamples, 2u, 10u);
            Assert.InRange(values.CurrentAverage, values.CurrentMin, values.CurrentMax);
            // The average must lie between the minimum and maximum and near the simulated current
            // of about 0.2.
            Assert.InRange(values.CurrentAverage, 0.19f, 0.21f);
        }

        [Fact]
        public void CounterCheckSeesWhetherTheModulesSend()
        {
            Connect();
            // At the default interval the counters grow; with an interval of 0 the modules send
            // nothing and every counter stays 0.
            Assert.True(CheckCounters());

            Comm.SetAllChannelConfigurations(new ChannelConfiguration { OnOffDefaultValue = 1, MeasuredValuesInterval = 0f });
            Assert.False(CheckCounters());
        }

        /// <summary>
        /// The steps of the main window's "Check counters" handler.
        /// </summary>
        private bool CheckCounters()
        {
            Comm.GetChannelConfiguration(1, 2, out var channelConfiguration);
            // The wait is one interval plus 100 ms, kept between 400 ms and 10 s. For example, 0.1
            // s gives 200 ms, raised to 400; 0.5 s gives 600 ms; 0 gives 100 ms, raised to 400.
            var wait = Math.Clamp((int)(1000 * channelConfiguration.MeasuredValuesInterval) + 100, 400, 10000);
            // This first read is discarded; only the values from the read after the wait decide
            // the result.
            Comm.ReadCounters(out _);
            Thread.Sleep(wait);
            Comm.ReadCounters(out int[] counters);
            return counters.Any(counter => counter != 0);
        }

        [Fact]
        public void MeasuredValuesComeFromTheMessagePacker()
        {
            Connect();
            // Gives each channel time to send at least one cyclic message before the slots are
            // read.
            Thread.Sleep(250);

            var values = ReadMeasuredValues();
            // One message arrives for each channel of both boards.
            Assert.Equal(5, values.Count);
            var selected = values.Single(v => v.Board == 1 && v.Channel == 2);
            // Board 1, channel 2 reports a current near 0.3 and a message counter above zero.
            Assert.InRange(selected.Values.Current, 0.29f, 0.32f);
            Assert.True(selected.Counter > 0);
        }

        [Fact]
        public void SingleChannelCommandsRefuseBroadcastAndTimeOutWithoutAModule()
        {
            Connect();
            // Board 0xff is refused by single-channel commands, with a message naming broadcast.
            Assert.Equal("Broadcast transmission is not allowed.", Assert.Throws<CmmMmException>(() => Comm.GetMinRange(0xff, 0, out _)).Message);
            // The single-channel on/off form refuses channel 0x0f.
            Assert.Throws<CmmMmException>(() => Comm.ModuleOnOffControl(0, 0x0f, true));

            // No module answers on board 7 in the default setup, so the read fails with a message
            // giving the received and expected message counts.
            var timeout = Assert.Throws<CmmMmException>(() => Comm.GetMinRange(7, 0, out _));
            Assert.StartsWith("CAN RX timeout [received messages: 0] [expected messages: 1]", timeout.Message);
        }

        [Fact]
        public void PingAnswersOnTheLocalMachine()
        {
            // Pings the loopback address with a text payload; only the reply status is checked.
            Assert.Equal(IPStatus.Success, NetworkTools.Ping(Ip, "Quod licet Iovi, non licet bovi.", 100).Status);
        }

        private List<(int Board, int Channel, MeasuredValues Values, int Counter)> ReadMeasuredValues()
        {
            // Lists every slot, reads each slot's cyclic message, and maps the slot back to its
            // board and channel, keeping the measured values and message counter.
            Comm.GetAllSlots(out List<ushort> slots);
            Comm.ReadCyclicMessages(slots, out var messages);
            return messages.Select(m => { Comm.GetBoardAndChannelBySlot(m.Slot, out int b, out int c); return (b, c, m.MeasuredValues, m.Counter); }).ToList();
        }
    }
}
