/*
 * Collects SQL Server inventory into an XML file, drives snapshot creation through an external
 * command-line tool, and keeps registry markers for backup and restore sessions.
 * SMOGenerateSQLTree loads or builds the inventory document, replaces the entry for one server
 * instance with freshly queried database properties, and saves it. Create runs the tool and files
 * the snapshot XML it produced under a per-server folder. It then sends removal commands for
 * entries listed in that XML, updates the repository through a second tool run, and tags the
 * matching snapshot with the caller's SID and name. SetRCOn, QueryRC and SetRCOff share one key
 * naming rule under HKEY_LOCAL_MACHINE for per-database restore sessions, and getvvsize and
 * getInserve pick fixed token positions out of piped command output.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using vcdbaPSlib;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace BSagent
{
    partial class BSagent
    {
        /// <summary>
        /// Returns true after saving the inventory file, or false when the connection or server
        /// query throws, in which case nothing is written. With local set, no server is queried and
        /// the saved file holds only the header and an empty Servers element. DataFilePath is
        /// joined directly with the file name, so it must end in a path separator. An empty uid
        /// keeps the connection defaults instead of a SQL login.
        /// </summary>
        public static bool SMOGenerateSQLTree(string log, string virtualserver, string instance, bool local, string DataFilePath, string uid, string pwd)
        {
            
            Logger.Write(log, "<<SMOGenerateSQLTree function called>>");
            Logger.Write(log, "Curernt thread is run by: " + WindowsIdentity.GetCurrent().Name);


            // Indicate whether the server already exists
            bool exist = false;

            // Indicate whether the instance already exists.
            bool instanceExists = false;

            // The document is either parsed from the existing file or built from scratch below;
            // either way servers or instances must end up pointing into it, because the query
            // section appends to one of them.
            XmlDocument SQLServerInfoDoc = new XmlDocument();

            // Xml elements of the documents
            XmlElement server = null;
            XmlElement servers = null;
            XmlElement instances = null;
            XmlElement databases = null;
            XmlElement database = null;
            XmlElement instanceNode = null;

            // Temperarory XmlNode
            XmlNode node, rootNode, serverNode, nodeToDelete;

            // Path of the SQLServerInfo.xml
            string SQLServerInfoXMLLoc = (DataFilePath + "SQLServerInfo.xml");
            // Remote targets merge into an existing file when there is one; local runs always
            // start from a fresh document.
            if (!local)
            {
                if (File.Exists(SQLServerInfoXMLLoc))
                {
                    // if file exists 
                    string newXML;
                    // The returned text is parsed with LoadXml, so GetXMLPlain must hand back the
                    // file's XML as a string.
                    newXML = GetXMLPlain(SQLServerInfoXMLLoc, log);
                    Logger.Write(log, SQLServerInfoXMLLoc + " found");

                    // load xml file from the string
                    SQLServerInfoDoc.LoadXml(newXML);

                    // find out whether the server already exists in the xml file
                    string searchString = "//SQLServerInfo/Servers/Server[" + "Name" + "=\"" + virtualserver.ToUpper() + "\"]";

                    // get the server node
                    serverNode = SQLServerInfoDoc.SelectSingleNode(searchString);

                    // Server names are written upper-cased when added, and the search compares
                    // against the upper-cased input, so the caller's casing of virtualserver does
                    // not matter.
                    if (serverNode != null)
                    {
                        // server exists in the xml file
                        exist = true;
                        
                        // Walks the server's children looking for Instances; an Instance whose
                        // Name text equals instance (case-sensitive) is removed so it can be
                        // rebuilt with current databases. If no Instances child is found,
                        // nodeToDelete stays the Server element itself and becomes the parent of
                        // the new Instance.
                        rootNode = serverNode;
                        nodeToDelete = serverNode;
                        rootNode = rootNode.FirstChild;
                        do
                        {

                            Logger.Write(log, "- Nodename " + rootNode.Name);

                            if (rootNode.Name.Equals("Instances"))
                            {
                                node = rootNode.FirstChild;
                                do
                                {

                                    // node.FirstChild.FirstChild is the text inside the instance's
                                    // first child element, which the writer below makes the Name
                                    // node.
                                    Logger.Write(log, "- NodeValue " + node.FirstChild.FirstChild.Value);

                                    if (node.FirstChild.FirstChild.Value.Equals(instance))
                                    {

                                        Logger.Write(log, "- Found instance "+node.FirstChild.FirstChild.Value);
                                        // The parent, the Instances element, is kept before
                                        // removal so the rebuilt Instance is appended back into
                                        // it.
                                        nodeToDelete = node.ParentNode;
                                        nodeToDelete.RemoveChild(node);

                                        Logger.Write(log, "- Current Node Name " + nodeToDelete.Name);
                                        instanceExists = true;
                                    }

                                    node = node.NextSibling;
                                } while (node != null);
                                // With no matching instance, the Instances element itself is taken
                                // as the parent for the new Instance.
                                if (!instanceExists)
                                {
                                    nodeToDelete = rootNode;

                                    Logger.Write(log, "- Current Node Name " + nodeToDelete.Name);

                                }
                            }
                            rootNode = rootNode.NextSibling;
                        } while (rootNode != null);

                        instances = (XmlElement)nodeToDelete;

                    }
                    else
                    {
                        // Trace through the layout written by the new-file branch: the
                        // declaration, then its next sibling the SQLServerInfo root, whose first
                        // child is the comment, then the version header, then Servers. The file
                        // must keep that order, otherwise the cast to XmlElement throws.
                        rootNode = SQLServerInfoDoc.FirstChild;

                        //First child is xml header <?xml version='1.0' encoding='UTF-8'?>.
                        rootNode = rootNode.NextSibling.FirstChild.NextSibling.NextSibling;

                        Logger.Write(log, "- Current Node Name " + rootNode.Name + " and Current Value " + rootNode.Value);
                        servers = (XmlElement)rootNode;
                    }

                }
                else
                {
                    // if file doesnt exists
                    // create xml file and initialize it
                    Logger.Write(log, SQLServerInfoXMLLoc + " not found. Create new file.");

                    try
                    {
                        XmlProcessingInstruction header = null;
                        // InsertBefore with a null reference node appends, so on the empty
                        // document the declaration becomes the first node and the root element
                        // added next follows it.
                        header = SQLServerInfoDoc.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                        Logger.Write(log, "Create xml header attributes.");

                        XmlNode root = null;
                        SQLServerInfoDoc.InsertBefore(header,root); 
                        Logger.Write(log, "Create null element.");

                        SQLServerInfoDoc.AppendChild(SQLServerInfoDoc.CreateElement("SQLServerInfo"));
                        Logger.Write(log, "Create SQLServerInfo element.");                        

                        //Add commentary
                        XmlComment commentary = SQLServerInfoDoc.CreateComment("SQL Server Info file created by RMSQL");
                        Logger.Write(log, "Create description element.");

                        // The comment goes in first, then the header, then Servers; the lookup for
                        // an existing file reaches Servers by counting siblings in exactly this
                        // order.
                        SQLServerInfoDoc.DocumentElement.AppendChild(commentary);
                        Logger.Write(log, "Add commentary.");

                        // Add Recovery Manager version number
                        SQLServerInfoDoc.DocumentElement.AppendChild(CreateOutputFileHeader(log, SQLServerInfoDoc,
                                                                recovery_manager_version,
                                                                "", "", ""));
                        Logger.Write(log, "Add Recovery Manager version number");

                        // Add servers element
                        servers = SQLServerInfoDoc.CreateElement("Servers");
                        Logger.Write(log, "Create Servers element");

                        SQLServerInfoDoc.DocumentElement.AppendChild(servers);


                    }
                    catch (Exception e)
                    {
                        Logger.Write(log, "Exception: " + e.Message);
                    }

                }
            }
            else
            {
                try
                {
                    // Same skeleton as for a missing file; whatever file already exists is
                    // overwritten with it on save.
                    XmlProcessingInstruction header = null;
                    header = SQLServerInfoDoc.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                    Logger.Write(log, "create Processing isntruction");

                    XmlNode root = null;
                    SQLServerInfoDoc.InsertBefore(header, root);
                    Logger.Write(log, "create Processing isntruction");

                    SQLServerInfoDoc.AppendChild(SQLServerInfoDoc.CreateElement("SQLServerInfo"));
                    Logger.Write(log, "create Processing isntruction");

                    //Add commentary
                    XmlComment commentary = SQLServerInfoDoc.CreateComment("SQL Server Info file created by RMSQL");
                    Logger.Write(log, "create Processing isntruction");

                    SQLServerInfoDoc.DocumentElement.AppendChild(commentary);
                    Logger.Write(log, "create Processing isntruction");

                    SQLServerInfoDoc.DocumentElement.AppendChild(CreateOutputFileHeader(log, SQLServerInfoDoc, recovery_manager_version,"", "", ""));
                    Logger.Write(log, "create Processing isntruction");

                    // Add servers element
                    servers = SQLServerInfoDoc.CreateElement("Servers");
                    Logger.Write(log, "create Processing isntruction");

                    SQLServerInfoDoc.DocumentElement.AppendChild(servers);
                }
                catch (Exception e)
                {
                    Logger.Write(log, "Exception: " + e.Message);
                }

            }

            ServerConnection conn;
            Server sqlserver;
            string SQLVerStr;
            DatabaseCollection dbs;
            string serverStr;


            if (!local)
            {
                // The instance name "(local)" (exact case) is addressed by the server name alone;
                // otherwise server and instance are joined, so "SV1" and "INST2" give "SV1\INST2".
                if (!instance.Equals("(local)"))
                {
                    serverStr = virtualserver + "\\" + instance;
                }
                else
                {
                    serverStr = virtualserver;
                }

                conn = new ServerConnection(serverStr);

                // A non-empty uid connects with that SQL Server login and password; with an empty
                // uid the connection defaults are used.
                if (!uid.Equals(""))
                {
                    conn.LoginSecure = false;
                    conn.Login = uid;
                    conn.Password = pwd;
                }

                try
                {

                    sqlserver = new Server(conn);
                    // Reading Information makes SMO contact the server, so connection and login
                    // failures surface here and are caught below. The string has the form product,
                    // edition, level, then the version in parentheses.
                    SQLVerStr = sqlserver.Information.Product + " " + sqlserver.Information.Edition + " " + sqlserver.Information.ProductLevel + " (" + sqlserver.Information.VersionString + ")";

                    // Add server records
                    if (!exist)
                    {
                        // Server-level fields are written only for a newly added server; an
                        // existing entry keeps its stored Name, IsCluster and Version.
                        Logger.Write(log, "Adding Server properties to XML...");

                        Logger.Write(log, "Adding Server " + virtualserver+ " and instance "+instance);

                        server = SQLServerInfoDoc.CreateElement("Server");

                        server.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Name", virtualserver.ToUpper()));
                        server.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "IsCluster", sqlserver.Information.IsClustered.ToString()));
                        server.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Version", SQLVerStr));

                        instances = SQLServerInfoDoc.CreateElement("Instances");
                        server.AppendChild(instances);

                        servers.AppendChild(server);
                    }

                    // create child node of instance

                    instanceNode = SQLServerInfoDoc.CreateElement("Instance");
                    // The instance is stored under the name as passed in, not upper-cased, which
                    // fits the case-sensitive comparison in the lookup above.
                    instanceNode.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Name", instance));
                    instances.AppendChild(instanceNode);

                    // create child node of database
                    databases = SQLServerInfoDoc.CreateElement("Databases");
                    instanceNode.AppendChild(databases);




                    // begin cycle databases
                    dbs = sqlserver.Databases; //get all dataases  
                    Logger.Write(log, "\nIs cluster: " + sqlserver.Information.IsClustered.ToString(), 1);
                    Logger.Write(log, "\nProduct name: " + sqlserver.Information.Product.ToString(), 1);
                    Logger.Write(log, "\nEdition name: " + sqlserver.Information.Edition.ToString(), 1);
                    Logger.Write(log, "\nProduct level: " + sqlserver.Information.ProductLevel.ToString(), 1);
                    Logger.Write(log, "\nState: " + sqlserver.Information.State.ToString(), 1);
                    Logger.Write(log, "\nVersion: " + sqlserver.Information.Version, 1);
                    if (!sqlserver.InstanceName.Equals(""))
                    {
                        Logger.Write(log, "\nInstance : " + sqlserver.InstanceName, 1);
                    }

                    // Each property is read and checked before any element is made; a failure logs
                    // the index and skips that database with continue, so a partly readable
                    // database never leaves a half-filled Database element.
                    for (int i = 0; i < dbs.Count; i++)
                    {
                        Database db = dbs[i];

                        // SQL databse properties that will be include in the repository
                        string dbname = "";
                        string size = "";
                        string issystemobject = "";
                        string primaryfilepath = "";
                        string owner = "";
                        string status = "";


                        try
                        {
                            dbname = db.Name;
                            if((dbname == null)||(dbname == ""))
                            {
                                throw new ArgumentException("Fail to get database name.");
                            }

                            Logger.Write(log, "database name:" + dbname + "\n");

                            // Size is converted with ToString, so a size of zero still gives "0"
                            // and passes the emptiness check.
                            size = db.Size.ToString();
                            if ((size == null) || (size == ""))
                            {
                                throw new ArgumentException("Fail to get database size.");
                            }
                            Logger.Write(log, "database size:" + size + "\n");

                            // The boolean becomes "True" or "False", so this check passes whenever
                            // the property can be read.
                            issystemobject = db.IsSystemObject.ToString();
                            if ((issystemobject == null) || (issystemobject == ""))
                            {
                                throw new ArgumentException("Fail to check if database is a system object.");
                            }
                            Logger.Write(log, "database is a system object:" + issystemobject + "\n");

                            primaryfilepath = db.PrimaryFilePath;
                            if ((primaryfilepath == null) || (primaryfilepath == ""))
                            {
                                throw new ArgumentException("Fail to get database primary file path.");
                            }
                            Logger.Write(log, "database primary file path:" + primaryfilepath + "\n");

                            owner = db.Owner;
                            if ((owner == null) || (owner == ""))
                            {
                                throw new ArgumentException("Fail to get database owner.");
                            }
                            Logger.Write(log, "database owner:" + owner + "\n");

                            // databasestatus is of type microsoft.sql.server.management.smo.DatabaseStatus
                            status = db.Status.ToString();
                            if ((status == null) || (status == ""))
                            {
                                throw new ArgumentException("Fail to get database status.");
                            }
                            Logger.Write(log, "database status:" + status + "\n");
                        }
                        catch (Exception e)
                        {
                            Logger.Write(log,"SQL DB access error: "+i+") "+e.Message);
                            continue;
                        }

                        // Children are written in a fixed order: Name, Size, IsSystemObject,
                        // PrimaryFilePath, Owner, Status.
                        database = SQLServerInfoDoc.CreateElement("Database");

                        database.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Name", dbname));
                        database.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Size", size));
                        database.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "IsSystemObject", issystemobject));
                        database.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "PrimaryFilePath", primaryfilepath));
                        database.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Owner", owner));
                        database.AppendChild(CreateInfoNode(log, SQLServerInfoDoc, "Status", status));

                        databases.AppendChild(database);
                    }				// end cycle databases




                }

                catch (SmoException e)
                {
                    // Both catches return before Save, so the file on disk stays as it was when
                    // the server cannot be queried.
                    Logger.Write(log, "SMO:" + e.ToString(), 1);
                    return false;
                }
                catch (Exception e)
                {
                    Logger.Write(log, "Exception occurred: " + e.Message, 1);
                    return false;
                }
            }



            // save to xml file
            SQLServerInfoDoc.Save(SQLServerInfoXMLLoc);	// save to file

            return true;
        }



		#region Create
		//**************************************Create**************************************//
		/*
			Execute vcdba_sqlcli to generate the snapshot
		*/
		private static int Create(
								SQLObject SQLObj, 
								ref string timestamp, 
								string virtualserver,  
								string database, 
								string instance,
								string passcode,  
								string DataFilePath, 
								string arguments, 
								string log, 
								bool help,
								bool no_notify
								)
		{
			// Returns 0 for help, 1 if a removal command fails, exitcode if the repository update
			// fails, and otherwise the exit status read from SQLObj. timestamp is filled from the
			// snapshot information for the caller.
			Logger.Write(log, "<<Create>>");

			string remotesystemdrive="";
			string newXML = "";
			string filename = "";
			string NewLocation="";

			string backupdocxml = "";
			string backupWriterxml = "";

			String searchstring;

			if(help)
			{
				// Help only passes the arguments to the tool and logs its output; no snapshot is
				// taken and 0 is returned.
				Logger.Write(log, exec("vcdba_sqlcli.exe", arguments, log)+"\n", 1);
				return 0;
			}

            if (!database.Equals(""))
            {
				Logger.Write(log, "- Create Virtual Copy for '" + database + "' ...\n\n", 1);
            }
            else
            {
                Logger.Write(log, "- Create Virtual Copy for all the databases under the instance '" + instance + "' ...\n\n", 1);
            }

			// Taken before DataFilePath is rewritten below, so it still points at the per-server
			// folder, DataFilePath plus the upper-cased server name.
			string repositoryPath = DataFilePath + virtualserver.ToUpper();

			// Everything after this run depends on getexit reporting 0; any other value is
			// returned unchanged at the end.
			Logger.Write(log, SQLObj.Execute("vcdba_sqlcli.exe", arguments) + "\n", 1);
			if(SQLObj.getexit()==0)
			{
				Logger.Write(log,"SQL RM DataFilePath "+DataFilePath+"\n");
				remotesystemdrive = SQLObj.getPrvDataPath();
				Logger.Write(log,"Remote system drive "+remotesystemdrive+"\n");
				// snapshotinfo.xml is read from the directory reported by getPrvDataPath;
				// TimeStamp names every file saved below, and the two DocHome entries give where
				// the backup and writer documents are fetched from.
				SQLObj.Load(remotesystemdrive+"\\snapshotinfo.xml");
				searchstring="//Snapshotinfo/SnapshotSet/TimeStamp"; // xml for searching timestamp
				timestamp = SQLObj.FetchXML(searchstring);
				Logger.Write(log, "timestamp: "+timestamp+"\n");
				searchstring="//Snapshotinfo/SnapshotSet/BackupDocHome";
				backupdocxml = SQLObj.FetchXML(searchstring);
				Logger.Write(log, "backupdocxml:"+backupdocxml+"\n");
				searchstring="//Snapshotinfo/SnapshotSet/WriterDocHome";
				backupWriterxml = SQLObj.FetchXML(searchstring);
				Logger.Write(log, "writer xml:"+backupWriterxml+"\n");
				newXML = SQLObj.GetXML();

				// With timestamp T1 the name is T1_snapshotinfo.xml.
				filename = timestamp+"_snapshotinfo.xml";

				// DataFilePath now becomes DataFilePath, server name, XMLDoc, with reserve beneath
				// it; both folders are created if absent.
				DataFilePath=DataFilePath+virtualserver.ToUpper()+"\\XMLDoc\\";
				if (!System.IO.Directory.Exists(DataFilePath) ) {
					System.IO.Directory.CreateDirectory (DataFilePath);
				}

				NewLocation = DataFilePath+"reserve\\";

				if (!System.IO.Directory.Exists(NewLocation) ) {
					System.IO.Directory.CreateDirectory (NewLocation);
				}

				Logger.Write(log, "New location will save at "+NewLocation+filename+"\n");
				// The copy in reserve is written first because getbaseVVsROsRWs reads it from that
				// path.
				saveXML(newXML, NewLocation+filename);

				
	 			

				ArrayList RSrcVVNames;
               	ArrayList RVVNames;
				ArrayList RVSize;


               	RSrcVVNames = new ArrayList();
               	RVVNames = new ArrayList();
				RVSize = new ArrayList();

                // getbaseVVsROsRWs fills the three lists from the saved snapshot file; only when
                // it returns 0 are removal commands sent, one per entry of RVSize. The first
                // nonzero exit closes SQLObj and returns 1, and the remaining entries are not
                // sent.
                int ret = getbaseVVsROsRWs(NewLocation + filename, ref RSrcVVNames, ref RVVNames, ref RVSize, log);
                if (ret == 0)
                {
  					for (int j = 0; j < RVSize.Count; j++)
					{
						// The entry is placed inside the braces after removevv, so an entry X
						// gives the command text ending in {removevv X}.
						string cli = "Tpd::rtpd {removevv "+(string)RVSize[j]+"}";
						Logger.Write(log,"exec: "+cli+"\n");
						Logger.Write(log, SQLObj.PipeExecute(cli)+"\n");
						if(SQLObj.getexit()!=0)
						{
							Logger.Write(log,"Error during remove ("+(string)RVSize[j]+")",1);
							SQLObj.close();
							return 1;
						}
					}
                }

				



				// File.Copy without overwrite throws if this name already exists in XMLDoc, so
				// each timestamp can be filed there only once.
				File.Copy(NewLocation+filename, DataFilePath+filename);

				// The backup and writer documents are saved in reserve as SERVER_timestamp.xml and
				// SERVER_writer_timestamp.xml.
				newXML = SQLObj.GetXMLPlain(backupdocxml);
				saveXMLPlain(newXML, NewLocation+virtualserver.ToUpper()+"_"+timestamp+".xml", log);

				newXML = SQLObj.GetXMLPlain(backupWriterxml);
				saveXMLPlain(newXML, NewLocation+virtualserver.ToUpper()+"_writer_"+timestamp+".xml", log);


				// Example: passcode P, timestamp T1, server sv, no database and instance i2 give:
				// P update cr -t T1 -s "sv" -i "i2".
				if (database.Equals(""))
				{
					arguments = passcode + " update cr -t " + timestamp + " -s \"" + EscapeArgument(virtualserver) + "\"";				
				}
				else
				{
					arguments = passcode + " update cr -t " + timestamp + " -d \"" + EscapeArgument(database) + "\" -s \"" + EscapeArgument(virtualserver) + "\"";
				}

				// Here "(local)" is matched in any case and, like an empty instance, leaves out
				// -i.
				if ((!instance.Equals("")) && (String.Compare(instance, "(local)", true) != 0))
				{
					arguments = arguments + " -i \"" + EscapeArgument(instance) + "\"";
				}

                if (no_notify)
                {
                    arguments = arguments + " -non ";
                }
				
				exec("vcdba_sqlcli", arguments, log);
				// exitcode is read right after exec; a nonzero value is returned as is, and the
				// ownership step is skipped.
				if(exitcode!=0)
				{
					Logger.Write(log,"Error during updating the Repository\n",1);
					return exitcode;
				}

				// Add current user to the repository

				// Get impersonated identity
				WindowsIdentity impersonatedIdentity = new WindowsIdentity(WindowsIdentity.GetCurrent().Token);

				// Sets the domain's principal policy so principals attached to its threads are
				// Windows principals.
				AppDomain domain = Thread.GetDomain();
				// Use Windows principals in the current domain
				domain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

				Logger.Write(log, "current user:" + WindowsIdentity.GetCurrent().Name, 0);

				string strFilePath = "";
				// The SID string in Value is what is stored as Ownership below.
				SecurityIdentifier userSId = UserSid(impersonatedIdentity);

				// AccountDomainSid is null for SIDs outside an account domain, such as well-known
				// accounts; it is then logged as empty.
				Logger.Write(log, "security id:" + userSId.AccountDomainSid, 0);

				string userIdValue = userSId.Value;

				// Full path to the repository
				strFilePath = virtualserver.ToUpper() + "_RCSQLServerRepository.xml";
				// Example: DataFilePath D:\data\ and server sv give
				// D:\data\SV\SV_RCSQLServerRepository.xml.
				strFilePath = repositoryPath + "\\" + strFilePath;

				Logger.Write(log, "The repository file is " + strFilePath, 0);

				// check whether file exists
				if (File.Exists(strFilePath))
				{

					Logger.Write(log, "The repository file is existed " + strFilePath, 0);
					// Load file
					XmlDocument doc = new XmlDocument();
					doc.Load(strFilePath);

					// find the snapshot in the xml file
					string searchString = "";
					// timestamp is inserted without quotes, so for a numeric timestamp XPath
					// compares VCTimestamp as a number. If no Snapshot matches, the file is saved
					// unchanged.
					searchString = "//SQLServerRepository//Snapshot[VCTimestamp=" + timestamp + "]";
					
					Logger.Write(log, "SearchString: " + searchString, 0);
					// get XmlNode element

					XmlNode node = doc.SelectSingleNode(searchString);

					// Add user Sid and real name
					if (node != null)
					{
						// Both elements are appended on every call, so running this twice for one
						// snapshot leaves two Ownership and two owner entries.
						node.AppendChild(CreateInfoNode(log, doc, "Ownership", userIdValue));
                        node.AppendChild(CreateInfoNode(log, doc, "owner", WindowsIdentity.GetCurrent().Name));
					}


					// Save document into the file
					doc.Save(strFilePath);
				}

				// The result is SQLObj's exit status, not exitcode from the repository update.
				return SQLObj.getexit();
			}
			else
			{
				return SQLObj.getexit();
			}
		}

		/// <summary>
		/// Each double quote becomes backslash-quote so the value can sit inside the quoted
		/// arguments built in Create; for example a"b becomes a\"b. Backslashes are left as they
		/// are, and null is returned as null.
		/// </summary>
		private static string EscapeArgument(string value)
		{
			if (value == null)
			{
				return value;
			}
			return value.Replace("\"", "\\\"");
		}
		#endregion

		#region IsBackupJobRunning
		//**************************************IsBackupJobRunning**************************************//
		/*
			registry settings indicate whether a backup job is running
		*/
		private static bool IsBackupJobRunning(
												string virtualserver, 
												string database, 
												string instance, 
												string log)
		{
			// Reports a running job only by whether the registry key can be opened; its values are
			// not read. The key ends with the upper-cased server, then instance@@database, such as
			// SV\INST@@SALES, or SV\INST@@ for an instance-wide job, and is closed at once.
			Logger.Write(log, "<<IsBackupJobRunning>>");

			Logger.Write(log, "- Is Back Up Job Running ",0);

			Microsoft.Win32.RegistryKey rk;
			if(!database.Equals(""))
			{
				rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper()
					+"\\"+instance.ToUpper()+"@@"+database.ToUpper());
			}
			else
			{
				rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper()
					+"\\"+instance.ToUpper()+"@@");
			}

			if(rk!=null)
			{
				rk.Close();
				return true;
			}
			else
			{
				return false;
			}
				
		}
		#endregion

		#region SetRCOn
		//**************************************SetRCOn**************************************//
		/*
			record restore information on the registry for cleaning up purpose
		*/
		public static bool SetRCOn(
									string log, 
									string server, 
									string instance, 
									string database, 
									string timestamp)
		{
			// Key example: server sv, empty instance and database Sales give SV_(LOCAL)_SALES;
			// under it a subkey named by timestamp gets Status "In Process". Always returns true;
			// registry errors throw to the caller.
			Logger.Write(log, "<<Set RC On>>");

			string key="";
			Microsoft.Win32.RegistryKey rk;
			if( instance.Equals(""))
			{
				key = server.ToUpper()+"_(LOCAL)_"+database.ToUpper();
			}
			else
			{
				key=server.ToUpper()+"_"+instance.ToUpper()+"_"+database.ToUpper();
			}

			rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\RC\\\\"+key);

			if (rk==null)
			{
				Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key);
				rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key+"\\"+timestamp);

				rk.SetValue("Status","In Process");
				rk.Close();
			}
			else
			{
				// An existing key is treated as left over from an earlier session; its whole tree
				// is deleted so only the new timestamp subkey remains.
				Logger.Write(log, "RC information didn't cleanup properly last time", 0);
				Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key);
				Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key);
				rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key+"\\"+timestamp);

				rk.SetValue("Status","In Process");
				rk.Close();
			}

			Logger.Write(log, "Set RC On done", 0);
			return true;
		}
		#endregion

		#region QueryRC
		//**************************************QueryRC**************************************//
		/*
			avoid multiple concurrent restore session on the same target database
		*/
		public static bool QueryRC(string log, string server, string instance, string database)
		{
			// Returns true when no key for this server, instance and database can be opened, and
			// false when one can. The key name follows the same rule as in SetRCOn and SetRCOff.
			Logger.Write(log, "<<Query RC Status>>");

			string key="";
			Microsoft.Win32.RegistryKey rk;
			if( instance.Equals(""))
			{
				key = server.ToUpper()+"_(LOCAL)_"+database.ToUpper();
			}
			else
			{
				key=server.ToUpper()+"_"+instance.ToUpper()+"_"+database.ToUpper();
			}
			Logger.Write(log, "key : "+key, 0);

			rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\RC\\\\"+key);
			if(rk==null)
			{
				return true;
			}
			else
			{
				rk.Close();
				Logger.Write(log, "There is another RC is running at the current database '"+database+"'",1);
				return false;
			}
		}
		#endregion

		#region SetRCOff
		//**************************************SetRCOff**************************************//
		/*
			cleanup per restore session
		*/
		public static bool SetRCOff(
									string log, 
									string server, 
									string instance, 
									string database,
									string timestamp,
									string status)
		{
			// Status "1" records a failure: the timestamp subkey is recreated with Status
			// "Failed", and the per-database key is kept. Any other status deletes the timestamp
			// subkey and then the per-database key. The child must go first, because DeleteSubKey
			// throws while a key still has subkeys.
			Logger.Write(log, "<<Set RC Off>>");

			string key="";
			Microsoft.Win32.RegistryKey rk;
			if( instance.Equals(""))
			{
				key = server.ToUpper()+"_(LOCAL)_"+database.ToUpper();
			}
			else
			{
				key=server.ToUpper()+"_"+instance.ToUpper()+"_"+database.ToUpper();
			}
			Logger.Write(log, "key : "+key, 0);

			rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\RC\\\\"+key+"\\"+timestamp);
			
			if(status.Equals("1"))
			{
				// DeleteSubKey throws if this timestamp subkey does not exist, so this branch
				// expects a matching earlier SetRCOn.
				Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key+"\\"+timestamp);
				rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key+"\\"+timestamp);
				rk.SetValue("Status","Failed");
				rk.Close();
			}
			else 
			{
				// Outside the failure branch, a missing timestamp key returns false and nothing is
				// deleted.
				if(rk==null)
				{
					Logger.Write(log, "RC information can not be located", 0);
					return false;
				}
				else
				{

					Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key+"\\"+timestamp);
					Registry.LocalMachine.DeleteSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\RC\\"+key);
					
				}
			}
			Logger.Write(log, "Set RC Off done", 0);
			return true;
		}
		#endregion

		#region getvvsize
		//**************************************getvvsize**************************************//
		private static void getvvsize(string vv, ref string snap, ref string vvsize, string log, LocalObject localobj)
		{
			// Splitting on single spaces, tabs and newlines yields empty strings between repeated
			// delimiters; these are skipped when counting. For example, "a  b" splits into a, an
			// empty string and b, so b is counted second. The 19th and 20th counted tokens of the
			// showvv output go into snap and vvsize; with fewer tokens the ref values are left
			// unchanged.
			Logger.Write(log, "<<getvvsize>>");

			string cliresult = localobj.PipeExecute("showvv "+vv);
			char[] delimit = {' ', '\t', '\n'};
			string[] strs = cliresult.Split(delimit);
			int count=0;
			for (int i = 0; i < strs.Length; i++)
			{
				if (!strs[i].Trim().Equals(""))
				{
					count++;
					if(count==19)
						snap = strs[i];
					if(count==20)
						vvsize = strs[i];
				}
			}
		}
		#endregion

		#region getInserve
		//**************************************getInserve**************************************//
		public static string getInserve(string log, LocalObject localobj)
		{
			// Returns the 13th non-empty token of the showsys output, counted as in getvvsize, or
			// null when there are fewer than 13. Every raw token before that point is logged with
			// its index, empty ones included.
			Logger.Write ("<<getInserve>>");
			string cliresult = localobj.PipeExecute("showsys");
			char[] delimit = {' ', '\t', '\n'};
			string[] strs = cliresult.Split(delimit);
			int count=0;
			for (int i = 0; i < strs.Length; i++)
			{
				if (!strs[i].Trim().Equals(""))
				{
					count++;
					Logger.Write (log, "count:"+count);
					if(count==13)
						return strs[i];
				}
				Logger.Write (log, i+":"+strs[i]+"\n");
			}
			return null;
		}
		#endregion


    }
}
