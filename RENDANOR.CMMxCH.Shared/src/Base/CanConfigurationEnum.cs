/*
 * Holds the CAN frame format and both bit rates as enum values and converts them to and from a
 * "key=value" text line. Serialize writes each enum by its member name. Deserialize reads the
 * three strings through KeyParser and turns them into enums. If any step fails, all three settings
 * fall back together to fixed defaults, and Result records whether parsing succeeded.
 */
using RENDANOR.masp1.Shared;
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public class CanConfigurationEnum
    {
        #region Public attributes

        /// <summary>
        /// Set only by Deserialize. An instance created directly keeps the default false.
        /// </summary>
        public bool Result;

        public TxFrameFormat TxFrameFormat { get; set; }
        public NominalBaudrate NominalBaudrate { get; set; }
        public DataBaudrate DataBaudrate { get; set; }

        #endregion


        #region Public methods

        public static string Serialize(CanConfigurationEnum canConfigurationEnum)
        {
            // Example output with the default values: "txFrameFormat=FdNoBrs;
            // nominalBaudrate=kBitPerSecond1000; dataBaudrate=kBitPerSecond4000", with no trailing
            // semicolon.
            return string.Format("txFrameFormat={0}; nominalBaudrate={1}; dataBaudrate={2}", canConfigurationEnum.TxFrameFormat, canConfigurationEnum.NominalBaudrate, canConfigurationEnum.DataBaudrate);
        }


        public static CanConfigurationEnum Deserialize(string data)
        {
            bool ok;
            String txFrameFormat;
            ok = KeyParser.ToString(data, "txFrameFormat", out txFrameFormat);
            String nominalBaudrate;
            ok &= KeyParser.ToString(data, "nominalBaudrate", out nominalBaudrate);
            String dataBaudrate;
            ok &= KeyParser.ToString(data, "dataBaudrate", out dataBaudrate);
            TxFrameFormat txFrameFormatEnum;
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. A number such
            // as "7" succeeds even though no member has that value.
            ok &= Enum.TryParse(txFrameFormat, out txFrameFormatEnum);
            NominalBaudrate nominalBaudrateEnum;
            ok &= Enum.TryParse(nominalBaudrate, out nominalBaudrateEnum);
            DataBaudrate dataBaudrateEnum;
            ok &= Enum.TryParse(dataBaudrate, out dataBaudrateEnum);
            CanConfigurationEnum canConfigurationEnum = new CanConfigurationEnum();
            // One failed key or enum parse sends all three settings to the defaults, never a
            // partial mix.
            if (ok)
            {
                canConfigurationEnum.TxFrameFormat = txFrameFormatEnum;
                canConfigurationEnum.NominalBaudrate = nominalBaudrateEnum;
                canConfigurationEnum.DataBaudrate = dataBaudrateEnum;
            }
            else
            {
                // Set default values
                canConfigurationEnum.TxFrameFormat = TxFrameFormat.FdNoBrs;
                canConfigurationEnum.NominalBaudrate = NominalBaudrate.kBitPerSecond1000;
                canConfigurationEnum.DataBaudrate = DataBaudrate.kBitPerSecond4000;
            }
            canConfigurationEnum.Result = ok;
            return canConfigurationEnum;
        }

        #endregion
    }
}
