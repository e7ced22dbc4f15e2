/*
 * Pairs a DLC with its payload bytes; BuildMessage copies both into an outgoing frame.
 */
using System;

namespace BelriRel
{
    internal class DlcAndData
    {
        public Int32 Dlc;
        public byte[] Data;

        public DlcAndData(Int32 dlc, byte[] data)
        {
            Dlc  = dlc;
            Data = data;
        }
    }
}
