// Device simulator: a stand-in for RENDANOR hardware (see Simulator.cs). Runs until Ctrl+C.
using System;
using System.Threading;

namespace DeviceSimulator
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var simulator = new Simulator(Options.Parse(args)).Start())
            {
                Console.WriteLine($"Device simulator on 127.0.0.1: CANny gateway on TCP {simulator.Options.CannyPort}, {simulator.Modules.Count} CMM-MM module(s).");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
