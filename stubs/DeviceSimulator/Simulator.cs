// Stand-in for RENDANOR hardware, on 127.0.0.1 only: the CANny gateway (TCP 65000) with its
// firmware, the MesSy-II-FD target (TCP 50064) in front of the same firmware, the ECB (UDP 55111)
// and a virtual PCAN channel (TCP 65100), all on one CAN bus (both gateway controllers too) with CMM-MM modules, a node with the
// FDCAN standard bootloader for each other preset of that bootloader, and an MSBoot node; the
// identification datagrams of the gateway and of a MesSy-II-FD; and the update server. Each
// device's numbers are options with plain defaults (see Options).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceSimulator
{
    /// <summary>
    /// Builds a simulated device set from Options, which Parse fills from flag/value pairs over the
    /// defaults. The Simulator constructor creates the gateway firmware, the CMM-MM modules and one
    /// bootloader node per preset; these all share one CanBus and the World lock object. Start must
    /// come after construction: it opens the network servers and returns the same instance. Dispose
    /// stops those servers and the modules. CANny sessions arrive through TcpServer, which accepts
    /// loopback connections and runs each on its own background thread, then pass every framed
    /// request to Firmware.Handle.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// CMM-MM modules on the bus as board:channel.
        /// </summary>
        public List<(byte Board, byte Channel)> Modules = new List<(byte, byte)> { (0, 0), (0, 1), (1, 0), (1, 1), (1, 2) };

        /// <summary>
        /// The modules' CAN setup as in cmm_mm.h: TX frame format (1 no BRS, 2 BRS), nominal
        /// (0 1 MBit/s, 1 500 kBit/s), data (0 4, 1 2, 2 1 MBit/s).
        /// </summary>
        public byte[] ModuleCan = { 2, 0, 0 };
        public ushort ModuleFirmware = 0x0103;
        public byte GatewayFirmwareMajor = 10, GatewayFirmwareMinor = 1;
        public string GatewaySerial = "CN2600042", GatewayProduct = "CANny FD Ethernet/CAN gateway";
        public int CannyPort = 65000;
        public ushort[] PcanHandles = { 0x51 };
        public int PcanPort = PcanServer.DefaultPort;
        public int EcbBitRate = 500000;
        public byte EcbFirmwareMajor = 2, EcbFirmwareMinor = 1;
        public byte BootloaderNodeMajor = 1, BootloaderNodeMinor = 0;
        public byte MsBootMajor = 1, MsBootMinor = 20;
        public int IdentificationPort = 50100, UpdatePort = 65080;
        public string CannyFirmwareStable = "10.2", CmmGuiStable = "1.1";

        public static Options Parse(string[] args)
        {
            var options = new Options();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--modules": options.Modules = value.Split(',').Select(m => m.Split(':')).Select(m => (byte.Parse(m[0]), byte.Parse(m[1]))).ToList(); break;
                    case "--module-can": options.ModuleCan = value.Split(',').Select(byte.Parse).ToArray(); break;
                    case "--module-firmware": options.ModuleFirmware = Convert.ToUInt16(value, 16); break;
                    case "--gateway-firmware": var v = value.Split('.'); options.GatewayFirmwareMajor = byte.Parse(v[0]); options.GatewayFirmwareMinor = byte.Parse(v[1]); break;
                    case "--gateway-serial": options.GatewaySerial = value; break;
                    case "--gateway-product": options.GatewayProduct = value; break;
                    case "--pcan-handles": options.PcanHandles = value.Split(',').Select(ushort.Parse).ToArray(); break;
                    case "--ecb-bitrate": options.EcbBitRate = int.Parse(value); break;
                    case "--identification-port": options.IdentificationPort = int.Parse(value); break;
                    case "--update-port": options.UpdatePort = int.Parse(value); break;
                    case "--canny-firmware-stable": options.CannyFirmwareStable = value; break;
                    case "--cmm-gui-stable": options.CmmGuiStable = value; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            return options;
        }
    }

    public class Simulator : IDisposable
    {
        public readonly object World = new object();
        public readonly Options Options;
        public readonly CanBus Bus = new CanBus();
        public readonly Firmware Firmware;
        public readonly List<CmmMmModule> Modules;
        public readonly Dictionary<BelriRel.Presets, FdCanBootloaderNode> BootloaderNodes = new Dictionary<BelriRel.Presets, FdCanBootloaderNode>();
        public readonly MsBootNode MsBoot;
        private readonly List<IDisposable> Servers = new List<IDisposable>();
        private readonly Stopwatch Clock = Stopwatch.StartNew();

        public Simulator(Options options)
        {
            Options = options;
            Firmware = new Firmware(World, Bus, options.GatewayFirmwareMajor, options.GatewayFirmwareMinor, Clock);
            Firmware.Files["Serial.txt"] = System.Text.Encoding.ASCII.GetBytes(options.GatewaySerial);
            Firmware.Files["Product.txt"] = System.Text.Encoding.ASCII.GetBytes(options.GatewayProduct);
            // "ETH", reserved byte, IPv4 address, subnet mask.
            Firmware.Files["EthConfig.bin"] = new byte[] { (byte)'E', (byte)'T', (byte)'H', 0, 127, 0, 0, 1, 255, 0, 0, 0 };
            Modules = options.Modules.Select(m => new CmmMmModule(Bus, World, m.Board, m.Channel, options.ModuleCan, options.ModuleFirmware, $"MM{m.Board:D2}{m.Channel:D2}0815")).ToList();

            // The presets name the identifiers and bit rates that the nodes answer on (40 MHz clock).
            foreach (BelriRel.Presets name in Enum.GetValues(typeof(BelriRel.Presets)))
            {
                var preset = new BelriRel.Preset(name);
                var settings = preset.CommunicationSettings;
                var setup = new BusSetup(Rate(BelriRel.BitrateTools.GetBitrateFromIndex(true, settings.IndexNominal)), Rate(BelriRel.BitrateTools.GetBitrateFromIndex(false, settings.IndexData)), true);
                var id = preset.Identifier;
                if (settings.Type == BelriRel.BootloaderType.MSBoot)
                    MsBoot ??= new MsBootNode(Bus, setup with { Fd = false }, id.TxId, 0x81, options.MsBootMajor, options.MsBootMinor);
                else if (name != BelriRel.Presets.CmmMm && !BootloaderNodes.Values.Any(n => n.RequestId == id.TxId))
                    BootloaderNodes[name] = new FdCanBootloaderNode(Bus, setup, settings.Brs, id.TxIsExtendedId, id.TxId, id.RxRangeMinimumId, options.BootloaderNodeMajor, options.BootloaderNodeMinor);
            }
        }

        public Simulator Start()
        {
            Servers.Add(new TcpServer(Options.CannyPort, CannySession));
            Servers.Add(new MesSyServer(Firmware));
            Servers.Add(new Ecb(Bus, World, Options.EcbBitRate, Options.EcbFirmwareMajor, Options.EcbFirmwareMinor));
            Servers.Add(new PcanServer(Bus, World, Options.PcanPort, Options.PcanHandles));
            Servers.Add(new Identification(Options.IdentificationPort, new[]
            {
                new Identification.Device("FDCN", new byte[] { 2, 0x52, 0x44, 0, 0, 2 }, Options.GatewayFirmwareMajor, Options.GatewayFirmwareMinor, 0x12, 1, Options.GatewaySerial, Options.GatewayProduct, () => Firmware.SubnetMask),
                new Identification.Device("MSY2", new byte[] { 2, 0x52, 0x44, 0, 0, 1 }, 3, 4, 1, 0, "MS2600007", "MesSy-II-FD real-time target", () => new byte[] { 255, 0, 0, 0 }),
            }));
            Servers.Add(new UpdateServer(Options.UpdatePort, new Dictionary<string, string>
            {
                ["autoupdater/canny.conf"] = $"[firmware]\nstable={Options.CannyFirmwareStable}\n",
                ["autoupdater/cmm-mm.conf"] = $"[gui]\nstable={Options.CmmGuiStable}\ndownload=127.0.0.1:{Options.UpdatePort}/download/CMM-xCH.zip\n",
            }));
            return this;
        }

        private static int Rate(BelriRel.BitTiming timing) => 40000000 / (timing.Prescaler * (1 + timing.TimeSegment1 + timing.TimeSegment2));

        public void Dispose()
        {
            foreach (var server in Servers) server.Dispose();
            foreach (var module in Modules) module.Dispose();
        }

        /// <summary>
        /// CANny framing: "FD", 16-bit big-endian length, request; the reply comes back as "fd",
        /// length, reply.
        /// </summary>
        private void CannySession(NetworkStream stream)
        {
            var header = new byte[4];
            while (TcpServer.ReadExactly(stream, header))
            {
                if (header[0] != 'F' || header[1] != 'D') return;
                var request = new byte[header[2] << 8 | header[3]];
                if (!TcpServer.ReadExactly(stream, request)) return;
                var reply = Firmware.Handle(request);
                stream.Write(new byte[] { (byte)'f', (byte)'d', (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray());
            }
        }
    }

    /// <summary>
    /// Accepts TCP connections on 127.0.0.1 and runs a session for each on its own thread.
    /// </summary>
    public class TcpServer : IDisposable
    {
        private readonly TcpListener Listener;

        public TcpServer(int port, Action<NetworkStream> session)
        {
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = Listener.AcceptTcpClient();
                        client.NoDelay = true;
                        new Thread(() =>
                        {
                            using (client)
                            {
                                // A broken or malformed session ends its connection, not the simulator.
                                try { session(client.GetStream()); }
                                catch (Exception) { }
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        public static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        public void Dispose() => Listener.Stop();
    }
}
