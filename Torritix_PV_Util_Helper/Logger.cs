using System;
using System.IO;

namespace Torritix_PV_Util_Helper
{
    /// <summary>
    /// Appends lines to a log file whose path may hold environment variables such as %programfiles%.
    /// </summary>
    public class Logger
    {
        public static void LogHeader(string logFile, string productName)
        {
            // The empty line sets each run's header apart from the lines of the run before.
            Write(logFile, "");
            WriteFormat(logFile, "===== {0} {1} =====", productName, DateTime.Now);
        }

        public static void Write(string logFile, string message)
        {
            string path = Environment.ExpandEnvironmentVariables(logFile);
            string folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, so nothing is created and the file goes to the
            // current folder.
            if (!String.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.AppendAllText(path, message + Environment.NewLine);
        }

        public static void WriteFormat(string logFile, string format, params object[] args)
        {
            Write(logFile, String.Format(format, args));
        }
    }
}
