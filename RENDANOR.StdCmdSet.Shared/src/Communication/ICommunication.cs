using System.Collections.Generic;

namespace RENDANOR.StdCmdSet.Shared.Communication
{
    /// <summary>
    ///     Base class for communication
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        ///     Open connection
        /// </summary>
        /// <param name="connectionString">connection string</param>
        void Connect(string connectionString);

        /// <summary>
        ///     Close connection
        /// </summary>
        void Disconnect();

        /// <summary>
        ///     Send data
        /// </summary>
        /// <param name="txData">data to send</param>
        void Send(List<byte> txData, string command = "");

        /// <summary>
        ///     Receive data
        /// </summary>
        /// <param name="rxData">received data</param>
        /// <param name="commandSent">Command send</param>
        void Receive(out byte[] rxData, string commandSent = "");

        /// <summary>
        ///     Send and receive data
        /// </summary>
        /// <param name="txData">data to send</param>
        /// <param name="rxData">received data</param>
        /// <param name="controller">
        ///     Controller index (0 = no controller, 1 = serial controller 1 (LPC: U0), 2 = serial controller 2
        ///     (LPC: U1), ...)
        /// </param>
        void SendReceive(List<byte> txData, out byte[] rxData, byte controller = 1);
    }
}
