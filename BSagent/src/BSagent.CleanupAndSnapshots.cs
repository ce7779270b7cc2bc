/*
 * Tidies up after a backup by reading a per-backup record from the registry under
 * SOFTWARE\ZENTETRA\VCDBA_SQL\BACKUP and acting on it. It unmounts and removes virtual copies (or
 * trims them to a policy count), updates the repository, and finally deletes the record. The
 * external work is done by running vcdba_sqlcli.exe with built argument strings and checking an
 * exit status after each call. Each step returns as soon as one fails, so a failed run leaves the
 * record in place. Helpers find a cluster's owner node, read volume names from a snapshot-info XML
 * file, read the installed version, and count the snapshots in the repository XML while reporting
 * the first timestamp.
 */
using System;
using System.Collections;
using System.Xml;		/// For XmlDocument
using System.IO;		/// For File
using System.Security.Principal;
using System.Runtime.InteropServices; ///  For COMException (Cluster operations)
using Microsoft.Win32;  /// For RegistryKey (Cluster operations)  
using vcdbaPSlib;       /// Custom library

namespace BSagent {
	partial class BSagent {

		/// <summary>
		/// Length of the array listsnapshot fills with one entry per distinct timestamp, so it
		/// bounds how many timestamps one call can record.
		/// </summary>
		public	const int listsnapshot_array_range = 512;		

