/*
 * Models one update package read from the configuration file and carries it through support
 * checking, installation or parking, recording results that the XML report writers read
 * afterwards. Inventory must come first: Supported starts false, and only the BIOS check inside
 * Inventory or the public setter turns it on. While it is false, Execute and Park return true and
 * do nothing. Execute runs each component's install.bat from the directory _getPayloadDir finds
 * and, if all succeed, writes the version to the registry. Park copies payload and program files
 * into the program root and sets a registry flag.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Torritix_PV_Util_Helper;
namespace LorbeTec
{
    /// <summary>
    /// Registry value names and key paths shared by parking and version recording. kRegistryRoot is
    /// kHKLM followed by kRegistryRootWithoutHKLM.
    /// </summary>
    public class RegistryEntries
    {
        public const string kRegValueMandatory = "Mandatory";
        public const string kRegValueVersion = "Version";
        /// <summary>
        /// Set to 1 by Park after every copy succeeds, and to 0 when parking throws.
        /// </summary>
        public const string kRegValuePark = "ParkComplete";

        public const string kHKLM = @"HKEY_LOCAL_MACHINE\";
        /// <summary>
        /// Relative to HKLM, for use with Registry.LocalMachine in _setRegistry; kRegistryRoot is
        /// the full form passed to RegistryHelperMonkey.
        /// </summary>
        public const string kRegistryRootWithoutHKLM = "SOFTWARE\\Torritix\\PowerVault\\Appliances\\NAS\\Torritix Update Package\\";
        public const string kRegistryRoot = kHKLM + kRegistryRootWithoutHKLM;
    }// RegistryEntries


    /// <summary>
    /// Fields fall into three groups: XML values set by the constructor and the Add methods,
    /// inventory results (_supported, _currentlyInstalledVersion), and execution results set by
    /// Execute or Park through _fillOutPassReport.
    /// </summary>
    public class tConfiguration
    {
        private string _displayName = "";
        private string _name = "";
        private string _version = "";
        private bool _reboot = false;
        private bool _supported = false;
        private ArrayList _components = new ArrayList();
        private string _currentlyInstalledVersion = "";
        private string _iDriveID = "";
        /// <summary>
        /// Set true at the start of Execute or Park once the configuration is supported, before any
        /// work, so it stays true even if the run later throws. WriteXmlExecutionOutput uses it to
        /// pick which configuration to report.
        /// </summary>
        private bool _executionPerformed = false;
		private bool _executionPassed = false;
        private string _executionError = "";
        private int _executionErrorID = 0;
        private bool _mandatory = false;

        private ArrayList _supportedPlatforms = new ArrayList();
        private ArrayList _supportedOperatingSystems = new ArrayList();
        private ArrayList _excludedConfigurations = new ArrayList();
        
        /// <summary>
        /// Boolean.TryParse ignores case and surrounding whitespace but accepts only true or false,
        /// so "TRUE" gives true while "1", "yes" or an empty string leave the flag false.
        /// </summary>
        public tConfiguration(string name, string iDriveID, string rebootRequired, string mandatory, string version)
        {
            _name = name;
            _iDriveID = iDriveID;
            _version = version;
            Boolean.TryParse(rebootRequired, out _reboot);
            Boolean.TryParse(mandatory, out _mandatory);
        }

        /// <summary>
        /// Sets Supported from the BIOS check, then from the installed list records this package's
        /// installed version or marks it unsupported when an entry is on its exclusion list.
        /// </summary>
        public void Inventory(string configToInstall, ref ArrayList currentlyInstalledConfigurations)
        {
            // Check for supported variables
            _isConfigurationSupportedByBIOS();
            
            // Returning here leaves _currentlyInstalledVersion as it was, and the exclusion list
            // is not consulted.
            if (!Supported)
                return; // We're not supported, don't bother


            // Attempt to look for a conflicting package
            // in the op rom area and mark ourselves nonsupported
            // if we're found. Otherwise, run!
            if (currentlyInstalledConfigurations.Count == 0)
            {
                Logger.Write(XmlHelperMonkey.kLogFile, "No current configs have been found. Can proceed");
                _currentlyInstalledVersion = "";
                return;
            }
            
			// Exclusion names are compared with the installed names ignoring case.
			ArrayList ignoreList = new ArrayList(_excludedConfigurations);
			
            // Entries are checked in list order. An entry with this package's own name records its
            // version and skips the exclusion test, while the first excluded name ends the loop.
            // For installed [X 1.0, self 2.0] with exclusions [X], X is hit first, so the result
            // is unsupported and the installed version is never recorded. With [self 2.0, X 1.0],
            // 2.0 is recorded before the configuration is marked unsupported.
            foreach (tEngine.tCurrentNASDUP config in currentlyInstalledConfigurations)
            {
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Checking installed config {0} against this config {1}", config.Name, this._name);
                if (config.Name.Equals(this._name, StringComparison.OrdinalIgnoreCase))
                {
                    _currentlyInstalledVersion = config.Version;
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "The config is already isntalled on the system, version {0}", _currentlyInstalledVersion);
                    continue;
                }
                if (ignoreList.Cast<string>().Contains(config.Name, StringComparer.OrdinalIgnoreCase))
                {
                    Logger.Write(XmlHelperMonkey.kLogFile, "The config currently installed is found in the exclusion list of this configuration. This config can not be installed.");
                    _supported = false;
                    return;
                }
            }
        }
        /// <summary>
        /// Returns true for an unsupported configuration without setting _executionPerformed, so
        /// the execution report passes over it.
        /// </summary>
        public bool Execute()
        {
            Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Execute configuration {0}", this.Name);
            if (!Supported)
            {
                Logger.Write(XmlHelperMonkey.kLogFile, "Not Executing, unsupported HW");
                return true;    // this isn't really a failure is it?
            }
            bool pass = true;
            _executionPerformed = true;

            
            // Throws DirectoryNotFoundException when no payload directory exists, after
            // _executionPerformed is already true; the exception leaves Execute before
            // _fillOutPassReport runs.
            string payloadRoot = _getPayloadDir();
            
            // It's sync I/O for cmd.exe, and you can't run an exe with
            // a spacey path, so we have this garbarge of bat files.
            foreach (string component in _components)
            {
                // For payloadRoot C:\app\payload and component Foo, this is
                // C:\app\payload\Foo\install.bat. A missing script throws, ending Execute with the
                // remaining components not run and no report filled in.
                string file = Path.Combine(payloadRoot, component + Path.DirectorySeparatorChar + "install.bat");
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Running Installation from {0}", file);
                if (!File.Exists(file))
                    throw new FileNotFoundException(file);

                int rc = -1;
                string stdout = "";
                try
                {
                    ExecuteSystemCommand.Execute(file, "", ref rc, ref stdout);
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Completed. RC {0}, stdout {1}", rc, stdout);
                }
                catch (Exception e)
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Execution threw exception {0}", e.Message);
                }
                finally
                {
                    // An exception leaves rc at -1, so a script that can't be started fails the
                    // update; a nonzero exit code marks failure, but the remaining components still run.
                    pass = pass && (rc == 0);
                }


            } // foreach component
            
            // An exception from _setRegistry propagates out of Execute before the pass report
            // below is filled in.
            if (pass)
            {
                // Set the version of this package into the registry
                // so that it'll inventory properly on next SVM Inventory
                _setRegistry();
            }

            _fillOutPassReport(pass);
                
            return pass;
        }// Execute

		
		/// <summary>
		/// On failure, the message is the ExecutionFailed format string with this configuration's
		/// name as argument {0}.
		/// </summary>
		private void _fillOutPassReport(bool pass)
		{
			if (pass)
            {

                _executionPassed = true;
                _executionError = Strings.ExecutionPassed;
                _executionErrorID = 0;

            }
            else
            {
                _executionPassed = false;
                _executionError = String.Format(Strings.ExecutionFailed, this._name);
                _executionErrorID = 0;
            }
		}
		
        /// <summary>
        /// Uses the same supported gate as Execute. Parking copies the payload folder from the
        /// current working directory into the program root, then copies the executable, two
        /// libraries and the config file beside it, overwriting older copies.
        /// </summary>
        public bool Park()
        {
            Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Parking configuration {0}", this.Name);
            
            if (!Supported)
            {
                Logger.Write(XmlHelperMonkey.kLogFile, "Not Executing, unsupported HW");
                return true;    // this isn't really a failure is it?
            }
            
            bool pass = true;
            _executionPerformed = true;
            
            
            try
            {
                // kProgramRoot may hold environment-variable tokens, which are expanded here;
                // CreateDirectory does nothing when the folder already exists.
                string programRoot = Environment.ExpandEnvironmentVariables(tEngine.kProgramRoot);
                Directory.CreateDirectory(programRoot);
                string payloadDestination = Path.Combine(programRoot, "payload");
                Directory.CreateDirectory(payloadDestination);
                string payloadSource = Path.Combine(Directory.GetCurrentDirectory(), "payload");
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Source: {0}", payloadSource);
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Destination: {0}", payloadDestination);
                FileHelperMonkey.CopyDirectory(payloadSource, payloadDestination);

                string workingDirectory = Directory.GetCurrentDirectory();
                File.Copy(Path.Combine(workingDirectory, "Torritix_PV_Utils_NASDUP.exe"), Path.Combine(programRoot, "Torritix_PV_Utils_NASDUP.exe"), true);
                File.Copy(Path.Combine(workingDirectory, "Torritix_PV_Util_Helper.dll"), Path.Combine(programRoot, "Torritix_PV_Util_Helper.dll"), true);
                File.Copy(Path.Combine(workingDirectory, "LorbeTec.dll"), Path.Combine(programRoot, "LorbeTec.dll"), true);
                File.Copy(Path.Combine(workingDirectory, "NAS_DUP_Config.xml"), Path.Combine(programRoot, "NAS_DUP_Config.xml"), true);

                // Reached only after every copy succeeded, so a value of 1 means the whole park
                // completed.
                RegistryHelperMonkey.SetValue(RegistryEntries.kRegistryRoot, RegistryEntries.kRegValuePark, 1);
            }
            catch (Exception e)
            {
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Some exception {0} was thrown while parking.", e.Message);
                // If writing this flag also throws, that exception leaves Park unhandled and no
                // report is filled in.
                RegistryHelperMonkey.SetValue(RegistryEntries.kRegistryRoot, RegistryEntries.kRegValuePark, 0);
                pass = false;
            }

           _fillOutPassReport(pass);
           return pass;
        } // Park

        
        


        /// <summary>
        /// Prefers a payload folder under the current working directory and otherwise falls back to
        /// the one Park copies into the program root, so a parked package can run from another
        /// directory. If neither exists, it throws DirectoryNotFoundException.
        /// </summary>
        private string _getPayloadDir()
        {
            string workingDirectory = Directory.GetCurrentDirectory();
            string payloadPath = Path.Combine(workingDirectory,"payload");
            if (Directory.Exists(payloadPath))
            {
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Using current dir {0} as source of payload", payloadPath);
            }
            else
            {
                payloadPath = Path.Combine(Environment.ExpandEnvironmentVariables(tEngine.kProgramRoot), "payload");
                if (Directory.Exists(payloadPath))
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Using hardcoded {0} as source of payload", payloadPath);
                }
                else
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Could not find payload anywhere!");
                    throw new DirectoryNotFoundException();
                }
            }


            return payloadPath;
        }

        // This doesn't really work. Everyone skipped the parking so therefore
        // only the latest DUP is installed and that's it.
        public void Uninstall()
        {
            // Unlike Execute, this uses only the current working directory's payload folder, with
            // no fallback to the program root.
            string workingDirectory = Directory.GetCurrentDirectory();
            string payloadPath = Path.Combine(workingDirectory,"payload");

            foreach (string component in Components)
            {
                string file = Path.Combine(payloadPath, component + Path.DirectorySeparatorChar + "uninstall.bat");
                // Formatting this calls ToString, so the log entry contains the multi-line summary
                // of the configuration.
                Logger.WriteFormat(XmlHelperMonkey.kLogFile, "{0}: Running Uninstallation from {1}", this, file);
                // Components without an uninstall.bat are skipped silently. rc is never checked
                // and no execution fields are updated, so Uninstall reports no result.
                if (!File.Exists(file))
                    continue;

                int rc = -1;
                string stdout = "";
                try
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "{0}: Running Uninstallation from {1}", this, file);
                    ExecuteSystemCommand.Execute(file, "", ref rc, ref stdout);
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Uninstall Completed. RC {0}, stdout {1}", rc, stdout);
                }
                catch (Exception e)
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Uninstallation threw exception {0}. Who cares.", e.Message);
                }

            } // foreach component
        }// Uninstall

        // If none of the supported platforms match, then we're certainly not supported.
        private void _isConfigurationSupportedByBIOS()
        {
            // *2/27/2014* Purposely not i18n'ing the names
            // since they are tied to the SystemMgmt Product
            // and they won't compare to a valid BIOS ID if we're
            // running on another language.

            string _500 = "PowerVault 500";
            string _600 = "PowerVault 600";
            string _NX = "PowerVault NX1000";
            // Moonraker3.0
            string _NX3 = "PowerVault NX3000";
           
            // Each supported-platform entry is compared to the BIOS ID ignoring case. ALL matches
            // only when the ID is one of the four names above, and an empty list leaves the
            // configuration unsupported. For example, ["ALL"] on a machine whose ID is not among
            // those four gives unsupported, though an explicit entry equal to that ID would match.
            string bios = WMIQuery.GetBIOSID();
            Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Checking supported on BIOS {0}", bios);
            bool atLeastOne = false;
            bool notTooMany = false;
            foreach (string supportedPlatform in this._supportedPlatforms)
            {
                if (supportedPlatform.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {

                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Special case for ALL.", supportedPlatform);

                    if (bios.Equals(_NX,StringComparison.OrdinalIgnoreCase) || bios.Equals(_500,StringComparison.OrdinalIgnoreCase) || bios.Equals(_600,StringComparison.OrdinalIgnoreCase) || bios.Equals(_NX3,StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Write(XmlHelperMonkey.kLogFile, "XML specifies ALL as supported platforms, BIOS is correct too! This config is supported on this HW");
                        atLeastOne = true;
                    }
                }
                else
                {
                    Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Supported: {0}", supportedPlatform);
                    if (bios.Equals(supportedPlatform, StringComparison.OrdinalIgnoreCase))
                    {   
                        Logger.Write(XmlHelperMonkey.kLogFile, "BIOS and supported tag match");
                        atLeastOne = true;
                    }
                }
            }
            notTooMany = true;
            _supported = notTooMany && atLeastOne;
            Logger.WriteFormat(XmlHelperMonkey.kLogFile, "Supported {0}", _supported.ToString());
            
        }
        /// <summary>
        /// The Add methods append without removing duplicates, so a component listed twice is run
        /// twice by Execute and Uninstall.
        /// </summary>
        public void AddComponent(string s)
        {
            _components.Add(s);
        }
        public void AddSupportedPlatform(string s)
        {
            _supportedPlatforms.Add(s);
        }
        public void AddSupportedOperatingSystem(string s)
        {
            _supportedOperatingSystems.Add(s);
        }
        public void AddExcludedConfiguration(string s)
        {
            _excludedConfigurations.Add(s);
        }

        /// <summary>
        /// Compares names ignoring case, so a tConfiguration equals another with the same name and
        /// also the plain name string; any other type falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is tConfiguration)
            {
                return _name.Equals((obj as tConfiguration).Name, StringComparison.OrdinalIgnoreCase);
            }
            else if (obj is string)
            {
                return _name.Equals((obj as string), StringComparison.OrdinalIgnoreCase);
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Lists the name, then each supported platform, OS, exclusion and component on its own
        /// line; Uninstall's log messages include this text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("Configuration " + _name);
            foreach (string s in _supportedPlatforms)
            {
                b.AppendLine("Supported Platform: " + s);
            }
            foreach (string s in _supportedOperatingSystems)
            {
                b.AppendLine("Supported OS: " + s);
            }
            foreach (string s in _excludedConfigurations)
            {
                b.AppendLine("Excluded Configurations: " + s);
            }
            foreach (string s in _components)
            {
                b.AppendLine("Component " + s);
            }
            return b.ToString();
        }

        private void _setRegistry()
        {
            // A direct match to the MSFT PowerShell:
            // Set-ItemProperty HKLM:SOFTWARE\Torritix\PowerVault\Appliances\NAS\WC -Name "Version" -value "4.0.656.392"

            Logger.Write(XmlHelperMonkey.kLogFile, "Saving current state");

            // Writes to HKLM\...\Torritix Update Package\<Name> the values Version and Mandatory.
            // Mandatory is a bool, so SetValue stores it as the string "True" or "False". Creating
            // keys under HKLM needs administrator rights, or it throws.
            using (RegistryKey mainKey = Registry.LocalMachine.CreateSubKey(RegistryEntries.kRegistryRootWithoutHKLM, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // A null key is treated as nothing to save, and the method returns without error.
                if (mainKey == null)
                    return;

                // One subkey per configuration Name holds the target Version from the config file,
                // not the version Inventory found installed.
                using (RegistryKey thisKey = mainKey.CreateSubKey(this.Name, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    thisKey.SetValue(RegistryEntries.kRegValueVersion, this.Version);
                    thisKey.SetValue(RegistryEntries.kRegValueMandatory, this.Mandatory);
                }
            }
        } // _setRegistry

        protected ArrayList SupportedPlatforms
        {
            get { return _supportedPlatforms; }
        }
        protected ArrayList SupportedOperatingSystems
        {
            get { return _supportedOperatingSystems; }
        }
        protected ArrayList ExcludedConfigurations
        {
            get { return _excludedConfigurations; }
        }
        /// <summary>
        /// Returns the live list, so changes made through it alter which scripts Execute and
        /// Uninstall run.
        /// </summary>
        public ArrayList Components
        {
            get { return _components; }
        }
        public string Name
        {
            get { return _name; }
        }
        /// <summary>
        /// Set by the loader from a Device element; it stays empty when the Configuration has none,
        /// and both reports then write display="".
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }
        /// <summary>
        /// The setter overrides the result of the BIOS check; Inventory overwrites it again when
        /// called.
        /// </summary>
        public bool Supported
        {
            get { return _supported; }
            set { _supported = value; }
        }
        /// <summary>
        /// Used as componentID in both reports and as the key for removing duplicate Devices from
        /// the inventory report.
        /// </summary>
        public string IDriveID
        {
            get { return _iDriveID; }
            set { _iDriveID = value; }
        }
        /// <summary>
        /// Empty until Inventory matches an installed entry by name.
        /// </summary>
        public string CurrentlyInstalledVersion
        {
            get { return _currentlyInstalledVersion; }
        }
        /// <summary>
        /// Target version from the version attribute, written to the registry and to the pass
        /// report.
        /// </summary>
        public string Version
        {
            get { return _version; }
        }
        public bool ExecutionPerformed
        {
            get { return _executionPerformed; }
        }
        public bool ExecutionPassed
        {
            get { return _executionPassed; }
        }
        public string ExecutionError
        {
            get { return _executionError; }
        }
        public int ExecutionErrorID
        {
            get { return _executionErrorID; }
        }
        /// <summary>
        /// From the rebootRequired attribute; reported as 1 or 0 in the execution output.
        /// </summary>
        public bool Reboot
        {
            get { return _reboot; }
        }
        /// <summary>
        /// From the mandatory attribute; stored with the version in the registry.
        /// </summary>
        public bool Mandatory
        {
            get { return _mandatory; }
        }
    }// tConfiguration


}// namespace
