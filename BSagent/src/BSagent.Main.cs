/*
 * Runs the command-line front end for snapshot-based SQL Server copy, mount, restore and backup
 * jobs. It requires Administrators or Power Users membership, derives a numeric passcode from an
 * MD5 hash, reads its paths and version from the VCDBA_SQL registry key, and parses the arguments
 * into flags plus an args_full string that starts with the passcode. After checking the server,
 * instance and database, and after handling the registry-only commands (jobclean, rcclean, time,
 * port, protocol, bkupstatus), it builds tcp or http URLs from the PROTOCOL key. It then registers
 * .NET Remoting client types, so that LocalObject and SQLObject become proxies to the agents on
 * this host and on the target host. One operation branch then runs, picked by a fixed order of
 * flag tests; most branches pass rebuilt command strings to vcdba_sqlcli through exec or
 * Obj.Execute, and some start rmsql again, here or on another host, so that create bp, remoterun,
 * rcclean, bpstart and postbackup form chains across runs.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using VcdbaUtils;
using System.Security.Principal;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using RcUtilWrap;
using vcdbaPSlib;


namespace BSagent{
  partial class BSagent{

/// <summary>
/// The returned value is the process exit code. Every early exit during parsing and validation
/// returns 1. Later branches may return the code that vcdba_sqlcli reported through exitcode or
/// Obj.getexit(), so callers see that tool's own failure codes. The report branch uses -1 for its
/// own errors.
/// </summary>
static int Main(string[] args)
{
    // Everything, including the no-argument banner, runs inside this try. Exceptions from remoting
    // proxies, registry calls and parsing that no inner handler takes therefore all reach the
    // final handler.
    try{
        /// Check whether we have administrative rights on Windows
        AppDomain myDomain = Thread.GetDomain();
        // Sets the principal policy of the current application domain to Windows principals. The
        // role test below does not rely on it, because it builds its own WindowsPrincipal from
        // WindowsIdentity.GetCurrent().
        myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal); 
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);

        // Membership in either Administrators or Power Users passes. Only a user in neither group
        // is stopped here, with exit 1, before any registry, file or network access.
        if (!principal.IsInRole (WindowsBuiltInRole.Administrator) && 
            !principal.IsInRole (WindowsBuiltInRole.PowerUser)){
            System.Console.WriteLine ("You need Administrative privileges to run this application.");
            return 1;
        }
    
        // noargs is the raw argument count. Zero arguments skip straight to the banner and usage
        // text. Later, the mount, unmount, remove/clean, restore and backup branches treat fewer
        // than 3 arguments as a help request; for example, `backup -r` (2 arguments) prints the
        // vcdba_sqlcli help instead of backing up.
        int noargs = args.GetLength(0);       
        string Master = "MASTER_SECRET_PLACEHOLDER";
        MD5 md5 = new MD5CryptoServiceProvider();    
        byte[] hash;
        // The wrapper is built with 0 and two empty strings. ReloadRCGroupInformation runs once
        // here, before parsing, so every later RC group lookup made through rcwrapper in the
        // create -rc and remoterun branches follows that reload.
        RcUtilWrap.RcUtilWrapper rcwrapper = new RcUtilWrap.RcUtilWrapper(0,"","");

        rcwrapper.ReloadRCGroupInformation();
        
        // Shared by the remoterun branch, which runs its showvv, creategroupsv and removevv
        // commands through ExecCmd2, and by the localcleanup calls that follow a failed mount.
        VcdbaUtilsWrapper vcdbaUtilsWrapper = new VcdbaUtilsWrapper();

        UTF8Encoding encoding = new UTF8Encoding(); 
        // MD5 always yields 16 bytes, and the input is the UTF-8 encoding of the constant Master.
        // The passcode is therefore identical on every run, so a child run of this program started
        // with new arguments builds the same prefix by itself.
        hash = md5.ComputeHash(encoding.GetBytes(Master));
        string passcode="";
        // Each byte is appended in decimal, with no padding or separator, so the passcode is 16 to
        // 48 digits long; for example, bytes 7, 200 and 0 add "72000". The result is the first
        // token of args_full and of the command strings built for vcdba_sqlcli below. The logging
        // calls replace it with XXXX.
        for(int walk =0;walk < hash.Length;walk++){
            passcode += hash[walk].ToString();
        }

        // All work happens only when there is at least one argument. With none, control goes to
        // the banner and usage text at the end, and the run returns 0.
        if (noargs >= 1){
            // This is only the file-name suffix. Full repository paths are built as data path +
            // server + "\" + server + "_" + this name; for example, data path "D:\RM\Data\" and
            // server "HOSTA" give "D:\RM\Data\HOSTA\HOSTA_RCSQLServerRepository.xml".
            string repositoryFileName = "RCSQLServerRepository.xml";

            string sqlservername = "";
            string vcdbatimestamp = "";
            string database = "";
            string instance = "";
            // Default agent port. The PortNo value of the PROTOCOL registry key replaces it before
            // the remoting URLs are built. The protocol command writes it into a new PROTOCOL key
            // when none exists yet.
            string portno = "9932"; //default no is 9932
            string databasenumber = "";
            string inservernumber = "";
            bool retain = false;
            string NBUbrm_server = "";
            string NBUschedule = "";
            string NBUpolicy = "";
            string backuphost = "";
            string mountpoint = "";
            string utility = "";
            string mountservername = "";
            string replicahostname = "";
            string foundinstance = "";
            string founddatabase = "";
            string wait_timeout = "";
            string username = "";
            string password = "";
            string rc_group_code="";
            string rmdebug = "";
            string objectUrl = "";
            string agentUrl = "";
            // Each flag is set by one keyword in the parse loop, and several can be set at once.
            // The dispatch further down tests them in a fixed order and most branches return, so a
            // command line containing both create and mount runs only create.
            bool json=false, xml=false, bkstatus=false, create=false, mount=false, remove=false;
            // RunPreJobCheck starts true. The keywords bkupstatus, xml, mount, repository,
            // unmount, remove and remoterun turn it off, and so do some restore and backup
            // conditions later on. Its final value is handed to every PreRunCheck call.
            bool display=false, clean=false, backup=false, RunPreJobCheck=true, remote=false, remoteresp=false;
            bool rcclean=false, rc = false, bpmode=false, POST=false, rw=false, f=false, repo=false;
            bool nonotify=false, local=false, Querying=false, SnapMount=false, listhost=false, jobclean=false;
            bool unmntdb=false, portconfig=false, number_in=false, protocol_in=false;
            bool PPcase = false;
            // restoreerr doubles as the restore-mode marker: the restore keyword sets it to 1234,
            // and every later restore test compares against that value.
            int i, restoreerr = 0;
            int PluginPlatformVersion = 0;
            bool time = false, q=false, Analyze=false, timeout_in=false, rctarget=false;
            bool Report=false, policy=false, manrollforward=false;
            string time_in = "", time_out="";
            string outputdirectory="";
            string rcrulegroup="";
            bool protocol_yes=false;
            // -pt sets this value, but it is used only by the protocol command. Just before the
            // remoting URLs are built, protocol is reset from the PROTOCOL key or to "tcp", so a
            // -pt value never reaches the URLs.
            string protocol="tcp";
            long time_value=0;
            // args_full collects the passcode and the recognised options in input order, usually
            // with option values in double quotes. It is what gets forwarded to vcdba_sqlcli and
            // to SQLObject.start. Some tokens are not added at all: -output, -bkt, -prt, -non,
            // debug, bp, report, time and a bare ?. The options -U, -P, -w and -pt add only their
            // name, not their value.
            string args_full = passcode + " ";
            // Set when SearchNode returns a name that is neither null nor "normal". With this flag
            // set, restore refuses -snap, and an instance filecopy restore requires the SQL
            // service to be down and adds -BypassServiceWork.
            bool div_host_name = false;
            bool bpstart = false;
            bool distributed=false;

            string DataFilePath = "";
            string InstallPath = "";
            string LogFilePath = "";
            string TraceHistory = "";
            string TraceLevel = "";
            string Version = "";
            string Build = "";

            // Opened writable because an empty DataFilePath value is filled in and written back
            // below. Later steps open the TIME, PROTOCOL, REQUEST and BACKUP subkeys under this
            // same key on their own.
            RegistryKey rmkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL", true);

            // When the key is missing, only a message is printed and the run continues with every
            // path empty. The log file then becomes "rmsql.log" relative to the current directory.
            if (rmkey != null) {
                try {
                    DataFilePath = rmkey.GetValue("DataFilePath", "").ToString();
                    InstallPath = rmkey.GetValue("InstallPath", "").ToString();
                    LogFilePath = rmkey.GetValue("LogFilePath", "").ToString();
                    TraceHistory = rmkey.GetValue("TraceHistory", "").ToString();
                    TraceLevel = rmkey.GetValue("TraceLevel", "").ToString();
                    Version = rmkey.GetValue("Version", "").ToString();
                    Build = rmkey.GetValue("Build", "").ToString();
                    // recovery_manager_version is a class member, not a local. It holds Version
                    // and Build joined by a dot and is written into the log banner just below.
                    recovery_manager_version = Version + "." + Build;
                    // An empty DataFilePath is derived by appending "Data\" to InstallPath with no
                    // separator added, so InstallPath must end with a backslash: "C:\RM\" gives
                    // "C:\RM\Data\". The derived value is saved back to the registry, so later
                    // runs read it directly, and the folder is created if it is absent.
                    if (DataFilePath.Equals("")) {
                        DataFilePath = InstallPath + "Data\\";
                        rmkey.SetValue("DataFilePath", DataFilePath);
                        if (!Directory.Exists(DataFilePath)) {
                            Directory.CreateDirectory(DataFilePath);
                        }
                    }
                }catch (Exception e){
                    Console.WriteLine("Missing configuration parameters in the registry");
                    return 1;
                }
            } else {
                Console.WriteLine("Missing registry keys under: SOFTWARE\\ZENTETRA\\VCDBA_SQL. Please check your installation settings.");
            }

            // LogFilePath is joined to the file name with no separator, so it must end with one.
            // The same holds for DataFilePath and InstallPath wherever they are concatenated
            // below.
            string debuglog = LogFilePath + "rmsql.log";
            // Across this method, level 1 is used for result and error text, and level 0 for trace
            // detail such as URLs, paths and exception dumps.
            Logger.Write(debuglog, "\nRMSQL: Recovery Manager for MS SQL Server, Version " + recovery_manager_version +"\nCopyright (C) 2006-2009 ZENTETRA Inc. All rights reserved.\n\n", 1);
            string loggedInput="";
            // Builds a copy of the raw command line for the log in which the value after an exact
            // "-P" is replaced: `-U sa -P pw -s HOSTA` is logged as `-U sa -P XXXX -s HOSTA `. A
            // lower-case "-p" value, the policy, is logged as typed.
            for (int walk = 0; walk < args.GetLength(0); walk++)
            {
                if (walk > 0 && String.Equals(args[walk - 1], "-P")) {
                    loggedInput += "XXXX";
                } else {
                    loggedInput+=args[walk];
                }
                loggedInput += " ";
            }
            Logger.Write(debuglog, "## User original input string: " + loggedInput+"\n", 0);
            // Single pass over the arguments. Options that take a value advance i past it and exit
            // with 1 if the value is missing. Dash options such as -t, -p, -d, -m, -u, -s and -P
            // are matched case-sensitively, so -p/-P, -m/-M, -u/-U and -d/-D are different
            // options. Keywords and a few options (-rc, -q, -snap, -at) are lower-cased before
            // matching. Any other token prints usage and exits with 1.
            for (i = 0; i < args.GetLength(0); i++) 
            {
                // -t takes a virtual copy timestamp that must be exactly 12 characters long and
                // parse as a long: "123456789012" is accepted, "12345" fails the length test, and
                // "12345678901x" fails the parse. The accepted text is kept as a string in
                // vcdbatimestamp; time_value serves only as the parse check here.
                if (String.Equals (args [i], "-t"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -t\n", 1);
                        return 1;            
                    }
                    if (args[i].Length != 12){
                        Logger.Write(debuglog, "Error: Invalid timestamp value specified.\n", 1);
                        return 1;
                    }
                    try {
                        time_value = long.Parse(args[i]);
                    } catch {
                        Logger.Write(debuglog, "Error: Invalid timestamp value specified.\n", 1);
                        return 1;
                    }
                    // Values are quoted in args_full so that names containing spaces stay one
                    // argument when the string is handed to vcdba_sqlcli. The option name itself
                    // is added without quotes.
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    vcdbatimestamp = args[i];
                } else if (String.Equals (args [i], "-p"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -p", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    NBUpolicy = args[i];
                } else if (String.Equals(args[i], "-w")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -w", 1);
                        return 1;            
                    }
                    try {
                        int timeout_temp = int.Parse(args[i]);
                        if (timeout_temp < 120 || 900 < timeout_temp){
                            Logger.Write(debuglog, "\n -w waittime should be within [120 sec - 900 sec]\n", 1);
                            return 1;   
                        }
                    }catch(Exception e) {
                        Logger.Write(debuglog, e.ToString(), 0);
                        Logger.Write(debuglog, "\n -w parameter format incorrect...\n", 1);
                        return 1;   
                    }                   
                    wait_timeout = args[i];
                } else if (String.Equals (args [i], "-U"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -U", 1);
                        return 1;            
                    }
                    username = args[i];
                } else if (String.Equals (args [i], "-P"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -P", 1);
                        return 1;            
                    }
                    password = args[i];
                }else if (String.Equals (args [i], "-rccode"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -rct", 1);
                        return 1;            
                    }
                    rc_group_code = args[i];
                } else if (String.Equals (args [i], "-a"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -a", 1);
                        return 1;            
                    }
                    if (String.Equals(args[i].Substring(args[i].Length-1), "\\")){
                        args[i]=args[i].Substring(0, args[i].Length-1);
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    utility = args[i];
                } else if (String.Equals(args[i], "-M")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -M", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    NBUbrm_server = args[i];
                } else if (String.Equals(args[i], "-u")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -u", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    NBUschedule = args[i];
                } else if (String.Equals(args[i], "-d")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -d", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    database = args[i];
                } else if (String.Equals (args [i], "-m"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -m", 1);
                        return 1;            
                    }
                    if (String.Equals(args[i].Substring(args[i].Length-1), "\\")){
                        args[i]=args[i].Substring(0, args[i].Length-1);
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    mountpoint = args[i];
                } else if (String.Equals(args[i], "-ts")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -ts", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    mountservername = args[i].ToUpper();
                } else if (String.Equals(args[i], "-ps")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -ts", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    replicahostname = args[i].ToUpper();
                } else if (String.Equals(args[i], "-i")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -i", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    instance = args[i];
                } else if (String.Equals(args[i], "-rcvv")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -rcvv", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    rcrulegroup = args[i];
                } else if (String.Equals (args [i], "-s"))
                {
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -s", 1);
                        return 1;            
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    sqlservername = args[i].ToUpper();
                } else if (String.Equals(args[i], "-output")){
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -output", 1);
                        return 1;
                    }
                    outputdirectory = args[i];
                } else if (String.Equals(args[i], "-n")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -n", 1);
                        return 1;
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    databasenumber = args[i];
                    if (IsInt(databasenumber, debuglog)){
                        number_in = true;
                    }else{
                        Logger.Write(debuglog, "Invalid -n format: " + databasenumber + "\n", 1);
                        return 1;
                    }
                } else if (String.Equals(args[i], "-in")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -in", 1);
                        return 1;
                    }
                    args_full+="\"";
                    args_full += args[i];
                    args_full += "\" ";
                    inservernumber = args[i];
                    if (!IsInt(inservernumber, debuglog)){
                        Logger.Write(debuglog, "Invalid -in format: " + inservernumber + "\n", 1);
                        return 1;
                    }
                } else if (String.Equals(args[i], "-pt")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -pt", 1);
                        return 1;
                    }
                    protocol = args[i];
                    protocol_in = true;
                } else if (String.Equals(args[i], "-r")){
                    args_full += args[i];
                    args_full += " ";
                    retain = true;
                } else if (String.Equals(args[i], "-D")){
                    args_full += args[i];
                    args_full += " ";
                    json = true;
                } else if (String.Equals(args[i], "?"))
                {
                    local = true;
                    Querying = true;
                }else if (String.Equals(args[i].ToLower(), "-rc")){
                    args_full += args[i];
                    args_full += " ";
                    rc = true;
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing pararmeters after -rc", 1);
                        return 1;            
                    }
                    backuphost = args[i];
                }else if (String.Equals(args[i].ToLower(), "-tracing")){
                    args_full += "-tracing ";
                }else if (String.Equals(args[i].ToLower(), "-snap")){
                    // -snap selects volume restore. Together with restore and -t but no -M, it
                    // also makes the run a PPcase, which skips the -s checks.
                    SnapMount = true;
                    args_full += "-snap ";
                }else if (String.Equals(args[i], "-ro")){
                    args_full += args[i];
                    args_full += " ";
                }else if (String.Equals(args[i], "-rw")){
                    args_full += args[i];
                    args_full += " ";
                    rw = true;
                }else if (String.Equals(args[i], "-f")){
                    args_full += args[i];
                    args_full += " ";
                    f = true;
                }else if (String.Equals(args[i].ToLower(), "-q")){
                    args_full += "-q ";
                    q = true;
                }else if (String.Equals(args[i].ToLower(), "-sqldmo")){
                    args_full += "-sqldmo ";
                }else if (String.Equals(args[i].ToLower(), "-non"))
                {
                    nonotify = true;
                }else if (String.Equals(args[i].ToLower(), "migrate")){
                    args_full += "migrate ";
                }else if (String.Equals(args[i].ToLower(), "analyze")){
                    args_full += "analyze ";
                    Analyze = true;
                }else if (String.Equals(args[i].ToLower(), "report"))
                {
                    Report = true;
                }else if (String.Equals(args[i].ToLower(), "-manrollforward")){
                    args_full += "-manrollforward ";
                    manrollforward = true;
                }else if(String.Equals(args[i].ToLower(), "-at")){
                    args_full += args[i];
                    args_full += " ";
                    i++;
                    if (i >= args.GetLength(0)){
                        Logger.Write(debuglog, "- Missing parameters after -at\n", 1);
                        return 1;            
                    }
                    args_full+= args[i];
                }else if (String.Equals(args[i].ToLower(), "bkupstatus")){
                    bkstatus = true;
                    RunPreJobCheck = false;
                    args_full += "bkupstatus ";
                }else if (String.Equals(args[i].ToLower(), "xml")){
                    xml = true;
                    RunPreJobCheck = false;
                    args_full += "xml ";
                }else if (String.Equals(args[i].ToLower(), "create")){
                    create = true;                    
                    args_full += "create ";
                }else if (String.Equals(args[i].ToLower(), "mount")){
                    mount = true;
                    args_full += "mount ";
                    RunPreJobCheck = false;
                }else if (String.Equals(args[i].ToLower(), "repository")){
                    repo = true;
                    RunPreJobCheck = false;
                    args_full += "repository ";
                }else if (String.Equals(args[i].ToLower(), "unmount")){
                    unmntdb = true;
                    args_full += "unmount ";
                    RunPreJobCheck = false;
                }else if (String.Equals(args[i].ToLower(), "remove")){
                    remove = true;
                    args_full += "remove ";
                    RunPreJobCheck = false;
                }else if (String.Equals(args[i].ToLower(), "display")){
                    display = true;
                    args_full += "display ";
                }else if (String.Equals(args[i].ToLower(), "clean")){
                    clean = true;
                    args_full += "clean ";
                }else if (String.Equals(args[i].ToLower(), "backup")){
                    backup = true;
                    args_full += "backup ";
                }else if (String.Equals(args[i].ToLower(), "debug")){
                    rmdebug = "debug"; 
                }else if (String.Equals(args[i].ToLower(), "remote")){
                    remote = true;
                    args_full += "remote ";
                }else if (String.Equals(args[i].ToLower(), "remoterun")){
                    remoteresp = true;
                    RunPreJobCheck = false;
                    args_full += "remoterun ";
                }else if (String.Equals(args[i].ToLower(), "rcclean")){
                    rcclean = true;
                    args_full += "rcclean ";
                }else if (String.Equals(args[i].ToLower(), "postbackup")){
                    POST = true;
                    args_full += "postbackup ";
                }else if (String.Equals(args[i].ToLower(), "restore")){
                    restoreerr = 1234;
                    args_full += "restore ";
                }else if (String.Equals(args[i].ToLower(), "policy")){
                    policy = true;
                    args_full += "policy ";
                }else if (String.Equals(args[i].ToLower(), "bp")){
                    bpmode=true;
                }else if (String.Equals(args[i].ToLower(), "update")){
                    args_full += "update ";
                }else if (String.Equals(args[i].ToLower(), "mnt")){
                    args_full += "mnt ";
                }else if (String.Equals(args[i].ToLower(), "unmnt")){
                    args_full += "unmnt ";
                }else if (String.Equals(args[i].ToLower(), "cr")){
                    args_full += "cr ";
                }else if (String.Equals(args[i].ToLower(), "rm")){
                    args_full += "rm ";
                }else if (String.Equals(args[i].ToLower(), "listbackup")){
                    args_full += "listbackup ";
                }else if (String.Equals(args[i].ToLower(), "listhost")){
                    // listhost skips the Remote Copy license check and runs the server enumeration
                    // branch.
                    args_full += "listhost ";
                    listhost = true;
                }else if (String.Equals(args[i].ToLower(), "deletebackup")){
                    args_full += "deletebackup ";
                }else if (String.Equals(args[i].ToLower(), "?"))
                {
                    Querying = true;
                }else if (String.Equals(args[i].ToLower(), "jobclean")){
                    jobclean = true;
                    args_full += "jobclean ";
                }else if (String.Equals(args[i].ToLower(), "portconfig")){
                    portconfig = true;
                    args_full += "portconfig ";
                }else if (String.Equals(args[i].ToLower(), "port")){
                    portconfig = true;
                    args_full += "portconfig ";
                }else if (String.Equals(args[i].ToLower(), "protocol")){
                    protocol_yes = true;
                    args_full += "protocol ";
                }else if (String.Equals(args[i].ToLower(), "bpstart")){
                    bpstart = true;
                    args_full += "bpstart ";
                }else if (String.Equals(args[i].ToLower(), "timeconfig")){
                    time = true;
                }else if (String.Equals(args[i].ToLower(), "time")){
                    time = true;
                }
                else 
                {
                    // -bkt (backup timeout, in minutes) and -prt (promote timeout, in seconds)
                    // only need to pass IsInt here. Their ranges, 0 to 120 and 0 to 720, are
                    // checked in the time branch.
                    if (String.Equals(args[i], "-bkt"))
                    {
                        i++;
                        if (i >= args.GetLength(0)){
                            Logger.Write(debuglog, "- Missing pararmeters after -bkt", 1);
                            return 1;            
                        }
                        time_in = args[i];
                        if (IsInt(time_in,debuglog)){
                            timeout_in = true;
                        }else{
                            Logger.Write(debuglog, "The backup wait time needs to be within the interval of [0 to 120] min. Please re-enter.\n", 1);
                            return 1;						
                        }

                    }else if (String.Equals(args[i], "-prt")){
                        i++;
                        if (i >= args.GetLength(0)){
                            Logger.Write(debuglog, "- Missing pararmeters after -prt", 1);
                            return 1;            
                        }
                        time_out = args[i];
                        if (IsInt(time_out,debuglog)){
                            rctarget = true;
                        }else{
                            Logger.Write(debuglog, "The promote time needs to be within the interval of [0 to 720] sec. Please re-enter.\n", 1);
                            return 1;
                        }
                    }else{
                        Logger.Write(debuglog, "\nYou have entered an invalid parameter. Please check the command usage by using: RMSql command ?\n", 1);
                        Logger.Write(debuglog, "arguments:" + args_full.Replace(passcode, "XXXX") + "\n", 0);
                        PrintUsage();
                        return 1;
                    }
                }
            }
            // The passcode is masked with XXXX every time args_full is logged.
            Logger.Write(debuglog, "arguments:" + args_full.Replace(passcode, "XXXX") + "\n", 0);
            Logger.Write(debuglog, "We don't want to let user sees the passcode\n", 0);
            string hide_arg = string.Copy(args_full);
            hide_arg = string.Copy("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
            Logger.Write(debuglog, "hide_arg :"+hide_arg + "\n", 0);
            //Validate -s with ping/timeout statement here
            bool loc = false;
            // nodefinstance records that -i was omitted. It picks SERVER rather than
            // SERVER\INSTANCE for the SMO connection, and MSSQLSERVER rather than MSSQL$instance
            // as the service name in restore.
            bool nodefinstance=false;

            if (instance.Equals("")){  //default instance is located at (local) - the default instance to SQL DMO
                instance = "(local)";
                nodefinstance=true;       
            }
            // No -s means this host: the name comes from DNS, is upper-cased, and loc is set. loc
            // makes port and protocol work on the local registry, makes xml print usage, and makes
            // unmount fail.
            if (sqlservername.Equals("")){
                sqlservername = System.Net.Dns.GetHostName().ToUpper();
                Logger.Write(debuglog, "Local server name is found to be " + sqlservername + "\n", 0);
                loc = true;
            } else if(restoreerr==1234 && database.Equals("") && !vcdbatimestamp.Equals("") && NBUbrm_server.Equals("") && SnapMount==false){
                PPcase = true;
                Logger.Write(debuglog, "Instance Filecopy Restore. Skip -s checking...", 0);
            } else if (restoreerr==1234 && !vcdbatimestamp.Equals("") && NBUbrm_server.Equals("") && SnapMount!=false){
                PPcase = true;
                Logger.Write(debuglog, "Volume Restore. Skip -s checking...", 0);
            } else if (bkstatus==false){
                Logger.Write(debuglog, "Let's validate user entered -s parameter " + sqlservername + "\n", 0);
                Ping pingSender = new Ping ();
                PingOptions options = new PingOptions ();
                // Use the default Ttl value which is 128,
                // but change the fragmentation behavior.
                options.DontFragment = true;
            
                // Create a buffer of 32 bytes of data to be transmitted.
                string data = "AlexAlexAlexAlexAlexAlexAlexAlex";
                byte[] buffer = Encoding.ASCII.GetBytes (data);
                int timeout = 120;
                PingReply reply;
                try{
                    reply = pingSender.Send (sqlservername, timeout, buffer, options);
                }catch(Exception e){
                    Logger.Write(debuglog, "Validate SQL server...FAIL\n", 0);
                    Logger.Write(debuglog, "Host '" + sqlservername + "' can NOT be reached.\n", 1);
                    return 1;
                }
                if(reply.Status == IPStatus.Success){
                    Logger.Write(debuglog, "Validate SQL server...PASS\n", 0);
                } else {
                    Logger.Write(debuglog, "Server is reached, but success flag not set\n", 0);
                }         
            }
        
            if(PPcase==true){
                Logger.Write(debuglog, "Instance Filecopy Restore. Skip more checking...", 0);
            }else{
                try{        
                    // The lookup result is not used; only whether the call throws matters.
                    IPHostEntry dnsQuery = Dns.GetHostByName (sqlservername);
                }catch(Exception e){
                    Logger.Write(debuglog, e.ToString(), 0);
                    if (e.ToString ().Contains("protocol violation") || e.ToString ().Contains("System.Net.Sockets.SocketException")){
                        Console.WriteLine ("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                    }
                    return 1;
                }
            }

            //Check -s, -d and -i correspondences
            if (Querying==false) 
            {
                // SMO validation applies only to create, backup and restore, and only when the run
                // is neither a query nor a PPcase. Reading Databases, Count and db[0] is what
                // actually opens the connection, so an unreachable instance, or an instance with
                // no databases, ends as "Invalid instance".
                if (create == true || backup == true || restoreerr == 1234)
                {
                    if(PPcase==false){
                        // The default instance is addressed by the server name alone, and a named
                        // one as SERVER\INSTANCE, for example "HOSTA\SALES".
                        string ServerAndInstance = "";
                        int dbcount = 0;
                        if (nodefinstance==true) {
                            ServerAndInstance = sqlservername;
                        } else {
                            ServerAndInstance = sqlservername + "\\" + instance;
                        }
                
                        // Constructing Server does not connect. The first use of server.Databases
                        // inside the try below opens the connection.
                        Server server = new Server(ServerAndInstance);

                        Logger.Write(debuglog, "Performing -i validation...\n", 0);
                        Logger.Write(debuglog, "Returned server: " + server.Name + "\n", 0);
                        DatabaseCollection db;
                        try{
                            db=server.Databases;
                            int countone=db.Count;
                            Database dbname =  db[0];
                        } catch (Exception e){
                            Logger.Write(debuglog, "Invalid instance '" + instance + "'\n", 1);
                            return 1;
                        }
                        Logger.Write(debuglog, "Connected to SQL server + instance\n", 0);

                        Logger.Write(debuglog, "Performing -d validation...\n", 0);
                        // With -d, the database name is compared upper-cased against each
                        // database, and break leaves dbcount at the match. With 5 databases and a
                        // match at index 2, dbcount is 2; with no match, it reaches 5, equal to
                        // db.Count, and the run ends with 1.
                        if(database.Equals("")==true) {
                            Logger.Write(debuglog, "No -d is entered.\n", 0);
                        } else {
                            string tmpdatabase = (database).ToUpper();
                            try{
                                for(dbcount=0; dbcount < db.Count; dbcount++){
                                    Database dbname =  db[dbcount];
                                    Logger.Write(debuglog, dbcount + ") db name: " + dbname.Name + "\n", 0);    
                                    if(tmpdatabase.Equals((dbname.Name).ToUpper()) == true){
                                        Logger.Write(debuglog, "Database validated\n", 0);
                                        break;
                                    }
                                }
                            } catch(Exception e) {
                                Logger.Write(debuglog, "Database validation failed.\n", 0);
                                Logger.Write(debuglog, "Exception: " + e.ToString(), 0);
                                Logger.Write(debuglog, "We are NOT able to access database: " + database + "\n", 1);
                                Logger.Write(debuglog, "Please check your SQL server for privilege setting of that database.\n", 1);
                                return 1;
                            }
                            if (dbcount == db.Count){
                                Logger.Write(debuglog, "Database '" + database + "' is not found. Please check your input parameters.\n", 1);
                                return 1;
                            }
                        }
                    }
                }
            }
            // jobclean deletes the REQUEST subkey, either from the local registry or from
            // sqlservername's registry opened through OpenHostBaseKey, and returns 0 whether or
            // not the key existed. DeleteSubKey throws when the key still has subkeys, which ends
            // the run with 1 in the outer handler.
            if (jobclean==true) 
            {
                if (sqlservername.Equals ("")){
                    RegistryKey requestKey = Registry.LocalMachine.OpenSubKey ("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\REQUEST");
                    if (requestKey != null)
                    {
                        Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
                        requestKey.Close();
                    }
                    Logger.Write(debuglog, "Remove job request from local host ", 1);
                }else{ 
                    RegistryKey remoteRequestKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
                    if (remoteRequestKey != null)
                    {
                        OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\REQUEST");
                        remoteRequestKey.Close();
                    }
                    Logger.Write(debuglog, "Remove job request from remote server " + sqlservername, 1);
                }
                return 0;        
            }
            // rcclean is the command that the remoterun branch on the secondary sends back to this
            // host. SetRCOff receives the -rccode value, and its bool result becomes exit 0 or 1.
            if (rcclean==true)
            {
                if (SetRCOff(debuglog, sqlservername, instance, database, vcdbatimestamp, rc_group_code) == true)
                {
                    return 0;
                }
                return 1;
            }

            // Defaults that apply when the TIME key has no values: 5 minutes for backup and 30
            // seconds for promote.
            try{
                string timeout = "5";
                string platform_timeout = "30";
                // The time command only reads or writes the TIME key and then returns. A bare "?"
                // prints its usage instead.
                if (time==true) {	
                    if (local==true){
                        PrintTimeUsage();
                        return 0;
                    }
                    // Setting the backup timeout deletes and recreates the TIME key, so both
                    // values are rewritten and the current PromoteTimeout is carried over. With
                    // stored values 5 and 45, `time -bkt 10` leaves BackupTimeout 10 and
                    // PromoteTimeout 45.
                    if (timeout_in==true) {
                        Logger.Write(debuglog, "backup Timeout: " + time_in + " mins", 0);

                        // Parsing and printing the value back normalises it, so "007" becomes "7"
                        // before it is range-checked and stored.
                        time_value = long.Parse(time_in);
                        time_in = time_value.ToString();
                        // The range is 0 to 120 minutes inclusive. "121" is refused with exit 1,
                        // and the registry is left untouched.
                        if (0> long.Parse(time_in) || long.Parse(time_in)>120){
                            Logger.Write(debuglog, "Backup timeout value should be between 0 - 120\n", 1);
                            return 1;
                        }

                        // When the TIME key is missing, it is created, and the default promote
                        // value 30 is written together with the new backup timeout.
                        RegistryKey time_conf = Registry.LocalMachine.OpenSubKey ("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\TIME");
                        if (time_conf == null){
                            time_conf = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\TIME");   //Create it
                        }else{
                            // GetValue returns null for a missing value, so ToString then throws;
                            // the catch below turns that into exit 1.
                            timeout = time_conf.GetValue("BackupTimeout").ToString();
                            platform_timeout = time_conf.GetValue("PromoteTimeout").ToString();
                            Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\TIME");
                            time_conf = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\TIME");
                        }

                        time_conf.SetValue("BackupTimeout", time_in);
                        time_conf.SetValue("PromoteTimeout", platform_timeout);
                        time_conf.Close();

                        Logger.Write(debuglog, "Updated the backup timeout value to " + time_in, 1);
                    }if (rctarget==true) {
                        Logger.Write(debuglog, "Promote Timeout: " + time_out + " secs", 0);

                        long.Parse(time_out);
                        // The promote timeout must be 0 to 720 seconds inclusive; 721 is refused
                        // with exit 1.
                        if (0> long.Parse(time_out) || long.Parse(time_out)>720){
                            Logger.Write(debuglog, "Promote timeout value should be between 0 - 720\n", 1);
                            return 1;
                        }
												
                        RegistryKey time_conf = Registry.LocalMachine.OpenSubKey ("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\TIME");
                        if (time_conf == null){
                            time_conf = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\TIME");   //Create it
                        }
                        else
                        {
                            timeout = time_conf.GetValue("BackupTimeout").ToString();
                            platform_timeout = time_conf.GetValue("PromoteTimeout").ToString();
                            Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\TIME");
                            time_conf = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\TIME");
                        }
                        // Here timeout holds the stored backup value, or the default 5 when the
                        // key was just created.
                        time_conf.SetValue("BackupTimeout", timeout);
                        time_conf.SetValue("PromoteTimeout", time_out);	
                        time_conf.Close();                        
                        Logger.Write(debuglog, "\nUpdated the promote time out to " + time_out, 1);
                    }if (timeout_in==false && rctarget == false) {
                        RegistryKey time_conf = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\TIME");
                        if (time_conf == null)
                        {
                            Logger.Write(debuglog, "-The promote time out is 30 seconds. \n", 1);
                            Logger.Write(debuglog, "-The backup time out is 5 minutes. \n", 1);
                        }
                        else 
                        {
                            timeout = time_conf.GetValue("BackupTimeout").ToString();
                            platform_timeout = time_conf.GetValue("PromoteTimeout").ToString();                          
                            Logger.Write(debuglog, "-The promote time out is " + platform_timeout + " seconds. \n", 1);
                            Logger.Write(debuglog, "-The backup time out is " + timeout + " minutes. \n", 1);
                        }
                    }
                    return 0;
                }
            }catch(Exception e)
            {
                Logger.Write(debuglog, e.ToString(),0);
                if (e.ToString().Contains("System.FormatException: Input string was not in a correct format")){
                    Logger.Write(debuglog, "Input should be in number format ", 1);
                }
                if (e.ToString().Contains("System.UnauthorizedAccessException")){
                    Logger.Write(debuglog, "You don't have the privilege to access the information", 1);
                }
                if (e.ToString().Contains("protocol violation") || e.ToString().Contains("System.Net.Sockets.SocketException")){
                    Console.WriteLine("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. \nThen restart the service to resolve this issue.");
                }
                return 1;
            }

            try{        
                // The port command writes or shows PortNo in the PROTOCOL key: locally when loc is
                // set, and otherwise in sqlservername's registry.
                if (portconfig==true) {
                    if (local==true){
                        PrintPortUsage();
                        return 0;
                    }
                    if (number_in==true) {
                        // Ports 1024 to 65535 are accepted; 1023 and 65536 are refused.
                        if(int.Parse(databasenumber)<=1023 || int.Parse(databasenumber)>=65536){
                            Logger.Write(debuglog, "Port number should be in between 1024 and 65535 " + databasenumber, 1);
                            return 1;
                        }
                        // loc means no -s was given, so the local PROTOCOL key is changed.
                        // Otherwise the key on sqlservername is changed through OpenHostBaseKey,
                        // which is called again for each open, delete and create.
                        if(loc==true){
                            RegistryKey protocolKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL");
                            if (protocolKey == null)
                            {
                                protocolKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                            else
                            {
                                // Recreating the key drops the values it held. Only protocol is
                                // read first and written back, so the stored protocol survives a
                                // port change.
                                protocol = protocolKey.GetValue("protocol").ToString();
                                Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                                protocolKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                        
                            protocolKey.SetValue("PortNo", databasenumber);
                            protocolKey.SetValue("protocol", protocol.ToLower());
                            protocolKey.Close();
                            Logger.Write(debuglog, "Updated local port number to: " + databasenumber, 1);
                        }else{
                            RegistryKey remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            if (remoteProtocolKey == null)
                            {
                                remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                            else
                            {
                                protocol = remoteProtocolKey.GetValue("protocol").ToString();
                                OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                                remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }

                            remoteProtocolKey.SetValue("PortNo", databasenumber);
                            remoteProtocolKey.SetValue("protocol", protocol.ToLower());
                            remoteProtocolKey.Close();
                            Logger.Write(debuglog, "Updated the remote server " + sqlservername + " Port to " + databasenumber, 1);
                        }
                    }else{
                        // Without -n, the port is only displayed; "9932" is shown when the key or
                        // its PortNo value is missing.
                        if(loc==true){
                            RegistryKey protocolKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL");
                            if (protocolKey == null)
                            {
                                Logger.Write(debuglog, "Current port number is: 9932", 1);
                            }else{
                                Logger.Write(debuglog, "Current port number is: "+protocolKey.GetValue("PortNo", "9932").ToString(), 1);
                                protocolKey.Close();
                            }
                        }else{
                            Logger.Write(debuglog, sqlservername+" query the port information", 0);
                            RegistryKey remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            if (remoteProtocolKey == null)
                            {
                                Logger.Write(debuglog, sqlservername +"; current port number is: 9932", 1);
                            }else{
                                Logger.Write(debuglog, sqlservername + "; current port number is: "+remoteProtocolKey.GetValue("PortNo", "9932").ToString(), 1);
                                remoteProtocolKey.Close();
                            }
                        }
                    }
                    return 0;
                }
                // The protocol command accepts http or tcp in any letter case and stores it in
                // lower case. The port is carried over from the existing key, or set to 9932 when
                // there is no key, and the user is asked to restart.
                if (protocol_yes == true) {
                    if (local==true){
                        PrintProtocolUsage();
                        return 0;
                    }
                    if (protocol_in==true) {
                        if (!protocol.ToLower().Equals("http") && !protocol.ToLower().Equals("tcp")){
                            Logger.Write(debuglog, "Protocol should be either http or tcp ", 1);
                            return 1;
                        }
                        if(loc==true){
                            RegistryKey protocolKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL");
                            if (protocolKey == null)
                            {
                                // portno still holds the default 9932 here, because the PROTOCOL
                                // key is read into it only later, just before the URLs are built.
                                databasenumber = portno;
                                protocolKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                            else
                            {
                                // An existing PortNo is kept; it defaults to 9932 when the value
                                // is missing.
                                databasenumber = protocolKey.GetValue("PortNo", "9932").ToString();
                                Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                                protocolKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                            protocolKey.SetValue("PortNo", databasenumber);
                            protocolKey.SetValue("protocol", protocol.ToLower());
                            protocolKey.Close();
                            Logger.Write(debuglog, "Updated the local protocol to " + protocol.ToLower(), 1);
                        }else{
                            RegistryKey remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            if (remoteProtocolKey == null)
                            {
                                databasenumber = portno;
                                remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                            else
                            {
                                databasenumber = remoteProtocolKey.GetValue("PortNo", "9932").ToString();
                                OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                                remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            }
                            remoteProtocolKey.SetValue("PortNo", databasenumber);
                            remoteProtocolKey.SetValue("protocol", protocol.ToLower());
                            remoteProtocolKey.Close();
                            Logger.Write(debuglog, "Updated the remote server " + sqlservername + "'s protocol to " + protocol.ToLower(), 1);
                        }
                        Logger.Write(debuglog, "\nPlease restart ", 1);
                    }else{
                        if(loc==true){
                            RegistryKey protocolKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL");
                            if (protocolKey == null)
                            {
                                Logger.Write(debuglog, "Current protocol is using: tcp", 1);
                            }else{
                                // GetValue without a default returns null when protocol is
                                // missing, and ToString then throws into the catch below, giving
                                // exit 1.
                                Logger.Write(debuglog, "Current protocol is using: "+protocolKey.GetValue("protocol").ToString(), 1);
                                protocolKey.Close();
                            }
                        }else{
                            Logger.Write(debuglog, sqlservername+" query the port information", 0);
                            RegistryKey remoteProtocolKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
                            if (remoteProtocolKey == null)
                            {
                                Logger.Write(debuglog, sqlservername+" current protocol is using: tcp", 1);
                            }else{
                                Logger.Write(debuglog, sqlservername+" current protocol is using: "+remoteProtocolKey.GetValue("protocol").ToString(), 1);
                                remoteProtocolKey.Close();
                            }
                        }
                    }
                    return 0;
                }
            }catch(Exception e)
            {
                Logger.Write(debuglog, e.ToString(),0);
                if (e.ToString().Contains("protocol violation") || e.ToString().Contains("System.Net.Sockets.SocketException")){
                    Console.WriteLine("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                }
                if (e.ToString ().Contains("System.UnauthorizedAccessException")){
                    Logger.Write(debuglog, "You don't have the privilege to access the information", 1);
                }
                return 1;
            }

/********************************************
 * ASIS VVSet setups
 * ******************************************/
            //Some functions require minimum 3.0 platform version for ASIS VV set supported
            if (!checkversion(sqlservername, debuglog).Equals("2.2.3"))
            {
                // Any checkversion result other than exactly "2.2.3" sets distributed. Create
                // refuses to run without it, backup uses it to choose the repository file name,
                // and it is passed to MountServer, listsnapshot, UnMount and RemoveClean.
                distributed=true;		//add new parameter flag
            }
            // Unmount needs -t and -s. MountServer returns "" when the copy is not mounted,
            // "False" when it reports a problem finding the server, or otherwise the host the copy
            // is mounted on. That host becomes mountservername, so SQLObject is created on it.
            if (unmntdb == true)
            {
                if (vcdbatimestamp.Equals(""))
                {
                    Logger.Write(debuglog, "- The Virtual Copy timestamp is not provided\n", 0);
                    Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                    return 1;
                }
                if (loc == true)
                {
                    Logger.Write(debuglog, "- The Virtual Copy server is not provided\n", 0);
                    Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                    return 1;
                }

                mountservername = MountServer(vcdbatimestamp, sqlservername, ref foundinstance, ref founddatabase, debuglog, distributed, ref PluginPlatformVersion);

                if (mountservername.Equals(""))
                {
                    Logger.Write(debuglog, "- The Virtual Copy " + vcdbatimestamp + " is not mounted\n", 1);
                    return 1;
                }
                if (mountservername.Equals("False"))
                {
                    Logger.Write(debuglog, "\n- Problem at finding the server Virtual copy mounted\n", 1);
                    return 1;
                }

                Logger.Write(debuglog, "The Virtual copy mounted at " + mountservername + "\n", 0);

            }

            // Create with -rc needs a secondary-site host. Without one, the create usage from
            // vcdba_sqlcli is printed and the run ends with 1.
            if (rc == true && backuphost.Equals("")){
                Logger.Write(debuglog, "For Remote Copy Service, a target server on the secondary site need to be provided\n", 1);
                Logger.Write(debuglog, exec("vcdba_sqlcli.exe",  passcode + " create ", debuglog) + "\n", 1);
                return 1;
            }

            //peerview issue might happen and we dont want user to drain mode to ops node for restore cmds
            if (mountservername.Equals(""))
            {
                // && binds tighter than ||, so this reads (restore without -M) or create or
                // analyze. Those pick the node through SearchNode: null keeps -s as the target,
                // "normal" ends the run with 1, and any other name becomes the target with
                // div_host_name set.
                if (restoreerr == 1234 && NBUbrm_server.Equals("") || create == true || Analyze == true)
                {
                    try
                    {
                        mountservername = SearchNode(sqlservername, debuglog);

                        if (mountservername == null)
                        {
                            mountservername = sqlservername;
                        }
                        else
                        {
                            if (mountservername.Equals("normal"))// This means it's in drain mode
                            {
                                return 1;
                            }
                            else
                            {
                                div_host_name = true;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        Logger.Write(debuglog, ee.ToString(), 0);
                        if (ee.ToString().Contains("protocol violation") || ee.ToString().Contains("System.Net.Sockets.SocketException"))
                        {
                            Console.WriteLine("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                        }
                        return 1;
                    }
                }
                else
                {
                    // Other commands, including restore with -M, run against the agent on this
                    // host when no -ts was given.
                    mountservername=System.Net.Dns.GetHostName().ToUpper();
                }
            }

            try
            {
                // The chosen target must resolve in DNS before any remoting. On failure, the hint
                // lists the likely causes.
                System.Net.Dns.GetHostByName(mountservername);
            }
            catch (Exception e)
            {
                Logger.Write(debuglog, e.ToString(), 0);
                Logger.Write(debuglog, "\nCan not reach target host '" + mountservername + "'", 1);
                if (e.ToString().Contains("protocol violation") || e.ToString().Contains("System.Net.Sockets.SocketException"))
                {
                    Console.WriteLine("\nPossible causes for error: invalid -ts host name, invalid protocol setting, mismatch of ports, or agent was not started. \n\n");
                }
                return 1;
            }

            // bkupstatus only reads the local BACKUP tree, laid out as
            // BACKUP\<SERVER>\<INSTANCE>@@<DATABASE>\<timestamp>, and returns 0 without creating
            // any remoting proxy.
            if (bkstatus==true){

                //return the status
                Logger.Write(debuglog, "TimeStamp: ", 1);
                if(database.Equals("")){
                    RegistryKey status = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP");
                    if (status != null)
                    {
                        // Without -d, every server, instance/database pair and timestamp under
                        // BACKUP is printed, skipping subkeys named REMOTE.
                        string[] serverNames = status.GetSubKeyNames();
                        for (int serverIndex = 0; serverIndex < serverNames.Length; serverIndex++)
                        {
                            RegistryKey serverKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + serverNames[serverIndex]);
                            string[] instanceDatabaseNames = serverKey.GetSubKeyNames();
                            for (int j = 0; j < instanceDatabaseNames.Length; j++)
                            {
                                string instanceDatabase = "";
                                string instanceName = "";
                                string databaseName="";

                                instanceDatabase = instanceDatabaseNames[j];
                                // Subkeys are named "<INSTANCE>@@<DATABASE>". The part after @@ is
                                // empty for an instance-level entry; for example, "(LOCAL)@@"
                                // gives databaseName = "".
                                int indexnum = instanceDatabase.IndexOf("@@");
                                // A subkey name without "@@" gives indexnum -1, and Substring(0,
                                // -1) then throws, which ends the run with 1 in the outer handler.
                                instanceName = instanceDatabase.Substring(0, indexnum);
                                if((indexnum+2)<instanceDatabase.Length){
                                    databaseName = instanceDatabase.Substring(indexnum+2);
                                }
                                if (instanceName.Equals(""))
                                {
                                    Logger.Write(debuglog, " Missing Instance name in backup registry", 1);
                                }

                                RegistryKey instanceDatabaseKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + serverNames[serverIndex] + "\\" + instanceDatabaseNames[j]);
                                string[] timestampNames = instanceDatabaseKey.GetSubKeyNames();

                                for (int k = 0; k < timestampNames.Length; k++)
                                {
                                    if (!timestampNames[k].Equals("REMOTE"))
                                    {
                                        Logger.Write(debuglog, serverNames[serverIndex] + "->" + instanceName + "->" + databaseName + "->" + timestampNames[k] + "\n", 1);
                                    }
                                }
                                instanceDatabaseKey.Close();
                            }
                            serverKey.Close();
                        }
                        return 0;
                    }
                    Logger.Write(debuglog, "\n", 1);
                    return 0;
                }else{
                    // With -d, only one key is opened. The instance part becomes "(LOCAL)" for the
                    // default instance, because "(local)" is upper-cased. Only the first timestamp
                    // other than REMOTE is printed before the return.
                    RegistryKey status = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper());
                    if (status != null)
                    {
                        string[] timestampNames = status.GetSubKeyNames();
                        for (int timestampIndex = 0; timestampIndex < timestampNames.Length; timestampIndex++)
                        {
                            if (!timestampNames[timestampIndex].Equals("REMOTE"))
                            {
                                Logger.Write(debuglog, sqlservername.ToUpper() + "->" + instance.ToUpper() + "->" + database.ToUpper() + "->" + timestampNames[timestampIndex] + "\n", 1);
                                return 0;
                            }
                        }
                    }
                    Logger.Write(debuglog, "\n", 1);
                    return 0;
                }
            }

            try{
                // PortNo from the local PROTOCOL key replaces the default 9932. The same port is
                // then used both for the target host and for this host.
                if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL")!=null)
                {
                    RegistryKey portKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL");
                    portno = portKey.GetValue("PortNo", "9932").ToString();
                }

                Logger.Write(debuglog, "Using Port: " + portno, 0);
                Logger.Write(debuglog, "Server is:" + sqlservername + " Target is:" + mountservername, 0);
                RegistryKey protocolKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\PROTOCOL");
                if (protocolKey != null)
                {
                    // A missing protocol value makes ToString throw; the catch at the end of this
                    // try returns 1.
                    protocol = protocolKey.GetValue("protocol").ToString();
                }else{
                    protocol = "tcp";
                }
                objectUrl = protocol + "://" + mountservername + ":" + portno + "/";
                agentUrl = protocol + "://" + System.Net.Dns.GetHostName().ToUpper() + ":" + portno + "/";

                // Once a type is registered as a well-known client type, new LocalObject() yields
                // a remoting proxy to the agent at agentUrl instead of a local instance, and its
                // calls go over the network. Registering the same type twice in one process
                // throws, so each branch registers RCObject at most once and then returns.
                WellKnownClientTypeEntry localEntry = new WellKnownClientTypeEntry(typeof(LocalObject), agentUrl + "LocalObject");
                RemotingConfiguration.RegisterWellKnownClientType(localEntry);

                Logger.Write(debuglog, "LocalObj:" + agentUrl + "LocalObject", 0);
                // This proxy also serves PreRunCheck, Inservecheck and the Remote Copy sync; the
                // create, mount, unmount, remove, restore and backup branches pass it in.
                LocalObject LocalObj = new LocalObject();
                // The Remote Copy license is checked through the local agent only for -rc runs
                // other than listhost, xml and postbackup. A nonzero result ends the run with 1.
                if (rc==true && listhost==false && xml==false && POST==false && LocalObj.localrcwrapper.CheckRCLicense()!=0){
                    Logger.Write(debuglog, "You don't have a valid license for Remote Copy", 1);
                    return 1;
                }
                Logger.Write(debuglog, "Server is:" + sqlservername + " Target is:" + mountservername, 0);
                objectUrl = objectUrl + "SQLObject";
                RegistryKey versionKey = null;
                string tempVersion = "";
                if (create == true)
                {
                    // check on the XML version
                    versionKey = OpenHostBaseKey(RegistryHive.LocalMachine, sqlservername).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL");
                    // Create refuses to run when the Version value in the -s host's registry
                    // differs from this host's. A missing value throws, which ends the run with 1.
                    tempVersion = versionKey.GetValue("Version").ToString();

                    if (!tempVersion.Equals(Version))
                    {
                        Logger.Write(debuglog, "The package version is not consistent. Please upgrade to the same version", 1);
                        return 1;	                       
                    }
                }

                //determine if we need to get a new object or use the current one
                WellKnownClientTypeEntry entry = new WellKnownClientTypeEntry (typeof (SQLObject),objectUrl);
                RemotingConfiguration.RegisterWellKnownClientType(entry);

                Logger.Write(debuglog, "SQLObj:" + objectUrl, 0);
                // Obj is the SQLObject proxy used by the operation branches below, and most of
                // them call Obj.close() before returning.
                SQLObject Obj = new SQLObject();
	    
                // An agent with no data path is told to set one. A failure ends the run with 1.
                if(Obj.getDataPath().Equals("")){
                    if (Obj.SetDataPath()!=0){
                        Logger.Write(debuglog, "Unable to Set the Data registry to the " + mountservername, 0);
                        return 1;
                    }
                }
            
                // Create checks capacity, creates the virtual copy through Create and, with -rc,
                // copies it to the secondary site.
                if (create == true)	//taking db clone - this includes mount
                {
                    // Without distributed, create stops with exit 0 after pointing the user to the
                    // migration tool.
                    if (distributed == false){
                        Logger.Write(debuglog, "Please use migration tool to migrate the old version virtual copies and its repository before create the virtual copy on this version", 0);
                        return 0;
                    }
                    Logger.Write(debuglog, "<<Create function called>>", 0);
                    int noVC=0;
                    string VC_to_remove="";
                    string currentVC="";
                    int currentRE=0;
                    int noMount=0;
                    RCObject RemoteObj = null;

                    try{
                        // With -rc, the URL is rebuilt for backuphost and the versions must match.
                        // RemoteObj.getDataPath() is then called once and its result discarded.
                        // The call makes a round trip, so an unreachable secondary surfaces here
                        // as a SocketException, before any copy is created.
                        if (rc == true)
                        {
                            if (InserveLevelcheck(Obj, debuglog) == false)
                            {
                                return 1;
                            }
                            agentUrl = protocol + "://" + backuphost + ":" + portno + "/";
                            Logger.Write(debuglog, "Server is:" + sqlservername + " Target is:" + backuphost, 0);
                            objectUrl =  agentUrl + "RCObject";
                            try
                            {
                                versionKey = OpenHostBaseKey(RegistryHive.LocalMachine, backuphost).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL");
                            }catch(System.IO.IOException e){
                                Logger.Write(debuglog, "- Failed to connect to target server: " + backuphost + ".\n", 1);
                                Obj.close();
                                return 1; 
                            }
                            tempVersion = versionKey.GetValue("Version").ToString();

                            if (!tempVersion.Equals(Version))
                            {
                                Logger.Write(debuglog, "The package version is not consistent. Please upgrade to the same version", 1);
                                return 1;	                       
                            }

                            WellKnownClientTypeEntry rcEntry = new WellKnownClientTypeEntry(typeof(RCObject), objectUrl);
                            RemotingConfiguration.RegisterWellKnownClientType(rcEntry);

                            Logger.Write(debuglog, "RCObject:" + objectUrl, 0);
                            RemoteObj = new RCObject();
                            RemoteObj.getDataPath();
                        }
                    }
                    catch (System.Net.Sockets.SocketException e){
                        Logger.Write(debuglog, "- Failed to connect to target server: " + backuphost + " " + e.ErrorCode + ".\n", 1);
                        Obj.close();
                        return 1;
                    }
                
                    ArrayList existDB = new ArrayList();
                    ArrayList instancesnap = new ArrayList();
                    ArrayList dbinstancesnap = new ArrayList();
                    // When Querying is set, the checks are skipped and control goes straight to
                    // Create, which receives Querying.
                    if(Querying==false) 
                    {
                        if (database.Equals(""))
                        {
                            Logger.Write(debuglog, "Database name is not provided\n", 0);
                        }
                    
                        // || short-circuits, so Inservecheck runs only after PreRunCheck passes,
                        // and either failure ends the run with 1. Obj.start(args_full) follows, as
                        // in the mount, unmount, remove and restore branches.
                        if (PreRunCheck(LocalObj, passcode, rmdebug, mountservername, debuglog, POST, sqlservername, instance, database, RunPreJobCheck)==false || Inservecheck(Obj, LocalObj, debuglog)==false){
                            return 1;
                        }
                        Obj.start(args_full);
                        Logger.Write(debuglog, "After SQLObj start", 0);
                        if(rc == false){
                            
                            //Check the No of Snapshot - VSS Requestor and find the policy no
                            Logger.Write(debuglog, "Server: "+sqlservername+" instance: "+instance+" database: "+database, 0);
                            // listsnapshot returns how many virtual copies exist for this server,
                            // instance and database. It also fills currentVC, which is removed
                            // later as the oldest copy, and noMount with the mounted count. The
                            // policy query returns "true" or "false" as text and fills noVC with
                            // the limit.
                            currentRE=listsnapshot(sqlservername, instance, database, ref currentVC, debuglog, distributed, ref noMount);
                            Logger.Write(debuglog, "CurrentVCno :" + currentRE + " noVC: " + noVC + " noMount: " + noMount, 0);
                            // Without -d, the instance policy applies; otherwise the database
                            // policy applies.
                            if (database.Equals(""))
                            {
                                VC_to_remove = QueryPolicyNo_INST(ref noVC, sqlservername, instance, debuglog);
                            }
                            else
                            {
                                VC_to_remove = QueryPolicyNo(ref noVC, sqlservername, instance, debuglog);
                            }
                            Logger.Write(debuglog, "CurrentVCno :" + currentRE + " noVC: " + noVC, 0);

                            // A limit of 0 is treated as 256.
                            if (noVC == 0) noVC = 256;

                            // At the limit, when removal is not allowed, create is refused; for
                            // example, limit 3, 3 copies and "false" stop here.
                            if(currentRE>=noVC && VC_to_remove.Equals("false"))
                            {
                                Logger.Write(debuglog, "- The Virtual Copy is reached the max capacity " + noVC + "\n", 1);
                                Obj.close();
                                return 1;
                            }
                            
                            // When removal is allowed, the oldest copy is looked up with
                            // MountServer. Any result other than "", including "False", refuses
                            // create, because the oldest copy cannot be removed first.
                            if (currentRE>=noVC && VC_to_remove.Equals("true"))
                            {
                                string mountedat = MountServer(currentVC, sqlservername, ref foundinstance, ref founddatabase, debuglog, distributed, ref PluginPlatformVersion);

                                // MountServer reports "Not Authorized" for a bad user name and
                                // password pair; the run then simply ends with 1.
                                if(mountedat.Equals("Not Authorized"))	//invalid username & password pair
                                {
                                    Obj.close();
                                    return 1;
                                }

                                if(mountedat.Equals("")==false){
                                    Logger.Write(debuglog, "- The Virtual Copy \"" + currentVC + "\" is mounted at " + mountedat + ".\n\n Can't remove the oldest Virtual Copy. Creation Abort!!\n", 1);
                                    Obj.close();
                                    return 1;
                                }
                            }
                        } else {
                            // With -rc, the capacity check is replaced by QueryRC.
                            if (QueryRC(debuglog, sqlservername, instance, database)==false){
                                Obj.close();
                                return 1;
                            }
                        }
                    }
                    // vcdbatimestamp is passed by ref, and the steps below use its value after the
                    // call as the new copy's timestamp. Create returns 0 on success.
                    if (Create(Obj, ref vcdbatimestamp, sqlservername, database, instance, passcode, DataFilePath, args_full, debuglog, Querying, nonotify)==0){
                        // In bp mode, the timestamp is left under a key named <server>_<database>,
                        // for example "HOSTA_Sales", for the backup run that started this one. If
                        // that key already exists, the new copy is removed again, and the run ends
                        // with 0 if the removal works.
                        if (bpmode == true){
                            string bpKeyName = sqlservername + "_" + database;
                            RegistryKey bpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\" + bpKeyName, true);
                            if (bpKey == null){
                                bpKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\" + bpKeyName);
                                bpKey.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\" + bpKeyName, true);
                                bpKey.SetValue("timestamp", vcdbatimestamp);
                                Logger.Write(debuglog, "recording the virtual copy timestamp", 0);
                            }else{
                                Logger.Write(debuglog, "There is already a backup is performing at this database at this time.\n", 1);
                                string removeArgs = passcode + " " + rmdebug + " remove -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";

                                // -i is added only for a named instance; the same test guards
                                // every rebuilt command string below.
                                if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                    removeArgs = removeArgs + " -i \"" + instance + "\"";
                                }
				                
                                if (RemoveClean(Obj, vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, removeArgs, debuglog, Querying, true, false, nonotify)==0){
                                    Obj.close();
                                    return 0;
                                }else{
                                    Logger.Write(debuglog, "- Failed to remove the '" + vcdbatimestamp + "'", 1);
                                    Obj.close();
                                    return 1;
                                }
                            }
                        }
                        else if (rc == false){
                            //check the total number of VC capacity
                            Logger.Write(debuglog, "\nCurrent no: " + currentRE + " noVC: " + noVC + " removable " + VC_to_remove, 0);
                            // After the create, being one copy over the limit triggers removal of
                            // the oldest: with limit 3 and 3 copies before, 3 + 1 > 3 removes
                            // currentVC. The run then ends with the result of that removal.
                            if(currentRE+1 > noVC && VC_to_remove.Equals("true"))
                            {
                                string tempargs;

                                tempargs = passcode + " remove -s \"" + sqlservername + "\" -d \"" + database + "\" -t " + currentVC;
                            
                                if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                    tempargs = tempargs + " -i \"" + instance + "\"";
                                }
                                Logger.Write(debuglog, "The total number of virtual copy is exceed the policy no [" + noVC + "]" + "\n\nThe oldest virtual copy will be removed\n", 1);

                                if(RemoveClean(Obj, currentVC, sqlservername, mountservername, database, instance, passcode, tempargs, debuglog, Querying, true, distributed, nonotify)==0){
                                    Obj.close();
                                    return 0;
                                }else{
                                    Logger.Write(debuglog, "- Failed to remove the '" + currentVC + "'", 1);
                                    Obj.close();
                                    return 1;
                                }
                            }
                        }
                        // Remote Copy reads the base and snapshot VVs of the new copy, resyncs
                        // their RC group, records the copy in the repository, moves its XML files
                        // to the secondary and starts remoterun there.
                        if (rc == true)
                        {
                            ArrayList destVV = new ArrayList();
                            ArrayList snapshotVV = new ArrayList();
                            ArrayList residentLUN = new ArrayList();
                            ArrayList backupcontent = new ArrayList();
                            ArrayList LUN = new ArrayList();
                            string rcgname = "";
                            Logger.Write(debuglog, "Data File path: " + DataFilePath + "\n", 0);
                            // DataFilePath is used as a prefix, so the path is, for example,
                            // "D:\RM\Data\" + "HOSTA" + "\XMLDoc\reserve\" + timestamp +
                            // "_snapshotinfo.xml".
                            string snapshotinfoFile = DataFilePath + sqlservername + "\\XMLDoc\\reserve\\" + vcdbatimestamp + "_snapshotinfo.xml";
                            Logger.Write(debuglog, "Snapshotinfo file : " + snapshotinfoFile + "\n", 0);
                            // getbaseVVsROsRWs returns 0 on success and fills destVV (logged as
                            // base VVs) and snapshotVV, paired by index. An empty destVV makes
                            // destVV[0] throw, which ends the run with 1 in the outer handler.
                            if (getbaseVVsROsRWs(snapshotinfoFile, ref destVV, ref snapshotVV, ref backupcontent,debuglog) == 0)
                            {
                                if(destVV[0]!=null){
                                    // The RC group is found from the first base VV alone. If no
                                    // group is found, the new copy is removed again.
                                    if (rcwrapper.SearchRCGroupNameByVVMember((string)destVV[0], 0, ref rcgname))
                                    {
                                        Logger.Write(debuglog, "RCgroup found as " + rcgname, 0);
                                    }
                                    else
                                    {
                                        Logger.Write(debuglog, "RCgroup not found\n", 1);
                                        string removecmd = passcode + " " + rmdebug + " remove -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                                        if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                            removecmd = removecmd + " -i \"" + instance + "\"";
                                        }
                                        // The exit code is 1 in both outcomes of the removal; only
                                        // the message differs.
                                        if (RemoveClean(Obj, vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, removecmd, debuglog, Querying, true, false, nonotify)==0){
                                            Obj.close();
                                            return 1;
                                        }
                                        Logger.Write(debuglog, "- Failed to remove the '" + vcdbatimestamp + "'", 1);
                                        Obj.close();
                                        return 1;
                                    }
                                }
                                else{
                                    Logger.Write(debuglog, "Can not retreive the base vv", 1);
                                    Obj.close();
                                    return 1;
                                }

                                for (int vvIndex = 0; vvIndex < destVV.Count; vvIndex++)
                                {
                                    Logger.Write(debuglog, "basevv: "+(string)destVV[vvIndex], 0);
                                }

                                // Every base VV must belong to that RC group; otherwise the run
                                // ends with 1.
                                if (!rcwrapper.ValidateVvBasedVolByRCGroup(rcgname, destVV))
                                {
                                    Logger.Write(debuglog, "RCgroup doesn't have latest volumes updated", 1);
                                    return 1;
                                }

                                // Pairs each base VV with its snapshot by index: destVV [A, B] and
                                // snapshotVV [A1, B1] give "syncrcopy G A:A1 B:B1 ". The loop runs
                                // over snapshotVV.Count, so destVV needs at least as many entries.
                                string syncCommand = "syncrcopy " + rcgname + " ";
                                for (int vvIndex = 0; vvIndex < snapshotVV.Count; vvIndex++)
                                {
                                    syncCommand = syncCommand + destVV[vvIndex] + ":" + (string)snapshotVV[vvIndex] + " ";
                                }
                                Logger.Write(debuglog, "exec: " + syncCommand + "\n", 0);
                                // The sync runs through the local agent, and its exit code is read
                                // back with getExitcode.
                                Logger.Write(debuglog, LocalObj.PipeExecute(syncCommand) + "\n", 0);
                                if (LocalObj.getExitcode() != 0)
                                {
                                    Logger.Write(debuglog, "Error during Remote Copy RO creation.", 1);
                                    Logger.Write(debuglog, "\nPerform clean up...\n", 1);
                                    string cleanupcmd = passcode + " " + rmdebug + " remove -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                        cleanupcmd = cleanupcmd + " -i \"" + instance + "\"";
                                    }
                                    // When the sync fails, the new copy is removed through
                                    // vcdba_sqlcli. exitcode, read right after exec, decides which
                                    // message is shown and is returned when it is nonzero.
                                    exec("vcdba_sqlcli", cleanupcmd, debuglog);
                                    if (exitcode != 0)
                                    {
                                        Logger.Write(debuglog, "Clean up failed. Please manually remove ROs for this timestamp.", 1);
                                        Obj.close();
                                        return exitcode;
                                    }
                                    Logger.Write(debuglog, "Clean up was done successfully for this failed RC attempt.", 1);
                                    Obj.close();
                                    return 1;
                                }

                                // update rm records the new copy in the repository. A nonzero
                                // exitcode is returned as the run's exit code.
                                string updatecmd = passcode + " update rm -t " + vcdbatimestamp + " -d \"" + database + "\" -s \"" + sqlservername + "\"";
                                if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                    updatecmd = updatecmd + " -i \"" + instance + "\"";
                                }
                                if (nonotify) {
                                    updatecmd += " -non ";
                                }
                                exec("vcdba_sqlcli", updatecmd, debuglog);
                                if (exitcode != 0)
                                {
                                    Logger.Write(debuglog, "Error during updating the Repository\n", 1);
                                    Obj.close();
                                    return exitcode;
                                }

                                // Each of the three files (the timestamp document, the
                                // snapshotinfo and the writer document) is saved on the secondary
                                // under <data path><SERVER>\XMLDoc\reserve\ before any local copy
                                // is deleted. A remoting failure during the copy therefore leaves
                                // the local files in place and lands in the catch below.
                                try{
                                    string timestampXmlFile = DataFilePath + sqlservername + "\\XMLDoc\\reserve\\" + sqlservername + "_" + vcdbatimestamp + ".xml";
                                    string document = GetXMLPlain(timestampXmlFile, debuglog);
                                    Logger.Write(debuglog, "snapshotinfo xml @" + timestampXmlFile, 0);
                                    Logger.Write(debuglog, "snapshotinfo xml will locate @" + RemoteObj.getDataPath()+sqlservername.ToUpper()+"\\XMLDoc\\reserve\\" + sqlservername + "_" + vcdbatimestamp + ".xml", 0);
                                    RemoteObj.verifyDir( RemoteObj.getDataPath()+sqlservername.ToUpper()+"\\XMLDoc\\reserve\\");
                                    RemoteObj.saveXMLPlain(document, RemoteObj.getDataPath() + sqlservername.ToUpper() + "\\XMLDoc\\reserve\\" + sqlservername + "_" + vcdbatimestamp + ".xml");

                                    document = GetXMLPlain(snapshotinfoFile, debuglog);
                                    Logger.Write(debuglog, "backupdoc xml @" + snapshotinfoFile, 0);
                                    RemoteObj.saveXMLPlain(document, RemoteObj.getDataPath() + sqlservername.ToUpper() + "\\XMLDoc\\reserve\\" + vcdbatimestamp + "_snapshotinfo.xml");

                                    string writerXmlFile = DataFilePath + sqlservername + "\\XMLDoc\\reserve\\" + sqlservername + "_writer_" + vcdbatimestamp + ".xml";
                                    document = GetXMLPlain(writerXmlFile, debuglog);
                                    Logger.Write(debuglog, "backupdoc xml @" + writerXmlFile, 0);
                                    RemoteObj.saveXMLPlain(document, RemoteObj.getDataPath() + sqlservername.ToUpper() + "\\XMLDoc\\reserve\\" + sqlservername + "_writer_" + vcdbatimestamp + ".xml");

                                    if (System.IO.File.Exists(snapshotinfoFile)) {
                                        System.IO.File.Delete(snapshotinfoFile);
                                    }

                                    if (System.IO.File.Exists(timestampXmlFile)) {
                                        System.IO.File.Delete(timestampXmlFile);
                                    }

                                    if (System.IO.File.Exists(writerXmlFile)) {
                                        System.IO.File.Delete(writerXmlFile);
                                    }

                                    // The secondary's rmsql runs remoterun in the background, with
                                    // -ps naming this host. That run, the remoterun branch below,
                                    // waits for the group to sync, creates read-only copies and
                                    // calls back here with rcclean.
                                    string cmd = "remoterun -rcvv \"" + (string)destVV[0] + "\" -t \"" + vcdbatimestamp + "\" -d \"" + database + "\" -s \"" + sqlservername + "\" -ps \"" + System.Net.Dns.GetHostName() + "\"";

                                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                        cmd = cmd + " -i \"" + instance + "\"";
                                    }
                                    // A -w value makes the secondary poll every that many seconds
                                    // instead of every 2 minutes.
                                    if (!wait_timeout.Equals("")){
                                        cmd = cmd + " -w " + wait_timeout;
                                    }
                                    RemoteObj.backExecute("rmsql.exe", cmd);
                                    Logger.Write(debuglog, " Remote Copy is syncronizing...", 1);
                                    // SetRCOn is called once remoterun has been started. The
                                    // rcclean callback from the secondary later calls SetRCOff for
                                    // the same copy.
                                    SetRCOn(debuglog, sqlservername, instance, database, vcdbatimestamp);
                                    // notify rcip is sent unless -non was given.
                                    if (nonotify == false) {
                                        string notifyArgs = passcode + " notify rcip";
                                        exec("vcdba_sqlcli.exe", notifyArgs, debuglog);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Write(debuglog, e.ToString(), 0);
                                    if (e.ToString ().Contains("protocol violation") || e.ToString ().Contains("System.Net.Sockets.SocketException")){
                                        Console.WriteLine ("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                                    }
                                    Logger.Write(debuglog, "Cannot connect to the " + objectUrl, 1);
                                    Obj.close();
                                    return 1;
                                }
                            }
                            else
                            {
                                Logger.Write(debuglog, "Unable to retrieve the base volume name of the database (" + database + ")", 1);
                                Obj.close();
                                return 1;
                            }
                        }
                        Obj.close();
                        return 0;
                    }
                    // Create returned nonzero. The message names the database when -d was given,
                    // and the run ends with 1.
                    if (!database.Equals("")){
                        Logger.Write(debuglog, "The '" + database + "' virtual copy can not be created\n", 1);
                    }
                    Obj.close();
                    return 1;
                }

                // Mount needs -t, refuses a 29th concurrent mount of the same database, and cleans
                // up after a failed mount.
                if (mount==true){
                    // Fewer than 3 arguments, such as `mount ?`, print the vcdba_sqlcli help for
                    // the command.
                    if(noargs < 3){
                        Querying = true;
                    }
                    if (Querying == true) {
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        return 0;
                    }
                    if (vcdbatimestamp.Equals("")){
                        Logger.Write(debuglog, "Virtual Copy Timestamp is not provided\n", 1);
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 1;
                    }
                    // RunPreJobCheck is false here, because the mount keyword cleared it.
                    if (PreRunCheck(LocalObj, passcode, rmdebug, mountservername, debuglog, POST, sqlservername, instance, database, RunPreJobCheck)==false || Inservecheck(Obj, LocalObj, debuglog)==false){
                        return 1;
                    }

                    Obj.start(args_full);
                    Logger.Write(debuglog, "After SQLObj start", 0);
                    int noMounthere;
                    noMounthere=0;
                    string currentVChere = "";
                    Logger.Write(debuglog, "Server: "+sqlservername+" instance: "+instance+" database: "+database, 0);
                    //Check the No of Snapshot - VSS Requestor
                    listsnapshot(sqlservername, instance, database, ref currentVChere, debuglog, distributed, ref noMounthere);                
                    // listsnapshot has filled noMounthere with the number of copies of this
                    // database that are mounted. From 28 on, a new mount is refused.
                    if (noMounthere>=28){
                        Logger.Write(debuglog, "Can't not mount more than 28 copies per database at the same time");
                        return 1;
                    }

                    Logger.Write(debuglog, "<<Mount function called>>", 0);

                    // Mount returns 0 on success. 88 ends the run at once with 1, with no cleanup.
                    // Any other value triggers "clean all" for the timestamp on the target and, if
                    // that succeeds, localcleanup from the target's repository.
                    int mountresult = Mount(Obj,vcdbatimestamp, sqlservername, mountservername, mountpoint, database, instance, passcode, DataFilePath, args_full, debuglog, Querying, distributed, nonotify);
                    if (mountresult==0)
                    {
                        Obj.close();
                        return 0;
                    }
                    if (mountresult==88){
                        Obj.close();
                        return 1;
                    }
                    // Example: `<passcode> debug clean all -s "HOSTA" -t 123456789012 -i "SALES"`
                    // when debug and a named instance were given.
                    string cleanall = passcode + " " + rmdebug + " clean all -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                        cleanall = cleanall + " -i \"" + instance + "\"";
                    }
                    // Obj.Execute runs vcdba_sqlcli through the target's agent, and Obj.getexit()
                    // reads that run's exit code.
                    Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", cleanall), 0);
                    if (Obj.getexit() == 0)
                    {
                        string repositoryFile = "";
                        repositoryFile = Obj.getDataPath();
                        repositoryFile = repositoryFile + sqlservername + "\\" + sqlservername + "_" + repositoryFileName;
                        string document = "";
                        Logger.Write(debuglog, "reading repository from: " + repositoryFile, 0);
                        if (!System.IO.File.Exists(repositoryFile))
                        {
                            Logger.Write(debuglog, "Can not retrieve the snapshot information from the repository", 0);
                            Obj.close();
                            return 1;
                        }
                        Logger.Write(debuglog, "Before Obj.GetXMLPlain...", 0);
                        document=Obj.GetXMLPlain(repositoryFile);
                        Logger.Write(debuglog, "After Obj.GetXMLPlain...", 0);
                        Logger.Write(debuglog, "It gets to here...", 0);
                        // GetXMLPlain returning null and returning "" are handled separately: null
                        // stops right away, while "" logs a failed cleanup. Both end with 1.
                        if (document==null) {
                            Logger.Write(debuglog, "Mount incomplete...must clean registry and exit...", 0);
                            Obj.close();
                            return 1;
                        }
                        if (!document.Equals(""))
                        {
                            Logger.Write(debuglog, "Before calling localcleanup...", 0);

                            try
                            {
                                localcleanup(document, vcdbatimestamp, sqlservername, database, nodefinstance, instance, debuglog, vcdbaUtilsWrapper);
                            }
                            catch (Exception e)
                            {
                                Logger.Write(debuglog, e.ToString(), 0);
                                Logger.Write(debuglog, "Mount incomplete...must clean registry and exit...", 0);
                                Obj.close();
                                return 1;
                            }
                        }else{
                            Logger.Write(debuglog, "- Can not retrieve the snapshot information from the repository ", 0);
                            Logger.Write(debuglog, "FAIL CLEAN UP", 0);
                            Obj.close();
                            return 1;
                        }
                    }
                    // Reached when clean all failed or when localcleanup finished; either way, the
                    // failed mount returns 1.
                    Logger.Write(debuglog, "PASS CLEAN UP", 0);
                    Obj.close();
                    return 1;
                }
            
                // Unmount applies the same help and timestamp checks as mount, then calls UnMount
                // on the host found earlier through MountServer.
                if (unmntdb == true)
                {
                    if(noargs < 3){
                        Querying = true;
                    }
                    if (Querying == true) {
                        Logger.Write(debuglog, "HELP requested \n", 0);
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        return 0;
                    }
                    //Validate if VC is Valid
                    if (vcdbatimestamp.Equals(""))
                    {
                        Logger.Write(debuglog, "Virtual Copy Timestamp is not provided\n", 1);
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 1;
                    }
                    if (PreRunCheck(LocalObj, passcode, rmdebug, mountservername, debuglog, POST, sqlservername, instance, database, RunPreJobCheck)==false || Inservecheck(Obj, LocalObj, debuglog)==false){
                        return 1;
                    }
                    Obj.start(args_full);
                    Logger.Write(debuglog, "After SQLObj start", 0);
                    Logger.Write(debuglog, "<<UnMount function called>>", 0);

                    // UnMount gets args_full as given plus distributed, and returns 0 on success.
                    if (UnMount(Obj, vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, args_full, debuglog, Querying, distributed, nonotify)==0)
                    {
                        Obj.close();
                        return 0;
                    }
                    else
                    {
                        if (!vcdbatimestamp.Equals(""))
                        {
                            Logger.Write(debuglog, "- Failed to unmount the '" + vcdbatimestamp + "'", 1);
                        }
                        Obj.close();
                        return 1;
                    }
                }
                // remove and clean share one path; the remove flag passed to RemoveClean tells
                // them apart.
                if (remove == true || clean == true){
                    if(noargs < 3){
                        Querying = true;
                    }
                    if (Querying == true) {
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        return 0;
                    }
                    //Validate if VC is Valid
                    if (vcdbatimestamp.Equals(""))
                    {
                        Logger.Write(debuglog, "Virtual Copy Timestamp is not provided\n", 1);
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 1;
                    }
                    if (PreRunCheck(LocalObj, passcode, rmdebug, mountservername, debuglog, POST, sqlservername, instance, database, RunPreJobCheck)==false || Inservecheck(Obj, LocalObj, debuglog)==false){
                        return 1;
                    }

                    Obj.start(args_full);
                    Logger.Write(debuglog, "After SQLObj start", 0);

                    Logger.Write(debuglog, "<<Remove/clean function called>>", 0);

                    if (RemoveClean(Obj,vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, args_full, debuglog, Querying, remove, distributed, nonotify)==0)
                    {
                        Obj.close();
                        return 0;
                    }
                    else
                    {
                        if (!vcdbatimestamp.Equals(""))
                        {
                            Logger.Write(debuglog, "- Failed to remove the '" + vcdbatimestamp + "'", 1);
                        }
                        Obj.close();
                        return 1;
                    }
                }
                // Restore has three paths: volume restore with -snap, restore through a mount
                // (both without -M), and restore from media (with -M). Each path copies the XML
                // documents the target needs into the target agent's data path before running
                // vcdba_sqlcli there.
                if (restoreerr == 1234) {
                    if(noargs < 3){
                        Querying = true;
                    }
                    Logger.Write(debuglog, "<<Restore function called>>", 0);
                    string backupxml = "";
                
                    if (Querying == true) {
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 0;
                    }

                    //Validate if VC is Valid
                    string mounted = "";
                    if (vcdbatimestamp.Equals(""))
                    {
                        Logger.Write(debuglog, "Virtual Copy Timestamp is not provided\n", 0);
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 1;
                    }

                    // Volume restore is refused on a clustered target (div_host_name); the same
                    // test is repeated after the pre-run checks.
                    if(div_host_name==true){
                        if(SnapMount==true){
                            Logger.Write(debuglog,"Volume restore (-snap option) is only available for non-clustered servers.\n", 1);
                            Obj.close();
                            return 1;
                        }
                    }

                    // The pre-run job check is skipped for media restore, and for PPcase restores
                    // on a cluster node or with -snap.
                    if (!NBUbrm_server.Equals(""))
                    { 
                        RunPreJobCheck = false;
                    }
                    if(PPcase==true){
                        if(div_host_name==true){
                            RunPreJobCheck = false;
                        }
                    }
                    if(PPcase==true){
                        if(SnapMount==true){
                            RunPreJobCheck = false;
                        }
                    }

                    if (PreRunCheck(LocalObj, passcode, rmdebug, mountservername, debuglog, POST, sqlservername, instance, database, RunPreJobCheck)==false || Inservecheck(Obj, LocalObj, debuglog)==false){
                        return 1;
                    }
                    if(div_host_name==true){
                        if(SnapMount==true){
                            Logger.Write(debuglog,"Volume restore (-snap option) is only available for non-clustered servers.\n", 1);
                            Obj.close();
                            return 1;
                        }
                    }
                    Obj.start(args_full);
                    Logger.Write(debuglog, "After SQLObj start", 0);
                
                    Logger.Write(debuglog, "- Restore for '" + vcdbatimestamp + "' ...\n\n", 1);
                    if (NBUbrm_server.Equals("")) {
                        Logger.Write(debuglog, "Target server is production server", 0);
                        // Volume restore path. DataFilePath becomes <data path><SERVER>\XMLDoc\
                        // for the file lookups that follow, for example
                        // "D:\RM\Data\HOSTA\XMLDoc\reserve\...".
                        if(SnapMount==true){    //use the snap-restore switch
                            mounted=MountServer(vcdbatimestamp, sqlservername, ref foundinstance, ref founddatabase, debuglog, distributed, ref PluginPlatformVersion);
                            DataFilePath =  DataFilePath + sqlservername.ToUpper() + "\\XMLDoc\\";
                            // -rw requires the copy to be mounted. When it is mounted on a host
                            // other than the source server, the snapshotinfo and backup documents
                            // are copied to the target's XMLDoc folder first.
                            if(rw){
                                if (mounted.Equals("")){
                                    Obj.close();
                                    Logger.Write(debuglog, "Virtual Copy is not mounted. You should use the default snap restore", 1);
                                    return 1;
                                }
                                // The documents are read from this host's reserve folder with
                                // GetXMLPlain and written through Obj.saveXMLPlain into the target
                                // agent's data path, after Obj.verifyDir has been called for that
                                // folder.
                                if (!mounted.Equals(sqlservername.ToUpper())){
                                    string snapshotinfoxml = "";
                                    string backupxmlpath = "";
                                    backupxml = "";
                                    snapshotinfoxml = vcdbatimestamp + "_snapshotinfo.xml";
                                    backupxmlpath = sqlservername+"_"+vcdbatimestamp+".xml"; //non-RC case.

                                    if (!System.IO.File.Exists(DataFilePath + "reserve\\" + snapshotinfoxml)){
                                        Logger.Write(debuglog,"Snapshotinfo file cannot be found: "+DataFilePath+"reserve\\"+snapshotinfoxml+"\n",1);
                                        Obj.close();
                                        return 1;
                                    }
                                    if (!System.IO.File.Exists(DataFilePath + "reserve\\" + backupxmlpath)){
                                        Logger.Write(debuglog,"Backup document cannot be found: "+DataFilePath+"reserve\\"+backupxmlpath+"\n",1);
                                        Obj.close();
                                        return 1;
                                    }
                                    Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\");
                                    backupxml = GetXMLPlain(DataFilePath + "reserve\\" + snapshotinfoxml, debuglog);
                                    Logger.Write(debuglog, "snapshotinfo xml @" + DataFilePath + "reserve\\" + snapshotinfoxml, 0);
                                    Logger.Write(debuglog, "snapshotinfo xml will locate @" + Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + snapshotinfoxml, 0);
                                    Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + snapshotinfoxml);

                                    backupxml = GetXMLPlain(DataFilePath + "reserve\\" + backupxmlpath, debuglog);
                                    Logger.Write(debuglog, "backupdoc xml @" + DataFilePath + "reserve\\" + backupxmlpath, 0);
                                    Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + backupxmlpath);
                                }

                                // -rw rebuilds the command for a database restore; -i is appended
                                // after this block when it applies.
                                args_full = passcode + " " + rmdebug + " restore -snap -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\" -rw";
                            }else{
                                // Without -rw, the same two documents are copied whenever the copy
                                // is not mounted on the source server, including when it is not
                                // mounted at all ("").
                                if (!mounted.Equals(sqlservername.ToUpper())){
                                    string snapshotinfoxml = "";
                                    string backupxmlpath = "";
                                    backupxml = "";
                                    snapshotinfoxml = vcdbatimestamp + "_snapshotinfo.xml";
                                    backupxmlpath = sqlservername+"_"+ vcdbatimestamp+".xml"; //non-RC case.

                                    if (!System.IO.File.Exists(DataFilePath + "reserve\\" + snapshotinfoxml)){
                                        Logger.Write(debuglog,"Snapshotinfo file cannot be found: "+DataFilePath+"reserve\\"+snapshotinfoxml+"\n",1);
                                        Obj.close();
                                        return 1;
                                    }
                                    if (!System.IO.File.Exists(DataFilePath + "reserve\\" + backupxmlpath)){
                                        Logger.Write(debuglog,"Backup document cannot be found: "+DataFilePath+"reserve\\"+backupxmlpath+"\n",1);
                                        Obj.close();
                                        return 1;
                                    }
                                    Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\");
                                    backupxml = GetXMLPlain(DataFilePath + "reserve\\" + snapshotinfoxml, debuglog);
                                    Logger.Write(debuglog, "snapshotinfo xml @" + DataFilePath + "reserve\\" + snapshotinfoxml, 0);
                                    Logger.Write(debuglog, "snapshotinfo xml will locate @" + Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + snapshotinfoxml, 0);
                                    Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + snapshotinfoxml);

                                    backupxml = GetXMLPlain(DataFilePath + "reserve\\" + backupxmlpath, debuglog);
                                    Logger.Write(debuglog, "backupdoc xml @" + DataFilePath + "reserve\\" + backupxmlpath, 0);
                                    Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + backupxmlpath);                                                                
                                }
                                // Without -d, an instance-level volume restore always adds -i,
                                // even for "(local)". With -d, -i is added below only for a named
                                // instance.
                                if(database.Equals("")){
                                    args_full = passcode + " " + rmdebug + " restore -snap -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -i \"" + instance + "\"";
                                    Logger.Write(debuglog, "Instance-level Restore...", 0);
                                }else{
                                    args_full = passcode + " " + rmdebug + " restore -snap -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                                }
                            }
                            if (!database.Equals("") && !instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                args_full = args_full + " -i \"" + instance + "\"";
                            }
                            // The writer document must exist for every volume restore, and it is
                            // copied to the target.
                            string writerxml = sqlservername.ToUpper() + "_writer_" + vcdbatimestamp + ".xml";
                        
                            if (!System.IO.File.Exists(DataFilePath + "reserve\\" + writerxml)){
                                Logger.Write(debuglog,"Writer document file cannot be found: "+DataFilePath+"\\XMLDoc\\reserve\\"+writerxml+"\n",1);
                                Obj.close();
                                return 1;
                            }
                        
                            Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\");
                            backupxml = GetXMLPlain(DataFilePath + "reserve\\" + writerxml, debuglog);
                            Logger.Write(debuglog, "writer document xml @" + DataFilePath + "reserve\\", 0);
                            Logger.Write(debuglog, "writer document xml will locate @" + Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml, 0);
                            Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml);

                            string serviceName = "";
                            Logger.Write(debuglog, "Alex: Volume Restore...\n", 0);
                            Logger.Write(debuglog, "Let's pull for SQL Service(s) status.\n", 0);
                            Logger.Write(debuglog, "Checking Service...\n", 0);
                            // The SQL service name is MSSQLSERVER for the default instance and
                            // MSSQL$<instance> otherwise, for example "MSSQL$SALES".
                            if(nodefinstance==true){
                                serviceName = "MSSQLSERVER";
                            }else{
                                serviceName = "MSSQL$" + instance;
                            }
                            Logger.Write(debuglog, rmdebug + " check -s \"" + mountservername + "\" -S " + serviceName, 0);
                            // check -s <target> -S <service> asks vcdba_sqlcli for the service
                            // state; only its exitcode is used.
                            string checkArgs = passcode + " " + rmdebug + " check -s \"" + mountservername + "\" -S " + serviceName;
                            exec("vcdba_sqlcli.exe", checkArgs, debuglog);
                            // A nonzero exit from check means the service is down, and
                            // -VolumeRestoreBypassServiceWork is added. Exit 0 means the service
                            // is up, and the command stays as it is.
                            if (exitcode != 0){
                                Logger.Write(debuglog, "\nSQL Service is already DOWN...\n", 0);
                                args_full = args_full + " -VolumeRestoreBypassServiceWork";
                            }else{
                                Logger.Write(debuglog, "\nMSSQL$[instance] service is UP...\n\n", 0);
                                Logger.Write(debuglog, "Normal case for Volume Restore.n", 0);
                                Logger.Write(debuglog, "No action.\n", 0);
                            }
                            // A nonzero restore exit code is returned as the run's exit code.
                            Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", args_full) + "\n", 1);
                            if (Obj.getexit() != 0){
                                Obj.close();
                                return Obj.getexit();
                            }
                        }else{
                            // An instance filecopy restore on a cluster node requires the SQL
                            // service to be offline. A zero exit from check, meaning the service
                            // is up, stops the run with 1.
                            if (PPcase==true){
                                if(div_host_name== true){
                                    string serviceName;
                                    Logger.Write(debuglog,"Instance Filecopy Restore in Cluster...\n",0);
                                    Logger.Write(debuglog,"We need to pull for MSSQL Service(s) status and force user to take service resource(s) offline manually before continuing...\n",0);
                                    Logger.Write(debuglog,"Checking Service...\n",0);
                                    if(nodefinstance==true){
                                        serviceName="MSSQLSERVER";
                                    }else{
                                        serviceName="MSSQL$"+instance;
                                    }
                                    Logger.Write(debuglog,rmdebug+" check -s \""+mountservername+"\" -S "+serviceName,0);
                                    string checkArgs = passcode + " " + rmdebug + " check -s \"" + mountservername + "\" -S " + serviceName;
                                    exec("vcdba_sqlcli.exe",checkArgs, debuglog);
                                    if (exitcode != 0){
                                        Logger.Write(debuglog,"\nSQL Service is DOWN...\n",0);
                                        Logger.Write(debuglog,"\nWe are good to go...\n",0);
                                    }else{
                                        Logger.Write(debuglog,"\nMSSQL$[instance] service is currently up and running...\n\n", 1);                                    
                                        Logger.Write(debuglog,"To perform Instance Filecopy Restore in cluster environment, MSSQL$[instance] service resource\n",1);
                                        Logger.Write(debuglog,"needs to be offline.\n\n",1);
                                        Obj.close();
                                        return 1;
                                    }
                                }
                            }

                            // MountServer also fills foundinstance and founddatabase from the
                            // copy's record. With -d, both must match the request
                            // case-insensitively, unless the result is "False".
                            mounted=MountServer(vcdbatimestamp, sqlservername, ref foundinstance, ref founddatabase, debuglog, distributed, ref PluginPlatformVersion);

                            if (database.Equals("") == false) {
                                if (mounted.Equals("False") == false && string.Compare(instance, foundinstance, true) != 0)
                                {
                                    Logger.Write(debuglog, "The instance name: " + instance + " is different from what we found :" + foundinstance + "\n", 1);
                                    Obj.close();
                                    return 1;
                                }
                                if (mounted.Equals("False") == false && string.Compare(database, founddatabase, true) != 0)
                                {
                                    Logger.Write(debuglog, "The database name: " + database + " is different from what we found :" + founddatabase + "\n", 1);
                                    Obj.close();
                                    return 1;
                                }
                            }

                            // Not mounted: mount on the target, run the restore, then unmount. A
                            // failed mount runs clean all and ends with 1.
                            if (mounted.Equals(""))
                            {
                                Logger.Write(debuglog, "Virtual Copy is not mounted yet", 0);
                                Logger.Write(debuglog, "- Restore Virtual Copy '" + vcdbatimestamp + "' to '" + database + "' ...\n\n", 1);
                                // The mount call gets its own rebuilt argument string instead of
                                // the restore's args_full.
                                string mountArgs = passcode + " " + rmdebug + " mount -t " + vcdbatimestamp + " -s \"" + sqlservername + "\" -ts \"" + mountservername + "\"";
                                if (Mount(Obj,vcdbatimestamp, sqlservername, mountservername, mountpoint, database, instance, passcode, DataFilePath, mountArgs, debuglog, Querying, distributed, nonotify) == 0)
                                {
                                    Logger.Write(debuglog,"\n\n Performing restore. Please wait...\n\n",1);
                                    string writerxml = sqlservername.ToUpper() + "_writer_" + vcdbatimestamp + ".xml";
                                    // DataFilePath has no trailing separator after this line, so
                                    // the paths below add "\XMLDoc\reserve\".
                                    DataFilePath =  DataFilePath + sqlservername.ToUpper();

                                    if (!System.IO.File.Exists(DataFilePath + "\\XMLDoc\\reserve\\" + writerxml)){
                                        Logger.Write(debuglog,"Writer document file cannot be found: "+DataFilePath+"\\XMLDoc\\reserve\\"+writerxml+"\n",1);
                                        Obj.close();
                                        return 1;
                                    }

                                    Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\");
                                    backupxml = GetXMLPlain(DataFilePath + "\\XMLDoc\\reserve\\" + writerxml, debuglog);
                                    Logger.Write(debuglog, "writer document xml @" + DataFilePath + "\\XMLDoc\\reserve\\", 0);
                                    Logger.Write(debuglog, "writer document xml will locate @" + Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml, 0);
                                    Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml);

                                    // The rebuilt restore command replaces args_full entirely.
                                    // Options from the original command line that are not added
                                    // back here are not passed on.
                                    if (!database.Equals(""))
                                    {
                                        args_full = passcode + " " + rmdebug + " restore -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                                    }
                                    else
                                    {
                                        args_full = passcode + " " + rmdebug + " restore -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                                    }
                                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                        args_full = args_full + " -i \"" + instance + "\"";
                                    }

                                    // -a and -manrollforward are carried into the rebuilt restore
                                    // command. -BypassServiceWork is added for a cluster filecopy
                                    // restore, where the service was found offline above.
                                    if (utility != "") {
                                        args_full = args_full + " -a \"" + utility + "\"";
                                    }

                                    if (manrollforward) {
                                        args_full = args_full + " -manrollforward";
                                    }
                                    if (PPcase==true){
                                        if (div_host_name==true){
                                            args_full = args_full + " -BypassServiceWork";
                                        }
                                    }
                                    Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe",args_full) + "\n", 1);
                                    if (Obj.getexit() != 0)
                                    {
                                        Obj.close();
                                        return Obj.getexit();
                                    }
                                }else{
                                    Logger.Write(debuglog, "Problem occurs during mount\n", 1);
                                    string cleanall = passcode + " " + rmdebug + " clean all -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                        cleanall = cleanall + " -i \"" + instance + "\"";
                                    }
                                    Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", cleanall), 0);
                                    Obj.close();
                                    return 1;
                                }
                                string unmountArgs = passcode + " " + rmdebug + " unmount -t " + vcdbatimestamp + " -s \"" + sqlservername + "\"";

                                // The unmount passes false for distributed. A nonzero result makes
                                // the run return Obj.getexit().
                                if (UnMount(Obj, vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, unmountArgs, debuglog, Querying, false, nonotify)!=0){
                                    Logger.Write(debuglog,"Error after UnMount...",0);
                                    Obj.close();
                                    return Obj.getexit();
                                }
                                if (PPcase==true){
                                    if (div_host_name==true){
                                        Logger.Write(debuglog,"\nPlease feel free to take your MSSQL$[instance] service(s) back online\n",1);
                                        Logger.Write(debuglog,"using Failover Cluster Management.\n\n",1);
                                    }
                                }
                                Obj.close();
                                return 0;
                            }else{
                                // The copy is already mounted. "False" prints the restore help,
                                // and "Not Authorized" simply ends with 1. A copy mounted on the
                                // target is restored in place, with no mount or unmount; one
                                // mounted anywhere else is refused.
                                if (mounted.Equals("False"))
                                {
                                    Logger.Write(debuglog, "Mountserver returned False...", 0);
                                    Logger.Write(debuglog, exec("vcdba_sqlcli.exe", passcode + " restore ", debuglog) + "\n", 1);
                                    Obj.close();
                                    return 1;
                                }
                                else if (mounted.Equals("Not Authorized"))	//Not Authorized
                                {
                                    Obj.close();
                                    return 1;
                                }
                                else
                                {
                                    Logger.Write(debuglog, "Target server is " + mountservername, 0);
                                    if (mounted.Equals(mountservername))
                                    {
                                        //FlexClone
                                        DataFilePath =  DataFilePath + sqlservername.ToUpper() + "\\XMLDoc\\";
                                        // For a copy already mounted on the target, DataFilePath
                                        // has become <data path><SERVER>\XMLDoc\, and only the
                                        // writer document is copied.
                                        string writerxml = sqlservername.ToUpper() + "_writer_" + vcdbatimestamp + ".xml";

                                        if (!System.IO.File.Exists(DataFilePath + "reserve\\" + writerxml)){
                                            Logger.Write(debuglog,"Writer document file cannot be found: "+DataFilePath+"\\XMLDoc\\reserve\\"+writerxml+"\n",1);
                                            Obj.close();
                                            return 1;
                                        }

                                        Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\");
                                        backupxml = GetXMLPlain(DataFilePath + "reserve\\" + writerxml, debuglog);
                                        Logger.Write(debuglog, "writer document xml @" + DataFilePath + "reserve\\", 0);
                                        Logger.Write(debuglog, "writer document xml will locate @" + Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml, 0);
                                        Obj.saveXMLPlain(backupxml, Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml);
                                
                                        if (!database.Equals("")){
                                            args_full = passcode + " " + rmdebug + " restore -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                                        }else{
                                            args_full = passcode + " " + rmdebug + " restore -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                                        }
                                    
                                        if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0){
                                            args_full = args_full + " -i \"" + instance + "\"";
                                        }

                                        if (utility != "") {
                                            args_full = args_full + " -a \"" + utility + "\"";
                                        }

                                        if (manrollforward) {
                                            args_full = args_full + " -manrollforward";
                                        }

                                        if (PPcase==true){
                                            if (div_host_name==true){
                                                args_full = args_full + " -BypassServiceWork";
                                            }
                                        }
                                        
                                        // For a cluster filecopy restore, the message about
                                        // bringing the service back online is printed before the
                                        // exit code is checked.
                                        Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", args_full) + "\n", 1);
                                        if (PPcase==true){
                                            if (div_host_name==true){
                                                Logger.Write(debuglog,"\nPlease feel free to take your MSSQL$[instance] service(s) back online\n",1);
                                                Logger.Write(debuglog,"using Failover Cluster Management.\n\n",1);
                                            }
                                        }
                                        if (Obj.getexit() != 0)
                                        {
                                            Logger.Write(debuglog, "Error during restore\n", 1);
                                            Obj.close();
                                            return Obj.getexit();
                                        }
                                    }else{
                                        Logger.Write(debuglog, "Currently, the Virtual Copy is mounted at " + mounted, 1);
                                        Obj.close();
                                        return 1;
                                    }
                                }
                            }
                        }
                    }else {
                        // Media restore: isNBUinstalled must return a non-null value for the
                        // target, and the <SERVER>_SQLNBUBackupRepository.xml file is copied to
                        // the target before the restore runs with -M.
                        Logger.Write(debuglog, "Restoring from Media\n", 1);
                        string brmreturn;
                        brmreturn=Obj.isNBUinstalled();
                        if (brmreturn != null){
                            string nbuRepositoryFileName = "";
                            nbuRepositoryFileName = sqlservername.ToUpper() + "_SQLNBUBackupRepository.xml";
                            // DataFilePath gains "<SERVER>\" here, so "D:\RM\Data\" becomes
                            // "D:\RM\Data\HOSTA\".
                            DataFilePath = DataFilePath + sqlservername.ToUpper() + "\\";
                            if(!System.IO.File.Exists(DataFilePath + nbuRepositoryFileName)){
                                Logger.Write(debuglog,"NBU repository file cannot be found: "+DataFilePath + sqlservername.ToUpper()+"\n",1);
                                Obj.close();
                                return 1;
                            }
                        
                            // The repository file is written into <target data path><SERVER>\
                            // under the same name.
                            Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper());
                            string document = GetXMLPlain(DataFilePath + nbuRepositoryFileName, debuglog);
                            Logger.Write(debuglog, "NBU repository document xml @" + DataFilePath, 0);
                            Logger.Write(debuglog, "NBU repository document xml will locate @" + Obj.getDataPath() + "\\" + sqlservername.ToUpper()+ nbuRepositoryFileName, 0);
                            Obj.saveXMLPlain(document, Obj.getDataPath()+ sqlservername.ToUpper() + "\\" + nbuRepositoryFileName);
                            
                            string restoreArgs="";
                            // -d is always included, quoted, even when it is empty.
                            restoreArgs = passcode + " " + rmdebug + " restore -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\" -M \""+NBUbrm_server+"\"";
                        
                            if (utility != "") {
                                restoreArgs = restoreArgs + " -a \"" + utility + "\"";
                            }

                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                restoreArgs = restoreArgs + " -i \"" + instance + "\"";
                            }
                        
                            Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe",restoreArgs) + "\n", 1);
                            if (Obj.getexit() != 0)
                            {
                                Obj.close();
                                return Obj.getexit();
                            }
                        
                        }else{
                            Logger.Write(debuglog, "Target server " + mountservername + " has no Netbackup installed\n", 1);
                            Obj.close();
                            return 1;
                        }
                    }
                    Obj.close();
                    return 0;
                }
                // bpstart is the command written into bpstart_notify.bat by backup. It records
                // status "Started" under
                // BACKUP\<SERVER>\<INSTANCE>@@<DATABASE>\<timestamp>\Status, recreating that key
                // if it exists, and returns 0.
                if (bpstart == true)
                {
                    RegistryKey statusKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + vcdbatimestamp + "\\Status", true);
                    if(statusKey==null){
                        Logger.Write(debuglog,"Create all the Backup registry infomation",0);
                        // Deleting and recreating Status leaves status as the only value in it.
                        statusKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + vcdbatimestamp + "\\Status");
                        statusKey.SetValue("status","Started");
                    }else{
                        Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + vcdbatimestamp + "\\Status");
                        statusKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + vcdbatimestamp + "\\Status");
                        statusKey.SetValue("status","Started");
                    }
                    return 0;
                }
            
                // Backup validates the media policy, gets or creates a virtual copy, makes sure it
                // is mounted on the target, records the job in the registry, generates the two
                // notify batch files and runs the backup on the target.
                if (backup == true)
                {
                    if(noargs < 3){
                        Querying = true;
                    }
                    Logger.Write(debuglog, "<<Backup function called>>", 0);
                    if (Querying == true) {
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 0;
                    }
                    // -r is accepted only when this run creates the copy; an existing -t with -r
                    // exits with 1.
                    if(vcdbatimestamp.Equals("")==false){
                        if(retain==true){
                            Logger.Write(debuglog,"\n-r retain parameter can not be used on an existing timestamp.\n\n",1);
                            return 1;
                        }
                    }

                    // An existing -t also skips the pre-run job check.
                    if(vcdbatimestamp.Equals("")==false){
                        RunPreJobCheck=false;
                    }
                    if(PreRunCheck(LocalObj, passcode, rmdebug, mountservername, debuglog, POST, sqlservername, instance, database, RunPreJobCheck)==false || Inservecheck(Obj, LocalObj, debuglog)==false){
                        return 1;
                    }
                    
                    string writerxml="";
                    string repositoryDocName="";
                    string out_xml="";
                    string backupxml="";
                    string Query_back="";
                    string reserved="";
                    string includes="";
                    string createArgs="";
                    string repositoryPath="";
                    bool createVCSet = false;
                    bool mountstatus = false;

                    Logger.Write(debuglog,mountservername.ToUpper()+" Veritas Netbackup Checking...",1);
                    // isNBUinstalled returns null when the target has no media software, and
                    // otherwise a role string. The policy and schedule are validated only when
                    // that role is the master-server string and -M names this machine, compared
                    // case-insensitively.
                    reserved=Obj.isNBUinstalled();
                    if(reserved != null){
                        Logger.Write(debuglog,"PASSED!!\n\n",1);
                        if(reserved.Equals("NetBackup Master Server") && String.Compare(NBUbrm_server,System.Environment.MachineName, true)==0){
                            // The install directory read from the registry must end with a
                            // separator, because the tool's relative path is appended to it
                            // directly. When the value is missing, the run ends with 1 and no
                            // message.
                            string path= (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\VERITAS\\NetBackup\\CurrentVersion", "INSTALLDIR", null);
                            if(path==null) {
                                return 1;
                            }
                            string checking = exec(path+"NetBackup\\bin\\admincmd\\bpplsched.exe", NBUpolicy+" -M "+NBUbrm_server+" -L", debuglog);
                            if(exitcode==0){
                                // A zero exit whose listing does not contain the schedule name
                                // refuses the policy/schedule pair. A nonzero exit means the
                                // policy does not exist.
                                if(!checking.Contains(NBUschedule)){
                                    Logger.Write(debuglog,"The policy ("+NBUpolicy+") and schedule ("+NBUschedule+") pair you specified do not exist.",1);
                                    return 1;
                                }else{
                                    Logger.Write(debuglog,"The policy ("+NBUpolicy+") and schedule ("+NBUschedule+") check complete.\n",1);
                                }
                            }else{
                                Logger.Write(debuglog,"The policy ("+NBUpolicy+") does not exist.",1);
                                return 1;
                            }
                        }
                        // With -t, the repository record decides the copy type. GetVCType returns
                        // "nothing", "instance" or "database"; an instance copy must come without
                        // -d, and a database copy needs one.
                        if (vcdbatimestamp.Equals("") == false){
                            repositoryPath = "";
                            repositoryPath = Obj.getDataPath();
                            repositoryPath = repositoryPath + sqlservername + "\\" + sqlservername + "_" + repositoryFileName;

                            string xmlfile="";
                            Logger.Write(debuglog, "reading repository from: " + repositoryPath, 0);
                            if (!System.IO.File.Exists(repositoryPath)){
                                Logger.Write(debuglog, "Repository is missing...", 1);
                                Obj.close();
                                return 1;
                            }
                            xmlfile = Obj.GetXMLPlain(repositoryPath);
                        
                            string VC_type="";
                            VC_type = GetVCType(xmlfile, sqlservername, nodefinstance, instance,vcdbatimestamp,debuglog);
                            if(string.Compare(VC_type, "nothing", true)==0){
                                Logger.Write(debuglog, "No record is found for the given timestamp.\n", 1);
                                Obj.close();
                                return 1;
                            }
                            if(string.Compare(VC_type, "instance", true)==0 && database.Equals("")==false){
                                Logger.Write(debuglog, "You are trying to perform a DATABASE backup with an INSTANCE VC.\n",1);
                                Logger.Write(debuglog, "Please double check your parameters.\n",1);
                                Obj.close();
                                return 1;
                            }
                            if(string.Compare(VC_type, "database", true)==0 && database.Equals("")){
                                Logger.Write(debuglog, "You are trying to perform an INSTANCE backup with a DATABASE VC.\n",1);
                                Logger.Write(debuglog, "Please double check your parameters.\n",1);
                                Obj.close();
                                return 1;
                            }
                            Logger.Write(debuglog, "VC_record_type is: " + VC_type, 0);
                            Logger.Write(debuglog, "Alex: PASS Instance-Database -t check...", 0);
                        }
                        // A backup already running for this database stops the run.
                        if(IsBackupJobRunning(sqlservername,database,instance, debuglog)){
                            Logger.Write(debuglog, "-There is a backup job running at the current database.\n", 1);
                            Obj.close();
                            return 1;
                        }                    

                        // -M without -t first creates the copy by starting this program as "create
                        // bp ...". createArgs carries no passcode, because the child derives its
                        // own. The child stores the new timestamp under <server>_<database>, which
                        // is read here and then deleted. Without -M, the help is shown, and -t
                        // without -M is refused.
                        if(vcdbatimestamp.Equals("")==true && NBUbrm_server.Equals("")==false)
                        {       
                            createVCSet = true;
                            // Example createArgs: `debug create bp -s "HOSTA" -d "Sales" -i
                            // "SALES"`, without "debug" when it was not given.
                            createArgs = rmdebug + " create bp ";
                            if(database.Equals("")==false){
                                createArgs = createArgs + "-s \"" + sqlservername + "\"" + " -d \"" + database+"\"";
                            }else{
                                createArgs = createArgs + "-s \"" + sqlservername + "\"";
                            }
                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                createArgs = createArgs + " -i \"" + instance + "\"";
                            }

                            Logger.Write(debuglog,"arguments:"+createArgs,0);
                            // The child's output goes to the log at level 1, and exitcode tells
                            // whether the child created the copy.
                            Logger.Write(debuglog,exec("rmsql",createArgs, debuglog),1);
                            if(exitcode!=0){
                                Logger.Write(debuglog,"Error during create Virtual Copy\n",1);
                                Obj.close();
                                return 1;
                            }
                            string bpKeyName = sqlservername + "_" + database;
                            RegistryKey bpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\" + bpKeyName);
                            if(bpKey!=null){
                                // The key is deleted after it is read, so the next bp create for
                                // this database does not find it and remove its own new copy.
                                vcdbatimestamp = bpKey.GetValue("timestamp").ToString();
                                Registry.LocalMachine.DeleteSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\" + bpKeyName);
                            }else{
                                Logger.Write(debuglog, "Couldn't find the Virtual Copy information\n",1);
                                Obj.close();
                                return 1;
                            }
                        }else if(vcdbatimestamp.Equals("")==true && NBUbrm_server.Equals("")){
                            Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", args_full) + "\n", 1);
                            Obj.close();
                            return 1;				
                        }else if(NBUbrm_server.Equals("")==true){
                            Logger.Write(debuglog, "...Master Server is missing!",1);
                            Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", args_full) + "\n", 1);
                            Obj.close();
                            return 1;
                        }
                        // MountServer fills foundinstance even without -d, so the instance is
                        // always compared; the database is compared only when -d is given.
                        out_xml = MountServer(vcdbatimestamp, sqlservername, ref foundinstance, ref founddatabase, debuglog, distributed, ref PluginPlatformVersion);

                        if (!out_xml.Equals("False") && string.Compare(instance, foundinstance, true)!=0)
                        {
                            Logger.Write(debuglog, "The instance name: " + instance + " is different from what we found :" + foundinstance + "\n", 1);
                            return 1;
                        }
                        if (database.Equals("") == false && !out_xml.Equals("False") && string.Compare(database, founddatabase, true)!=0)
                        {
                            Logger.Write(debuglog, "The database name: " + database + " is different from what we found :" + founddatabase + "\n", 1);
                            return 1;
                        }
                    
                        // Only a copy that is unmounted or already mounted on the target goes on.
                        // An unmounted copy is mounted there first; a failed mount runs clean all
                        // and localcleanup and ends with 1.
                        if (string.Compare(mountservername,out_xml, true)==0 || out_xml.Equals("")){
                            if (out_xml.Equals("")){
                                Logger.Write(debuglog, "The Virtual Copy is not Mounted\n", 1);
                                Query_back = passcode + " " + rmdebug + " mount -t " + vcdbatimestamp + " -s \"" + sqlservername + "\" -ts \"" + mountservername + "\"";
                                if(Mount(Obj,vcdbatimestamp, sqlservername, mountservername, mountpoint, database, instance, passcode, DataFilePath, Query_back, debuglog, Querying, distributed, nonotify)!=0){
                                    string cleanall = passcode + " " + rmdebug + " clean all -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                        cleanall = cleanall + " -i \"" + instance + "\"";
                                    }
                                    Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe", cleanall), 0);
                                    if (Obj.getexit() == 0)
                                    {
                                        string repositoryFile = "";
                                        repositoryFile = Obj.getDataPath();

                                        repositoryFile = repositoryFile + sqlservername + "\\" + sqlservername + "_" + repositoryFileName;
                                        string repositoryXml = "";
                                        Logger.Write(debuglog, "reading repository from: " + repositoryFile, 0);
                                        if (!System.IO.File.Exists(repositoryFile))
                                        {
                                            Logger.Write(debuglog, "Can not retrieve the snapshot information from the repository", 0);
                                            Obj.close();
                                            return 1;
                                        }
                                        repositoryXml = Obj.GetXMLPlain(repositoryFile);
                                        if (!repositoryXml.Equals(""))
                                        {
                                            localcleanup(repositoryXml, vcdbatimestamp, sqlservername, database, nodefinstance, instance, debuglog, vcdbaUtilsWrapper);
                                        }
                                        else
                                        {
                                            Logger.Write(debuglog, "- Can not retrieve the snapshot information from the repository ", 0);
                                            Logger.Write(debuglog, "FAIL CLEAN UP", 0);
                                            Obj.close();
                                            return 1;
                                        }
                                    }
                                    Obj.close();
                                    return 1;
                                }
                            }else{
                                if (out_xml.Equals("False")){
                                    Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                                    Obj.close();
                                    return 1;
                                }
                                else if (out_xml.Equals("Not Authorized")){ //Wrong username password
                                    Obj.close();
                                    return 1;
                                }
                                else{
                                    // mountstatus true records that the copy was already mounted
                                    // on the target before this backup.
                                    mountstatus=true;
                                    Logger.Write(debuglog, "The Virtual Copy is Mounted at " + out_xml, 0);
                                }
                            }
                        
                            // Both the writer document and the SQL Server repository file must
                            // exist locally. The repository name depends on distributed:
                            // "HOSTA_RCSQLServerRepository.xml" when it is set,
                            // "HOSTA_SQLServerRepository.xml" otherwise.
                            writerxml = sqlservername + "_writer_" + vcdbatimestamp + ".xml";
                            DataFilePath =  DataFilePath + sqlservername.ToUpper();

                            if (!System.IO.File.Exists(DataFilePath + "\\XMLDoc\\reserve\\" + writerxml)){
                                Logger.Write(debuglog,"Writer document file cannot be found: "+DataFilePath+"\\XMLDoc\\reserve\\"+writerxml+"\n",1);
                                Obj.close();
                                return 1;
                            }

                            if(distributed==false){
                                repositoryDocName = sqlservername.ToUpper() + "_SQLServerRepository.xml";
                            }else{
                                repositoryDocName = sqlservername.ToUpper() + "_RCSQLServerRepository.xml";
                            }
					    
                            if (!System.IO.File.Exists(DataFilePath + "\\" + repositoryDocName)){
                                Logger.Write(debuglog,"SQL Server repository document cannot be found: "+DataFilePath+"\\"+repositoryDocName+"\n",1);
                                Obj.close();
                                return 1;
                            }
                            if (instance.Equals("")){
                                instance = "(local)";
                            }
					    
                            Obj.verifyDir(Obj.getDataPath()+sqlservername.ToUpper() + "\\XMLDoc\\");
                            backupxml = GetXMLPlain(DataFilePath + "\\XMLDoc\\reserve\\" + writerxml, debuglog);
                            Logger.Write(debuglog, "writer document xml @" + DataFilePath + "\\XMLDoc\\reserve\\", 0);
                            Logger.Write(debuglog, "writer document xml will locate @" + Obj.getDataPath()+ sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml, 0);
                            Obj.saveXMLPlain(backupxml, Obj.getDataPath() + sqlservername.ToUpper() + "\\XMLDoc\\" + writerxml);

                            backupxml = GetXMLPlain(DataFilePath + "\\" + repositoryDocName, debuglog);
                            Logger.Write(debuglog, "SQL Server Repository document xml @" + DataFilePath , 0);
                            Logger.Write(debuglog, "SQL Server Repository document xml will locate @" + Obj.getDataPath() + sqlservername.ToUpper() + "\\" + repositoryDocName, 0);
                            Obj.saveXMLPlain(backupxml, Obj.getDataPath() +  sqlservername.ToUpper() + "\\" + repositoryDocName);
					
                            // The job record is
                            // BACKUP\<SERVER>\<INSTANCE>@@<DATABASE>\<timestamp>, for example
                            // BACKUP\HOSTA\(LOCAL)@@SALES\123456789012. If it already exists,
                            // another backup of this copy is in progress, and the run ends with 1.
                            RegistryKey BackupStatus = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + sqlservername.ToUpper());
                            if (BackupStatus == null)
                            {
                                Logger.Write(debuglog, "Create all the Backup registry infomation", 0);
                                BackupStatus = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + sqlservername.ToUpper());			
                            }
                            BackupStatus = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + vcdbatimestamp, true);
                            if(BackupStatus==null){
                                Logger.Write(debuglog, "Creating the backup registry for " + vcdbatimestamp, 0);
                                BackupStatus = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\"+vcdbatimestamp);                        
                            }else{
                                Logger.Write(debuglog,"There is a backup process in progress for the " + database + "\n", 1);
                                Obj.close();
                                return 1;					    
                            }
                            BackupStatus.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + sqlservername.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + vcdbatimestamp, true);
			            
                            //Save the information to registry
                            BackupStatus.SetValue("createVC", createVCSet);
                            // createVC is true only when this run created the copy through create
                            // bp, and mount only when the copy was mounted on the target before
                            // the run. Policy, server, schedule and target host complete the
                            // record.
                            BackupStatus.SetValue("retain", retain);
                            BackupStatus.SetValue("mount", mountstatus);
                            BackupStatus.SetValue("policy", NBUpolicy);
                            BackupStatus.SetValue("nbuserver", NBUbrm_server);
                            BackupStatus.SetValue("nbuschedule", NBUschedule);
                            BackupStatus.SetValue("mount", mountstatus);
                            BackupStatus.SetValue("backuphost", mountservername);
                            BackupStatus.Close();
                        
                            // The postbackup command for bpend_notify.bat, for example `postbackup
                            // -s "HOSTA" -t T -d "Sales" -r `. The -i values are not quoted in
                            // these batch commands.
                            string postbackup_bat = "";
                            if (database.Equals("")==false){
                                postbackup_bat = "postbackup -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                            }else{
                                postbackup_bat = "postbackup -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                            }

                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0){
                                postbackup_bat = postbackup_bat + " -i " + instance;
                            }
                            postbackup_bat = postbackup_bat + " -r ";
					    
                            string temp = "postbackup -r";
                            Logger.Write(debuglog, "changing the file", 0);
                            // The two change calls chain through temp.bat. The first gets
                            // newbpend_notify.bat, temp.bat, the text "postbackup -r" and the
                            // local command. The second gets temp.bat, bpend_notify.bat, the text
                            // "2.2.4" and the remote variant, whose -ts names this host.
                            // bpend_notify.bat is then read from InstallPath and saved in the
                            // target's <data path><SERVER> folder.
                            change("newbpend_notify.bat","temp.bat",temp,postbackup_bat, debuglog);
					
                            if (database.Equals("")==false){
                                postbackup_bat = "postbackup remote -s \"" + sqlservername + "\" -ts \"" + System.Net.Dns.GetHostName().ToUpper() + "\" -t " + vcdbatimestamp + " -d \"" + database+"\"";
                            }else{
                                postbackup_bat = "postbackup remote -s \"" +sqlservername + "\" -ts \"" + System.Net.Dns.GetHostName().ToUpper() + "\" -t " + vcdbatimestamp;
                            }

                            temp ="2.2.4";

                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                postbackup_bat = postbackup_bat + " -i " + instance;
                            }
                        
                            Logger.Write(debuglog, "changing the file", 0);
                            change("temp.bat","bpend_notify.bat",temp,postbackup_bat, debuglog);
                            backupxml = GetXMLPlain(InstallPath + "bpend_notify.bat", debuglog);
                            Logger.Write(debuglog, "Bpend_notify.bat @" +InstallPath, 0);
                            Logger.Write(debuglog, "Bpend_notify.bat will locate @" + Obj.getDataPath()+ sqlservername.ToUpper() + "\\bpend_notify.bat", 0);
                            Obj.saveXMLPlain(backupxml, Obj.getDataPath()+ sqlservername.ToUpper() + "\\bpend_notify.bat");

                            // bpstart_notify.bat gets a bpstart command for this copy, matching
                            // the bpstart branch above, which records the Started status.
                            string bp_bat="";
                            if (database.Equals("")==false){
                                bp_bat = "bpstart -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -d \"" + database + "\"";
                            }else{
                                bp_bat = "bpstart -s \"" + sqlservername + "\" -t " + vcdbatimestamp;
                            }

                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                bp_bat = bp_bat + " -i " + instance;
                            }
                        
                            temp ="2.2.4";
                            Logger.Write(debuglog, "changing the file", 0);
                            change("newbpstart_notify.bat","bpstart_notify.bat",temp,bp_bat, debuglog);
                            backupxml = GetXMLPlain(InstallPath + "bpstart_notify.bat", debuglog);
                            Logger.Write(debuglog, "bpstart_notify.bat @" + InstallPath, 0);
                            Logger.Write(debuglog, "bpstart_notify.bat will locate @" + Obj.getDataPath()+ sqlservername.ToUpper() + "\\bpstart_notify.bat" , 0);
                            Obj.saveXMLPlain(backupxml, Obj.getDataPath() + sqlservername.ToUpper() + "\\bpstart_notify.bat");

                            // The media backup runs on the target with -M, -p and -u, and the
                            // arguments are logged with the passcode masked.
                            string backupArgs="";
                            if (database.Equals("")==false){
                                backupArgs=passcode+" "+rmdebug+" backup -s \"" + sqlservername + "\" -d \"" + database + "\" -t " + vcdbatimestamp + " -M \"" + NBUbrm_server + "\" -p \"" + NBUpolicy + "\" -u \"" + NBUschedule +"\"";
                            }else{
                                backupArgs=passcode+" "+rmdebug+" backup -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -M \"" + NBUbrm_server + "\" -p \"" + NBUpolicy + "\" -u \"" + NBUschedule +"\"";
                            }

                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0) {
                                backupArgs = backupArgs + " -i " + instance;
                            }
                            Logger.Write(debuglog,backupArgs.Replace(passcode, "XXXX"), 0);
                            Logger.Write(debuglog, Obj.Execute("vcdba_sqlcli.exe",backupArgs) + "\n", 1);
                            // On failure, the backup is cleaned up through backupcleanupall, a
                            // postbackup -r run follows, and the target's exit code is returned.
                            if (Obj.getexit() != 0)
                            {
                                if(backupcleanupall(Obj, rmdebug, vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, debuglog, Querying, distributed, nonotify)!=0){
                                    Logger.Write(debuglog,"Error at cleanup all the backup " + vcdbatimestamp + "\n",0);
                                }

                                exec("rmsql.exe", postbackup_bat, debuglog);     //This command is to make up RMAN Output RC for VC delete task in SCOM
                                Obj.close();
                                return Obj.getexit();
                            }

                            // The includes file is <includes folder><policy>.inc when the role
                            // string contains "Client", and <includes folder><policy>\includes
                            // otherwise. When it exists, it is copied to DataFilePath + "_" +
                            // instance + "_" + database + "_includes"; since DataFilePath ends
                            // with the server name here, that gives, for example,
                            // "D:\RM\Data\HOSTA_(local)_Sales_includes".
                            includes = Obj.getNBUincludesFile();
                            reserved=Obj.isNBUinstalled();
                            if(reserved.Contains("Client")){
                                includes = includes + NBUpolicy+".inc";
                            }else{
                                includes = includes + NBUpolicy+"\\includes";
                            }
                            Logger.Write(debuglog,"Include file is located at "+includes+"\n",1);
                            if(Obj.FileExist(includes)){
                                backupxml=Obj.GetXMLPlain(includes);
                                saveXMLPlain(backupxml,DataFilePath+"_"+instance+"_"+database+"_includes",debuglog);
                            }
					    
                            // A successful backup sends "notify backupip" unless -non was given.
                            if (nonotify == false) {
                                string notifycmd = passcode + " notify backupip";
                                exec("vcdba_sqlcli.exe", notifycmd, debuglog);
                            }
                            Obj.close();
                            return 0;
                        }else{
                            // Here the copy is mounted on a host other than the target, or the
                            // lookup returned "False" or "Not Authorized"; every case ends with 1.
                            if(out_xml.Equals("False")){
                                Logger.Write(debuglog, exec("vcdba_sqlcli.exe", passcode + " backup ", debuglog) + "\n", 1);
                                Obj.close();
                                return 1;
                            }
                            else if (out_xml.Equals("Not Authorized")){ //Wrong username password
                                Obj.close();
                                return 1;
                            }
                            else{
                                Logger.Write(debuglog, "The Virtual Copy is currently mounted at " + out_xml + "\n", 1);
                                Obj.close();
                                return 1;
                            }
                        }
                    }else{
                        // isNBUinstalled returned null for the target.
                        Logger.Write(debuglog, "FAILED\n\n", 1);
                        Logger.Write(debuglog, "The target server " + mountservername + " does not have a probable Veritas Netbackup installed\n", 1);
                        Obj.close();
                        return 1;
                    }
                }
            
                // With remote, postbackup runs rmsql postbackup on the target with -ts naming this
                // host. Otherwise, the backup copy is cleaned up here through backupcleanup and
                // "notify backup" is sent.
                if (POST == true){
                    Logger.Write(debuglog, "<<Postbackup function called>>", 0);
                    if (Querying == true) {
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 0;
                    }
                
                    if(vcdbatimestamp.Equals("")==true){
                        Logger.Write(debuglog, "Virtual Copy Timestamp is not provided\n", 1);
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe",args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 1;
                    }
                    if (remote==true) {
                        Logger.Write(debuglog, "<<Remote Postbackup function called>>", 0);
                        string postbackupArgs = "";
                        if(!database.Equals("")){
                            postbackupArgs =  "postbackup -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -ts \""+System.Net.Dns.GetHostName().ToUpper()+"\" -d \"" + database +"\"";
                        }else{
                            postbackupArgs =  "postbackup -s \"" + sqlservername + "\" -t " + vcdbatimestamp + " -ts \""+System.Net.Dns.GetHostName().ToUpper()+"\"";
                        }

                        if (!instance.Equals("")&& string.Compare(instance, "(local)", true)!=0) {
                            postbackupArgs = postbackupArgs + " -i " + instance;
                        }
                        Logger.Write(debuglog, postbackupArgs + "\n", 1);
                        Obj.Execute("rmsql.exe", postbackupArgs);
                    }else{
                        if(backupcleanup(Obj, rmdebug, vcdbatimestamp, sqlservername, mountservername, database, instance, passcode, debuglog, Querying, distributed, nonotify)!=0){
                            Logger.Write(debuglog,"Error at cleanup the backup " + vcdbatimestamp + "\n", 1);
                            Obj.close();
                            return 1;
                        }
                        if (nonotify == false) {
                            string notifyArgs = passcode + " notify backup";
                            exec("vcdba_sqlcli.exe", notifyArgs, debuglog);
                        }
                    }
                    Obj.close();
                    return 0;
                }
                if (repo == true)
                {
                    Logger.Write(debuglog, "<<Repository function called>>", 0);
                    if (local==true)
                    {
                        // A bare "?" is forwarded to vcdba_sqlcli as a help request.
                        args_full = args_full + " ?";
                        Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                        Obj.close();
                        return 0;
                    }

                    // The repository command is forwarded unchanged to vcdba_sqlcli, and its
                    // exitcode is returned.
                    Logger.Write(debuglog, exec("vcdba_sqlcli",args_full, debuglog) + "\n", 1);
                    if (exitcode != 0)
                    {
                        Obj.close();
                        return exitcode;
                    }
                    else
                    {
                        Obj.close();
                        return 0;
                    }
                }
                // xml without -s (loc) prints usage and returns 1. With -s, SMOGenerateSQLTree
                // uses the -U/-P login. With -D, only DataFilePath is printed.
                if (xml == true)
                {
                    Logger.Write(debuglog, "<<xml function called>>", 0);
                    if (json == false) {
                        if (loc == true)
                        {
                            PrintXmlUsage();
                            return 1;
                        } else {
                            if (SMOGenerateSQLTree(debuglog, sqlservername, instance, loc, DataFilePath, username, password)==false){
                                Obj.close();
                                return 1;
                            }else{
                                Obj.close();
                                return 0;
                            }
                        }
                    } else {
                        Logger.Write(debuglog,DataFilePath,1);
                        Obj.close();
                        return 0;
                    }
                }
                if (listhost == true) {
                    Logger.Write(debuglog, "<<Listhost>>", 0);

                    StringBuilder o2 = new StringBuilder();
                    StringBuilder e2 = new StringBuilder();
                
                    int count = 0;
                    // EnumAvailableSqlServers(false) searches the network rather than only this
                    // machine. Each name found is printed, and the count is printed only when -s
                    // was not given. This branch closes nothing and falls through to the final
                    // return 0.
                    DataTable table = SmoApplication.EnumAvailableSqlServers(false);
                    if (table.Rows.Count > 0) {
                        foreach (DataRow row in table.Rows) {
                            Console.WriteLine("<<" + row["Name"] + ">>");
                            count++;
                            string foundName = (string)row["Name"];
                            Logger.Write(debuglog, "New: "+sqlservername+" Found: "+foundName, 0);
                        }
                    }
                    if (loc == true) {
                        Console.WriteLine(count + " SQL servers found.");
                    }
                
                }else {
                    if (display == true)
                    {
                        Logger.Write(debuglog, "<<display function called>>", 0);
                        if (Querying == true) {
                            PrintDisplayUsage();
                            Obj.close();
                            return 0;
                        }

                        // Display with -rc reads the repository from the secondary through
                        // RCObject and refuses -t.
                        if(rc==true){
                            if(vcdbatimestamp.Equals("")==false){
                                Logger.Write(debuglog,"The combination of -rc and -t arguments is not supported.\n", 1);
                                return 1;
                            }
                            agentUrl = protocol + "://" + backuphost + ":" + portno + "/";
                            Logger.Write(debuglog, "Server is:" + sqlservername + " Target is:" + backuphost, 0);
                            objectUrl =  agentUrl + "RCObject";
                            Logger.Write(debuglog, "Target Server " +backuphost, 0);
                            try{
                                versionKey = OpenHostBaseKey(RegistryHive.LocalMachine, backuphost).OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL");
                            }catch(Exception e){
                                Logger.Write(debuglog,e.ToString(), 0);
                                Logger.Write(debuglog, "\nNetwork path for target server '" + backuphost + "' was not found.\n", 1);
                                Obj.close();
                                return 1;
                            }
                            // A missing Version value throws here, outside the inner try, and ends
                            // the run with 1 in the outer handler.
                            tempVersion = versionKey.GetValue("Version").ToString();

                            if (!tempVersion.Equals(Version))
                            {
                                Logger.Write(debuglog, "The package version is not consistent. Please upgrade to the same version", 1);
                                return 1;	                       
                            }

                            try{
                                WellKnownClientTypeEntry rcEntry = new WellKnownClientTypeEntry(typeof(RCObject),objectUrl);
                                RemotingConfiguration.RegisterWellKnownClientType(rcEntry);

                                Logger.Write(debuglog, "SQLObj:" + objectUrl, 0);
                                RCObject RemObj1 = new RCObject();
                                string repositoryFile = "";
                                // The secondary's own data path is used, so the file read is the
                                // secondary's copy of the repository.
                                repositoryFile = RemObj1.getDataPath();
						
                                repositoryFile = repositoryFile + sqlservername + "\\" + sqlservername + "_" + repositoryFileName;
		    
                                string content = "";
                                content = RemObj1.GetXMLPlain(repositoryFile);
                                Logger.Write(debuglog, "content: " + content + "\n", 0);
                                // A non-empty repository is shown with rcdisplay, or with
                                // rcdisplay_t for a single timestamp.
                                if (content != "")
                                {
                                    if(vcdbatimestamp.Equals("")==true){
                                        rcdisplay(content, sqlservername, database, nodefinstance, instance,debuglog);
                                    }else{
                                        rcdisplay_t(content, sqlservername, database, nodefinstance, instance,vcdbatimestamp,debuglog);				            	
                                    }
                                }else{
                                    Logger.Write(debuglog, "- No remote virtual copies found ", 1);
                                }
                            }catch(Exception e){
                                Logger.Write(debuglog, e.ToString(), 0);
                                if (e.ToString ().Contains("protocol violation") || e.ToString ().Contains("System.Net.Sockets.SocketException")){
                                    Console.WriteLine ("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                                }
                                Logger.Write(debuglog, "Cannot connect to the " + objectUrl, 1);
                                Obj.close();
                                return 1;
                            }
                            Obj.close();
                        }else{
                            // Without -rc, the repository is read through the target agent; a
                            // missing file ends the run with 1.
                            string repositoryFile = "";
                            repositoryFile = Obj.getDataPath();
	                
                            repositoryFile = repositoryFile + sqlservername + "\\" + sqlservername + "_" + repositoryFileName;
                            string content = "";
                            Logger.Write(debuglog, "reading repository from: " + repositoryFile, 0);
                            if (!System.IO.File.Exists(repositoryFile))
                            {
                                Logger.Write(debuglog, "No Virtual Copies found", 1);
                                Obj.close();
                                return 1;
                            }
                            content = Obj.GetXMLPlain(repositoryFile);
                            Logger.Write(debuglog, "content: " + content + "\n", 0);
                        
                            if (content != "")
                            {
                                if(vcdbatimestamp.Equals("")==true){
                                    rcdisplay(content, sqlservername, database, nodefinstance, instance,debuglog);
                                }else{
                                    rcdisplay_t(content, sqlservername, database, nodefinstance, instance,vcdbatimestamp,debuglog);			            	
                                }
                            }else{
                                Logger.Write(debuglog, "- No remote virtual copies found ", 1);
                            }

                            Obj.close();
                        }
                        return 0;

                    }
                    // Remoterun, which create -rc starts on the secondary, finds the RC group and
                    // names a read-only copy for each source VV. It then waits for sync, applies
                    // the copy limit, creates the copies, records them with "update cr" and calls
                    // rcclean back on the -ps host with the result.
                    if(remoteresp==true){
                        Logger.Write(debuglog,"<<REMOTERUN>>\n",1);
                        // RCObject points back to the -ps host, the one that started this run.
                        agentUrl = protocol + "://" + replicahostname + ":" + portno + "/";
                        Logger.Write(debuglog, "Server is:" + sqlservername + " Target is:" + replicahostname, 0);
                        objectUrl=agentUrl+"RCObject";
                        WellKnownClientTypeEntry rcEntry = new WellKnownClientTypeEntry(typeof(RCObject),objectUrl);
                        RemotingConfiguration.RegisterWellKnownClientType(rcEntry);

                        Logger.Write(debuglog, "RCObject:" + objectUrl, 0);
                        RCObject RemObj = new RCObject();

                        ArrayList resident_obj = new ArrayList();
                        ArrayList LUNlist = new ArrayList();

                        string[] vvset=new string[32];
                        string RC_setting="";
                        string rcrulegroup_status="";
                    
                        ArrayList vc_host_list=new ArrayList();
                        int exitCode = 0;
                        int errcode=0;
                        StringBuilder o = new StringBuilder();
                        StringBuilder e = new StringBuilder();
	                
                        try{
                            // The group is looked up from the -rcvv VV name with mode 1. An empty
                            // result marks the run as failed (errcode 1) and skips ahead to the
                            // callback.
                            rcwrapper.SearchRCGroupNameByVVMember(rcrulegroup, 1, ref rcrulegroup_status);

                            if (rcrulegroup_status.Equals(""))
                            {
                                Logger.Write(debuglog,"-Couldn't find RC group\n", 1);
                                Obj.close();
                                errcode = 1;
                            }
                            else
                            {
                                // resident_obj receives the source VVs of the group; each gets a
                                // read-only copy name below.
                                rcwrapper.QuerySourceVvListByRCGroup(rcrulegroup_status, ref resident_obj);
                                Logger.Write(debuglog, "rcgroup : " + rcrulegroup_status+" rcgroupvv: "+rcrulegroup+" vv counts: "+resident_obj.Count, 1);

                                for (int j = 0; j < resident_obj.Count; j++)
                                {
                                    Logger.Write(debuglog, "<<vvlist>> : " + (string)resident_obj[j], 1);
                                    Logger.Write(debuglog, "output : " + o.ToString(), 1);
                                    string showvvCommand="";
                                    string VVname="";
                                    // The showvv -d output is split on spaces, newlines and tabs,
                                    // and the token after the one containing CreationTime becomes
                                    // datestamp. If CreationTime is the last token, k++ reads past
                                    // the end, and the exception sets errcode 1.
                                    showvvCommand="showvv -d "+(string)resident_obj[j];
                                    vcdbaUtilsWrapper.ExecCmd2(0, showvvCommand, o, e, "", "", ref exitCode);
                                    VVname=o.ToString();
                                    Logger.Write(debuglog,VVname,0);
                                    string datestamp="";
                                    vvset=VVname.Split(new char[] {' ','\n','\t'},StringSplitOptions.RemoveEmptyEntries);
                                    for(int k=0;k<vvset.Length;k++){
                                        if(vvset[k].Contains("CreationTime")){
                                            Logger.Write(debuglog,"found:"+vvset[k],0);
                                            k++;
                                            Logger.Write(debuglog,"found:"+vvset[k],0);
                                            datestamp=vvset[k];
                                        }
                                    }
                                    // Name of the read-only copy: datestamp X and timestamp T give
                                    // "rcX_ro_T".
                                    VVname="rc"+datestamp+"_ro_"+vcdbatimestamp;
                                    Logger.Write(debuglog,VVname,1);
                                    vc_host_list.Add(VVname);
                                    // The output builders are cleared after each VV, so one VV's
                                    // output does not carry into the next.
                                    o.Remove(0,o.Length);
                                    e.Remove(0,e.Length);
                                } 

                                for (int j = 0; j < vc_host_list.Count; j++)
                                {
                                    Logger.Write(debuglog, "New VV will be named. " + (string)vc_host_list[j], 1);
                                }

                                // The poll interval is 120000 ms by default, or the -w seconds
                                // times 1000; for example, -w 300 gives 300000 ms. The loop sleeps
                                // before each query and ends when the status is "Synced" or the
                                // group query fails; there is no limit on the number of polls.
                                int wait_timeout_count = 120000; // 2 minutes
                                if (wait_timeout.Equals("") == false) {
                                    wait_timeout_count = int.Parse(wait_timeout) * 1000;
                                }

                                do
                                {
                                    System.Threading.Thread.Sleep(wait_timeout_count);
                                    if (rcwrapper.QueryRCGroupStatus2(rcrulegroup_status, 1, ref RC_setting))
                                    {
                                        Logger.Write(debuglog, "status: " + RC_setting + "\n", 1);
                                    }
                                    else
                                    {
                                        Logger.Write(debuglog, "RCGroup: '" + rcrulegroup_status + "' not valid\n", 1);
                                        errcode = 1;
                                    }
                                } while (!RC_setting.Equals("Synced") && errcode == 0);

                                // After the sync, the same copy limit as in create applies: at the
                                // limit, the oldest copy must not be mounted, and one over the
                                // limit removes it. A failed removal sends rcfail and calls
                                // SetRCOff with "1", but the run continues.
                                if (errcode == 0)
                                {
                                    //Checking the VC number from the "snapshot policy" file
                                    int noMount=0;
                                    int noVC=0;
                                    string VC_to_remove="";

                                    string timestampremove = "";
                                    // timestampremove receives the oldest copy, as currentVC does
                                    // in create.
                                    int currentRE = listsnapshot(sqlservername, instance, database, ref timestampremove, debuglog, distributed, ref noMount);

                                    Logger.Write(debuglog, "CurrentVCno :" + currentRE + " noVC: " + noVC + " noMount: " + noMount, 0);

                                    if (database.Equals(""))
                                    {
                                        VC_to_remove = QueryPolicyNo_INST(ref noVC, sqlservername, instance, debuglog);
                                    }
                                    else
                                    {
                                        VC_to_remove = QueryPolicyNo(ref noVC, sqlservername, instance, debuglog);
                                    }
                                    Logger.Write(debuglog, "CurrentVCno :" + currentRE + " noVC: " + noVC, 0);

                                    // A limit of 0 means 256, as in create.
                                    if (noVC == 0) noVC = 256;

                                    if (currentRE>=noVC)
                                    {
                                        string mountedat = MountServer(timestampremove, sqlservername, ref foundinstance, ref founddatabase, debuglog, distributed , ref PluginPlatformVersion);

                                        if(mountedat.Equals("")==false){
                                            Logger.Write(debuglog, "- The Virtual Copy \"" + timestampremove + "\" is mounted at " + mountedat + ".\n\n Can't remove the oldest Virtual Copy. Creation Abort!!\n", 1);
                                            Obj.close();
                                            return 1;
                                        }
                                    }
                                    //Check total No of VC
                                    if (currentRE+1 > noVC && VC_to_remove.Equals("true")){
                                        string removeArgs="";
                                        removeArgs = passcode + " remove -s \"" + sqlservername + "\" -d \"" + database + "\" -t "+timestampremove;
                                        if (!instance.Equals("")&& string.Compare(instance, "(local)", true)!=0){
                                            removeArgs = removeArgs + " -i \"" + instance + "\"";
                                        }
                                        Logger.Write(debuglog, "The total number of virtual copy is exceed the policy no [" + noVC + "]" + "\n\nThe oldest virtual copy will be removed\n",1);

                                        // After a successful removal Obj is closed, but the loop
                                        // below still runs, because the read-only copies are
                                        // created through vcdbaUtilsWrapper, not through Obj.
                                        if (RemoveClean(Obj, timestampremove,sqlservername, mountservername, database, instance, passcode, removeArgs,debuglog, Querying, true, true, nonotify)==0){
                                            Obj.close();
                                        }else{
                                            Logger.Write(debuglog,"- Failed to remove the '" + timestampremove + "'",1);
                                            Obj.close();
                                            if (nonotify == false) {
                                                RemObj.Execute("vcdba_sqlcli.exe", passcode + " notify rcfail");
                                            }
                                            SetRCOff(debuglog,sqlservername,instance,database,vcdbatimestamp,"1");
                                        }
                                    }

                                    // Creates one read-only copy per source VV; resident_obj[j]
                                    // pairs with vc_host_list[j] because both lists were filled in
                                    // the same loop. If creation j fails, copies 0 to j-1 are
                                    // removed again, rcfail is sent, and the run returns 1 without
                                    // the rcclean callback.
                                    for (int j = 0; j < vc_host_list.Count; j++)
                                    {
                                        string str = "";
                                        str = "Tpd::rtpd {creategroupsv -ro "+(string)resident_obj[j]+":"+(string)vc_host_list[j]+"}";
                                        Logger.Write(debuglog, "COMMAND:" + str, 0);
                                        vcdbaUtilsWrapper.ExecCmd2(0, str, o, e, "", "", ref exitCode);
                                        if (exitCode != 0) {
                                            //remove the RO that already exist
                                            for(int created=0;created<j;created++){
                                                str = "Tpd::rtpd {removevv "+(string)vc_host_list[created]+"}";
                                                Logger.Write(debuglog, "COMMAND:" + str, 0);
                                                vcdbaUtilsWrapper.ExecCmd2(0, str, o, e, "", "", ref exitCode);
                                                if (exitCode != 0) { 
                                                    Logger.Write(debuglog, "Problem at removing "+(string)vc_host_list[created], 0); 
                                                }
                                            }
                                            if (nonotify == false) {
                                                RemObj.Execute("vcdba_sqlcli.exe", passcode + " notify rcfail");
                                            }
                                            SetRCOff(debuglog,sqlservername,instance,database,vcdbatimestamp,"1");
                                            return 1;
                                        }
                                    }
                                    // update cr records the copies together with their RC group. A
                                    // failure sends rcfail and calls SetRCOff with "1".
                                    string updatecmd;
                                    if (database.Equals("")==true){
                                        updatecmd = passcode + " update cr -t "+ vcdbatimestamp +" -s \""+sqlservername+"\" -rcg \""+rcrulegroup_status+"\"";
                                    }else{
                                        updatecmd = passcode + " update cr -t " + vcdbatimestamp + " -d \"" + database + "\" -s \"" + sqlservername + "\" -rcg \"" + rcrulegroup_status + "\"";
                                    }
		                        
                                    if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0){
                                        updatecmd = updatecmd + " -i \"" + instance + "\"";
                                    }
		                         
                                    if (nonotify) {
                                        updatecmd += " -non ";
                                    }
                                    string check=exec("vcdba_sqlcli",updatecmd, debuglog);
                                    if(exitcode!=0){
                                        Logger.Write(debuglog, "Error during updating the Repository\n",1);
                                        if (nonotify == false) {
                                            RemObj.Execute("vcdba_sqlcli.exe", passcode + " notify rcfail");
                                        }
                                        SetRCOff(debuglog,sqlservername,instance,database,vcdbatimestamp,"1");
                                    }
                                }
                            }
                        }catch (Exception e1) {
                            // Any exception in the steps above sets errcode 1, so the callback
                            // reports a failure.
                            Logger.Write(debuglog, e1.Message, 1);
                            errcode = 1;
                        }
                        Obj.close();
			        
                        //self doc back
                        try{
                            string callbackArgs;
                            // Callback to the -ps host: its rcclean branch passes the -rccode
                            // value, 0 or 1, to SetRCOff. No passcode is included, because that
                            // run derives its own.
                            callbackArgs = "rcclean  -t \"" + vcdbatimestamp + "\" -d \"" +database+"\" -s \"" + sqlservername + "\" -rccode "+errcode;
                
                            if (!instance.Equals("") && string.Compare(instance, "(local)", true)!=0){
                                callbackArgs = callbackArgs + " -i \"" + instance + "\"";
                            }

                            Logger.Write(debuglog, "command: " + callbackArgs, 0);
                            RemObj.backExecute("rmsql.exe", callbackArgs);
                            if (nonotify == false) {
                                callbackArgs = passcode + " notify rc";
                                RemObj.Execute("vcdba_sqlcli.exe", callbackArgs);
                            }
                        }catch (Exception e3) {
                            Logger.Write(debuglog, e3.Message, 1);
                        }

                        // remoterun returns 0 even when errcode is 1; the result travels only
                        // through the callback.
                        return 0;
                    }
                    // Analyze returns 1 for a help request, asks for confirmation with -f, and
                    // pushes the local repository copy, when there is one, to the target before
                    // vcdba_sqlcli runs there.
                    if(Analyze == true){
                        Logger.Write(debuglog,"<<Analyze>>\n", 0);
             
                        if (Querying == true) {
                            Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full + " ? ", debuglog) + "\n", 1);
                            return 1;
                        }
                        if(f==true){
                            Logger.Write(debuglog,"\nWith -f flag, we'll remove ALL the VVs that do not belong to this Instance/Database.",1);
                            Logger.Write(debuglog,"\nAre you sure you want to continue? (yes/no)-->",1);
                            string answer = Console.ReadLine();
                            // Only the exact lower-case answer "yes" continues.
                            if (string.Compare(answer,"yes") == 0) {
                                Logger.Write(debuglog,"Confirmed. User actually wants analyze to remove",0);
                            } else {
                                Logger.Write(debuglog,"User aborted analyze -f.",0);
                                return 1;
                            }
                        }
                        string repositoryFile = "";
                        string localRepositoryFile = "";
                        repositoryFile = Obj.getDataPath();			
                        repositoryFile = repositoryFile + sqlservername + "\\" + sqlservername + "_" + repositoryFileName;

                        // The local repository is
                        // <DataFilePath><server>\<server>_RCSQLServerRepository.xml; the target
                        // path uses the target agent's data path instead.
                        localRepositoryFile = DataFilePath+sqlservername;
                        localRepositoryFile = localRepositoryFile + "\\" + sqlservername + "_" + repositoryFileName;
                        if(System.IO.File.Exists(localRepositoryFile)){
                            string repository = GetXMLPlain(localRepositoryFile, debuglog);
                            Obj.saveXMLPlain(repository, repositoryFile);
                        }
                        // Without -s, args_full contains no -s, so the resolved host name is
                        // appended.
                        if(loc==true){
                            args_full= args_full+" -s \""+sqlservername+"\"";
                        }
                        // Analyze has no return of its own and reaches the final return 0.
                        Logger.Write(debuglog,Obj.Execute("vcdba_sqlcli.exe",args_full),1);
                        Obj.close();
                    }else if(Report==true){
                        Logger.Write(debuglog,"<<Report>>\n", 0);
                        // Report requires a full output path. The report is generated on the
                        // target and copied here byte for byte.
                        if(Querying==true){
                            PrintReportUsage();
                            return 1;
                        }
                        if(outputdirectory.Equals("") == true){
                            PrintReportUsage();
                            Logger.Write(debuglog,"-output file location is required\n",1);
                            return 1;
                        }
                        bool ERROR_FLAG = false;
                        //check this directory format
                        if (outputdirectory.Length < 3) {
                            // The path must be at least 3 characters long with ':' as its second
                            // character, like "C:\out", or start with '/' on a system whose
                            // separator is '/'. "out" and "\\srv\x" are refused.
                            ERROR_FLAG = true;
                        } else if (outputdirectory[1] != ':' && !(Path.DirectorySeparatorChar == '/' && outputdirectory[0] == '/')) {
                            ERROR_FLAG = true;
                        }
                   
                        if (ERROR_FLAG) {
                            Logger.Write(debuglog,"ERROR: Full path is required to save the output.",1);
                            PrintReportUsage();
                            return -1;
                        }
                   
                        try
                        {
                            // GetLifetimeService on the proxy is a remote call, so an unreachable
                            // agent surfaces here and the run returns -1.
                            System.Runtime.Remoting.Lifetime.ILease   lease   =   (System.Runtime.Remoting.Lifetime.ILease)   System.Runtime.Remoting.RemotingServices.GetLifetimeService(Obj);
                            lease.Renew (TimeSpan.FromHours (10));  //Lease has to get renewed to be able to keep communicating with the server.
                        }catch (System.Net.Sockets.SocketException e1) {
                            Logger.Write("ERROR: Could not connect to Recovery Manager on "+mountservername);
                            Logger.Write(debuglog,e1.ToString(),1);
                            return -1;	
                        }catch (Exception e1) {
                            Logger.Write(debuglog, "ERROR: Could not connect to Recovery Manager on "+mountservername);
                            Logger.Write(debuglog,e1.ToString(),0);
                            return -1;
                        }

                        //check the output directory format
                        if (outputdirectory[outputdirectory.Length-1] != '\\') {
                            // A trailing backslash is added so that the file name can be appended
                            // directly.
                            outputdirectory += '\\';
                        }

                        try{
                            if (!Directory.Exists(outputdirectory)) 
                            {
                                Directory.CreateDirectory(outputdirectory);
                            }
                        }catch (Exception es) {
                            Logger.Write(debuglog,"ERROR: Failed to create output folder <" + outputdirectory + ">",1);
                            return -1;
                        }
                        Logger.Write(debuglog,"Command to run RMReport on <"+mountservername + "> and output to <"+outputdirectory+">\n", 1);
                        Logger.Write(debuglog,"This might take a few minutes depending on the amount of information collected..\n",1);
                        Logger.Write(debuglog,"Please wait.....\n",1);

                        string fileNameWithPath = "";
                        string fname = "";
                        // GenerateRMReport returns false when the target cannot produce a report.
                        // On true, it fills the remote path and the bare file name.
                        if ( Obj.GenerateRMReport(ref fileNameWithPath, ref fname) ) {
                            // FileMode.CreateNew throws when the file already exists. That
                            // exception is not caught here, so it ends the run with 1 in the outer
                            // handler rather than -1.
                            FileStream fs = new FileStream(outputdirectory + fname, FileMode.CreateNew);
                            BinaryWriter w = new BinaryWriter(fs);
                            try{
                                Logger.Write(debuglog,"Getting binary file from '" + fileNameWithPath + "'",0);
                                // The whole file comes back in a single call, and
                                // closeBinaryFileHandle runs on both success and failure.
                                w.Write(Obj.getBinaryFileContent(fileNameWithPath));
                            }catch (Exception ex) {
                                Logger.Write(debuglog,"ERROR: Failed to open generated report file on remote system.",1);
                                Logger.Write(debuglog,ex.ToString(),0);
                                Obj.closeBinaryFileHandle();
                                fs.Close();
                                return -1;
                            }
                            Obj.closeBinaryFileHandle();
                            fs.Close();
                            Logger.Write(debuglog, "Report file is saved to " + outputdirectory + fname + "\n",1);
                            Logger.Write(debuglog, "Report is done.\n",1);
                        }else{
                            Logger.Write(debuglog,"ERROR: Unable to generate report file on remote system.",1);
                            return -1;
                        }
                        return 0;
                    }else if(policy == true){
                        Logger.Write(debuglog,"<<policy functions called>>", 0);
                        if (Querying == true){
                            Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                            Obj.close();
                            return 0;
                        }
                        // The instance policy (-in) and the database policy (-n) together may not
                        // exceed 500, and a value that is not given is queried from the current
                        // settings. For example, -in 300 -n 250 is refused (550), while -in 300
                        // alone with a stored database policy of 150 passes (450). A refusal
                        // returns 0, not 1.
                        int return_queryvalue = 0;
                        if(!inservernumber.Equals("") && !databasenumber.Equals("")){
                            if((int.Parse(inservernumber)+int.Parse(databasenumber))>500){
                                Logger.Write(debuglog,"\nThe sum of (instance policy + database policy) exceeds the limit of 500.\n", 1);
                                Obj.close();
                                return 0;                                    
                            }
                            Logger.Write(debuglog, "1) The sum of -n and -in is within the range.",0);
                        }else if(!inservernumber.Equals("") && databasenumber.Equals("")){
                            // With only -in, QueryPolicyNo supplies the database policy; with only
                            // -n, QueryPolicyNo_INST supplies the instance policy.
                            QueryPolicyNo(ref return_queryvalue, sqlservername, instance, debuglog);
                            Logger.Write(debuglog, "Queried -n is: "+return_queryvalue,0);
                            if((int.Parse(inservernumber)+return_queryvalue)>500){
                                Logger.Write(debuglog,"\nThe sum of (instance policy + database policy) exceeds the limit of 500.\n", 1);
                                Obj.close();
                                return 0;                                    
                            }
                            Logger.Write(debuglog, "2) The sum of -n and -in is within the range.",0);
                        }else if(inservernumber.Equals("") && !databasenumber.Equals("")){
                            QueryPolicyNo_INST(ref return_queryvalue, sqlservername, instance, debuglog);
                            Logger.Write(debuglog, "Queried -in is: "+return_queryvalue,0);
                            if((return_queryvalue+int.Parse(databasenumber))>500){
                                Logger.Write(debuglog,"\nThe sum of (instance policy + database policy) exceeds the limit of 500.\n", 1);
                                Obj.close();
                                return 0;                                    
                            }
                            Logger.Write(debuglog, "3) The sum of -n and -in is within the range.",0);
                        }else {
                            Logger.Write(debuglog, "4) -in and -n are both empty.",0);
                            //make sure syntax is correct
                            if (!q) {
                                // With neither -n nor -in, only a -q query goes on to
                                // vcdba_sqlcli; anything else prints usage and returns 0.
                                Logger.Write(debuglog,"\nIncorrect Policy usage. Please see: RMSql policy ?\n", 1);
                                Obj.close();
                                return 0; 
                            }
                        }
                        Logger.Write(debuglog,args_full.Replace(passcode, "XXXX"), 0);
                        // vcdba_sqlcli runs the policy command itself, and its exitcode is
                        // returned.
                        Logger.Write(debuglog, exec("vcdba_sqlcli", args_full, debuglog) + "\n", 1);
                        if (exitcode != 0)
                        {
                            Obj.close();
                            return exitcode;
                        }else{
                            Obj.close();
                            return 0;
                        }
                    }else{
                        // Every command not matched above, such as update, listbackup or
                        // deletebackup, is forwarded unchanged to vcdba_sqlcli, and its exitcode
                        // is returned.
                        Logger.Write(debuglog, "<<Other functions called>>", 0);
                        if (Querying == true)
                        {
                            Logger.Write(debuglog, exec("vcdba_sqlcli.exe", args_full, debuglog) + "\n", 1);
                            Obj.close();
                            return 0;
                        }
                        Logger.Write(debuglog, exec("vcdba_sqlcli", args_full, debuglog) + "\n", 1);
                        if (exitcode != 0)
                        {
                            Obj.close();
                            return exitcode;
                        }else{
                            Obj.close();
                            return 0;
                        }
                    }
                }
            }catch(Exception e)
            {
                // Any exception after the remoting setup ends the run with 1, with the connection
                // hint when the text points to a protocol or socket error.
                Logger.Write(debuglog, e.ToString(),0);
                if (e.ToString ().Contains("protocol violation") || e.ToString ().Contains("System.Net.Sockets.SocketException")){
                    Console.WriteLine ("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
                }
                return 1;
            }
            // Reached only by the branches that do not return themselves: listhost and analyze.
            return 0;
        }
        // Banner and usage for a run with no arguments; the exit code is 0.
        Console.WriteLine ("RMSQL: Recovery Manager for MS SQL Server, Version 3.0.1 \nCopyright (C) 2006-2009 ZENTETRA Inc. All rights reserved.\n\n");
        PrintUsage();
        return 0;

    }catch(Exception e){
        // Any exception that escapes ends the run with exit code 1.
        if (e.ToString ().Contains("protocol violation") || e.ToString ().Contains("System.Net.Sockets.SocketException")){
            Console.WriteLine ("-You have invalid protocol setting or the agent is not started. \nMake sure all the hosts using the same port and protocol. Then restart the service to resolve this issue.");
        }
        // debuglog is declared inside the argument branch and is out of scope here, so this
        // overload without a log path is used.
        Logger.Write(e.ToString());
    }
    return 1;
}

}
}
