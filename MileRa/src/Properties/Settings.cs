/*
 * Each property maps onto the ApplicationSettingsBase indexer under its own name. The getter casts
 * the stored object to the declared type and the setter stores the value. When nothing is stored
 * for the user, the DefaultSettingValue text is converted to that type. A single synchronized
 * instance in Default serves all callers, so every part of the program sees the same values.
 */
using System.Configuration;

namespace MileRa.Properties
{
    /// <summary>
    /// User settings of the bootloader window: the last style, programming device and project.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized serializes access from several threads. Values set on this instance are
        /// written to the user's configuration only when Save is called.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Defaults are parsed into the property type, so "True" arrives as the bool true and "40"
        /// below as the int 40.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateRequired
        {
            // The cast must match the declared type and the key must equal the property name;
            // nameof keeps the key in step if the property is renamed.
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

        [UserScopedSetting, DefaultSettingValue("0")]
        public int IndexDevice
        {
            get { return (int)this[nameof(IndexDevice)]; }
            set { this[nameof(IndexDevice)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string IpOrHandle
        {
            get { return (string)this[nameof(IpOrHandle)]; }
            set { this[nameof(IpOrHandle)] = value; }
        }

        /// <summary>
        /// This setting is typed as string although its default looks numeric: the getter returns
        /// the text "0", which callers must parse themselves.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public string ControllerIndex
        {
            get { return (string)this[nameof(ControllerIndex)]; }
            set { this[nameof(ControllerIndex)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("40")]
        public int KernelClockMHz
        {
            get { return (int)this[nameof(KernelClockMHz)]; }
            set { this[nameof(KernelClockMHz)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool Fd
        {
            get { return (bool)this[nameof(Fd)]; }
            set { this[nameof(Fd)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Brs
        {
            get { return (bool)this[nameof(Brs)]; }
            set { this[nameof(Brs)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("7")]
        public int IndexNominal
        {
            get { return (int)this[nameof(IndexNominal)]; }
            set { this[nameof(IndexNominal)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("4")]
        public int IndexData
        {
            get { return (int)this[nameof(IndexData)]; }
            set { this[nameof(IndexData)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("FDCANStdBl")]
        public string BootloaderType
        {
            get { return (string)this[nameof(BootloaderType)]; }
            set { this[nameof(BootloaderType)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StartCustomBootloader
        {
            get { return (bool)this[nameof(StartCustomBootloader)]; }
            set { this[nameof(StartCustomBootloader)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RxGlobalEnable
        {
            get { return (bool)this[nameof(RxGlobalEnable)]; }
            set { this[nameof(RxGlobalEnable)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool RxRangeIsExtended
        {
            get { return (bool)this[nameof(RxRangeIsExtended)]; }
            set { this[nameof(RxRangeIsExtended)] = value; }
        }

        /// <summary>
        /// These identifier and address values are stored as text rather than numbers, so no number
        /// check happens here. Any string that is set comes back unchanged.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string RangeMinimumId
        {
            get { return (string)this[nameof(RangeMinimumId)]; }
            set { this[nameof(RangeMinimumId)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RangeMaximumId
        {
            get { return (string)this[nameof(RangeMaximumId)]; }
            set { this[nameof(RangeMaximumId)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool TxIsExtended
        {
            get { return (bool)this[nameof(TxIsExtended)]; }
            set { this[nameof(TxIsExtended)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TxId
        {
            get { return (string)this[nameof(TxId)]; }
            set { this[nameof(TxId)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EepromStartAddress
        {
            get { return (string)this[nameof(EepromStartAddress)]; }
            set { this[nameof(EepromStartAddress)] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ModuleId
        {
            get { return (string)this[nameof(ModuleId)]; }
            set { this[nameof(ModuleId)] = value; }
        }
    }
}
