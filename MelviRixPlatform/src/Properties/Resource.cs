namespace MelviRix.Platform.Properties
{
    /// <summary>
    /// Strings of the platform layer.
    /// </summary>
    public static class Resource
    {
        public static string IDS_SaveImageFileFailed { get { return "Failed to save the image file."; } }
    }
}
