/*
 * Converts one board channel's MeasuredValues into a display row: current and voltage drop become
 * unit-suffixed strings via Tools.FormatMeasurement, range and on/off bytes are copied as they
 * are, and Alive is derived from a counter.
 */
using RENDANOR.CMMxCH.Shared;
using RENDANOR.CMMxCH.Shared.Base;

namespace RENDANOR.CMMxCH.Base
{
    class BoardChannelMeasuredValues
    {
        public int Board { set; get; }

        public int Channel { set; get; }

        public string Current { set; get; }

        public string VoltageDrop { set; get; }

        public byte Range { set; get; }

        public byte OnOff { set; get; }
        
        public string Alive { set; get; }

        public BoardChannelMeasuredValues(int board, int channel, MeasuredValues values, int counter)
        {
            Board = board;
            Channel = channel;
            
            Current = Tools.FormatMeasurement(values.Current, "A");
            VoltageDrop = Tools.FormatMeasurement(values.VoltageDrop, "V");

            Range = values.Range;
            OnOff = values.OnOff;
            // Any positive counter gives "yes"; zero or a negative value gives "no", so 3 gives
            // "yes" and 0 gives "no".
            Alive = counter > 0 ? "yes" : "no";
        }
    }
}
