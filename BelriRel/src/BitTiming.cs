/*
 * Holds the four timing values of one CAN bit rate; logging divides the device clock by Prescaler
 * and by one plus both time segments to report bitrate and sample point.
 */
namespace BelriRel
{
    public class BitTiming
    {
        public int Prescaler;
        public int TimeSegment1;
        public int TimeSegment2;
        public int SynchronizationJumpWidth;

        public BitTiming(int prescaler, int timeSegment1, int timeSegment2, int synchronizationJumpWidth)
        {
            Prescaler               = prescaler;
            TimeSegment1            = timeSegment1;
            TimeSegment2            = timeSegment2;
            SynchronizationJumpWidth= synchronizationJumpWidth;
        }
    }
}
