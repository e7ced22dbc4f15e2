/*
 * Collects CAN communication and project settings, keeps them between runs, and hands a flash
 * image to a bootloader running on a worker thread. On load it fills the combo boxes, restores the
 * saved settings, and then lets command-line key=value arguments override them; on closing it
 * writes the controls back. Presets, whether built-in enum values or XML files, overwrite the same
 * controls, and ReadProjectSettings parses the identifiers and start address for both preset
 * saving and update start. ButtonStart_Click validates the input, builds a semicolon-separated
 * connection string, reads the image (raw or from a WAD lump) and starts BootloaderThread, which
 * locks the UI and copies Notifier status events into the log until the bootloader returns. The
 * worker thread reaches controls only through Dispatcher.Invoke.
 */
using Microsoft.Win32;
using MahApps.Metro.Controls;
using PCANBasicCS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelriRel;
using RENDANOR.masp1.Shared;

namespace MileRa
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Set only by the expert-mode menu handler after the user confirms, and never cleared in
        /// this window; ButtonStart_Click refuses to start a custom bootloader while it is false.
        /// </summary>
        private bool ExpertSettingsEnabled;

        public MainWindow()
        {
            InitializeComponent();
        }

#region Style

        /// <summary>
        /// Setting SelectedItem can already raise the selection handlers, which call UpdateStyle();
        /// the explicit call afterwards still applies the theme when neither selection actually
        /// changed.
        /// </summary>
        private void UpdateStyle(string accent, string theme)
        {
            ComboBoxAccent.SelectedItem = accent;
            ComboBoxTheme.SelectedItem = theme;
            UpdateStyle();
        }

        private void UpdateStyle()
        {
            // During loading the accent box is filled and selected before the theme box, so the
            // first SelectionChanged arrives with the theme still null; returning here avoids
            // building a theme name from a missing part.
            if (ComboBoxAccent.SelectedItem == null || ComboBoxTheme.SelectedItem == null)
            {
                return;
            }

            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, GetTheme(), false);
        }

        private string GetTheme()
        {
            // The theme comes first and the accent second, e.g. "Dark" and "Cobalt" give
            // "Dark.Cobalt"; the command-line "style" argument uses the same order, and
            // SelectWindow receives this same name.
            return (string)ComboBoxTheme.SelectedItem + "." + (string)ComboBoxAccent.SelectedItem;
        }

#endregion

#region Status information and user interaction

        private void UpdateStatus(string message)
        {
            // Prefixes a wall-clock time, e.g. "[14:05:09] Preset saved."
            LabelStatus.Content = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);
        }

#endregion

