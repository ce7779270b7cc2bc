using System;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Diagnostics.SymbolStore;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace vcdbaPSlib
{
    /// <summary>
    /// Writes timestamped lines of the form "&lt;DateTime.Now&gt;: &lt;entry&gt;". Every overload
    /// returns true, whatever happened.
    /// </summary>
    public class Logger
    {
        public static bool Write(string logEntry)
        {
            // LogFilePath is a prefix with no separator added. If it is missing, the file is
            // "RMSQLAgent.log" in the working directory.
            string logFilePath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "LogFilePath", null);
            string logFile = logFilePath + "RMSQLAgent.log";

            // The append branch has no try, so an IO error here propagates to the caller.
            if (File.Exists(logFile))
            {
                StreamWriter fs = File.AppendText(logFile);
                if (fs != null)
                    fs.WriteLine("{0}: {1}", DateTime.Now, logEntry);
                fs.Close();
            }
            else
            {
                // Only creates InstallPath + "Log", which need not be the directory of logFile.
                // CreateDirectory sits outside the try, so its exceptions reach the caller.
                string installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "InstallPath", null);
                string parDir = installPath + "Log";
                bool dirExists = Directory.Exists(parDir);
                if (!dirExists)
                {
                    Directory.CreateDirectory(parDir);
                }
                try
                {
                    TextWriter tw = new StreamWriter(logFile); //new file
                    if (tw != null)
                        tw.WriteLine("{0}: {1}", DateTime.Now, logEntry);
                    tw.Close();
                }
                catch (Exception e)
                {
                    string err = "Log Error: " + e.ToString();
                    // If the new file cannot be written, the error goes to the Windows Application
                    // event log under this fixed source.
                    EventLog log = new EventLog();
                    log.Source = "ZENTETRA RMSQL";
                    log.WriteEntry(err, EventLogEntryType.Error);
                    log.Close();
                }
            }
            return true;
        }

        public static bool Write(string logFile, string logEntry)
        {
            if (File.Exists(logFile))
            {
                StreamWriter fs = File.AppendText(logFile);
                if (fs != null)
                    fs.WriteLine("{0}: {1}", DateTime.Now, logEntry);
                fs.Close();
            }
            else
            {
                string installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "InstallPath", null);
                string parDir = installPath + "Log";
                bool dirExists = Directory.Exists(parDir);
                if (!dirExists)
                {
                    Directory.CreateDirectory(parDir);
                }
                try
                {
                    TextWriter tw = new StreamWriter(logFile); //new file
                    if (tw != null)
                        tw.WriteLine("{0}: {1}", DateTime.Now, logEntry);
                    tw.Close();
                }
                catch (Exception e)
                {
                    string err = "Log Error: " + e.ToString();
                    EventLog log = new EventLog();
                    log.Source = "ZENTETRA RMSQL";
                    log.WriteEntry(err, EventLogEntryType.Error);
                    log.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// level 0 writes to the file only. Level 1 and above also echo the entry to the console.
        /// Levels 2, 3 and 4 add an information, warning or error event, and levels above 4 only
        /// echo. All of this applies only when the file already exists.
        /// </summary>
        public static bool Write(string logFile, string logEntry, int level)
        {
            if (File.Exists(logFile))
            {
                StreamWriter fs = File.AppendText(logFile);
                if (fs != null)
                    fs.WriteLine("{0}: {1}", DateTime.Now, logEntry);
                fs.Close();
                if (level >= 1)
                {
                    try
                    {
                        // Registering an event source needs administrator rights. Any failure is
                        // printed to the console after the file line is already written.
                        if (!EventLog.SourceExists("ZENTETRA RMSQL"))
                        {
                            Console.WriteLine("Create Event Log Source");
                            EventSourceCreationData sourceData = new EventSourceCreationData("ZENTETRA RMSQL", "Application");
                            sourceData.MachineName = System.Net.Dns.GetHostName();
                            EventLog.CreateEventSource(sourceData);
                        }

                        // Console.Write adds no newline, so consecutive echoes run together.
                        Console.Write(logEntry);
                        if (level == 2)
                        {
                            EventLog evlog = new EventLog();
                            evlog.Source = "ZENTETRA RMSQL";
                            evlog.WriteEntry(logEntry);
                            evlog.Close();
                        }
                        if (level == 3)
                        {
                            EventLog evlog = new EventLog();
                            evlog.Source = "ZENTETRA RMSQL";
                            evlog.WriteEntry(logEntry, EventLogEntryType.Warning);
                            evlog.Close();
                        }
                        if (level == 4)
                        {
                            EventLog evlog = new EventLog();
                            evlog.Source = "ZENTETRA RMSQL";
                            evlog.WriteEntry(logEntry, EventLogEntryType.Error);
                            evlog.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            else
            {
                string installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "InstallPath", null);
                string parDir = installPath + "Log";
                bool dirExists = Directory.Exists(parDir);
                if (!dirExists)
                {
                    Directory.CreateDirectory(parDir);
                }
                try
                {
                    TextWriter tw = new StreamWriter(logFile); //new file
                    if (tw != null)
                        tw.WriteLine("{0}: {1}", DateTime.Now, logEntry);
                    tw.Close();

                    // On the call that creates the file, only level 1 echoes, and no level writes
                    // an event.
                    if (level == 1)
                    {
                        Console.Write(logEntry);
                    }
                }
                catch (Exception e)
                {
                    string err = "Log Error: " + e.ToString();
                    EventLog log = new EventLog();
                    log.Source = "ZENTETRA RMSQL";
                    log.WriteEntry(err, EventLogEntryType.Error);
                    log.Close();
                }
            }
            return true;
        }
    }
}
