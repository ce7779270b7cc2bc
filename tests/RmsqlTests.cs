/*
 * Drives the rmsql command line through Agent.Rmsql, which returns the exit code and puts the
 * printed text in output, then checks that text and the registry values that Agent.Stored reads
 * under the VCDBA_SQL key. Tests that change the port or protocol put back Agent.Port and tcp in a
 * finally block. The display and unmount tests first write the Repository template, filled with
 * the host name, through Agent.WriteRepository.
 */
using System.IO;
using Microsoft.Win32;
using vcdbaPSlib;
using Xunit;

namespace RmsqlTests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, and these tests share the same
    /// registry keys.
    /// </summary>
    [Collection("agent")]
    public class RmsqlTests
    {
        /// <summary>
        /// {0} becomes the host in the server name and in both Exposure elements. Sales has an
        /// exposed copy at 202612011200 and an unexposed one at 202612021200. Hr's exposed copy
        /// shares the 202612011200 timestamp.
        /// </summary>
        const string Repository = @"<SQLServerRepository><Server><Name>{0}</Name><Instances><Instance><Name>(local)</Name><Databases>
<Database><Name>sales</Name><Snapshots>
<Snapshot><VCTimestamp>202612011200</VCTimestamp><Ownership>S-1-22-1-0</Ownership><RCvv>salesvv</RCvv><RCsnapshotvv>salesvv_ro</RCsnapshotvv><Exposure MountPoint=""/mnt/sales"">{0}</Exposure></Snapshot>
<Snapshot><VCTimestamp>202612021200</VCTimestamp><Ownership>S-1-22-1-0</Ownership><RCvv>salesvv</RCvv><RCsnapshotvv>salesvv_ro2</RCsnapshotvv></Snapshot>
</Snapshots></Database>
<Database><Name>hr</Name><Snapshots><Snapshot><VCTimestamp>202612031200</VCTimestamp><RCvv>hrvv</RCvv><RCsnapshotvv>hrvv_ro</RCsnapshotvv></Snapshot>
<Snapshot><VCTimestamp>202612011200</VCTimestamp><RCvv>hrvv</RCvv><RCsnapshotvv>hrvv_ro1</RCsnapshotvv><Exposure MountPoint=""/mnt/hr"">{0}</Exposure></Snapshot></Snapshots></Database>
</Databases></Instance></Instances></Server></SQLServerRepository>";

        /// <summary>
        /// xUnit creates a new instance for each test, so output never carries text from one test
        /// into another.
        /// </summary>
        string output;

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            // With no command, rmsql prints the usage list and still returns 0.
            Assert.Equal(0, Agent.Rmsql(out output));
            Assert.Contains("Command is one of the following:", output);
        }

        [Fact]
        public void PortIsStoredShownAndRangeChecked()
        {
            try
            {
                Assert.Equal(0, Agent.Rmsql(out output, "port", "-n", "9940", "-s", Agent.Host));
                Agent.Rmsql(out output, "port");
                Assert.Contains("Current port number is: 9940", output);
                // 80 is below the 1024 lower bound, so rmsql returns 1 and stores nothing.
                Assert.Equal(1, Agent.Rmsql(out output, "port", "-n", "80"));
                Assert.Contains("Port number should be in between 1024 and 65535", output);
                // The key is opened writable, which DeleteValue needs. With PortNo gone, the port
                // command shows the 9932 default.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\PROTOCOL", true);
                key.DeleteValue("PortNo");
                key.Close();
                Agent.Rmsql(out output, "port");
                Assert.Contains("Current port number is: 9932", output);
            }
            finally
            {
                Agent.SetProtocol(Agent.Port.ToString(), "tcp");
            }
        }

        [Fact]
        public void ProtocolIsStoredShownAndChecked()
        {
            try
            {
                Assert.Equal(0, Agent.Rmsql(out output, "protocol", "-pt", "http"));
                Agent.Rmsql(out output, "protocol", "-s", Agent.Host);
                Assert.Contains("current protocol is using: http", output);
                // Only http and tcp are accepted.
                Assert.Equal(1, Agent.Rmsql(out output, "protocol", "-pt", "ftp"));
                Assert.Contains("Protocol should be either http or tcp", output);
            }
            finally
            {
                Agent.SetProtocol(Agent.Port.ToString(), "tcp");
            }
        }

        [Fact]
        public void TimeoutsAreStoredShownAndRangeChecked()
        {
            // -bkt is in minutes and -prt is in seconds, as the printed text shows.
            Assert.Equal(0, Agent.Rmsql(out output, "time", "-bkt", "60", "-prt", "300"));
            Agent.Rmsql(out output, "time");
            Assert.Contains("promote time out is 300 seconds", output);
            Assert.Contains("backup time out is 60 minutes", output);
            // 200 exceeds the 120 upper bound.
            Assert.Equal(1, Agent.Rmsql(out output, "time", "-bkt", "200"));
            Assert.Contains("Backup timeout value should be between 0 - 120", output);
        }

        [Fact]
        public void BpstartMarksABackupThatBkupstatusLists()
        {
            Assert.Equal(0, Agent.Rmsql(out output, "bpstart", "-s", Agent.Host, "-d", "pay", "-t", "202611301200"));
            // The backup key nests the host, then the upper-cased instance and database joined by
            // @@, then the timestamp. So "pay" is stored as PAY.
            Assert.Contains("status\"\ntype=\"string\">Started", Agent.Stored(@"SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP\" + Agent.Host + @"\(LOCAL)@@PAY\202611301200\Status"));
            Agent.Rmsql(out output, "bkupstatus");
            // The output is lower-cased before the check, because the listing comes from
            // upper-cased key names.
            Assert.Contains("->(local)->pay->202611301200", output.ToLower());
        }

        [Fact]
        public void JobLockIsTakenDroppedAndCleaned()
        {
            // Gets a .NET remoting proxy to the agent's SQLObject on the test port.
            SQLObject agent = (SQLObject)System.Activator.GetObject(typeof(SQLObject), "tcp://localhost:" + Agent.Port + "/SQLObject");
            // start records the request in the REQUEST key, and jobclean removes that key.
            agent.start("create -s " + Agent.Host);
            Assert.Contains("request_arguments", Agent.Stored(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST"));
            Assert.Equal(0, Agent.Rmsql(out output, "jobclean", "-s", Agent.Host));
            Assert.Null(Agent.Stored(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST"));
            agent.close();
            // The test expects a second start on this proxy to report a false status.
            agent.start("create -s " + Agent.Host);
            Assert.False(agent.status);
            agent.close();
            // A repeated close still leaves no REQUEST key behind.
            agent.close();
            Assert.Null(Agent.Stored(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST"));
        }

        [Fact]
        public void RccleanSettlesTheRemoteCopyKey()
        {
            string key = @"SOFTWARE\ZENTETRA\VCDBA_SQL\RC\" + Agent.Host + @"_(LOCAL)_SALES\202612011200";
            Registry.LocalMachine.CreateSubKey(key).Close();
            // With -rccode 1 the key stays and its value contains Failed. Without -rccode the key
            // is deleted. Once the key is gone, both forms return 1.
            Assert.Equal(0, Agent.Rmsql(out output, "rcclean", "-s", Agent.Host, "-d", "sales", "-t", "202612011200", "-rccode", "1"));
            Assert.Contains("Failed", Agent.Stored(key));
            Assert.Equal(0, Agent.Rmsql(out output, "rcclean", "-s", Agent.Host, "-d", "sales", "-t", "202612011200"));
            Assert.Null(Agent.Stored(key));
            Assert.Equal(1, Agent.Rmsql(out output, "rcclean", "-s", Agent.Host, "-d", "sales", "-t", "202612011200"));
            Assert.Equal(1, Agent.Rmsql(out output, "rcclean", "-s", Agent.Host, "-d", "sales", "-t", "202612011200", "-rccode", "1"));
        }

        [Fact]
        public void DisplayShowsTheCopiesTableAndOneCopy()
        {
            Agent.WriteRepository(string.Format(Repository, Agent.Host));
            Assert.Equal(0, Agent.Rmsql(out output, "display", "-s", Agent.Host, "-d", "sales"));
            // \s+ allows for column padding. The row shows the timestamp, host, (local), sales and
            // then the exposure host.
            Assert.Matches(@"202612011200\s+" + Agent.Host + @"\s+\(local\)\s+sales\s+" + Agent.Host, output);
            Assert.Contains("There are 2 virtual copies found", output);
            // Asking by timestamp alone, without -d, lists the 202612011200 copies of both sales
            // and hr.
            Agent.Rmsql(out output, "display", "-s", Agent.Host, "-t", "202612011200");
            Assert.Contains("- Snapshot: salesvv_ro", output);
            Assert.Contains("- Exposure: " + Agent.Host + " [/mnt/sales]", output);
            Assert.Contains("- Exposure: " + Agent.Host + " [/mnt/hr]", output);
        }

        [Fact]
        public void UnmountFindsTheMountAndStopsAtTheLicence()
        {
            Agent.WriteRepository(string.Format(Repository, Agent.Host));
            // 202612021200 has no Exposure, so it is rejected as not mounted.
            Assert.Equal(1, Agent.Rmsql(out output, "unmount", "-s", Agent.Host, "-t", "202612021200"));
            Assert.Contains("is not mounted", output);
            // The mounted copy passes the mount check and then stops at the licence check with
            // exit code 1.
            Assert.Equal(1, Agent.Rmsql(out output, "unmount", "-s", Agent.Host, "-t", "202612011200"));
            Assert.Contains("Recovery Manager license Checking...FAILED!!", output);
        }
    }
}
