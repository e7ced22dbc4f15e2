namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Datastructure to store information about a temperature value (interface, uC or transceiver)
    /// </summary>
    public class Temperature
    {
        /// <summary>
        ///     name of the temperature sensore (Host, to interface, external CAN, onboard CAN)
        /// </summary>
        public string Name;

        /// <summary>
        ///     temperature value in degree celsius
        /// </summary>
        public double Value;

        /// <summary>
        ///     lower temperature limit in degree celsius (alarm flag will be set, if measured temperature is lower than this
        ///     limit)
        /// </summary>
        public double LowerLimit;

        /// <summary>
        ///     upper temperature limit in degree celsius (alarm flag will be set, if measured temperature is greater than this
        ///     limit)
        /// </summary>
        public double UpperLimit;

        /// <summary>
        ///     Temperature constructor (only for serializing)
        /// </summary>
        public Temperature()
        {
        }

        /// <summary>
        ///     Temperature constructor
        /// </summary>
        /// <param name="name">name of the temperature sensor</param>
        /// <param name="value">measured temperature value in degree celsius</param>
        /// <param name="lowerLimit">lower temperature limit in degree celsius</param>
        /// <param name="upperLimit">upper temperature limit in degree celsius</param>
        public Temperature(string name, double value, double lowerLimit, double upperLimit)
        {
            // No check is made that LowerLimit is at most UpperLimit or that Value lies between
            // them; the values are stored exactly as given.
            Name = name;
            Value = value;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }
    }
}
