/*
 * One frame as passed between the bootloader code and the interfaces: ID type, ID, DLC and
 * payload; the parameterless constructor leaves Data null.
 */
using System;

namespace BelriRel
{
    internal class FdCanMessage
    {
        public bool IsExtendedId;
        public UInt32 Id;
        public Int32 Dlc;
        public byte[] Data;

        public FdCanMessage()
        {
        }

        public FdCanMessage(bool isExtendedId, UInt32 id, int dlc, byte[] data)
        {
            IsExtendedId = isExtendedId;
            Id           = id;
            Dlc          = dlc;
            Data         = data;
        }
    }
}
