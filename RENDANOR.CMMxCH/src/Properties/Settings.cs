/*
 * Properties read and write the ApplicationSettingsBase indexer under their own names. One
 * synchronized instance in Default is shared by all callers, so a change made anywhere is seen
 * everywhere.
 */
using System.Configuration;

namespace RENDANOR.CMMxCH.Properties
{
    /// <summary>
    /// User settings of the main window; the defaults are those the window falls back to.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Values set here persist to the user's configuration only when Save runs on this
        /// instance.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateRequired
        {
            get { return (bool)this[nameof(UpdateRequired)]; }
            set { this[nameof(UpdateRequired)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Address
        {
            get { return (string)this[nameof(Address)]; }
            set { this[nameof(Address)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CanConfigurationGateway
        {
            get { return (string)this[nameof(CanConfigurationGateway)]; }
            set { this[nameof(CanConfigurationGateway)] = value; }
        }

        /// <summary>
        /// Theme and Accent default to named values here, so a first run has them without a stored
        /// entry.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Dark")]
        public string Theme
        {
            get { return (string)this[nameof(Theme)]; }
            set { this[nameof(Theme)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("Cobalt")]
        public string Accent
        {
            get { return (string)this[nameof(Accent)]; }
            set { this[nameof(Accent)] = value; }
        }

        /// <summary>
        /// An int; if nothing is stored yet, it reads as 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int EpochDaysLastUpdate
        {
            get { return (int)this[nameof(EpochDaysLastUpdate)]; }
            set { this[nameof(EpochDaysLastUpdate)] = value; }
        }
    }
}