#region Event handling of main window

        /// <summary>
        /// The order of steps matters: combo items are filled before saved indexes are restored,
        /// saved values are restored before command-line arguments override them, and
        /// ClearCheckboxVerify runs last so it sees the final bootloader type text.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Adjust window title
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            Title = string.Format("{0} V{1}", name.Name, name.Version);

            // Upgrade settings from existing installation if necessary
            if (Properties.Settings.Default.UpdateRequired)
            {
                // Upgrade pulls in values saved by an earlier application version; clearing the
                // flag and saving stops this from running again on later starts.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpdateRequired = false;
                Properties.Settings.Default.Save();
            }

            // Available accents and themes
            string[] accents = new[] { "Red", "Green", "Blue", "Purple", "Orange", "Lime", "Emerald", "Teal", "Cyan", "Cobalt", "Indigo", "Violet", "Pink", "Magenta", "Crimson", "Amber", "Yellow", "Brown", "Olive", "Steel", "Mauve", "Taupe", "Sienna" };
            string[] themes = new[] { "Light", "Dark" };

            foreach (var a in accents)
            {
                ComboBoxAccent.Items.Add(a);
            }

            foreach (var t in themes)
            {
                ComboBoxTheme.Items.Add(t);
            }

            // Style
            string accent = Properties.Settings.Default.Accent;
            // A stored accent or theme that is not in the lists falls back to a fixed entry rather
            // than being passed to the theme manager.
            if (!accents.Contains(accent))
            {
                accent = accents[9]; // Cobalt
            }

            string theme = Properties.Settings.Default.Theme;
            if (!themes.Contains(theme))
            {
                theme = themes[1]; // Dark
            }

            // The accent is selected first, so its handler returns early in UpdateStyle while the
            // theme is still null; the theme selection or the call below then applies both
            // together.
            ComboBoxAccent.SelectedItem = accent;
            ComboBoxTheme.SelectedItem = theme;
            UpdateStyle();

            // Nominal bitrates in MBit/s: 0.1,  0.125,  0.2,  0.25,  0.4,  0.5,  0.8, 1
            string[] strNominal = new[] { "100 kBit/s", "125 kBit/s", "200 kBit/s", "250 kBit/s", "400 kBit/s", "500 kBit/s", "800 kBit/s", "1 MBit/s" };

            // Data bitrates in MBit/s: 0.5,  0.8, 1,  2,  4
            string[] strData = new[] { "500 kBit/s", "800 kBit/s", "1 MBit/s", "2 MBit/s", "4 MBit/s" };

            // Fill list box data
            foreach (var item in strNominal)
            {
                // Later code uses only the selected index (saved in settings, stored in presets
                // and passed to BitrateTools.GetBitrateFromIndex), so the position of each string
                // is what links it to a bitrate; e.g. index 5 shows "500 kBit/s".
                ComboBoxNominal.Items.Add(item);
            }

            foreach (var item in strData)
            {
                // The same index rule holds for the data phase; e.g. index 3 shows "2 MBit/s".
                ComboBoxData.Items.Add(item);
            }

            // Update device combo box
            ComboBoxDevice.ItemsSource = Enum.GetValues(typeof(ProgrammingDevice));

            // Restore project settings
            ComboBoxDevice.SelectedIndex = Properties.Settings.Default.IndexDevice;
            TextBoxIpOrHandle.Text = Properties.Settings.Default.IpOrHandle;
            TextBoxControllerIndex.Text = Properties.Settings.Default.ControllerIndex;
            // The kernel clock is stored as a number of megahertz and shown as text; it is parsed
            // again only when an update starts.
            TextBoxKernelClockMHz.Text = Properties.Settings.Default.KernelClockMHz.ToString();
            CheckBoxFd.IsChecked = Properties.Settings.Default.Fd;
            CheckBoxBrs.IsChecked = Properties.Settings.Default.Brs;
            ComboBoxNominal.SelectedIndex = Properties.Settings.Default.IndexNominal;
            ComboBoxData.SelectedIndex = Properties.Settings.Default.IndexData;
            // The bootloader type is kept as free text: ReadBootloaderType parses it with
            // Enum.TryParse, and StorePreset parses it with Enum.Parse, which throws on unknown
            // text.
            TextBoxBootloaderType.Text = Properties.Settings.Default.BootloaderType;

            CheckBoxStartCustomBootloader.IsChecked = Properties.Settings.Default.StartCustomBootloader;
            CheckBoxRxGlobalEnable.IsChecked = Properties.Settings.Default.RxGlobalEnable;
            CheckBoxRxRangeIsExtendedId.IsChecked = Properties.Settings.Default.RxRangeIsExtended;
            TextBoxRangeMinimumId.Text = Properties.Settings.Default.RangeMinimumId;
            TextBoxRangeMaximumId.Text = Properties.Settings.Default.RangeMaximumId;
            CheckBoxTxIsExtendedId.IsChecked = Properties.Settings.Default.TxIsExtended;
            TextBoxTxId.Text = Properties.Settings.Default.TxId;

            TextBoxEepromStartAddress.Text = Properties.Settings.Default.EepromStartAddress;
            TextBoxModuleId.Text = Properties.Settings.Default.ModuleId;

            // Process command line arguments
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // Only arguments of the form "key=value" are used; an argument without '=' or with
                // more than one '=' gives a split length other than 2 and is ignored, as is the
                // program path that GetCommandLineArgs returns first unless it contains exactly
                // one '='.
                string[] keyValue = arg.Split('=');
                if (keyValue.Length == 2)
                {
                    string value = keyValue[1].Trim();
                    switch (keyValue[0].Trim())
                    {
                        case "style":
                            // "style=Dark.Teal" gives theme "Dark" and accent "Teal"; without a
                            // dot the accent is empty, fails the list check, and the argument
                            // changes nothing.
                            string[] styleParts = value.Split('.');
                            theme = styleParts[0];
                            accent = styleParts.Length > 1 ? styleParts[1] : string.Empty;

                            if (accents.Contains(accent) && themes.Contains(theme))
                            {
                                UpdateStyle(accent, theme);
                            }

                            break;
                        case "preset":
                            {
                                // A preset given by argument is applied silently, without the
                                // confirmation box, and it resets the controller index to "0", so
                                // a controllerIndex argument must come after it to take effect.
                                ApplyPreset(value);
                                break;
                            }
                        case "ipOrHandle":
                            {
                                TextBoxIpOrHandle.Text = value;
                                break;
                            }
                        case "controllerIndex":
                            {
                                TextBoxControllerIndex.Text = value;
                                break;
                            }
                        case "status":
                            {
                                // Underscores become spaces, e.g. "status=Ready_to_flash" shows
                                // "Ready to flash".
                                UpdateStatus(value.Replace('_', ' '));
                                break;
                            }
                    }
                }
            }

            // Runs after all overrides, so the Verify box matches the bootloader type that is
            // finally shown.
            ClearCheckboxVerify();
        }

        /// <summary>
        /// Mirrors the restore in MetroWindow_Loaded field for field; checkbox states are stored as
        /// false when they are indeterminate.
        /// </summary>
        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Store project settings
            Properties.Settings.Default.Theme = (string)ComboBoxTheme.SelectedItem;
            Properties.Settings.Default.Accent = (string)ComboBoxAccent.SelectedItem;
            Properties.Settings.Default.IndexDevice = ComboBoxDevice.SelectedIndex;
            Properties.Settings.Default.IpOrHandle = TextBoxIpOrHandle.Text;
            Properties.Settings.Default.ControllerIndex = TextBoxControllerIndex.Text;
            Properties.Settings.Default.Fd = CheckBoxFd.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.Brs = CheckBoxBrs.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.IndexNominal = ComboBoxNominal.SelectedIndex;
            Properties.Settings.Default.IndexData = ComboBoxData.SelectedIndex;
            Properties.Settings.Default.BootloaderType = TextBoxBootloaderType.Text;

            Properties.Settings.Default.StartCustomBootloader = CheckBoxStartCustomBootloader.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.RxGlobalEnable = CheckBoxRxGlobalEnable.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.RxRangeIsExtended = CheckBoxRxRangeIsExtendedId.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.RangeMinimumId = TextBoxRangeMinimumId.Text;
            Properties.Settings.Default.RangeMaximumId = TextBoxRangeMaximumId.Text;
            Properties.Settings.Default.TxIsExtended = CheckBoxTxIsExtendedId.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.TxId = TextBoxTxId.Text;

            Properties.Settings.Default.EepromStartAddress = TextBoxEepromStartAddress.Text;
            Properties.Settings.Default.ModuleId = TextBoxModuleId.Text;

            // A single Save at the end persists all values written above together.
            Properties.Settings.Default.Save();
        }

