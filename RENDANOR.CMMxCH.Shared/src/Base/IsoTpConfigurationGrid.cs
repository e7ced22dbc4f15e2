/*
 * Keeps ISO-TP settings in an editable form, with three CAN identifiers as text and four flags as
 * bools, and moves them between a "key=value; " string, this grid and the native
 * IsoTpConfiguration struct. Deserialize reads the string by key through KeyParser and falls back
 * to fixed defaults if any key is missing, while Serialize writes it back and turns identifiers it
 * can parse into upper-case hex. Convert to the struct parses the identifier text with TextParser
 * and throws FormatException on any bad one, and Convert from the struct formats each identifier
 * as "0x..." text. Deserialize sets Result, and both Convert methods leave it false.
 */
using RENDANOR.masp1.Shared;
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    /// <summary>
    /// Editable ISO-TP settings in which CAN identifiers are kept as text, such as "0x1C3".
    /// </summary>
    public class IsoTpConfigurationGrid
    {
        #region Private attributes

        /// <summary>
        /// All three defaults fit in 11 bits, matching the fallback in Deserialize, which sets
        /// every IsExtended flag to false.
        /// </summary>
        private const UInt32 LocalIdDefault = 0x1C3;
        private const UInt32 RemoteIdDefault = 0x7FF;
        private const UInt32 CyclicLegacyIdDefault = 0x1C0;

        #endregion


        #region Public attributes

        /// <summary>
        /// True only when the last Deserialize found every key.
        /// </summary>
        public bool Result;

        public bool LocalIdIsExtended { get; set; }
        /// <summary>
        /// Held as free text, so a bad value is caught only when Convert parses it and throws.
        /// </summary>
        public string LocalId { get; set; }
        public bool RemoteIdIsExtended { get; set; }
        public string RemoteId { get; set; }
        public bool CyclicLegacyEnabled { get; set; }
        public bool CyclicLegacyIdIsExtended { get; set; }
        /// <summary>
        /// Read and written under the key "cylicLegacyId". Changing that key in only one of
        /// Serialize and Deserialize breaks the round trip and sends every load to the defaults.
        /// </summary>
        public string CylicLegacyId { get; set; }

        #endregion


        #region Public methods

        /// <summary>
        /// Bools are written as "True" or "False", and KeyParser.ToBool must accept that form when
        /// Deserialize reads the text back.
        /// </summary>
        public static string Serialize(IsoTpConfigurationGrid isoTpConfigurationGrid)
        {
            UInt32 localId;
            // Identifier text that fails to parse is kept as it stands, so Convert reports it.
            string localIdText = TextParser.ToUint(isoTpConfigurationGrid.LocalId, out localId) ? string.Format("0x{0:X}", localId) : isoTpConfigurationGrid.LocalId;
            UInt32 remoteId;
            // The same rule as for the local identifier: text that parses is written again as hex,
            // and other text is written as it stands.
            string remoteIdText = TextParser.ToUint(isoTpConfigurationGrid.RemoteId, out remoteId) ? string.Format("0x{0:X}", remoteId) : isoTpConfigurationGrid.RemoteId;
            UInt32 cyclicLegacyId;
            string cyclicLegacyIdText = TextParser.ToUint(isoTpConfigurationGrid.CylicLegacyId, out cyclicLegacyId) ? string.Format("0x{0:X}", cyclicLegacyId) : isoTpConfigurationGrid.CylicLegacyId;
            // Identifiers are written again as hex, e.g. "0x1c3" comes out as "localId=0x1C3".
            return string.Format("localIdIsExtended={0}; localId={1}; remoteIdIsExtended={2}; remoteId={3}; cyclicLegacyEnabled={4}; cyclicLegacyIdIsExtended={5}; cylicLegacyId={6}", isoTpConfigurationGrid.LocalIdIsExtended, localIdText, isoTpConfigurationGrid.RemoteIdIsExtended, remoteIdText, isoTpConfigurationGrid.CyclicLegacyEnabled, isoTpConfigurationGrid.CyclicLegacyIdIsExtended, cyclicLegacyIdText);
        }


        /// <summary>
        /// Any missing key replaces all seven values with the defaults.
        /// </summary>
        public static IsoTpConfigurationGrid Deserialize(string data)
        {
            bool ok;
            bool localIdIsExtended;
            // ok is assigned by the first lookup and ANDed by each later one, so all seven keys
            // are still tried after one fails.
            ok = KeyParser.ToBool(data, "localIdIsExtended", out localIdIsExtended);
            String localId;
            // Identifiers are kept as raw text here and only parsed later by Serialize or Convert.
            ok &= KeyParser.ToString(data, "localId", out localId);
            bool remoteIdIsExtended;
            ok &= KeyParser.ToBool(data, "remoteIdIsExtended", out remoteIdIsExtended);
            String remoteId;
            ok &= KeyParser.ToString(data, "remoteId", out remoteId);
            bool cyclicLegacyEnabled;
            ok &= KeyParser.ToBool(data, "cyclicLegacyEnabled", out cyclicLegacyEnabled);
            bool cyclicLegacyIdIsExtended;
            ok &= KeyParser.ToBool(data, "cyclicLegacyIdIsExtended", out cyclicLegacyIdIsExtended);
            String cyclicLegacyId;
            // This key must match the "cylicLegacyId" key that Serialize writes.
            ok &= KeyParser.ToString(data, "cylicLegacyId", out cyclicLegacyId);
            IsoTpConfigurationGrid isoTpConfigurationGrid = new IsoTpConfigurationGrid();
            // Values parsed before a failure are dropped. For example, text with every key except
            // localId still gives RemoteId "0x7FF", even when its remoteId value was valid.
            if (ok)
            {
                isoTpConfigurationGrid.LocalIdIsExtended = localIdIsExtended;
                isoTpConfigurationGrid.LocalId = localId;
                isoTpConfigurationGrid.RemoteIdIsExtended = remoteIdIsExtended;
                isoTpConfigurationGrid.RemoteId = remoteId;
                isoTpConfigurationGrid.CyclicLegacyEnabled = cyclicLegacyEnabled;
                isoTpConfigurationGrid.CyclicLegacyIdIsExtended = cyclicLegacyIdIsExtended;
                isoTpConfigurationGrid.CylicLegacyId = cyclicLegacyId;
            }
            else
            {
                // Set default values
                isoTpConfigurationGrid.LocalIdIsExtended = false;
                // Defaults are kept in the same "0x..." text form that Serialize writes.
                isoTpConfigurationGrid.LocalId = string.Format("0x{0:X}", LocalIdDefault);
                isoTpConfigurationGrid.RemoteIdIsExtended = false;
                isoTpConfigurationGrid.RemoteId = string.Format("0x{0:X}", RemoteIdDefault);
                isoTpConfigurationGrid.CyclicLegacyEnabled = false;
                isoTpConfigurationGrid.CyclicLegacyIdIsExtended = false;
                isoTpConfigurationGrid.CylicLegacyId = string.Format("0x{0:X}", CyclicLegacyIdDefault);
            }
            // Set in both branches so callers can tell loaded values from defaults.
            isoTpConfigurationGrid.Result = ok;
            return isoTpConfigurationGrid;
        }


        /// <summary>
        /// Booleans become 1 or 0 bytes for the native struct.
        /// </summary>
        public static IsoTpConfiguration Convert(IsoTpConfigurationGrid isoTpConfigurationGrid)
        {
            UInt32 localId;
            UInt32 remoteId;
            UInt32 cyclicLegacyId;
            // The || stops at the first identifier that fails to parse, so later ones are not
            // tried. The compiler accepts the later use of all three values only because reaching
            // the return means all three calls succeeded.
            if (!TextParser.ToUint(isoTpConfigurationGrid.LocalId, out localId) || !TextParser.ToUint(isoTpConfigurationGrid.RemoteId, out remoteId) || !TextParser.ToUint(isoTpConfigurationGrid.CylicLegacyId, out cyclicLegacyId))
            {
                // The same message is used for all three identifiers, so it does not say which one
                // failed.
                throw new FormatException("Failed to parse ISOTP identifier.");
            }
            return new IsoTpConfiguration
            {
                LocalId = localId,
                LocalIdIsExtended = isoTpConfigurationGrid.LocalIdIsExtended ? (Byte)1 : (Byte)0,
                RemoteId = remoteId,
                RemoteIdIsExtended = isoTpConfigurationGrid.RemoteIdIsExtended ? (Byte)1 : (Byte)0,
                CyclicLegacyId = cyclicLegacyId,
                CyclicLegacyIdIsExtended = isoTpConfigurationGrid.CyclicLegacyIdIsExtended ? (Byte)1 : (Byte)0,
                CyclicLegacyEnabled = isoTpConfigurationGrid.CyclicLegacyEnabled ? (Byte)1 : (Byte)0
            };
        }


        /// <summary>
        /// Any nonzero flag byte is read back as true.
        /// </summary>
        public static IsoTpConfigurationGrid Convert(IsoTpConfiguration isoTpConfiguration)
        {
            // Flags are tested with > 0, so a stored 2 reads back as true, and Convert to the
            // struct then writes it as 1. An identifier 0x1C3 becomes the text "0x1C3", which
            // TextParser must accept on the next Convert.
            return new IsoTpConfigurationGrid
            {
                LocalId = string.Format("0x{0:X}", isoTpConfiguration.LocalId),
                LocalIdIsExtended = isoTpConfiguration.LocalIdIsExtended > 0,
                RemoteId = string.Format("0x{0:X}", isoTpConfiguration.RemoteId),
                RemoteIdIsExtended = isoTpConfiguration.RemoteIdIsExtended > 0,
                CylicLegacyId = string.Format("0x{0:X}", isoTpConfiguration.CyclicLegacyId),
                CyclicLegacyIdIsExtended = isoTpConfiguration.CyclicLegacyIdIsExtended > 0,
                CyclicLegacyEnabled = isoTpConfiguration.CyclicLegacyEnabled > 0
            };
        }

        #endregion
    }
}
