/*
 * Replays the discovery tool's handlers step by step against the simulator. The steps are:
 * scanning identification broadcasts and adding the variant text for new enough CANny gateways,
 * identify with system info and reset, reading and rewriting the Ethernet configuration file, and
 * checking firmware and GUI versions against the simulator's update server. The constructor points
 * Updater's server environment variable at the simulator's update port and Dispose clears it, so
 * each test starts and ends with the same setting. The update checks depend on this, as the
 * unreachable-port case shows. DiscoveryOldFirmwareTests starts the simulator with an older
 * gateway firmware and a non-numeric stable version to reach the refusal paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DeviceSimulator;
using RENDANOR.DiscoveryTool.Shared;
using RENDANOR.DiscoveryTool.Shared.Base;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.StdCmdSet.Shared.Communication;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// The discovery tool's jobs, each with the steps of its handler.
    /// </summary>
    [Collection("Simulator")]
    public class DiscoveryTests : SimulatorTest
    {
        /// <summary>
        /// This is the uC index passed to every command in this file.
        /// </summary>
        private const byte Microcontroller = 1;

        public DiscoveryTests()
        {
            Environment.SetEnvironmentVariable(Updater.ServerVariable, "http://127.0.0.1:" + Simulator.Options.UpdatePort);
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable(Updater.ServerVariable, null);
            base.Dispose();
        }

        internal static ICommunication Connect()
        {
            ICommunication comm = new CommunicationCANny();
            comm.Connect(CannyTools.BuildConnectionString("127.0.0.1", 100));
            return comm;
        }

        [Fact]
        public void ScanListsTheDevicesSortedByMac()
        {
            ModuleIdentification.ReceiveAllBlocking(50100, 2, out List<IdentificationMessage> identification);

            var devices = new List<DeviceInfo>();
            foreach (var element in identification)
            {
                string sysInfoText = string.Empty;
                // Versions are compared as major << 8 | minor. The threshold 9.16 is 0x0910
                // (2320), and the simulated gateway's 10.1 is 0x0A01 (2561), so it passes.
                // Non-CANny modules and older firmware keep an empty text.
                if (CannyTools.IsCanny(element.ModuleId) && (element.FirmwareVersionMajor << 8 | element.FirmwareVersionMinor) >= (9 << 8 | 16))
                {
                    var comm = Connect();
                    // Debug command 180 (0xB4) is the variant query also used in
                    // ControllerCommandsTests. Its reply starts with four bytes ahead of the text.
                    CommandsMicrocontroller.Debug(comm, Microcontroller, 180, out byte[] data);
                    comm.Disconnect();
                    // The low nibble of byte 2 and byte 3 form the hardware version appended after
                    // the variant text.
                    if (data.Length > 4) sysInfoText = $"{Encoding.ASCII.GetString(data, 4, data.Length - 4)} / V{data[2] & 0x0f}.{data[3]}";
                }
                devices.Add(new DeviceInfo(element, sysInfoText));
            }
            // Sorting by Mac puts the MesSy ("MSY2") first, and the assertions index into this
            // order.
            var sorted = devices.OrderBy(d => d.Mac).ToList();

            Assert.Equal(new[] { "MSY2", "FDCN" }, sorted.Select(d => d.ModuleId));
            Assert.Equal("V10.1", sorted[1].Firmware);
            Assert.Equal("CANny FD / V2.1", sorted[1].Hardware);
            Assert.Equal("V1.0", sorted[0].Hardware);
            Assert.Equal("255.0.0.0", sorted[1].SubnetMask);
            Assert.Equal("CN2600042", sorted[1].SerialNumber);
            Assert.False(CannyTools.IsCanny(sorted[0].ModuleId));
        }

        [Fact]
        public void IdentifySystemInformationAndResetAnswer()
        {
            var comm = Connect();
            CommandsMicrocontroller.Debug(comm, Microcontroller, 178);
            CommandsMicrocontroller.ReadSystemInfo(comm, Microcontroller, false, out SystemInformation systemInfo);
            CommandsMicrocontroller.BootloaderReset(comm, Microcontroller);
            comm.Disconnect();

            Assert.Equal(10, systemInfo.FirmwareMajor);
            Assert.Equal("CANny FD", systemInfo.VariantText);
        }

        [Fact]
        public void EthernetConfigurationIsReadAndUpdatedByCommand()
        {
            var comm = Connect();
            ReadConfiguration(comm, out byte[] content);
            // Bytes 4–7 of the file hold the IP address, and bytes 8–11 the subnet mask.
            Assert.Equal("127.0.0.1", new IPAddress(content.Skip(4).Take(4).ToArray()).ToString());

            IPAddress.Parse("255.255.0.0").GetAddressBytes().CopyTo(content, 8);
            // Each 32-bit word is reversed before writing, so SfsUpdateFile gets the reverse byte
            // order of what SfsReadFile returned. The read after the reset then finds the mask in
            // forward order and still passes the "ETH" check. The loop requires the length to be a
            // multiple of 4.
            for (int i = 0; i < content.Length; i += 4) Array.Reverse(content, i, 4);
            CommandsMicrocontroller.SfsUpdateFile(comm, Microcontroller, "EthConfig.bin", content);
            // The reset makes the gateway restart with the new file, which affects both the read
            // below and the next scan.
            CommandsMicrocontroller.BootloaderReset(comm, Microcontroller);

            ReadConfiguration(comm, out content);
            Assert.Equal("255.255.0.0", new IPAddress(content.Skip(8).Take(4).ToArray()).ToString());
            comm.Disconnect();

            // The restarted gateway announces its new subnet mask to the scan.
            ModuleIdentification.ReceiveAllBlocking(50100, 2, out List<IdentificationMessage> identification);
            Assert.Equal("255.255.0.0", new DeviceInfo(identification.First(d => d.ModuleId == "FDCN"), string.Empty).SubnetMask);
        }

        [Fact]
        public void EthernetConfigurationRefusesABadFile()
        {
            // The file is replaced before connecting, with a magic that differs from "ETH" in its
            // third byte.
            Simulator.Firmware.Files["EthConfig.bin"] = Encoding.ASCII.GetBytes("ETX\0abcdefgh");
            var comm = Connect();

            Assert.Equal("Invalid magic cookie.", Assert.Throws<FormatException>(() => ReadConfiguration(comm, out _)).Message);
            comm.Disconnect();
        }

        /// <summary>
        /// The steps of the Ethernet configuration window's ReadConfiguration.
        /// </summary>
        internal static void ReadConfiguration(ICommunication comm, out byte[] content)
        {
            CommandsMicrocontroller.ReadSystemInfo(comm, Microcontroller, false, out SystemInformation si);
            // Firmware below major 9 is refused before the file is read.
            if (si.FirmwareMajor < 9) throw new ArgumentOutOfRangeException("A firmware version >=V9.0 is required.");
            CommandsMicrocontroller.SfsReadFile(comm, Microcontroller, "EthConfig.bin", out content);
            // The first three bytes must be ASCII "ETH". Anything else is rejected before any
            // field is used.
            if (Encoding.ASCII.GetString(content, 0, 3) != "ETH") throw new FormatException("Invalid magic cookie.");
        }

        [Fact]
        public void CannyFirmwareUpdateIsCheckedAgainstTheServer()
        {
            var device = new DeviceInfo { Firmware = "V10.1" };
            // The server's stable version 10.2 is newer than the device's V10.1. The "V" prefix is
            // not part of the returned version.
            Assert.Equal(UpdateResult.NewVersion, CannyTools.CheckForUpdate(device, out string stable));
            Assert.Equal("10.2", stable);

            device.Firmware = "V10.2";
            Assert.Equal(UpdateResult.UpToDate, CannyTools.CheckForUpdate(device, out _));

            // Nothing answers on port 9, so the check returns Error and an empty stable version.
            Environment.SetEnvironmentVariable(Updater.ServerVariable, "http://127.0.0.1:9");
            Assert.Equal(UpdateResult.Error, CannyTools.CheckForUpdate(device, out stable));
            Assert.Equal(string.Empty, stable);
        }

        [Fact]
        public void CmmXchUpdateQueryReadsTheGuiValues()
        {
            var queries = new[] { new UpdateQuery("gui", "stable"), new UpdateQuery("gui", "download"), new UpdateQuery("gui", "beta") };

            Updater.GetValues(@"https://updates.example/autoupdater/cmm-mm.conf", queries);

            Assert.Equal("1.1", queries[0].ResponseValue);
            Assert.Equal("127.0.0.1:65080/download/CMM-xCH.zip", queries[1].ResponseValue);
            // The server gives no valid value for the "beta" key, which is reported through
            // ResponseValid rather than an exception.
            Assert.False(queries[2].ResponseValid);
        }
    }

    [Collection("Simulator")]
    public class DiscoveryOldFirmwareTests : SimulatorTest
    {
        /// <summary>
        /// The simulator reports gateway firmware 8.5 and serves "ten" as the stable version, so
        /// both refusal paths can be reached.
        /// </summary>
        public DiscoveryOldFirmwareTests() : base(new Options { GatewayFirmwareMajor = 8, GatewayFirmwareMinor = 5, CannyFirmwareStable = "ten" })
        {
            Environment.SetEnvironmentVariable(Updater.ServerVariable, "http://127.0.0.1:" + Simulator.Options.UpdatePort);
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable(Updater.ServerVariable, null);
            base.Dispose();
        }

        [Fact]
        public void OldFirmwareAndAnInvalidUpdateResponseAreRefused()
        {
            var comm = DiscoveryTests.Connect();
            // Major version 8 is below 9, so ReadConfiguration throws before reading the file.
            Assert.Throws<ArgumentOutOfRangeException>(() => DiscoveryTests.ReadConfiguration(comm, out _));
            comm.Disconnect();

            // A stable version that does not parse as a number gives Error, while the raw text is
            // still passed out.
            Assert.Equal(UpdateResult.Error, CannyTools.CheckForUpdate(new DeviceInfo { Firmware = "V8.5" }, out string stable));
            Assert.Equal("ten", stable);
        }
    }
}
