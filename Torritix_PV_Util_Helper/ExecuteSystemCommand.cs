using System.Diagnostics;

namespace Torritix_PV_Util_Helper
{
    public class ExecuteSystemCommand
    {
        /// <summary>
        /// Starts the file itself, with no shell, waits for it and hands back its exit code and
        /// standard output. Throws when the file can't be started.
        /// </summary>
        public static void Execute(string file, string arguments, ref int rc, ref string stdout)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                rc = process.ExitCode;
            }
        }
    }
}