#endregion

#region Menus

        // Mode: presets
        private void LoadPreset(bool silent, Preset preset)
        {
            // A preset without a name, as an XML file can be, is described as "XML file"; the same
            // text is used in the confirmation question and in the status line.
            string text = string.IsNullOrEmpty(preset.Name) ? "XML file" : "preset '" + preset.Name + "'";
            // In silent mode the question is skipped; otherwise any answer other than OK leaves
            // every control unchanged.
            if (!silent && MessageBoxTools.ShowQuestion("Load preset", "Settings for communication and project will be overwritten by " + text + ".") != MessageBoxResult.OK)
            {
                return;
            }

            ComboBoxDevice.SelectedItem = preset.CommunicationSettings.Device;
            TextBoxIpOrHandle.Text = preset.CommunicationSettings.IpOrHandle;
            // The communication settings used here carry no controller index, so loading a preset
            // always resets it to "0".
            TextBoxControllerIndex.Text = "0";
            CheckBoxFd.IsChecked = preset.CommunicationSettings.Fd;
            CheckBoxBrs.IsChecked = preset.CommunicationSettings.Brs;
            ComboBoxNominal.SelectedIndex = preset.CommunicationSettings.IndexNominal;
            ComboBoxData.SelectedIndex = preset.CommunicationSettings.IndexData;
            // The type is written as its enum name, so ReadBootloaderType can parse it back.
            TextBoxBootloaderType.Text = preset.CommunicationSettings.Type.ToString();

            CheckBoxStartCustomBootloader.IsChecked = preset.StartCustomBootloader;
            CheckBoxRxGlobalEnable.IsChecked = preset.Identifier.RxGlobalEnable;
            CheckBoxRxRangeIsExtendedId.IsChecked = preset.Identifier.RxRangeIsExtendedId;
            // Identifiers are shown as eight uppercase hex digits with "0x", e.g. 0x123 becomes
            // "0x00000123"; these boxes are read back later through TextParser.ToUint.
            TextBoxRangeMinimumId.Text = string.Format("0x{0:X8}", preset.Identifier.RxRangeMinimumId);
            TextBoxRangeMaximumId.Text = string.Format("0x{0:X8}", preset.Identifier.RxRangeMaximumId);
            CheckBoxTxIsExtendedId.IsChecked = preset.Identifier.TxIsExtendedId;
            TextBoxTxId.Text = string.Format("0x{0:X8}", preset.Identifier.TxId);

            TextBoxEepromStartAddress.Text = string.Format("0x{0:X8}", preset.StartAddress);
            TextBoxModuleId.Text = preset.ModuleId;

            // Capitalises the first letter for the status line, e.g. "preset 'CellSim' loaded."
            // becomes "Preset 'CellSim' loaded."; text is never empty here.
            text = text.Substring(0, 1).ToUpper() + text.Substring(1);
            UpdateStatus(text + " loaded.");
        }

        /// <summary>
        /// Returns false after ReadProjectSettings has already warned, leaving preset as an empty
        /// Preset; an unparsable bootloader type throws from Enum.Parse instead, and that exception
        /// reaches the catch in MenuItemSavePreset_Click.
        /// </summary>
        private bool StorePreset(out Preset preset)
        {
            // Store communication settings first
            preset = new Preset();
            CommunicationSettings communicationSettings = new CommunicationSettings((ProgrammingDevice)ComboBoxDevice.SelectedItem, (BootloaderType)Enum.Parse(typeof(BootloaderType), TextBoxBootloaderType.Text), TextBoxIpOrHandle.Text, CheckBoxFd.IsChecked.GetValueOrDefault(), CheckBoxBrs.IsChecked.GetValueOrDefault(), this.ComboBoxNominal.SelectedIndex, this.ComboBoxData.SelectedIndex);

            // Write description of selected bootloader to preset file
            string description = string.Empty;

            if (!ReadProjectSettings(out bool startCustomBootloader, out Identifier identifier, out uint startAddress, out string moduleId))
            {
                return false;
            }

            preset = new Preset(startCustomBootloader, communicationSettings, description, identifier, moduleId, startAddress);
            return true;
        }

        /// <summary>
        /// Shared by preset saving and update start. Every out parameter is assigned on both paths;
        /// on failure it shows its own warning and returns false with a default identifier and an
        /// empty module ID, so callers only need to return.
        /// </summary>
        private bool ReadProjectSettings(out bool startCustomBootloader, out Identifier identifier, out uint startAddress, out string moduleId)
        {
            identifier = new Identifier();

            moduleId = string.Empty;
            startCustomBootloader = CheckBoxStartCustomBootloader.IsChecked.GetValueOrDefault();

            bool rxGlobalEnable = CheckBoxRxGlobalEnable.IsChecked.GetValueOrDefault();
            bool rxRangeParsed = GetRxRange(out bool rxRangeIsExtendedId, out uint rangeMinimumId, out uint rangeMaximumId);
            bool txIsExtendedId = CheckBoxTxIsExtendedId.IsChecked.GetValueOrDefault();
            bool txIdParsed = TextParser.ToUint(TextBoxTxId.Text, out uint txId);

            // The single & runs all three parses, so TextParser.ToUint always assigns
            // startAddress, which the out parameter requires, even when an earlier parse has
            // failed.
            if (!(rxRangeParsed & txIdParsed & TextParser.ToUint(TextBoxEepromStartAddress.Text, out startAddress)))
            {
                MessageBoxTools.ShowWarning("Read project settings", "Failed to parse identifier/start address.");
                return false;
            }
            identifier = new Identifier(rxGlobalEnable, rxRangeIsExtendedId, rangeMinimumId, rangeMaximumId, txIsExtendedId, txId);
            // Only the module ID is trimmed; the identifier and address text is passed to the
            // parser unchanged.
            moduleId = TextBoxModuleId.Text.Trim();
            return true;
        }

        private bool GetRxRange(out bool rxRangeIsExtendedId, out uint rangeMinimumId, out uint rangeMaximumId)
        {
            rxRangeIsExtendedId = CheckBoxRxRangeIsExtendedId.IsChecked.GetValueOrDefault();
            // The non-short-circuit & calls both parses, so both out values are always assigned;
            // the result is true only if both succeed.
            return TextParser.ToUint(TextBoxRangeMinimumId.Text, out rangeMinimumId) & TextParser.ToUint(TextBoxRangeMaximumId.Text, out rangeMaximumId);
        }

        /// <summary>
        /// Unknown names leave the window unchanged; Enum.TryParse is case-sensitive here and also
        /// accepts numeric text, which it maps to the enum value with that number.
        /// </summary>
        private void ApplyPreset(string presetText)
        {
            if (Enum.TryParse(presetText, out Presets preset))
            {
                ApplyPreset(preset, true);
            }
        }

        private void ApplyPreset(Presets preset, bool silent)
        {
            // Loading can change the bootloader type text, so the Verify box is reset against the
            // new type.
            LoadPreset(silent, new Preset(preset));
            ClearCheckboxVerify();
        }

        private void ClearCheckboxVerify()
        {
            // The empty title keeps a parse failure silent; checkOk is then false and the box is
            // disabled.
            var checkOk = ReadBootloaderType(string.Empty, out BootloaderType bootloaderType);
            this.CheckBoxVerify.IsChecked = false;
            // Verify-only is offered only for the FDCANStdBl bootloader. The box is always
            // unchecked, so a stale choice never carries over to a new type.
            this.CheckBoxVerify.IsEnabled = checkOk && bootloaderType == BootloaderType.FDCANStdBl;
        }

        /// <summary>
        /// A non-blank title turns a parse failure into a warning with that title (as in
        /// ButtonStart_Click); a blank title fails silently (as in ClearCheckboxVerify).
        /// </summary>
        private bool ReadBootloaderType(string title, out BootloaderType bootloaderType)
        {
            if (!Enum.TryParse(this.TextBoxBootloaderType.Text, out bootloaderType))
            {
                if (!string.IsNullOrWhiteSpace(title))
                {
                    MessageBoxTools.ShowWarning(title, "Failed to parse bootloader type.");
                }

                return false;
            }

            return true;
        }

        private void MenuItemShowHandles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each channel found is formatted on its own line; Trim drops the trailing newline
                // before the list is shown, and an empty list gets a warning instead.
                var channelsInfo = PcanTools.GetAvailablePlugAndPlayDevices();
                if (channelsInfo.Count < 1)
                {
                    MessageBoxTools.ShowWarning("PCAN handles", "No devices found.");
                    return;
                }

                string text = string.Empty;
                foreach (var item in channelsInfo)
                {
                    text += PcanTools.FormatChannelName(item) + Environment.NewLine;
                }

                MessageBoxTools.ShowInformation("PCAN handles", text.Trim());
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex);
            }
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises MetroWindow_Closing, which saves the settings.
            Close();
        }

        private void MenuItemSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save preset",
                Filter = "XML files|*.xml",
                FileName = "Preset.xml"
            };

            // ShowDialog returns a nullable bool; only an explicit true continues.
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            string file = saveFileDialog.FileName;

            try
            {
                // StorePreset has already shown a warning on a parse failure, so nothing is
                // written.
                if (!StorePreset(out Preset preset))
                {
                    return;
                }

                XmlSerializer<Preset>.SerializeToFile(preset, file);
                UpdateStatus("Preset saved.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex);
            }
        }

        private void MenuItemLoadPreset_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Load preset",
                Filter = "Projects|*.xml",
                FileName = string.Empty
            };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            string file = openFileDialog.FileName;

            try
            {
                // Any read or format error falls to the catch below before a control changes;
                // otherwise LoadPreset asks for confirmation because silent is false.
                Preset preset = XmlSerializer<Preset>.DeserializeFromFile(file);
                LoadPreset(false, preset);
                ClearCheckboxVerify();
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex);
            }
        }

        private void MenuItemPresetsExpertEnableSpecialModes_Click(object sender, RoutedEventArgs e)
        {
            // On OK the expert menu item is disabled and the MSBootUpdate preset item enabled; the
            // flag then stays set for the life of the window.
            if (MessageBoxTools.ShowQuestion("Expert mode", "READ AND UNDERSTAND" + Environment.NewLine + Environment.NewLine + "Activating expert mode can irreparably damage the hardware. Any liability for damages is excluded.") != MessageBoxResult.OK)
            {
                return;
            }

            MenuItemPresetsEnableSpecialModes.IsEnabled = false;
            MenuItemPresetMSBootUpdate.IsEnabled = true;
            ExpertSettingsEnabled = true;
        }

        private void MenuItemPresetsExpertMSBootUpdate_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.MSBootUpdate, false);
        }

        private void MenuItemPresetCellSim_Click(object sender, RoutedEventArgs e)
        {
            // Like the other preset menu handlers, this one passes silent as false, so the user
            // confirms before the controls are overwritten, and the Verify box is reset
            // afterwards.
            ApplyPreset(Presets.CellSim, false);
        }

        private void MenuItemPresetCellCycle_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.CellCycle, false);
        }

        private void MenuItemPresetHvDcDc_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.HvDcDc, false);
        }

        private void MenuItemPresetClassD_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.ClassD, false);
        }

        private void MenuItemPresetPowerSwitch_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.PowerSwitch, false);
        }

        private void MenuItemPresetSenseBuck_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.SenseBuck, false);
        }

        private void MenuItemPresetCmmMm_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.CmmMm, false);
        }

        private void MenuItemPresetSelftestBackplaneClassic_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.SelftestBackplaneClassic, false);
        }

        private void MenuItemPresetSelftestBackplaneFd_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.SelftestBackplaneFd, false);
        }

        private void MenuItemPresetCurrentSourceHv_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.CurrentSourceHv, false);
        }

        private void MenuItemPresetCurrentSourceLaser_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.CurrentSourceLaser, false);
        }

        private void MenuItemPresetCurrentSourceMidAdvanced_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(Presets.CurrentSourceMidAdvanced, false);
        }

