/*
 * Provides the static helpers shared by the bootloader flow. They log the run configuration, check
 * a flash image's module ID against the target, and configure the interface and its receive
 * filter. They also build outgoing frames from the TX identifier and split long payloads into
 * frames of at most 8 bytes when CAN FD is off. Image parsing chooses a header layout from the
 * image format and reads the module ID, plus an optional information text, from fixed offsets.
 * Progress is reported through PublishMessage inherited from Notifier, and failures are thrown as
 * BootloaderException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal class BootloaderCommon : Notifier
    {
        public const int DefaultTimeout = 200; // ms

        /// <summary>
        /// Lookup indexed by DLC (0 to 15) that gives the payload byte count; a DLC outside that
        /// range throws IndexOutOfRangeException when SegmentMessage reads it.
        /// </summary>
        public static byte[] DlcToBytes = new byte[16] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };
        
        /// <summary>
        /// Publishes a run header: assembly names and versions, image file, notes for the device
        /// and bootloader, connection text, and image size and start address; the bitrate and
        /// sample point lines appear only when the connection string carries a 'clock' key.
        /// </summary>
        public static void LogDeviceConfigurationAndIdentifiers(BootloaderType bootloaderType, ProgrammingDevice programmingDevice, Identifier identifier, string connection, BitTiming nominalTiming, BitTiming dataTiming, FlashImage flashImage)
        {
            AssemblyName name = Assembly.GetEntryAssembly().GetName();
            PublishMessage(string.Format("[{0} V{1}]", name.Name, name.Version));

            name = Assembly.GetExecutingAssembly().GetName();
            PublishMessage(string.Format("[{0} V{1}]", name.Name, name.Version));

            PublishMessage("[" + flashImage.File + "]");

            Notes.Publish(programmingDevice, bootloaderType);

            PublishMessage(string.Format("Programming device: {0}", programmingDevice));
            PublishMessage(string.Format("Bootloader: {0}", bootloaderType));
            PublishMessage(string.Format("Image format: {0}", flashImage.Format));
            // A null connection is logged as an empty line instead of failing.
            PublishMessage(connection ?? "");

            PublishMessage(string.Format("Image file size [bytes]: {0:n0}, start address: 0x{1:X8}", flashImage.Data.Length, flashImage.StartAddress));

            int device_clock;
            if (KeyParser.ToInt(connection, "clock", out device_clock))
            {
                // Example: with clock=40000000 and a timing of (4,14,5,2), the bitrate is
                // 40000000/4/20 = 500000, printed as 500 kBit/s, and the sample point is 100*15/20
                // = 75.
                CalculateBitrateAndSamplePoint(device_clock, nominalTiming, out int bitrate_nominal, out int samplepoint_nominal);
                CalculateBitrateAndSamplePoint(device_clock, dataTiming, out int bitrate_data, out int samplepoint_data);
                PublishMessage(string.Format("Bitrate [kBit/s] (nominal / data): {0:n0} / {1:n0}", bitrate_nominal / 1000, bitrate_data / 1000));
                PublishMessage(string.Format("Sample point [%] (nominal / data): {0} / {1}", samplepoint_nominal, samplepoint_data));
            }

            PublishMessage(string.Format("Global RX identifier enable: {0}", identifier.RxGlobalEnable));
            PublishMessage(string.Format("RX identifier range: 0x{0:X8}-0x{1:X8} ({2})", identifier.RxRangeMinimumId, identifier.RxRangeMaximumId, BoolToIdentifier(identifier.RxRangeIsExtendedId)));
            PublishMessage(string.Format("TX identifier: 0x{0:X8} ({1})", identifier.TxId, BoolToIdentifier(identifier.TxIsExtendedId)));
        }

        // reads the module ID from flash image and checks if it matches the targeted device
        // returns image information text
        public static string CheckModuleId(string moduleId, FlashImage flashImage)
        {
            // Throws when no header can be parsed for the image's format, so a malformed or
            // too-short image stops before any comparison.
            if (!ReadModuleId(flashImage, out string image_module_id, out string user_text))
            {
                throw new BootloaderException("Failed to read module ID from " + flashImage.Format.ToString().ToUpper() + ".");
            }

            // Only TinyImg headers carry the information text; for other formats user_text stays
            // empty.
            if ((flashImage.Format == FlashImageFormat.TinyImg) && !string.IsNullOrWhiteSpace(user_text))
            {
                PublishMessage("Flash image information text: '" + user_text + "'");
            }

            // The comparison is exact and case-sensitive, so 'CELL' and 'cell' differ.
            if (moduleId == image_module_id)
            {
                PublishMessage("Module ID check passed ('" + moduleId + "').");
            }
            else
            {
                throw new BootloaderException("Module IDs not equal (expected: '" + moduleId + "', read from file: '" + image_module_id + "').");
            }

            // Callers get the information text only after the ID check passed; it is empty for
            // BootImg images.
            return user_text;
        }

        // tries to extract version numbers from PC User Text
        public static bool ParseUserText(string userText, out int versionMajor, out int versionMinor)
        {
            // Both outputs start at -1 so that an early false return reports no version.
            versionMajor = -1;
            versionMinor = -1;

            // userText = V1.0 HW3p06 2020-07-31 12:10:06
            string[] fields = userText.Split(' ');
            // At least three space-separated fields are required, even though only the first is
            // parsed.
            if (fields.Length < 3)
            {
                return false;
            }

            // V1.0
            string[] versionParts = fields[0].Replace("V", string.Empty).Split('.');
            if (versionParts.Length != 2)
            {
                return false;
            }

            // The non-short-circuit & runs both parses; if either fails the result is false, and
            // the failed output holds 0 from TryParse, not -1.
            return int.TryParse(versionParts[0], out versionMajor) & int.TryParse(versionParts[1], out versionMinor);
        }

        public static void ConfigureDevice(IComm comm, Identifier identifier, string connection, BitTiming nominalTiming, BitTiming dataTiming)
        {
            PublishMessage("Configure device...");
            // Init must run before any filter call so that the filters apply to the freshly opened
            // interface.
            comm.Init(connection, nominalTiming, dataTiming);

            if (identifier.RxGlobalEnable)
            {
                comm.ConfigureFilter(true);
            }
            else
            {
                // The accept-all filter is switched off first; then only the configured RX range,
                // with its ID type, is admitted.
                comm.ConfigureFilter(false);
                comm.ConfigureFilter(identifier.RxRangeIsExtendedId, identifier.RxRangeMinimumId, identifier.RxRangeMaximumId);
            }
        }


        public static string BoolToIdentifier(bool value)
        {
            return value ? "EXT" : "STD";
        }

        /// <summary>
        /// Copies DLC and payload unchanged and addresses the frame with the configured TX ID and
        /// ID type.
        /// </summary>
        public static FdCanMessage BuildMessage(DlcAndData dlcAndData, Identifier identifier)
        {
            return new FdCanMessage
            {
                Dlc = dlcAndData.Dlc,
                Data = dlcAndData.Data,
                IsExtendedId = identifier.TxIsExtendedId,
                Id = identifier.TxId
            };
        }

        public static Dictionary<uint, bool> BuildDictionaryFromNodes(List<NodeInfo> nodes)
        {
            Dictionary<uint, bool> dictionary = new Dictionary<uint, bool>();
            foreach (NodeInfo node in nodes)
            {
                // Dictionary.Add throws ArgumentException if two nodes share an Id, so duplicate
                // node entries fail here.
                dictionary.Add(node.Id, node.IsExtendedId);
            }
            return dictionary;
        }

        /// <summary>
        /// Returns the message unchanged in a one-element list unless FD is off and the DLC exceeds
        /// 8. In that case the payload length comes from DlcToBytes and is cut into consecutive
        /// chunks of at most 8 bytes. Each chunk becomes its own frame with the same ID and ID type
        /// and the chunk length as its DLC.
        /// </summary>
        public static List<FdCanMessage> SegmentMessage(bool fd, FdCanMessage message)
        {
            List<FdCanMessage> messages = new List<FdCanMessage>();

            if (!fd && (message.Dlc > 8))
            {
                int byte_length = DlcToBytes[message.Dlc];
                for (int byte_index = 0; byte_index < byte_length; byte_index += 8)
                {
                    // Example: a DLC whose table entry is 12 gives chunks at offsets 0 and 8 with
                    // lengths 8 and 4.
                    int length = byte_length - byte_index;
                    if (length > 8)
                    {
                        length = 8;
                    }

                    FdCanMessage new_message = new FdCanMessage(message.IsExtendedId, message.Id, length, message.Data.Skip(byte_index).Take(length).ToArray());
                    messages.Add(new_message);
                }
            }
            else
            {
                messages.Add(message);
            }
            return messages;
        }

        /// <summary>
        /// Integer division truncates both results; for example T1=7 and T2=2 give a sample point
        /// of 100*8/10 = 80.
        /// </summary>
        private static void CalculateBitrateAndSamplePoint(int clockHz, BitTiming bitrate, out int bitrateCalculated, out int samplePoint)
        {
            // bit rate [Hz] = (80 MHz/(1 + BRP)) / (1 + T1S + T2S)
            bitrateCalculated = clockHz / bitrate.Prescaler / (1 + bitrate.TimeSegment1 + bitrate.TimeSegment2);

            // sample point [%] = 100 * (1 + T1S) / (1 + T1S + T2S)
            samplePoint = 100 * (1 + bitrate.TimeSegment1) / (1 + bitrate.TimeSegment1 + bitrate.TimeSegment2);
        }

        /// <summary>
        /// Any format other than TinyImg is parsed as a BootImg header, and userText is filled only
        /// for TinyImg.
        /// </summary>
        private static bool ReadModuleId(FlashImage image, out string moduleId, out string userText)
        {
            userText = string.Empty;
            if (image.Format == FlashImageFormat.TinyImg)
            {
                return ReadModuleIdTinyImg(image.Data, out moduleId, out userText);
            }
            else
            {
                return ReadModuleIdBootImg(image.Data, out moduleId);
            }
        }

        private static bool ReadModuleIdTinyImg(byte[] data, out string moduleId, out string userText)
        {
            moduleId = string.Empty;
            userText = string.Empty;

            // 0x60 bytes cover the furthest read, the 28-byte text that ends at 0x44+28 = 0x60.
            if (data.Length < 0x60)
            {
                return false;
            }

            // check magic cookie
            if (Encoding.ASCII.GetString(data, 0x00, 7) != "TINYIMG")
            {
                return false;
            }

            // Byte 7 selects the header layout; two families of values are accepted and any other
            // value is rejected.
            byte struct_size = data[7];
            if ((struct_size == 0x10) || (struct_size == 0x11)) // as generated by tiny_img.c of MesSy-II-FD
            {
                // Older layout: only a four-character module ID at 0x18 and no information text.
                moduleId = Encoding.ASCII.GetString(data, 0x18, 4);
            }
            else if ((struct_size == 0x12) || (struct_size == 0x20)) // as generated by MSBoot's AddCrc (MSBoot v1.20)
            {
                // Newer layout: the ID at 0x40 is followed directly by a 28-character information
                // text, trimmed of surrounding whitespace.
                moduleId = Encoding.ASCII.GetString(data, 0x40, 4);
                userText = Encoding.ASCII.GetString(data, 0x44, 28).Trim();
            }
            else
            {
                return false;
            }

            return true;
        }

        private static bool ReadModuleIdBootImg(byte[] data, out string moduleId)
        {
            moduleId = string.Empty;

            // The 0x18-byte minimum exceeds the furthest read, since the ID ends at 0x14.
            if (data.Length < 0x18)
            {
                return false;
            }

            // check magic cookie
            if (Encoding.ASCII.GetString(data, 0x00, 7) != "BOOTIMG")
            {
                return false;
            }

            // check struct size
            if (data[7] != 0x11)
            {
                return false;
            }

            moduleId = Encoding.ASCII.GetString(data, 0x10, 4);
            return true;
        }
    }
}
