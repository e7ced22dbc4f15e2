/*
 * Data-phase CAN bit rates. The explicit values fix each member's numeric code.
 */
namespace RENDANOR.CMMxCH.Shared.Base
{
    public enum DataBaudrate
    {
        kBitPerSecond4000 = 0,
        kBitPerSecond2000 = 1,
        kBitPerSecond1000 = 2
    }
}
