// Part of the device simulator, a stand-in for RENDANOR hardware: one CAN controller of the
// gateway firmware, with its bit rate, transceiver, acceptance filter and RX FIFO.
using System.Collections.Generic;

namespace DeviceSimulator
{
    public class CanChannel : ICanNode
    {
        public const int FifoSize = 1024;

        public readonly CanBus Bus;
        public BusSetup Configured;
        public bool Transceiver;
        public byte Termination;
        public readonly Queue<CanFrame> RxFifo = new Queue<CanFrame>();
        public int Overflow;
        public bool FifoOverflowed;

        // Acceptance filter: (id, mask) pairs or (minimum, maximum) ranges, and single
        // identifiers, for extended and standard frames. With no entries every frame is accepted
        // unless unknown identifiers are rejected; an open channel accepts every frame.
        public readonly List<(uint First, uint Second, bool Extended, bool Range)> Masks = new List<(uint, uint, bool, bool)>();
        public readonly List<(uint Id, bool Extended)> Ids = new List<(uint, bool)>();
        public bool RejectUnknown, Open;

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
            PowerUp();
        }

        /// <summary>
        /// The setup at power-up: 1 and 4 MBit/s, transceiver off, no termination, an empty FIFO
        /// and no filter.
        /// </summary>
        public void PowerUp()
        {
            Configured = new BusSetup(1000000, 4000000, true);
            Transceiver = false;
            Termination = 0;
            RxFifo.Clear();
            Overflow = 0;
            FifoOverflowed = false;
            ClearFilter();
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
            RejectUnknown = Open = false;
        }

        private bool Accepts(CanFrame frame)
        {
            if (Open || (Masks.Count == 0 && Ids.Count == 0)) return Open || !RejectUnknown;
            foreach (var m in Masks)
                if (m.Extended == frame.Extended && (m.Range ? frame.Id >= m.First && frame.Id <= m.Second : (frame.Id & m.Second) == (m.First & m.Second))) return true;
            foreach (var i in Ids)
                if (i.Extended == frame.Extended && i.Id == frame.Id) return true;
            return false;
        }
    }
}
