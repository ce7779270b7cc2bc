using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using vcdbaPSlib;
using Xunit;

namespace RmsqlTests
{
    // The jobs that go through the engine, SQL Server, the array and the report script stand-ins.
    [Collection("agent")]
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this output never carries over from one
        /// test to the next.
        /// </summary>
        string output;

        /// <summary>
        /// Three instances are described: the host's default instance, its INST2 instance and
        /// LOCALHOST. Only the default instance has a SQL Server login, sqlbackup. Each instance
        /// has one database, and hr is Offline. Tests rely on these counts, e.g. listhost's "3 SQL
        /// servers found."
        /// </summary>
        static void Describe()
        {
            File.WriteAllLines(Agent.Root + "/sqlservers.txt", new[] {
                "instance|" + Agent.Host + "|Microsoft SQL Server|Enterprise Edition|SP1|10.0.2531.0|False",
                "instance|" + Agent.Host + @"\INST2|Microsoft SQL Server|Standard Edition|RTM|10.50.1600.1|False",
                "instance|LOCALHOST|Microsoft SQL Server|Express Edition|RTM|10.0.1600.22|False",
                "login|" + Agent.Host + "|sqlbackup|user",
                "database|" + Agent.Host + "|sales|120.5|False|/var/opt/mssql/data|sa|Normal",
                "database|" + Agent.Host + @"\INST2|hr|64|False|/var/opt/mssql/inst2|sa|Offline",
                "database|LOCALHOST|pay|8|False|/var/opt/mssql/data|sa|Normal" });
        }

        /// <summary>
        /// Replaces the whole state file, so the array holds only the records given.
        /// </summary>
        static void Array(params string[] records)
        {
            File.WriteAllLines(Agent.Root + "/array.txt", records);
        }

        // The snapshot policy of the default instance: how many copies, and whether the oldest may go.
        static void Policy(string copies, string removable)
        {
            // PolicyNo carries the number of copies and Retain whether the oldest copy may go. The
            // host's folder must already exist, which WriteRepository ensures, so tests call it
            // first.
            File.WriteAllText(Agent.DataPath + Agent.Host + "/" + Agent.Host + "_(LOCAL)_Policy.xml",
                "<CVcdbaPolicyData><PolicyNo>" + copies + "</PolicyNo><Retain>" + removable + "</Retain></CVcdbaPolicyData>");
        }

