namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     CAN-FD initialization object
    /// </summary>
    public class CanFdInit
    {
        /// <summary>
        ///     CAN access point
        /// </summary>
        public CanController Controller;

        /// <summary>
        ///     Nominal baudrate
        /// </summary>
        public CanBaudrateNominal NominalBaudrate;

        /// <summary>
        ///     Data baudrate (when BRS is used)
        /// </summary>
        public CanBaudrateData DataBaudrate;

        /// <summary>
        ///     Termination resistor/configuration
        /// </summary>
        public TerminationResistorValue Termination;

        /// <summary>
        ///     CAN tranceiver
        /// </summary>
        public bool TransceiverState;

        /// <summary>
        ///     Force classic CAN mode
        /// </summary>
        public bool ForceClassicMode;

        /// <summary>
        ///     .ctor
        /// </summary>
        public CanFdInit()
        {
            // ForceClassicMode keeps its default of false.
            Controller = CanController.Can1External;
            NominalBaudrate = CanBaudrateNominal.KBit1000;
            DataBaudrate = CanBaudrateData.KBit4000;
            Termination = TerminationResistorValue.Ohm120;
            TransceiverState = true;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="controller">CAN access point</param>
        /// <param name="nominalBaudrate">Nominal baudrate</param>
        /// <param name="dataBaudrate">Data baudrate (when BRS is used)</param>
        /// <param name="termination">Termination resistor/configuration</param>
        /// <param name="transceiverState">CAN tranceiver</param>
        public CanFdInit(CanController controller, CanBaudrateNominal nominalBaudrate, CanBaudrateData dataBaudrate,
            TerminationResistorValue termination, bool transceiverState)
        {
            Controller = controller;
            NominalBaudrate = nominalBaudrate;
            DataBaudrate = dataBaudrate;
            Termination = termination;
            TransceiverState = transceiverState;

            // Always false here; it can only be changed after construction.
            ForceClassicMode = false;
        }
    }
}
