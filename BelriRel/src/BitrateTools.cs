namespace BelriRel
{
    public class BitrateTools
    {
        /// <summary>
        /// Maps a table index to timing values for the nominal or the data phase. Any int is
        /// accepted, because unlisted indices, negatives included, fall to the default row.
        /// </summary>
        public static BitTiming GetBitrateFromIndex(bool isNominal, int index)
        {
            // global clock 80 MHz
            // BRP = prescaler (global clock divider) - 1 = 0...255 (time quantum aka t-sclk)
            // T1S = time segment phase 1 = 1...256 t-sclk
            // T2S = time segment phase 2 = 1...128 t-sclk
            // SJW = synchronization jump width = 1...128 t-sclk
            //
            // sample point [%] = 100 * (1 + T1S) / (1 + T1S + T2S)
            // bit rate [Hz] = (80 MHz/(1 + BRP)) / (1 + T1S + T2S)

            if (isNominal)
            {
                // bit rate [Hz] = 80 MHz / (1 + BRP) / (1 + T1S + T2S)
                // default STM32H7 example for CAN FD
                //                               BRP T1S T2S SJW
                //   250 kbit/s is realized with  20  14  5   2 (spec requires 2)
                //   500 kbit/s is realized with  16  14  5   2 (spec requires 1)
                //     1 Mbit/s is realized with  25   5  2   2
                //     2 Mbit/s is realized with  10  11  4   2
                //     5 Mbit/s is realized with   5  14  5   2
                //    10 Mbit/s is realized with   4  14  5   2
                //    20 Mbit/s is realized with   5   7  2   2
                //    40 Mbit/s is not supported yet (spec says SJW <= 16)

                switch (index)
                {
                    // Sample point for this row: 100 * (1 + 14) / (1 + 14 + 5) = 75.
                    case 0: return new BitTiming(20,14,5,2); // 250 kbit/s, sample point 75%, SJW 2
                    case 1: return new BitTiming(16,14,5,2); // 500 kbit/s, sample point 75%, SJW 2

                    case 2: return new BitTiming(25, 5, 2, 2); //  1 Mbit/s, sample point 75%, SJW 2
                    case 3: return new BitTiming(10,11, 4, 2); //  2 Mbit/s, sample point 75%, SJW 2
                    case 4: return new BitTiming( 5,14, 5, 2); //  5 Mbit/s, sample point 75%, SJW 2
                    case 5: return new BitTiming( 4,14, 5, 2); // 10 Mbit/s, sample point 75%, SJW 2
                    case 6: return new BitTiming( 5, 7, 2, 2); // 20 Mbit/s, sample point 75%, SJW 2
                    // Reached by index 7 and above, and by negative indices.
                    default: return new BitTiming( 2,14, 5, 2); // 40 Mbit/s, sample point 75%, SJW 2
                }
            }
            else
            {
                // bit rate [Hz] = 80 MHz / (1 + BRP) / (1 + T1S + T2S)
                //                             BRP T1S T2S SJW
                //    250 kbit/s is realized with   4  15  4   3  BRP not optimal
                //    500 kbit/s is realized with   2  19  5   3  BRP not optimal
                //      1 Mbit/s is realized with   2  15  4   3
                //      2 Mbit/s is realized with   2   7  2   1
                //    5-20 Mbit/s is realized with  1   7  2   1  BRP not optimal
                //     40 Mbit/s is realized with  1   3  1   1  BRP not optimal

                switch (index)
                {
                    case 0: return new BitTiming( 4,15, 4, 3); // 250 kbit/s, sample point 75%, SJW 3
                    case 1: return new BitTiming( 2,19, 5, 3); // 500 kbit/s, sample point 75%, SJW 3
                    case 2: return new BitTiming( 2,15, 4, 3); //   1 Mbit/s, sample point 75%, SJW 3
                    case 3: return new BitTiming( 2, 7, 2, 1); //   2 Mbit/s, sample point 75%, SJW 1
                    // Reached by index 4 and above, and by negative indices.
                    default: return new BitTiming(1, 7, 2, 1); // 5-40 Mbit/s, sample point 75%, SJW 1
                }
            }
        }
    }
}
