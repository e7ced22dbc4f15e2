namespace RENDANOR.DiscoveryTool.Shared.Base
{
    /// <summary>
    /// Update check results
    /// </summary>
    public enum UpdateResult
    {
        /// <summary>
        /// Could not check for updates.
        /// </summary>
        Error,

        /// <summary>
        /// Firmware is up to date.
        /// </summary>
        UpToDate,

        /// <summary>
        /// New firmware version is available.
        /// </summary>
        NewVersion
    }
}
