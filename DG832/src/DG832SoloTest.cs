/*
 * Runs a console test of the DG832 driver end to end: it builds LAN parameters, configures and
 * connects the driver, reads the identity and the two channel descriptors, and sends a sine set-up
 * through the IDevCommon command interface. It then queries the harmonic type and polls the output
 * state of both channels. The shown DG832 methods ignore the comm argument and use the instrument
 * session they open in Connect, so the socket created here is only passed through. If a poll
 * fails, the test disconnects, waits ten seconds and reconnects before polling again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Driver.Rigol;

namespace MelviRix.Driver
{
    static class DG832SoloTest
    {
        internal static void TestRigolDG832()
        {
            string host = "192.168.0.206";
            CommParam commParam = new CommParam();
            commParam.CommType = CommType.LAN_TCP;
            commParam.Ethernet.Host = host;
            commParam.ExtData = ",,,";

            List<Data.Core.ChannelInfo> channels = new List<Data.Core.ChannelInfo>();

            IDeviceComm driver = new DG832();
            // DG832.Connect builds its own session from commParam, so this socket object only
            // fills the comm parameter of the driver calls.
            IComm comm = new SyncSocket(commParam.Ethernet.Host, 0, 0, commParam);

            // Must run before Connect, which reads the inherited _commParam to set up its session
            // and only logs an error when it is null.
            driver.SetConfig(comm, commParam, new TimeSpan(0, 0, 0, 1), null);

            string[] devTypes;
            UInt16[] portNos;
            string configUrl;
            int id;
            driver.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);

            // Succeeds only when the *IDN? reply names a DG832 or a DG822 Pro; on failure the
            // driver closes its session and the whole test is skipped.
            bool b = driver.Connect(comm, false, null);
            if (b)
            {
                string serialNo;
                TimeSpan interval;
                bool fifoMode, timeCalib;
                bool b1 = driver.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);
                if (b1)
                {
                    // Yields two descriptors, indexes 0 and 1, tagged CH1_Output and CH2_Output;
                    // the polling loop looks them up by the ReadData dictionary key.
                    driver.ReadChannelInfo(comm, out channels);
                }

                // DG832 implements IDevCommon, so this cast gives the raw command and query
                // methods used below.
                MelviRix.DriverEx.IDevCommon dCommon = driver as MelviRix.DriverEx.IDevCommon;

                //Execute
                List<string> commandsWave = new List<string>();
                // Channel 1 output is switched off while the function, the 400 frequency and the
                // 1.5 amplitude are set, and only switched back on as the last step.
                commandsWave.Add(":OUTPut1:STATe OFF");
                commandsWave.Add(":SOUR1:FUNC SIN");
                commandsWave.Add(":SOUR1:FREQ 400");
                commandsWave.Add(":SOUR1:VOLT 1.5");
                commandsWave.Add(":OUTPut1:STATe ON");

                // Each harmonic order from 2 to 7 gets an amplitude command and a phase command,
                // each written as the order number followed by the value.
                List<string> commandsHarmonic = new List<string>();
                commandsHarmonic.Add(":OUTPut1:STATe OFF");
                commandsHarmonic.Add(":SOUR1:APPL:SIN 1200,0.8,0,0");
                commandsHarmonic.Add(":SOUR1:FUNC HARM");
                commandsHarmonic.Add(":SOUR1:HARM ON");
                commandsHarmonic.Add(":SOUR1:HARM:ORDE 8");
                commandsHarmonic.Add(":SOUR1:HARM:TYP ALL");
                commandsHarmonic.Add(":SOUR1:HARM:AMPL 2,0.16");
                commandsHarmonic.Add(":SOUR1:HARM:PHAS 2,0");
                commandsHarmonic.Add(":SOUR1:HARM:AMPL 3,0.26");
                commandsHarmonic.Add(":SOUR1:HARM:PHAS 3,0");
                commandsHarmonic.Add(":SOUR1:HARM:AMPL 4,0.08");
                commandsHarmonic.Add(":SOUR1:HARM:PHAS 4,0");
                commandsHarmonic.Add(":SOUR1:HARM:AMPL 5,0.13");
                commandsHarmonic.Add(":SOUR1:HARM:PHAS 5,0");
                commandsHarmonic.Add(":SOUR1:HARM:AMPL 6,0.04");
                commandsHarmonic.Add(":SOUR1:HARM:PHAS 6,0");
                commandsHarmonic.Add(":SOUR1:HARM:AMPL 7,0.06");
                commandsHarmonic.Add(":SOUR1:HARM:PHAS 7,0");
                commandsHarmonic.Add(":OUTPut1:STATe ON");

                List<string> commandsHarmonicComb = new List<string>();
                commandsHarmonicComb.Add(":OUTPut1:STATe OFF");
                commandsHarmonicComb.Add(":SOUR1:FUNC HARM");
                commandsHarmonicComb.Add(":SOUR1:FREQ 1200");
                commandsHarmonicComb.Add(":SOUR1:VOLT 0.211");
                commandsHarmonicComb.Add(":SOUR1:VOLT:OFFS 0");
                commandsHarmonicComb.Add(":SOUR1:HARM:TYPE COMB");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB X1111110000000000000");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:AMPL 2,0.032");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:PHAS 2,0");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:AMPL 3,0.047");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:PHAS 3,0");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:AMPL 4,0.007");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:PHAS 4,0");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:AMPL 5,0.011");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:PHAS 5,0");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:AMPL 6,0.007");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:PHAS 6,0");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:AMPL 7,0.022");
                commandsHarmonicComb.Add(":SOUR1:HARM:COMB:PHAS 7,0");
                commandsHarmonicComb.Add(":OUTPut1:STATe ON");
                string retValue;
                // ExecuteOnDevice only sends and reads no reply, so the 100 ms pause after each
                // command spaces the commands out before the next one is sent.
                foreach (string command in commandsWave)
                {
                    dCommon.ExecuteOnDevice(command);
                    System.Threading.Thread.Sleep(100);
                }

                // A query, unlike the commands above, waits for a reply line, which comes back
                // with trailing whitespace trimmed.
                dCommon.ExecuteAndRecv(":SOUR1:HARM:TYPE?", out retValue);
                System.Console.WriteLine(string.Format("Harm type: {0}.", retValue));

                // Runs 39 polls, i from 1 to 39, each followed by a 100 ms pause on top of the two
                // query round trips.
                for (int i = 1; i < 40; i++)
                {

                    DateTime dataTime1;
                    Dictionary<int, List<double>> dataDict1;
                    bool isConfigChanged, isSessionChanged;
                    var b2 = driver.ReadData(comm,
                                                out dataTime1,
                                                out dataDict1,
                                                out isConfigChanged,
                                                out isSessionChanged);

                    if (b2)
                    {
                        if (dataDict1 != null)
                        {
                            // Each key holds a single value, so a full read prints "ChNum:2,
                            // DataNum:1".
                            if (dataDict1.FirstOrDefault().Value.Count > 0)
                            {
                                System.Console.WriteLine(@"---------------------------Start ChNum:{0}, DataNum:{1}---------------------",
                                    dataDict1.Count,
                                    dataDict1.FirstOrDefault().Value.Count);
                                foreach (var kv in dataDict1)
                                {
                                    // The key 0 or 1 selects the channel tag; the value is 1 for
                                    // output on and 0 for off, so a channel that is on prints as
                                    // "CH1_Output:1.00".
                                    System.Console.Write("CH{0}:{1:F02},", channels[kv.Key].tagNo, kv.Value[0]);
                                }
                                System.Console.WriteLine("");
                                System.Console.WriteLine(@"---------------------------End---------------------");
                            }
                        }
                    }
                    else
                    {

                        // ReadData sets dataTime before sending anything, so this is the time the
                        // failed poll began.
                        System.Console.WriteLine("ReadData error at {0:H:mm:ss.fff}", dataTime1);
                        driver.Disconnect(comm);
                        System.Threading.Thread.Sleep(10000);
                        // Disconnect cleared the driver's session; Connect with reconnect true
                        // creates and opens a new one and repeats the identity check.
                        driver.Connect(comm, true, null);

                    }

                    System.Threading.Thread.Sleep(100);
                }
                driver.Disconnect(comm);
            }
        }
    }
}
