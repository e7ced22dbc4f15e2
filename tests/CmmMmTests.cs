/*
 * Exercises the native pack and unpack functions through CmmMm. Each set-command payload is packed
 * into a buffer sized by its SizeOf constant, then unpacked into a fresh struct that must compare
 * equal. Response payloads are unpacked from literal byte arrays and checked field by field. Every
 * unpack status goes through CheckUnpackStatus, which throws a SerializationException when the
 * status is nonzero, so a failed unpack fails the test. Undersized buffers must give a nonzero
 * status for both packing and unpacking.
 */
using System.Runtime.Serialization;
using RENDANOR.CMMxCH.Shared.Base;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// The native pack/unpack functions of cmm_mm.dll, in the byte layout of native/cmm_mm.h.
    /// </summary>
    public class CmmMmTests
    {
        [Fact]
        public void SetCommandPayloadsRoundTrip()
        {
            // Both the first pair (Gain0/Offset0) and pair 5 are set, so the round trip covers the
            // start and the far end of the gain/offset block.
            var calibration = new Calibration { Year = 2026, Month = 12, Day = 14, NumberRanges = 5, Gain0 = 1.25f, Offset0 = -0.5f, Gain5 = 3f, Offset5 = 0.125f };
            var buffer = new byte[CmmMm.SizeOfCalibration];
            // Pack returns 0 on success; a nonzero return means the buffer was refused.
            Assert.Equal(0, CmmMm.CalibrationPack(buffer, ref calibration, buffer.Length));
            // Only the first nine bytes are pinned. The year is stored as two bytes, high byte
            // first, followed by one byte each for month, day and NumberRanges. Gain0 follows as a
            // big-endian IEEE 754 single, and 1.25f is 0x3FA00000.
            Assert.Equal(new byte[] { 0x07, 0xEA, 12, 14, 5, 0x3F, 0xA0, 0, 0 }, buffer[..9]);
            var calibrationRead = new Calibration();
            CmmMm.CheckUnpackStatus(CmmMm.CalibrationUnpack(ref calibrationRead, buffer, buffer.Length));
            // The struct equality compares every field, so any field lost or misplaced in the
            // layout fails here.
            Assert.Equal(calibration, calibrationRead);

            // The value 0.01f is not exact in binary, so equality also shows the float bytes come
            // back unchanged with no rounding.
            var channel = new ChannelConfiguration { OnOffDefaultValue = 1, MeasuredValuesInterval = 0.01f };
            buffer = new byte[CmmMm.SizeOfChannelConfiguration];
            CmmMm.ChannelConfigurationPack(buffer, ref channel, buffer.Length);
            var channelRead = new ChannelConfiguration();
            CmmMm.CheckUnpackStatus(CmmMm.ChannelConfigurationUnpack(ref channelRead, buffer, buffer.Length));
            Assert.Equal(channel, channelRead);

            var can = new CanConfiguration { TxFrameFormat = 1, NominalBaudrate = 2, DataBaudrate = 3 };
            buffer = new byte[CmmMm.SizeOfCanConfiguration];
            CmmMm.CanConfigurationPack(buffer, ref can, buffer.Length);
            // The CAN payload is exactly three single bytes in the order TxFrameFormat,
            // NominalBaudrate, DataBaudrate.
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer);
            var canRead = new CanConfiguration();
            CmmMm.CheckUnpackStatus(CmmMm.CanConfigurationUnpack(ref canRead, buffer, buffer.Length));
            Assert.Equal(can, canRead);

            // LocalId needs 29 bits, so the round trip only passes if the id fields are wider than
            // 16 bits.
            var isoTp = new IsoTpConfiguration { LocalId = 0x18DA10F1, LocalIdIsExtended = 1, RemoteId = 0x7E8, CyclicLegacyId = 0x123, CyclicLegacyEnabled = 1 };
            buffer = new byte[CmmMm.SizeOfIsoTpConfiguration];
            CmmMm.IsoTpConfigurationPack(buffer, ref isoTp, buffer.Length);
            var isoTpRead = new IsoTpConfiguration();
            CmmMm.CheckUnpackStatus(CmmMm.IsoTpConfigurationUnpack(ref isoTpRead, buffer, buffer.Length));
            Assert.Equal(isoTp, isoTpRead);
        }

        [Fact]
        public void ResponsePayloadsUnpack()
        {
            var measured = new MeasuredValues();
            // Current is 0x3FC00000 (1.5f) and VoltageDrop is 0xBF000000 (-0.5f), both big-endian.
            // Range and OnOff are single bytes after them, and the last two bytes are zero.
            CmmMm.CheckUnpackStatus(CmmMm.MeasuredValuesUnpack(ref measured, new byte[] { 0x3F, 0xC0, 0, 0, 0xBF, 0x00, 0, 0, 3, 1, 0, 0 }, CmmMm.SizeOfMeasuredValues));
            Assert.Equal(1.5f, measured.Current);
            Assert.Equal(-0.5f, measured.VoltageDrop);
            Assert.Equal(3, measured.Range);
            Assert.Equal(1, measured.OnOff);

            var minAverageMax = new MinAverageMax();
            // Bytes 16–19 are 0x00003039, which is 12345, so NumberSamples is a big-endian 32-bit
            // value. The zero floats and the byte before RangeMax belong to fields not asserted
            // here.
            var data = new byte[] { 0xBF, 0x80, 0, 0, 0, 0, 0, 0, 0x3F, 0x80, 0, 0, 0x40, 0, 0, 0, 0, 0, 0x30, 0x39, 1, 4, 0, 0 };
            CmmMm.CheckUnpackStatus(CmmMm.MinMaxAverageUnpack(ref minAverageMax, data, CmmMm.SizeOfMinMaxAverage));
            Assert.Equal(-1f, minAverageMax.CurrentMin);
            Assert.Equal(1f, minAverageMax.CurrentMax);
            Assert.Equal(2f, minAverageMax.VoltageDropMax);
            Assert.Equal(12345u, minAverageMax.NumberSamples);
            Assert.Equal(4, minAverageMax.RangeMax);

            var status = new Status();
            // The byte order is HardwareType, then FirmwareRevision 0x0102 high byte first, then
            // the 32-bit CompileTimestamp, then WarningRegister as 00 10, which gives 0x10.
            CmmMm.CheckUnpackStatus(CmmMm.VersionUnpack(ref status, new byte[] { 2, 0x01, 0x02, 0x65, 0x00, 0x00, 0x00, 0x00, 0x10, 0, 0, 0 }, CmmMm.SizeOfVersion));
            Assert.Equal(2, status.HardwareType);
            Assert.Equal(0x0102, status.FirmwareRevision);
            Assert.Equal(0x65000000u, status.CompileTimestamp);
            Assert.Equal(0x10, status.WarningRegister);
            // ToString lists the names of the set warning bits, so 0x10 must show up as this name.
            Assert.Contains("DisabledCalibration", status.ToString());
        }

        [Fact]
        public void AShortBufferFailsThroughCheckUnpackStatus()
        {
            var channel = new ChannelConfiguration();
            // A 4-byte buffer is shorter than the channel configuration, which holds at least a
            // byte and a float. The unpack therefore reports a nonzero status.
            var status = CmmMm.ChannelConfigurationUnpack(ref channel, new byte[4], 4);

            Assert.NotEqual(0, status);
            Assert.Throws<SerializationException>(() => CmmMm.CheckUnpackStatus(status));

            var calibration = new Calibration();
            // Packing is checked against the given length as well: a 10-byte buffer is refused for
            // a calibration payload.
            Assert.NotEqual(0, CmmMm.CalibrationPack(new byte[10], ref calibration, 10));
        }
    }
}
