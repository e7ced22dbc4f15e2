/*
 * CAN transmit frame formats. Numbering starts at 1, so the default value 0 is not a named member.
 */
namespace RENDANOR.CMMxCH.Shared.Base
{
    public enum TxFrameFormat
    {
        FdNoBrs = 1,
        FdWithBrs = 2
    }
}
