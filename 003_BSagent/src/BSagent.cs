using System.ServiceProcess;
using EventLogLib;
using EventIDRes;
using AppSettingsUtil;

namespace BSagent
{
	partial class BSagent
	{
		public const int	listsnapshot_array_range = 512;
		private static System.Diagnostics.EventLog eAppLog;

		/// <summary>
		/// Static, so the exit code can be read without a BSagent instance.
		/// </summary>
		public static int getexit()
		{		
			return exitcode;
		}

	}
}
