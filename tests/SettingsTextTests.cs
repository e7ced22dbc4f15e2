/*
 * Checks the text form of three settings groups. Each Serialize output must Deserialize to the
 * same values with Result true. A text with a missing, renamed or unreadable key must give Result
 * false, with every field set back to its default, not only the broken one.
 */
using System;
using RENDANOR.CMMxCH.Shared.Base;
using Xunit;

namespace RENDANOR.Tests
{
    public class SettingsTextTests
    {
        [Fact]
        public void CanConfigurationTextRoundTripsAndFallsBackToDefaults()
        {
            var written = new CanConfigurationEnum { TxFrameFormat = TxFrameFormat.FdWithBrs, NominalBaudrate = NominalBaudrate.kBitPerSecond500, DataBaudrate = DataBaudrate.kBitPerSecond2000 };
            // Serialize followed by Deserialize must return all three enum values unchanged.
            var read = CanConfigurationEnum.Deserialize(CanConfigurationEnum.Serialize(written));

            Assert.True(read.Result);
            Assert.Equal(TxFrameFormat.FdWithBrs, read.TxFrameFormat);
            Assert.Equal(NominalBaudrate.kBitPerSecond500, read.NominalBaudrate);
            Assert.Equal(DataBaudrate.kBitPerSecond2000, read.DataBaudrate);

            // The dataBaudrate key is missing, so all three fields fall back to the defaults
            // (FdNoBrs, 1000 and 4000 kbit/s), even the two that were given.
            var fallback = CanConfigurationEnum.Deserialize("txFrameFormat=FdWithBrs; nominalBaudrate=kBitPerSecond500");
            Assert.False(fallback.Result);
            Assert.Equal(TxFrameFormat.FdNoBrs, fallback.TxFrameFormat);
            Assert.Equal(NominalBaudrate.kBitPerSecond1000, fallback.NominalBaudrate);
            Assert.Equal(DataBaudrate.kBitPerSecond4000, fallback.DataBaudrate);
        }

        [Fact]
        public void CalibrationTextRoundTripsAndFallsBackToIdentity()
        {
            // The date, range count, gains and offsets all go through the text form and must come
            // back unchanged.
            var written = new CalibrationDataGrid { Year = 2026, Month = 12, Day = 14, NumberRanges = 3, Gain0 = 1.5f, Gain5 = 0.25f, Offset2 = -0.125f };
            var read = CalibrationDataGrid.Deserialize(CalibrationDataGrid.Serialize(written));

            Assert.True(read.Result);
            Assert.Equal(2026, read.Year);
            Assert.Equal(12, read.Month);
            Assert.Equal(3, read.NumberRanges);
            Assert.Equal(1.5f, read.Gain0);
            Assert.Equal(0.25f, read.Gain5);
            Assert.Equal(-0.125f, read.Offset2);

            // Renaming the gain3 key breaks one key, so the whole grid falls back to the identity:
            // five ranges, gains of 1 and offsets of 0.
            var fallback = CalibrationDataGrid.Deserialize(CalibrationDataGrid.Serialize(written).Replace("gain3", "gainX"));
            Assert.False(fallback.Result);
            Assert.Equal(5, fallback.NumberRanges);
            Assert.Equal(1.0f, fallback.Gain0);
            Assert.Equal(0.0f, fallback.Offset2);
        }

        [Fact]
        public void IsoTpTextRoundTripsAndFallsBackToDefaults()
        {
            // Ids are held as text, and the remote id is given here in decimal.
            var written = new IsoTpConfigurationGrid { LocalIdIsExtended = true, LocalId = "0x18DA10F1", RemoteId = "451", CyclicLegacyEnabled = true, CylicLegacyId = "0x7" };
            var text = IsoTpConfigurationGrid.Serialize(written);
            var read = IsoTpConfigurationGrid.Deserialize(text);

            Assert.True(read.Result);
            Assert.True(read.LocalIdIsExtended);
            Assert.Equal("0x18DA10F1", read.LocalId);
            // After the round trip, a decimal id comes back as upper-case hex with a 0x prefix:
            // 451 is 0x1C3.
            Assert.Equal("0x1C3", read.RemoteId);
            Assert.True(read.CyclicLegacyEnabled);
            // A flag that was never set reads back as false.
            Assert.False(read.CyclicLegacyIdIsExtended);

            // Convert parses the id text into a number and turns a true flag into 1.
            var converted = IsoTpConfigurationGrid.Convert(read);
            Assert.Equal(0x18DA10F1u, converted.LocalId);
            Assert.Equal(1, converted.LocalIdIsExtended);

            // An id that is not a number still deserializes as text; only Convert fails, with
            // FormatException.
            var unparsed = IsoTpConfigurationGrid.Deserialize(IsoTpConfigurationGrid.Serialize(new IsoTpConfigurationGrid { LocalId = "0x1C3", RemoteId = "12g", CylicLegacyId = "7" }));
            Assert.Equal("12g", unparsed.RemoteId);
            Assert.Throws<FormatException>(() => IsoTpConfigurationGrid.Convert(unparsed));

            // An unreadable boolean makes Result false and resets every field, so the extended
            // flag becomes false and LocalId becomes a default 0x text.
            var fallback = IsoTpConfigurationGrid.Deserialize(text.Replace("remoteIdIsExtended=False", "remoteIdIsExtended=maybe"));
            Assert.False(fallback.Result);
            Assert.False(fallback.LocalIdIsExtended);
            Assert.StartsWith("0x", fallback.LocalId);
        }
    }
}