		///******************************************
		///	   Backup cleanup Mode for Recovery
		///******************************************
	 	static int backupcleanupall(SQLObject SQLObj, string options, string timestamp, string virtualserver, string targetserver, string database, string instance, string passcode, string log, bool help, bool newversion, bool no_notify )
		{
			// Reads the record for this backup, unmounts the copy when mount is "False", and
			// removes it when createVC is "True". It then deletes the whole instance@@database
			// key. It returns 0 on success and 1 when the record is missing or a step fails.
			// Unlike backupcleanup it does not consult retain and sends no repository update.
			Logger.Write(log, "<<backupcleanupall>>");

			string createvc = "";
			string retain = "";
			string mount = "False";
			string policy = "";
			string nbuserver = "";
			string nbuschedule = "";

			Logger.Write(log,"<<backup cleanup all function called>>\n");

			/// query information from registry
			Logger.Write(log,"Looking at backup information at: SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp);

			RegistryKey regkey_root = Registry.LocalMachine;
			// Path example: server "vs1", instance "inst", database "db" and timestamp T give
			// ...\BACKUP\VS1\INST@@DB\T. An empty instance gives "@@DB".
			RegistryKey regkey=regkey_root.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp);
			if(regkey!=null){
				// All six values must exist under the key, because GetValue returns null for a
				// missing name and ToString on null throws.
				createvc = regkey.GetValue("createVC").ToString();
				Logger.Write(log,"create Virtual Copy : " + createvc);
				retain = regkey.GetValue("retain").ToString();
				Logger.Write(log,"retain Virtual Copy : " + retain);
				mount = regkey.GetValue("mount").ToString();
				Logger.Write(log,"mount Virtual Copy : " + mount);
				policy = regkey.GetValue("policy").ToString();
				Logger.Write(log,"NBU policy  : " + policy);
				nbuserver = regkey.GetValue("nbuserver").ToString();
				Logger.Write(log,"NBU server : " + nbuserver);
				nbuschedule = regkey.GetValue("nbuschedule").ToString();
				Logger.Write(log,"NBU schedule : " + nbuschedule);
				regkey.Close();
			}
			else{	
				Logger.Write(log,"Can not find the backup information.\n");
				return (1);
			}			

			/// if the Virtual Copy is not mounted, then it will unmount
			string arguments ;
			// The comparison is case-sensitive, so only the exact text "False" triggers an
			// unmount. Any other stored value leaves the copy mounted.
			if (mount.Equals("False")){
				arguments = passcode + " " + options + " unmount -t " + timestamp + " -s \"" + virtualserver + "\"";

				if( UnMount(SQLObj, timestamp, virtualserver, targetserver, database, instance, passcode, arguments, log, help, newversion, no_notify) !=0 ){
					Logger.Write( log,"Error at unmount the Vritual Copy " + timestamp + "\n");
					return 1;
				}
			}

			/// only the createVC is True then the remove will try to delete the Virtual Copy
			if (createvc.Equals("True")){
				arguments = passcode + " " + options + " remove -s \"" + virtualserver + "\" -t " + timestamp
				+ " -d \"" + database + "\"";
				// An empty instance or "(local)" (any case) means the default instance and omits
				// -i. For example, "(LOCAL)" adds nothing, while "SQL2" adds -i "SQL2".
				if ((!instance.Equals("")) && string.Compare(instance,"(local)",true)!=0)
					arguments	= arguments + " -i \"" + instance + "\"";
				
				// Passing remove=true makes RemoveClean also run "update clean" on the repository
				// after a successful remove.
				if( RemoveClean(SQLObj, timestamp, virtualserver, targetserver, database, instance, passcode, arguments, log, help, true , newversion, no_notify) !=0 ){
					Logger.Write(log,"Error at cleanup the Virtual Copy\n");
					return 1;
				}
			}
					
			/// find  the specific backup information in registry then delete it after finishing the backupcleanupall mode
			RegistryKey backupKey=regkey_root.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper());
			if(backupKey != null){
				backupKey.Close();	///	close the registry watch 
				Logger.Write(log,"deleting...SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() );
				regkey_root.DeleteSubKeyTree("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper()); 
			}			
			return 0;
		}

		///******************************************
		///	   Backup cleanup Mode for Backup
		///******************************************		
		static int backupcleanup(SQLObject SQLObj, string options, string timestamp, string virtualserver, string targetserver, string database, string instance, string passcode, string log, bool help, bool newversion, bool no_notify )
		{

			// Follows the same lookup and unmount path as backupcleanupall, but honours retain. It
			// then records the backup's policy and NBU details in the repository before deleting
			// the registry record. It returns 1 or the tool's exit code on the first failure.
			Logger.Write(log, "<<backupcleanup>>");

			string createvc = "";
			string retain = "";
			string mount = "False";
			string policy = "";
			string nbuserver = "";
			string nbuschedule = "";

			Logger.Write(log,"<<Local Postbackup function called>>\n", 1);

			/// query information from registry
			Logger.Write(log,"Looking at backup information at: SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp);
			RegistryKey regkey_root = Registry.LocalMachine;
			RegistryKey regkey=regkey_root.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() + "\\" + timestamp);
			if(regkey!=null){
				createvc = regkey.GetValue("createVC").ToString();
				Logger.Write(log,"create Virtual Copy : " + createvc);
				retain = regkey.GetValue("retain").ToString();
				Logger.Write(log,"retain Virtual Copy : " + retain);
				mount = regkey.GetValue("mount").ToString();
				Logger.Write(log,"mount Virtual Copy : " + mount);
				policy = regkey.GetValue("policy").ToString();
				Logger.Write(log,"NBU policy  : " + policy);
				nbuserver = regkey.GetValue("nbuserver").ToString();
				Logger.Write(log,"NBU server : " + nbuserver);
				nbuschedule = regkey.GetValue("nbuschedule").ToString();
				Logger.Write(log,"NBU schedule : " + nbuschedule, 1);
				regkey.Close();
			}
			else{	
				Logger.Write(log,"Can not find the backup information.\n", 1);
				return (1);
			}
			
			/// if the Virtual Copy is not mounted, then it will unmount
			string arguments ;
			if (mount.Equals("False")){			
				arguments = passcode + " " + options + " unmount -t " + timestamp + " -s \"" + virtualserver + "\"";
				if( UnMount(SQLObj, timestamp, virtualserver, targetserver, database, instance, passcode, arguments, log, help, newversion, no_notify) !=0 ){
					Logger.Write( log,"Error at unmount the Vritual Copy " + timestamp + "\n", 1);
					return 1;
				}
			}

			/// only the createVC is True then remove will try to delete the Virtual Copy
			if (createvc.Equals("True")){
			/// Remove if not retain
				if (retain.Equals("False")){
					arguments = passcode + " " + options + " remove -s \"" + virtualserver + "\" -t " + timestamp
					+ " -d \"" + database + "\"";
					if ((!instance.Equals("")) && string.Compare(instance,"(local)",true)!=0)
						arguments	= arguments + " -i \"" + instance + "\"";
					
					if( RemoveClean(SQLObj, timestamp, virtualserver, targetserver, database, instance, passcode, arguments, log, help, true, newversion, no_notify) !=0 ){
						Logger.Write(log,"Error at cleanup the Virtual Copy\n", 1);
						return 1;
					}
				}else{
			///	Keep the Virtual Copy 4 policy no. if it is enabled
					int policy_no = 0;
					int rcount = 0 ;
					
					string time = "";
					string oldest = "";
					
					// rcount is passed as the mount-count output but is then overwritten by the
					// return value, so afterwards it holds the number of distinct timestamps.
					// oldest receives the first timestamp listed in the repository.
					rcount = listsnapshot  ( virtualserver, instance, database, ref oldest, log, newversion, ref rcount);
					/// get the DB,INST,default policy no
					if (database.Equals(""))
						time = QueryPolicyNo_INST (ref policy_no, virtualserver, instance, log);
					else
						time = QueryPolicyNo(ref policy_no, virtualserver, instance, log);
					/// check and find the oldest VC mounted
					if (rcount > policy_no && time.Equals("true")){
						/// there are more snapshot that the allowed polic number and the policy was over write for this DB;
						Logger.Write( log, "The total number of virtual copy is exceed the policy no [" + policy_no + "]\n\nThe oldest virtual copy will be removed\n");
						// -d is added only for a database-level copy, so an instance-level copy is
						// named by server and timestamp alone.
						arguments = passcode + " remove -s \"" + virtualserver + "\" -t " + oldest;
						if (!database.Equals(""))
							arguments	= arguments + " -d \"" + database + "\"";
							
						if ((!instance.Equals("")) && string.Compare(instance,"(local)",true)!=0)
							arguments	= arguments + " -i \"" + instance + "\"";

						// oldest is passed as the timestamp, so RemoveClean's mount check and its
						// "update clean" both act on the oldest copy rather than on the current
						// backup.
						if( RemoveClean(SQLObj, oldest, virtualserver, targetserver, database, instance, passcode, arguments, log, help, true, newversion, no_notify) !=0 ){
							Logger.Write(log,"- Failed to remove the '" + oldest  + "'", 1);
							return 1;
						}
					}
				}
			}
		
			/// before update, show Backup info stored in registry
			arguments = passcode + " " + options + " update bkup -t " + timestamp + " -s \"" + virtualserver + "\" -p \"" + 
			policy + "\" -M \"" + nbuserver + "\" -u \"" + nbuschedule + "\"";

			// The update records the NBU policy (-p), server (-M) and schedule (-u). -d and -i are
			// optional as elsewhere, and -non suppresses notification when no_notify is set.
			if (!database.Equals(""))
				arguments	= arguments + " -d \"" + database + "\"";
			if ((!instance.Equals("")) && string.Compare(instance,"(local)",true)!=0)
				arguments	= arguments + " -i \"" + instance + "\"";

			if(no_notify)
				arguments += " -non ";
			
			// exec sets exitcode, which is checked next. A nonzero code is returned unchanged and
			// the registry record is kept.
			Logger.Write(log, exec( "vcdba_sqlcli.exe" , arguments,log) );
			if (exitcode !=0){
				Logger.Write(log,"Error during updating the Repository\n",1);
				return exitcode;
			}

			/// find  the specific backup information in registry then delete it after backupcleanup mode
			regkey_root = Registry.LocalMachine;
			// Re-opens the parent key only to confirm it exists before deleting the whole tree.
			regkey=regkey_root.OpenSubKey("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper());
			if(regkey != null){
				regkey.Close();	///	close the registry watch 
				Logger.Write(log,"deleting...SOFTWARE\\ZENTETRA\\VCDBA_SQL\\BACKUP\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper() );
				regkey_root.DeleteSubKeyTree("SOFTWARE\\\\ZENTETRA\\\\VCDBA_SQL\\\\BACKUP\\\\" + virtualserver.ToUpper() + "\\" + instance.ToUpper() + "@@" + database.ToUpper()); 
			}
			return 0;
		}
		
		///*****************************************
		///	     UnMount Virtual Copy From View Node
		///*****************************************
		static int UnMount(SQLObject SQLObj, string timestamp, string virtualserver, 
				string targetserver, string database, string instance, string passcode, string arguments,
				string log, bool help, bool dr, bool no_notify ){
			
			// Runs the caller-built unmount command through SQLObj and checks SQLObj's own exit
			// status. On success it records the unmount in the repository, including the target
			// server (-ts). It returns 0, the repository update's exit code, or the unmount tool's
			// exit code.
			Logger.Write(log, "<<UnMount>>");
			
			/// unmount virtual copy
			Logger.Write(log, "- UnMount Virtual Copy '" + timestamp + "' ...\n\n", 1);

			Logger.Write(log, SQLObj.Execute("vcdba_sqlcli.exe", arguments)+"\n", 1);
						
			if (SQLObj.getexit() == 0){
				
				// -d is always included, as an empty quoted value when database is empty.
				string snarguments =  passcode + " update unmnt -t " + timestamp +  " -d \"" + database + "\" -s \"" + virtualserver + "\" -ts \"" + targetserver + "\"" ;
				if ((!instance.Equals("")) && string.Compare(instance,"(local)",true)!=0)
					snarguments	= snarguments + " -i \"" + instance + "\"";
				
				if(no_notify)
					snarguments += " -non ";
				
				exec( "vcdba_sqlcli", snarguments, log);
				if (exitcode !=0){
					Logger.Write(log,"Error during updating the Repository\n",1);
					return exitcode;
				}
				
				return 0;
			} else {
			
				Logger.Write(log, timestamp + " unmount failed\n", 1);
		
				return SQLObj.getexit();
			}
		}

		///*********************************************
		///	      Remove clean up. Used on Primary and remote
		///*********************************************
		static int RemoveClean(	SQLObject SQLObj, string timestamp, string virtualserver, 
						string targetserver, string database, string instance, string passcode, string arguments,
					 	string log, bool help, bool remove, bool dr, bool no_notify ){

			// Asks MountServer where the snapshot is mounted, which also fills pri_inst and
			// pri_db. Only an empty result lets the removal run. "False", "Not Authorized" and
			// "Exception_error" with no instance each return 1, and any other text is reported as
			// the mount location, also returning 1.
			Logger.Write(log, "<<RemoveClean>>");
			
			/// remove virtual copy
			Logger.Write(log, "- Remove Virtual Copy '" + timestamp + "' ...\n\n", 1);

			string pri_inst ="";
			string pri_db ="";
			int mountexit = 0;
			/// mount_server check if the VC snapshot is mount or not
			string mount = MountServer(timestamp, virtualserver,  ref pri_inst, ref pri_db, log, dr, ref mountexit);

			/// check if it is a DB level removal
			if (!database.Equals("")){
				/// if mount then the Instance name needs to be mapped
				if ( !mount.Equals("False") && string.Compare(instance, pri_inst, true)!=0 ){
					Logger.Write(log, "The instance name: " + instance + " is different from what we found :" + pri_inst + "\n", 1);
					return (1);
				}
				/// if mount then the database name also gets mapped
				if ( !mount.Equals("False") && string.Compare(database, pri_db, true)!=0 ){
					Logger.Write(log, "The database name: " + database + " is different from what we found :" + pri_db + "\n", 1);
					return (1);
				}
             }

	        /// remove only if its not mounted
			if (mount.Equals("")){
				Logger.Write(log, exec( "vcdba_sqlcli.exe", arguments, log), 1);
					// This reads the class-level exit status set by exec, not SQLObj's. With
					// remove false, or after a failed remove, that status is returned as is.
					if (getexit() == 0){
						if (remove){
							string snarguments =  passcode + " update clean -t " + timestamp + " -d \"" + database + "\" -s \"" + virtualserver + "\"";
							if ((!instance.Equals("")) && string.Compare(instance,"(local)",true)!=0)
								snarguments	= snarguments + " -i \"" + instance + "\"";
							
							if(no_notify)
								snarguments += " -non ";
							
							exec( "vcdba_sqlcli", snarguments, log);
							if (exitcode !=0){
								Logger.Write(log,"Error during updating the Repository\n",1);
								return exitcode;
							}
							return 0;
						}
					}
				return (getexit());
			}
			else{
				if (mount.Equals("False") || (mount.Equals("Not Authorized")))
					return (1);
				else
					if (mount.Equals("Exception_error")&&pri_inst.Equals("")){
						Logger.Write(log, "\n- Error was detected; remove aborts.\n\n", 1);
						return (1);
					}
					else
						Logger.Write(log, "- The Snapshot is mounted at " + mount + ". Unmount the snapshot before remove it\n", 1);
				return (1);
			}
		}

		///******************************************
		///	Looking for the right node
		///******************************************
		static string SearchNode( string virtualserver, string log){
			// Opens the cluster named virtualserver through the MSClusterLib COM objects. It walks
			// each "SQL Server" resource's "Network Name" dependencies and compares each one's
			// "Name" private property with virtualserver, ignoring case. The first match returns
			// the resource's owner node. It returns null on no match, a COM error or any other
			// exception, and "normal" when access is denied.
			Logger.Write(log, "<<SearchNode>>");
			Logger.Write(log,"Looking for right node");
				try {
						MSClusterLib.Cluster cluster 			  = new MSClusterLib.Cluster() ;  
						cluster.Open(virtualserver);

						MSClusterLib.ClusResources  resources = cluster.Resources;

						for (int i = 0; i < resources.Count; i++){
							// Cluster collections are indexed from 1, hence i+1 here and j+1, k+1
							// below.
							MSClusterLib.ClusResource resource = resources[i+1];
							if (resource.TypeName.CompareTo("SQL Server")==0){   
								for (int j = 0; j < resource.Dependencies.Count; j++){
									Logger.Write(log, "Resource dependencies: " + resource.Dependencies[j+1].TypeName);
									if (resource.Dependencies[j+1].TypeName.CompareTo("Network Name")==0){
										for (int k = 0; k < resource.Dependencies[j+1].PrivateProperties.Count; k++){
											MSClusterLib.ClusProperty property = resource.Dependencies[j+1].PrivateProperties[k+1];
											if (property.Name.CompareTo("Name")==0){
												string name = (string)property.Value;
												Logger.Write(log, "Network Name property " + name);
												Logger.Write(log, "Virtual Server name " + virtualserver);
												if (name.ToUpper() == virtualserver.ToUpper()){
													Logger.Write(log, "Owner is: " + resource.OwnerNode.Name);
													return (resource.OwnerNode.Name);
												}
											}
										}
									}	
								}
							}
						}
					}
					catch (System.Runtime.InteropServices.COMException e) {
						Logger.Write ( log,"Cluster Exception: " + e.ToString() );
						Logger.Write(log,"Could not contact Virtual SQL Server, or it does not exist.");
						return (null);
					} 
					catch (System.UnauthorizedAccessException){
						Logger.Write(log, "You need to have cluster administrative privileges to run against this Virtual Server.", 4);
						return "normal";
					}
					catch (System.Exception ex) {
						Logger.Write ( log, ex.ToString() );
						return (null);
					}
					return (null);
				}
		
		///*************************************
		///		Get BaseVVs, ROs, RWs
		///*************************************
		public static int getbaseVVsROsRWs(string snapshotinfo, ref ArrayList basevvs, ref ArrayList ROvvs, ref ArrayList RWvvs, string log){
			Logger.Write(log, "<<getbasevvs>>");
			// Loads the file and takes the first SnapshotSet. For each Snapshot child it appends
			// the text of vvname, svro and svrw to basevvs, ROvvs and RWvvs. For example, a
			// Snapshot with vvname A and svro B adds A and B only. The lists are appended to, not
			// cleared. It returns 0 when a SnapshotSet exists and 1 otherwise.
			if ( File.Exists( snapshotinfo ) ) {
				XmlDocument doc	= new XmlDocument();
				doc.Load( snapshotinfo );
				
				string sn = "//Snapshotinfo/SnapshotSet";
	 			Logger.Write(log, "SearchString: " + sn);
				XmlNode ss = doc.SelectSingleNode( sn );
				if (ss!=null){
		 			ss = ss.FirstChild;
					// The do loops assume SnapshotSet and every Snapshot have at least one child
					// node.
					do{
						if (ss.Name.Equals("Snapshot")){
			 				XmlNode s = ss.FirstChild;
							do{
								if (s.Name.Equals("vvname")){
									Logger.Write(log, "BaseVV found is: " + s.FirstChild.Value);
									basevvs.Add(s.FirstChild.Value);
								}
								if (s.Name.Equals("svro")){
									Logger.Write(log, "ROVV found is: " + s.FirstChild.Value);
									ROvvs.Add(s.FirstChild.Value);
								}
								if (s.Name.Equals("svrw")){
									Logger.Write(log, "RWVV found is: " + s.FirstChild.Value);
									RWvvs.Add(s.FirstChild.Value);
								}
								s = s.NextSibling;
							}while(s!=null);
						}
						ss = ss.NextSibling;
					}while (ss!=null);
					return (0);
				}
				Logger.Write(log, "- found no snapshots",1);
				return (1);
			}
			Logger.Write(log, "Snapshotinfo file doesn't exist: " + snapshotinfo, 1);
			return (1);
		}

		///***********************************
		/// checkversion will query the version of the installation	
		///***********************************
		public static string checkversion (string server, string log)
		{
			Logger.Write(log, "<<checkversion>>");
			// Returns the Version value of the install key, or "" when that value is absent.
			string version = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "Version", "");			

			return version;
		} 

		/// **********************************
		///	 Count the snapshots in the repository and return the oldest timestamp
		/// *********************************
		
		public static int listsnapshot(string server, string instance, string database, ref string oldest, string log, bool newversion, ref int mntcount ){
			// Counts the snapshots recorded for an instance, or for one database in it, in the
			// server's repository XML. It returns the count, sets oldest to the first timestamp
			// read and mntcount to the number of exposure changes seen.
			Logger.Write(log, "<<listsnapshot>>");
			int counter =0;
			int mcount = 0;

			// The fallback path is used when DataFilePath is absent. Whatever the source, it must
			// end in a backslash because names are appended directly.
			string DATAFILE = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENTETRA\\VCDBA_SQL", "DataFilePath", "C:\\Program Files\\ZENTETRA\\VCDBA\\SQL\\Data\\");

			string file = "";
			//generate the file name
			if(!newversion)
				file =  server.ToUpper() + "_SQLServerRepository.xml" ; 
			else
				file =  server.ToUpper() + "_RCSQLServerRepository.xml" ; 

			// Example: server "vs1" with newversion false gives DATAFILE +
			// "VS1\VS1_SQLServerRepository.xml". With newversion true the name is
			// VS1_RCSQLServerRepository.xml.
			file = DATAFILE + server.ToUpper() + "\\" + file;
			Logger.Write(log, "Reading from :" + file);

			// Every slot starts with the same fixed string, so oldest gets that string when the
			// list holds no timestamps.
			string[] snapshots = new string[listsnapshot_array_range];
			for ( int i = 0; i < snapshots.Length; i++ )
				snapshots[i] = "99999999999999";

			if ( File.Exists ( file ) ) {
				XmlDocument doc	= new XmlDocument();
				doc.Load( file );
				string searchstr ;
				// Both branches use the same path, so newversion only changes the file name.
				if (!newversion)
					searchstr = "//SQLServerRepository/Server/Instances";
				else
					searchstr = "//SQLServerRepository/Server/Instances";

	 			Logger.Write(log, "SearchString: " + searchstr);
				XmlNode inst = doc.SelectSingleNode( searchstr );
				
				if (inst!=null){

					inst = inst.FirstChild;
					Logger.Write(log, "\nFind : " + inst.Name);
					/// find the right instance
					for ( ; inst!= null;inst = inst.NextSibling){
						// An instance element matches when its first child's text equals instance,
						// ignoring case. If none matches, the method returns 0 without setting
						// oldest or mntcount.
						if ( inst.FirstChild.FirstChild.Value.ToUpper().Equals( instance.ToUpper() )) break;
					}


					if (inst!=null){
							Logger.Write(log, "\nFind : " + inst.Name);
							inst = inst.FirstChild;				/// get reference to sub node
					}else return 0;

					Logger.Write(log, "\nBefore finding " + inst.Name);

					/// if no database answer skip this loop and find the first snapshot
					if (!database.Equals("")){
						/// find the right database
						for ( ; inst != null && !inst.Name.Equals("Databases");inst = inst.NextSibling)
							Logger.Write(log, "\nFind : " + inst.Name);
						
						if (inst!=null){		/// if null then something went wrong
							Logger.Write(log, "\nFind : " + inst.Name);
							inst = inst.FirstChild;
						}else return 0;
						
						// A database is matched the same way, by its first child's text, among the
						// children of the instance's Databases element.
						for ( ; inst!= null && !inst.FirstChild.FirstChild.Value.ToUpper().Equals( database.ToUpper() );inst = inst.NextSibling)
							Logger.Write(log, "\nFind : " + inst.Name);
						
						if (inst!=null){
							Logger.Write(log, "\nFind : " + inst.Name);
							inst = inst.FirstChild;					/// get reference to sub node
						}else return 0;

						/// now get the correct snapshot info
						if (inst!=null){
							Logger.Write(log, "\nFind : " + inst.Name);
							// The matched database's second child is taken as its snapshot list,
							// and scanning starts at that list's first child.
							inst = inst.NextSibling.FirstChild;
						}else return 0;

						if (inst==null) return 0;
					}
					else{
						// With no database given, the instance's own Snapshots element is used
						// instead.
						for ( ; inst != null && !inst.Name.Equals("Snapshots");inst = inst.NextSibling)
							Logger.Write(log, "\nFind : " + inst.Name);

						if (inst!=null){
							Logger.Write(log, "\nSnapshots Find : " + inst.Name);
							inst = inst.FirstChild;
							if (inst==null) return 0;
						}else return 0;
					}
					
					/// if ok then attach the xml parser to it
					string prevval	= "" ;
					string prevmnt	= "" ;
					do {
						Logger.Write(log, "\nFind : " + inst.Name);
						if ( inst.Name.Equals("Snapshot") ) {
							XmlNode xnode = inst.FirstChild;
							do {
								if ( xnode.Name.Equals("VCTimestamp") ) {
									Logger.Write(log, "\ntime Find " + xnode.FirstChild.Value);
										// Only consecutive repeats are collapsed. For example,
										// timestamps T1, T1, T2 give a count of 2 and store T1 and
										// T2. A new timestamp also resets prevmnt, so its exposure
										// is counted again.
										if (!prevval.Equals(xnode.FirstChild.Value)){
											/// to trap for the second release snapshot
											prevval=xnode.FirstChild.Value;
											snapshots[counter] = prevval;
											counter++ ;
											prevmnt = "";
										}
								}
								if ( xnode.Name.Equals("Exposure") ) {
									Logger.Write(log, "\ntime Find " + xnode.FirstChild.Value);
										// mcount grows each time the Exposure text differs from
										// the previous one within the current run of equal
										// timestamps.
										if (!prevmnt.Equals(xnode.FirstChild.Value)){
											/// to trap for the second release snapshot
											prevmnt=xnode.FirstChild.Value;
											mcount++ ;
										}
								}

								xnode = xnode.NextSibling;
							}while (xnode != null) ;
						}
						inst = inst.NextSibling;
					} while (inst != null) ;
				}
				else{
					// No Instances element returns 0 and leaves oldest and mntcount as the caller
					// passed them.
					Logger.Write(log, "- database '" + database + "' found no snapshots", 1);
					return 0;
				}

				Logger.Write(log, counter + " snapshots found ");
				// oldest is simply the first timestamp in document order, so it is the oldest only
				// if the file lists snapshots oldest first.
				oldest=snapshots[0];
				mntcount = mcount;
				return(counter++) ;
			}

			// A missing file returns 0 and sets mntcount to 0, leaving oldest unchanged.
			Logger.Write(log, "File not exist" );
			mntcount = mcount;
			return 0;

		} 
	}
}
