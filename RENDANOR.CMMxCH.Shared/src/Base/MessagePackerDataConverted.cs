/*
 * Pairs one unpacked reading with its slot and counter. The struct is copied in by value, so later
 * changes to the caller's copy do not reach this object.
 */
namespace RENDANOR.CMMxCH.Shared.Base
{
    public class MessagePackerDataConverted
    {
        public int Slot;
        public MeasuredValues MeasuredValues;
        public int Counter;

        public MessagePackerDataConverted(int slot, MeasuredValues measuredValues, int counter)
        {
            this.Slot = slot;
            this.MeasuredValues = measuredValues;
            this.Counter = counter;
        }
    }
}
