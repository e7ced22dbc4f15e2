/*
 * Raw byte-sized CAN settings exchanged with the native CanConfigurationPack and
 * CanConfigurationUnpack calls.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct CanConfiguration
    {
        public Byte TxFrameFormat;
        public Byte NominalBaudrate;
        public Byte DataBaudrate;
    }
}
