/*
 * Formats a value with a metric prefix chosen by its size, rounded to three decimals.
 */
using System;

namespace RENDANOR.CMMxCH.Shared
{
    public class Tools
    {
        public static string FormatMeasurement(float value, string unit)
        {
            // Values below 0.001, including zero and negatives, get the micro prefix, so 0.0005
            // becomes "500 µ" plus the unit.
            if (value < 0.001)
            {
                return string.Format("{0} µ{1}", Math.Round(1E6f * value, 3), unit);
            }
            else if (value < 1.000)
            {
                return string.Format("{0} m{1}", Math.Round(1E3f * value, 3), unit);
            }
            else
            {
                return string.Format("{0} {1}", Math.Round(1.0f * value, 3), unit);
            }
        }
    }
}
