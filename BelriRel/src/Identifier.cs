/*
 * Receive filter and transmit address for one target. ConfigureDevice applies RxGlobalEnable or
 * the min/max range with its ID type. BuildMessage addresses frames with TxId and TxIsExtendedId,
 * and the parameterless constructor lets XmlSerializer rebuild the object from a preset.
 */
namespace BelriRel
{
    public class Identifier
    {
        public bool RxGlobalEnable;      // if set all RX identifiers are accepted

        public bool RxRangeIsExtendedId; // common right-aligned extended attribute for min and max
        public uint RxRangeMinimumId;
        public uint RxRangeMaximumId;

        public bool TxIsExtendedId;
        public uint TxId;

        public Identifier()
        {
        }

        public Identifier(bool rxGlobalEnable, bool rxRangeIsExtendedId, uint rxRangeMinimumId, uint rxRangeMaximumId, bool txIsExtendedId, uint txId)
        {
            RxGlobalEnable      = rxGlobalEnable;
            RxRangeIsExtendedId = rxRangeIsExtendedId;
            RxRangeMinimumId    = rxRangeMinimumId;
            RxRangeMaximumId    = rxRangeMaximumId;
            TxIsExtendedId      = txIsExtendedId;
            TxId                = txId;
        }
    }
}
