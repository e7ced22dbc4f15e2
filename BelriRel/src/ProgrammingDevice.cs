/*
 * Programming hardware choices; MsBoot.Start accepts PCAN, EcbUdp and CANny_EcbTcp and rejects
 * MesSy2FD.
 */
namespace BelriRel
{
    public enum ProgrammingDevice
    {
        PCAN,
        CANny_EcbTcp,
        MesSy2FD,
        EcbUdp
    }
}
