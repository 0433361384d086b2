using System.Resources;

namespace MelviRix.Message
{
    /// <summary>
    /// Texts of the library's own resource "MelviRix.Message.Resource": instant message texts by
    /// code, and named strings ("IDS_...") for the panels.
    /// </summary>
    public class ResourceHelper2
    {
        // Created with the class, so every thread sees the same instance; ResourceManager
        // lookups are thread-safe.
        private static readonly ResourceHelper2 helper = new ResourceHelper2();

        private readonly ResourceManager rm;

        public static ResourceHelper2 Helper
        {
            get
            {
                return helper;
            }
        }

        private ResourceHelper2()
        {
            rm = new ResourceManager("MelviRix.Message.Resource", typeof(ResourceHelper2).Assembly);
            // Alias names differing only in case share one resource entry.
            rm.IgnoreCase = true;
        }

        /// <summary>
        /// The text "IDS_" + code name, for example IMLogin reads "IDS_IMLogin"; a code without a
        /// text gives its name, so formatting the result never meets null.
        /// </summary>
        public string GetString(InstantMessageCode code)
        {
            string name = code.ToString();

            return rm.GetString("IDS_" + name) ?? name;
        }

        /// <summary>
        /// The text of a resource name; null when there is none.
        /// </summary>
        public string GetString(string ID)
        {
            return rm.GetString(ID);
        }
    }
}
