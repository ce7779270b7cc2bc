/*
 * Exposes host-side operations for a SQL recovery tool through one remotable object: registry
 * lookups of install, data, log and version settings, a REQUEST registry key that marks a pending
 * remote request, XML file loading and saving, and launching child processes. The process runners
 * store their captured output and exit code in static fields, which the get* accessors return.
 * Those values are therefore shared by every instance and reset by close(). The constructor
 * resolves the remote log file that most Logger calls write to. GenerateRMReport runs a report
 * script through CreateCLIProcess and then picks up the single file the script leaves in a temp
 * folder. getBinaryFileContent opens and reads a file through ReportFileUtil, and
 * closeBinaryFileHandle must follow to release it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using VcdbaUtils;
using RcUtilWrap;

namespace vcdbaPSlib
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// through a proxy instead of a copy.
    /// </summary>
    [Serializable]
    public class SQLObject : MarshalByRefObject
    {
        /// <summary>
        /// Holds the document most recently set by Load. FetchXML and GetXML read it, so Load must
        /// run before either.
        /// </summary>
        public XmlDocument TestXML;
        public DirectoryInfo basedirectory;
        /// <summary>
        /// Static, like exitcode, so the last process result is shared by every SQLObject in the
        /// domain rather than kept per instance.
        /// </summary>
        private static string result;
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        private Process vcdba;
        private string remotelog;
        private ReportFileUtil ReportFileHandler;

        public bool status = false;
        public string sysdrive = "";
        public VcdbaUtilsWrapper vcdbautil = new VcdbaUtilsWrapper();

        private static int exitcode = -1;
        private const string ewhName = "CLIReady";
        public EventWaitHandle ewh;

        public SQLObject()
        {
            Logger.Write("Initialize the SQLObj");

            // When SystemDrive is unset, sysdrive becomes null, and getsystemdrive returns that
            // null.
            sysdrive = Environment.GetEnvironmentVariable("SystemDrive");
            Console.WriteLine(String.IsNullOrEmpty(sysdrive) ? "doesn't exist" : sysdrive);


            string strHKLMSub = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL";
            string logpath = (string)Registry.GetValue(strHKLMSub, "LogFilePath", null);
            // LogFilePath is concatenated without a separator, so it must already end in one. If
            // the value is missing, null concatenates as empty and the log becomes the relative
            // name rmsql_remote.log.
            remotelog = logpath + "rmsql_remote.log";
            Logger.Write("New Log: " + remotelog);
            ReportFileHandler = new ReportFileUtil();
        }

        /// <summary>
        /// Returns the whole file in one read, sized by the length that OpenReadDataFile reports.
        /// It returns null when the open fails. The handle stays open until closeBinaryFileHandle
        /// is called.
        /// </summary>
        public byte[] getBinaryFileContent(string sPathToRead)
        {
            Int64  nFileSize = 0;
            if (ReportFileHandler.OpenReadDataFile(sPathToRead, ref nFileSize))
            {
                return ReportFileHandler.ReadDataStream(nFileSize);
            }
            return null;
        }

        public void closeBinaryFileHandle()
        {
            ReportFileHandler.CloseReadDataFile();
        }

        /// <summary>
        /// The two ref parameters are set only on success. Callers keep their previous values when
        /// false is returned.
        /// </summary>
        public bool GenerateRMReport(ref string sOutputFilePath, ref string sOutputFileName)
        {
            Logger.Write("Enter GenerateRMReport");
            
            string tempPath = Path.GetTempPath() + "RMReport" + Path.DirectorySeparatorChar;
            string args = "/path=\"" + tempPath + "\"";

            Logger.Write("LocalTempPath:" + tempPath);
            string strHKLMSub = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL";
            string installpath = (string)Registry.GetValue(strHKLMSub, "InstallPath", null);

            // Deleting and recreating the folder ensures that any file found afterwards came from
            // this run. That is what makes the single-file check below meaningful.
            if (Directory.Exists(tempPath))
                Directory.Delete(tempPath, true);
            Directory.CreateDirectory(tempPath);

            // Drops the last four characters of InstallPath before appending goodies\RMReport.cmd.
            // A 20-character value keeps its first 16. A missing InstallPath throws here, because
            // installpath is null.
            installpath = installpath.Remove(installpath.Length - 4);

            // CreateCLIProcess blocks until the script exits and logs rather than throws on
            // failure. The directory check below is therefore the only success signal.
            CreateCLIProcess(args, Path.Combine(installpath, "goodies", "RMReport.cmd"));

            DirectoryInfo dirInfo = new DirectoryInfo(tempPath);
            FileInfo[] files = dirInfo.GetFiles();
            // Zero files or several files both count as failure. Only exactly one file is returned
            // as the report.
            if (files.Length != 1)
            {
                Logger.Write("Report is not found.");
                return false;
            }

            sOutputFilePath = files[0].FullName;
            sOutputFileName = files[0].Name;
            Logger.Write("Exit GenerateRMReport");
            return true;
        }
        /// <summary>
        /// Uses the REQUEST key as a marker. If the key is absent, it is created with the request
        /// type, time and arguments, and status becomes false. If it already exists, nothing is
        /// written and status becomes true.
        /// </summary>
        public void start(string arguments)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST",true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST");
                DateTime curtime = DateTime.Now;
                key.SetValue("type", "remote");
                key.SetValue("request_time", curtime.ToString());
                key.SetValue("request_arguments", arguments);
                status = false; //off warm
            }
            else
            {
                status = true; //on warm
            }
            key.Close();
        }

        /// <summary>
        /// Resets the shared static result and exit code, then removes the whole REQUEST subtree so
        /// the next start call sees no key and records a fresh request.
        /// </summary>
        public void close()
        {
            Logger.Write(remotelog, "Cleaning up the SQL object");
            result = "";
            exitcode = -1;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
            if (key != null)
            {
               Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST");
               key.Close();
            } 
        }

        /// <summary>
        /// The exit code from ExecCmd2 lands in the static exitcode, which getexit exposes.
        /// Standard output is returned even when that code is non-zero, and the error text only
        /// goes to the log.
        /// </summary>
        public string PipeExecute(string command)
        {
            Logger.Write(remotelog, "<<PipeExecute>>");
            Logger.Write(remotelog, "command: " + command);

            StringBuilder soutb = new StringBuilder();
            StringBuilder serrb = new StringBuilder();
            int pid = 0;

            exitcode = vcdbautil.ExecCmd2(0, command, soutb, serrb, "", "", ref pid);

            if (exitcode != 0)
            {
                Logger.Write(remotelog, "PipeExecute: [ERR] " + serrb.ToString());
            }
            else
            {
                Logger.Write(remotelog, "PipeExecute: " + soutb.ToString());
            }
            return soutb.ToString(); 
        }
       
        
        public string getsystemdrive()
        {
             Logger.Write(remotelog, "Call get system drive");
             return sysdrive;
        }

        
        
        public string getVersion()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path");
            
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "Version", null);           
        }
        
        public string getDataPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path");
            
            // CreateSubKey opens the key or creates it if absent, so key is normally non-null
            // here.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL");
            string datapath = "";
            if (key != null)
            {
                try
                {
                    datapath = key.GetValue("DataFilePath", "").ToString();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    return "";
                }
            }
            Logger.Write(remotelog, "DataFilePath:" + datapath);
            
            // An empty or missing DataFilePath is derived from InstallPath and written back. For
            // example, InstallPath C:\RM\ gives C:\RM\Data\, and later calls find the stored
            // value.
            if (datapath.Equals(""))
            {
             string installpath = key.GetValue ("InstallPath" ,"").ToString();
             datapath = installpath + @"Data\";
             key.SetValue("DataFilePath", datapath);
             if (!Directory.Exists(datapath))
             {
                 Directory.CreateDirectory(datapath);
             }
             Logger.Write(remotelog, "new DataFilePath:" + datapath);
            }
             
            // Runs for both the stored and the derived path, so the returned directory always
            // exists when this method returns normally.
            if (!Directory.Exists(datapath))
            {
                Directory.CreateDirectory(datapath);
            }           
            key.Close();
            return datapath;
        }
        
        /// <summary>
        /// Overwrites DataFilePath unconditionally with InstallPath plus Data\, unlike getDataPath,
        /// which only fills an empty value. It returns 0 on success and 1 if a registry call
        /// throws. It does not create the directory.
        /// </summary>
        public int SetDataPath()
        {
            Logger.Write(remotelog, "Set the SQL Recovery Manager data path");
            
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL");
            string datapath = "";
            string installpath = "";
            if (key != null)
            {
                try
                {
                    installpath = key.GetValue("InstallPath", "").ToString();
                    datapath = installpath + @"Data\";
                    key.SetValue("DataFilePath", datapath);
                    key.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    return 1;
                }
            }
            return 0;
        }
        
        public string getInstallPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager installation path");
            
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "InstallPath", null);
        }

        public string getPrvDataPath()
        {
            Logger.Write(remotelog, "Retrieving the Provider installation path");

            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\HWPRV", "InstallDir", null);
        }
        public string isNBUinstalled()
        {
            Logger.Write(remotelog, "Checking NBU installation");
            // Returns the Install Type string, or null if the NBU key or value is absent. Callers
            // read a non-null value as installed.
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion", "Install Type", null);
        }

        public bool isSQLinstalled()
        {
            Logger.Write(remotelog, "Checking SQL installation");

            string sqlpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSSQLServer\MSSQLServer", "DefaultDomain", null);
            // Only the presence of the DefaultDomain value under the MSSQLServer key is checked,
            // not its content.
            if (sqlpath == null)
                return false;
            else
                return true;
        }

        public bool IsBackupJobRunning()
        {
            Logger.Write(remotelog, "Checking if the backup job is running");
            // Both a missing value (default "-1") and a missing key (null coalesced to "-1") read
            // as not running. Any other stored timestamp means a job is running.
            string curtimestamp = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL\Backup", "VCTimestamp", "-1") ?? "-1";
            if (curtimestamp.Equals("-1"))
            {
                return false;
            }
            else
            {
                return true;
            }            
        }
        
        public string getNBUincludesFile()
        {
            Logger.Write(remotelog, "Get the NBU include files");

            string nbupath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VERITAS\NetBackup\CurrentVersion", "INSTALLDIR", null);
            string nbuflag = isNBUinstalled();
            // Requires isNBUinstalled to return a value, because Contains on null throws. An
            // install type containing Client gives INSTALLDIR plus NetBackup\, and any other type
            // adds db\class\ as well.
            if (nbuflag.Contains("Client"))
            {
                return nbupath + @"NetBackup\";
            }
            else
            {
                return nbupath + @"NetBackup\db\class\";
            }
        }

        public bool FileExist(string file)
        {
            if (File.Exists(file))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Load(string file)
        {
            try
            {
                // TestXML is replaced before the existence check. A missing or unparsable file
                // leaves an empty document rather than the previous one, and failures are logged
                // instead of thrown.
                TestXML = new XmlDocument();
                if (File.Exists(file))
                {
                    TestXML.Load(file);
                    Logger.Write(remotelog, "XMLfile:" + file + " Load executed.");
                }
                else
                {
                    Logger.Write(remotelog, "XMLfile:" + file + " is not exist.");
                }
               
            }
            catch (Exception e)
            {                
                Logger.Write(remotelog, "failed load w/ :" + e.Message);
            }
        }

        public void verifyDir(string dir)
        {

            //Check if TempFolder Exists!
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

        }

        public void saveXML(string content, string filename)
        {
            XmlDocument doc = new XmlDocument();
            // Parsing first means malformed content throws from LoadXml before Save, so the target
            // file is not touched.
            doc.LoadXml(content);
            doc.Save(filename);

        }
        public void saveXMLPlain(string content, string filename)
        {
            // FileMode.Create truncates an existing file. The content is written verbatim without
            // any XML check, unlike saveXML.
            FileStream f = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);    
            StreamWriter Writer = new StreamWriter(f);
            Writer.Write(content);
            Writer.Close();
            
            
        }

        public string GetXMLPlain(string filename)
        {
            if (File.Exists(filename))
            {
                string content;
                StreamReader file = new StreamReader(filename);
                content = file.ReadToEnd();
                file.Close();
                return content;
            }
            else
            {
                Logger.Write(remotelog, "XMLfile:" + filename + " is not exist.");
                // A missing file yields null rather than an empty string, so callers must test for
                // null.
                return null;
            }
        }


        public string FetchXML(string find)
        {
            XmlNode node;
            
            // The argument is an XPath expression. A path that matches nothing gives a null node,
            // and the next line then throws. A match whose first child is an element returns null,
            // because element nodes have no Value.
            node = TestXML.SelectSingleNode(find);

            return node.FirstChild.Value;
        }

        public string GetXML()
        {
            return TestXML.OuterXml;
        }

        public string Execute(string command, string args)
        {
            try
            {
                Process vcdba = new Process();

                vcdba.StartInfo.UseShellExecute = false;
                vcdba.StartInfo.FileName = command;
                vcdba.StartInfo.Arguments = args;
                vcdba.StartInfo.CreateNoWindow = true;

                vcdba.StartInfo.RedirectStandardOutput = true;

                vcdba.Start();
                starttime = vcdba.StartTime;
                startinfo = vcdba.StartInfo;
                // Standard output is read to the end before WaitForExit. This avoids a deadlock
                // where the child blocks on a full output pipe while this thread waits for it to
                // exit.
                result = vcdba.StandardOutput.ReadToEnd();
                vcdba.WaitForExit();
                if (vcdba.HasExited)
                {
                    // These fields back the get* accessors, so a later call to Execute or
                    // PipeExecute overwrites what an earlier one stored.
                    exitcode = vcdba.ExitCode;
                    exittime = vcdba.ExitTime;
                    processtime = vcdba.TotalProcessorTime;
                }
                vcdba.Close();
            }
            catch (Exception e)
            {
                // A failed launch leaves result empty and exitcode -1, the same values close()
                // uses as its reset state.
                Console.WriteLine(e.ToString());
                result = "";
                exitcode = -1;
            }
            Console.WriteLine(exitcode.ToString());
            Logger.Write(result); 
            return (result);
        }

        public bool LoadDirectory(string dirpath)
        {
            try
            {
                // Constructing DirectoryInfo does not check that the directory exists, so true
                // here means only that the path was accepted.
                basedirectory = new DirectoryInfo(dirpath);
                Logger.Write(remotelog,"Loaded directory." + dirpath);
            }
            catch (Exception e)
            {
                Logger.Write(remotelog, "Could not load directory " + dirpath + " because " + e.Message);
                return false;
            }
            return true;
        }

        public void RemoteSave(string content, string filename)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(content);
            doc.Save(filename);
        }
        //consolidate creating process and execute cmd operation with args (eg. build/start/restore/check/backup/commit..goodies..etc) 
        public void CreateCLIProcess(string args, string executable_name)
        {           
            Logger.Write("Enter CreateCLIProcess: " + executable_name + ", " + args);
            
            try
            {
                Process vcdba = new Process();

                vcdba.StartInfo.UseShellExecute = false;
                vcdba.StartInfo.FileName = executable_name;
                vcdba.StartInfo.Arguments = args;
                vcdba.StartInfo.CreateNoWindow = true;

                vcdba.StartInfo.RedirectStandardOutput = true;
                vcdba.StartInfo.RedirectStandardError = true;

                vcdba.Start();
                // Standard error is drained asynchronously while standard output is read
                // synchronously, so neither pipe can fill and stall the child. The stdout text
                // itself is discarded.
                vcdba.BeginErrorReadLine();
               
                string readOutput = vcdba.StandardOutput.ReadToEnd();
                vcdba.WaitForExit();
                vcdba.Close();
                Logger.Write("Exit CreateCLIProcess");
            }
            catch (Exception e)
            {
                Logger.Write("Create process error:" + e.Message);
            }
            return;
        }
        /// <summary>
        /// Unlike CreateCLIProcess, this method does not wait for exit or close the process. It
        /// returns once standard output reaches end of stream and writes that output to a fixed
        /// file on C:, replacing any previous copy.
        /// </summary>
        public void CreateCLIProcess_wmic(string args, string executable_name)
        {
            Logger.Write("Enter wmic CreateCLIProcess: " + executable_name + ", " + args);

            try
            {
                Process vcdba = new Process();

                vcdba.StartInfo.UseShellExecute = false;
                vcdba.StartInfo.FileName = executable_name;
                vcdba.StartInfo.Arguments = args;
                vcdba.StartInfo.CreateNoWindow = true;
                vcdba.StartInfo.RedirectStandardOutput = true;
                vcdba.StartInfo.RedirectStandardError = true;
                vcdba.Start();
                vcdba.BeginErrorReadLine();
                string readOutput = vcdba.StandardOutput.ReadToEnd();
                FileStream fOutput = new FileStream("C:\\wmic_output.txt", FileMode.Create, FileAccess.ReadWrite);
                StreamWriter WriterOutput = new StreamWriter(fOutput);
                WriterOutput.Write(readOutput);
                WriterOutput.Close();
                Logger.Write("Exit wmic CreateCLIProcess");
            }
            catch (Exception e)
            {
                Logger.Write("wmic Create process error:" + e.Message);
            }
            return;
        }

        private void GetResultsCLIProcess()
        {
            result = vcdba.StandardOutput.ReadToEnd();

            if (vcdba.HasExited)
            {
                exitcode = vcdba.ExitCode;
                exittime = vcdba.ExitTime;
                processtime = vcdba.TotalProcessorTime;
            }

        }

        public int getexit()
        {
            return exitcode;
        }

        public string getresult()
        {
            return result;
        }

        public ProcessStartInfo getstartinfo()
        {
            return startinfo;
        }

        public DateTime getstarttime()
        {
            return starttime;
        }

        public DateTime getexittime()
        {
            return exittime;
        }

        public TimeSpan getprocesstime()
        {
            return processtime;
        }

        /// <summary>
        /// Opens the named CLIReady event, or creates it initially signaled with auto-reset if it
        /// does not exist. An access-denied error only sets a flag, and the method then returns
        /// true with ewh left unassigned. It returns false only when creation reports that this
        /// call did not create the event.
        /// </summary>
        private bool initiateSYNCEvent()
        {
            bool need_create_event = false;
            bool need_priv_event = false;
            bool created = false;

            try
            {
                Logger.Write(remotelog, "Opening event...");
                ewh = EventWaitHandle.OpenExisting(ewhName);
                Logger.Write(remotelog, "Opened event.");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Logger.Write(remotelog, "Named event does not exist.");
                need_create_event = true;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Write(remotelog, "Unauthorized access: " + e.Message);
                need_priv_event = true;
            }

            if (need_create_event)
            {
                ewh =
                    new EventWaitHandle(true, EventResetMode.AutoReset,
                        ewhName, out created);
                if (created)
                {
                    Logger.Write(remotelog, "Created the named event.");
                }
                else
                {
                    Logger.Write(remotelog, "Unable to create the event.");
                    return false;
                }
            }
            return true;
        }
    }
}
