/*
 * Drives a set of update configurations read from a config file. The constructor writes a log
 * header, loads the configurations, then reads installed DUP entries from the local-machine
 * registry into a shared list of tCurrentNASDUP. Each public entry point first runs an inventory
 * pass that hands that list to every configuration, then executes, parks or uninstalls them.
 * Execute with no argument prefers a configuration already recorded as installed; otherwise it
 * installs only when exactly one configuration reports Supported, parks all supported ones when
 * several do, and fails when none do.
 */
using System;

using System.Collections;

using Torritix_PV_Util_Helper;

namespace LorbeTec
{
    public class tEngine
    {
        // engine constants
        public static String kProgramRoot = @"%programfiles%\dell\PowerVault\Appliances\NAS\Torritix Update Package\";

        // return constants
        const int kSuccess = 0;
        const int kUpdateFailure = 2;

        // currentstate
        public struct tCurrentNASDUP
        {
            public string Name;
            public string Version;
            public bool Mandatory;

            /// <summary>
            /// Compares names ignoring case, both against another tCurrentNASDUP and against a
            /// plain string, so ArrayList.Contains with a configuration name can find a stored
            /// entry.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is tCurrentNASDUP)
                    return Name.Equals(((tCurrentNASDUP)obj).Name, StringComparison.OrdinalIgnoreCase);
                else if (obj is String)
                    return Name.Equals((string)obj, StringComparison.OrdinalIgnoreCase);
                // Any other object falls back to value-type equality of all fields.
                return base.Equals(obj);
            }
        }
        

        // members
        // configurations
        private ArrayList _configurations = new ArrayList();

        /// <summary>
        /// Filled by LoadCurrentState in the constructor, then passed by reference to each
        /// configuration's Inventory on every inventory pass.
        /// </summary>
        private ArrayList _currentlyInstalledDUPs = new ArrayList();

        public tEngine(String configFile)
        {
            //initialize log file
            Logger.LogHeader(XmlHelperMonkey.kLogFile,XmlHelperMonkey.kProductName);

            // load defs
            XmlHelperMonkey.LoadConfigFile(configFile, ref _configurations);

            // load currentstate
            LoadCurrentState(ref _currentlyInstalledDUPs);
        }

        public int Inventory()
        {
            // Runs the inventory pass only; nothing is executed, and the result is always
            // kSuccess.
            _inventory("");
            return kSuccess;
        }

        public int Execute(String subconfig)
        {
            // find the current configuration 
            _inventory(subconfig);

            // loop this configuration, execute it. return the status
            foreach (tConfiguration l_config in _configurations)
            {
                // Matching is decided by tConfiguration.Equals; only the first match is executed,
                // and no match falls through to kUpdateFailure.
                if (l_config.Equals(subconfig))
                {
                    return l_config.Execute() ? kSuccess : kUpdateFailure;
                }
            }
            return kUpdateFailure;
        }

        public int Execute()
        {
            bool status = true;

            // find configuration and load prerequisites
            _inventory("");

            // are we updating a currently installed DUP?
            foreach (tConfiguration l_config in _configurations)
            {
                // ArrayList.Contains calls Equals on each stored tCurrentNASDUP, so the name
                // matches ignoring case.
                if (_currentlyInstalledDUPs.Contains(l_config.Name))
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Config {0} is already installed, installing", l_config.Name);
                    // The first configuration found in the installed list is executed and the
                    // method returns at once, skipping the supported-count logic below.
                    return l_config.Execute() ? kSuccess : kUpdateFailure;
                }
            }

            // For example, two supported configurations lead to parking, one to installing, zero
            // to failure.
            int l_nSupportedConfigs=0;
            foreach (tConfiguration l_config in _configurations)
            {
                if (l_config.Supported)
                {
                    l_nSupportedConfigs++;
                }
            }
            // are multiple supported configs installed?
            if (l_nSupportedConfigs > 1)
            {
                // park
                Logger.Write(XmlHelperMonkey.kLogFile,"Multiple supported configs found. Parking");
                foreach (tConfiguration l_config in _configurations)
                {
                    if (l_config.Supported)
                    {
                        // Park is called before the && is evaluated, so every supported
                        // configuration is parked even after an earlier one fails; status ends
                        // false if any park fails.
                        status = l_config.Park() && status;
                    }
                }
            }
            // are no supported configs installed?
            else if (l_nSupportedConfigs == 0)
            {
                // exit
                Logger.Write(XmlHelperMonkey.kLogFile,"No configs to install were found. Exiting.");
                status = false;
            }
            // otherwise, we need to install this one DUP
            else
            {
                Logger.Write(XmlHelperMonkey.kLogFile,"Single config found. Installing.");
                foreach (tConfiguration l_config in _configurations)
                {
                    if (l_config.Supported)
                    {
                        // The count here is exactly one, so Execute runs once and its result
                        // becomes the status.
                        status = status && l_config.Execute();
                    }
                }
            }

            return status ? kSuccess : kUpdateFailure;
        }

        public void Uninstall()
        {
            foreach (tConfiguration l_config in _configurations)
            {
                l_config.Uninstall();
            }
        }

        /// <summary>
        /// Visits configurations in list order, each receiving the same installed-DUP list.
        /// </summary>
        private void _inventory(String configToInstall)
        {
            foreach (tConfiguration l_config in _configurations)
            {
                l_config.Inventory(configToInstall, ref _currentlyInstalledDUPs);
            }
        }

        public ArrayList Configurations { get { return _configurations; } }

        /// <summary>
        /// Appends to currentState without clearing it; a missing root key logs and leaves the list
        /// unchanged.
        /// </summary>
        public static void LoadCurrentState(ref ArrayList currentState)
        {
            Logger.Write(XmlHelperMonkey.kLogFile, "Loading current state");

            // configurations
            Microsoft.Win32.RegistryKey l_configKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryEntries.kRegistryRootWithoutHKLM);
            if (l_configKey == null)
            {
                Logger.Write(XmlHelperMonkey.kLogFile, "No currently installed DUPs found");
                return;
            }

            using (l_configKey)
            {
                String[] l_dupKeys = l_configKey.GetSubKeyNames();
                if (l_dupKeys == null)
                {
                    return;
                }

                foreach (string l_subConfig in l_dupKeys)
                {
                    Microsoft.Win32.RegistryKey subKey = l_configKey.OpenSubKey(l_subConfig);
                    if (subKey == null)
                    {
                        // Stops reading the remaining subkeys; entries added before this point
                        // stay in the list.
                        break;
                    }
                    tCurrentNASDUP curDUP = new tCurrentNASDUP();
                    curDUP.Name = l_subConfig;
                    using (subKey)
                    {
                        // A missing Version value yields an empty string, while a value that is
                        // not a string becomes null through the as cast.
                        curDUP.Version = subKey.GetValue(RegistryEntries.kRegValueVersion, "") as string;
                        // Mandatory is true only when the stored value is a string that
                        // Boolean.TryParse reads as true, such as "True" in any case; a missing or
                        // unparsable value gives false.
                        if (!Boolean.TryParse(subKey.GetValue(RegistryEntries.kRegValueMandatory, "") as string, out curDUP.Mandatory))
                        {
                            curDUP.Mandatory = false;
                        }
                    }
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "name: {0}", curDUP.Name);
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "mandatory: {0}", curDUP.Mandatory.ToString());
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "version: {0}", curDUP.Version);
                    currentState.Add(curDUP);
                }
            }

        }
    }
}
