using System.ServiceProcess;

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

	}
}
