/*
 * Supports the agent's mount and environment checks. MountServer reads a per-server XML repository
 * from a folder named in the registry, finds the snapshot with a given timestamp, checks its owner
 * against the caller's SID, and counts sibling snapshots that carry an Exposure element.
 * Inservecheck and InserveLevelcheck send commands through PipeExecute and pull a serial number or
 * version out of the whitespace-split output; checklicense does a simpler text test. exec runs an
 * external process and leaves its exit code in the shared static exitcode, while change,
 * GetXMLPlain and the save helpers rewrite text files under the install path.
 */
using System;

using System.Xml;
using System.IO;
using System.Diagnostics;
using vcdbaPSlib;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace BSagent
{
   partial class BSagent
    {
        private static String recovery_manager_version = "";
        /// <summary>
        /// Holds the exit code of the last process that exec saw exit; it is -1 until then and each
        /// later exec call overwrites it, so read it straight after the call.
        /// </summary>
        private static int exitcode = -1;

        /// <summary>
        /// Returns the Exposure text of the snapshot whose VCTimestamp matches, "Not Authorized" on
        /// an ownership mismatch, or "False" when the file, the node or the query fails. Through
        /// the ref parameters it reports the instance and database names found above that snapshot.
        /// It also adds to the caller's mountcounts the number of sibling snapshots that have an
        /// Exposure child.
        /// </summary>
        private static string MountServer(string timestamp, string server, ref string instance, ref string database, String log,bool dr, ref int mountcounts)
        {

            Logger.Write(log, "<<MountServer>>", 0);
           
            String result = "";

            // The third argument is used only when the key exists but has no DataFilePath value;
            // if the key itself is absent GetValue returns null.
            string RepPath = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "DataFilePath", @"C:\Program Files\ZENTETRA\VCDBA\SQL\Data\");
            String RepFile = "";
            // dr picks the alternate file name. For example, server "sql1" with dr false gives
            // DataFilePath + "SQL1\SQL1_SQLServerRepository.xml", so DataFilePath must end with a
            // backslash.
            if (!dr)
            {
                RepFile = server.ToUpper() + "_SQLServerRepository.xml";
            }
            else
            {
                RepFile = server.ToUpper() + "_RCSQLServerRepository.xml";
            }
            RepPath = RepPath + server.ToUpper() + "\\" + RepFile;

            if (System.IO.File.Exists(RepPath))
            {
                   AppDomain MyDomain = Thread.GetDomain();
                     
                   // Threads in this domain get a Windows principal. The SID compared with
                   // Ownership records below comes from the current process token.
                   MyDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                   WindowsIdentity MyIdentity = new WindowsIdentity(WindowsIdentity.GetCurrent().Token);
                   Logger.Write(log, "current user:" + WindowsIdentity.GetCurrent().Name, 0);
                   SecurityIdentifier sp = UserSid(MyIdentity);
                   Logger.Write(log, "security ID:" + sp.Value, 0);
                   String currentsid = sp.Value;
                   // When set, system skips the ownership check. It is set for the LocalSystem
                   // account, or when RMSQL_BYPASS holds any non-empty value.
                   bool system = false;
                   if (MyIdentity.Name.ToString().Equals("NT AUTHORITY\\SYSTEM"))
                   {
                       system = true;
                   }

                   String RMSQL_BYPASS;
                   try
                   {
                       RMSQL_BYPASS = System.Environment.GetEnvironmentVariable("RMSQL_BYPASS");
                       if (string.IsNullOrEmpty(RMSQL_BYPASS))
                       {
                           Logger.Write(log, "RMSQL_BYPASS is not set...", 0);
                       }
                       else
                       {
                           Logger.Write(log, "RMSQL_BYPASS is set...", 0);
                           system = true;
                       }
                   }

                   catch (Exception ex)
                   {
                       Logger.Write(log, ex.ToString(), 0);
                   }


                   XmlDocument xmlDoc = new XmlDocument();

                   Logger.Write(log, "The repository file is existed " + RepPath, 0);
                   
                   xmlDoc.Load(RepPath);
                   string searchString = "";

                   // The timestamp goes into the predicate unquoted, so the match is numeric. For
                   // example, 12345 gives //SQLServerRepository//Snapshot[VCTimestamp=12345]. Text
                   // that is not a valid XPath token makes SelectSingleNode throw, which is
                   // handled below as not found.
                   searchString = "//SQLServerRepository//Snapshot[VCTimestamp=" + timestamp + "]";
                   
                   Logger.Write(log, "SearchString: " + searchString, 0);
                   XmlNode foundNode;

                   XmlNode parentNode;

                   XmlNode childNode;
                   try
                   {
                       foundNode = xmlDoc.SelectSingleNode(searchString);
                   }
                   catch (Exception ex)
                   {
                       Logger.Write(log, ex.ToString(), 0);
                       if (ex.ToString().Contains("has an invalid token"))
                       {
                           string message = timestamp + " is not found\n";
                           Logger.Write(log, message, 1);
                       }
                       return "False";
                   }
                   
                    // parentNode keeps the matched Snapshot element for the sibling count after
                    // the ownership loop.
                    parentNode = foundNode;
                    if (foundNode != null)
                     {
                            foundNode = foundNode.FirstChild;
                            // The layout is told apart by depth. If the Snapshot's grandparent is
                            // a Database element, its first child's text is the database name, and
                            // the instance name comes from that Database's grandparent. Otherwise
                            // the grandparent itself holds the instance name and database keeps
                            // the caller's value.
                            if (foundNode.ParentNode.ParentNode.ParentNode.Name.Equals("Database"))
                            {
                                database = foundNode.ParentNode.ParentNode.ParentNode.FirstChild.FirstChild.Value;
                                instance = foundNode.ParentNode.ParentNode.ParentNode.ParentNode.ParentNode.FirstChild.FirstChild.Value;
                            }
                            else
                            {
                                instance = foundNode.ParentNode.ParentNode.ParentNode.FirstChild.FirstChild.Value;
                            }
                         
                            Logger.Write(log, "database should be: " + database + " instance should be: " + instance, 0);
                            // Walks every child of the snapshot. The last Exposure text seen
                            // becomes the result. An Ownership SID that differs from the caller's,
                            // ignoring case, ends the call with "Not Authorized" unless system is
                            // set.
                            do
                            {
                                Logger.Write(log, "Find " + foundNode.Name, 0);
                                if (foundNode.Name.Equals("Exposure"))
                                {
                                    result = foundNode.FirstChild.Value;
                                }
                                if (foundNode.Name.Equals("Ownership", StringComparison.InvariantCultureIgnoreCase) && !system)
                                {
                                    string rec = foundNode.FirstChild.Value;
                                    if (String.Compare(rec, currentsid, true) != 0)
                                        {
                                            Logger.Write(log, "This Virtual Copy is not owned by you ", 1);
                                            Logger.Write(log, "Record '" + rec + "'", 0);
                                            Logger.Write(log, "Current '" + currentsid + "'", 0);
                                            
                                            return "Not Authorized";
                                        }
                                        else
                                        {
                                            Logger.Write(log, "This Virtual Copy is owned by you ", 0);
                                        }
                                }
                                
                                foundNode = foundNode.NextSibling;
                            } while (foundNode != null);
                        
                        // Moves to the Snapshot's parent and scans all its children, the matched
                        // snapshot included. The counted flag makes each Snapshot add at most one,
                        // however many Exposure children it has. For example, three snapshots of
                        // which two are exposed add 2.
                        parentNode = parentNode.ParentNode;
                        parentNode = parentNode.FirstChild;
                        do
                        {
                            Logger.Write(log, "Find " + parentNode.Name, 0);
                            if (parentNode.Name.Equals("Snapshot"))
                            {
                                childNode = parentNode.FirstChild;
                                bool counted = false;
                                do
                                {
                                    Logger.Write(log, "Find " + childNode.Name, 0);
                                    if (childNode.Name.Equals("Exposure") && !counted)
                                    {
                                        Logger.Write(log, "Count One ", 0);
                                        mountcounts = mountcounts + 1;
                                        counted = true;
                                    }
                                    childNode = childNode.NextSibling;
                                } while (childNode != null);
                            }
                            parentNode = parentNode.NextSibling;
                        }while(parentNode!= null);


                    }
                    
                    else
                    {
                        Logger.Write(log, "- '" + timestamp + "' is not found\n", 1);
                        return "False";
                    }

             }
            else
            {
                Logger.Write(log, "The repository file does not exist at " + RepPath + "\n", 0);
                Logger.Write(log, "The repository file does not exist at " + RepPath + "\n", 0);
                Logger.Write(log, "We can't find any virtual copy record under SQL server: " + server + "\n", 1);
                return "False";
            }
            // mountcounts is cumulative: it starts from whatever the caller passed in, not from
            // zero.
            Logger.Write(log, "Total Mount is " + mountcounts, 0);
            return result;
        }

        /// <summary>
        /// Checks that the system reached through SQLObj is the same one the local side reports. It
        /// returns true only when the local serial is non-empty and equals the remote serial
        /// exactly.
        /// </summary>
        private static bool Inservecheck(SQLObject SQLObj, LocalObject LocalObj, string log)
        {

            Logger.Write(log, "<<Inservecheck>>", 0);
            Logger.Write(log, "InServ Checking...", 0);
            string result = LocalObj.PipeExecute(" showsys -d ");
            string r_result;

            // Splitting on space, tab and newline leaves empty pieces wherever whitespace repeats.
            // The Trim test below skips these pieces, so the count runs over real tokens only.
            char[] delimiterChars = { ' ', '\t', '\n' };
            

            string[] words = result.Split(delimiterChars);

            int count = 0;


            string local_serial = "";
            string remote_serial = "";
            bool start = false;
            for (int i = 0; i < words.Length; i++)
            {
                if (!words[i].Trim().Equals(""))
                {
                    // Counting begins at the first token that contains "Number", and that token
                    // counts as 1, so the third token is taken. For example, with the tokens
                    // Number, A, B the serial is B; if no token matches, the serial stays empty.
                    if (words[i].Contains("Number"))
                    {
                        start = true;
                    }
                    if (start)
                    {
                        count++;
                        if (count == 3)
                        {
                            local_serial = words[i];
                            break;
                        }
                    }
                }
            }

            Logger.Write(log, " local serial number: " + local_serial, 0);
            count = 0;
            start = false;
            // The remote output is parsed the same way, with count and start reset first so the
            // local pass does not carry over.
            r_result = SQLObj.PipeExecute(" showsys -d ");
            string[] r_words = r_result.Split(delimiterChars);
            for (int i = 0; i < r_words.Length; i++)
            {
                if (!r_words[i].Trim().Equals(""))
                {
                    if (r_words[i].Contains("Number"))
                    {
                        start = true;
                    }
                    if (start)
                    {
                        count++;
                        if (count == 3)
                        {
                            remote_serial = r_words[i];
                            break;
                        }
                    }
                }
            }

            Logger.Write(log, " remote serial number: " + remote_serial, 0);
            if (!local_serial.Equals("") && local_serial.Equals(remote_serial))
            {
                Logger.Write(log, "PASSED!!\n", 0);
                return true;
            }
            else
            {
                Logger.Write(log, "InServ Checking...FAILED!!\n", 1);
                Logger.Write(log, "\nYou are trying to access an InServ that's out of your reach; opearation aborts...\n\n", 1);
                return false;
            }

        }

        /// <summary>
        /// Passes only if the token found in the remote showversion output parses as a Version of
        /// at least 2.2.3. For example, "version 3.1.2" passes, while "version 2.2.1" or text that
        /// does not parse fails.
        /// </summary>
        private static bool InserveLevelcheck(SQLObject SQLObj, String log)
        {
            Logger.Write(log, "<<Inservelevelcheck>>", 0);
            Logger.Write(log, "Inserv Inform Level Checking...", 1);
            string r_result = SQLObj.PipeExecute(" showversion ");
            
            char[] delimiterChars = {' ', '\t', '\n' };
            string[] r_words = r_result.Split(delimiterChars);

            int count = 0;

            string remote_version = "";
            bool start = false;
            Logger.Write(log, "Out:'" + r_result + "'", 0);
            for (int i = 0; i < r_words.Length; i++)
            {
                if (!r_words[i].Trim().Equals(""))
                {
                    // The match is case-sensitive. The token containing "version" counts as 1, so
                    // the next non-empty token is taken as the version string.
                    if (r_words[i].Contains("version"))
                    {
                        start = true;
                    }
                    if (start)
                    {
                        count++;
                        if (count == 2)
                        {
                            remote_version = r_words[i];
                            break;
                        }
                    }
                }
            }

            Logger.Write(log, "version: " + remote_version, 0);
            
            Version level;
            if (Version.TryParse(remote_version, out level) && level >= new Version("2.2.3"))
            {
                Logger.Write(log, "PASSED!!\n", 1);
                return true;
            }
            else
            {
                Logger.Write(log, "FAILED!!\n", 1);
                return false;
            }
        }

        /// <summary>
        /// Checks that value parses as a 64-bit integer. Format and overflow failures log a message
        /// for the user and return false. The type of failure is chosen by matching text in the
        /// exception string.
        /// </summary>
        static bool IsInt(string value, String log)
        {

            Logger.Write(log, "<<IsInt>>", 0);
            
                try
                {
                    long.Parse(value);
                }
                catch (Exception ex)
                {
                    Logger.Write(log, ex.ToString(), 0);
                    if (ex.ToString().Contains("System.FormatException: Input string was not in a correct format"))
                    {
                        Logger.Write(log, "Input should be number format.\n", 1);
                        return false;
                    }
                    else if (ex.ToString().Contains("System.OverflowException"))
                    {
                        Logger.Write(log, "Value is either too large or too small.\n", 1);
                        return false;
                    }
                }

            return true;
        }


        /// <summary>
        /// If the local showversion output contains "2.2.2" anywhere, it returns true without
        /// looking at licenses. Otherwise it returns true only when the showlicense output contains
        /// product as a substring, with case counting.
        /// </summary>
        private static bool checklicense(vcdbaPSlib.LocalObject LocalObj,string product,string log)
        {

            Logger.Write(log, "<<checklicense>>", 0);
            string version = LocalObj.PipeExecute(" showversion ");
            Logger.Write(log, version, 0);
            if (!version.Contains("2.2.2"))
            {

                string result = LocalObj.PipeExecute(" showlicense ");
                Logger.Write(log, result, 0);
                if (result.Contains(product))
                    return true;
                else
                    return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Runs command with args, hidden and without the shell, and returns everything the process
        /// wrote to standard output. Standard error is not captured.
        /// </summary>
        static string exec(string command, string args, string log)
        {
            Logger.Write(log, "<<exec>>", 0);
            string result = "";
            Process myProcess = new Process();
           

            // An empty command falls back to vcdba_sqlcli.exe, given without a path.
            if (command.Equals(""))
            {
                myProcess.StartInfo.FileName = "vcdba_sqlcli.exe";
            }
            else
            {
                myProcess.StartInfo.FileName = command;
            }
            
            myProcess.StartInfo.UseShellExecute = false;
            myProcess.StartInfo.Arguments = args;
            myProcess.StartInfo.CreateNoWindow = true;
            myProcess.StartInfo.RedirectStandardOutput = true;

            myProcess.Start();
            // Standard output is read to the end before WaitForExit. Waiting first could block for
            // good if the child fills the pipe buffer.
            result = myProcess.StandardOutput.ReadToEnd();
            myProcess.WaitForExit();
            // After WaitForExit with no timeout, HasExited is true, so the child's exit code
            // reaches the shared exitcode field.
            if (myProcess.HasExited)
            {
                exitcode = myProcess.ExitCode;
            }
            myProcess.Close();


            return result;
        }

        /// <summary>
        /// Returns the whole file as raw text, with no XML parsing. If the file does not exist, it
        /// logs the missing path and returns null.
        /// </summary>
        static string GetXMLPlain(string filename, string log)
        {
            Logger.Write(log, "<<GetXMLPlain>>", 0);

            if (System.IO.File.Exists(filename))
            {

                StreamReader MyFile = new StreamReader(filename);
                string MyText = MyFile.ReadToEnd();
                MyFile.Close();

                return MyText;

            }
            else
            {
                Logger.Write(log, "XMLfile:" + filename + " is not exist.\n",1);
                return null;
            }
        }


        /// <summary>
        /// Reads filename under the InstallPath registry value, replaces every occurrence of oldstr
        /// with newstr, and writes the result to newfile in the same folder. The paths are joined
        /// by plain concatenation, so InstallPath must end with a separator. Because the text is
        /// read in full first, newfile may equal filename.
        /// </summary>
        static void change(string filename, string newfile, string oldstr, string newstr, string log)
        {
            Logger.Write(log, "<<change>>", 0);
            string SysPath = (String)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "InstallPath", null);
            string mytext = GetXMLPlain(SysPath + filename, log);
            

            mytext = mytext.Replace(oldstr, newstr);
            
            saveXMLPlain(mytext, SysPath + newfile, log);

        }

        /// <summary>
        /// Content is parsed before anything is written, so malformed XML throws and the target
        /// file is left untouched.
        /// </summary>
        static void saveXML(string content, string filename)
        {
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(content);

            doc.Save(filename);

        }


        static void saveXMLPlain(string content, string filename, string log)
        {
            Logger.Write(log, "<<saveXMLPlain>>", 0);
            // FileMode.Create truncates an existing file or makes a new one. Closing the
            // StreamWriter also closes the FileStream, and the text is written in StreamWriter's
            // default UTF-8 encoding.
            FileStream xmlfile = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(xmlfile);
            sw.Write(content);
            sw.Close();

        }

    }
}
