/*
 * Main window of a desktop tool that talks to a measurement device through a gateway and shows its
 * readings. On load it reads chart options from the command line, restores saved settings and the
 * theme, prepares a live chart, and checks for updates at most once every 30 days. Connecting
 * stores a Gateway in Comm; almost every device command then combines Comm with the board and
 * channel picked in ComboBoxBoardAndChannel. A DispatcherTimer, started by the auto-update check
 * box, polls cyclic messages into the data grid and appends the selected channel's current to a
 * chart whose time window slides with each sample. Configuration, ISOTP and calibration data move
 * between device, text boxes, ParametersWindow and XML files as serialized strings, and the
 * connection settings are saved on closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using RENDANOR.CMMxCH.Base;
using RENDANOR.CMMxCH.Shared;
using RENDANOR.CMMxCH.Shared.Base;
using RENDANOR.masp1.Shared;
using RENDANOR.masp1.Shared.Base;
using LiveCharts;
using LiveCharts.Configurations;
using RENDANOR.CMMxCH.Properties;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace RENDANOR.CMMxCH
{
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Null means "not connected", and IsConnected tests only this. ButtonConnect_Click and
        /// ButtonDetectBaudrate_Click assign it. Disconnecting and a failed connect set it back to
        /// null.
        /// </summary>
        private Gateway Comm;
        /// <summary>
        /// Filled by Comm.Open on connect. Its device IDs populate the board/channel list, and
        /// ButtonGatewayInformation_Click refreshes it in place.
        /// </summary>
        private GatewayInformation GatewayInfo;

        /// <summary>
        /// Set by the board/channel combo box and consumed once by UpdateDataGrid. The chart is
        /// then cleared before the first sample of the newly selected channel, so two channels
        /// never share one plot.
        /// </summary>
        private bool SelectionChanged;

        /// <summary>
        /// Firmware is compared as major.minor. A gateway reporting 9.17 is older than 9.18 and
        /// gets a warning on connect, but the connection still goes ahead.
        /// </summary>
        private readonly Version MinimumGatewayVersion = new Version(9, 18);
        /// <summary>
        /// Its interval and Tick handler are set once in MetroWindow_Loaded. StopStartTimer is what
        /// starts it, and UpdateDataGrid stops it on an error.
        /// </summary>
        private readonly DispatcherTimer TimerAutoUpdate = new DispatcherTimer();

        /// <summary>
        /// Holds only major and minor, with build and revision forced to 0. The update check
        /// compares against this value, not the full assembly version.
        /// </summary>
        private Version ApplicationVersion;

        /// <summary>
        /// Number of samples kept on the chart. The command line argument chartNumberOfValues can
        /// override it, clamped to 10..1000.
        /// </summary>
        private int ChartNumberOfValues = 40;
        /// <summary>
        /// Polling period in milliseconds, used for the timer, the axis step and the axis window.
        /// The command line argument chartInterval can override it, clamped to 100..10000.
        /// </summary>
        private int ChartInterval = 1000;

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();
        }

        #endregion

        #region Window methods

        /// <summary>
        /// Startup order matters here. Command line values must be read before the timer interval
        /// and InitChart use ChartInterval and ChartNumberOfValues. The combo boxes must be filled
        /// before UpdateStyle can build a theme name.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            {
                var name = Assembly.GetExecutingAssembly().GetName();
                // Dropping build and revision means a newer build of the same major.minor never
                // counts as an update.
                ApplicationVersion = new Version(name.Version.Major, name.Version.Minor, 0, 0);
                // The title still shows the full four-part assembly version.
                Title = string.Format("{0} V{1}", name.Name, name.Version);
            }

            #region Command line arguments

            {
                var message = string.Empty;

                // Each argument is split on '='; only entries with exactly one '=' are considered.
                // Bare words, the executable path and values like "a=b=c" are ignored, and unknown
                // keys are skipped silently.
                foreach (var arg in Environment.GetCommandLineArgs())
                {
                    var split = arg.Split(new[] { '=' });

                    if (split.Length == 2)
                    {
                        var key = split[0].Trim();
                        var value = split[1].Trim();

                        // Out-of-range values are clamped rather than rejected:
                        // chartNumberOfValues=5 becomes 10 and 5000 becomes 1000. A value that
                        // does not parse as an integer is ignored and the default of 40 stays.
                        if (key == "chartNumberOfValues")
                        {
                            if (int.TryParse(value, out var numberOfValues))
                            {
                                if (numberOfValues < 10)
                                    numberOfValues = 10;

                                if (numberOfValues > 1000)
                                    numberOfValues = 1000;

                                ChartNumberOfValues = numberOfValues;
                                message += string.Format("chartNumberOfValues={0} ", ChartNumberOfValues);
                            }
                        }

                        // Same clamping for the polling period: chartInterval=50 becomes 100 ms
                        // and 20000 becomes 10000 ms. A value that does not parse leaves 1000 ms.
                        if ((key == "chartInterval") && int.TryParse(value, out var interval))
                        {
                            if (interval < 100)
                                interval = 100;

                            if (interval > 10000)
                                interval = 10000;

                            ChartInterval = interval;
                            message += string.Format("chartInterval={0} ", ChartInterval);
                        }
                    }
                }

                // The accepted values are shown only when at least one argument was applied, e.g.
                // "chartNumberOfValues=200 chartInterval=500".
                if (message != string.Empty)
                    UpdateStatusMessage(message.Trim());
            }

            // Milliseconds are converted to seconds as a double, so 250 becomes 0.25 s. The Tick
            // handler is attached only here, once per window.
            TimerAutoUpdate.Interval = TimeSpan.FromSeconds(ChartInterval / 1000.0);
            TimerAutoUpdate.Tick += UpdateDataGrid;

            #endregion

            #region Read and update settings

            {
                // Standard settings-upgrade step: Upgrade copies values saved by a previous
                // application version. Clearing and saving the flag makes this happen only on the
                // first run after an upgrade.
                if (Settings.Default.UpdateRequired)
                {
                    Settings.Default.Upgrade();
                    Settings.Default.UpdateRequired = false;
                    Settings.Default.Save();
                }

                TextBoxIpAddress.Text = Settings.Default.Address;

                // The stored string is deserialized and serialized again, so the text box always
                // shows it in the form Serialize produces.
                TextBoxCanConfigurationGateway.Text = CanConfigurationEnum.Serialize(CanConfigurationEnum.Deserialize(Settings.Default.CanConfigurationGateway));

                // http://mahapps.com/docs/introduction/accents/

                string[] accents =
                {
                    "Red", "Green", "Blue", "Purple", "Orange", "Lime",
                    "Emerald", "Teal", "Cyan", "Cobalt", "Indigo", "Violet", "Pink", "Magenta", "Crimson", "Amber",
                    "Yellow", "Brown", "Olive", "Steel", "Mauve", "Taupe", "Sienna",
                };

                // The style name built by GetStyle is "Theme.Accent", e.g. "Dark.Cobalt", so these
                // entries must be valid theme and accent names for ThemeManager.
                string[] themes =
                {
                    "Light", "Dark"
                };

                foreach (var item in accents)
                    ComboBoxAccent.Items.Add(item);

                foreach (var item in themes)
                    ComboBoxTheme.Items.Add(item);

                var accent = Settings.Default.Accent;

                // A saved accent that is not in the list falls back to accents[9] ("Cobalt"); a
                // saved theme that is not listed falls back to themes[1] ("Dark").
                if (!accents.Contains(accent))
                    accent = accents[9];

                var theme = Settings.Default.Theme;

                if (!themes.Contains(theme))
                    theme = themes[1];

                // While the accent is set first, the theme combo has no selection yet, so an
                // UpdateStyle triggered by that selection change returns early. The explicit call
                // below applies the style once both values are set.
                ComboBoxAccent.SelectedItem = accent;
                ComboBoxTheme.SelectedItem = theme;
            }

            UpdateStyle();

            #endregion

            #region Initialize chart

            // Must run after the command line values are known, because the axis step and the
            // initial axis window are computed from them.
            InitChart();

            #endregion

            Show();

            #region Automatic update

            {
                // Whole days since 1970-01-01 in UTC. For example, if the last check was stored as
                // day 19000, a check runs once today's value reaches 19030. The new day is saved
                // before checking, so a failed or silent check also waits another 30 days.
                int epochDays = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalDays;
                if ((epochDays - Settings.Default.EpochDaysLastUpdate) >= 30)
                {
                    Settings.Default.EpochDaysLastUpdate = epochDays;
                    Settings.Default.Save();

                    CheckForUpdate(silent: true);
                }
            }

            #endregion
        }

        /// <summary>
        /// Persists the connection address, the gateway CAN string and the chosen theme and accent,
        /// so the next start in MetroWindow_Loaded restores them.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            Settings.Default.Address = TextBoxIpAddress.Text;
            Settings.Default.CanConfigurationGateway = TextBoxCanConfigurationGateway.Text;
            Settings.Default.Theme = (string)ComboBoxTheme.SelectedItem;
            Settings.Default.Accent = (string)ComboBoxAccent.SelectedItem;
            Settings.Default.Save();
        }
        #endregion

        #region Chart members

        /// <summary>
        /// Chart data bound through DataContext = this. LiveCharts redraws when items are added or
        /// removed, so no property notification is needed for the collection itself.
        /// </summary>
        public ChartValues<MeasureModel> ChartValues { get; set; }
        /// <summary>
        /// Turns an X value, which is DateTime ticks, back into an "HH:mm:ss" axis label.
        /// </summary>
        public Func<double, string> DateTimeFormatter { get; set; }
        /// <summary>
        /// AxisStep and AxisUnit are assigned once in InitChart before DataContext is set, so they
        /// do not raise PropertyChanged.
        /// </summary>
        public double AxisStep { get; set; }
        public double AxisUnit { get; set; }

        private double _AxisMax;
        /// <summary>
        /// Changes with every sample, so it raises PropertyChanged to make the bound axis scroll.
        /// </summary>
        public double AxisMax
        {
            get { return _AxisMax; }
            set
            {
                _AxisMax = value;
                OnPropertyChanged("AxisMax");
            }
        }

        private double _AxisMin;
        /// <summary>
        /// Lower edge of the visible time window, updated together with AxisMax in SetAxisLimits.
        /// </summary>
        public double AxisMin
        {
            get { return _AxisMin; }
            set
            {
                _AxisMin = value;
                OnPropertyChanged("AxisMin");
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached, such as the chart bindings
        /// created once DataContext is this window.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Chart methods

        /// <summary>
        /// Registers a global LiveCharts mapping for MeasureModel: X is the sample time in ticks
        /// and Y is the value. Properties are filled before DataContext is assigned, so the
        /// bindings see complete values on their first read.
        /// </summary>
        private void InitChart()
        {
            Charting.For<MeasureModel>(Mappers.Xy<MeasureModel>()
                .X(model => model.DateTime.Ticks)
                .Y(model => model.Value));

            ChartValues = new ChartValues<MeasureModel>();
            DateTimeFormatter = value => new DateTime((long)value).ToString("HH:mm:ss");

            // One label per poll period. For example, 1000 ms gives 10,000,000 ticks between
            // labels.
            AxisStep = TimeSpan.FromSeconds(ChartInterval / 1000.0).Ticks;
            // 1E7 ticks is one second, because a DateTime tick is 100 ns.
            AxisUnit = 1E7;

            SetAxisLimits(DateTime.Now);

            DataContext = this;
        }

        /// <summary>
        /// Plots only while auto update is checked, so a manual refresh fills the grid but never
        /// adds points. A sample is added first, and then the oldest is dropped, which keeps at
        /// most ChartNumberOfValues points.
        /// </summary>
        private void AddValueToChart(double current)
        {
            if (!(CheckBoxAutoUpdate.IsChecked == true))
                return;

            // NaN lets LiveCharts pick the Y-axis maximum automatically from the current data.
            Chart.AxisY[0].MaxValue = double.NaN;

            DateTime now = DateTime.Now;
            ChartValues.Add(new MeasureModel(now, current));

            SetAxisLimits(now);

            // Only one point is removed per call, which is enough because only one is added per
            // call.
            if (ChartValues.Count > ChartNumberOfValues)
                ChartValues.RemoveAt(0);
        }

        /// <summary>
        /// Slides the window so it holds exactly ChartNumberOfValues poll periods. With 1000 ms and
        /// 40 values: max is now + 1 s and min is now - 39 s. The oldest of 40 samples sits at the
        /// left edge, and the newest leaves one period of space on the right.
        /// </summary>
        private void SetAxisLimits(DateTime now)
        {
            AxisMax = now.Ticks + TimeSpan.FromSeconds(ChartInterval / 1000.0).Ticks;
            AxisMin = now.Ticks - TimeSpan.FromSeconds((ChartNumberOfValues - 1) * (ChartInterval / 1000.0)).Ticks;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Asks the update server for two values: the latest stable version and the download
        /// location. Updater.GetValues writes the answers into the UpdateQuery objects. With silent
        /// true, messages for invalid answers, "up to date" and exceptions are suppressed, but an
        /// available update is still reported. The wait cursor is reset in finally on every path.
        /// </summary>
        private void CheckForUpdate(bool silent)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            var queries = new UpdateQuery[]
            {
                new UpdateQuery("gui", "stable"),
                new UpdateQuery("gui", "download")
            };

            try
            {
                Updater.GetValues(@"https://updates.example/autoupdater/cmm-mm.conf", queries);

                // When not silent, the first invalid answer ends the check with a warning. When
                // silent, the loop does not stop, and any exception from using the values below is
                // caught and not shown.
                foreach (var item in queries)
                {
                    if (!item.ResponseValid && !silent)
                    {
                        MessageBoxTools.ShowWarning("Check for update", string.Format("Invalid response for key '{0}/{1}'.", item.RequestModule, item.RequestKey));
                        return;
                    }
                }

                // queries[0] is the stable version. An update counts as available only when it is
                // strictly newer than ApplicationVersion.
                var latestVersion = new Version(queries[0].ResponseValue);
                var updateAvailable = latestVersion.CompareTo(ApplicationVersion) > 0;

                var message = string.Empty;
                message += string.Format("Latest application version: {0}{1}", latestVersion, Environment.NewLine);
                message += string.Format("Used application version: {0}", ApplicationVersion);
                message += Environment.NewLine + Environment.NewLine;

                var downloadUrl = @"https://" + queries[1].ResponseValue;
                var pingOk = true;

                // Reachability probe with a 100 ms timeout. Any exception, including a timeout,
                // counts as unreachable. The result decides between offering the browser download
                // and showing the contact message.
                WebRequest webReq = WebRequest.Create(downloadUrl);
                webReq.Timeout = 100;
                try
                {
                    webReq.GetResponse();
                }
                catch (Exception)
                {
                    pingOk = false;
                }

                if (updateAvailable)
                {
                    if (pingOk)
                    {
                        message += "Update available, open browser to start download?";
                        if (MessageBoxTools.ShowQuestion("Check for update", message, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            // The URL is handed to Process.Start, which opens it with the shell's
                            // default handler.
                            Process.Start(downloadUrl);
                        }
                    }
                    else
                    {
                        message += "Update available, pleace contact RENDANOR support.";
                        MessageBoxTools.ShowWarning("Check for update", message);
                    }
                }
                else
                {
                    message += "Application is up to date.";
                    if (!silent)
                    {
                        MessageBoxTools.ShowInformation("Check for update", message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    MessageBoxTools.ShowException(ex, logException: true);
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Needs both a theme and an accent. Until both combo boxes have a selection the call does
        /// nothing.
        /// </summary>
        private void UpdateStyle()
        {
            if ((ComboBoxAccent.SelectedItem == null) || (ComboBoxTheme.SelectedItem == null))
                return;

            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, GetStyle());
        }

        private string GetStyle()
        {
            return (string)ComboBoxTheme.SelectedItem + "." + (string)ComboBoxAccent.SelectedItem;
        }

        /// <summary>
        /// Checks only whether Comm exists, not whether the gateway still answers. The timer passes
        /// showWarning false so a poll never opens a dialog.
        /// </summary>
        private bool IsConnected(bool showWarning)
        {
            if (Comm == null)
            {
                if (showWarning)
                    MessageBoxTools.ShowWarning("Communication", "Gateway not connected.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefixes a local time with milliseconds, e.g. "[14:03:07.215] Data grid updated.".
        /// </summary>
        private void UpdateStatusMessage(string message)
        {
            LabelStatus.Content = string.Format("[{0:HH:mm:ss.fff}] {1}", DateTime.Now, message);
        }

        /// <summary>
        /// Connection inputs (address, gateway CAN string, connect, baud detection) are enabled
        /// only while disconnected. Device-related buttons and group boxes are enabled only while
        /// connected.
        /// </summary>
        private void UnLockControls(bool isConnected)
        {
            TextBoxCanConfigurationGateway.IsEnabled = !isConnected;
            TextBoxIpAddress.IsEnabled = !isConnected;
            ButtonConnect.IsEnabled = !isConnected;
            ButtonDisconnect.IsEnabled = isConnected;
            ButtonGatewayInformation.IsEnabled = isConnected;
            ButtonGatewayReset.IsEnabled = isConnected;
            ButtonDetectBaudrate.IsEnabled = !isConnected;
            GroupBoxBoardAndChannel.IsEnabled = isConnected;
            GroupBoxCanConfiguration.IsEnabled = isConnected;
            GroupBoxChannelConfiguration.IsEnabled = isConnected;
            GroupBoxChannelOnOff.IsEnabled = isConnected;
            GroupBoxIsoTpConfiguration.IsEnabled = isConnected;
            GroupBoxCalibration.IsEnabled = isConnected;
            GroupBoxMeasurement.IsEnabled = isConnected;

            // Unchecking auto update on disconnect lets its Unchecked handler stop the polling
            // timer and hide the chart.
            if (!isConnected)
                CheckBoxAutoUpdate.IsChecked = false;
        }

        /// <summary>
        /// Parses the text that ButtonConnect_Click put into the combo box, "Board {0}, channel
        /// {1}". It splits at the comma and keeps only digits, so "Board 2, channel 5" gives 2 and
        /// 5. With no selection, or a number above 255, it throws; callers catch this in their own
        /// try blocks.
        /// </summary>
        public void GetSelectedBoardAndChannel(out byte board, out byte channel)
        {
            var parts = ((string)ComboBoxBoardAndChannel.SelectedItem).Split(new char[] { ',' });
            board = byte.Parse(Regex.Replace(parts[0], "[^0-9]", ""));
            channel = byte.Parse(Regex.Replace(parts[1], "[^0-9]", ""));
        }

        #endregion

        #region Update DataGrid

        /// <summary>
        /// Called by the timer tick and by manual refresh, and returns silently when not connected.
        /// It reads all slots, fetches their cyclic messages, maps each slot to a board and
        /// channel, and replaces the grid's ItemsSource with a new list. Only the currently
        /// selected channel feeds the chart and the status label.
        /// </summary>
        private void UpdateDataGrid(object sender, EventArgs e)
        {
            if (!IsConnected(showWarning: false))
                return;

            try
            {
                Comm.GetAllSlots(out List<ushort> allSlots);

                GetSelectedBoardAndChannel(out byte selectedBoard, out byte selectedChannel);

                Comm.ReadCyclicMessages(allSlots, out List<MessagePackerDataConverted> cyclicMessages);

                var measuredValuesList = new List<BoardChannelMeasuredValues>();

                foreach (var item in cyclicMessages)
                {
                    Comm.GetBoardAndChannelBySlot(item.Slot, out int board, out int channel);

                    measuredValuesList.Add(new BoardChannelMeasuredValues(board, channel, item.MeasuredValues, item.Counter));

                    if ((board == selectedBoard) && (channel == selectedChannel))
                    {
                        var current = item.MeasuredValues.Current;
                        var voltageDrop = item.MeasuredValues.VoltageDrop;
                        var range = item.MeasuredValues.Range;

                        // The flag is checked only when a sample of the selected channel arrives,
                        // so the clear happens right before that channel's first point.
                        if (SelectionChanged)
                        {
                            SelectionChanged = false;
                            ChartValues.Clear();
                        }

                        AddValueToChart(current);
                        LabelChartStatus.Content = $"Board {selectedBoard}, channel {selectedChannel} ({Tools.FormatMeasurement(current, "A")} / {Tools.FormatMeasurement(voltageDrop, "V")} / range {range})";
                    }
                }

                DataGridMeasuredValues.ItemsSource = measuredValuesList;

                UpdateStatusMessage("Data grid updated.");
            }
            catch (Exception ex)
            {
                TimerAutoUpdate.Stop();
                CheckBoxAutoUpdate.IsChecked = false;

                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        #endregion

        #region On/off control methods

        /// <summary>
        /// Switches only the selected channel. The overload taking a byte switches a whole board
        /// with a mask; the buttons use 0xff for all on and 0x00 for all off.
        /// </summary>
        private void ModuleOnOffControl(bool on)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.ModuleOnOffControl(board, channel, on);
                UpdateStatusMessage("On/off control (module) sent.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        private void ModuleOnOffControl(byte mask)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.ModuleOnOffControl(board, mask);
                UpdateStatusMessage("On/off control (board) sent.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// disable true turns calibration off for the selected channel and false turns it back on.
        /// </summary>
        private void CalibrationDisableEnableControl(bool disable)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.CalibrationDisableEnableControl(board, channel, disable);
                UpdateStatusMessage("On/off control (calibration) sent.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        #endregion

        #region TimerAutoUpdate

        /// <summary>
        /// Runs on both check and uncheck and reads the check box to decide. The chart is cleared
        /// either way. Manual refresh is disabled and the chart shown only while auto update is on.
        /// Stop followed by Start restarts the interval from zero.
        /// </summary>
        private void StopStartTimer()
        {
            ChartValues.Clear();

            var state = CheckBoxAutoUpdate.IsChecked.GetValueOrDefault();

            ButtonUpdate.IsEnabled = !state;

            var visibility = state ? Visibility.Visible : Visibility.Hidden;
            Chart.Visibility = visibility;
            LabelChartStatus.Visibility = visibility;

            TimerAutoUpdate.Stop();
            if (state)
                TimerAutoUpdate.Start();
        }

        #endregion

        #region Parser methods

        /// <summary>
        /// The text box holds milliseconds and the device expects seconds, so "250" becomes 0.25f.
        /// The check box maps to 1 or 0. On a parse failure it warns and returns false, leaving
        /// channelConfiguration as a fresh default object that callers do not send.
        /// </summary>
        private bool ParseChannelConfiguration(out ChannelConfiguration channelConfiguration)
        {
            channelConfiguration = new ChannelConfiguration();

            if (!TextParser.ToDouble(TextBoxInterval.Text, out double interval))
            {
                MessageBoxTools.ShowWarning("Set channel configuration", "Failed to parse measurement interval.");
                return false;
            }

            channelConfiguration.OnOffDefaultValue = CheckBoxOnOffDefaultValue.IsChecked.GetValueOrDefault() ? (byte)1 : (byte)0;
            channelConfiguration.MeasuredValuesInterval = (float)interval / 1000.0f;

            return true;
        }

        /// <summary>
        /// On a parse failure the text box is overwritten with the serialized result of
        /// deserializing an empty string, which the warning calls the default settings. Callers
        /// then abort, and ButtonCalibrationToXml_Click writes no file.
        /// </summary>
        private bool ParseCalibrationData(out CalibrationDataGrid calibrationDataGrid)
        {
            calibrationDataGrid = CalibrationDataGrid.Deserialize(TextBoxCalibration.Text);
            if (!calibrationDataGrid.Result)
            {
                TextBoxCalibration.Text = CalibrationDataGrid.Serialize(CalibrationDataGrid.Deserialize(string.Empty));
                MessageBoxTools.ShowWarning("Set calibration", "Failed to parse calibration data. Default settings have been restored.");
                return false;
            }

            return true;
        }

        #endregion

        #region Helper methods for external applications

        /// <summary>
        /// The executable path is relative to the application's base directory. A missing file
        /// gives a warning instead of an exception, and null arguments become an empty string.
        /// </summary>
        private void StartExternalApplication(string executable, string arguments)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, executable);
            if (!File.Exists(path))
            {
                MessageBoxTools.ShowWarning("External application", "File '" + path + "' not found.");
                return;
            }

            Process.Start(path, arguments ?? "");
        }

        /// <summary>
        /// The folder path is relative to the application's base directory and is opened through
        /// Process.Start. A missing folder is reported with its full path.
        /// </summary>
        private void OpenDirectory(string subDirectory)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subDirectory);
            if (!Directory.Exists(path))
            {
                MessageBoxTools.ShowWarning(subDirectory, "Path not found." + Environment.NewLine + Environment.NewLine + path);
                return;
            }

            Process.Start(path);
        }

        #endregion

        #region Menu event handlers

        /// <summary>
        /// Passes the current style name so the started program can use the same theme.
        /// </summary>
        private void MenuItemBootloaderGateway_Click(object sender, RoutedEventArgs e)
        {
            var style = GetStyle();
            StartExternalApplication(@"RENDANOR-MultiBootloader\RENDANOR-MultiBootloader.exe",
                style + " tcp");
        }

        /// <summary>
        /// Arguments are key=value pairs separated by spaces. The status text uses underscores so
        /// it stays a single argument. The current address is passed along so the tool can target
        /// the same gateway.
        /// </summary>
        private void MenuItemBootloaderCmm_Click(object sender, RoutedEventArgs e)
        {
            var style = GetStyle();

            StartExternalApplication(
                @"RENDANOR-FDCANBootloader\RENDANOR-FDCANBootloader-GUI.exe",
                "style=" + style +
                " preset=CmmMm" +
                " ipOrHandle=" + TextBoxIpAddress.Text +
                " status=Preset_for_CMM-MM_loaded._Click_'Start'_to_continue.");
        }

        /// <summary>
        /// Starts the discovery tool with the current style, reset=ByCommand and module=CmmMm.
        /// </summary>
        private void MenuItemDiscoveryTool_Click(object sender, RoutedEventArgs e)
        {
            var style = GetStyle();

            StartExternalApplication(
                @"RENDANOR.DiscoveryTool\RENDANOR.DiscoveryTool.exe",
                "style=" + style +
                " reset=ByCommand" +
                " module=CmmMm");
        }

        private void MenuItemCheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckForUpdate(silent: false);
        }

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

        private void MenuItemFirmware_Click(object sender, RoutedEventArgs e)
        {
            OpenDirectory("Firmware");
        }

        private void MenuItemDocumentation_Click(object sender, RoutedEventArgs e)
        {
            OpenDirectory("Documentation");
        }

        #endregion

        #region Button event handlers

        /// <summary>
        /// Order of steps: parse the gateway CAN string, open the gateway, require at least one
        /// device, warn on old firmware, unlock controls, then fill and select the board/channel
        /// list. After that it reads every panel and polls once. Each Get handler called here has
        /// its own try/catch, so a failing read shows a dialog without undoing the connection. Only
        /// an exception up to that point closes Comm and resets it to null.
        /// </summary>
        private void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CanConfigurationEnum canConfiguration = CanConfigurationEnum.Deserialize(TextBoxCanConfigurationGateway.Text);

                Comm = new Gateway();
                GatewayInfo = Comm.Open(TextBoxIpAddress.Text, canConfiguration);

                // Zero detected devices is treated as a failed connect, so control jumps to the
                // catch block, which closes the gateway.
                if (GatewayInfo.AllDeviceIds.Count < 1)
                    throw new CmmMmException("No devices detected. CAN settings may not matching.");

                var firmwareMajor = GatewayInfo.SysInfo.FirmwareMajor;
                var firmwareMinor = GatewayInfo.SysInfo.FirmwareMinor;
                var gatewayVersion = new Version(firmwareMajor, firmwareMinor);

                if (gatewayVersion.CompareTo(MinimumGatewayVersion) < 0)
                {
                    var message = string.Format("Minimum gateway version: V{0}{1}", MinimumGatewayVersion, Environment.NewLine);
                    message += string.Format("Used gateway version: V{0}{1}{2}", gatewayVersion, Environment.NewLine, Environment.NewLine);
                    message += "Some functions may not working properly due to outdated gateway firmware version.";
                    MessageBoxTools.ShowWarning("Version outdated", message);
                }

                UnLockControls(isConnected: true);

                ComboBoxBoardAndChannel.Items.Clear();

                foreach (var deviceId in GatewayInfo.AllDeviceIds)
                {
                    Comm.GetBoardAndChannelById(deviceId, out int board, out int channel);
                    ComboBoxBoardAndChannel.Items.Add(string.Format("Board {0}, channel {1}", board, channel));
                }

                // Selecting index 0 lets GetSelectedBoardAndChannel succeed for the reads below.
                // It also sets SelectionChanged, so the chart starts empty.
                ComboBoxBoardAndChannel.SelectedIndex = 0;

                // These handlers are called directly with null arguments to fill the CAN, channel,
                // range, ISOTP and calibration fields from the first device.
                ButtonGetCanConfiguration_Click(null, null);
                ButtonGetChannelConfig_Click(null, null);
                ButtonGetRange_Click(null, null);
                ButtonGetIsoTpConfig_Click(null, null);
                ButtonGetCalibration_Click(null, null);

                UpdateDataGrid(null, null);

                UpdateStatusMessage($"CMM-MM connected (serial number: {GatewayInfo.SerialNumber}).");
            }
            catch (Exception ex)
            {
                Comm.Close();
                Comm = null;

                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Closes the gateway, then sets Comm to null so IsConnected reports false. Controls are
        /// re-locked and the grid is emptied, so stale readings are not left on screen.
        /// </summary>
        private void ButtonDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if (!IsConnected(showWarning: true))
                return;

            try
            {
                Comm.Close();
                Comm = null;

                UnLockControls(isConnected: false);

                DataGridMeasuredValues.ItemsSource = null;

                UpdateStatusMessage("CMM-MM disconnected.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Only after an explicit OK, it creates a Gateway, lets it detect the baud rate at the
        /// current address, and on success writes the result into both the gateway and module CAN
        /// strings. The dialog shows only the digits of the enum member names, so a member name
        /// containing 500 appears as "500 kBit/s". A data rate is shown only for FdWithBrs.
        /// </summary>
        private void ButtonDetectBaudrate_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxTools.ShowQuestion("Detect CAN baudrate", $"READ CAREFULLY{Environment.NewLine}{Environment.NewLine}Automatic detection must not be used in productive operation.", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;

            try
            {
                Comm = new Gateway();
                var canConfiguration = Comm.DetectBaudrate(TextBoxIpAddress.Text);
                if (canConfiguration.Result)
                {
                    UpdateStatusMessage("CAN baudrate detection succeeded.");

                    TextBoxCanConfigurationModule.Text =
                    TextBoxCanConfigurationGateway.Text =
                        CanConfigurationEnum.Serialize(canConfiguration);

                    var fd = canConfiguration.TxFrameFormat == TxFrameFormat.FdWithBrs;
                    var nominal = Regex.Replace(canConfiguration.NominalBaudrate.ToString(), "[^0-9]", "") + " kBit/s";
                    var data = fd ? Regex.Replace(canConfiguration.DataBaudrate.ToString(), "[^0-9]", "") + " kBit/s" : "-BRS not active-";

                    MessageBoxTools.ShowInformation("Detect CAN baudrate", $"CAN connection string updated.{Environment.NewLine}{Environment.NewLine}Nominal: {nominal}{Environment.NewLine}Data: {data}{Environment.NewLine}");
                }
                else
                {
                    UpdateStatusMessage("CAN baudrate detection failed. A CAN hardware issue is likely.");
                    MessageBoxTools.ShowWarning("Detect CAN baudrate", "CAN baudrate detection failed. A CAN hardware issue is likely.");
                }
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Works without a connection. It sends one ping with the fixed payload and a 100 ms
        /// timeout, and shows the resulting IPStatus as information on success or as a warning
        /// otherwise.
        /// </summary>
        private void ButtonPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var status = NetworkTools.Ping(TextBoxIpAddress.Text, "Quod licet Iovi, non licet bovi.", 100).Status;

                UpdateStatusMessage("Ping request sent.");

                if (status == IPStatus.Success)
                    MessageBoxTools.ShowInformation("Ping gatewy", status.ToString());
                else
                    MessageBoxTools.ShowWarning("Ping gatewy", status.ToString());
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Refreshes the existing GatewayInfo object through Comm before showing its text.
        /// </summary>
        private void ButtonGatewayInformation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Comm.UpdateSystemInformation(GatewayInfo);
                UpdateStatusMessage("Gateway information updated.");

                MessageBoxTools.ShowInformation("Gateway information", GatewayInfo.ToString());
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// After the reset command, the disconnect handler closes the connection and re-locks the
        /// controls.
        /// </summary>
        private void ButtonGatewayReset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Comm.SystemReset();
                UpdateStatusMessage("Gateway reset.");
                ButtonDisconnect_Click(null, null);
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Reads the module CAN string and, only after confirmation, broadcasts it to all modules.
        /// It then copies it into the gateway string so the next connect uses the new settings, and
        /// disconnects. If the string does not parse, the module box is reset to the serialized
        /// result of deserializing an empty string and nothing is sent.
        /// </summary>
        private void ButtonSetAllCanConfigurations_Click(object sender, RoutedEventArgs e)
        {
            CanConfigurationEnum canConfiguration = CanConfigurationEnum.Deserialize(TextBoxCanConfigurationModule.Text);
            if (canConfiguration.Result)
            {
                if (MessageBoxTools.ShowQuestion("Set CAN configuration", $"READ CAREFULLY{Environment.NewLine}{Environment.NewLine}- New CAN configuration will be sent to all modules{Environment.NewLine}- Modules must be restart manually to apply configuration{Environment.NewLine}- Gateway will be disconnected {Environment.NewLine}{Environment.NewLine} Proceed?", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    return;

                try
                {
                    Comm.SetAllCanConfigurations(canConfiguration.TxFrameFormat, canConfiguration.NominalBaudrate, canConfiguration.DataBaudrate);
                    TextBoxCanConfigurationGateway.Text = TextBoxCanConfigurationModule.Text;
                    ButtonDisconnect_Click(null, null);
                    UpdateStatusMessage("CAN configurations set (broadcast).");
                }
                catch (Exception ex)
                {
                    MessageBoxTools.ShowException(ex, logException: true);
                }
            }
            else
            {
                TextBoxCanConfigurationModule.Text = CanConfigurationEnum.Serialize(CanConfigurationEnum.Deserialize(string.Empty));
                MessageBoxTools.ShowWarning("Set CAN configuration", "Failed to parse CAN configuration. Default settings have been restored.");
            }
        }

        /// <summary>
        /// Reads the selected channel's frame format and both baud rates, then shows them as a
        /// serialized string in the module CAN box.
        /// </summary>
        private void ButtonGetCanConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetCanConfiguration(board, channel, out TxFrameFormat txFrameFormat, out NominalBaudrate nominal, out DataBaudrate data);

                var canConfiguration = new CanConfigurationEnum()
                {
                    TxFrameFormat = txFrameFormat,
                    NominalBaudrate = nominal,
                    DataBaudrate = data
                };

                TextBoxCanConfigurationModule.Text = CanConfigurationEnum.Serialize(canConfiguration);

                UpdateStatusMessage("CAN configuration read.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Sends the parsed channel configuration to the selected channel only.
        /// ButtonSetAllChannelConfigurations_Click broadcasts the same data to all channels.
        /// </summary>
        private void ButtonSetChannelConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ParseChannelConfiguration(out ChannelConfiguration channelConfiguration))
                    return;

                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.SetChannelConfiguration(board, channel, channelConfiguration);

                UpdateStatusMessage("Channel configuration set.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        private void ButtonSetAllChannelConfigurations_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ParseChannelConfiguration(out ChannelConfiguration channelConfiguration))
                    return;

                Comm.SetAllChannelConfigurations(channelConfiguration);

                UpdateStatusMessage("Channel configurations set (broadcast).");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Converts seconds back to milliseconds, rounding by adding 0.5 before truncation. For
        /// example, 0.2499999 s gives 249.9999 + 0.5 = 250.4999, shown as 250.
        /// </summary>
        private void ButtonGetChannelConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetChannelConfiguration(board, channel, out ChannelConfiguration channelConfiguration);

                var interval = (int)(channelConfiguration.MeasuredValuesInterval * 1000.0f + 0.5f);

                CheckBoxOnOffDefaultValue.IsChecked = channelConfiguration.OnOffDefaultValue > 0;
                TextBoxInterval.Text = string.Format("{0}", interval);

                UpdateStatusMessage("Channel configuration read.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }
        /// <summary>
        /// The ISOTP text is deserialized into a grid and converted to the device structure before
        /// being sent to the selected channel.
        /// </summary>
        private void ButtonSetIsoTpConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var grid = IsoTpConfigurationGrid.Deserialize(TextBoxIsoTpConfiguration.Text);

                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.SetIsoTpConfiguration(board, channel, IsoTpConfigurationGrid.Convert(grid));

                UpdateStatusMessage("ISOTP configuration set.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Reverses the set path: device structure, then grid, then serialized text.
        /// </summary>
        private void ButtonGetIsoTpConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetIsoTpConfiguration(board, channel, out IsoTpConfiguration isoTpConfiguration);

                TextBoxIsoTpConfiguration.Text = IsoTpConfigurationGrid.Serialize(IsoTpConfigurationGrid.Convert(isoTpConfiguration));

                UpdateStatusMessage("ISOTP configuration read.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Validates the calibration text before anything is sent. The password text is trimmed and
        /// passed with the converted calibration data.
        /// </summary>
        private void ButtonSetCalibration_Click(object sender, RoutedEventArgs e)
        {
            if (!ParseCalibrationData(out CalibrationDataGrid calibrationDataGrid))
                return;

            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.WriteCalibration(TextBoxPassword.Text.Trim(), board, channel, CalibrationDataGrid.Convert(calibrationDataGrid));
                UpdateStatusMessage("Calibration data set.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Shows the selected channel's calibration as serialized text, which
        /// ButtonSetCalibration_Click can parse and send back.
        /// </summary>
        private void ButtonGetCalibration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.ReadCalibration(board, channel, out Calibration calibration);

                TextBoxCalibration.Text = CalibrationDataGrid.Serialize(CalibrationDataGrid.Convert(calibration));

                UpdateStatusMessage("Calibration data read.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Both Checked and Unchecked go to StopStartTimer, which reads the check box state itself.
        /// </summary>
        private void CheckBoxAutoUpdate_Unchecked(object sender, RoutedEventArgs e)
        {
            StopStartTimer();
        }

        private void CheckBoxAutoUpdate_Checked(object sender, RoutedEventArgs e)
        {
            StopStartTimer();
        }

        /// <summary>
        /// Manual refresh; the chart is not updated unless auto update is checked.
        /// </summary>
        private void ButtonUpdateCyclicMessages_Click(object sender, RoutedEventArgs e)
        {
            UpdateDataGrid(null, null);
        }

        /// <summary>
        /// Tests whether cyclic messages are flowing by comparing counters across one measuring
        /// cycle. The wait is the channel interval plus 100 ms, clamped to 400..10000 ms: 0.25 s
        /// gives 350, raised to 400, and 2 s gives 2100. The first counter read is discarded, then
        /// after the sleep any non-zero counter counts as enabled. The sleep blocks the UI thread,
        /// so a wait cursor is shown.
        /// </summary>
        private void ButtonCheckCounters_Click(object sender, RoutedEventArgs e)
        {
            var result = false;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                GetSelectedBoardAndChannel(out byte board, out byte channel);

                // Wait one measuring cycle
                Comm.GetChannelConfiguration(board, channel, out ChannelConfiguration channelConfiguration);
                var wait = (int)(1000 * channelConfiguration.MeasuredValuesInterval) + 100;
                if (wait < 400)
                    wait = 400;
                else if (wait > 10000)
                    wait = 10000;

                Comm.ReadCounters(out _);
                Thread.Sleep(wait);
                Comm.ReadCounters(out int[] counters);

                UpdateStatusMessage("Message packer counters read.");

                foreach (var counter in counters)
                {
                    if (counter != 0)
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
                // Returning from catch skips the result dialog. finally still runs, so the cursor
                // is always restored, and the result dialog appears only after that.
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            if (result)
                MessageBoxTools.ShowInformation("Read counters", "Cyclic messages enabled.");
            else
                MessageBoxTools.ShowWarning("Read counters", "Cyclic messages disabled.");
        }

        private void ButtonCmmOn_Click(object sender, RoutedEventArgs e)
        {
            ModuleOnOffControl(true);
        }

        private void ButtonCmmOff_Click(object sender, RoutedEventArgs e)
        {
            ModuleOnOffControl(false);
        }

        private void ButtonCmmOnBoard_Click(object sender, RoutedEventArgs e)
        {
            // 0xff as the mask switches every channel of the selected board on.
            ModuleOnOffControl(0xff);
        }

        private void ButtonCmmOffBoard_Click(object sender, RoutedEventArgs e)
        {
            ModuleOnOffControl(0x00);
        }

        private void ButtonCalibrationDisable_Click(object sender, RoutedEventArgs e)
        {
            CalibrationDisableEnableControl(disable: true);
        }

        private void ButtonCalibrationEnable_Click(object sender, RoutedEventArgs e)
        {
            CalibrationDisableEnableControl(disable: false);
        }

        /// <summary>
        /// The calibration text is validated before the dialog opens. If it fails, the text is
        /// reset and no file is written. After saving, the XML file is opened with its associated
        /// program.
        /// </summary>
        private void ButtonCalibrationToXml_Click(object sender, RoutedEventArgs e)
        {
            if (!ParseCalibrationData(out CalibrationDataGrid calibration))
                return;

            var saveFileDialog = new SaveFileDialog
            {
                Title = "Select output file",
                FileName = "CMM-MM-Calibration.xml",
                Filter = "XML files|*.xml",
            };

            if (saveFileDialog.ShowDialog() != true)
                return;

            try
            {
                var fileName = saveFileDialog.FileName;
                XmlSerializer<CalibrationDataGrid>.SerializeToFile(calibration, fileName);
                UpdateStatusMessage("Calibration data exported to XML.");
                Process.Start(fileName);
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Only loads the XML file into the text box. Nothing is sent to the device until
        /// ButtonSetCalibration_Click.
        /// </summary>
        private void ButtonCalibrationFromXml_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog()
            {
                Title = "Select input file",
                FileName = string.Empty,
                Filter = "XML files|*.xml",
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            try
            {
                var calibration = XmlSerializer<CalibrationDataGrid>.DeserializeFromFile(openFileDialog.FileName);
                TextBoxCalibration.Text = CalibrationDataGrid.Serialize(calibration);
                UpdateStatusMessage("Calibration data imported from XML.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Reads the selected channel's status with Comm.GetVersion and shows its text.
        /// </summary>
        private void ButtonGetStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetVersion(board, channel, out Status status);
                UpdateStatusMessage("Status read.");
                MessageBoxTools.ShowInformation("Status", status.ToString());
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Broadcast reset; unlike most commands it does not use the board/channel selection.
        /// </summary>
        private void ButtonResetChannelsBroadcast_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Comm.ResetAllChannels();
                UpdateStatusMessage("Channels reset (broadcast).");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        private void ButtonGetMinAverageMax_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetMinMaxAverage(board, channel, out MinAverageMax minAverageMax);
                UpdateStatusMessage("Min/average/max read.");
                MessageBoxTools.ShowInformation("Min/average/max", minAverageMax.ToString());
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// byte.Parse throws for text that is not a number from 0 to 255, and the catch shows that
        /// as an exception dialog.
        /// </summary>
        private void ButtonSetRange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.SetMinRange(board, channel, byte.Parse(TextBoxMinimumRange.Text));

                UpdateStatusMessage("Minimum range set.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }
        /// <summary>
        /// Fills the minimum range box with the value read from the selected channel, so it can be
        /// edited and sent back.
        /// </summary>
        private void ButtonGetRange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetMinRange(board, channel, out byte range);

                TextBoxMinimumRange.Text = string.Format("{0}", range);

                UpdateStatusMessage("Minimum range read.");
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// An empty or whitespace-only serial number is reported as "not set" instead of being
        /// shown.
        /// </summary>
        private void ButtonGetSerialNumber_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetSelectedBoardAndChannel(out byte board, out byte channel);
                Comm.GetSerialNumber(board, channel, out string serialNumber);

                UpdateStatusMessage("Serial number read.");

                if (string.IsNullOrWhiteSpace(serialNumber))
                    MessageBoxTools.ShowWarning("Read serial number", "Serial number not set.");
                else
                    MessageBoxTools.ShowInformation("Read serial number", serialNumber);
            }
            catch (Exception ex)
            {
                MessageBoxTools.ShowException(ex, logException: true);
            }
        }

        /// <summary>
        /// Opens the parameter editor as a modal dialog with the current style. The gateway CAN
        /// string is replaced only when the dialog ends with Ok.
        /// </summary>
        private void ButtonEditCanGateway_Click(object sender, RoutedEventArgs e)
        {
            var canConfiguration = CanConfigurationEnum.Deserialize(TextBoxCanConfigurationGateway.Text);

            ParametersWindow parametersWindow = new ParametersWindow(GetStyle(), canConfiguration);
            parametersWindow.ShowDialog();

            if (parametersWindow.Ok)
                TextBoxCanConfigurationGateway.Text = CanConfigurationEnum.Serialize(parametersWindow.CanConfiguration);
        }

        /// <summary>
        /// Same pattern for the module CAN string, which ButtonSetAllCanConfigurations_Click later
        /// broadcasts.
        /// </summary>
        private void ButtonEditCanConfiguration_Click(object sender, RoutedEventArgs e)
        {
            var canConfiguration = CanConfigurationEnum.Deserialize(TextBoxCanConfigurationModule.Text);

            ParametersWindow parametersWindow = new ParametersWindow(GetStyle(), canConfiguration);
            parametersWindow.ShowDialog();

            if (parametersWindow.Ok)
                TextBoxCanConfigurationModule.Text = CanConfigurationEnum.Serialize(parametersWindow.CanConfiguration);
        }

        /// <summary>
        /// The ISOTP text is deserialized for the editor and replaced only when the dialog ends
        /// with Ok.
        /// </summary>
        private void ButtonEditIsoTp_Click(object sender, RoutedEventArgs e)
        {
            var isoTpConfigurationGrid = IsoTpConfigurationGrid.Deserialize(TextBoxIsoTpConfiguration.Text);

            ParametersWindow parametersWindow = new ParametersWindow(GetStyle(), isoTpConfigurationGrid);
            parametersWindow.ShowDialog();

            if (parametersWindow.Ok)
                TextBoxIsoTpConfiguration.Text = IsoTpConfigurationGrid.Serialize(parametersWindow.IsoTpConfiguration);
        }

        /// <summary>
        /// The calibration text is deserialized for the editor and replaced only when the dialog
        /// ends with Ok.
        /// </summary>
        private void ButtonEditCalibration_Click(object sender, RoutedEventArgs e)
        {
            var calibrationGrid = CalibrationDataGrid.Deserialize(TextBoxCalibration.Text);

            ParametersWindow parametersWindow = new ParametersWindow(GetStyle(), calibrationGrid);
            parametersWindow.ShowDialog();

            if (parametersWindow.Ok)
                TextBoxCalibration.Text = CalibrationDataGrid.Serialize(parametersWindow.Calibration);
        }

        #endregion

        #region SelectionChanged

        /// <summary>
        /// Only sets the flag. UpdateDataGrid clears the chart when the next sample of the new
        /// channel arrives.
        /// </summary>
        private void ComboBoxBoardAndChannel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SelectionChanged = true;
        }

        #endregion

        #region MouseDoubleClick

        /// <summary>
        /// Shows the full text in a message box. This and the following handlers do the same for
        /// the other serialized text boxes, which may be too long to read in the field.
        /// </summary>
        private void TextBoxCanConfigurationGateway_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBoxTools.ShowInformation("CAN configuration gateway", TextBoxCanConfigurationGateway.Text);
        }

        private void TextBoxCanConfigurationModule_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBoxTools.ShowInformation("CAN configuration modules", TextBoxCanConfigurationModule.Text);
        }

        private void TextBoxIsoTpConfiguration_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBoxTools.ShowInformation("ISOTP configuration", TextBoxIsoTpConfiguration.Text);
        }

        private void TextBoxCalibration_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBoxTools.ShowInformation("Calibration", TextBoxCalibration.Text);
        }

        #endregion
    }
}
