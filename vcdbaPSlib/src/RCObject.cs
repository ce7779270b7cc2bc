using System;
using System.Diagnostics;
using System.Security;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

using RcUtilWrap;
using VcdbaUtils;
using Microsoft.Win32;
using System.Collections;

namespace vcdbaPSlib
{
    /// <summary>
    /// A remote object that runs cli.exe commands, reads install and data paths from the registry,
    /// and moves files for remote callers.
    /// </summary>
    [Serializable]
    public class RCObject : MarshalByRefObject
    {
        /// <summary>
        /// exitcode is static and shared by every RCObject in the process. createvv returns
        /// whatever value it holds after its own Execute.
        /// </summary>
        private static int exitcode = -1;
        public string result = "";
        public string sysdrive = "";
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        private string remotelog = "";
        public RcUtilWrapper remotercwrapper = new RcUtilWrapper(0, "", "");
        public VcdbaUtilsWrapper vcdbautil = new VcdbaUtilsWrapper();
        public RCObject()
        {
            Logger.Write("Initialize the rcwrapper");
            remotercwrapper.ReloadRCGroupInformation();
            //Start to load local system environment varialbes.
            sysdrive = Environment.GetEnvironmentVariable("SystemDrive");
            Console.WriteLine(string.IsNullOrEmpty(sysdrive) ? "doesn't exist" : sysdrive);
            string instRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            string logFilePath = (string)Registry.GetValue(instRegKey, "LogFilePath", null);
            remotelog = logFilePath + "rmsql_remote.log";
            Logger.Write("New Log: " + remotelog);
        }

        public void verifyDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public string getInserve()
        {
            Logger.Write(remotelog, "<<getInserve>>");
            // Splits on space, tab and newline, skips blank tokens and returns the 13th token that
            // remains. Execute returns "" on failure, so fewer than 13 tokens gives null. '\r' is
            // not a delimiter, so a CRLF line end stays on the token before it.
            string resp = Execute("cli.exe", "showsys");
            char[] delim = { ' ', '\t', '\n' };
            string[] val = resp.Split(delim);
            int counter = 0;
            for (int i = 0; i < val.Length; i++)
            {
                if (!val[i].Trim().Equals(""))
                {
                    Logger.Write(remotelog, val[i] + "\n");
                    counter++;
                    if (counter == 13)
                    {
                        return val[i];
                    }
                }
            }
            return null;
        }

        public int createvv(string vvname, string snapsize, string vvsize)
        {
            Logger.Write(remotelog, "<<createvv>>");
            // Arguments are joined unquoted, so a value containing a space becomes extra CLI
            // arguments.
            Logger.Write(remotelog, "createaldvv -szs " + snapsize + " " + vvname + " " + vvsize);
            Logger.Write(remotelog, Execute("cli.exe", "createaldvv -szs " + snapsize + " " + vvname + " " + vvsize));
            Logger.Write(remotelog, "return code: " + exitcode);
            return exitcode;
        }

        public string PipeExecute(string command)
        {
            Logger.Write(remotelog, "<<PipeExecute>>");
            Logger.Write(remotelog, "command: " + command);

            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();
            int ret = 0;

            exitcode = vcdbautil.ExecCmd2(0, command, output, error, "", "", ref ret);
            if (exitcode != 0)
            {
                Logger.Write(remotelog, "PipeExecute: [ERR] " + error.ToString());
            }
            else
            {
                Logger.Write(remotelog, "PipeExecute: " + output.ToString());
            }

            return output.ToString();
        }

