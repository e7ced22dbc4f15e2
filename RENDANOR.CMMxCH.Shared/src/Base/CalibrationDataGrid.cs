/*
 * Carries the same calibration data as the Calibration struct, but as settable properties. It
 * turns that data into a "key=value; " text line and back. Serialize writes the text, and
 * Deserialize reads it back through KeyParser. If any key fails, Deserialize falls back to a
 * complete set of defaults and reports the outcome in Result. The two Convert overloads copy every
 * field between this class and the Calibration struct that the native pack and unpack calls use,
 * so edited values reach the device only after conversion.
 */
using RENDANOR.masp1.Shared;
using System;
using System.Xml.Serialization;

namespace RENDANOR.CMMxCH.Shared.Base
{
    public class CalibrationDataGrid
    {
        #region Public attributes

        /// <summary>
        /// Success flag set by Deserialize. XmlIgnore stops XmlSerializer from writing or reading
        /// it, so it never travels with the stored values.
        /// </summary>
        [XmlIgnore]
        public bool Result;

        public UInt16 Year { get; set; }
        public Byte Month { get; set; }
        public Byte Day { get; set; }
        public Byte NumberRanges { get; set; }
        public Single Gain0 { get; set; }
        public Single Gain1 { get; set; }
        public Single Gain2 { get; set; }
        public Single Gain3 { get; set; }
        public Single Gain4 { get; set; }
        public Single Gain5 { get; set; }
        public Single Offset0 { get; set; }
        public Single Offset1 { get; set; }
        public Single Offset2 { get; set; }
        public Single Offset3 { get; set; }
        public Single Offset4 { get; set; }
        public Single Offset5 { get; set; }

        #endregion


        #region Public methods

        /// <summary>
        /// Writes every field as "key=value; " in a fixed order, ending with "offset5=...;" and no
        /// trailing space. Deserialize finds values by key, so the order is free but the key names
        /// must match on both sides.
        /// </summary>
        public static string Serialize(CalibrationDataGrid calibrationDataGrid)
        {
            // string.Format uses the current culture, so numbers and the decimal separator of the
            // gains and offsets follow that culture.
            string data = string.Format("year={0}; month={1}; day={2}; ", calibrationDataGrid.Year, calibrationDataGrid.Month, calibrationDataGrid.Day);
            data += string.Format("numberRanges={0}; ", calibrationDataGrid.NumberRanges); 
            // F6 keeps six decimal places: a gain of 1.0f becomes "gain0=1.000000; ", and any
            // digits beyond the sixth are rounded away on a round trip.
            data += string.Format("gain0={0:F6}; gain1={1:F6}; gain2={2:F6}; gain3={3:F6}; gain4={4:F6}; gain5={5:F6}; ", calibrationDataGrid.Gain0, calibrationDataGrid.Gain1, calibrationDataGrid.Gain2, calibrationDataGrid.Gain3, calibrationDataGrid.Gain4, calibrationDataGrid.Gain5);
            data += string.Format("offset0={0:F6}; offset1={1:F6}; offset2={2:F6}; offset3={3:F6}; offset4={4:F6}; offset5={5:F6};", calibrationDataGrid.Offset0, calibrationDataGrid.Offset1, calibrationDataGrid.Offset2, calibrationDataGrid.Offset3, calibrationDataGrid.Offset4, calibrationDataGrid.Offset5);
            return data;
        }


