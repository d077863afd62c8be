using System;

using LorbeTec;

namespace TorritixPVUtilsNASDUP
{
    public class Program
    {
        const string kUsage = "usage: Torritix_PV_Utils_NASDUP.exe -inventory | -execute [-subconfig <name>] | -uninstall [-config <file>] [-out <file>]";

        public static int Main(string[] args)
        {
            string configFile = "";
            string outFile = null;
            string subconfig = null;
            string mode = null;

            // The last mode flag given wins. An option that takes a value but ends the list falls
            // to the else branch.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-inventory" || args[i] == "-execute" || args[i] == "-uninstall")
                    mode = args[i];
                else if (args[i] == "-config" && i + 1 < args.Length)
                    configFile = args[++i];
                else if (args[i] == "-out" && i + 1 < args.Length)
                    outFile = args[++i];
                else if (args[i] == "-subconfig" && i + 1 < args.Length)
                    subconfig = args[++i];
                else
                {
                    // Any unknown argument voids a mode seen earlier, so usage is printed.
                    mode = null;
                    break;
                }
            }
            if (mode == null)
            {
                Console.Error.WriteLine(kUsage);
                return 1;
            }

            try
            {
                tEngine engine = new tEngine(configFile);
                if (mode == "-inventory")
                {
                    int rc = engine.Inventory();
                    // Without -out the first argument is true, and the tests then read the report
                    // from standard output.
                    XmlHelperMonkey.WriteXmlInventoryOutput(outFile == null, outFile, engine.Configurations);
                    // The report is written before returning, even when rc signals failure.
                    return rc;
                }
                if (mode == "-execute")
                {
                    int rc = subconfig == null ? engine.Execute() : engine.Execute(subconfig);
                    XmlHelperMonkey.WriteXmlExecutionOutput(outFile == null, outFile, engine.Configurations);
                    return rc;
                }
                // Uninstall exits 0 unless it throws.
                engine.Uninstall();
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, such as a config the engine rejects, gives exit 1 with only the
                // message on stderr.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