#endregion

#region Controls

        private void ComboBoxAccent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStyle();
        }

        private void ComboBoxTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStyle();
        }

        private void ComboBoxDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs whenever the selection changes, including when saved settings, presets or the
            // item source set the device, so the Ping button and labels follow every change.
            ProgrammingDevice device = (ProgrammingDevice)ComboBoxDevice.SelectedItem;
            // Every device except PCAN is reached over IP, so Ping and the "IP" label apply to all
            // of them.
            bool isPcan = device != ProgrammingDevice.PCAN;
            // Only CANny_EcbTcp and MesSy2FD use the controller index; for other devices it is
            // disabled but still kept in the text box.
            bool isControllerIndexEnabled = device == ProgrammingDevice.CANny_EcbTcp || device == ProgrammingDevice.MesSy2FD;
            ButtonPing.IsEnabled = isPcan;
            LabelIpOrHandle.Content = isPcan ? "IP" : "Handle (dec)";
            TextBoxControllerIndex.IsEnabled = isControllerIndexEnabled;
        }

        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            // Checked before any parsing, so this warning takes priority over all other input
            // errors.
            if (!this.ExpertSettingsEnabled && this.CheckBoxStartCustomBootloader.IsChecked.GetValueOrDefault())
            {
                MessageBoxTools.ShowWarning("Start update", "Start of custom bootloader requested, expert mode must be activated.");
                return;
            }

            if (!this.ReadBootloaderType("Start update", out BootloaderType bootloaderType))
            {
                return;
            }

            // Both timings come from the selected indexes; the data timing is computed and passed
            // on even when FD is unchecked.
            BitTiming nominalTiming = BitrateTools.GetBitrateFromIndex(isNominal: true, ComboBoxNominal.SelectedIndex);
            BitTiming dataTiming = BitrateTools.GetBitrateFromIndex(false, ComboBoxData.SelectedIndex);
            ProgrammingDevice device = (ProgrammingDevice)ComboBoxDevice.SelectedItem;
            // The text box holds megahertz but the connection string gets hertz, e.g. "80" becomes
            // 80000000.
            if (!int.TryParse(TextBoxKernelClockMHz.Text, out int kernelClockMHz) || Math.Abs((long)kernelClockMHz) > int.MaxValue / 1000000)
            {
                // The limit is int.MaxValue / 1000000 = 2147, so "2147" is accepted while "2148"
                // is rejected because 2148000000 would overflow int; the cast to long keeps
                // Math.Abs from throwing on int.MinValue.
                MessageBoxTools.ShowWarning("Start update", "Failed to parse kernel clock.");
                return;
            }

            // From here on kernelClockMHz holds hertz.
            kernelClockMHz *= 1000000;
            bool fd = this.CheckBoxFd.IsChecked.GetValueOrDefault();
            bool brs = this.CheckBoxBrs.IsChecked.GetValueOrDefault();
            bool verifyOnly = this.CheckBoxVerify.IsChecked.GetValueOrDefault();

            // Get project settings
            if (!ReadProjectSettings(out bool startCustomBootloader, out Identifier identifier, out uint startAddress, out string moduleId))
            {
                return;
            }

            // Connection info
            string ipOrHandle = TextBoxIpOrHandle.Text;

            // Blank or whitespace-only text is rejected; other text is used untrimmed.
            if (string.IsNullOrWhiteSpace(ipOrHandle))
            {
                MessageBoxTools.ShowWarning("Start update", "IP address/PCAN handle empty.");
                return;
            }

            string connection;
            // PCAN uses a decimal handle, EcbUdp a plain IP, and all other devices add the target
            // and controller index. Clock, FD and BRS are then appended to every form.
            if (device == ProgrammingDevice.PCAN)
            {
                connection = "handle=" + ipOrHandle;
            }
            else if (device == ProgrammingDevice.EcbUdp)
            {
                connection = "ip=" + ipOrHandle;
            }
            else
            {
                connection = string.Format("target={0}; ip={1}; controllerIndex={2}", device, ipOrHandle, TextBoxControllerIndex.Text);
            }

            // Bools format as "True"/"False", so PCAN handle 81 at 80 MHz with FD on and BRS off
            // gives "handle=81; clock=80000000; fd=True; brs=False".
            connection += string.Format("; clock={0}", kernelClockMHz);
            connection += string.Format("; fd={0}", fd);
            connection += string.Format("; brs={0}", brs);

            // Flash image
            FlashImageFormat flashImageFormat;
            string filter;
            if (bootloaderType == BootloaderType.FDCANStdBl)
            {
                // The image filter comes first and the WAD filter is appended below, so a
                // FilterIndex of 1 means the bootloader's own format and 2 means WAD.
                flashImageFormat = FlashImageFormat.TinyImg;
                filter = "TINYIMG|*.tinyimg; *.tinyimg1; *.tinyimg2";
            }
            else if (bootloaderType == BootloaderType.MSBoot)
            {
                flashImageFormat = FlashImageFormat.BootImg;
                filter = "BOOTIMG|*.bootimg";
            }
            else
            {
                // Only FDCANStdBl and MSBoot map to an image format; any other parsed type
                // throws here on the UI thread.
                throw new NotImplementedException("Selected bootloader type not implemented.");
            }

            filter += "|WAD|*.wad";

            var openFileDialog = new OpenFileDialog
            {
                Title = "Open flash image",
                Filter = filter,
                FileName = string.Empty
            };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            string file = openFileDialog.FileName;
            byte[] image = null;

            try
            {
                // FilterIndex is the 1-based filter the user chose in the dialog, not the file's
                // extension, so a .wad file opened under the first filter is read as raw bytes.
                if (openFileDialog.FilterIndex == 2)
                {
                    var lumps = Wad.GetLumpNames(file);
                    // The picker receives the current theme name so it matches the main window; a
                    // blank SelectedLump is treated as cancel and no update starts.
                    var selectWindow = new SelectWindow(this.GetTheme(), lumps);
                    selectWindow.ShowDialog();
                    if (string.IsNullOrWhiteSpace(selectWindow.SelectedLump))
                    {
                        return;
                    }
                    // Only the chosen lump's bytes become the image; the WAD file path is still
                    // passed to FlashImage.
                    image = Wad.ExtractLump(file, selectWindow.SelectedLump);
                }
                else
                {
                    image = File.ReadAllBytes(file);
                }
            }
            catch (Exception ex)
            {
                // A read failure is reported and no update thread is started.
                MessageBoxTools.ShowException(ex);
                return;
            }

            // Every setting is read on the UI thread beforehand and captured in the lambda,
            // because BootloaderThread runs outside the dispatcher and reaches controls only
            // through Dispatcher.Invoke.
            Thread thread = new Thread(() => BootloaderThread(bootloaderType, device, identifier, moduleId, connection, nominalTiming, dataTiming, new FlashImage(file, flashImageFormat, startAddress, image), new Options(verifyOnly, startCustomBootloader)));
            thread.Start();
        }

        private void ButtonPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any status other than Success, e.g. TimedOut, is shown as a warning with the
                // status name; exceptions from the call go to the exception box.
                IPStatus status = NetworkTools.Ping(TextBoxIpOrHandle.Text, "Etiam tacere est respondere.", 100).Status;
                if (status == IPStatus.Success)
                {
                    MessageBoxTools.ShowInformation("Ping", string.Format("{0}", status));
                }
                else
                {
                    MessageBoxTools.ShowWarning("Ping", string.Format("{0}", status));
                }
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex);
            }
        }

        private void ButtonSaveLog_Click(object sender, RoutedEventArgs e)
        {
            // Check if log is available
            string log = TextBoxLog.Text.Trim();
            // Trimmed first, so a whitespace-only log counts as no log.
            if (string.IsNullOrEmpty(log))
            {
                MessageBoxTools.ShowWarning("Save log file", "No log available.");
                return;
            }

            // Open dialog
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Save log file",
                Filter = "Text files|*.txt",
                FileName = "Log.txt"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Writing a one-element array stores the whole log followed by a single
                    // newline, replacing any existing file.
                    File.WriteAllLines(saveFileDialog.FileName, new[] { log });
                    UpdateStatus("Log file saved.");
                }
                catch (Exception ex)
                {
                    MessageBoxTools.ShowException(ex);
                }
            }
        }

