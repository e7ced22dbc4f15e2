namespace RENDANOR.DiscoveryTool.Base
{
    /// <summary>
    /// How new Ethernet settings take effect ("reset=" on the command line).
    /// </summary>
    public enum ResetMode
    {
        ByCommand,
        Manually
    }
}
