/*
 * Prints the command-line help screens for the tool's commands and runs the environment checks
 * that must pass before a job starts. Each help printer switches the console to white on black,
 * writes fixed text, then leaves the foreground gray; they share no state beyond the console
 * colours. PreRunCheck runs its checks in a fixed order and stops at the first failure: an agent
 * probe through an external process, a license check, a comparison of the local and remote port
 * settings, a pending-request registry key on a remote target, and optionally a SQL permission
 * check through SMO. The policy readers load per-server XML files from a data folder set in the
 * registry, and the header builders assemble detached elements for an output XML document.
 */
using System;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Xml;
using System.Text.RegularExpressions; // for Regex searching.
using Microsoft.Win32;
using vcdbaPSlib;

// This class  contains Resources that used for RM-SQL CLI 
namespace BSagent
{
    internal partial class BSagent
    {

        /// <summary>
        /// Writes the help text for the display command. Like every printer here, it sets white on
        /// black before writing and gray on black afterwards, so the console ends in gray whatever
        /// colours it had before.
        /// </summary>
        public static void PrintDisplayUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nUsage:\n");
            // Only -s is required; every bracketed option can be left out, and the instance
            // defaults as the text below explains.
            Console.WriteLine("      RMSql display -s <SQL Server> [-i <SQL instance>] [-d <database>] [-t <timestamp>] [-rc <target server>]\n");
            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -s SQL Server       SQL server for which database belongs.\n");
            Console.WriteLine("      -i SQL instance     SQL instance for which database belongs.\n");
            Console.WriteLine("                          Optional: Use MSSQLSERVER as default if not specified\n");
            Console.WriteLine("      -d database         Optional: The database of the virtual copy record.\n");
            Console.WriteLine("      -t timestamp        Optional: The detail information of individual virtual copy existed on local InServ.\n");
            Console.WriteLine("                          Display individual virtual copy from secondary site is not supported.\n");
            Console.WriteLine("      -rc target server   For the Remote Copy Service, a server located at the secondary site\n");
            Console.WriteLine("                          with Recovery Manager SQL installed must be provided. \n");
            Console.WriteLine("\nExample:\n");
            Console.WriteLine("      The following command will display the virtual copies of server1 \n");
            Console.WriteLine("              RMSql display -s server1 \n");
            Console.WriteLine("\n      Use quotes (\"\") where spaces are included.\n");

            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;

        }

        /// <summary>
        /// Help for the port and portconfig commands, which take the same options; both lines are
        /// printed so either spelling is documented.
        /// </summary>
        public static void PrintPortUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nUsage:\n");
            Console.WriteLine("      RMSql.exe portconfig [<-n no>] [<-s Server>]\n");
            Console.WriteLine("      RMSql.exe port       [<-n no>] [<-s Server>]\n");
            Console.WriteLine("\nNote:\n");
            Console.WriteLine("      For RM version 3.0, we support both portconfig and port commands.");
            Console.WriteLine("      But starting with the next release, port command will no longer be available.");
            Console.WriteLine("      portconfig command, nevertheless, will be continuously supported.\n");

            Console.WriteLine("\nOptions:");

            // The 9932 shown as the default is also the value checkport falls back to when the
            // PortNo setting or its key is absent.
            Console.WriteLine("      -n no      port number (default is 9932) \n");
            Console.WriteLine("      -s Server  SQL server\n");
            Console.WriteLine("\n");

            Console.WriteLine("\nExample:\n");
            Console.WriteLine("      The following command will query the port number that is using now \n\n");
            Console.WriteLine("      RMSql portconfig \n\n");
            Console.WriteLine("      The following command will change the local port to 9999 \n\n");
            Console.WriteLine("      RMSql portconfig -n 9999\n\n");
            Console.WriteLine("      The following command will change the server SQLserver port to 9999 \n\n");
            Console.WriteLine("      RMSql portconfig -n 9999 -s SQLserver\n");
            Console.WriteLine("\n");

            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Help for the protocol command; with no -pt it queries the current protocol, and with -s
        /// it targets a remote server instead of the local one.
        /// </summary>
        public static void PrintProtocolUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nUsage:\n");
            Console.WriteLine("      RMSql.exe protocol [<-pt protocol>] [<-s Server>]\n");

            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -pt protocol  protocol (default is tcp) \n");
            Console.WriteLine("      -s Server  SQL server\n");

