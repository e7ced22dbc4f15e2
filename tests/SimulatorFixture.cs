using System;
using DeviceSimulator;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// Tests against the device simulator share its fixed ports, so they run one after another.
    /// </summary>
    [CollectionDefinition("Simulator", DisableParallelization = true)]
    public class SimulatorCollection
    {
    }

    /// <summary>
    /// Starts a fresh simulator for each test.
    /// </summary>
    public abstract class SimulatorTest : IDisposable
    {
        protected Simulator Simulator;
        private static bool WarmedUp;

        protected SimulatorTest(Options options = null)
        {
            Simulator = new Simulator(options ?? new Options()).Start();

            // The libraries wait synchronously on asynchronous connects with short timeouts (200 ms
            // for the gateway); the test host runs tests on pool threads, so the pool must not
            // have to grow first, and the first connection, which loads the network code, is made
            // here.
            if (!WarmedUp)
            {
                System.Threading.ThreadPool.SetMinThreads(64, 64);
                using (var client = new System.Net.Sockets.TcpClient())
                    client.ConnectAsync("127.0.0.1", Simulator.Options.CannyPort).Wait(5000);
                WarmedUp = true;
            }
        }

        public virtual void Dispose()
        {
            Simulator.Dispose();
        }
    }
}
