using System;
using System.Xml;
using System.Diagnostics;
using System.Security;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace vcdbaPSlib
{
    /// <summary>
    /// Runs Events.exe with the given arguments and returns its standard output. As a
    /// MarshalByRefObject, remote callers act on the instance living in the server process.
    /// </summary>
    [Serializable]
    public class ExchangeObject : MarshalByRefObject
    {
        public XmlDocument TestXML;
        public DirectoryInfo basedirectory;
        private int exitcode = -1;
        private string result;
        private ProcessStartInfo startinfo;
        private DateTime starttime;
        private DateTime exittime;
        private TimeSpan processtime;
        private System.Diagnostics.Process vcdba;
        private const string ewhName = "CLIReady";
        public EventWaitHandle ewh;

        public ExchangeObject() { }
        public void Load(string file)
        {
            TestXML = new XmlDocument();
            TestXML.Load(file);
            Logger.Write("C:\\Remote.log", "Load executed.");
        }
        public String GetXML()
        {
            return TestXML.OuterXml;
        }

        public bool LoadDirectory(string dirpath)
        {
            try
            {
                basedirectory = new DirectoryInfo(dirpath);
                Logger.Write("C:\\Remote.log", "Loaded directory." + dirpath);
            }
            catch (Exception e)
            {
                Logger.Write("C:\\Remote.log", "Could not load directory " + dirpath + " because " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The order matters: open or create the "CLIReady" event, start the child, wait for the
        /// event, then collect output. Exceptions are only printed. The earlier result is returned,
        /// which is null on a first failed call, and exitcode stays -1 if the child never finished.
        /// </summary>
        public String Create(string args)
        {
            try
            {
                Logger.Write("C:\\Remote.log", "ExchangeObject Started.");

                initiateSYNCEvent();
                CreateCLIProcess(args);

                Logger.Write("C:\\Remote.log", "Wait on event handle now");
                // This waits with no timeout. An event created here starts signalled and
                // auto-resets, so the first wait returns at once and resets it.
                ewh.WaitOne();
                Logger.Write("C:\\Remote.log", "Wait finished.");
                GetResultsCLIProcess();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            Console.WriteLine(exitcode.ToString());
            return result;
        }


        private void CreateCLIProcess(string args)
        {

            vcdba = new System.Diagnostics.Process();
            vcdba.StartInfo.UseShellExecute = false;
            vcdba.StartInfo.FileName = "Events.exe";
            vcdba.StartInfo.Arguments = args;
            vcdba.StartInfo.CreateNoWindow = true;
            vcdba.StartInfo.RedirectStandardOutput = true;
            vcdba.StartInfo.RedirectStandardError = true;
            vcdba.Start();
            starttime = vcdba.StartTime;
            startinfo = vcdba.StartInfo;
            // Blocks until the child writes one line to stderr or closes it. Only one line is
            // read.
            vcdba.StandardError.ReadLine();
        }

        private void GetResultsCLIProcess()
        {

            // Reading to the end before WaitForExit keeps the child from stalling on a full stdout
            // pipe.
            result = vcdba.StandardOutput.ReadToEnd();
            vcdba.WaitForExit();
            // WaitForExit() without a timeout returns only after exit, so this block always runs.
            // The values are copied before Close releases the process.
            if (vcdba.HasExited)
            {
                exitcode = vcdba.ExitCode;
                exittime = vcdba.ExitTime;
                processtime = vcdba.TotalProcessorTime;
            }
            vcdba.Close();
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
        /**METHODS TO HADLE THE EVENT**/
        private bool initiateSYNCEvent()
        {
            bool notexisted = false;
            bool Unauthorized = false;
            bool creatednew;

            try
            {
                Logger.Write("C:\\Remote.log", "Opening event...");
                // When access is denied, no handle is opened or created, and ewh keeps its
                // previous value.
                ewh = EventWaitHandle.OpenExisting(ewhName);
                Logger.Write("C:\\Remote.log", "Opened event.");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Logger.Write("C:\\Remote.log", "Named event does not exist.");
                notexisted = true;
            }
            catch (UnauthorizedAccessException uae)
            {
                Logger.Write("C:\\Remote.log", "Unauthorized access: " + uae.Message);
                Unauthorized = true;
            }

            if (notexisted)
            {
                ewh = new EventWaitHandle(true, EventResetMode.AutoReset, ewhName, out creatednew);
                // creatednew is false when another process created the event after the failed
                // open. The method then reports false.
                if (creatednew)
                {
                    Logger.Write("C:\\Remote.log", "Created the named event.");
                }
                else
                {
                    Logger.Write("C:\\Remote.log", "Unable to create the event.");
                    return false;
                }
            }
            return true;
        }


    }
}
