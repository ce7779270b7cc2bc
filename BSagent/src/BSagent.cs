using System;
using System.ServiceProcess;
using System.Security.Principal;
using Microsoft.Win32;

namespace BSagent
{
	partial class BSagent
	{
		private static System.Diagnostics.EventLog eAppLog;

		/// <summary>
		/// Static, so the exit code can be read without a BSagent instance.
		/// </summary>
		public static int getexit()
		{		
			return exitcode;
		}

		/// <summary>
		/// The registry hive of the host named: this machine's own when it is this machine,
		/// else the remote one.
		/// </summary>
		static RegistryKey OpenHostBaseKey(RegistryHive hive, string host)
		{
			if (hive == RegistryHive.LocalMachine && string.Compare(host, System.Net.Dns.GetHostName(), true) == 0)
				return Registry.LocalMachine;
			return RegistryKey.OpenRemoteBaseKey(hive, host);
		}

		/// <summary>
		/// The user's SID; where the platform has none, the Unix user's (S-1-22-1-uid).
		/// </summary>
		static SecurityIdentifier UserSid(WindowsIdentity identity)
		{
			try
			{
				return identity.User;
			}
			catch (NotImplementedException)
			{
				return new SecurityIdentifier("S-1-22-1-" + identity.Token);
			}
		}

	}
}
