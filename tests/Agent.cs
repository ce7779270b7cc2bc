/*
 * Starts the agent's listening service once per test process, on a background thread, and points
 * it and every program it launches at a fresh temporary root. That root holds the registry, event
 * log, array state, SQL Server description, and the install, log and data folders. The static
 * constructor runs before any member is used, and it waits until the agent's log says its local
 * object is exposed. Tests then reach the agent over TCP on Port, run rmsql.exe under mono as a
 * separate process, and read registry keys back through the files on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;
using PSListeningAgent;
using Xunit;

namespace RmsqlTests
{
    // One agent for the whole run: its worker hosted on a thread on a test port, with the
    // settings in a registry, log, data and array state of the run's own.
    public class Agent
    {
        public static readonly int Port = 9961;
        /// <summary>
        /// A new GUID for each run keeps runs apart, so no registry, log or state file from an
        /// earlier run is seen.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "rmsql-test-" + Guid.NewGuid().ToString("N"));
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Host = System.Net.Dns.GetHostName().ToUpper();
        /// <summary>
        /// The trailing slash matters, because the other paths are built by plain concatenation,
        /// e.g. Root + "/SQL/" + "Data/".
        /// </summary>
        public static string InstallPath { get { return Root + "/SQL/"; } }
        public static string DataPath { get { return InstallPath + "Data/"; } }
        static Agent()
        {
            Directory.CreateDirectory(InstallPath + "Log");
            Directory.CreateDirectory(Root + "/goodies");
            File.Copy(Path.Combine(Bin, "../stubs/goodies/RMReport.cmd"), Root + "/goodies/RMReport.cmd");
            // These are set before the registry, event log or any child process is used, so this
            // process and the children it starts, which inherit the variables, all use the run's
            // own stores.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root + "/registry");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Root + "/eventlog");
            Environment.SetEnvironmentVariable("ARRAY_STATE", Root + "/array.txt");
            Environment.SetEnvironmentVariable("SQLSERVERS", Root + "/sqlservers.txt");
            // The working directory is the programs' folder, so relative paths such as
            // ../stubs/goodies and bare program names resolve there.
            Environment.CurrentDirectory = Bin;
            RegistryKey rm = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL");
            rm.SetValue("InstallPath", InstallPath);
            rm.SetValue("LogFilePath", InstallPath + "Log/");
            rm.SetValue("DataFilePath", DataPath);
            rm.SetValue("Version", "3.0");
            rm.SetValue("Build", "1");
            rm.Close();
            // The protocol settings are written before the worker starts, so they are already in
            // the registry when it starts.
            SetProtocol(Port.ToString(), "tcp");
            ChannelServices.RegisterChannel(new TcpClientChannel("tcp-client", null), false);
            Thread worker = new Thread(new PSListeningService().ServiceWorkerMethod);
            worker.IsBackground = true;
            worker.Start();
            string log = InstallPath + "Log/RMSQLAgent.log";
            // Waits at most 100 times 100 ms for the readiness line. If the line never comes, the
            // constructor returns anyway, and the tests that call the agent then fail by
            // themselves.
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Local Object Exposed.")); i++)
                Thread.Sleep(100);
        }

        public static void SetProtocol(string port, string protocol)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\PROTOCOL");
            key.SetValue("PortNo", port);
            key.SetValue("protocol", protocol);
            key.Close();
        }

        // A key's values as Mono's registry keeps them on disk (what other processes see), or
        // null when the key is not there.
        public static string Stored(string key)
        {
            // The key is lowercased and its backslashes become slashes, e.g.
            // SOFTWARE\ZENTETRA\VCDBA_SQL gives
            // Root/registry/LocalMachine/software/zentetra/vcdba_sql/values.xml.
            string values = Root + "/registry/LocalMachine/" + key.Replace('\\', '/').ToLower() + "/values.xml";
            return File.Exists(values) ? File.ReadAllText(values) : null;
        }

        public static void WriteRepository(string xml)
        {
            // Creates the host's data folder, which the policy file written by JobTests also
            // needs, so that file must be written after this.
            Directory.CreateDirectory(DataPath + Host);
            File.WriteAllText(DataPath + Host + "/" + Host + "_RCSQLServerRepository.xml", xml);
        }

        // Runs rmsql as its users do, from the folder of the programs; returns its exit code.
        public static int Rmsql(out string output, params string[] args)
        {
            // Arguments are joined by single spaces with no quoting, so each argument must be a
            // single word.
            ProcessStartInfo start = new ProcessStartInfo("mono", "rmsql.exe " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = Bin;
            using (Process p = Process.Start(start))
            {
                // Standard output is read to its end before waiting, so a child that fills the
                // pipe cannot block. Standard error is not redirected.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    /// <summary>
    /// Tests in the agent collection run one after another, never in parallel, because they share
    /// the one agent, its port and its files.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection { }
}
