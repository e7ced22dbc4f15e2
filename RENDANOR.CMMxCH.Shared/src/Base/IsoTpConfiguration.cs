/*
 * Identifier settings passed by reference to IsoTpConfigurationPack and IsoTpConfigurationUnpack.
 * Their field order sets the marshaled layout.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct IsoTpConfiguration
    {
        public UInt32 LocalId;
        public Byte LocalIdIsExtended;
        public UInt32 RemoteId;
        public Byte RemoteIdIsExtended;
        public UInt32 CyclicLegacyId;
        public Byte CyclicLegacyIdIsExtended;
        public Byte CyclicLegacyEnabled;
    }
}
