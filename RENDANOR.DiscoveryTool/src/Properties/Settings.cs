/*
 * A single synchronized instance in Default is shared by all callers. Each property reads and
 * writes the ApplicationSettingsBase indexer by name, and the port and seconds defaults are parsed
 * into int.
 */
using System.Configuration;

namespace RENDANOR.DiscoveryTool.Properties
{
    /// <summary>
    /// User settings of the discovery tool: style, and the UDP port and time that a scan listens
    /// for identification messages.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateRequired
        {
            get { return (bool)this[nameof(UpdateRequired)]; }
            set { this[nameof(UpdateRequired)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Theme
        {
            get { return (string)this[nameof(Theme)]; }
            set { this[nameof(Theme)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Accent
        {
            get { return (string)this[nameof(Accent)]; }
            set { this[nameof(Accent)] = value; }
        }

        /// <summary>
        /// No range is checked here, so any stored int reaches the caller unchanged. If it is
        /// passed to ModuleIdentification.ReceiveAllBlocking, a timeout of 0 or less gives an empty
        /// list.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("50100")]
        public int DestinationPort
        {
            get { return (int)this[nameof(DestinationPort)]; }
            set { this[nameof(DestinationPort)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int TimeoutSeconds
        {
            get { return (int)this[nameof(TimeoutSeconds)]; }
            set { this[nameof(TimeoutSeconds)] = value; }
        }
    }
}
