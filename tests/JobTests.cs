using System.IO;
using Microsoft.Win32;
using vcdbaPSlib;
using Xunit;

namespace RmsqlTests
{
    // The jobs that go through the engine, SQL Server, the array and the report script stand-ins.
    [Collection("agent")]
    public class JobTests
    {
        string output;

        static void Describe()
        {
            File.WriteAllLines(Agent.Root + "/sqlservers.txt", new[] {
                "instance|" + Agent.Host + "|Microsoft SQL Server|Enterprise Edition|SP1|10.0.2531.0|False",
                "instance|" + Agent.Host + @"\INST2|Microsoft SQL Server|Standard Edition|RTM|10.50.1600.1|False",
                "instance|LOCALHOST|Microsoft SQL Server|Express Edition|RTM|10.0.1600.22|False",
                "database|" + Agent.Host + "|sales|120.5|False|/var/opt/mssql/data|sa|Normal",
                "database|" + Agent.Host + @"\INST2|hr|64|False|/var/opt/mssql/inst2|sa|Offline",
                "database|LOCALHOST|pay|8|False|/var/opt/mssql/data|sa|Normal" });
        }

        static void Array(params string[] records)
        {
            File.WriteAllLines(Agent.Root + "/array.txt", records);
        }

        [Fact]
        public void PolicyReachesTheEngineWithinTheLimit()
        {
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
            Assert.Equal(0, Agent.Rmsql(out output, "report", "-s", Agent.Host, "-output", Agent.Root + "/report"));
            Assert.Contains("Report is done.", output);
            Assert.Single(Directory.GetFiles(Agent.Root + "/report"));
        }

        [Fact]
        public void PostbackupCleansUpThroughTheAgentAndEngine()
        {
            string key = @"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\" + Agent.Host + @"\(LOCAL)@@SALES";
            RegistryKey backup = Registry.LocalMachine.CreateSubKey(key + @"\202612011200");
            foreach (string name in new[] { "createVC", "retain", "mount" })
                backup.SetValue(name, "False");
            foreach (string name in new[] { "policy", "nbuserver", "nbuschedule" })
                backup.SetValue(name, "x");
            backup.Close();
            Assert.Equal(0, Agent.Rmsql(out output, "postbackup", "-s", Agent.Host, "-d", "sales", "-t", "202612011200"));
            Assert.Contains("vcdba_sqlcli: unmount -t 202612011200 -s " + Agent.Host, output);
            Assert.Null(Agent.Stored(key));
        }

        [Fact]
        public void ExchangeObjectReturnsWhatEventsPrinted()
        {
            Assert.NotNull(Agent.Bin);
            ExchangeObject exchange = new ExchangeObject();
            Assert.Equal("hello there", exchange.Create("hello there").Trim());
            Assert.Equal(0, exchange.getexit());
        }

        [Fact]
        public void XmlWritesTheDescribedServers()
        {
            Describe();
            Assert.Equal(0, Agent.Rmsql(out output, "xml", "-s", "localhost"));
            Assert.Equal(0, Agent.Rmsql(out output, "xml", "-s", Agent.Host, "-i", "INST2"));
            string info = File.ReadAllText(Agent.DataPath + "SQLServerInfo.xml");
            Assert.Contains("<Name>pay</Name>", info);
            Assert.Contains("<Name>INST2</Name>", info);
            Assert.Contains("<Status>Offline</Status>", info);
            Assert.Contains("<GeneratedByUser>S-1-", info);
        }

        [Fact]
        public void ListhostListsTheDescribedServers()
        {
            Describe();
            Assert.Equal(0, Agent.Rmsql(out output, "listhost"));
            Assert.Contains("<<" + Agent.Host + @"\INST2>>", output);
            Assert.Contains("3 SQL servers found.", output);
        }

        [Fact]
        public void CreateValidatesInstanceAndDatabaseThenStopsAtTheLicence()
        {
            Describe();
            Array("system array1 1300123 InServ");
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
            Assert.Equal(1, Agent.Rmsql(out output, "display", "-s", Agent.Host, "-rc", Agent.Host));
            Assert.Contains("You don't have a valid license for Remote Copy", output);
        }

        [Fact]
        public void AgentRunsArrayCommands()
        {
            Array("system array1 1300123 InServ", "vv salesvv 10240 1024 091201120000 - rw", "rcgroup salesgrp Synced salesvv");
            RCObject rc = (RCObject)System.Activator.GetObject(typeof(RCObject), "tcp://localhost:" + Agent.Port + "/RCObject");
            Assert.Equal("array1", rc.getInserve());
            Assert.Contains("Serial Number : 1300123", rc.PipeExecute("showsys -d"));
            Assert.Equal(0, rc.createvv("newvv", "512", "4096"));
            Assert.Contains("vv newvv 4096 512", File.ReadAllText(Agent.Root + "/array.txt"));
            Assert.Equal(1, rc.createvv("newvv", "512", "4096"));
            Assert.True(rc.remoteVC("salesgrp", "202612061200"));
        }

        [Fact]
        public void RemoterunCreatesTheReadOnlyCopiesOfTheGroup()
        {
            Array("system array1 1300123 InServ", "vv salesvv 10240 1024 091201120000 - rw", "rcgroup salesgrp Synced salesvv");
            Agent.Rmsql(out output, "remoterun", "-rcvv", "nosuchvv", "-t", "202612051200", "-d", "sales", "-s", Agent.Host, "-ps", Agent.Host, "-w", "120");
            Assert.Contains("-Couldn't find RC group", output);
            Assert.DoesNotContain("_ro_", File.ReadAllText(Agent.Root + "/array.txt"));
            Assert.Equal(0, Agent.Rmsql(out output, "remoterun", "-rcvv", "salesvv", "-t", "202612051200", "-d", "sales", "-s", Agent.Host, "-ps", Agent.Host, "-w", "120"));
            Assert.Contains("vv rc091201120000_ro_202612051200 10240 0", File.ReadAllText(Agent.Root + "/array.txt"));
            Assert.Contains("salesvv ro", File.ReadAllText(Agent.Root + "/array.txt"));
        }
    }
}
