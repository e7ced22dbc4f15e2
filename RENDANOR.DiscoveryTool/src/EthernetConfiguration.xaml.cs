/*
 * Reads and rewrites the Ethernet settings file of one microcontroller over a CANny connection
 * that stays open for the life of the window. Loading the window connects and checks that the
 * firmware major version is at least 9. It then reads the file, checks its header and shows the
 * stored IPv4 address and subnet mask. The Update button patches the new address and mask into the
 * cached file bytes, byte-swaps each 4-byte word and writes the file back. It then either resets
 * the microcontroller by command or tells the user to reset it by hand. Closing the window
 * disconnects.
 */
using RENDANOR.DiscoveryTool.Shared;
using RENDANOR.DiscoveryTool.Base;
using RENDANOR.StdCmdSet.Shared.Communication;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.masp1.Shared;
using RENDANOR.StdCmdSet.Shared.Base;
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace RENDANOR.DiscoveryTool
{
    public partial class EthernetConfiguration : MetroWindow
    {
        private const string File = "EthConfig.bin";

        private readonly ICommunication Comm = new CommunicationCANny(); // no reset required, connectionless protocol

        /// <summary>
        /// Raw bytes of the settings file as read in ReadConfiguration; null if the read never
        /// completed, and patched and swapped in place by ButtonUpdate_Click before upload.
        /// </summary>
        private byte[] FileContent;
        private readonly string Ip;
        private readonly string Subnet;
        private readonly byte Microcontroller;
        private readonly Variant Variant;
        private readonly ResetMode ResetMode;

        /// <summary>
        /// Read by MainWindow after ShowDialog returns, to decide whether its device grid must be
        /// cleared.
        /// </summary>
        public bool ClearDataGrid { get; set; }

        public EthernetConfiguration(string style, string ip, string subnet, byte microcontroller, Variant variant, ResetMode resetMode)
        {
            this.InitializeComponent();
            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, style, false);

            this.Ip = ip;
            this.Subnet = subnet;
            this.Microcontroller = microcontroller;
            this.Variant = variant;
            this.ResetMode = resetMode;

            this.ClearDataGrid = false;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // read configuration
            ReadConfiguration();
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // release connection
            Comm.Disconnect();
        }

        /// <summary>
        /// Read configuration (contained in file '/EthConfig.bin').
        /// </summary>
        private void ReadConfiguration()
        {
            // build connection string
            var connStr = CannyTools.BuildConnectionString(Ip, 100);

            // On success the connection is left open, because ButtonUpdate_Click writes the file
            // and may send the reset over this same Comm.
            try
            {
                Comm.Connect(connStr);

                // sanity check
                SystemInformation systemInformation;
                CommandsMicrocontroller.ReadSystemInfo(Comm, Microcontroller, false, out systemInformation);
                // Only the major version is compared: 8.x is rejected, while 9.0 and above pass.
                if (systemInformation.FirmwareMajor < 9) throw new ArgumentOutOfRangeException("A firmware version >=V9.0 is required.");

                // read file
                CommandsMicrocontroller.SfsReadFile(Comm, Microcontroller, File, out FileContent);
                // Layout used here: bytes 0–2 hold the header text, byte 3 is not checked, bytes
                // 4–7 hold the IPv4 address and bytes 8–11 hold the mask. A buffer shorter than 3
                // bytes throws inside GetString and ends up in the catch below.
                if (Encoding.ASCII.GetString(FileContent, 0, 3) != "ETH") throw new FormatException("Invalid magic cookie.");

                var ip = new IPAddress(FileContent.Skip(4).Take(4).ToArray());
                var subnet = new IPAddress(FileContent.Skip(8).Take(4).ToArray());

                TextBoxCurrentIp.Text = TextBoxNewIp.Text = ip.ToString();
                TextBoxCurrentSubnetMask.Text = TextBoxNewSubnetMask.Text = subnet.ToString();
            }
            catch (Exception ex)
            {
                // update UI
                TextBoxCurrentIp.Text = TextBoxNewIp.Text = Ip;
                // Any failure falls back to the address and mask that discovery reported, and
                // disables Update so nothing is written without a checked file.
                TextBoxCurrentSubnetMask.Text = TextBoxNewSubnetMask.Text = Subnet;
                ButtonUpdate.IsEnabled = false;

                MessageBoxTools.ShowException(ex, true);
            }
        }

        /// <summary>
        /// Swap array.
        /// </summary>
        private static void SwapArray(byte[] content)
        {
            // Only whole 4-byte words are swapped, so a length such as 10 is rejected before any
            // byte is changed.
            if ((content.Length % 4) != 0) throw new ArgumentException("Array size must be aligned to 4 byte boundary.");

            for (var cnt = 0; cnt < (content.Length / 4); cnt++)
            {
                // Each word has its byte order reversed: {1,2,3,4,5,6,7,8} becomes
                // {4,3,2,1,8,7,6,5}.
                var idx = cnt * 4;
                var tempValue = content[idx];
                content[idx] = content[idx + 3];
                content[idx + 3] = tempValue;

                tempValue = content[idx + 1];
                content[idx + 1] = content[idx + 2];
                content[idx + 2] = tempValue;
            }
        }

        /// <summary>
        /// Update button.
        /// </summary>
        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Set before any check, so even a click that stops at a warning makes MainWindow clear
            // its grid.
            ClearDataGrid = true;

            // valid file?
            if (FileContent == null)
            {
                MessageBoxTools.ShowWarning("Ethernet settings", "Failed to read 'EthConfig.bin'.");
                return;
            }

            // validate IPv4 address
            IPAddress ip;
            if (!IPAddress.TryParse(TextBoxNewIp.Text, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                MessageBoxTools.ShowWarning("Ethernet settings", "Failed to parse new IPv4 address.");
                return;
            }

            // validate subnet mask
            IPAddress subnet;
            if (!IPAddress.TryParse(TextBoxNewSubnetMask.Text, out subnet) || subnet.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                MessageBoxTools.ShowWarning("Ethernet settings", "Failed to parse new subnet mask.");
                return;
            }

            // store IPv4 address in file content
            var ipBytes = ip.GetAddressBytes();
            // Only IPv4 addresses pass the checks above, so GetAddressBytes returns 4 bytes.
            for (var cnt = 0; cnt < 4; cnt++) FileContent[4 + cnt] = ipBytes[cnt];

            // store subnet mask in file content
            var subnetBytes = subnet.GetAddressBytes();
            // After both patches, the entire buffer, header included, is swapped word by word in
            // place before the write.
            for (var cnt = 0; cnt < 4; cnt++) FileContent[8 + cnt] = subnetBytes[cnt];

            // swap array
            SwapArray(FileContent);

            // write file
            try
            {
                // Only IOException is caught; any other write error leaves this handler, with the
                // cursor still restored by the finally block.
                Mouse.OverrideCursor = Cursors.Wait;
                CommandsMicrocontroller.SfsUpdateFile(Comm, Microcontroller, File, FileContent);
            }
            catch (System.IO.IOException)
            {
                // allow resetting the microcontroller
                Thread.Sleep(1000);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // clear configuration
            ButtonUpdate.IsEnabled = false;

            // message
            var message = string.Empty;

            // The notice is added for the Canny variant regardless of ResetMode; the reset branch
            // below then either resets over the open Comm or adds a manual-reset notice.
            if (Variant == Variant.Canny) message += "Check DIP switch settings (contact 7/bit 6 must be set in order to apply new settings)." + Environment.NewLine;

            // manual reset DIP switch must always be checked
            if (ResetMode == ResetMode.ByCommand) CommandsMicrocontroller.BootloaderReset(Comm, Microcontroller);
            else message += "A manual microcontroller reset is required for the changes to take effect." + Environment.NewLine;

            // Trim drops the trailing newline; if no notice was added, for example CmmMultiChannel
            // with ByCommand, the text becomes "Update completed."
            message = message.Trim();
            if (string.IsNullOrWhiteSpace(message)) message = "Update completed.";

            MessageBoxTools.ShowInformation("Ethernet settings", message.Trim());
        }

        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises MetroWindow_Closing, which releases Comm.
            Close();
        }
    }
}
