using System;
using System.Xml;
using System.Diagnostics;
using System.Security;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Threading;

using RcUtilWrap;
using VcdbaUtils;
using Microsoft.Win32;

namespace vcdbaPSlib
{
    /// <summary>
    /// A remote object that runs commands and reads files on the agent host. The constructor loads
    /// RC group information once per instance.
    /// </summary>
    [Serializable]
    public class LocalObject : MarshalByRefObject
    {
        public XmlDocument TestXML;
        public DirectoryInfo basedirectory;
        /// <summary>
        /// exitcode and result are static, so every LocalObject in the process shares them. The
        /// last Execute or PipeExecute from any instance wins.
        /// </summary>
        private static int exitcode = -1;
        private static string result;
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        public bool status = false;
        string remotelog = "";
        private const string ewhName = "CLIReady";
        public EventWaitHandle ewh;
        public string sysdrive = "";
        public RcUtilWrapper localrcwrapper = new RcUtilWrapper(0, "", "");
        public VcdbaUtilsWrapper vcdbautil = new VcdbaUtilsWrapper();

        public LocalObject()
        {
            Logger.Write("Initialize the LocalObj");
            //Start to load local system environment varialbes.
            sysdrive = Environment.GetEnvironmentVariable("SystemDrive");
            // Prints "doesn't exist" when SystemDrive is unset or empty.
            Console.WriteLine(string.IsNullOrEmpty(sysdrive) ? "doesn't exist" : sysdrive);
            string instRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL";
            string logFilePath = (string)Registry.GetValue(instRegKey, "LogFilePath", null);
            // LogFilePath is used as a prefix with no separator added, so it must end in one. If
            // the value is missing, the name becomes just "rmsql_remote.log", relative to the
            // working directory.
            remotelog = logFilePath + "rmsql_remote.log";
            localrcwrapper.ReloadRCGroupInformation();
            Logger.Write("New Log: " + remotelog);
        }

        public int getExitcode()
        {
            return exitcode;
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
                // Returns null, not an empty string, for a missing file.
                return null;
            }
        }

        public string PipeExecute(string command)
        {
            Logger.Write(remotelog, "<<PipeExecute>>");
            Logger.Write(remotelog, "command: " + command);

            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();
            int ret = 0;

            // On a non-zero return, stderr is logged but stdout is still returned. Callers must
            // check getExitcode to detect failure.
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

        public String Execute(string command, string args)
        {
            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = command;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                // stderr is not redirected and goes to this process's console.
                p.Start();
                starttime = p.StartTime;
                startinfo = p.StartInfo;
                // Reading stdout fully before WaitForExit keeps a child with large output from
                // blocking.
                result = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.HasExited)
                {
                    exitcode = p.ExitCode;
                    exittime = p.ExitTime;
                    processtime = p.TotalProcessorTime;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // After a failure, "" and -1 are returned, while starttime, startinfo and the
                // other timing fields keep their earlier values.
                result = "";
                exitcode = -1;
            }
            Console.WriteLine(exitcode.ToString());
            return result;
        }

        /// <summary>
        /// Builds &lt;NodeName&gt;NodeValue&lt;/NodeName&gt;. XmlDocument escapes the text when it
        /// is written out.
        /// </summary>
        private XmlElement CreateInfoNode(string log, XmlDocument SQLXML, string NodeName, string NodeValue)
        {
            XmlText nodeText = SQLXML.CreateTextNode(NodeValue);
            XmlElement node = SQLXML.CreateElement(NodeName);
            node.AppendChild(nodeText);
            return node;
        }

        private XmlElement CreateOutputFileHeader(string log, XmlDocument SQLXML, string Version, string HostName, string UserName, string DateTime)
        {
            XmlElement OutputFileHeader = SQLXML.CreateElement("OutputFileHeader");
            OutputFileHeader.AppendChild(CreateInfoNode(log, SQLXML, "Version", Version));
            // An empty string selects the default: DNS host name, current Windows user, or the
            // local time now. Null arguments throw, because Equals is called on them. Now is read
            // separately for GeneratedOn and UpdatedOn, so the two can differ slightly.
            OutputFileHeader.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOnHost", HostName.Equals("") ? System.Net.Dns.GetHostName() : HostName));
            OutputFileHeader.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedByUser", UserName.Equals("") ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : UserName));
            OutputFileHeader.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOn", DateTime.Equals("") ? System.DateTime.Now.ToString() : DateTime));
            OutputFileHeader.AppendChild(CreateInfoNode(log, SQLXML, "UpdatedOn", DateTime.Equals("") ? System.DateTime.Now.ToString() : DateTime));
            return OutputFileHeader;
        }
    }
}
