using System;

namespace RENDANOR.CMMxCH.Base
{
    /// <summary>
    /// One point of the chart: the sample time and the measured current.
    /// </summary>
    public class MeasureModel
    {
        public MeasureModel(DateTime dateTime, double value)
        {
            DateTime = dateTime;
            Value = value;
        }

        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}
