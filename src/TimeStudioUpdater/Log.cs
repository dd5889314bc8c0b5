/*
 * Collects timestamped messages in a shared static list and builds a report from them. The report
 * holds the entry assembly path, the command line, an optional success flag, the log lines and
 * then the SystemInfo lines. LogToFile writes that report to a timestamped file under
 * SystemPaths.InstallationLogs. SendToServer writes the same file and uploads it to the configured
 * report server, returning true only when the reply is exactly "success". Add must run at least
 * once before ToString or either file method, because those read Logs without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using TimeStudioUpdater.Properties;
using TimeStudioUpdater.Src.Copied;

namespace TimeStudioUpdater
{
    class Log
    {
        public static List<LogItem> Logs;

        public static void Add(string line)
        {
            try
            {
                // The list is created on first use before the lock is taken, because lock needs a
                // non-null object.
                if (Logs == null)
                    Logs = new List<LogItem>();

                lock (Logs)
                {
                    Logs.Add(new LogItem(line));
                    System.Diagnostics.Debug.WriteLine(line);
                }
            }
            catch (Exception)
            { }
        }

        public static string ToString(bool? success = null) {
            List<string> lines = new List<string>();

            lines.Add("Path: " + Assembly.GetEntryAssembly().Location);
            lines.Add("Arguments: " + string.Join(" ", Environment.GetCommandLineArgs()));
            if(success.HasValue)
                lines.Add("Success: " + (success.Value == true ? "YES" : "FAILED"));
            
            lines.Add("");

            lines.AddRange(Logs.Select(x => x.ToString()));

            lines.Add("");
            lines.AddRange(new SystemInfo().GetLines());

            return string.Join(Environment.NewLine, lines);
        }

        public static void LogToFile(bool success) {
            Directory.CreateDirectory(SystemPaths.InstallationLogs);
            // Hyphens replace colons in the time because Windows file names can't contain colons.
            string logFile = System.IO.Path.Combine(SystemPaths.InstallationLogs, "installation-"+ DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".log");
            File.WriteAllText(logFile, Log.ToString(success));
        }

        public static bool SendToServer(bool success) {
            Directory.CreateDirectory(SystemPaths.InstallationLogs);
            string logFile = System.IO.Path.Combine(SystemPaths.InstallationLogs, "installation-" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".log");
            File.WriteAllText(logFile, Log.ToString(success));

            string response = "";
            try {
                string url = Settings.Default.ReportServer + "?success=" + (success ? "true" : "false");

                using (WebClient client = new WebClient()) {
                    response = System.Text.Encoding.ASCII.GetString(client.UploadFile(url, logFile));
                }
            }
            catch (Exception) {
                // Any failure to build the URL, reach the server or upload counts as not sent, and
                // the local log file written above stays on disk.
                return false;
            }
            if (response == "success")
                return true;
            else
                return false;
        }
    }

    class LogItem {
        public DateTime Time;
        public string Message;

        public LogItem(string message) {
            Message = message;
            Time = DateTime.Now;
        }

        public override string ToString() {
            return Time.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + Message;
        }
    }
}