            Console.WriteLine("\n");

            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following command will query the protocolthat is using now \n\n");
            Console.WriteLine("      RMSql protocol \n\n");
            Console.WriteLine("      The following command will change the locol protocol to http \n\n");
            Console.WriteLine("      RMSql protocol -pt http\n\n");
            Console.WriteLine("      The following command will change the server SQLserver protocol to http \n\n");
            Console.WriteLine("      RMSql protocol -pt http -s SQLserver\n");
            Console.WriteLine("\n");

            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Help for timeconfig and its alias time. The two settings use different units: promote
        /// time is in seconds and backup time in minutes.
        /// </summary>
        public static void PrintTimeUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nUsage:\n");
            Console.WriteLine("      RMSql.exe timeconfig [<-prt promotetime>] [<-bkt backuptime]\n");
            Console.WriteLine("      RMSql.exe time       [<-prt promotetime>] [<-bkt backuptime]\n");
            Console.WriteLine("\nNote:\n");
            Console.WriteLine("      For RM version 3.0, we support both timeconfig and time commands.");
            Console.WriteLine("      But starting with the next release, time command will no longer be available.");
            Console.WriteLine("      timeconfig command, nevertheless, will be continuously supported.\n");
            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -prt promotetime  Promote Time to query the status (default is 30 seconds) \n");
            Console.WriteLine("      -bkt backuptime   Backup Time to query the status (default is 5 mins) \n");
            Console.WriteLine("\n");

            Console.WriteLine("\nExample:\n");
            Console.WriteLine("      The following command will query the time value for each setting \n");
            Console.WriteLine("      RMSql timeconfig \n");
            // Worked example in the help text: -prt 50 raises the promote time from its 30-second
            // default to 50 seconds, while -bkt 7 raises the backup time from 5 to 7 minutes.
            Console.WriteLine("      The following command will change the promote time from 30 to 50 seconds \n");
            Console.WriteLine("      RMSql timeconfig -prt 50\n");
            Console.WriteLine("      The following command will change the backup time from 5 to 7 minutes \n");
            Console.WriteLine("      RMSql timeconfig -bkt 7\n");
            Console.WriteLine("\n");

            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Help for the xml command; -s is required, and when -i is left out the instance is
        /// MSSQLSERVER.
        /// </summary>
        public static void PrintXmlUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nUsage:\n");
            Console.WriteLine("      RMSql.exe xml -s <Server> [-i <instance>]\n");

            Console.WriteLine("\nOptions:");

            Console.WriteLine("      -s Server  SQL server\n");
            Console.WriteLine("      -i isntance name (default is MSSQLSERVER) \n");
            Console.WriteLine("\n");

