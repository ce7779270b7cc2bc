// Stand-in for the storage array (a device): its volumes and Remote Copy groups, kept in one plain
// state file. cli.exe and RcUtilWrap.RcUtilWrapper read and write it; nothing else does.
//
// The file is named by the ARRAY_STATE environment variable, else array.txt beside the programs.
// One record a line, fields separated by blanks, '#' starts a comment:
//   system  <name> <serial> <model>
//   vv      <name> <sizeMB> <snapMB> <creationtime> <copyof or -> <rw or ro>
//   rcgroup <name> <status> <vv>[,<vv>...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ArrayStandIn
{
    public class Volume
    {
        public string Name, SizeMB, SnapMB, CreationTime, CopyOf, Access;
    }

    public class RCGroup
    {
        public string Name, Status;
        public List<string> Members = new List<string>();
    }

    public class ArrayState
    {
        public string SystemName = "array1", Serial = "1300001", Model = "InServ";
        public List<Volume> Volumes = new List<Volume>();
        public List<RCGroup> Groups = new List<RCGroup>();

        public static string FilePath()
        {
            string path = Environment.GetEnvironmentVariable("ARRAY_STATE");
            return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "array.txt") : path;
        }

        public static ArrayState Load()
        {
            ArrayState state = new ArrayState();
            if (!File.Exists(FilePath()))
                return state;
            foreach (string raw in File.ReadAllLines(FilePath()))
            {
                string[] f = raw.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                    continue;
                if (f[0] == "system" && f.Length >= 4)
                {
                    state.SystemName = f[1]; state.Serial = f[2]; state.Model = f[3];
                }
                else if (f[0] == "vv" && f.Length >= 7)
                    state.Volumes.Add(new Volume { Name = f[1], SizeMB = f[2], SnapMB = f[3], CreationTime = f[4], CopyOf = f[5], Access = f[6] });
                else if (f[0] == "rcgroup" && f.Length >= 4)
                    state.Groups.Add(new RCGroup { Name = f[1], Status = f[2], Members = f[3].Split(',').ToList() });
            }
            return state;
        }

        public void Save()
        {
            List<string> lines = new List<string> { "system " + SystemName + " " + Serial + " " + Model };
            foreach (Volume v in Volumes)
                lines.Add(string.Join(" ", "vv", v.Name, v.SizeMB, v.SnapMB, v.CreationTime, v.CopyOf, v.Access));
            foreach (RCGroup g in Groups)
                lines.Add(string.Join(" ", "rcgroup", g.Name, g.Status, string.Join(",", g.Members)));
            File.WriteAllLines(FilePath(), lines);
        }

        public Volume FindVolume(string name)
        {
            return Volumes.FirstOrDefault(v => v.Name == name);
        }

        public RCGroup FindGroup(string name)
        {
            return Groups.FirstOrDefault(g => g.Name == name);
        }
    }
}
