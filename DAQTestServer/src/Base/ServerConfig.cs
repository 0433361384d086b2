using System;
using System.Configuration;
using System.IO;

namespace MelviRix.Server.Base
{
    /// <summary>
    /// The server's settings from its config file (appSettings). Relative paths are taken from the
    /// program folder. The database file is the key "DatabasePath", read by ConfigdataEntities.
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// net.tcp://host:port/path (NetTcpBinding) or http://host:port/path (BasicHttpBinding)
        /// </summary>
        public string ServiceAddress { get; set; }
        /// <summary>
        /// Where the file service answers, in the same form as ServiceAddress
        /// </summary>
        public string FileServiceAddress { get; set; }
        public string DataFolder { get; set; }
        public string AdminName { get; set; }
        public string AdminPassword { get; set; }
        /// <summary>
        /// A session that calls nothing (not even KeepAlive) for this long is ended
        /// </summary>
        public TimeSpan SessionTimeout { get; set; }

        public static ServerConfig Read()
        {
            var settings = ConfigurationManager.AppSettings;
            int timeout;
            return new ServerConfig()
            {
                ServiceAddress = settings["ServiceAddress"] ?? "net.tcp://127.0.0.1:8732/TestService",
                FileServiceAddress = settings["FileServiceAddress"] ?? "net.tcp://127.0.0.1:8733/FileService",
                DataFolder = FullPath(settings["DataFolder"] ?? "data"),
                AdminName = settings["AdminName"] ?? "admin",
                AdminPassword = settings["AdminPassword"] ?? "",
                SessionTimeout = TimeSpan.FromSeconds(int.TryParse(settings["SessionTimeout"], out timeout) ? timeout : 120),
            };
        }

        private static string FullPath(string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
    }
}
