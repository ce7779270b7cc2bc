using System.Xml;
using Microsoft.Win32;

namespace vcdbaPSlib
{
    public class XMLSync
    {
        private XmlDocument[] XMLDocs;
        public XmlDocument XMLDoc;

        public bool GetXML(string file)
        {
            return true;
        }

        public bool ClearXML()
        {
            // XMLDocs must already be assigned, or reading its length throws.
            int xmlnum = XMLDocs.Length;
            for (int i = 0; i < xmlnum; i++)
            {
            }
            return true;
        }
   }
}
