// Stand-in for SQL Server and its management API (SMO); no SQL Server runs here. Servers,
// instances, logins and databases come from one plain description file, named by the
// SQLSERVERS environment variable, else sqlservers.txt beside the programs. One record a line,
// fields separated by '|', '#' starts a comment; <target> is SERVER for a default instance or
// SERVER\INSTANCE:
//   instance|<target>|<product>|<edition>|<product level>|<version>|<clustered True/False>
//   login|<target>|<login>|<sysadmin or user>
//   database|<target>|<name>|<size MB>|<system True/False>|<primary file path>|<owner>|<status>
// A target not described fails as an unreachable server does. Windows authentication (LoginSecure)
// connects as the user running; a SQL Server login connects only where it is described.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public string ServerInstance;
        public bool LoginSecure { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
            LoginSecure = true;
            Login = "";
        }

        public string CurrentLogin()
        {
            return LoginSecure || string.IsNullOrEmpty(Login) ? Environment.UserName : Login;
        }

        public object ExecuteScalar(string sql)
        {
            // Only a query holding IS_SRVROLEMEMBER('role') is answered, and any other SQL throws
            // SmoException, unlike SMO, which sends any statement to the server. The answer is 1
            // when the described login records for this target and current login include the role,
            // ignoring case, and 0 otherwise.
            Match role = Regex.Match(sql, @"IS_SRVROLEMEMBER\s*\(\s*'(\w+)'\s*\)", RegexOptions.IgnoreCase);
            if (!role.Success)
                throw new Microsoft.SqlServer.Management.Smo.SmoException("The SQL Server stand-in answers IS_SRVROLEMEMBER only: " + sql);
            Microsoft.SqlServer.Management.Smo.Description.Require(this);
            return Microsoft.SqlServer.Management.Smo.Description.Roles(ServerInstance, CurrentLogin()).Contains(role.Groups[1].Value.ToLower()) ? 1 : 0;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public class SmoException : Exception
    {
        public SmoException(string message) : base(message) { }
    }

    public enum SqlSmoState { Pending, Creating, Existing, ToBeDropped, Dropped }

    [Flags]
    public enum DatabaseStatus { Normal = 1, Restoring = 2, RecoveryPending = 4, Recovering = 8, Suspect = 16, Offline = 32, Standby = 64, Shutdown = 128, EmergencyMode = 256, AutoClosed = 512, Inaccessible = 1024 }

    public static class Description
    {
        public static IEnumerable<string[]> Records(string kind)
        {
            string path = Environment.GetEnvironmentVariable("SQLSERVERS");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlservers.txt");
            if (!File.Exists(path))
                return new string[0][];
            return File.ReadAllLines(path).Where(l => !l.TrimStart().StartsWith("#"))
                .Select(l => l.Split('|').Select(f => f.Trim()).ToArray()).Where(f => f[0] == kind);
        }

        public static string[] Instance(string target)
        {
            return Records("instance").FirstOrDefault(f => string.Compare(f[1], target, true) == 0);
        }

        public static string[] Require(ServerConnection connection)
        {
            string[] instance = Instance(connection.ServerInstance);
            if (instance == null)
                throw new SmoException("Failed to connect to server " + connection.ServerInstance + ": the server was not found or was not accessible.");
            if (!connection.LoginSecure && Roles(connection.ServerInstance, connection.Login).Count == 0)
                throw new SmoException("Login failed for user '" + connection.Login + "'.");
            return instance;
        }

        public static List<string> Roles(string target, string login)
        {
            return Records("login").Where(f => string.Compare(f[1], target, true) == 0 && string.Compare(f[2], login, true) == 0)
                .Select(f => f[3].ToLower()).ToList();
        }
    }

    public class Information
    {
        private readonly string[] f;
        internal Information(string[] record) { f = record; }
        public string Product { get { return f[2]; } }
        public string Edition { get { return f[3]; } }
        public string ProductLevel { get { return f[4]; } }
        public string VersionString { get { return f[5]; } }
        public Version Version { get { return new Version(f[5]); } }
        public bool IsClustered { get { return bool.Parse(f[6]); } }
        public SqlSmoState State { get { return SqlSmoState.Existing; } }
    }

    public class Database
    {
        internal Server Parent;
        internal string[] f;
        public string Name { get { return f[2]; } }
        public double Size { get { return double.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture); } }
        public bool IsSystemObject { get { return bool.Parse(f[4]); } }
        public string PrimaryFilePath { get { return f[5]; } }
        public string Owner { get { return f[6]; } }
        public DatabaseStatus Status { get { return (DatabaseStatus)Enum.Parse(typeof(DatabaseStatus), f[7], true); } }
        public bool IsDbOwner
        {
            get
            {
                string login = Parent.ConnectionContext.CurrentLogin();
                return string.Compare(Owner, login, true) == 0 || Description.Roles(Parent.Target, login).Contains("sysadmin");
            }
        }
    }

    public class DatabaseCollection
    {
        private readonly List<Database> list;
        internal DatabaseCollection(List<Database> databases) { list = databases; }
        public int Count { get { return list.Count; } }
        public Database this[int index] { get { return list[index]; } }
        public Database this[string name] { get { return list.FirstOrDefault(d => string.Compare(d.Name, name, true) == 0); } }
    }

    public class Server
    {
        public ServerConnection ConnectionContext { get; private set; }
        internal string Target { get { return ConnectionContext.ServerInstance; } }

        public Server(string name) : this(new ServerConnection(name)) { }

        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
        }

        public string Name { get { return Target.ToUpper(); } }

        public string InstanceName
        {
            get { Description.Require(ConnectionContext); int at = Target.IndexOf('\\'); return at < 0 ? "" : Target.Substring(at + 1); }
        }

        public Information Information { get { return new Information(Description.Require(ConnectionContext)); } }

        public DatabaseCollection Databases
        {
            get
            {
                Description.Require(ConnectionContext);
                return new DatabaseCollection(Description.Records("database").Where(f => string.Compare(f[1], Target, true) == 0)
                    .Select(f => new Database { Parent = this, f = f }).ToList());
            }
        }
    }

    public static class SmoApplication
    {
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            foreach (string[] f in Description.Records("instance"))
                table.Rows.Add(f[1].ToUpper());
            return table;
        }
    }
}
