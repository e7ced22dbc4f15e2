/*
 * Names the two bootloader protocols; MsBoot and Notes use the MSBoot value.
 */
namespace BelriRel
{
    public enum BootloaderType
    {
        FDCANStdBl,
        MSBoot
    }
}