        /// <summary>
        /// Starts the command and returns at once, with no wait, no exit code and no output. Start
        /// failures are only printed.
        /// </summary>
        public void backExecute(string command, string args)
        {
            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = command;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = false;
                p.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        public void saveXMLPlain(string content, string filename)
        {
            // FileMode.Create truncates an existing file. Closing the StreamWriter also closes the
            // FileStream.
            FileStream xmlstream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(xmlstream);
            sw.Write(content);
            sw.Close();
        }

        public String Execute(string command, string args)
        {
            try
            {
                Logger.Write(remotelog, "<<Execute>>");
                Logger.Write(remotelog, "arguments:" + args);
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = command;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                starttime = p.StartTime;
                startinfo = p.StartInfo;
                // Output is read fully before WaitForExit so the child cannot block on a full
                // pipe.
                result = p.StandardOutput.ReadToEnd();
                Logger.Write(remotelog, "result:" + result);
                p.WaitForExit();
                if (p.HasExited)
                {
                    exitcode = p.ExitCode;
                    exittime = p.ExitTime;
                    processtime = p.TotalProcessorTime;
                }
                p.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                result = "";
                exitcode = -1;
            }
            // The one-argument overload also copies the result to RMSQLAgent.log.
            Logger.Write(result);
            return result;
        }

        public String getVersion()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path");
            string instRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            // Returns null when the key or the Version value is missing.
            string version = (string)Registry.GetValue(instRegKey, "Version", null);
            return version;
        }

        public string getDataPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager data path");
            string instRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            // GetValue returns the "" default when only the value is missing and null when the key
            // is missing. The ?? covers the second case.
            string dataFilePath = (string)Registry.GetValue(instRegKey, "DataFilePath", "") ?? "";
            if (dataFilePath.Equals(""))
            {
                string installPath = (string)Registry.GetValue(instRegKey, "InstallPath", "") ?? "";
                if (!installPath.Equals(""))
                {
                    //Build the DataFilePath;
                    dataFilePath = installPath + "Data\\";
                    // Storing the path makes later calls take the first branch. The directory is
                    // created only if it is absent.
                    Registry.SetValue(instRegKey, "DataFilePath", dataFilePath);
                    if (!Directory.Exists(dataFilePath))
                    {
                        Directory.CreateDirectory(dataFilePath);
                    }
                }
                else
                {
                    // With neither value set, "" is returned.
                    Logger.Write(remotelog, "Failed to locate installation path.");
                }
            }

            return dataFilePath;
        }

        public String getInstallPath()
        {
            Logger.Write(remotelog, "Retrieving the SQL Recovery Manager installation path");
            string instRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            string installPath = (string)Registry.GetValue(instRegKey, "InstallPath", null);
            return installPath;
        }


        public string GetXMLPlain(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                String result;
                StreamReader sr = new StreamReader(filename);
                result = sr.ReadToEnd();
                sr.Close();
                return result;
            }
            else
            {
                Logger.Write(remotelog, "XMLfile:" + filename + " is not exist.");
                return null;
            }
        }

        /// <summary>
        /// For each source VV of the RC group, this derives a new name from the 12th token of
        /// "showvv -d" output. For example, token "salesvv" with timestamp "202612011200" gives
        /// "salesvv_ro_202612011200_rc". The names are only logged. Any exception, including fewer
        /// than 12 tokens, makes it return false.
        /// </summary>
        public bool remoteVC(string RCgroup, string timestamp)
        {
            ArrayList sourceVVs = new ArrayList();
            ArrayList newVVs = new ArrayList();
            string[] line = new string[32];
            ArrayList namelist = new ArrayList();

            try
            {
                remotercwrapper.QuerySourceVvListByRCGroup(RCgroup, ref sourceVVs);

                for (int i = 0; i < sourceVVs.Count; i++)
                {
                    string vvname = "";
                    string vvins = "";

                    // showvv -d vvname is the simplest way to get the vv creation time
                    vvname = "showvv -d " + (string)sourceVVs[i];
                    vvins = Execute("cli.exe", vvname);

                    string CreationTime = "";
                    line = vvins.Split(new char[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                    for (int j = 0; j < line.Length; j++)
                    {
                        if (line[j].Contains("CreationTime"))
                        {
                            // Skips to the token after "CreationTime". If that label is the last
                            // token, the next index is out of range and the method returns false.
                            j++;
                            Logger.Write(remotelog, "found:" + line[j]);
                            CreationTime = line[j];
                        }
                    }
                    vvname = line[11] + "_ro_" + timestamp + "_rc";

                    Logger.Write(remotelog, vvname);
                    namelist.Add(vvname);
                }

                for (int i = 0; i < namelist.Count; i++)
                {
                    Logger.Write(remotelog, "New VV will be named." + namelist[i]);
                }
            }
            catch (Exception e)
            {
                Logger.Write(remotelog, e.Message);
                return false;
            }

            return true;
        }
    }
}
