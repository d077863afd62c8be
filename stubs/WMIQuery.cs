// Stand-in for the WMI query of the appliance's BIOS model: there is no WMI here, so the model
// is taken from the environment variable TORRITIX_BIOS_ID, or "" when that is unset.
using System;

namespace Torritix_PV_Util_Helper
{
    public class WMIQuery
    {
        public static string GetBIOSID()
        {
            return Environment.GetEnvironmentVariable("TORRITIX_BIOS_ID") ?? "";
        }
    }
}
