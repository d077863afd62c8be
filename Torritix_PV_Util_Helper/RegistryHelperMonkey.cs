using Microsoft.Win32;

namespace Torritix_PV_Util_Helper
{
    public class RegistryHelperMonkey
    {
        /// <summary>
        /// Writes the value under a full key name such as HKEY_LOCAL_MACHINE\SOFTWARE\..., creating
        /// the key when it is missing.
        /// </summary>
        public static void SetValue(string keyName, string valueName, object value)
        {
            Registry.SetValue(keyName, valueName, value);
        }
    }
}
