namespace RENDANOR.DiscoveryTool.Shared
{
    /// <summary>
    /// Helper methods to work with Canny device
    /// </summary>
    public class CannyTools
    {
        /// <summary>
        /// Checks whether a newer stable firmware version is available for the device
        /// </summary>
        public static Base.UpdateResult CheckForUpdate(Base.DeviceInfo device, out string stable)
        {
            // The queries are passed by reference so GetValues fills its response fields in place;
            // only the first entry is read afterwards.
            var queries = new masp1.Shared.Base.UpdateQuery[]
            {
                new masp1.Shared.Base.UpdateQuery("firmware", "stable")
            };

            stable = string.Empty;

            // A failed request, an unparsable version on either side, or a null firmware string
            // all end as Error rather than an exception.
            try
            {
                masp1.Shared.Updater.GetValues("https://updates.example/autoupdater/canny.conf", queries);

                if (queries[0].ResponseValid)
                {
                    stable = queries[0].ResponseValue;

                    var availableVersion = new System.Version(stable);
                    // DeviceInfo formats firmware as "V<major>.<minor>", so the prefix is stripped
                    // before parsing, e.g. "V1.12" becomes 1.12.
                    var currentVersion = new System.Version(device.Firmware.Replace("V", string.Empty));

                    // Comparison is numeric per component, so 1.10 is newer than 1.9.
                    if (availableVersion.CompareTo(currentVersion) > 0)
                    {
                        return Base.UpdateResult.NewVersion;
                    }

                    return Base.UpdateResult.UpToDate;
                }

                // Stable stays empty here because the response was not valid.
                return Base.UpdateResult.Error;
            }
            catch (System.Exception)
            {
                return Base.UpdateResult.Error;
            }
        }

        /// <summary>
        /// Checks whether the device identified by the passed module ID is a Canny device.
        /// </summary>
        public static bool IsCanny(string moduleId)
        {
            return moduleId == "FDCN";
        }

        /// <summary>
        /// Builds Canny connection string.
        /// </summary>
        public static string BuildConnectionString(string ip, int timeout = 100)
        {
            return string.Format("{0} {1}", ip, timeout);
        }
    }
}
