// Part of the device simulator, a stand-in for RENDANOR hardware: the simulated CAN bus.
using System.Collections.Generic;

namespace DeviceSimulator
{
    /// <summary>
    /// Bit rates a node runs at; data is used only by CAN FD frames with bit rate switching.
    /// </summary>
    public record BusSetup(int Nominal, int Data, bool Fd);

    public class CanFrame
    {
        public uint Id;
        public bool Extended;
        public bool Fd;
        public bool Brs;
        public bool Rtr;
        public byte[] Data = new byte[0];
        public uint Timestamp;

        public CanFrame Copy() => (CanFrame)MemberwiseClone();
    }

    public interface ICanNode
    {
        BusSetup Setup { get; }
        void Receive(CanFrame frame);
    }

    /// <summary>
    /// Delivers a frame to every other node that can decode it: same nominal bit rate, the same
    /// data bit rate when the frame switches bit rate, and FD support for FD frames.
    /// </summary>
    public class CanBus
    {
        private readonly List<ICanNode> Nodes = new List<ICanNode>();

        public void Attach(ICanNode node) => Nodes.Add(node);

        public void Send(ICanNode sender, CanFrame frame)
        {
            foreach (var node in Nodes.ToArray())
                if (node != sender && CanDecode(sender.Setup, node.Setup, frame))
                    node.Receive(frame.Copy());
        }

        private static bool CanDecode(BusSetup sender, BusSetup receiver, CanFrame frame)
        {
            if (sender == null || receiver == null || sender.Nominal != receiver.Nominal) return false;
            if (frame.Fd && (!sender.Fd || !receiver.Fd)) return false;
            return !frame.Brs || sender.Data == receiver.Data;
        }
    }
}