        // What a backup of sales leaves for postbackup; returns the database's key.
        static string Backup(string timestamp, string createVC, string retain, string mount)
        {
            // The key names the default instance as (LOCAL) and the database in upper case, joined
            // by @@, with one subkey per backup timestamp. Postbackup is then run with the same
            // timestamp in -t.
            string key = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\" + Agent.Host + @"\(LOCAL)@@SALES";
            RegistryKey backup = Registry.LocalMachine.CreateSubKey(key + @"\" + timestamp);
            backup.SetValue("createVC", createVC);
            backup.SetValue("retain", retain);
            backup.SetValue("mount", mount);
            foreach (string name in new[] { "policy", "nbuserver", "nbuschedule" })
                backup.SetValue(name, "x");
            backup.Close();
            return key;
        }

        [Fact]
        public void PolicyReachesTheEngineWithinTheLimit()
        {
            // The limit is 500 copies. -n 5 reaches the engine unchanged, while -n 400 with -in
            // 200, together past 500, is refused before the engine runs.
            Assert.Equal(0, Agent.Rmsql(out output, "policy", "-s", Agent.Host, "-n", "5"));
            Assert.Contains("vcdba_sqlcli: policy -s " + Agent.Host + " -n 5", output);
            Agent.Rmsql(out output, "policy", "-s", Agent.Host, "-n", "400", "-in", "200");
            Assert.Contains("exceeds the limit of 500", output);
            Assert.DoesNotContain("vcdba_sqlcli", output);
        }

        [Fact]
        public void PassThroughVerbReachesTheEngine()
        {
            Assert.Equal(0, Agent.Rmsql(out output, "listbackup", "-s", Agent.Host));
            Assert.Contains("vcdba_sqlcli: listbackup -s " + Agent.Host, output);
        }

        [Fact]
        public void ReportIsGeneratedByTheAgentAndSaved()
        {
            // A report script that says much on its standard error still finishes.
            string script = Agent.Root + "/goodies/RMReport.cmd";
            // Inserts a command writing 200000 bytes to standard error ahead of the script's mkdir
            // -p line. A caller that drained only standard output would stall once the error pipe
            // filled.
            File.WriteAllText(script, File.ReadAllText(script).Replace("mkdir -p", "yes | head -c 200000 >&2\nmkdir -p"));
            // Runs on a task so that a hang fails the test after 60 seconds instead of blocking
            // the run. The report must leave exactly one file in the output folder.
            Task<int> report = Task.Run(() => Agent.Rmsql(out output, "report", "-s", Agent.Host, "-output", Agent.Root + "/report"));
            Assert.True(report.Wait(60000));
            Assert.Equal(0, report.Result);
            Assert.Contains("Report is done.", output);
            Assert.Single(Directory.GetFiles(Agent.Root + "/report"));
        }

        [Fact]
        public void PostbackupCleansUpThroughTheAgentAndEngine()
        {
            // With createVC, retain and mount all False, postbackup asks the engine to unmount
            // this timestamp. The sales backup key is then gone from disk, and Stored returns null
            // for it.
            string key = Backup("202612011200", "False", "False", "False");
            Assert.Equal(0, Agent.Rmsql(out output, "postbackup", "-s", Agent.Host, "-d", "sales", "-t", "202612011200"));
            Assert.Contains("vcdba_sqlcli: unmount -t 202612011200 -s " + Agent.Host, output);
            Assert.Null(Agent.Stored(key));
        }

        [Fact]
        public void PostbackupKeepsThePolicyNumberOfCopies()
        {
            // {0} is the host and {1} the Snapshots content. The instance is named (local) here,
            // in lower case.
            const string copies = "<SQLServerRepository><Server><Name>{0}</Name><Instances><Instance><Name>(local)</Name><Databases>"
                + "<Database><Name>sales</Name><Snapshots>{1}</Snapshots></Database></Databases></Instance></Instances></Server></SQLServerRepository>";
            Agent.WriteRepository(string.Format(copies, Agent.Host, "<Snapshot><VCTimestamp>202611010000</VCTimestamp></Snapshot><Snapshot><VCTimestamp>202611020000</VCTimestamp></Snapshot>"));
            // With a policy of one copy that may be removed, two listed copies and this backup,
            // the engine is asked to remove the oldest copy, 202611010000.
            Policy("1", "true");
            Backup("202612011200", "True", "True", "True");
            Assert.Equal(0, Agent.Rmsql(out output, "postbackup", "-s", Agent.Host, "-d", "sales", "-t", "202612011200"));
            Assert.Contains("vcdba_sqlcli: remove -s " + Agent.Host + " -t 202611010000 -d sales", output);
            // One copy listed twice, the first time with its mount, is still one copy.
            Agent.WriteRepository(string.Format(copies, Agent.Host, "<Snapshot><VCTimestamp>202611020000</VCTimestamp><Exposure MountPoint=\"/mnt/sales\">" + Agent.Host
                + "</Exposure></Snapshot><Snapshot><VCTimestamp>202611020000</VCTimestamp></Snapshot>"));
            Backup("202612011200", "True", "True", "True");
            Assert.Equal(0, Agent.Rmsql(out output, "postbackup", "-s", Agent.Host, "-d", "sales", "-t", "202612011200"));
            Assert.DoesNotContain("Remove Virtual Copy", output);
        }

        [Fact]
        public void ExchangeObjectReturnsWhatEventsPrinted()
        {
            // Reading Agent.Bin makes sure Agent's static constructor, with its working directory
            // and environment, has run in this process before ExchangeObject is used.
            Assert.NotNull(Agent.Bin);
            ExchangeObject exchange = new ExchangeObject();
            // Events prints its arguments on standard output and a line on standard error. Only
            // the output comes back (trimmed here of its line end), with exit code 0.
            Assert.Equal("hello there", exchange.Create("hello there").Trim());
            Assert.Equal(0, exchange.getexit());
        }

        [Fact]
        public void XmlWritesTheDescribedServers()
        {
            Describe();
            // localhost matches the LOCALHOST record without regard to case. With -i, the run
            // reaches the host's INST2 instance, whose hr database is Offline.
            Assert.Equal(0, Agent.Rmsql(out output, "xml", "-s", "localhost"));
            Assert.Equal(0, Agent.Rmsql(out output, "xml", "-s", Agent.Host, "-i", "INST2"));
            // One SQLServerInfo.xml holds results from both runs, so the second run keeps what the
            // first one wrote.
            string info = File.ReadAllText(Agent.DataPath + "SQLServerInfo.xml");
            Assert.Contains("<Name>pay</Name>", info);
            Assert.Contains("<Name>INST2</Name>", info);
            Assert.Contains("<Status>Offline</Status>", info);
            // GeneratedByUser holds a Windows security identifier, and every such identifier
            // starts with S-1-.
            Assert.Contains("<GeneratedByUser>S-1-", info);
            // A SQL Server login given with -U is the one that connects.
            Assert.Equal(1, Agent.Rmsql(out output, "xml", "-s", Agent.Host, "-U", "nobody", "-P", "secret"));
            Assert.Contains("Login failed for user 'nobody'", output);
            Assert.Equal(0, Agent.Rmsql(out output, "xml", "-s", Agent.Host, "-U", "sqlbackup", "-P", "secret"));
        }

        [Fact]
        public void ListhostListsTheDescribedServers()
        {
            Describe();
            // Every described instance is listed as <<target>> and counted: two on the host plus
            // LOCALHOST make three.
            Assert.Equal(0, Agent.Rmsql(out output, "listhost"));
            Assert.Contains("<<" + Agent.Host + @"\INST2>>", output);
            Assert.Contains("3 SQL servers found.", output);
        }

        [Fact]
        public void CreateValidatesInstanceAndDatabaseThenStopsAtTheLicence()
        {
            Describe();
            Array("system array1 1300123 InServ");
            // The array holds only its system line. The three runs fail in turn: at the instance
            // check, at the database check, and, for sales, at the Recovery Manager licence, which
            // the array's licence list never holds.
            Assert.Equal(1, Agent.Rmsql(out output, "create", "-s", Agent.Host, "-i", "NOPE"));
            Assert.Contains("Invalid instance 'NOPE'", output);
            Assert.Equal(1, Agent.Rmsql(out output, "create", "-s", Agent.Host, "-d", "nope"));
            Assert.Contains("Database 'nope' is not found", output);
            Assert.Equal(1, Agent.Rmsql(out output, "create", "-s", Agent.Host, "-d", "sales"));
            Assert.Contains("Recovery Manager license Checking...FAILED!!", output);
        }

        [Fact]
        public void RemoteCopyStopsAtItsLicence()
        {
            // The Remote Copy licence check never grants the licence here, so display with -rc
            // stops before doing any Remote Copy work.
            Assert.Equal(1, Agent.Rmsql(out output, "display", "-s", Agent.Host, "-rc", Agent.Host));
            Assert.Contains("You don't have a valid license for Remote Copy", output);
        }

        [Fact]
        public void AgentRunsArrayCommands()
        {
            // The array has one base volume, salesvv, of 10240 MB with 1024 MB of snapshot space,
            // in the Remote Copy group salesgrp with status Synced.
            Array("system array1 1300123 InServ", "vv salesvv 10240 1024 091201120000 - rw", "rcgroup salesgrp Synced salesvv");
            RCObject rc = (RCObject)System.Activator.GetObject(typeof(RCObject), "tcp://localhost:" + Agent.Port + "/RCObject");
            Assert.Equal("array1", rc.getInserve());
            Assert.Contains("Serial Number : 1300123", rc.PipeExecute("showsys -d"));
            // createvv takes (name, snapshot MB, size MB), and the record stores size before
            // snapshot space, giving "vv newvv 4096 512". A second call with the same name returns
            // 1, because the array refuses a duplicate volume.
            Assert.Equal(0, rc.createvv("newvv", "512", "4096"));
            Assert.Contains("vv newvv 4096 512", File.ReadAllText(Agent.Root + "/array.txt"));
            Assert.Equal(1, rc.createvv("newvv", "512", "4096"));
            Assert.True(rc.remoteVC("salesgrp", "202612061200"));
        }

        [Fact]
        public void ExecuteOfAMissingProgramGivesNoEarlierResult()
        {
            string agent = "tcp://localhost:" + Agent.Port + "/";
            SQLObject sql = (SQLObject)System.Activator.GetObject(typeof(SQLObject), agent + "SQLObject");
            RCObject rc = (RCObject)System.Activator.GetObject(typeof(RCObject), agent + "RCObject");
            LocalObject local = (LocalObject)System.Activator.GetObject(typeof(LocalObject), agent + "LocalObject");
            // Each object first makes a call that succeeds. A later call to a missing program must
            // then give empty text, not that earlier output, and an exit code of -1 where checked.
            sql.Execute("vcdba_sqlcli.exe", "XXXX listbackup");
            Assert.Equal("", sql.Execute("nosuch.exe", ""));
            Assert.Equal(-1, sql.getexit());
            rc.Execute("cli.exe", "showversion");
            Assert.Equal("", rc.Execute("nosuch.exe", ""));
            Assert.Contains("vcdba_sqlcli: listbackup", local.Execute("vcdba_sqlcli.exe", "XXXX listbackup"));
            Assert.Equal(0, local.getExitcode());
            Assert.Equal("", local.Execute("nosuch.exe", ""));
            Assert.Equal(-1, local.getExitcode());
        }

        [Fact]
        public void RemoterunCreatesTheReadOnlyCopiesOfTheGroup()
        {
            Array("system array1 1300123 InServ", "vv salesvv 10240 1024 091201120000 - rw", "rcgroup salesgrp Synced salesvv");
            // nosuchvv is in no Remote Copy group, so the run stops early, and no read-only copy
            // name (one holding _ro_) reaches the array.
            Agent.Rmsql(out output, "remoterun", "-rcvv", "nosuchvv", "-t", "202612051200", "-d", "sales", "-s", Agent.Host, "-ps", Agent.Host, "-w", "120");
            Assert.Contains("-Couldn't find RC group", output);
            Assert.DoesNotContain("_ro_", File.ReadAllText(Agent.Root + "/array.txt"));
            // Two copies of sales against a policy of one that lets none go; hr has no copies yet
            // and its run, alongside, fails.
            Agent.WriteRepository("<SQLServerRepository><Server><Name>" + Agent.Host + "</Name><Instances><Instance><Name>(local)</Name><Databases>"
                + "<Database><Name>sales</Name><Snapshots><Snapshot><VCTimestamp>202611010000</VCTimestamp></Snapshot><Snapshot><VCTimestamp>202611020000</VCTimestamp></Snapshot></Snapshots></Database>"
                + "<Database><Name>hr</Name></Database></Databases></Instance></Instances></Server></SQLServerRepository>");
            // The policy is one copy with removal not allowed. sales already has two copies, yet
            // its run must still remove none.
            Policy("1", "false");
            // An hr key under the Remote Copy key, for timestamp 202612051300. The hr run goes on
            // a task alongside the sales run, and this key is later expected to hold Failed.
            string hrKey = @"SOFTWARE\ZENTETRA\VCDBA_SQL\RC\" + Agent.Host + @"_(LOCAL)_HR\202612051300";
            Registry.LocalMachine.CreateSubKey(hrKey).Close();
            string hrOutput;
            Task<int> hr = Task.Run(() => Agent.Rmsql(out hrOutput, "remoterun", "-rcvv", "salesvv", "-t", "202612051300", "-d", "hr", "-s", Agent.Host, "-ps", Agent.Host, "-w", "120"));
            Assert.Equal(0, Agent.Rmsql(out output, "remoterun", "-rcvv", "salesvv", "-t", "202612051200", "-d", "sales", "-s", Agent.Host, "-ps", Agent.Host, "-w", "120"));
            // The copy's name is rc, then the base volume's creation time 091201120000, then _ro_
            // and the run's timestamp. The copy takes the base's 10240 MB with no snapshot space.
            Assert.Contains("vv rc091201120000_ro_202612051200 10240 0", File.ReadAllText(Agent.Root + "/array.txt"));
            // The copy's record ends with its source, salesvv, and its read-only access.
            Assert.Contains("salesvv ro", File.ReadAllText(Agent.Root + "/array.txt"));
            Assert.DoesNotContain("Remove Virtual Copy", output);
            hr.Wait();
            // Failed may reach the stored registry after the hr process has ended, so it is polled
            // for up to about ten seconds rather than read once.
            for (int i = 0; i < 100 && !(Agent.Stored(hrKey) ?? "").Contains("Failed"); i++)
                Thread.Sleep(100);
            Assert.Contains("Failed", Agent.Stored(hrKey));
        }
    }
}
