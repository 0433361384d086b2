/*
 * Gives typed access to the trend library's localized strings through one lazily created
 * ResourceManager.
 */
using System.Resources;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Strings of the trend library, from the embedded resource "MelviRix.Graph.Trend.Resource".
    /// </summary>
    public static class Resource
    {
        private static ResourceManager manager;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (manager == null)
                    manager = new ResourceManager("MelviRix.Graph.Trend.Resource", typeof(Resource).Assembly);
                return manager;
            }
        }

        /// <summary>
        /// GetString uses the current UI culture, falls back to the neutral resources, and returns
        /// null for a name that is not found.
        /// </summary>
        public static string IDS_AbsoluteTime { get { return ResourceManager.GetString("IDS_AbsoluteTime"); } }
        public static string IDS_RelativeTime { get { return ResourceManager.GetString("IDS_RelativeTime"); } }
    }
}