#endregion

#region Log

        /// <summary>
        /// Called from the bootloader thread; Dispatcher.Invoke blocks until the UI thread has
        /// appended the line (e.g. "[14:05:09:123] text ") and then scrolled, so log lines keep
        /// their order.
        /// </summary>
        private void UpdateLog(string text)
        {
            Dispatcher.Invoke(() => TextBoxLog.Text += string.Format("[{0:HH:mm:ss:fff}] {1} {2}", DateTime.Now, text, Environment.NewLine));
            Dispatcher.Invoke(() =>
            {
                TextBoxLog.ScrollToEnd();
            });
        }

#endregion

#region Bootloader

        /// <summary>
        /// With false it shows the wait cursor, disables the three group boxes and clears the log
        /// so each run starts with an empty log; with true it restores the default cursor and keeps
        /// the log.
        /// </summary>
        private void LockUnlockControls(bool enabled)
        {
            Dispatcher.Invoke(() => Mouse.OverrideCursor = enabled ? null : Cursors.Wait);
            Dispatcher.Invoke(() => GroupBoxProgrammingDevice.IsEnabled = enabled);
            Dispatcher.Invoke(() => GroupBoxLog.IsEnabled = enabled);
            Dispatcher.Invoke(() => GroupBoxProject.IsEnabled = enabled);
            if (!enabled)
            {
                Dispatcher.Invoke(() =>
                {
                    TextBoxLog.Clear();
                });
            }
        }

        private void BootloaderThread(BootloaderType bootloaderType, ProgrammingDevice device, Identifier identifier, string moduleId, string connection, BitTiming nominalTiming, BitTiming dataTiming, FlashImage image, Options options)
        {
            try
            {
                // Locking, and so clearing the log, comes before subscribing, so no status line
                // from this run is wiped.
                LockUnlockControls(false);

                // Subscribes to a static event and removes the handler in the finally block, so
                // each run has exactly one handler attached and handlers do not pile up across
                // runs.
                Notifier.StatusUpdated += OnStatusUpdated;

                IBootloader bootloader;
                if (bootloaderType == BootloaderType.FDCANStdBl)
                {
                    // Only this bootloader receives the verify-only and custom-start options;
                    // MsBoot is created without them.
                    bootloader = new FdCanStandardBootloader(options.VerifyOnly, options.StartCustomBootloader);
                }
                else if (bootloaderType == BootloaderType.MSBoot)
                {
                    bootloader = new MsBoot();
                }
                else
                {
                    throw new NotImplementedException("Selected bootloader type not implemented.");
                }

                bootloader.Start(device, identifier, moduleId, connection, nominalTiming, dataTiming, image);
            }
            catch
            {
                // Any exception, including the NotImplementedException above, ends in this one
                // fixed log line, and its details are not shown.
                UpdateLog("UPDATE FAILED (EXCEPTION).");
            }
            finally
            {
                // Runs on success and failure alike, so the controls and cursor are always
                // restored before the handler is removed.
                LockUnlockControls(true);

                Notifier.StatusUpdated -= OnStatusUpdated;
            }
        }

        /// <summary>
        /// Runs on whatever thread raises the event; UpdateLog moves the text onto the UI thread.
        /// </summary>
        private void OnStatusUpdated(object sender, StatusEventArgs e)
        {
            UpdateLog(e.Text);
        }
#endregion
    }
}
