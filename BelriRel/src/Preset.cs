/*
 * Describes one programmable target: display name, expected module ID, image start address,
 * communication settings and CAN identifiers. Name, ModuleId, StartAddress and
 * StartCustomBootloader serialize as XML attributes and the two nested objects as child elements.
 * Preset, CommunicationSettings and Identifier each have a parameterless constructor for
 * XmlSerializer. The Presets constructor fills every field from a built-in table of targets, and
 * the current-source targets share one helper.
 */
using System.Xml.Serialization;

namespace BelriRel
{
    public class Preset
    {
        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public string ModuleId;

        [XmlAttribute]
        public uint StartAddress;

        [XmlAttribute]
        public bool StartCustomBootloader;

        public CommunicationSettings CommunicationSettings;
        public Identifier Identifier;

        public Preset()
        {
        }

        public Preset(bool startCustomBootloader, CommunicationSettings communicationSettings, string name, Identifier identifier, string moduleId, uint startAddress)
        {
            StartCustomBootloader    = startCustomBootloader;
            this.CommunicationSettings = communicationSettings;
            this.Name                = name;
            this.Identifier          = identifier;
            this.ModuleId            = moduleId;
            this.StartAddress        = startAddress;
        }

        /// <summary>
        /// Every built-in target turns the global RX enable off and receives on its own range, and
        /// only MSBootUpdate sets StartCustomBootloader; any enum value without a case throws
        /// NotImplementedException.
        /// </summary>
        public Preset(Presets preset)
        {
            switch (preset)
            {
                case Presets.CellSim:
                    // The arguments are global enable, RX extended flag, RX range minimum and
                    // maximum, TX extended flag and TX ID; here the range spans 4096 IDs.
                    this.Identifier            = new Identifier(false, true, 0x11B43000, 0x11B43FFF, true, 0x00B43FFF);
                    // All presets pass the same combined default address string: PCAN devices use
                    // the part after '|', and other devices use the part before it.
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  true);
                    this.Name                  = "CellSim";
                    this.ModuleId              = "CELL";
                    this.StartAddress          = 0x08020000;
                    break;

                case Presets.CellCycle:
                    this.Identifier            = new Identifier(false, true, 0x12BCC000, 0x12BCCFFF, true, 0x00BCCFFF);
                    // This preset uses a non-PCAN device, so it takes the part before '|'.
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.CANny_EcbTcp, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  true);
                    this.Name                  = "CellCycle";
                    this.ModuleId              = "CHRG";
                    this.StartAddress          = 0x08020000;
                    break;

                case Presets.HvDcDc:
                    // The minimum and maximum are equal, so the filter admits exactly one reply
                    // ID; BRS is off for this target.
                    this.Identifier            = new Identifier(false, true, 0x15548000, 0x15548000, true, 0x0BB48000);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  false);
                    this.Name                  = "HV-DCDC";
                    this.ModuleId              = "HVDC";
                    this.StartAddress          = 0x08020000;
                    break;

                case Presets.ClassD:
                    this.Identifier            = new Identifier(false, true, 0x11B63000, 0x11B63FFF, true, 0x00B63FFF);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  true);
                    this.Name                  = "LV124 Class-D amplifier";
                    // Module IDs are compared case-sensitively, so this lowercase ID must match
                    // the image exactly.
                    this.ModuleId              = "camp";
                    this.StartAddress          = 0x08020000;
                    break;

                case Presets.PowerSwitch:
                    this.Identifier            = new Identifier(false, true, 0x1554C000, 0x1554C000, true, 0x0404C000);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  true);
                    this.Name                  = "LV124 PowerSwitch";
                    this.ModuleId              = "LVPS";
                    this.StartAddress          = 0x08020000;
                    break;

                case Presets.SenseBuck:
                    this.Identifier            = new Identifier(false, true, 0x10B42000, 0x10B42FFF, true, 0x00B42FFF);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  true);
                    this.Name                  = "SenseBuck digital";
                    this.ModuleId              = "BUCK";
                    this.StartAddress          = 0x08020000;
                    break;

                case Presets.CmmMm:
                    this.Identifier            = new Identifier(false, true, 0x14B4D000, 0x14B4DFFF, true, 0x00B4DFFF);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.CANny_EcbTcp, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  false);
                    this.Name                  = "CMM-MM";
                    this.ModuleId              = "MCMM";
                    this.StartAddress          = 0x08040000;
                    break;

                case Presets.SelftestBackplaneClassic:
                    // The Classic and FD selftest presets share identifiers, module ID and start
                    // address, and differ only in name and FD/BRS flags.
                    this.Identifier            = new Identifier(false, true, 0x10053000, 0x10053000, true, 0x00053000);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", false, false);
                    this.Name                  = "MesSy-II-FD selftest backplane (Classic)";
                    this.ModuleId              = "STBP";
                    this.StartAddress          = 0x08120000;
                    break;

                case Presets.SelftestBackplaneFd:
                    this.Identifier            = new Identifier(false, true, 0x10053000, 0x10053000, true, 0x00053000);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.PCAN, BootloaderType.FDCANStdBl, "192.168.222.1|81", true,  true );
                    this.Name                  = "MesSy-II-FD selftest backplane (FD)";
                    this.ModuleId              = "STBP";
                    this.StartAddress          = 0x08120000;
                    break;

                case Presets.CurrentSourceHv:
                    // The three current-source presets differ only in name and module ID.
                    ApplyPresetCurrentSources("192.168.222.1|81", "Current source (HV)", "hvcs");
                    break;

                case Presets.CurrentSourceLaser:
                    ApplyPresetCurrentSources("192.168.222.1|81", "Current source (Laser)", "lrcs");
                    break;

                case Presets.CurrentSourceMidAdvanced:
                    ApplyPresetCurrentSources("192.168.222.1|81", "Current source (Mid-advanced)", "mdcs");
                    break;

                case Presets.MSBootUpdate:
                    // This is the only preset that starts the custom bootloader and passes
                    // explicit timing indexes 5 and 0 instead of the FDCANStdBl defaults of 7 and
                    // 4.
                    this.StartCustomBootloader = true;
                    this.Identifier            = new Identifier(false, true, 0x13969000, 0x13969FFF, true, 0x01969FFF);
                    this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.EcbUdp, BootloaderType.FDCANStdBl, "192.168.222.1|81", false, false, 5, 0);
                    this.Name                  = "MSBoot update";
                    this.ModuleId              = "MSF4";
                    this.StartAddress          = 0x08080000;
                    break;

                default:
                    throw new System.NotImplementedException(string.Format("Preset '{0}' not implemented.", preset));
            }
        }

        private void ApplyPresetCurrentSources(string defaultIpOrHandle, string name, string moduleId)
        {
            // Current sources use standard IDs, with replies from 0x00 to 0xFF and requests sent
            // to 0x7E0. They also use the MSBoot bootloader type, for which the short constructor
            // picks timing indexes 5 and 0.
            this.Identifier            = new Identifier(false, false, 0x00, 0xFF, false, 0x7E0);
            this.CommunicationSettings = new CommunicationSettings(ProgrammingDevice.CANny_EcbTcp, BootloaderType.MSBoot, defaultIpOrHandle, false, false);
            this.Name                  = name;
            this.ModuleId              = moduleId;
            this.StartAddress          = 0x08004000;
        }
    }
}
