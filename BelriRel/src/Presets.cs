/*
 * Thirteen named presets as plain enum values, numbered from zero in the order listed.
 */
namespace BelriRel
{
    public enum Presets
    {
        CellSim,
        CellCycle,
        HvDcDc,
        ClassD,
        PowerSwitch,
        SenseBuck,
        CmmMm,
        SelftestBackplaneClassic,
        SelftestBackplaneFd,
        CurrentSourceHv,
        CurrentSourceLaser,
        CurrentSourceMidAdvanced,
        MSBootUpdate
    };
}
