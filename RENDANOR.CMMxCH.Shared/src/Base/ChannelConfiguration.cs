/*
 * Per-channel settings passed by reference to the native channel-config pack and unpack calls.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct ChannelConfiguration
    {
        public Byte OnOffDefaultValue;
        public Single MeasuredValuesInterval;
    }
}
