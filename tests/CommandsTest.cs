using System;
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.StdCmdSet.Shared.Communication;

namespace RENDANOR.Tests
{
    /// <summary>
    /// Command tests run over the gateway's TCP link or over the MesSy-II-FD target.
    /// </summary>
    public abstract class CommandsTest : SimulatorTest
    {
        protected const byte Uc = 1;
        protected ICommunication Comm;

        protected void Connect(string transport)
        {
            Comm = transport == "CANny" ? new CommunicationCANny() : (ICommunication)new CommunicationMesSy();
            Comm.Connect(transport == "CANny" ? "127.0.0.1 1000" : "127.0.0.1 -1 1 0 FALSE");
        }

        /// <summary>
        /// Both controllers at 1 MBit/s and 4 MBit/s with their transceivers on; they share the
        /// simulated bus, so each receives what the other sends.
        /// </summary>
        protected void InitBothControllers()
        {
            CommandsMicrocontroller.Reset(Comm, Uc, true, false, false, false, false, false, false, false);
            CommandsMicrocontroller.CanInit(Comm, Uc, new CanFdInit());
            // Controller 2's FIFO takes extended frames without bit 28, so not the modules' frames.
            CommandsMicrocontroller.SetCanFilter(Comm, Uc, new CanFilter(CanController.Can2Onboard, 0x00000000u, 0x10000000u));
            CommandsMicrocontroller.CanInit(Comm, Uc, new CanFdInit { Controller = CanController.Can2Onboard });
        }

        public override void Dispose()
        {
            Comm?.Disconnect();
            base.Dispose();
        }

        protected static CanFdMessage Frame(CanController controller, uint id, params byte[] data) => new CanFdMessage(controller, true, true, true, id, data);
    }
}
