// Part of the device simulator, a stand-in for RENDANOR hardware: one CAN controller of the
// gateway firmware, with its bit rate, transceiver, acceptance filter and RX FIFO.
using System.Collections.Generic;

namespace DeviceSimulator
{
    public class CanChannel : ICanNode
    {
        public const int FifoSize = 1024;

        public readonly CanBus Bus;
        public BusSetup Configured = new BusSetup(1000000, 4000000, true);
        public bool Transceiver;
        public byte Termination;
        public readonly Queue<CanFrame> RxFifo = new Queue<CanFrame>();
        public int Overflow;
        public bool FifoOverflowed;

        // Acceptance filter: (id, mask) pairs and single identifiers, for extended and standard
        // frames. With no entries every frame is accepted.
        public readonly List<(uint Id, uint Mask, bool Extended)> Masks = new List<(uint, uint, bool)>();
        public readonly List<(uint Id, bool Extended)> Ids = new List<(uint, bool)>();

        /// <summary>
        /// Frames offered to the firmware before the FIFO; a handler that returns true consumes
        /// the frame (message packer, counters, repeaters).
        /// </summary>
        public System.Func<CanFrame, bool> Intercept;

        private readonly System.Diagnostics.Stopwatch Clock;

        public CanChannel(CanBus bus, System.Diagnostics.Stopwatch clock)
        {
            Bus = bus;
            Clock = clock;
            bus.Attach(this);
        }

        public BusSetup Setup => Transceiver ? Configured : null;

        public void Send(CanFrame frame) => Bus.Send(this, frame);

        public void Receive(CanFrame frame)
        {
            frame.Timestamp = (uint)(Clock.ElapsedTicks * 1000000 / System.Diagnostics.Stopwatch.Frequency);
            if (Intercept != null && Intercept(frame)) return;
            if (!Accepts(frame)) return;
            if (RxFifo.Count >= FifoSize)
            {
                if (Overflow < 255) Overflow++;
                FifoOverflowed = true;
                return;
            }
            RxFifo.Enqueue(frame);
        }

        public void ClearFilter()
        {
            Masks.Clear();
            Ids.Clear();
        }

        private bool Accepts(CanFrame frame)
        {
            if (Masks.Count == 0 && Ids.Count == 0) return true;
            foreach (var m in Masks)
                if (m.Extended == frame.Extended && (frame.Id & m.Mask) == (m.Id & m.Mask)) return true;
            foreach (var i in Ids)
                if (i.Extended == frame.Extended && i.Id == frame.Id) return true;
            return false;
        }
    }
}
