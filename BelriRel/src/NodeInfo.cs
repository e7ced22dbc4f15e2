/*
 * Data kept about one responding device; BuildDictionaryFromNodes keeps only Id and IsExtendedId,
 * which the receive loop uses to match one reply per node and check its frame format.
 */
namespace BelriRel
{
    public class NodeInfo
    {
        public bool IsExtendedId;
        public uint Id;
        public int FirmwareVersionMajor;
        public int FirmwareVersionMinor;
        public uint FlashOffset;
        public bool Bootloader;

        public NodeInfo(bool isExtendedId, uint id, int majorVersionNumber, int minorVersionNumber, uint flashOffset, bool bootloader)
        {
            IsExtendedId         = isExtendedId;
            Id                   = id;
            FirmwareVersionMajor = majorVersionNumber;
            FirmwareVersionMinor = minorVersionNumber;
            FlashOffset          = flashOffset;
            Bootloader           = bootloader;
        }
    }
}
