/*
 * Holds message texts keyed by numeric code in a process-wide dictionary, and reads named strings
 * from the DialogResource resources, through a lazily created single instance.
 */
using System.Collections.Generic;
using System.Text;
using System.Resources;

namespace MelviRix.Message
{
    public class ResourceHelper
    {
        static ResourceManager rm;

        private static Dictionary<int, string> resDict = new Dictionary<int, string>();

        private static ResourceHelper helper = null;

        public static ResourceHelper Helper
        {
            get
            {
                // The resource manager and the single instance are created together on first
                // access.
                if (helper == null)
                {
                    rm = new ResourceManager("MelviRix.Message.DialogResource", typeof(DialogResource).Assembly);

                    helper = new ResourceHelper();
                }

                return helper;
            }
        }

        public void AddMessage(int code, string msg)
        {
            // A code that is already present keeps its first text; later additions for the same
            // code are ignored.
            if (resDict.ContainsKey(code) == false)
            {
                resDict.Add(code, msg);
            }
        }

        public string GetString(int ID)
        {
            string strResource = "";
            string strLog = "";

            // An unknown code gives an empty string, not null or an exception.
            if (resDict.TryGetValue(ID, out strResource))
            {
                strLog = strResource;
            }
            return strLog;
        }

        public string GetString(string ID)
        {
            return rm.GetString(ID);
        }
    }
}
