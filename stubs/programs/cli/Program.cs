// Stand-in for the storage array's CLI (the array is a device): answers the commands the project
// sends, from and to the array stand-in's state file (ArrayState.cs). A command may come wrapped
// as "Tpd::rtpd {...}". The licence list never holds Recovery Manager for SQL.
using System;
using System.Collections.Generic;
using System.Linq;
using ArrayStandIn;

class Program
{
    const string Release = "2.3.1";
    static readonly string[] Licensed = { "InForm Suite", "Remote Copy", "Thin Provisioning", "Virtual Copy" };

    static int Main(string[] args)
    {
        string line = string.Join(" ", args).Trim();
        if (line.StartsWith("Tpd::rtpd"))
            line = line.Substring(line.IndexOf('{') + 1).TrimEnd('}', ' ');
        List<string> words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        ArrayState state = ArrayState.Load();
        string command = words.Count > 0 ? words[0] : "";
        words = words.Skip(1).ToList();

        switch (command)
        {
            case "showsys":
                if (words.Contains("-d"))
                {
                    Console.WriteLine("General System Information\n");
                    Console.WriteLine("System Name   : " + state.SystemName);
                    Console.WriteLine("System Model  : " + state.Model);
                    Console.WriteLine("Serial Number : " + state.Serial);
                }
                else
                {
                    Console.WriteLine("                            ---------------(MB)----------------");
                    Console.WriteLine("ID -Name- ---Model--- -Serial- Nodes Master TotalCap AllocCap FreeCap FailedCap");
                    long alloc = state.Volumes.Sum(v => long.Parse(v.SizeMB));
                    // Total capacity, 1048576 MB, and the two nodes are fixed values here, where a
                    // real array reports its own hardware. Allocated capacity is the sum of the
                    // volume sizes only, so one 10240 MB volume shows 10240 allocated and 1038336
                    // free.
                    Console.WriteLine("1 {0} {1} {2} 2 0 {3} {4} {5} 0", state.SystemName, state.Model, state.Serial, 1048576, alloc, 1048576 - alloc);
                }
                return 0;
            case "showversion":
                Console.WriteLine("Release version " + Release);
                return 0;
            case "showlicense":
                Console.WriteLine("License features currently enabled:");
                foreach (string feature in Licensed)
                    Console.WriteLine(feature);
                return 0;
            case "showvv":
                return ShowVV(state, words.LastOrDefault());
            case "createaldvv":
                if (words.Count != 4 || words[0] != "-szs")
                    return Fail("usage: createaldvv -szs <snapMB> <vv> <sizeMB>");
                if (state.FindVolume(words[2]) != null)
                    return Fail("Error: volume " + words[2] + " already exists");
                state.Volumes.Add(new Volume { Name = words[2], SizeMB = words[3], SnapMB = words[1], CreationTime = Now(), CopyOf = "-", Access = "rw" });
                state.Save();
                Console.WriteLine("Volume " + words[2] + " created");
                return 0;
            case "creategroupsv":
                string access = words.Contains("-ro") ? "ro" : "rw";
                List<string[]> pairs = words.Where(w => !w.StartsWith("-")).Select(w => w.Split(':')).ToList();
                foreach (string[] pair in pairs)
                {
                    if (pair.Length != 2 || state.FindVolume(pair[0]) == null)
                        return Fail("Error: no base volume " + pair[0]);
                    if (state.FindVolume(pair[1]) != null)
                        return Fail("Error: volume " + pair[1] + " already exists");
                }
                foreach (string[] pair in pairs)
                {
                    Volume source = state.FindVolume(pair[0]);
                    state.Volumes.Add(new Volume { Name = pair[1], SizeMB = source.SizeMB, SnapMB = "0", CreationTime = Now(), CopyOf = pair[0], Access = access });
                    Console.WriteLine(pair[1] + " " + pair[0]);
                }
                state.Save();
                return 0;
            case "removevv":
                Volume victim = state.FindVolume(words.LastOrDefault());
                if (victim == null)
                    return Fail("Error: no volume " + words.LastOrDefault());
                state.Volumes.Remove(victim);
                state.Save();
                Console.WriteLine("Removing vv " + victim.Name);
                return 0;
            case "syncrcopy":
                RCGroup group = state.FindGroup(words.LastOrDefault());
                if (group == null)
                    return Fail("Error: no Remote Copy group " + words.LastOrDefault());
                group.Status = "Synced";
                state.Save();
                Console.WriteLine("Synchronization started for group " + group.Name);
                return 0;
        }
        return Fail("Error: unknown command '" + line + "'");
    }

    static int ShowVV(ArrayState state, string name)
    {
        Volume vv = state.FindVolume(name);
        if (vv == null)
        {
            Console.WriteLine("no vv listed");
            return 1;
        }
        Console.WriteLine("Id: " + (state.Volumes.IndexOf(vv) + 1));
        // Every volume is shown as tpvv with the same fields, whatever it was created as. The Id
        // is the volume's position in the state file plus one.
        Console.WriteLine("Prov: tpvv");
        Console.WriteLine("Type: " + (vv.CopyOf == "-" ? "base" : "vcopy"));
        Console.WriteLine("CopyOf: " + vv.CopyOf);
        Console.WriteLine("Access: " + vv.Access);
        Console.WriteLine("Name: " + vv.Name);
        Console.WriteLine("VSize_MB: " + vv.SizeMB);
        Console.WriteLine("Snp_MB: " + vv.SnapMB);
        Console.WriteLine("CreationTime: " + vv.CreationTime);
        return 0;
    }

    static string Now()
    {
        return DateTime.Now.ToString("yyMMddHHmmss");
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
