/*
 * Loaded image: its Format selects which header CheckModuleId parses from Data, and File, the Data
 * length and StartAddress appear in the log.
 */
namespace BelriRel
{
    public class FlashImage
    {
        public string File;
        public FlashImageFormat Format;
        public uint StartAddress;
        public byte[] Data;

        public FlashImage(string file, FlashImageFormat format, uint startAddress, byte[] data)
        {
            File         = file;
            Format       = format;
            StartAddress = startAddress;
            Data         = data;
        }
    }
}
