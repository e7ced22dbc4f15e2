/*
 * Common entry point for bootloader protocols; MsBoot implements Start as one complete update
 * session over the given device.
 */
namespace BelriRel
{
    public interface IBootloader
    {
        void Start(ProgrammingDevice device,
                   Identifier identifier,
                   string moduleId,
                   string connection,
                   BitTiming nominalTiming,
                   BitTiming dataTiming,
                   FlashImage flashImage);
    }
}
