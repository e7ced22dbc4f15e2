/*
 * One reading that the native MeasuredValuesUnpack fills through a ref parameter.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct MeasuredValues
    {
        public Single Current { get; set; }

        public Byte Range { get; set; }

        public Single VoltageDrop { get; set; }

        public Byte OnOff { get; set; }
    }
}
