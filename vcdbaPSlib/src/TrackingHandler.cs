using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Services;
using System.Runtime.Remoting;

namespace vcdbaPSlib
{
    // Implements a sink for the Tracking Service
    public class TrackingHandler : ITrackingHandler
    {
        // Called when an object is marshaled.
        public void MarshaledObject(Object obj, ObjRef or)
        {
            Console.WriteLine("Tracking: An instance of {0} was marshaled. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());

            Console.WriteLine("ObjRef dump:");
            if (or.ChannelInfo != null)
            {
                Console.WriteLine("  -- ChannelInfo: ");
                DumpChannelInfo(or.ChannelInfo);
            }
            if (or.EnvoyInfo != null)
                Console.WriteLine("  -- EnvoyInfo: " + or.EnvoyInfo.ToString());
            if (or.TypeInfo != null)
            {
                Console.WriteLine("  -- TypeInfo: " + or.TypeInfo.ToString());
                Console.WriteLine("      -- " + or.TypeInfo.TypeName);
            }
            if (or.URI != null)
                Console.WriteLine("  -- URI: " + or.URI.ToString());
        }

        // Writes the channel URIs held in the channel data.
        private void DumpChannelInfo(IChannelInfo info)
        {
            foreach (object cd in info.ChannelData)
            {
                if (cd is ChannelDataStore)
                {
                    foreach (String uri in ((ChannelDataStore)cd).ChannelUris)
                    {
                        // E.G.: 'uri' may be "tcp://localhost:8085/hello".
                        Console.WriteLine(
                              "      -- ChannelUris:" + uri
                            );
                    }
                }
            }
        }

        // Called in a client application any time a 
        // proxy reconnects to a remote object.
        public void UnmarshaledObject(Object obj, ObjRef or)
        {
            Console.WriteLine("Tracking: An instance of {0} was unmarshaled. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());
        }

        // Called in a server or client application any time a
        // proxy for a remote object disconnects from the remote object.
        public void DisconnectedObject(Object obj)
        {
            Console.WriteLine("Tracking: An instance of {0} was disconnected. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());
        }
    }
}
