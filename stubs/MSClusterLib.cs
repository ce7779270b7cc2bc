// Stand-in for MSClusterLib, the Windows cluster automation API. This machine is in no cluster:
// Open fails the way it does where the cluster service is absent, and the collections are empty.
using System.Runtime.InteropServices;

namespace MSClusterLib
{
    public class Cluster
    {
        public ClusResources Resources { get { return new ClusResources(); } }

        public void Open(string clusterName)
        {
            throw new COMException("The cluster service is not installed on this machine: " + clusterName, unchecked((int)0x800706D9));
        }
    }

    public class ClusResources
    {
        public int Count { get { return 0; } }
        public ClusResource this[object index] { get { throw new COMException("No cluster resource " + index); } }
    }

    public class ClusResource
    {
        public string TypeName { get; set; }
        public ClusResources Dependencies { get { return new ClusResources(); } }
        public ClusProperties PrivateProperties { get { return new ClusProperties(); } }
        public ClusNode OwnerNode { get; set; }
    }

    public class ClusProperties
    {
        public int Count { get { return 0; } }
        public ClusProperty this[object index] { get { throw new COMException("No cluster property " + index); } }
    }

    public class ClusProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ClusNode
    {
        public string Name { get; set; }
    }
}
