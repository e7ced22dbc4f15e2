/*
 * Minimum, average and maximum statistics that the native MinMaxAverageUnpack fills by reference.
 * ToString lists them as one labeled line each, with currents and voltage formatted through
 * Tools.FormatMeasurement plus a unit.
 */
using System;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public struct MinAverageMax
    {
        public Single CurrentMin;
        public Single CurrentAverage;
        public Single CurrentMax;
        public Single VoltageDropMax;

        public UInt32 NumberSamples;

        public Byte RangeMin;
        public Byte RangeMax;

        public override string ToString()
        {
            string text = string.Empty;
            text += "Current minimum: " + Tools.FormatMeasurement(this.CurrentMin, "A") + Environment.NewLine;
            text += "Current average: " + Tools.FormatMeasurement(this.CurrentAverage, "A") + Environment.NewLine;
            text += "Current maximum: " + Tools.FormatMeasurement(this.CurrentMax, "A") + Environment.NewLine;
            text += "Voltage drop maximum: " + Tools.FormatMeasurement(this.VoltageDropMax, "V") + Environment.NewLine;
            // The sample count uses n0 digit grouping, while the two range bytes print as plain
            // numbers.
            text += string.Format("Number samples: {0:n0}{1}", this.NumberSamples, Environment.NewLine);
            text += string.Format("Range minimum: {0}{1}", this.RangeMin, Environment.NewLine);
            text += string.Format("Range maximum: {0}", this.RangeMax);
            return text;
        }
    }
}
