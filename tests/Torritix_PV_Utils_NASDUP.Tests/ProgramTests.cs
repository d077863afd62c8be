using System;
using System.Diagnostics;
using System.IO;
using System.Resources;

using LorbeTec;
using Microsoft.Win32;
using TorritixPVUtilsNASDUP;
using Xunit;

// The engine uses the current folder, the environment and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix_PV_Utils_NASDUP.Tests
{
    /// <summary>
    /// Starts the program through Program.Main, as a user would, each test in a package folder of
    /// its own: NAS_DUP_Config.xml and payload/&lt;component&gt;/install.bat and uninstall.bat.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string kBios = "PowerVault NX3000";
        /// <summary>
        /// xUnit builds one instance per test, so each test gets a fresh random folder.
        /// </summary>
        readonly string _package = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string _startDirectory = Directory.GetCurrentDirectory();
        string _stdout;
        string _stderr;

        static ProgramTests()
        {
            // Set once, before any test opens the registry, so Mono keeps its registry in a
            // throwaway temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public ProgramTests()
        {
            Directory.CreateDirectory(_package);
            // Config and payload paths are relative, and the engine works from the current folder.
            Directory.SetCurrentDirectory(_package);
            // Points %programfiles% into the package, so parked files land there.
            Environment.SetEnvironmentVariable("programfiles", Path.Combine(_package, "programfiles"));
            Environment.SetEnvironmentVariable("TORRITIX_BIOS_ID", kBios);
            // Mono keeps the keys it has opened in memory: empty the product key rather than delete it.
            RegistryKey product = Registry.LocalMachine.CreateSubKey(RegistryEntries.kRegistryRootWithoutHKLM);
            // Clears what earlier tests installed, so no test sees another's installed
            // configuration.
            foreach (string name in product.GetSubKeyNames())
                product.DeleteSubKeyTree(name);
            foreach (string name in product.GetValueNames())
                product.DeleteValue(name);
        }

        public void Dispose()
        {
            // Leave the package folder before deleting it, so the next test does not start inside
            // a deleted folder.
            Directory.SetCurrentDirectory(_startDirectory);
            Directory.Delete(_package, true);
        }

        [Fact]
        public void InventoryListsSupportedConfigurationWithInstalledVersion()
        {
            WriteConfig(Configuration("A", "ALL", "a"), Configuration("B", "PowerVault 500", "b"));
            // An existing key marks A as installed; inventory reports its 0.9, not the config's
            // 2.0.
            Registry.LocalMachine.CreateSubKey(RegistryEntries.kRegistryRootWithoutHKLM + "A").SetValue("Version", "0.9");

            Assert.Equal(0, Run("-inventory"));
            Assert.Contains("<Device componentID=\"A\"><Application componentType=\"APAC\" version=\"0.9\"", _stdout);
            Assert.DoesNotContain("componentID=\"B\"", _stdout);
        }

        [Fact]
        public void InventoryLeavesOutConfigurationThatExcludesTheInstalledOneInOtherCase()
        {
            WriteConfig(Configuration("BaseA", "ALL", "a"),
                        Configuration("BaseB", "ALL", "b").Replace("</Configuration>", "<ExcludesConfiguration name=\"BASEA\"/></Configuration>"));
            Component("a");
            Assert.Equal(0, Run("-execute", "-subconfig", "BaseA"));

            Assert.Equal(0, Run("-inventory"));
            Assert.Contains("componentID=\"BaseA\"", _stdout);
            Assert.DoesNotContain("componentID=\"BaseB\"", _stdout);
        }

        [Fact]
        public void ExecuteInstallsTheOneSupportedConfiguration()
        {
            // Only A matches kBios, so A is installed in place rather than parked.
            WriteConfig(Configuration("A", kBios, "a1", "a2"), Configuration("B", "PowerVault 500", "b"));
            Component("a1");
            Component("a2");
            Component("b");

            Assert.Equal(0, Run("-execute"));
            Assert.Equal("install a1\ninstall a2\n", Ran());
            Assert.Equal("2.0", InstalledKey("A").GetValue("Version"));
            // The config's mandatory="true" is stored as bool text "True".
            Assert.Equal("True", InstalledKey("A").GetValue("Mandatory"));
            Assert.Contains("<SPStatus result=\"true\"><Message id=\"0\">" + Text("ExecutionPassed") + "</Message>", _stdout);
            Assert.Contains("<rebootRequired>1</rebootRequired>", _stdout);
        }

        [Fact]
        public void ExecuteRunsTheInstalledConfigurationAgain()
        {
            WriteConfig(Configuration("A", "ALL", "a"), Configuration("B", "ALL", "b"));
            Component("a");
            Component("b");
            // Both match through ALL, and B's key picks B as the one to run again.
            Registry.LocalMachine.CreateSubKey(RegistryEntries.kRegistryRootWithoutHKLM + "B").SetValue("Version", "0.9");

            Assert.Equal(0, Run("-execute"));
            Assert.Equal("install b\n", Ran());
            Assert.Equal("2.0", InstalledKey("B").GetValue("Version"));
        }

        [Fact]
        public void ExecuteParksEachConfigurationWhenSeveralAreSupported()
        {
            WriteConfig(Configuration("A", "ALL", "a"), Configuration("B", kBios, "b"));
            Component("a");
            Component("b");
            // Parking copies the program from the current folder, so its files must be there.
            string[] program = { "Torritix_PV_Utils_NASDUP.exe", "Torritix_PV_Util_Helper.dll", "LorbeTec.dll" };
            foreach (string file in program)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), file);

            Assert.Equal(0, Run("-execute"));
            Assert.Equal("", Ran());
            string programRoot = Path.Combine(_package, "programfiles", "dell", "PowerVault", "Appliances", "NAS", "Torritix Update Package");
            foreach (string file in new[] { program[0], program[1], program[2], "NAS_DUP_Config.xml", Path.Combine("payload", "b", "install.bat") })
                Assert.True(File.Exists(Path.Combine(programRoot, file)), file);
            // The park value is 1, and no script runs.
            Assert.Equal(1, Registry.GetValue(RegistryEntries.kRegistryRoot, RegistryEntries.kRegValuePark, null));
        }

        [Fact]
        public void ExecuteSubconfigRunsOnlyThatConfiguration()
        {
            WriteConfig(Configuration("A", "ALL", "a"), Configuration("B", "ALL", "b"));
            Component("a");
            Component("b");

            Assert.Equal(0, Run("-execute", "-subconfig", "B"));
            Assert.Equal("install b\n", Ran());
            Assert.Null(InstalledKey("A"));
        }

        [Fact]
        public void ExecuteWithNoSupportedConfigurationFailsWithoutReport()
        {
            // No platform matches: exit 2, and no report is written.
            Environment.SetEnvironmentVariable("TORRITIX_BIOS_ID", "Other Model");
            WriteConfig(Configuration("A", "ALL", "a"));
            Component("a");

            Assert.Equal(2, Run("-execute"));
            Assert.Equal("", Ran());
            Assert.Equal("", _stdout);
        }

        [Fact]
        public void ExecuteFailsWhenAnInstallScriptFails()
        {
            WriteConfig(Configuration("A", "ALL", "a", "b"));
            Component("a", 1);
            Component("b");

            Assert.Equal(2, Run("-execute"));
            // b still runs after a exits 1, but A is not recorded as installed.
            Assert.Equal("install a\ninstall b\n", Ran());
            Assert.Contains("<SVMExecution lang=\"en\"><SPStatus result=\"false\"><Message id=\"0\">" + String.Format(Text("ExecutionFailed"), "A") + "</Message>", _stdout);
            Assert.Null(InstalledKey("A"));
        }

        [Fact]
        public void ExecuteFailsWhenAnInstallScriptCannotBeStarted()
        {
            WriteConfig(Configuration("A", "ALL", "a", "b"));
            Component("a");
            Component("b");
            // Without the execute bit, a's script cannot be started, which counts as a failed
            // install.
            Chmod("-x", Path.Combine("payload", "a", "install.bat"));

            Assert.Equal(2, Run("-execute"));
            Assert.Equal("install b\n", Ran());
            Assert.Contains("<SPStatus result=\"false\">", _stdout);
            Assert.Null(InstalledKey("A"));
        }

        [Fact]
        public void UninstallRunsEachComponentsUninstallScript()
        {
            WriteConfig(Configuration("A", "ALL", "a"), Configuration("B", "PowerVault 500", "b"));
            Component("a");
            Component("b");

            Assert.Equal(0, Run("-uninstall"));
            // Uninstall runs every component, whatever its platform.
            Assert.Equal("uninstall a\nuninstall b\n", Ran());
        }

        [Fact]
        public void ConfigWithStrayTagIsRejected()
        {
            File.WriteAllText("NAS_DUP_Config.xml", "<NASDUP><Configuration name=\"A\"><Stray/></Configuration></NASDUP>");

            // The stray tag reaches stderr through Program's catch, with exit 1.
            Assert.Equal(1, Run("-inventory"));
            Assert.Contains("Stray", _stderr);
        }

        static string Configuration(string name, string platform, params string[] components)
        {
            // Every configuration is version 2.0 and requires a reboot. Its name doubles as
            // iDriveComponentID, which the report shows as componentID.
            string xml = String.Format("<Configuration name=\"{0}\" iDriveComponentID=\"{0}\" rebootRequired=\"true\" mandatory=\"true\" version=\"2.0\"><SupportedPlatform name=\"{1}\"/>", name, platform);
            foreach (string component in components)
                xml += "<Component name=\"" + component + "\"/>";
            return xml + "</Configuration>";
        }

        static void WriteConfig(params string[] configurations)
        {
            File.WriteAllText("NAS_DUP_Config.xml", "<NASDUP>" + String.Concat(configurations) + "</NASDUP>");
        }

        // install.bat and uninstall.bat note their run in ran.txt; install.bat exits with exitCode.
        static void Component(string name, int exitCode = 0)
        {
            string folder = Path.Combine("payload", name);
            Directory.CreateDirectory(folder);
            // The scripts are shell scripts run through their shebang, and ran.txt lands in the
            // package folder.
            File.WriteAllText(Path.Combine(folder, "install.bat"), "#!/bin/sh\necho install " + name + " >> ran.txt\nexit " + exitCode + "\n");
            File.WriteAllText(Path.Combine(folder, "uninstall.bat"), "#!/bin/sh\necho uninstall " + name + " >> ran.txt\n");
            Chmod("+x", Path.Combine(folder, "install.bat"));
            Chmod("+x", Path.Combine(folder, "uninstall.bat"));
        }

        static void Chmod(string mode, string file)
        {
            Process.Start("chmod", mode + " " + file).WaitForExit();
        }

        static string Ran()
        {
            // No ran.txt means no script ran.
            return File.Exists("ran.txt") ? File.ReadAllText("ran.txt") : "";
        }

        static RegistryKey InstalledKey(string name)
        {
            // Null when the key is absent, which the tests take to mean not installed.
            return Registry.LocalMachine.OpenSubKey(RegistryEntries.kRegistryRootWithoutHKLM + name);
        }

        static string Text(string name)
        {
            // Reads the texts from the engine's own resources, so assertions follow any change to
            // them.
            return new ResourceManager("LorbeTec.Strings", typeof(tEngine).Assembly).GetString(name);
        }

        int Run(params string[] args)
        {
            TextWriter stdout = Console.Out;
            TextWriter stderr = Console.Error;
            StringWriter capturedOut = new StringWriter();
            StringWriter capturedErr = new StringWriter();
            Console.SetOut(capturedOut);
            Console.SetError(capturedErr);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                _stdout = capturedOut.ToString();
                _stderr = capturedErr.ToString();
            }
        }
    }
}