        /// <summary>
        /// Parses all sixteen keys and fills the result only if every one succeeds. Otherwise every
        /// field gets a default, never a mix of parsed and default values.
        /// </summary>
        public static CalibrationDataGrid Deserialize(string data)
        {
            bool ok;
            int year;
            // The first parse sets ok and each later one is folded in with &=. That operator does
            // not short-circuit, so every KeyParser call runs even after an earlier failure.
            ok = KeyParser.ToInt(data, "year", out year);
            int month;
            ok &= KeyParser.ToInt(data, "month", out month);
            int day;
            ok &= KeyParser.ToInt(data, "day", out day);
            int numberRanges;
            ok &= KeyParser.ToInt(data, "numberRanges", out numberRanges);
            // Gains and offsets are parsed as decimal and narrowed to Single below, so each is
            // rounded to the nearest float.
            decimal gain0;
            ok &= KeyParser.ToDecimal(data, "gain0", out gain0);
            decimal gain1;
            ok &= KeyParser.ToDecimal(data, "gain1", out gain1);
            decimal gain2;
            ok &= KeyParser.ToDecimal(data, "gain2", out gain2);
            decimal gain3;
            ok &= KeyParser.ToDecimal(data, "gain3", out gain3);
            decimal gain4;
            ok &= KeyParser.ToDecimal(data, "gain4", out gain4);
            decimal gain5;
            ok &= KeyParser.ToDecimal(data, "gain5", out gain5);
            decimal offset0;
            ok &= KeyParser.ToDecimal(data, "offset0", out offset0);
            decimal offset1;
            ok &= KeyParser.ToDecimal(data, "offset1", out offset1);
            decimal offset2;
            ok &= KeyParser.ToDecimal(data, "offset2", out offset2);
            decimal offset3;
            ok &= KeyParser.ToDecimal(data, "offset3", out offset3);
            decimal offset4;
            ok &= KeyParser.ToDecimal(data, "offset4", out offset4);
            decimal offset5;
            ok &= KeyParser.ToDecimal(data, "offset5", out offset5);
            CalibrationDataGrid calibrationDataGrid = new CalibrationDataGrid();
            // The parsed ints are cast with no range check here, so a value too large for UInt16
            // or Byte is not rejected at this point.
            if(ok)
            {
                calibrationDataGrid.Year = (UInt16)year;
                calibrationDataGrid.Month = (Byte)month;
                calibrationDataGrid.Day = (Byte)day;
                calibrationDataGrid.NumberRanges = (Byte)numberRanges;
                calibrationDataGrid.Gain0 = (Single)gain0;
                calibrationDataGrid.Gain1 = (Single)gain1;
                calibrationDataGrid.Gain2 = (Single)gain2;
                calibrationDataGrid.Gain3 = (Single)gain3;
                calibrationDataGrid.Gain4 = (Single)gain4;
                calibrationDataGrid.Gain5 = (Single)gain5;
                calibrationDataGrid.Offset0 = (Single)offset0;
                calibrationDataGrid.Offset1 = (Single)offset1;
                calibrationDataGrid.Offset2 = (Single)offset2;
                calibrationDataGrid.Offset3 = (Single)offset3;
                calibrationDataGrid.Offset4 = (Single)offset4;
                calibrationDataGrid.Offset5 = (Single)offset5;
            }
            else
            {
                // Set default values
                DateTime dateTime = DateTime.Now;
                calibrationDataGrid.Year = (UInt16)dateTime.Year;
                calibrationDataGrid.Month = (Byte)dateTime.Month;
                calibrationDataGrid.Day = (Byte)dateTime.Day;
                calibrationDataGrid.NumberRanges = 5;
                calibrationDataGrid.Gain0 = 1.0f;
                calibrationDataGrid.Gain1 = 1.0f;
                calibrationDataGrid.Gain2 = 1.0f;
                calibrationDataGrid.Gain3 = 1.0f;
                calibrationDataGrid.Gain4 = 1.0f;
                calibrationDataGrid.Gain5 = 1.0f;
                calibrationDataGrid.Offset0 = 0.0f;
                calibrationDataGrid.Offset1 = 0.0f;
                calibrationDataGrid.Offset2 = 0.0f;
                calibrationDataGrid.Offset3 = 0.0f;
                calibrationDataGrid.Offset4 = 0.0f;
                calibrationDataGrid.Offset5 = 0.0f;
            }
            calibrationDataGrid.Result = ok;
            return calibrationDataGrid;
        }


        /// <summary>
        /// Field-by-field copy into the struct form that CmmMm.CalibrationPack takes. Result is not
        /// carried over.
        /// </summary>
        public static Calibration Convert(CalibrationDataGrid calibrationDataGrid)
        {
            return new Calibration
            {
                Year = calibrationDataGrid.Year,
                Month = calibrationDataGrid.Month,
                Day = calibrationDataGrid.Day,
                NumberRanges = calibrationDataGrid.NumberRanges,
                Gain0 = calibrationDataGrid.Gain0,
                Gain1 = calibrationDataGrid.Gain1,
                Gain2 = calibrationDataGrid.Gain2,
                Gain3 = calibrationDataGrid.Gain3,
                Gain4 = calibrationDataGrid.Gain4,
                Gain5 = calibrationDataGrid.Gain5,
                Offset0 = calibrationDataGrid.Offset0,
                Offset1 = calibrationDataGrid.Offset1,
                Offset2 = calibrationDataGrid.Offset2,
                Offset3 = calibrationDataGrid.Offset3,
                Offset4 = calibrationDataGrid.Offset4,
                Offset5 = calibrationDataGrid.Offset5
            };
        }


        /// <summary>
        /// Field-by-field copy from an unpacked struct. Result is not set and stays false even when
        /// the data is valid.
        /// </summary>
        public static CalibrationDataGrid Convert(Calibration calibration)
        {
            return new CalibrationDataGrid
            {
                Year = calibration.Year,
                Month = calibration.Month,
                Day = calibration.Day,
                NumberRanges = calibration.NumberRanges,
                Gain0 = calibration.Gain0,
                Gain1 = calibration.Gain1,
                Gain2 = calibration.Gain2,
                Gain3 = calibration.Gain3,
                Gain4 = calibration.Gain4,
                Gain5 = calibration.Gain5,
                Offset0 = calibration.Offset0,
                Offset1 = calibration.Offset1,
                Offset2 = calibration.Offset2,
                Offset3 = calibration.Offset3,
                Offset4 = calibration.Offset4,
                Offset5 = calibration.Offset5
            };
        }

        #endregion
    }
}
