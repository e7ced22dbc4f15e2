/*
 * Holds a CPU load reading in one of two layouts, marked by Legacy. The (int, int, decimal)
 * constructor sets Legacy and fills Counter, Percent and MainLoopDuration_s. The (decimal,
 * decimal, uint) constructor clears Legacy and fills both durations and SystemClock_Hz. Fields
 * outside the chosen layout stay zero.
 */
namespace RENDANOR.StdCmdSet.Shared.Base
{
    public class CpuLoad
    {
        public bool Legacy;
        public int Counter;
        public int Percent;
        public decimal MainLoopDuration_s;
        public decimal TickHandlerDuration_s;
        public uint SystemClock_Hz;

        public CpuLoad()
        {
        }

        public CpuLoad(int counter, int percent, decimal mainLoopDuration_s)
        {
            this.Legacy = true;
            this.Counter = counter;
            this.Percent = percent;
            this.MainLoopDuration_s = mainLoopDuration_s;
        }

        public CpuLoad(decimal mainLoopDuration_s, decimal tickHandlerDuration_s, uint systemClock_Hz)
        {
            this.Legacy = false;
            this.MainLoopDuration_s = mainLoopDuration_s;
            this.TickHandlerDuration_s = tickHandlerDuration_s;
            this.SystemClock_Hz = systemClock_Hz;
        }
    }
}
