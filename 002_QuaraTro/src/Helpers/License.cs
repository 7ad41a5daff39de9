using System.Management;

namespace QuaraTro.Helpers
{
    public static class License
    {
        /// <summary>
        /// The serial number of this machine's first disk drive, sent with a sign-in.
        /// </summary>
        public static string DeviceFingerprint
        {
            get
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    foreach (var disk in searcher.Get())
                    {
                        return disk["SerialNumber"]?.ToString().Trim();
                    }
                }

                return null;
            }
        }
    }
}
