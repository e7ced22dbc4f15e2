/*
 * Main window of a device discovery tool. On load it applies the saved or command-line style and
 * reads command-line overrides for the module variant and the reset mode. The scan blocks while it
 * collects UDP identification broadcasts. For CANny devices with new enough firmware it asks each
 * device for extra text, then lists all devices sorted by MAC address. The device buttons act on
 * the grid row chosen through GetDevice. Identify, system information and reset each open a
 * short-lived CANny connection and always disconnect in finally. Ethernet configuration opens the
 * EthernetConfiguration dialog with the current variant and reset mode.
 */
using RENDANOR.DiscoveryTool.Base;
using RENDANOR.DiscoveryTool.Shared;
using RENDANOR.DiscoveryTool.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Communication;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace RENDANOR.DiscoveryTool
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Microcontroller address used for every device command and passed on to the configuration
        /// dialog.
        /// </summary>
        private const byte Microcontroller = 1;

        /// <summary>
        /// Defaults that only the "module" and "reset" command-line arguments in MetroWindow_Loaded
        /// can change; both are passed to EthernetConfiguration.
        /// </summary>
        private Variant Variant = Variant.Canny;
        private ResetMode ResetMode = ResetMode.ByCommand;

        public MainWindow()
        {
            InitializeComponent();
        }

        #region Control events

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // title
            var name = Assembly.GetExecutingAssembly().GetName();
            Title = string.Format("{0} V{1}", name.Name, name.Version);

            // unhandled exception event
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // upgrade settings
            if (Properties.Settings.Default.UpdateRequired)
            {
                // The flag is cleared and saved straight away, so the upgrade runs only on a start
                // where UpdateRequired is still true.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpdateRequired = false;
                Properties.Settings.Default.Save();
            }

            // styles
            var accents = new[]
            {
                "Red", "Green", "Blue", "Purple", "Orange",
                "Lime", "Emerald", "Teal", "Cyan", "Cobalt", "Indigo", "Violet",
                "Pink", "Magenta", "Crimson", "Amber", "Yellow", "Brown", "Olive", "Steel", "Mauve", "Taupe", "Sienna"
            };
            var themes = new[] { "Light", "Dark" };

            // style items
            foreach (var accent in accents) this.ComboBoxAccent.Items.Add(accent);
            foreach (var theme in themes) this.ComboBoxTheme.Items.Add(theme);

            // style selected items
            var styleAccent = Properties.Settings.Default.Accent;
            // Unknown stored values fall back to accents[9] "Cobalt" and themes[1] "Dark", the
            // same pair GetStyle returns as its fallback.
            if (!accents.Contains(styleAccent)) styleAccent = accents[9];
            var styleTheme = Properties.Settings.Default.Theme;
            if (!themes.Contains(styleTheme)) styleTheme = themes[1];

            // set initial style (stored in settings)
            this.ComboBoxAccent.SelectedItem = styleAccent;
            // Setting the accent raises SelectionChanged while the theme may still be unset, so
            // GetStyle briefly yields "Dark.Cobalt"; the explicit UpdateStyle call also applies
            // the style when neither selection actually changed.
            this.ComboBoxTheme.SelectedItem = styleTheme;
            this.UpdateStyle();

            // override initial style?
            var commandLine = Environment.GetCommandLineArgs();
            foreach (var arg in commandLine)
            {
                // Arguments must have the form key=value; an argument such as "a=b=c" splits into
                // three parts and is ignored, as are unknown keys.
                var keyValue = arg.Split('=');

                if (keyValue.Length == 2)
                {
                    var value = keyValue[1].Trim();
                    var lowerValue = value.ToLower();

                    // Keys and the style value are compared case-sensitively, while module and
                    // reset values are compared in lower case.
                    switch (keyValue[0].Trim())
                    {
                        case "style":
                            // The value is Theme.Accent, so "Light.Teal" gives theme Light and
                            // accent Teal; it is applied only if both names are in the lists,
                            // otherwise the stored style stays.
                            var styleParts = value.Split('.');
                            if (styleParts.Length != 2) break;
                            styleTheme = styleParts[0]; styleAccent = styleParts[1];
                            if (accents.Contains(styleAccent) && themes.Contains(styleTheme)) this.UpdateStyle(styleAccent, styleTheme);
                            break;

                        case "module":
                            // Any of these four spellings selects CmmMultiChannel; any other value
                            // keeps the current variant.
                            if (lowerValue == "cmmmm" || lowerValue == "cmm-mm" || lowerValue == "cmmxch" || lowerValue == "cmm-xch") Variant = Variant.CmmMultiChannel;
                            break;

                        case "reset":
                            // Either spelling switches to manual reset; any other value keeps
                            // ByCommand.
                            if (lowerValue == "manual" || lowerValue == "manually") ResetMode = ResetMode.Manually;
                            break;
                    }
                }
            }

            // update status
            UpdateStatus(string.Format("Ready (Variant={0}, Reset={1}, Microcontroller={2})", Variant, ResetMode, Microcontroller));
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // store style
            Properties.Settings.Default.Accent = ((string)ComboBoxAccent.SelectedItem);
            // The current combo selections are saved, so a style given on the command line is
            // saved too and becomes the next default.
            Properties.Settings.Default.Theme = ((string)ComboBoxTheme.SelectedItem);
            Properties.Settings.Default.Save();
        }

        #endregion

        #region Private - General

        /// <summary>
        /// Registered in MetroWindow_Loaded; shows any exception that reaches the AppDomain.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBoxTools.ShowException((Exception)e.ExceptionObject, true);
        }

        /// <summary>
        /// Get style based on combobox selections.
        /// </summary>
        private string GetStyle()
        {
            if (ComboBoxAccent.SelectedItem == null || ComboBoxTheme.SelectedItem == null) return "Dark.Cobalt";
            // Produces the "Theme.Accent" name given to ThemeManager, for example "Dark.Cobalt".
            return $"{ComboBoxTheme.SelectedItem}.{ComboBoxAccent.SelectedItem}";
        }

        /// <summary>
        /// Set style.
        /// </summary>
        private void UpdateStyle(string accent, string theme)
        {
            ComboBoxAccent.SelectedItem = accent;
            ComboBoxTheme.SelectedItem = theme;

            // Called even though the selection changes above usually trigger UpdateStyle, so the
            // style is applied when the items were already selected.
            UpdateStyle();
        }

        /// <summary>
        /// Apply selected style.
        /// </summary>
        private void UpdateStyle()
        {
            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, GetStyle(), false);
        }

        /// <summary>
        /// Update status.
        /// </summary>
        private void UpdateStatus(string text)
        {
            // Each status line gets a 24-hour time prefix such as "[hh:mm:ss]".
            TextBlockStatus.Text = $"[{DateTime.Now:HH:mm:ss}] {text}";
        }

        /// <summary>
        /// Enable/disable controls (ensure that it is invoked on the correct thread).
        /// </summary>
        private void DisableEnableControls(bool enabled)
        {
            // All three controls and the wait cursor switch together; ButtonStart_Click re-enables
            // them in its finally block.
            MenuItemTheme.IsEnabled = enabled; // do not hide, otherwise styles are lost
            GroupBoxDevices.IsEnabled = enabled;
            GroupBoxCommands.IsEnabled = enabled;

            // wait cursor
            Mouse.OverrideCursor = enabled ? null : Cursors.Wait;
        }

        /// <summary>
        /// Get selected device.
        /// </summary>
        private bool GetDevice(string title, out DeviceInfo deviceInfo)
        {
            var selectedItem = DataGridDevices.SelectedItem;
            deviceInfo = null;

            // deviceInfo stays null on this path; callers return as soon as the result is false.
            if (selectedItem == null)
            {
                MessageBoxTools.ShowWarning(title, "No device selected.");
                return false;
            }

            deviceInfo = (DeviceInfo)selectedItem;

            // A selected device that is not CANny is still returned in deviceInfo, but with false.
            if (!CannyTools.IsCanny(deviceInfo.ModuleId))
            {
                MessageBoxTools.ShowWarning(title, "Command not supported for this device.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clear data grid items.
        /// </summary>
        private void ClearDataGrid()
        {
            // Dropping ItemsSource also drops the selection, so GetDevice warns until a new scan
            // is run.
            DataGridDevices.ItemsSource = null;
            DataGridDevices.Visibility = Visibility.Hidden;
        }

        #endregion

        #region Private - UI

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ComboBoxAccent_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateStyle();
        }

        private void ComboBoxTheme_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateStyle();
        }

        #endregion

        #region Private - Buttons

        private async void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            var destinationPort = Properties.Settings.Default.DestinationPort;
            var timeoutSeconds = Properties.Settings.Default.TimeoutSeconds;

            try
            {
                UpdateStatus($"Waiting for UDP broadcasts (port: {destinationPort}, timeout: {timeoutSeconds} seconds)...");
                DisableEnableControls(false);
                ClearDataGrid();
                // The await lets the dispatcher draw the status text and the disabled controls
                // before the blocking receive below takes over the UI thread.
                await Task.Delay(100);

                List<IdentificationMessage> identification;
                // Blocks the UI thread for up to timeoutSeconds seconds while broadcasts are collected.
                ModuleIdentification.ReceiveAllBlocking(destinationPort, timeoutSeconds, out identification);

                var deviceInfoList = new List<DeviceInfo>();
                foreach (var element in identification)
                {
                    string sysInfoText = string.Empty;

                    // Versions are packed as major*256+minor and compared: 9.15 (0x090F) is below
                    // 9.16 (0x0910) and skipped, while 9.16 or 10.0 are queried. Skipped devices
                    // get empty text.
                    if (CannyTools.IsCanny(element.ModuleId) && (element.FirmwareVersionMajor << 8 | element.FirmwareVersionMinor) >= (9 << 8 | 16))
                    {
                        ICommunication comm = new CommunicationCANny();
                        comm.Connect(CannyTools.BuildConnectionString(element.Ipv4, 100)); // no reset required, connectionless protocol
                        byte[] data;
                        CommandsMicrocontroller.Debug(comm, Microcontroller, 180, out data);
                        comm.Disconnect();

                        // Only the low nibble of byte 2 is the major version: a byte of 0x1A gives
                        // major 10, and with byte 3 equal to 3 the suffix reads "V10.3".
                        var versionMajor = data[2] & 0x0f;
                        var versionMinor = data[3];

                        // Text from byte 4 onward is shown before the version; a reply of 4 bytes
                        // or fewer leaves the text empty. Any exception during a device query ends
                        // the whole scan in the catch below.
                        if (data.Length > 4) sysInfoText = $"{Encoding.ASCII.GetString(data, 4, data.Length - 4)} / V{versionMajor}.{versionMinor}";
                    }

                    deviceInfoList.Add(new DeviceInfo(element, sysInfoText));
                }

                // update UI
                var count = deviceInfoList.Count;
                UpdateStatus($"Scan completed, {count} device(s) found.");

                if (count > 0)
                {
                    // The sorted sequence is bound directly, and the grid is only made visible
                    // when at least one device answered.
                    DataGridDevices.ItemsSource = deviceInfoList.OrderBy(s => s.Mac);
                    DataGridDevices.Visibility = Visibility.Visible;
                }
                else MessageBoxTools.ShowWarning("Device scan", "No devices found, check firewall settings.");
            }
            catch (Exception ex)
            {
                UpdateStatus("Scan failed.");
                MessageBoxTools.ShowException(ex, true);
            }
            finally
            {
                // Runs on success, on failure and after the no-device warning, so the controls
                // never stay disabled.
                DisableEnableControls(true);
            }
        }

        private void ButtonEthernetConfig_Click(object sender, RoutedEventArgs e)
        {
            DeviceInfo deviceInfo;
            if (!GetDevice("Ethernet configuration", out deviceInfo)) return;

            var ip = deviceInfo.Ipv4;

            // A device that does not answer the ping never opens the dialog.
            var reply = NetworkTools.Ping(ip, "Quod licet Iovi, non licet bovi.", 100);
            if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
            {
                MessageBoxTools.ShowWarning("Ping", $"Failed to ping {ip}.");
                return;
            }

            // ShowDialog blocks until the dialog closes, so its ClearDataGrid flag is read only
            // after the user is done with it.
            var details = new EthernetConfiguration(GetStyle(), ip, deviceInfo.SubnetMask, Microcontroller, Variant, ResetMode);
            details.ShowDialog();
            if (details.ClearDataGrid) ClearDataGrid();
        }

        private void ButtonIdentify_Click(object sender, RoutedEventArgs e)
        {
            DeviceInfo deviceInfo;
            if (!GetDevice("Identify", out deviceInfo)) return;

            ICommunication comm = new CommunicationCANny(); // no reset required, connectionless protocol

            try
            {
                // Connect sits inside try so that a failed connect is reported too; the finally
                // block then disconnects even though no command was sent.
                comm.Connect(CannyTools.BuildConnectionString(deviceInfo.Ipv4, 100));

                CommandsMicrocontroller.Debug(comm, Microcontroller, 178);

                // update UI
                UpdateStatus($"Identify command sent (all microcontroller LEDs off) [{deviceInfo.Ipv4}].");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, true);
            }
            finally
            {
                comm.Disconnect();
            }
        }

        private void ButtonSysInfo_Click(object sender, RoutedEventArgs e)
        {
            DeviceInfo deviceInfo;
            if (!GetDevice("System information", out deviceInfo)) return;

            ICommunication comm = new CommunicationCANny(); // no reset required, connectionless protocol

            try
            {
                comm.Connect(CannyTools.BuildConnectionString(deviceInfo.Ipv4, 100));
                SystemInformation systemInfo;
                // The same ReadSystemInfo call that EthernetConfiguration uses for its firmware
                // check; here the result is only shown as text.
                CommandsMicrocontroller.ReadSystemInfo(comm, Microcontroller, false, out systemInfo);

                // update UI
                UpdateStatus($"System information read [{deviceInfo.Ipv4}].");
                MessageBoxTools.ShowInformation("System information", systemInfo.ToString());
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, true);
            }
            finally
            {
                comm.Disconnect();
            }
        }

        private void ButtonReset_Click(object sender, RoutedEventArgs e)
        {
            DeviceInfo deviceInfo;
            if (!GetDevice("System reset", out deviceInfo)) return;

            ICommunication comm = new CommunicationCANny(); // no reset required, connectionless protocol

            try
            {
                comm.Connect(CannyTools.BuildConnectionString(deviceInfo.Ipv4, 100));
                // After a successful reset the status is set and the grid cleared; if the reset
                // throws, the grid keeps its rows.
                CommandsMicrocontroller.BootloaderReset(comm, Microcontroller);

                // update UI
                UpdateStatus($"Microcontroller reset [{deviceInfo.Ipv4}].");
                ClearDataGrid(); // discovery request message is now invalid
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, true);
            }
            finally
            {
                comm.Disconnect();
            }
        }

        private void ButtonCheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            DeviceInfo deviceInfo;
            if (!GetDevice("CANny firmware update", out deviceInfo)) return;

            try
            {
                // check for update
                string version;
                // No connection is opened here; the result is NewVersion, UpToDate or a third
                // outcome treated as a failed query, and only NewVersion fills version.
                var updateStatus = CannyTools.CheckForUpdate(deviceInfo, out version);
                if (updateStatus == UpdateResult.NewVersion) MessageBoxTools.ShowInformation("CANny firmware update", $"A new firmware version (V{version}) is available. Contact RENDANOR support.");
                else if (updateStatus == UpdateResult.UpToDate) MessageBoxTools.ShowInformation("CANny firmware update", "Application is up-to-date.");
                else MessageBoxTools.ShowWarning("CANny firmware update", "Failed to query update status.");

                // update UI
                UpdateStatus($"Check for update [{deviceInfo.Ipv4}].");
            }
            catch (Exception ex)
            {
                // An exception skips the status update, so the status bar keeps its previous text.
                MessageBoxTools.ShowException(ex, true);
            }
        }

        #endregion
    }
}
