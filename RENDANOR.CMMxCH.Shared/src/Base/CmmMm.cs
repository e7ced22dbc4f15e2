/*
 * Declares the native pack and unpack entry points as static methods, plus size constants and a
 * status check. Pack calls write a struct into a caller-supplied byte buffer, and unpack calls
 * fill a struct from one. Structs go by reference, so C#'s default sequential layout of their
 * fields is what the native side sees. Each call returns an int status, which CheckUnpackStatus
 * turns into an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;


/*
 * The CmmMm class wraps the native functions from cmm_mm.dll.
 */

namespace RENDANOR.CMMxCH.Shared.Base
{
    public class CmmMm
    {
        /// <summary>
        /// Fixed byte counts named after each message payload, kept next to the functions that take
        /// a buffer size.
        /// </summary>
        public const int SizeOfMeasuredValues = 12;
        public const int SizeOfMinMaxAverage = 24;
        public const int SizeOfCalibration = 64;
        public const int SizeOfVersion = 12;

        public const int SizeOfChannelConfiguration = 5;
        public const int SizeOfCanConfiguration = 3;
        public const int SizeOfIsoTpConfiguration = 16;


        /// <summary>
        /// Unpack calls take the struct first and the buffer second. Pack calls take the buffer
        /// first, so the argument order differs between the two kinds.
        /// </summary>
        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_measured_values_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MeasuredValuesUnpack(ref MeasuredValues measuredValues, byte[] buffer, int size);

        /// <summary>
        /// Fills a Status struct, whose ToString decodes the firmware revision and warning bits.
        /// </summary>
        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_get_version_response_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VersionUnpack(ref Status status, byte[] buffer, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_min_max_avg_response_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MinMaxAverageUnpack(ref MinAverageMax minMaxAverage, byte[] buffer, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_set_calibration_bd0_ch0_pack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CalibrationPack(byte[] buffer, ref Calibration calibration, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_get_calibration_response_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CalibrationUnpack(ref Calibration calibration, byte[] buffer, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_set_channel_config_bd0_ch0_pack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ChannelConfigurationPack(byte[] buffer, ref ChannelConfiguration channelConfiguration, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_get_channel_config_response_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ChannelConfigurationUnpack(ref ChannelConfiguration channelConfiguration, byte[] buffer, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_set_can_config_bd_all_ch_all_pack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CanConfigurationPack(byte[] buffer, ref CanConfiguration canConfiguration, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_get_can_config_response_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CanConfigurationUnpack(ref CanConfiguration canConfiguration, byte[] buffer, int size);

        /// <summary>
        /// The IsoTpConfiguration functions are bound to the native legacy-config entry points.
        /// </summary>
        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_set_legacy_config_bd0_ch0_pack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsoTpConfigurationPack(byte[] buffer, ref IsoTpConfiguration isoTpConfiguration, int size);

        [DllImport("cmm_mm.dll", EntryPoint = "cmm_mm_get_legacy_config_response_unpack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsoTpConfigurationUnpack(ref IsoTpConfiguration isoTpConfiguration, byte[] buffer, int size);


        /// <summary>
        /// Any nonzero status is treated as failure. For example, 3 throws SerializationException
        /// with "Unpack failed (status code 3).", and 0 returns silently.
        /// </summary>
        public static void CheckUnpackStatus(int status)
        {
            if (status != 0)
                throw new SerializationException(string.Format("Unpack failed (status code {0}).", status));
        }
    }
}