            Console.WriteLine("\nExample:");
            Console.WriteLine("      The following register the SQL serverA with Default instance \n\n");
            Console.WriteLine("      RMSql xml -s SQLserverA\n\n");
            Console.WriteLine("      The following register the SQL serverA with instanceB \n\n");
            Console.WriteLine("      RMSql xml -s SQLserverA -i instanceB\n");
            Console.WriteLine("\n");



            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Help for the report command. It has no access modifier, so unlike the other printers it
        /// is private to the class.
        /// </summary>
        static void PrintReportUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            // A verbatim string is used, so the doubled quotes print as single quote characters.
            // For example, """" shows as "" and ""c:\My Daily Report"" shows as "c:\My Daily
            // Report" on screen.
            Console.WriteLine(@"
USAGE:
      RMSql report -s <WindowsHost> -output <OutputDirectory>

Options:
      -s     WindowHost      Specify a Recovery Manager installed Windows host to run RMREPORT utility.
      -output OutputFolder   The full path folder to receive the generated report. 



Example:
      The following command will collect remote information related to RM activities.

              RMSql report -s reporthost.example -output c:\MyReport

      Use quotes ("""") for names that include spaces.

Example:
              RMSql report -s reporthost.example -output ""c:\My Daily Report""



");
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// General help listing the command names. It points the user to "command ?" for the
        /// per-command screens printed by the methods above.
        /// </summary>
        public static void PrintUsage()
        {
            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nUsage:\n");
            Console.WriteLine("      RMSql.exe <command> [options] <arguments>\n");
            Console.WriteLine("\nCommand is one of the following:\n");
            Console.WriteLine("      analyze");
            Console.WriteLine("      backup");
            Console.WriteLine("      create");
            Console.WriteLine("      deletebackup");
            Console.WriteLine("      display");
            Console.WriteLine("      listbackup");
            Console.WriteLine("      mount");
            Console.WriteLine("      policy");
            Console.WriteLine("      port");
            Console.WriteLine("      portconfig");
            Console.WriteLine("      protocol");
            Console.WriteLine("      remove");
            Console.WriteLine("      report");
            Console.WriteLine("      repository");
            Console.WriteLine("      restore");
            Console.WriteLine("      time");
            Console.WriteLine("      timeconfig");
            Console.WriteLine("      unmount");
            Console.WriteLine("\n");

            Console.WriteLine("\nOptions:");

            Console.WriteLine("      Specific for each command");
            Console.WriteLine("\n");

            Console.WriteLine("\narguments:");
            Console.WriteLine("      Specific for each command");
            Console.WriteLine("\n");
            Console.WriteLine("To see usage for each command:");
            Console.WriteLine("      RMSql command ?");
            Console.WriteLine("\n");

            Console.BackgroundColor = ConsoleColor.Black;

            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Returns true only when every enabled check passes. Each failure writes its own message
        /// to the log and returns false at once, so later checks do not run. postbackup skips the
        /// running-job check, and securitycheck turns the SQL permission check on.
        /// </summary>
        public static Boolean PreRunCheck(LocalObject LocalObj, string passcode, string options, string targetserver, string log, Boolean postbackup, string virtualserver, string instance, string database, Boolean securitycheck)
        {
            Logger.Write(log, "<<PreRunCheck>>", 0);

            Logger.Write(log, "\nPerform environment checking. Please wait...\n\n",1);

            Logger.Write(log, "Agent Running Checking...", 0);

            // The logged command line leaves out passcode. Only the argument string built next,
            // which is passed to the process, includes it.
            Logger.Write(log, options + " check -s \"" + targetserver + "\" -S RMSQLAgent",0);

            // The target is wrapped in quotes so a host name with spaces stays one argument. With
            // options "opt" and target "host A", the process gets the passcode, a space, then opt
            // check -s "host A" -S RMSQLAgent.
            string cmdline = passcode + " " + options + " check -s \"" + targetserver + "\" -S RMSQLAgent";
            exec("vcdba_sqlcli.exe", cmdline, log);
            // exitcode is read right after exec returns. Any nonzero value is treated as the
            // listening agent not running on the target.
            if (exitcode != 0)
            {
                Logger.Write(log, "Agent Running Checking...FAILED!!\n",1);
                Logger.Write(log, "The listening agent is not running at " + targetserver, 4);
                return false;
            }

            Logger.Write(log, "PASSED!!\n",0);

            // This fixed license name is passed to checklicense together with LocalObj. A false
            // result ends the pre-run check.
            string licensename = "Recovery Manager for SQL";

            Logger.Write(log, "Recovery Manager license Checking...", 0);

            if (!checklicense(LocalObj, licensename, log))
            {
                Logger.Write(log, "Recovery Manager license Checking...FAILED!!\n",1);
                Logger.Write(log, "Couldn't determine the license requirement for Recovery Manager SQL from ZENTETRA InServ Storage.\n", 4);
                return false;
            }

            Logger.Write(log, "PASSED!!\n",0);

            Logger.Write(log, "Ports Checking...", 0);

            // checkport compares this machine's port setting with the target's. Any difference
            // fails, even if both agents are running.
            if (!checkport(targetserver, log))
            {
                Logger.Write(log, "Ports Checking...FAILED!!\n",1);
                Logger.Write(log, "The local port and remote port are not the same ",4);
                return false;
            }

            Logger.Write(log, "PASSED!!\n",0);

            Logger.Write(log, "Job Running Checking...", 0);

            // The running-job check applies only when the target is not this machine and the run
            // is not a post-backup. The name compare ignores case, so "SERVER1" against a local
            // host name of "server1" counts as local and the check is skipped. PASSED is still
            // logged after this block when the check was skipped.
            if (string.Compare(targetserver, System.Net.Dns.GetHostName(), true) != 0 && !postbackup)
            {
                RegistryKey key;

                key = OpenHostBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, targetserver);

                // Only the existence of the REQUEST subkey on the target's registry is tested. Its
                // presence is taken to mean another job is already in progress there.
                if (key.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\REQUEST") != null)
                {
                    Logger.Write(log, "Job Running Checking...FAILED!!\n",1);
                    Logger.Write(log, "Another RM job(s) is currently running at " + targetserver, 4);
                    return false;
                }
            }

            Logger.Write(log, "PASSED!!\n",0);

            if (securitycheck)
            {
                Logger.Write(log, "SQL Server Security Checking...", 0);
                // The current Windows identity is fetched here only so its name can appear in the
                // failure message.
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                string virtualhostname = virtualserver;
                // Empty user and password leave the connection on Windows authentication, so this
                // tests the rights of the account running the process.
                if (!SMOSqlAccessCheck(log, virtualserver, instance, database, "", ""))
                {
                    Logger.Write(log, "SQL Server Security Checking...FAILED!!\n", 1);
                    Logger.Write(log, wi.Name + " currently don't have right to access:" + virtualhostname + "\n", 4);
                    Logger.Write(log, "\nUnable to access instance '" + instance + "' under server '" + virtualserver + "'\n", 4);
                    Logger.Write(log, "Please double check your input parameters, as well as your administrative privilege\n", 4);
                    return false;
                }

                Logger.Write(log, "PASSED!!\n",0);
            }
            
            return true;

        }


        /// <summary>
        /// Returns true only when the local and remote PortNo settings are equal as strings.
        /// PreRunCheck passes its targetserver as virtualserver.
        /// </summary>
        public static Boolean checkport(string virtualserver, string log)
        {
            Logger.Write(log, "<<checkport>>", 0);
            Logger.Write(log, "Checking Ports ", 0);
            string portno;
            string remoteportno;
            RegistryKey key;
            RegistryKey remotekey;
            // If the local key or its PortNo value is missing, 9932 is used. Values are compared
            // as text, so a local value of 9932 and a remote value of 09932 would not match.
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
            if (key == null)
                portno = "9932";
            else
                portno = key.GetValue("PortNo", "9932").ToString();
            if (key != null)
                key.Close();
            Logger.Write(log, "Local Ports founded..", 0);
            // The remote base key comes from OpenHostBaseKey for the given server. The PROTOCOL
            // subkey is then opened from it, and the same 9932 fallback applies when the subkey or
            // value is missing.
            remotekey = OpenHostBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, virtualserver);
            remotekey = remotekey.OpenSubKey(@"SOFTWARE\ZENTETRA\VCDBA_SQL\PROTOCOL");
            if(remotekey==null)
                remoteportno = "9932";
            else
                remoteportno = remotekey.GetValue("PortNo", "9932").ToString();

            if (remotekey != null)
                remotekey.Close();
            Logger.Write(log, "Remote Ports founded..", 0);
            // Example: no local key gives "9932", and a remote PortNo of 9999 gives "9999", so the
            // check returns false.
            if (portno.Equals(remoteportno))
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Reads the policy number and retain flag for a server and instance, and returns retain as
        /// text while writing the number through the ref parameter. For server "db1" and instance
        /// "inst", the path is DataFilePath + "DB1\DB1_INST_Policy.xml". Names are upper-cased, and
        /// DataFilePath must end in a backslash for the join to work.
        /// </summary>
        private static string QueryPolicyNo(ref int policyno, string server, string instance, string log)
        {
            Logger.Write(log, "<<QueryPolicyNo>>", 0);
            // When the DataFilePath value is missing, the built-in folder passed as the default is
            // used.
            string DataFilePath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "DataFilePath", (@"C:\Program Files\ZENTETRA\VCDBA\SQL\Data\"));
            string XMLfilename = server.ToUpper() + "_" + instance.ToUpper() + "_Policy.xml";
            XMLfilename = DataFilePath + server.ToUpper() + "\\" + XMLfilename;
            Logger.Write(log, "Reading from :" + XMLfilename, 0);
            string retain;
            retain = "";

            if (File.Exists(XMLfilename))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(XMLfilename);
                XmlNode xmlNode;
                // Fields are read by position, not by element name. The first child of
                // CVcdbaPolicyData holds the policy number and its next sibling holds the retain
                // text, so the element order in the file matters. int.Parse throws if the first
                // value is not a whole number.
                xmlNode = xmlDoc.SelectSingleNode("//CVcdbaPolicyData");
                Logger.Write(log, "\nFind : " + xmlNode.Name, 0);
                xmlNode = xmlNode.FirstChild;
                Logger.Write(log, "\nFind : " + xmlNode.Name, 0);
                policyno = int.Parse(xmlNode.FirstChild.Value);
                xmlNode = xmlNode.NextSibling;
                Logger.Write(log, "\nFind : " + xmlNode.Name, 0);
                retain = xmlNode.FirstChild.Value;
                Logger.Write(log, "\nFind Policy no : " + policyno + " retain : " + retain, 0);
            }
            else
            {
                // With no policy file, the defaults are policy 10 with retain "false".
                policyno = 10;
                retain = "false";

            }

            return retain;

        }

        /// <summary>
        /// Same lookup and positional parsing as QueryPolicyNo, but it reads the file ending in
        /// _Policy.INST.xml. It also logs when it falls back to policy 10.
        /// </summary>
        private static string QueryPolicyNo_INST(ref int policyno, string server, string instance, string log)
        {
            Logger.Write(log, "<<QueryPolicyNo_INST>>", 0);
            string DataFilePath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZENTETRA\VCDBA_SQL", "DataFilePath", (@"C:\Program Files\ZENTETRA\VCDBA\SQL\Data\"));
            string XMLfilename = server.ToUpper() + "_" + instance.ToUpper() + "_Policy.INST.xml";
            XMLfilename = DataFilePath + server.ToUpper() + "\\" + XMLfilename;
            Logger.Write(log, "Reading from :" + XMLfilename, 0);
            string retain;
            retain = "";

            if (File.Exists(XMLfilename))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(XMLfilename);
                XmlNode xmlNode;
                xmlNode = xmlDoc.SelectSingleNode("//CVcdbaPolicyData");
                Logger.Write(log, "\nFind : " + xmlNode.Name, 0);
                xmlNode = xmlNode.FirstChild;
                Logger.Write(log, "\nFind : " + xmlNode.Name, 0);
                policyno = int.Parse(xmlNode.FirstChild.Value);
                xmlNode = xmlNode.NextSibling;
                Logger.Write(log, "\nFind : " + xmlNode.Name, 0);
                retain = xmlNode.FirstChild.Value;
                Logger.Write(log, "\nFind Policy no : " + policyno + " retain : " + retain, 0);
            }
            else
            {
                Logger.Write(log, "\nNo policy xml file...use default policy number 10\n", 0);
                policyno = 10;
                retain = "false";

            }

            return retain;

        }

        //create a info node
        private static XmlElement CreateInfoNode(string log, XmlDocument SQLXML, string NodeName, string NodeValue)
        {
            // Builds <NodeName>NodeValue</NodeName> as one element with a single text child. The
            // element is created by SQLXML but not attached; the caller must append it.
            XmlText InfoText = SQLXML.CreateTextNode(NodeValue);
            XmlElement InfoNode = SQLXML.CreateElement(NodeName);
            InfoNode.AppendChild(InfoText);
            return InfoNode;
        }

        //Create standard output file header
        private static XmlElement CreateOutputFileHeader(string log, XmlDocument SQLXML, string Version, string HostName, string UserName, string DateTime)
        {
            // Builds the header element with children in this fixed order: Version,
            // GeneratedOnHost, GeneratedByUser, GeneratedOn, UpdatedOn. An empty HostName becomes
            // the DNS host name, an empty UserName becomes the current user's SID text from
            // UserSid, and an empty DateTime becomes the current time. A null argument would throw
            // on Equals.
            XmlElement OutputFileHeaderNode = SQLXML.CreateElement("OutputFileHeader");
            //create Version info
            OutputFileHeaderNode.AppendChild(CreateInfoNode(log, SQLXML, "Version", Version));

            //create GeneratedOnHost
            OutputFileHeaderNode.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOnHost", HostName.Equals("") ? Dns.GetHostName() : HostName));

            //create GeneratedByUser
            OutputFileHeaderNode.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedByUser", UserName.Equals("") ? UserSid(WindowsIdentity.GetCurrent()).ToString() : UserName));

            //create GeneratedOn
            OutputFileHeaderNode.AppendChild(CreateInfoNode(log, SQLXML, "GeneratedOn", DateTime.Equals("") ? System.DateTime.Now.ToString() : DateTime));

            //create Update time
            OutputFileHeaderNode.AppendChild(CreateInfoNode(log, SQLXML, "UpdatedOn", DateTime.Equals("") ? System.DateTime.Now.ToString() : DateTime));

            // The header is returned detached. The caller decides where it goes in the document.
            return OutputFileHeaderNode;

        }

        /// <summary>
        /// Returns true when the login can reach the instance and is either a sysadmin or, when a
        /// database is named, that database's owner. All failures, including connection errors, are
        /// logged and return false rather than throwing.
        /// </summary>
        private static Boolean SMOSqlAccessCheck(string log, string virtualserver, string instance, string database, string uid, string pwd)
        {
            Logger.Write(log, "<<SMOSqlAccessCheck function called>>", 0);
            string destserver;
            // Only the literal "(local)" means connecting to the server name alone. Any other
            // value is appended, so "srv" with "INST1" becomes "srv\INST1".
            if (!instance.Equals("(local)"))
                destserver = virtualserver + "\\" + instance;
            else
                destserver = virtualserver;
            //check if OS authentication to the SQL destination

            Microsoft.SqlServer.Management.Common.ServerConnection conn = new Microsoft.SqlServer.Management.Common.ServerConnection(destserver);
            // A non-empty uid switches the connection to SQL Server login with the given password.
            // An empty uid keeps Windows authentication.
            if (!uid.Equals(""))
            {
                conn.LoginSecure = false;
                conn.Login = uid;
                conn.Password = pwd;
            }

            // The first property read on SQLserver contacts the server, so connection and login
            // failures are raised inside this try and handled by the catches below.
            try
            {


                // Use SMO to query the server
                Microsoft.SqlServer.Management.Smo.Server SQLserver = new Microsoft.SqlServer.Management.Smo.Server(conn);
                

                Logger.Write(log, "Version string: " + SQLserver.Information.VersionString, 0);
                string sVerString = SQLserver.Information.Product + " " + SQLserver.Information.Edition + " " +
                                    SQLserver.Information.ProductLevel + " (" + SQLserver.Information.VersionString + ")";
                Logger.Write(log, "Instance name: " + SQLserver.InstanceName + "\n", 0);
                Logger.Write(log, "\nIs cluster: " + SQLserver.Information.IsClustered.ToString(), 0);
                Logger.Write(log, "\nProduct name: " + SQLserver.Information.Product, 0);
                Logger.Write(log, "\nEdition name: " + SQLserver.Information.Edition, 0);
                Logger.Write(log, "\nProduct level: " + SQLserver.Information.ProductLevel, 0);
                Logger.Write(log, "\nState: " + SQLserver.Information.State.ToString(), 0);
                Logger.Write(log, "\nVersion: " + SQLserver.Information.Version, 0);

                // Only a non-empty InstanceName is logged a second time.
                if(!SQLserver.InstanceName.Equals(""))
                {
                    Logger.Write(log, "\nInstance : "+ SQLserver.InstanceName,0);
                }

                // Verify if it login user is an SA

                Boolean IsSA = Convert.ToBoolean(SQLserver.ConnectionContext.ExecuteScalar("IF (IS_SRVROLEMEMBER ('sysadmin') = 1 ) BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END"));
                                  
                // IsSA comes from the server-role query returning 1 or 0. A sysadmin passes
                // whatever database was given. Otherwise a database must be named, must exist and
                // must be owned by the login; with no database, an instance-level operation is
                // refused.
                if (!IsSA)
                {
                    //if database is specified, see if login user is the owner
                    if (!database.Equals(""))
                    {
                        // The Databases indexer gives null for an unknown name, which the else
                        // branch reports as an unidentified database.
                        Microsoft.SqlServer.Management.Smo.Database db = SQLserver.Databases[database];
                        if (db != null)
                        {
                            if (!db.IsDbOwner)
                            {
                                Logger.Write(log, "\nError: User has to be a member of sysadmin role or the owner of the database to perform this operation.", 1);
                                return false;
                            }
                        }
                        else
                        {
                            Logger.Write(log, "\nError: Unable to identify the database '" + database + "' in the targeted SQL server.", 1);
                            return false;
                        }
                    }
                    else
                    {
                        Logger.Write(log, "\nError: User has to be a member of the sysadmin role to perform instance level operation.", 1);
                        return false;
                    }
                }

                return true;

            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException smoexception)
            {
                // SMO errors are logged with an "SMO:" prefix. The advice that follows depends on
                // whether a database was named: sysadmin only for instance-level work, or sysadmin
                // or owner for a database.
                Logger.Write(log, "SMO:" + smoexception.Message, 1);
                if (database.Equals(""))
                {
                    Logger.Write(log, "\nError: Make sure you have login permission to the SQL server and you are a member of sysadmin role to perform this operation.", 1);
                }
                else
                {
                    Logger.Write(log, "\nError: Make sure you have login permission to the SQL server and you are a member of sysadmin role or the owner of the database to perform this operation.", 1);
                }

                return false;
            }
            catch (System.Exception e)
            {
                // Any other exception gets the same database-dependent advice, without the prefix.
                Logger.Write(log, e.Message, 1);
                if (database.Equals(""))
                {
                    Logger.Write(log, "\nError: Make sure you have login permission to the SQL server and you are a member of sysadmin role to perform this operation.", 1);
                }
                else
                {
                    Logger.Write(log, "\nError: Make sure you have login permission to the SQL server and you are a member of sysadmin role or the owner of the database to perform this operation.", 1);
                }

                return false;
            }
        }


    }



}
