using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// DAQTestServer.exe run under Mono from a copy of this folder, with its config set to free
    /// ports of 127.0.0.1, a new database and the administrator of this project's config. Dispose
    /// ends it by a line on its standard input and checks that it stopped cleanly. The services
    /// answer on the server's http addresses: Mono's net.tcp listener now and then loses a
    /// connection that comes in while it starts to wait for the next one, and the client then
    /// waits for the link's answer until it is reset.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public string AdminName { get; } = ConfigurationManager.AppSettings["AdminName"];
        public string AdminPassword { get; } = ConfigurationManager.AppSettings["AdminPassword"];
        public string Uri { get; }
        public string FileUri { get; }
        public string Folder { get; }
        private Process process;

        static ServerFixture()
        {
            // Mono's WCF finds a configured contract by its name, else by reading the types of every
            // loaded assembly, which fails on one that uses WPF (not in Mono): the name leads it to
            // the contract's assembly.
            AppDomain.CurrentDomain.TypeResolve += (s, e) =>
                e.Name == typeof(ITestService).FullName ? typeof(ITestService).Assembly :
                e.Name == typeof(MelviRix.FileService.IFileService).FullName ? typeof(MelviRix.FileService.IFileService).Assembly : null;
        }

        public ServerFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ServerTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // The driver plug-ins (the 067 simulators) go into Drivers/ beside the server.
            string drivers = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drivers");
            Directory.CreateDirectory(Path.Combine(Folder, "Drivers"));
            foreach (string file in Directory.GetFiles(drivers))
            {
                File.Copy(file, Path.Combine(Folder, "Drivers", Path.GetFileName(file)));
            }

            Uri = "http://127.0.0.1:" + FreePort() + "/TestService";
            FileUri = "http://127.0.0.1:" + FreePort() + "/FileService";
            string configFile = Path.Combine(Folder, "DAQTestServer.exe.config");
            XDocument config = XDocument.Load(configFile);
            foreach (XElement add in config.Root.Element("appSettings").Elements("add"))
            {
                string key = (string)add.Attribute("key");
                add.SetAttributeValue("value", key == "ServiceAddress" ? Uri : key == "FileServiceAddress" ? FileUri : ConfigurationManager.AppSettings[key] ?? (string)add.Attribute("value"));
            }
            config.Save(configFile);

            Start();
        }

        /// <summary>
        /// Starts the server in the folder and waits until it answers
        /// </summary>
        private void Start()
        {
            process = Process.Start(new ProcessStartInfo("mono", "DAQTestServer.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // The server says where it answers once its service host is open.
            string line;
            do
            {
                line = process.StandardOutput.ReadLine();
            } while (line != null && !line.Contains(Uri));
            Assert.True(line != null, "The server did not start.");
            process.StandardOutput.BaseStream.CopyToAsync(System.IO.Stream.Null);
        }

        /// <summary>
        /// Stops the server by a line on its standard input; whether it stopped cleanly
        /// </summary>
        private bool Stop()
        {
            process.StandardInput.WriteLine();
            bool exited = process.WaitForExit(120000);
            if (!exited)
            {
                process.Kill();
            }
            return exited && process.ExitCode == 0;
        }

        /// <summary>
        /// Stops the server and starts it again on the same folder and database
        /// </summary>
        public void Restart()
        {
            Assert.True(Stop(), "The server did not stop cleanly.");
            Start();
        }

        public void Dispose()
        {
            bool stopped = Stop();
            Directory.Delete(Folder, true);
            Assert.True(stopped, "The server did not stop cleanly.");
        }

        public TestServiceClient Connect()
        {
            return new TestServiceClient(Uri);
        }

        public static Version Version
        {
            get { return typeof(ITestService).Assembly.GetName().Version; }
        }

        /// <summary>
        /// A client logged in as that user
        /// </summary>
        public TestServiceClient Login(string name, string password)
        {
            TestServiceClient client = Connect();
            Version serverVersion;
            TimeSpan diff;
            Assert.Equal(ErrorCode.NoError, client.Login(Version, DateTime.Now, name, Hash(password), out serverVersion, out diff));
            return client;
        }

        public TestServiceClient LoginAdmin()
        {
            return Login(AdminName, AdminPassword);
        }

        /// <summary>
        /// The password as clients send it
        /// </summary>
        public static byte[] Hash(string password)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.Default.GetBytes(password));
            }
        }

        /// <summary>
        /// A simulator device with the one channel of that tag, added and read back (with the
        /// channel ids the database gave)
        /// </summary>
        internal static DeviceSetting AddDevice(TestServiceClient client, string deviceType, string tag)
        {
            // The simulators' own channel numbers and types: CH1 is channel 1 of the sine
            // simulator (type 260), Status channel 0 of the DC power supply (type 2).
            ChannelInfo channel = tag == "CH1"
                ? new ChannelInfo() { no = 1, tagNo = tag, tagComment = tag, type = 260, decimalPoint = 3, min = 0, max = 100 }
                : new ChannelInfo() { no = 0, tagNo = tag, tagComment = tag, type = 2, min = 0, max = 100 };
            DeviceSetting device = new DeviceSetting()
            {
                Name = deviceType + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                DeviceType = ((int)DeviceHelper.DeviceType.CustomDev).ToString(),
                Address = DeviceHelper.MakeCustomAddress("Ethernet", "127.0.0.1", 0, deviceType),
                Channels = new ObservableCollection<DeviceChannelSetting>() { new DeviceChannelSetting() { Channel = channel } },
            };
            long id;
            Assert.Equal(ErrorCode.NoError, client.AddDevice(device, out id));
            DeviceSetting stored;
            Assert.Equal(ErrorCode.NoError, client.GetDevice(id, out stored));
            return stored;
        }

        internal static TestGroupSetting Group(params DeviceSetting[] devices)
        {
            TestGroupSetting group = new TestGroupSetting() { Name = "Group01" };
            foreach (DeviceChannelSetting channel in devices.SelectMany(d => d.Channels))
            {
                group.Channels.Add(new TestChannelSetting() { Name = channel.Channel.tagNo, DevID = channel.DevID, DevChID = channel.ID, Channel = channel });
            }
            return group;
        }

        /// <summary>
        /// A test of one group with the devices' channels, one scan a second
        /// </summary>
        internal static TestSetting NewTest(string name, params DeviceSetting[] devices)
        {
            TestSetting test = new TestSetting()
            {
                Name = name, Type = (long)NodeType.Test, ParentType = (long)NodeType.Project, Interval = 1.0,
                Ext05 = TestSetting.JoinSettingParam("Project", name), Status = TestRunStatus.Created,
            };
            test.Groups.Add(Group(devices));
            return test;
        }

        /// <summary>
        /// Adds the test and opens it as the client does; returns its id
        /// </summary>
        internal static long AddAndOpen(TestServiceClient client, TestSetting test)
        {
            long testID;
            Assert.Equal(ErrorCode.NoError, client.AddTest(test, out testID));
            TestSetting opened;
            Assert.Equal(ErrorCode.NoError, client.OpenTest(testID, test.Type, out opened));
            Assert.Equal(test.Name, opened.Name);
            return testID;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
