/*
 * Nominal-phase CAN bit rates. The explicit values fix each member's numeric code.
 */
namespace RENDANOR.CMMxCH.Shared.Base
{
    public enum NominalBaudrate
    {
        kBitPerSecond1000 = 0,
        kBitPerSecond500 = 1
    }
}
