/*
 * Holds one calibration record as plain fields (a date, a range count and six gain and offset
 * pairs) that CmmMm's native calibration pack and unpack calls read and fill by reference.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct Calibration
    {
        public UInt16 Year;
        public Byte Month;
        public Byte Day;
        public Byte NumberRanges;
        public Single Gain0;
        public Single Offset0;
        public Single Gain1;
        public Single Offset1;
        public Single Gain2;
        public Single Offset2;
        public Single Gain3;
        public Single Offset3;
        public Single Gain4;
        public Single Offset4;
        public Single Gain5;
        public Single Offset5;
    }
}
