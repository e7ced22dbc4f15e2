namespace RENDANOR.DiscoveryTool.Base
{
    /// <summary>
    /// The product the tool is started for ("module=" on the command line).
    /// </summary>
    public enum Variant
    {
        Canny,
        CmmMultiChannel
    }
}
