// Stand-in for the VcdbaUtils library: runs the storage array's CLI (cli.exe, itself a stand-in
// here) with one command and hands back what it printed.
using System;
using System.Diagnostics;
using System.Text;

namespace VcdbaUtils
{
    [Serializable]
    public class VcdbaUtilsWrapper
    {
        public int ExecCmd2(int mode, string command, StringBuilder output, StringBuilder error, string user, string password, ref int exitcode)
        {
            Process cli = new Process();
            cli.StartInfo.FileName = "cli.exe";
            cli.StartInfo.Arguments = command;
            cli.StartInfo.UseShellExecute = false;
            cli.StartInfo.RedirectStandardOutput = true;
            cli.StartInfo.RedirectStandardError = true;
            cli.Start();
            output.Append(cli.StandardOutput.ReadToEnd());
            error.Append(cli.StandardError.ReadToEnd());
            cli.WaitForExit();
            exitcode = cli.ExitCode;
            return exitcode;
        }
    }
}
