/*
 * Runs firmware updates end to end against the simulator. Update builds a Preset for the named
 * preset and picks the bootloader and image format from its type: MsBoot with BootImg for MSBoot,
 * and FdCanStandardBootloader with TinyImg otherwise. It then calls Start with a connection string
 * built for the device. Tests check the status lines gathered in Log and read the flash back from
 * the simulated nodes. Temporary files are registered in Files so that Dispose removes them, and
 * Dispose also detaches the handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelriRel;
using DeviceSimulator;
using RENDANOR.masp1.Shared;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// Updates as the bootloader window's BootloaderThread runs them, with the log lines that
    /// Notifier publishes.
    /// </summary>
    [Collection("Simulator")]
    public class BootloaderTests : SimulatorTest
    {
        /// <summary>
        /// Status texts in the order they were published; most checks use Contains, but
        /// MsBootNodeIsUpdated checks Last, so the final line matters there.
        /// </summary>
        private readonly List<string> Log = new List<string>();
        /// <summary>
        /// Paths collected here are deleted in Dispose, which xUnit calls after each test whether
        /// or not it passed.
        /// </summary>
        private readonly List<string> Files = new List<string>();

        public BootloaderTests()
        {
            // Every status line published while this test runs lands in Log; without the matching
            // removal in Dispose, the handler would outlive the test.
            Notifier.StatusUpdated += OnStatus;
        }

        public override void Dispose()
        {
            // Detached before the files are deleted and the base is disposed, so no further lines
            // reach a disposed test.
            Notifier.StatusUpdated -= OnStatus;
            foreach (var file in Files) File.Delete(file);
            base.Dispose();
        }

        private void OnStatus(object sender, StatusEventArgs e) => Log.Add(e.Text);

        /// <summary>
        /// The connection string as the window builds it for the device.
        /// </summary>
        private static string Connection(ProgrammingDevice device, Preset preset, string controllerIndex = "0")
        {
            string connection = device == ProgrammingDevice.PCAN ? "handle=81"
                : device == ProgrammingDevice.EcbUdp ? "ip=127.0.0.1"
                : $"target={device}; ip=127.0.0.1; controllerIndex={controllerIndex}";
            return connection + $"; clock=40000000; fd={preset.CommunicationSettings.Fd}; brs={preset.CommunicationSettings.Brs}";
        }

        private void Update(Presets name, ProgrammingDevice device, byte[] image, bool verifyOnly = false, string controllerIndex = "0")
        {
            var preset = new Preset(name);
            var settings = preset.CommunicationSettings;
            // The preset's bootloader type alone decides both the bootloader class and, on the
            // next line, the image format, so a preset with the wrong type fails on format checks
            // before anything is sent.
            IBootloader bootloader = settings.Type == BootloaderType.MSBoot ? new MsBoot() : (IBootloader)new FdCanStandardBootloader(verifyOnly, preset.StartCustomBootloader);
            var format = settings.Type == BootloaderType.MSBoot ? FlashImageFormat.BootImg : FlashImageFormat.TinyImg;
            // Nominal and data bit rates come from the preset's indexes; GetBitrateFromIndex takes
            // true for the nominal table and false for the data table.
            bootloader.Start(device, preset.Identifier, preset.ModuleId, Connection(device, preset, controllerIndex),
                BitrateTools.GetBitrateFromIndex(true, settings.IndexNominal), BitrateTools.GetBitrateFromIndex(false, settings.IndexData),
                new FlashImage("image", format, preset.StartAddress, image));
        }

        [Fact]
        public void CmmMmModulesAreUpdatedThroughTheGateway()
        {
            var image = TestData.TinyImg("MCMM", "V2.3 HW1p00 2026-12-14 10:00:00");
            var file = Path.GetTempFileName();
            Files.Add(file);
            File.WriteAllBytes(file, image);

            // The CMM/MM path takes an address, a 0 and a file path instead of a FlashImage, which
            // is why the image is written to a temporary file first.
            new FdCanStandardBootloader(false, false).Start_CmmMm("127.0.0.1", 0, file);

            // Five modules answer through the gateway, and each must then hold the image at
            // 0x08040000.
            Assert.Contains("5 node(s) detected.", Log);
            Assert.Contains("Application version (V2.3) successfully verified for all nodes.", Log);
            foreach (var module in Simulator.Modules)
                Assert.Equal(image, module.Bootloader.Read(0x08040000, image.Length));
        }

        [Fact]
        public void FdCanNodeIsUpdatedOverPcan()
        {
            // The third argument is the image length; 2048 is a multiple of 32, which
            // ImagesAndSettingsAreCheckedBeforeTheUpdate shows TINYIMG requires.
            var image = TestData.TinyImg("CELL", "V1.7 HW2p01 2026-12-14 10:00:00", 2048);

            Update(Presets.CellSim, ProgrammingDevice.PCAN, image);

            Assert.Contains("Application version (V1.7) successfully verified for all nodes.", Log);
            Assert.Equal(image, Simulator.BootloaderNodes[Presets.CellSim].Bootloader.Read(0x08020000, image.Length));
        }

        [Fact]
        public void FdCanNodeIsUpdatedOverMesSyAndOnEveryListedGateway()
        {
            var image = TestData.TinyImg("CHRG", "V3.1 HW1p00 2026-12-14 10:00:00");

            Update(Presets.CellCycle, ProgrammingDevice.MesSy2FD, image);
            Assert.Contains("Application version (V3.1) successfully verified for all nodes.", Log);

            // Cleared so that the counts below include only the run over both gateways.
            Log.Clear();
            var preset = new Preset(Presets.CellCycle);
            new FdCanStandardBootloader(false, false).Start(ProgrammingDevice.CANny_EcbTcp, preset.Identifier, preset.ModuleId,
                "target=CANny_EcbTcp; ip=127.0.0.1,127.0.0.1; controllerIndex=0,1; clock=40000000; fd=True; brs=True",
                BitrateTools.GetBitrateFromIndex(true, 7), BitrateTools.GetBitrateFromIndex(false, 4), new FlashImage("image", FlashImageFormat.TinyImg, preset.StartAddress, image));
            Assert.Equal(2, Log.Count(line => line == "---- 127.0.0.1/1 ----"));
            Assert.Equal(4, Log.Count(line => line == "Operation completed."));
        }

        [Fact]
        public void CustomBootloaderIsWrittenAndStartedOverTheEcb()
        {
            var image = TestData.TinyImg("MSF4", "V1.20 MSBoot 2026-12-14 10:00:00", 512);

            // With the preset's StartCustomBootloader set, the image is written to 0x08080000, and
            // the version check is skipped and reported as such.
            Update(Presets.MSBootUpdate, ProgrammingDevice.EcbUdp, image);

            Assert.Contains("Start custom bootloader (0x08080000)...", Log);
            Assert.Contains("Application version not verified (custom bootloader used).", Log);
            Assert.Equal(image, Simulator.BootloaderNodes[Presets.MSBootUpdate].Bootloader.Read(0x08080000, image.Length));
        }

        [Fact]
        public void VerifyOnlyComparesTheVersionsWithoutWriting()
        {
            // When the versions match, verify-only reports success without the "Clear EEPROM..."
            // step, so nothing is erased.
            Update(Presets.HvDcDc, ProgrammingDevice.PCAN, TestData.TinyImg("HVDC", "V1.0 HW1p00 2026-12-14 10:00:00"), verifyOnly: true);
            Assert.Contains("Application version (V1.0) successfully verified for all nodes.", Log);
            Assert.DoesNotContain("Clear EEPROM...", Log);

            // A V1.1 image against a node still holding V1.0 throws, and the log names both
            // versions for the failing node.
            var error = Assert.ThrowsAny<Exception>(() => Update(Presets.HvDcDc, ProgrammingDevice.PCAN, TestData.TinyImg("HVDC", "V1.1 HW1p00 2026-12-14 10:00:00"), verifyOnly: true));
            Assert.Equal("Failed to verify application version for 1 node.", error.Message);
            Assert.Contains(Log, line => line.Contains("(read V1.0, expected V1.1)"));
        }

        [Theory]
        [InlineData(ProgrammingDevice.PCAN)]
        [InlineData(ProgrammingDevice.CANny_EcbTcp)]
        [InlineData(ProgrammingDevice.EcbUdp)]
        public void MsBootNodeIsUpdated(ProgrammingDevice device)
        {
            // 2500 / 4 * 4 rounds down to a multiple of 4 (625 * 4 = 2500 here); multiplying by 13
            // and truncating to a byte gives a pattern that repeats only every 256 bytes, so a
            // misplaced block would show up in the read-back.
            var payload = Enumerable.Range(0, 2500 / 4 * 4).Select(i => (byte)(i * 13)).ToArray();

            Update(Presets.CurrentSourceHv, device, TestData.BootImg("hvcs", 0x08004000, payload));

            Assert.Contains("1 node(s) detected.", Log);
            Assert.Contains("Set options (0x5A)...", Log);
            // The payload is expected to take exactly three blocks, and the node's jump address
            // must be the image start.
            Assert.Contains("Write and verify block 3/3.", Log);
            Assert.Equal("Operation completed.", Log.Last());
            Assert.Equal(payload, Simulator.MsBoot.Read(0x08004000, payload.Length));
            Assert.Equal(0x08004000u, Simulator.MsBoot.JumpAddress);
        }

        [Fact]
        public void ImageIsTakenFromAWadLump()
        {
            var image = TestData.TinyImg("BUCK", "V4.2 HW1p00 2026-12-14 10:00:00");
            var file = Path.GetTempFileName();
            Files.Add(file);
            // The README lump comes first, so ExtractLump must find BUCK by name rather than take
            // the first lump.
            File.WriteAllBytes(file, TestData.Wad(("README", new byte[] { 1 }), ("BUCK", image)));

            // Only the extracted BUCK bytes reach Update, so the success line proves the right
            // lump was chosen.
            Update(Presets.SenseBuck, ProgrammingDevice.PCAN, Wad.ExtractLump(file, "BUCK"));

            Assert.Contains("Application version (V4.2) successfully verified for all nodes.", Log);
        }

        [Fact]
        public void ImagesAndSettingsAreCheckedBeforeTheUpdate()
        {
            // Each image fault is rejected before any transfer: a module ID other than the
            // preset's, and a TINYIMG length of 1000, which is not a multiple of 32.
            Assert.Equal("Module IDs not equal (expected: 'CELL', read from file: 'BUCK').",
                Assert.ThrowsAny<Exception>(() => Update(Presets.CellSim, ProgrammingDevice.PCAN, TestData.TinyImg("BUCK", "V1.0 a b"))).Message);
            Assert.Equal("TINYIMG length must be a multiple of 32.",
                Assert.ThrowsAny<Exception>(() => Update(Presets.CellSim, ProgrammingDevice.PCAN, TestData.TinyImg("CELL", "V1.0 a b", 1000))).Message);

            // The BOOTIMG start address 0x08010000 differs from the preset's 0x08004000; XOR with
            // 0xFF then flips every bit of byte 30 of a valid image, which breaks its CRC32.
            Assert.Equal("Unexpected BOOTIMG start address (0x08010000).",
                Assert.ThrowsAny<Exception>(() => Update(Presets.CurrentSourceHv, ProgrammingDevice.PCAN, TestData.BootImg("hvcs", 0x08010000, new byte[64]))).Message);
            var bootImg = TestData.BootImg("hvcs", 0x08004000, new byte[64]);
            bootImg[30] ^= 0xFF;
            Assert.StartsWith("CRC32 error", Assert.ThrowsAny<Exception>(() => Update(Presets.CurrentSourceHv, ProgrammingDevice.PCAN, bootImg)).Message);

            var preset = new Preset(Presets.CellSim);
            var image = new FlashImage("image", FlashImageFormat.TinyImg, preset.StartAddress, TestData.TinyImg("CELL", "V1.0 a b"));
            var timing = BitrateTools.GetBitrateFromIndex(true, 7);
            // Connection settings are checked too: BRS without FD is refused, and EcbUdp refuses
            // FD.
            Assert.Equal("FD mode must be activated in order to enable BRS.",
                Assert.ThrowsAny<Exception>(() => new FdCanStandardBootloader(false, false).Start(ProgrammingDevice.PCAN, preset.Identifier, "CELL", "handle=81; clock=40000000; fd=False; brs=True", timing, timing, image)).Message);
            Assert.Equal("FD mode not supported.",
                Assert.ThrowsAny<Exception>(() => new FdCanStandardBootloader(false, false).Start(ProgrammingDevice.EcbUdp, preset.Identifier, "CELL", "ip=127.0.0.1; clock=40000000; fd=True; brs=False", timing, timing, image)).Message);
        }

        [Fact]
        public void NoNodesAreDetectedAtAnotherBitRate()
        {
            var preset = new Preset(Presets.CellSim);
            var image = new FlashImage("image", FlashImageFormat.TinyImg, preset.StartAddress, TestData.TinyImg("CELL", "V1.0 a b"));

            // Nominal index 5 differs from the rate the simulated node runs at, so nothing answers
            // the scan and Start throws.
            var error = Assert.ThrowsAny<Exception>(() => new FdCanStandardBootloader(false, false).Start(ProgrammingDevice.PCAN, preset.Identifier, "CELL",
                "handle=81; clock=40000000; fd=True; brs=True", BitrateTools.GetBitrateFromIndex(true, 5), BitrateTools.GetBitrateFromIndex(false, 4), image));

            Assert.Equal("No nodes detected.", error.Message);
        }

        [Fact]
        public void EveryPresetLoadsByNameWithAType()
        {
            // Covers every member of Presets, so a new preset without a usable type or a
            // four-character module ID fails here.
            foreach (var name in Enum.GetNames(typeof(Presets)))
            {
                // As the window applies "preset=" and reads the type back from its text box.
                Assert.True(Enum.TryParse(name, out Presets value));
                var preset = new Preset(value);
                Assert.True(Enum.TryParse(preset.CommunicationSettings.Type.ToString(), out BootloaderType _));
                Assert.Equal(4, preset.ModuleId.Length);
            }
        }

        [Fact]
        public void PresetRoundTripsThroughXml()
        {
            var file = Path.GetTempFileName();
            Files.Add(file);

            // The file written by SerializeToFile must give back the same module ID, start
            // address, type, device and transmit identifier when read.
            XmlSerializer<Preset>.SerializeToFile(new Preset(Presets.CurrentSourceLaser), file);
            var read = XmlSerializer<Preset>.DeserializeFromFile(file);

            Assert.Equal("lrcs", read.ModuleId);
            Assert.Equal(0x08004000u, read.StartAddress);
            Assert.Equal(BootloaderType.MSBoot, read.CommunicationSettings.Type);
            Assert.Equal(ProgrammingDevice.CANny_EcbTcp, read.CommunicationSettings.Device);
            Assert.Equal(0x7E0u, read.Identifier.TxId);
        }

        [Fact]
        public void PcanHandlesAreListedFromTheSimulator()
        {
            // The simulator lists a single channel, and the formatted name shows handle 0x51 (81
            // decimal), the handle that Connection uses for PCAN.
            var channels = PcanTools.GetAvailablePlugAndPlayDevices();

            Assert.Equal("PCAN_USB:FD --> channel=1, handle=0x51 (dec 81)", PcanTools.FormatChannelName(Assert.Single(channels)));
        }
    }
}
