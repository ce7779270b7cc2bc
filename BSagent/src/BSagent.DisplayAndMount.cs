/*
 * Reads a repository XML of SQL Server virtual copies and does one of four things with it: lists
 * the copies, prints one copy's volume details, tells whether a copy was taken at database or
 * instance level, or issues removevv commands for a copy's volumes. The four XML methods walk the
 * tree the same way. The first child of every Instance element holds the instance name. Its later
 * siblings are a Databases element, whose Database entries each carry their own Snapshots list, or
 * an instance-level Snapshots list. A Snapshot's first child holds its timestamp, which every
 * lookup matches on. Mount does not read that XML: it asks MountServer about the copy, copies the
 * reserved snapshotinfo and backup documents, runs vcdba_sqlcli.exe and then records the mount in
 * the repository.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;

namespace BSagent
{
    partial class BSagent
    {
        /// <summary>
        /// Writes one table row per Snapshot under the selected instances, then a total. With
        /// localinst true every instance is listed and inst is ignored; otherwise only the instance
        /// whose name equals inst, ignoring case, is listed. An empty dbname lists every database
        /// plus instance-level copies. A non-empty dbname keeps only the database with that name,
        /// compared after lowercasing, and drops instance-level copies. LoadXml throws on malformed
        /// XML before any header is written.
        /// </summary>
        private static void rcdisplay(string xmlcontent, string server, string dbname, bool localinst, string inst, string log)
        {            
            vcdbaPSlib.Logger.Write(log, "<<Rcdisplay>>", 0);

            XmlDocument xmldoc = new XmlDocument();            
            xmldoc.LoadXml(xmlcontent);

            String instance = "";
            String database = "";
            String timestamp = "";
            // Default for the last column. A Snapshot's Exposure text replaces it for that row
            // only, and it is set back after each row so one copy's value never carries into the
            // next row.
            String DiskAvailable = "Available";

            int count = 0;
            ArrayList sortedlist = new ArrayList();
            ArrayList sortedlist1 = new ArrayList();

            string strtemp = "";
            // Left-aligned columns of 14, 16, 16, 16 and 17 characters. A longer value is not cut
            // and pushes the rest of the row right; for example, a 20-character database name
            // shifts the status column by 4.
            string formatstr = "{0,-14}{1,-16}{2,-16}{3,-16}{4,-17}\n";
            strtemp = String.Format(formatstr,"Timestamp", "SQL*Server", "SQL Instance", "Database", "Mounted Status");
            vcdbaPSlib.Logger.Write(log, strtemp, 1);

            formatstr = "{0,-14}{1,-16}{2,-16}{3,-16}{4,-17}\n";
            strtemp = String.Format(formatstr, "------------", "--------------", "------------", "---------", "--------------");
            vcdbaPSlib.Logger.Write(log, strtemp, 1);

            XmlNodeList Instancelist;

            // GetElementsByTagName finds Instance elements at any depth, in document order.
            Instancelist = xmldoc.GetElementsByTagName("Instance");
            vcdbaPSlib.Logger.Write(log, "the instances no is:" + Instancelist.Count, 0);
            for (int i = 0; i < Instancelist.Count; i++)
            {
                // The Instance's first child is taken as the name element and its text node as the
                // name. An Instance with no children, or a first child without text, ends the
                // whole call with a NullReferenceException.
                XmlNode node = Instancelist.Item(i).FirstChild;
                vcdbaPSlib.Logger.Write(log, node.Name, 0);
                instance = node.FirstChild.Value;
                vcdbaPSlib.Logger.Write(log, "instance is " + instance, 0);
                if (localinst || instance.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    // Walks the siblings after the name element; only Databases and Snapshots
                    // elements are acted on, and any other element is skipped.
                    while ((node = node.NextSibling) != null)
                    {
                        if (node.Name.Equals("Databases"))
                        {
                            XmlNode dbnode;
                            if ((dbnode = node.FirstChild) != null)
                            {
                                do
                                {
                                    vcdbaPSlib.Logger.Write(log, "starting at database level search", 0);
                                    if (dbnode.Name.Equals("Database"))
                                    {
                                        // The database name is the text of the Database's first
                                        // child. The Snapshots list must be the very next sibling,
                                        // otherwise this database produces no rows.
                                        database = dbnode.FirstChild.FirstChild.Value;
                                        vcdbaPSlib.Logger.Write(log, "database is :" + database, 0);
                                        if (dbname.Equals("") || dbname.ToLower().Equals(database.ToLower()))
                                        {
                                            XmlNode node2 = dbnode.FirstChild.NextSibling;
                                            if (node2 != null)
                                            {
                                                vcdbaPSlib.Logger.Write(log, "node is :" + node2.Name, 0);
                                                if (node2.Name.Equals("Snapshots"))
                                                {
                                                    if ((node2 = node2.FirstChild) != null)
                                                    {
                                                        do
                                                        {
                                                            if (node2.Name.Equals("Snapshot"))
                                                            {
                                                                // Every listed copy is counted, and count feeds the
                                                                // closing total, which includes instance-level rows
                                                                // too.
                                                                timestamp = node2.FirstChild.FirstChild.Value;
                                                                vcdbaPSlib.Logger.Write(log, "timestamp is :" + timestamp, 0);
                                                                sortedlist.Add(timestamp);
                                                                count++;
                                                                XmlNode node1 = node2.FirstChild;
                                                                // The scan starts at the timestamp element and
                                                                // checks every sibling, so when a Snapshot has
                                                                // several Exposure elements the last one's text is
                                                                // shown; for example, Exposure texts E1 then E2 give
                                                                // E2.
                                                                do
                                                                {
                                                                    if (node1.Name.Equals("Exposure"))
                                                                    {
                                                                        DiskAvailable = node1.FirstChild.Value;
                                                                    }
                                                                } while ((node1 = node1.NextSibling) != null);

                                                                formatstr = "{0,-14}{1,-16}{2,-16}{3,-16}{4,-17}\n";
                                                                strtemp = String.Format(formatstr,timestamp, server, instance, database, DiskAvailable);
                                                                vcdbaPSlib.Logger.Write(log, strtemp, 1);
                                                                DiskAvailable = "Available";  
                                                            }
                                                        } while ((node2 = node2.NextSibling) != null);
                                                        sortedlist.Sort();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                } while ((dbnode = dbnode.NextSibling) != null);
                            }
                        }
                        else if (node.Name.Equals("Snapshots") && dbname.Equals(""))
                        {
                            // Instance-level copies are shown only when no database was asked for,
                            // and they appear with All in the Database column.
                            XmlNode snapnode;
                            if ((snapnode = node.FirstChild) != null)
                            {
                                do
                                {
                                    if (snapnode.Name.Equals("Snapshot"))
                                    {
                                        timestamp = snapnode.FirstChild.FirstChild.Value;
                                        vcdbaPSlib.Logger.Write(log, "timestamp is :" + timestamp, 0);
                                        sortedlist.Add(timestamp);
                                        count++;
                                        XmlNode node1 = snapnode.FirstChild;
                                        do
                                        {
                                            if (node1.Name.Equals("Exposure"))
                                            {
                                                DiskAvailable = node1.FirstChild.Value;
                                            }
                                        } while ((node1 = node1.NextSibling) != null);
                                        formatstr = "{0,-14}{1,-16}{2,-16}{3,-16}{4,-17}\n";
                                        strtemp = String.Format(formatstr, timestamp, server, instance, "All", DiskAvailable);
                                        vcdbaPSlib.Logger.Write(log, strtemp, 1);

                                        DiskAvailable = "Available";
                                    }
                                } while ((snapnode = snapnode.NextSibling) != null);
                            }
                        }
                    }
                }
            }
            // The total is written even when nothing matched, as a count of 0.
            vcdbaPSlib.Logger.Write(log, "- There are "+count+" virtual copies found\n\n", 1);
        }


        /// <summary>
        /// Prints the volume details of every Snapshot whose timestamp equals timestamp_orig, using
        /// the same instance and database filters as rcdisplay. A timestamp found under several
        /// databases or instances yields several blocks. When none matches, a not-found line
        /// follows the header that was already written.
        /// </summary>
        private static void rcdisplay_t(string xmlcontent, string server, string dbname, bool localinst, string inst, string timestamp_orig, string log)
        {

            vcdbaPSlib.Logger.Write(log, "<<Display_t>>", 0);

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlcontent);
            String instance = "";
            String database = "";
            String Snapshot = "";
            String snap_timestamp = timestamp_orig;
            // Exposures holds the text of the VCTimestamp element and is printed as the
            // VCTimestamp line; it is not reset between snapshots.
            String Exposures = "";
            String original_volume = "";
            String snapshot_volume = "";
            // number_of_exposures counts Exposure entries still to print, and exposure_index
            // points at the next one in exposurelist. Together they hand out one exposure per
            // RCsnapshotvv block.
            int number_of_exposures = 0;
            int exposure_index = 0;
            // Set to 1 on any timestamp match and never reset, so a hit in any instance or
            // database suppresses the not-found message at the end.
            int match = 0;
            ArrayList exposurelist = new ArrayList();
            ArrayList sortedlist = new ArrayList();
            string strtemp = "";
            // The header names the requested timestamp and is written before the search, so it
            // appears even when the copy is not found.
            vcdbaPSlib.Logger.Write(log, "\n\n- Virtual Copy '" + snap_timestamp + "' information\n", 1);
            vcdbaPSlib.Logger.Write(log, "    ------------------------------------------------------------\n", 1);

            XmlNodeList Instancelist;

            Instancelist = xmldoc.GetElementsByTagName("Instance");
            vcdbaPSlib.Logger.Write(log, "the instances no is:" + Instancelist.Count, 0);
            for (int i = 0; i < Instancelist.Count; i++)
            {

                XmlNode node = Instancelist.Item(i).FirstChild;
                vcdbaPSlib.Logger.Write(log, node.Name, 0);
                instance = node.FirstChild.Value;
                vcdbaPSlib.Logger.Write(log, "instance is " + instance, 0);
                // Same instance filter as rcdisplay: localinst true accepts every instance.
                if (localinst || instance.Equals(inst,StringComparison.OrdinalIgnoreCase))
                {
                    while ((node = node.NextSibling) != null)
                    {
                        if (node.Name.Equals("Databases"))
                        {
                            XmlNode dbnode;
                            if ((dbnode = node.FirstChild) != null)
                            {
                                do
                                {
                                    vcdbaPSlib.Logger.Write(log, "starting at database level search", 0);
                                    if (dbnode.Name.Equals("Database"))
                                    {
                                        database = dbnode.FirstChild.FirstChild.Value;
                                        vcdbaPSlib.Logger.Write(log, "database is :" + database, 0);
                                        // Databases are filtered as in rcdisplay, by lowercased
                                        // name; an empty dbname searches all of them.
                                        if (dbname.Equals("") || dbname.ToLower().Equals(database.ToLower()))
                                        {
                                            XmlNode node2 = dbnode.FirstChild.NextSibling;
                                            if (node2 != null)
                                            {
                                                vcdbaPSlib.Logger.Write(log, "node is :" + node2.Name, 0);
                                                if (node2.Name.Equals("Snapshots"))
                                                {
                                                    if ((node2 = node2.FirstChild) != null)
                                                    {
                                                        do
                                                        {
                                                            if (node2.Name.Equals("Snapshot"))
                                                            {
                                                                Snapshot = node2.FirstChild.FirstChild.Value;
                                                                vcdbaPSlib.Logger.Write(log, "timestamp is :" + Snapshot, 0);
                                                                // The exposure counter, index and list are reset for
                                                                // each snapshot.
                                                                number_of_exposures = 0;
                                                                exposure_index = 0;
                                                                exposurelist.Clear();
                                                                XmlNode node1;
                                                                // Ordinal, case-sensitive comparison; the instance
                                                                // and database filters ignore case but the timestamp
                                                                // does not.
                                                                if (Snapshot.Equals(snap_timestamp))
                                                                {
                                                                    match = 1;
                                                                    // Two passes over the same children. node1 first
                                                                    // collects every Exposure as its text followed by
                                                                    // the MountPoint in brackets, then node3 prints, so
                                                                    // the exposure list is complete before the first
                                                                    // volume block is written.
                                                                    XmlNode node3 = node2.FirstChild;
                                                                    node1 = node2.FirstChild;
                                                                    do
                                                                    {
                                                                        if (node1.Name.Equals("Exposure"))
                                                                        {
                                                                            // An Exposure element without a MountPoint attribute
                                                                            // makes the indexer return null, and InnerText then
                                                                            // throws NullReferenceException.
                                                                            exposurelist.Add(node1.FirstChild.Value + " [" + node1.Attributes["MountPoint"].InnerText + "]");
                                                                            number_of_exposures = number_of_exposures + 1; 

                                                                        }
                                                                    } while ((node1 = node1.NextSibling) != null);
                                                                    vcdbaPSlib.Logger.Write(log, "\nCount: " + number_of_exposures, 0);
                                                                    // VCTimestamp and RCvv only store values; each
                                                                    // RCsnapshotvv prints a block using the most recent
                                                                    // values read. So they must come before their
                                                                    // RCsnapshotvv among the Snapshot's children, or the
                                                                    // block shows values from an earlier element or an
                                                                    // earlier snapshot.
                                                                    do
                                                                    {
                                                                        if (node3.Name.Equals("VCTimestamp"))
                                                                        {
                                                                            Exposures = node3.FirstChild.Value;
                                                                        }
                                                                        else if (node3.Name.Equals("RCvv"))
                                                                        {
                                                                            original_volume = node3.FirstChild.Value;
                                                                        }
                                                                        else if (node3.Name.Equals("RCsnapshotvv"))
                                                                        {
                                                                            snapshot_volume = node3.FirstChild.Value;
                                                                            vcdbaPSlib.Logger.Write(log, "\n    - OriginalVolumeName: " + original_volume, 1);
                                                                            vcdbaPSlib.Logger.Write(log, "\n    - Snapshot: " + snapshot_volume, 1);
                                                                            vcdbaPSlib.Logger.Write(log, "\n    - VCTimestamp: " + Exposures, 1);
                                                                            vcdbaPSlib.Logger.Write(log, "\nCount: " + number_of_exposures, 0);
                                                                            vcdbaPSlib.Logger.Write(log, "\njindex: " + exposure_index, 0);
                                                                            // The n-th RCsnapshotvv is paired with the n-th
                                                                            // Exposure, and the guard stops the index once
                                                                            // exposures run out. For example, with RCsnapshotvv
                                                                            // A, B, C and two Exposures, A and B each get one
                                                                            // Exposure line and C gets none.
                                                                            if(number_of_exposures > 0)
                                                                            {
                                                                                // exposure_index starts at 0 for each snapshot,
                                                                                // and so does exposurelist.
                                                                                vcdbaPSlib.Logger.Write(log, "\n    - Exposure: " + (string)exposurelist[exposure_index],1);
                                                                                number_of_exposures = number_of_exposures - 1; 
                                                                                exposure_index = exposure_index + 1;
                                                                            }
                                                                            vcdbaPSlib.Logger.Write(log, "\n    ------------------------------------------------------------", 1);	
                                                                        }
                                                                    } while ((node3 = node3.NextSibling) != null);
                                                                }
                                                            }
                                                        } while ((node2 = node2.NextSibling) != null);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                } while ((dbnode = dbnode.NextSibling) != null);
                            }
                        }
                        else if (node.Name.Equals("Snapshots") && dbname.Equals(""))
                        {
                            // Instance-level copies are searched only when dbname is empty, with
                            // the same two-pass printing as the database-level branch.
                            XmlNode snapnode;
                            if ((snapnode = node.FirstChild) != null)
                            {
                                do
                                {
                                    if (snapnode.Name.Equals("Snapshot"))
                                    {
                                        Snapshot = snapnode.FirstChild.FirstChild.Value;
                                        vcdbaPSlib.Logger.Write(log, "timestamp is :" + Snapshot, 0);
                                        number_of_exposures = 0;
                                        exposure_index = 0;
                                        exposurelist.Clear();
                                        XmlNode node1;
                                        if (Snapshot.Equals(snap_timestamp))
                                        {
                                            match = 1;
                                            XmlNode node3 = snapnode.FirstChild;
                                            node1 = snapnode.FirstChild;
                                            do
                                            {
                                                if (node1.Name.Equals("Exposure"))
                                                {
                                                    exposurelist.Add(node1.FirstChild.Value + " [" + node1.Attributes["MountPoint"].InnerText + "]");
                                                    number_of_exposures = number_of_exposures + 1;
                                                }
                                            } while ((node1 = node1.NextSibling) != null);
                                            vcdbaPSlib.Logger.Write(log, "\nCount: " + number_of_exposures, 0);
                                            vcdbaPSlib.Logger.Write(log, "\njindex: " + exposure_index, 0);
                                            do
                                            {
                                                if (node3.Name.Equals("VCTimestamp"))
                                                {
                                                    Exposures = node3.FirstChild.Value;
                                                }
                                                else if (node3.Name.Equals("RCvv"))
                                                {
                                                    original_volume = node3.FirstChild.Value;
                                                }
                                                else if (node3.Name.Equals("RCsnapshotvv"))
                                                {
                                                    snapshot_volume = node3.FirstChild.Value;
                                                    vcdbaPSlib.Logger.Write(log, "\n    - OriginalVolumeName: " + original_volume, 1);
                                                    vcdbaPSlib.Logger.Write(log, "\n    - Snapshot: " + snapshot_volume, 1);
                                                    vcdbaPSlib.Logger.Write(log, "\n    - VCTimestamp: " + Exposures, 1);
                                                    vcdbaPSlib.Logger.Write(log, "\nCount: " + number_of_exposures, 0);
                                                    vcdbaPSlib.Logger.Write(log, "\njindex: " + exposure_index, 0);
                                                    if (number_of_exposures > 0)
                                                    {
                                                        vcdbaPSlib.Logger.Write(log, "\n    - Exposure: " + (string)exposurelist[exposure_index], 1);
                                                        number_of_exposures = number_of_exposures - 1;
                                                        exposure_index = exposure_index + 1;
                                                    }
                                                    vcdbaPSlib.Logger.Write(log, "\n    ------------------------------------------------------------", 1);
                                                }
                                            } while ((node3 = node3.NextSibling) != null);
                                        }
                                    }
                                } while ((snapnode = snapnode.NextSibling) != null);
                            }
                        }
                    }
                }
            }
            // Reached after every instance has been searched; match is still 0 only if no Snapshot
            // in any searched instance or database had the requested timestamp.
            if (match == 0)
            {
                vcdbaPSlib.Logger.Write(log, "\n\n'" + snap_timestamp + "' is NOT found in the repository\n\n", 1);
            }
            vcdbaPSlib.Logger.Write(log, "\nPatMorgan: display -t completes\n", 0);
        }

        /// <summary>
        /// Returns "database" when the first Snapshot with timestamp vcTimestamp sits under a
        /// Database, "instance" when it sits in an instance-level Snapshots list, and "nothing"
        /// when no Snapshot matches. It searches every Instance in document order regardless of its
        /// name, with no database filter. Within an instance it follows the child order of the
        /// Databases and Snapshots elements and stops at the first hit.
        /// </summary>
        private static string GetVCType(string xmlcontent, string server, bool localinst, string inst, string vcTimestamp, string log)
        {

            vcdbaPSlib.Logger.Write(log, "<<GetVCType>>", 0);

            XmlDocument xmldoc = new XmlDocument();            
            xmldoc.LoadXml(xmlcontent);

            String instance = "";
            String database = "";
            String timestamp = "";
            // The only three results are the literals "database", "instance" and this "nothing".
            String VCTypeFound = "nothing";

            XmlNodeList Instancelist;

            Instancelist = xmldoc.GetElementsByTagName("Instance");
            vcdbaPSlib.Logger.Write(log, "Currently we have: "+Instancelist.Count +" instance record", 0);
            for (int i = 0; i < Instancelist.Count; i++)
            {
                XmlNode node = Instancelist.Item(i).FirstChild;
                vcdbaPSlib.Logger.Write(log, node.Name, 0);
                instance = node.FirstChild.Value;
                vcdbaPSlib.Logger.Write(log, "instance is " + instance, 0);
                // Both child kinds of every Instance are searched; the instance name is only
                // logged.
                while ((node = node.NextSibling) != null)
                {
                    if (node.Name.Equals("Databases"))
                    {
                        XmlNode dbnode, node1, node2;
                        if ((dbnode = node.FirstChild) != null)
                        {
                            do
                            {
                                vcdbaPSlib.Logger.Write(log, "starting at database level search", 0);                        	
                                if (dbnode.Name.Equals("Database"))
                                {
                                    database = dbnode.FirstChild.FirstChild.Value;
                                    vcdbaPSlib.Logger.Write(log, "database is :" + database, 0);
                                    // Same layout rule as rcdisplay: the Snapshots list must
                                    // directly follow the database name element to be searched.
                                    if ((node2 = dbnode.FirstChild.NextSibling) != null)
                                    {
                                        vcdbaPSlib.Logger.Write(log, "node is :" + node2.Name, 0);
                                        if (node2.Name.Equals("Snapshots"))
                                        {
                                            if ((node1 = node2.FirstChild) != null)
                                            {
                                                do
                                                {
                                                    if (node1.Name.Equals("Snapshot"))
                                                    {
                                                        timestamp = node1.FirstChild.FirstChild.Value;
                                                        vcdbaPSlib.Logger.Write(log, "timestamp is :" + timestamp, 0);
                                                        // Exact, case-sensitive match. The first hit returns
                                                        // at once, so a timestamp present at both levels is
                                                        // reported by whichever appears first in the
                                                        // document.
                                                        if (timestamp.Equals(vcTimestamp))
                                                        {
                                                            vcdbaPSlib.Logger.Write(log, "VC type is found to be: DATABASE", 0);
                                                            VCTypeFound = "database";
                                                            return VCTypeFound;
                                                        }
                                                    }
                                                } while ((node1 = node1.NextSibling) != null);
                                            }
                                        }
                                    }
                                }
                            } while ((dbnode = dbnode.NextSibling) != null);
                        }
                    }
                    else if (node.Name.Equals("Snapshots"))
                    {
                        // Instance-level Snapshots are searched with no dbname condition, unlike
                        // the display and cleanup methods.
                        XmlNode node1;
                        if ((node1 = node.FirstChild) != null)
                        {
                            vcdbaPSlib.Logger.Write(log, "starting Instance level search", 0);
                            do
                            {
                                if (node1.Name.Equals("Snapshot"))
                                {
                                    timestamp = node1.FirstChild.FirstChild.Value;
                                    vcdbaPSlib.Logger.Write(log, "timestamp is :" + timestamp, 0);
                                    if (timestamp.Equals(vcTimestamp))
                                    {
                                        vcdbaPSlib.Logger.Write(log, "VC type is found to be: INSTANCE", 0);
                                        VCTypeFound = "instance";
                                        return VCTypeFound;
                                    }
                                }
                            } while ((node1 = node1.NextSibling) != null);
                        }
                    }
                }
            }

            vcdbaPSlib.Logger.Write(log, "Can not find this VC's record...", 0);      	
            return VCTypeFound;
        }  

        /// <summary>
        /// For each Snapshot whose timestamp equals timestamp, under the same instance and database
        /// filters as rcdisplay, turns every RCsnapshotvv name into a read-write volume name. It
        /// then has vcdbautil.ExecCmd2 run a removevv for that name. Output is only logged, and the
        /// method returns no status.
        /// </summary>
        private static void localcleanup(string xmlcontent, string timestamp, string server, string dbname, bool localinst, string inst, string log, VcdbaUtils.VcdbaUtilsWrapper vcdbautil)
        {
            vcdbaPSlib.Logger.Write(log, "<<Rcdisplay>>", 0);

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlcontent);

            String instance = "";
            String database = "";
            String stimestamp = "";

            XmlNodeList Instancelist;

            Instancelist = xmldoc.GetElementsByTagName("Instance");
            vcdbaPSlib.Logger.Write(log, "the instances no is:" + Instancelist.Count, 0);
            for (int i = 0; i < Instancelist.Count; i++)
            {
                XmlNode node = Instancelist.Item(i).FirstChild;
                vcdbaPSlib.Logger.Write(log, node.Name, 0);
                instance = node.FirstChild.Value;
                vcdbaPSlib.Logger.Write(log, "instance is " + instance, 0);
                // Filters instances exactly as rcdisplay does; with localinst true, volumes of the
                // matching copy in every instance are processed.
                if (localinst || instance.Equals(inst, StringComparison.OrdinalIgnoreCase))
                {
                    while ((node = node.NextSibling) != null)
                    {
                        if (node.Name.Equals("Databases"))
                        {
                            XmlNode dbnode;
                            if ((dbnode = node.FirstChild) != null)
                            {
                                do
                                {
                                    vcdbaPSlib.Logger.Write(log, "starting at database level search", 0);
                                    if (dbnode.Name.Equals("Database"))
                                    {
                                        database = dbnode.FirstChild.FirstChild.Value;
                                        vcdbaPSlib.Logger.Write(log, "database is :" + database, 0);
                                        // An empty dbname processes the matching copy in every
                                        // database of the selected instances.
                                        if (dbname.Equals("") || dbname.ToLower().Equals(database.ToLower()))
                                        {
                                            XmlNode node2 = dbnode.FirstChild.NextSibling;
                                            if (node2 != null)
                                            {
                                                vcdbaPSlib.Logger.Write(log, "node is :" + node2.Name, 0);
                                                if (node2.Name.Equals("Snapshots"))
                                                {
                                                    if ((node2 = node2.FirstChild) != null)
                                                    {
                                                        do
                                                        {
                                                            if (node2.Name.Equals("Snapshot"))
                                                            {
                                                                stimestamp = node2.FirstChild.FirstChild.Value;
                                                                vcdbaPSlib.Logger.Write(log, "timestamp is :" + stimestamp, 0);
                                                                // The timestamp match is exact and case-sensitive,
                                                                // and every matching Snapshot is processed, not just
                                                                // the first.
                                                                if (timestamp.Equals(stimestamp))
                                                                {
                                                                    XmlNode node1 = node2.FirstChild;
                                                                    do
                                                                    {
                                                                        // Only RCsnapshotvv children name a volume to
                                                                        // remove; RCvv values are not used here.
                                                                        if (node1.Name.Equals("RCsnapshotvv"))
                                                                        {
                                                                            string VVName = node1.FirstChild.Value;

                                                                            // Only the last "ro" in the name, the read-only
                                                                            // marker, changes. For example, "dbro.ro" becomes
                                                                            // "dbro.rw".
                                                                            VVName = Regex.Replace(VVName, "ro(?!.*ro)", "rw");
                                                                            // After the rewrite, the name must contain only
                                                                            // letters, digits, underscore, dot and hyphen before
                                                                            // it is placed inside the braces of the command. A
                                                                            // name with any other character is logged and
                                                                            // skipped.
                                                                            if (!Regex.IsMatch(VVName, @"^[A-Za-z0-9_.\-]+$"))
                                                                            {
                                                                                vcdbaPSlib.Logger.Write(log, "invalid volume name: " + VVName, 0);
                                                                                // In a do-while, continue jumps to the loop
                                                                                // condition, so node1 still advances and the
                                                                                // remaining volumes of this snapshot are still
                                                                                // tried.
                                                                                continue;
                                                                            }

                                                                            string command = "";
                                                                            System.Text.StringBuilder retMsgSB = new System.Text.StringBuilder();
                                                                            System.Text.StringBuilder retErrSB = new System.Text.StringBuilder();
                                                                            string retMsg = "";
                                                                            int removeflag = 0;

                                                                            // For an RCsnapshotvv of db1.ro the command becomes
                                                                            // Tpd::rtpd {removevv db1.rw}.
                                                                            command = "Tpd::rtpd {removevv "+VVName+ "}";//use tpd to remove virtual copy           
                                                                            vcdbaPSlib.Logger.Write(log, "command:" + command, 0);
                                                                            // The output collected in retMsgSB is written to the
                                                                            // log, which is the only record of the removal's
                                                                            // result.
                                                                            vcdbautil.ExecCmd2(0,command,retMsgSB,retErrSB,"","",ref removeflag);
                                                                            retMsg = retMsgSB.ToString();
                                                                            vcdbaPSlib.Logger.Write(log, retMsg, 0);
                                                                        }
                                                                    } while ((node1 = node1.NextSibling) != null);
                                                                }
                                                            }
                                                        } while ((node2 = node2.NextSibling) != null);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                } while ((dbnode = dbnode.NextSibling) != null);
                            }
                        }
                        else if (node.Name.Equals("Snapshots") && dbname.Equals(""))
                        {
                            XmlNode snapnode;
                            if ((snapnode = node.FirstChild) != null)
                            {
                                do
                                {
                                    if (snapnode.Name.Equals("Snapshot"))
                                    {
                                        // Instance-level cleanup runs only when dbname is empty,
                                        // with the same rename, name check and removevv steps.
                                        stimestamp = snapnode.FirstChild.FirstChild.Value;
                                        vcdbaPSlib.Logger.Write(log, "timestamp is :" + stimestamp, 0);
                                        if (stimestamp.Equals(timestamp))
                                        {
                                            XmlNode node1 = snapnode.FirstChild;
                                            do
                                            {
                                                if (node1.Name.Equals("RCsnapshotvv"))
                                                {
                                                    string VVName = node1.FirstChild.Value;

                                                    // Same last-"ro" rewrite and character check as the
                                                    // database-level branch; a rejected name is skipped
                                                    // with continue, which still advances node1.
                                                    VVName = Regex.Replace(VVName, "ro(?!.*ro)", "rw");
                                                    if (!Regex.IsMatch(VVName, @"^[A-Za-z0-9_.\-]+$"))
                                                    {
                                                        vcdbaPSlib.Logger.Write(log, "invalid volume name: " + VVName, 0);
                                                        continue;
                                                    }

                                                    string command = "";
                                                    System.Text.StringBuilder retMsgSB = new System.Text.StringBuilder();
                                                    System.Text.StringBuilder retErrSB = new System.Text.StringBuilder();
                                                    string retMsg = "";
                                                    int removeflag = 0;

                                                    command = "Tpd::rtpd {removevv " + VVName + "}";//use tpd to remove virtual copy           
                                                    vcdbaPSlib.Logger.Write(log, "command:" + command, 0);
                                                    vcdbautil.ExecCmd2(0, command, retMsgSB, retErrSB, "", "", ref removeflag);
                                                    retMsg = retMsgSB.ToString();
                                                    vcdbaPSlib.Logger.Write(log, retMsg, 0);
                                                }
                                            } while ((node1 = node1.NextSibling) != null);
                                        }
                                    }
                                } while ((snapnode = snapnode.NextSibling) != null);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns 0 when the copy is mounted by this call or is already mounted, and 88 when
        /// MountServer replies Not Authorized. A failed mount returns the exit code of
        /// vcdba_sqlcli.exe, and every other failure returns 1. The order matters: both reserved
        /// XML files must exist and be copied under SQLObj's data path before vcdba_sqlcli.exe runs
        /// with arguments, and the repository is updated only after that run exits 0.
        /// </summary>
        private static int Mount(vcdbaPSlib.SQLObject SQLObj, string timestamp, string virtualserver, string targetserver, string mountpoint, string database, string instance, string passcode, string DataFilePath, string arguments, string log, bool help, bool dr, bool no_notify)
        {
            vcdbaPSlib.Logger.Write(log, "<<Mount>>", 0);
            vcdbaPSlib.Logger.Write(log, "- Mount Virtual Copy '" + timestamp + "' ...\n\n", 1);
            string cmdOut = "";
            string currentmounts = "";
            string alreadymounted = "";
            // Filled by MountServer through ref and compared with 27 only when the reply is empty.
            int VCmountsexceed = 0;

            //Check whether the VC has exceeded the maximum number of 27 mounts
            cmdOut = MountServer(timestamp, virtualserver, ref currentmounts, ref alreadymounted, log, dr, ref VCmountsexceed);

            // An empty reply is the only path that attempts a mount; the other replies are
            // reported and returned in the else branch.
            if (cmdOut.Equals(""))
            {
                // A count of 27 or more refuses the mount and returns 1; 26 lets it continue.
                if (VCmountsexceed >= 27)
                {
                    vcdbaPSlib.Logger.Write(log, "- Can not mount more than 27 Virtual copies on a database" + "\n\n" + "Mount the virtual Copy '" + timestamp + "' failed", 1);
                    return 1;
                }

                //None of the Virtual Copies were mounted, so copy the snapshot info and mount it.
                else
                {
                    string comparestr = "";
                    string XMLsnapshotinfoFile = "";
                    string outPut = "";
                    // File names follow from the arguments; for timestamp T1 and virtualserver vs1
                    // they are T1_snapshotinfo.xml and vs1_T1.xml.
                    XMLsnapshotinfoFile = timestamp + "_snapshotinfo.xml";

                    string xmlbackupdoc = virtualserver + "_" + timestamp + ".xml";
                    // DataFilePath is extended in place with the upper-cased server folder, so it
                    // must end with a backslash. For example, base\ with vs1 gives
                    // base\VS1\XMLDoc\, and the reserved files are read from its reserve
                    // subfolder.
                    DataFilePath += virtualserver.ToUpper() + "\\XMLDoc\\";

                    // Both reserved files are checked before anything is copied, so a missing one
                    // returns 1 with no file written.
                    if (!System.IO.File.Exists(DataFilePath + @"reserve\" + XMLsnapshotinfoFile))
                    {
                        vcdbaPSlib.Logger.Write(log, "Snapshotinfo file cannot be found: " + DataFilePath + @"reserve\" + XMLsnapshotinfoFile + "\n", 1);
                        return 1;
                    }

                    if (!System.IO.File.Exists(DataFilePath + @"reserve\" + xmlbackupdoc))
                    {
                        vcdbaPSlib.Logger.Write(log, "Backup document cannot be found: " + DataFilePath + @"reserve\" + xmlbackupdoc + "\n", 1);
                        return 1;
                    }

                    // The target folder under SQLObj's data path goes through verifyDir before the
                    // two saveXMLPlain calls write into it; the copies keep their file names.
                    SQLObj.verifyDir(SQLObj.getDataPath() + virtualserver.ToUpper() + @"\XMLDoc\");

                    // Each document is read with GetXMLPlain and written with saveXMLPlain, the
                    // snapshotinfo file first, then the backup document.
                    outPut = GetXMLPlain(DataFilePath + @"reserve\" + XMLsnapshotinfoFile, log);
                    vcdbaPSlib.Logger.Write(log, "snapshotinfo xml @" + DataFilePath + @"reserve\" + XMLsnapshotinfoFile, 0);
                    vcdbaPSlib.Logger.Write(log, "snapshotinfo xml will locate @" + SQLObj.getDataPath() + virtualserver.ToUpper() + @"\XMLDoc\" + XMLsnapshotinfoFile, 0);
                    SQLObj.saveXMLPlain(outPut, SQLObj.getDataPath() + virtualserver.ToUpper() + @"\XMLDoc\" + XMLsnapshotinfoFile);
                    outPut = GetXMLPlain(DataFilePath + @"reserve\" + xmlbackupdoc, log);
                    vcdbaPSlib.Logger.Write(log, "backupdoc xml @" + DataFilePath + @"reserve\" + xmlbackupdoc, 0);
                    SQLObj.saveXMLPlain(outPut, SQLObj.getDataPath() + virtualserver.ToUpper() + @"\XMLDoc\" + xmlbackupdoc);

                    // vcdbaPSlib.sqlcli Mount 
                    vcdbaPSlib.Logger.Write(log, "arguments are : " + arguments, 0);
                    // The tool's output is logged, and its exit status is then read through
                    // getexit; only 0 leads to the repository update.
                    vcdbaPSlib.Logger.Write(log, SQLObj.Execute("vcdba_sqlcli.exe",arguments), 1);

                    // if successful we should perform the remaining tasks
                    if (SQLObj.getexit() == 0)
                    {
                        // Update Repository to indicate mount.
                        string updateRepository;
                        if (mountpoint.Equals(""))
                        {
                            // Database, server names and mount point are quoted so names with
                            // spaces stay one argument; the timestamp is not quoted. For passcode
                            // P, timestamp T1, database db1, server vs1 and target ts1 with no
                            // mount point, the result is P update mnt -t T1 -d "db1" -s "vs1" -ts
                            // "ts1".
                            updateRepository = passcode + " update mnt -t " + timestamp + " -d \"" + database + "\" -s \"" + virtualserver + "\" -ts \"" + targetserver + "\"";
                        }
                        else
                        {
                            updateRepository = passcode + " update mnt -t " + timestamp + " -d \"" + database + "\" -s \"" + virtualserver + "\" -m \"" + mountpoint + "\" -ts \"" + targetserver + "\"";
                        }
                        // -i is appended only for a named instance; an empty value or (local),
                        // compared ignoring case, leaves it out.
                        if (!instance.Equals("") && String.Compare(instance, "(local)", true) != 0)
                        {
                            updateRepository += " -i \"" + instance + "\"";
                        }
                        if (no_notify)
                        {
                            updateRepository += " -non ";
                        }
                        // The update's status is read from exitcode after exec returns. A non-zero
                        // value returns 1 even though vcdba_sqlcli.exe has already mounted the
                        // copy.
                        exec("vcdba_sqlcli", updateRepository, log);
                        if (exitcode != 0)
                        {
                            vcdbaPSlib.Logger.Write(log, "Error during updating the Repository\n", 1);
                            return 1;
                        }
                        return 0; // Mount Succeeded

                    }
                    else
                    {
                        vcdbaPSlib.Logger.Write(log, timestamp + " Mount failed\n", 1);
                        // A failed mount passes the tool's own exit code through instead of 1.
                        return SQLObj.getexit();
                    }                    
                }
            }
            else
            {
                // Any reply other than an empty string, False and Not Authorized is taken as the
                // existing mount location and reported as success.
                if (cmdOut.Equals("False")) // VC has not been exposed
                {
                    // For this reply, vcdba_sqlcli.exe is run with only the passcode and mount,
                    // its output is logged, and 1 is returned.
                    vcdbaPSlib.Logger.Write(log, exec("vcdba_sqlcli.exe", passcode + " mount", log) + "\n", 1);
                    return 1;
                }
                else if (cmdOut.Equals("Not Authorized"))
                {
                    // 88 separates an authorization refusal from the generic failure code 1, and
                    // nothing is logged for it here.
                    return 88;
                }
                else // VC has been mounted
                {
                    vcdbaPSlib.Logger.Write(log, "The Virtual Copy " + timestamp + " is mounted at " + cmdOut + "\n", 1);
                    return 0;
                }
            }
        }        
    }
}
