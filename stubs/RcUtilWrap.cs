// Stand-in for the RcUtilWrap library: the array's Remote Copy groups, read from the array
// stand-in's state file (see ArrayState.cs). There is one array here, so a group's members are
// the same volumes on both sites. The Remote Copy licence is never granted.
using System;
using System.Collections;
using ArrayStandIn;

namespace RcUtilWrap
{
    [Serializable]
    public class RcUtilWrapper
    {
        [NonSerialized]
        private ArrayState state = new ArrayState();

        public RcUtilWrapper(int mode, string user, string password) { }

        public void ReloadRCGroupInformation()
        {
            state = ArrayState.Load();
        }

        public int CheckRCLicense()
        {
            return 1;
        }

        public bool SearchRCGroupNameByVVMember(string vv, int site, ref string group)
        {
            foreach (RCGroup g in Current().Groups)
            {
                if (g.Members.Contains(vv))
                {
                    group = g.Name;
                    return true;
                }
            }
            return false;
        }

        public bool ValidateVvBasedVolByRCGroup(string group, ArrayList vvs)
        {
            RCGroup g = Current().FindGroup(group);
            if (g == null)
                return false;
            foreach (object vv in vvs)
                if (!g.Members.Contains((string)vv))
                    return false;
            return true;
        }

        public void QuerySourceVvListByRCGroup(string group, ref ArrayList vvs)
        {
            RCGroup g = Current().FindGroup(group);
            if (g != null)
                vvs.AddRange(g.Members);
        }

        public bool QueryRCGroupStatus2(string group, int site, ref string status)
        {
            RCGroup g = ArrayState.Load().FindGroup(group);
            if (g == null)
                return false;
            status = g.Status;
            return true;
        }

        private ArrayState Current()
        {
            if (state == null)
                ReloadRCGroupInformation();
            return state;
        }
    }
}
