/*
 * Runs the MQTT drivers through the server against a broker process that each test starts on a
 * free loopback port. A broker client stands in for the field device: it publishes readings that
 * the driver must map onto channels, or it subscribes to catch the commands the driver publishes.
 * Delivery is asynchronous, so results are polled with WaitFor before the asserts. The last test
 * checks only which drivers are registered.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using MelviRix.Driver;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Tests.Shared;
using Xunit;

namespace AnalyzerDrivers.Tests
{
    public class MqttTests
    {
        /// <summary>
        /// A mosquitto broker (Debian package mosquitto) of the test's own on a free port of
        /// 127.0.0.1, anonymous access allowed.
        /// </summary>
        private sealed class Broker : IDisposable
        {
            private readonly Process process;
            private readonly string config = Path.GetTempFileName();

            public Broker()
            {
                // Port 0 lets the OS pick a free port, and the listener is stopped at once so the
                // broker can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The config binds the broker to loopback only and lets clients connect without
                // credentials.
                File.WriteAllText(config, string.Format("listener {0} 127.0.0.1\nallow_anonymous true\n", Port));
                process = Process.Start(new ProcessStartInfo("mosquitto", "-c \"" + config + "\"") { UseShellExecute = false });
                // Polls for about five seconds (50 × 100 ms) until a TCP connect succeeds, and
                // returns on the first success.
                for (int i = 0; i < 50; i++)
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", Port)) return;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                throw new InvalidOperationException("mosquitto did not start");
            }

            public int Port { get; }

            public MqttClient Client()
            {
                var client = new MqttClient("127.0.0.1", Port, false, null, null, MqttSslProtocols.TLSv1_2);
                // A fresh client id on each call, because an MQTT broker drops an existing
                // connection when a new one uses the same id.
                client.Connect("test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                return client;
            }

            public void Dispose()
            {
                // Waits for the exit after the kill so the process is gone before its config file
                // is deleted.
                process.Kill();
                process.WaitForExit();
                File.Delete(config);
            }
        }

        /// <summary>
        /// Reads up to 51 times, 100 ms apart, and returns the last value even if done never held,
        /// so a timeout shows up in the caller's asserts.
        /// </summary>
        private static T WaitFor<T>(Func<T> read, Func<T, bool> done)
        {
            T value = read();
            for (int i = 0; i < 50 && !done(value); i++)
            {
                Thread.Sleep(100);
                value = read();
            }
            return value;
        }

        [Fact]
        public void MQTTGateway_PutsPublishedReadingsOnTheChannelsOfItsCsv()
        {
            string modbus = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drivers", "Modbus");
            Directory.CreateDirectory(modbus);
            // One device (devIndex 1, name T, unit C) with two channels gives T1 and T2 after the
            // two fixed channels; the file name repeats the first two ExtData fields.
            File.WriteAllText(Path.Combine(modbus, "MQTTGateway-D030.csv"), "devIndex,devName,unit,chNum,max,min\r\n1,T,C,2,100,0\r\n", Encoding.ASCII);

            using (var broker = new Broker())
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("MQTTGateway", CommType.ctMqtt, broker.Port, "MQTTGateway,D030,prod,"));
                Assert.True(server.Remote.Connect());
                Assert.Equal(new[] { "1:在线状态:", "2:心跳:", "3:T1:C", "4:T2:C" }, server.Remote.ReadChannelInfo());

                var gateway = broker.Client();
                // An empty payload is how a retained message is cleared on the broker; reading goes on after it.
                gateway.Publish("/prod/D030/user/update", new byte[0]);
                // devindex 1 with ch 2 lands on channel 4, the second channel of device 1, and the
                // topic carries the prod and D030 fields of ExtData.
                gateway.Publish("/prod/D030/user/update", Encoding.ASCII.GetBytes("{\"pow\":1,\"cmd\":7,\"devindex\":1,\"ch\":2,\"data\":21.5}"));
                var data = WaitFor(server.Remote.ReadData, d => d[4] == 21.5);
                gateway.Disconnect();

                Assert.Equal(21.5, data[4]);
                // T1 received no reading, so it reads NaN and not zero.
                Assert.True(double.IsNaN(data[3]));
                Assert.Equal(7, data[2]);
                Assert.Equal(1, data[1]);
                Assert.True(server.Remote.Disconnect());
            }
        }

        [Fact]
        public void MQTTMvn_ReadsHexFloatTags_AndPublishesCommands()
        {
            using (var broker = new Broker())
            using (var server = ServerDomain.Start())
            {
                Assert.True(server.Remote.Setup("MQTTMvn", CommType.MQTTMvn, broker.Port, "MQTTMvn,,dev01,"));
                Assert.True(server.Remote.Connect());
                Assert.Equal("2:数采面板温度:℃", server.Remote.ReadChannelInfo()[1]);

                var commands = new ConcurrentQueue<string>();
                var station = broker.Client();
                station.MqttMsgPublishReceived += (s, e) => commands.Enqueue(Encoding.ASCII.GetString(e.Message));
                // The subscription must exist before ExecuteOnDevice, since a QoS 0 message the
                // broker gets before it is not delivered to it.
                station.Subscribe(new[] { "moonstart/lora/pub" }, new[] { MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE });

                Assert.NotNull(server.Remote.ExecuteOnDevice("RESET"));
                // The command text arrives unchanged on the subscribed topic.
                Assert.Equal("RESET", WaitFor(() => commands.FirstOrDefault(), c => c != null));

                // 41BC0000 is the IEEE 754 single-precision bit pattern of 23.5, and the topic
                // ends with the device id from ExtData.
                station.Publish("moonstart/lora/pub/dev01", Encoding.ASCII.GetBytes("{\"data\":[{\"tag\":\"param1\",\"val\":\"41BC0000\"}]}"));
                // ContainsKey guards the poll, because channel 2 may be absent before the first
                // message.
                var data = WaitFor(server.Remote.ReadData, d => d.ContainsKey(2) && d[2] == 23.5);
                station.Disconnect();

                Assert.Equal(23.5, data[2]);
                Assert.Equal(1, data[1]);
                Assert.True(server.Remote.Disconnect());
            }
        }

        [Fact]
        public void LoadDrivers_RegistersTheAnalyserDrivers_WithoutLicence()
        {
            using (var server = ServerDomain.Start())
            {
                // Assert.Subset takes the superset first: each listed name must be among the
                // loaded drivers, which may include more.
                Assert.Subset(server.Remote.LoadDrivers().ToHashSet(), new[] { "MQTTGateway", "MQTTMvn", "PQ3100", "PW6001", "PW8001", "DG832", "N8050" }.ToHashSet());
            }
        }
    }
}
