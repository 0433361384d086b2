/*
 * Drives a HIOKI PQ3100 over a line-based text link: each command goes out as an ASCII line ending
 * in CR LF, and each reply is read up to a line feed into a shared receive buffer. Connect checks
 * the *IDN? reply and sends a measure-item setting, and ReadBasicInfo takes the serial number from
 * the same reply. ReadChannelInfo sends :MEASure:POWer? with headers on to learn each item's name,
 * then gives each item limits and a unit. ReadData repeats that query with headers off and turns
 * the reply into numbered single-value lists, so the channel read must run first and leave headers
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Driver
{
    public class PQ3100 : DeviceCommBase
    {
        /// <summary>
        /// There is one receive buffer per driver instance, and every ReceiveLine call reuses it.
        /// _bufSize is a constant, so it can size this array even though it is declared below; here
        /// that is 20 * 1024 = 20480 bytes.
        /// </summary>
        private byte[] _recvBuffer = new byte[_bufSize];
        /// <summary>
        /// Passed as the timeout to every receive that follows a query.
        /// </summary>
        private int _timeout = 3000;
        private const int _bufSize = 20 * 1024;

        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            // A failed open skips every query, and Connect returns false.
            var open = comm.Open();
            if (open)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to open comm in PQ3100.Connect().");
                var command = "*IDN?";
                var response = "";
                // The identity reply must contain the vendor and model text. Any other reply, or a
                // failed exchange, makes Connect return false and logs the reply.
                open = SendAndRecvOneLine(comm, command, out response, _timeout);
                if (open && response.Contains("HIOKI,PQ3100"))
                {
                    // The return value now rests on this send alone, so a failed item setting also
                    // fails the connection.
                    open = SendOneLine(comm, ":MEASure:ITEM:POWer 255,255,255,255,255");
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect PQ3100 in PQ3100.Connect().");
                }
                else
                {
                    open = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to connect or match PQ3100 device info. Response:{0} in PQ3100.Connect()", response));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Failed to open comm in PQ3100.Connect().");
            }

            return open;
        }

        public override bool Disconnect(IComm comm)
        {
            // Close's result is not checked, so Disconnect reports success in every case.
            comm.Close();
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect PQ3100 device in PQ3100.Disconnect().");
            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            devTypes = new string[]
            {
                "HIOKI-PQ3100"
            };
            portNos = new ushort[]
            {
                3100
            };
            // A format string whose placeholder the caller fills.
            configUrl = "http://{0}";
            id = 40075;
            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            serialNo = "";
            // These are fixed values whatever the device replies: a 100 ms interval, no FIFO mode
            // and no time calibration.
            interval = new TimeSpan(0, 0, 0, 0, 100);
            fifoMode = false;
            timeCalib = false;
            string response;
            var ret = SendAndRecvOneLine(comm, "*IDN?", out response, _timeout);
            if (ret)
            {
                // The reply is comma separated. With at least three fields, a first field equal to
                // HIOKI in any case and a second starting with PQ3100, the third field is the
                // serial number, e.g. "HIOKI,PQ3100,123456789,..." gives "123456789". Fewer
                // fields, or another vendor or model, fail the call.
                var infoes = response.Split(new char[] { ',' });
                if (infoes.Length > 2 && infoes[0].ToUpper() == "HIOKI" && infoes[1].StartsWith("PQ3100"))
                {
                    serialNo = infoes[2];
                }
                else
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Device type is error in PQ3100.ReadBasicInfo. Ret:{0}", response));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Send *IDN? command error in PQ3100.ReadBasicInfo.");
            }

            return ret;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // channels starts empty, so callers get an empty list, not null, when the read fails.
            channels = new List<ChannelInfo>();
            bool header = false;
            // ParseChannelInfo needs each item as a name followed by a value, which needs headers
            // on, so headers are turned on when found off. When the header query fails, header
            // stays true and ret stays false, so nothing more is sent.
            var ret = ReadHeaderType(comm, out header);
            if (!header)
            {
                ret = SendOneLine(comm, ":HEADer ON");
            }

            if (ret)
            {
                var command = ":MEASure:POWer?";
                var response = "";
                ret = SendAndRecvOneLine(comm, command, out response, _timeout);
                if(ret)
                {
                    channels = ParseChannelInfo(response);
                    // Headers are switched off after the names are read, whatever their earlier
                    // state. ParseData parses every item after the first as a bare number and
                    // would fail on a leading name.
                    ret = SendOneLine(comm, ":HEADer OFF");
                }
            }

            if(ret)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to read {0} channels info in PQ3100.ReadChannelInfo()", channels.Count));
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Failed to read module info in PQ3100.ReadChannelInfo()"));
            }

            return ret;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            // time is never set here, so dataTime is always DateTime.MinValue.
            DateTime time = DateTime.MinValue;
            Dictionary<int, List<double>> dic = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            var response = "";
            var ret = SendAndRecvOneLine(comm, ":MEASure:POWer?", out response, _timeout);
            if(ret)
            {
                // Keys run from 1 to n in reply order, each holding one value; key 1 holds the
                // clock value that ParseData puts first.
                var list = ParseData(response);
                for(var i = 0; i < list.Count; i ++)
                {
                    dic.Add(i+1, new List<double>(){list[i]});
                }

                // A value count that differs from the known channel list fails the read, yet
                // dataDict still carries the parsed values.
                if(_channels != null && list.Count != _channels.Count)
                {
                    ret = false;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("数据({0})和通道数{1}不匹配 in PQ3100.ReadData()", dic.Count, _channels.Count));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "ReadData failed in PQ3100.ReadData()");
            }

            dataTime = time;
            dataDict = dic;
            return ret;
        }

        private bool ReadHeaderType(IComm comm, out bool header)
        {
            // Starts as true so that a failed or empty reply never makes the caller send :HEADer
            // ON. Only a reply containing OFF, in any case, sets it to false.
            header = true;
            string response;
            var command = ":HEADer?";
            var result = SendAndRecvOneLine(comm, command, out response, _timeout);
            if(result && response.Length > 0)
            {
                if (response.ToUpper().Contains("OFF"))
                {
                    header = false;
                    return result;
                }
                else
                {
                    header = true;
                }
            }

            return result;
        }

        private List<ChannelInfo> ParseChannelInfo(string infoStr)
        {
            var chs = new List<ChannelInfo>();
            // Items are split on semicolons and then each item on spaces. Only items with at least
            // two parts become channels, and numbering counts just those, so "A 1;B;C 3" yields A
            // as channel 1 and C as channel 2.
            var tags = infoStr.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
            var no = 1;
            foreach(var channel in tags)
            {
                var pair = channel.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length > 1)
                {
                    var tagName = pair[0];
                    var ch = MakeChannel(tagName, no);
                    chs.Add(ch);
                    no++;
                }
            }

            return chs;
        }

        private ChannelInfo MakeChannel(string channelName, int no)
        {
            // These defaults apply to every item: four decimal places, limits of -100..100, no
            // unit and four empty alarm slots. Convert then overwrites the limits and unit for
            // names it recognizes.
            var ch = new ChannelInfo()
            {
                no = no,
                type = 260,
                tagNo = channelName,
                tagComment = channelName,
                decimalPoint = 4,
                min = -100,
                max = 100,
                origMin = -100,
                origMax = 100,
                unit = "",
                alarmTypes = new short[4],
                alarmValues = new double[4]
            };

            return Convert(ch);
        }

        private ChannelInfo Convert(ChannelInfo ch)
        {
            string nm = ch.tagNo;
            if(nm.StartsWith("U"))
            {
                if(nm.EndsWith("rms") || nm.EndsWith("dc") || nm.EndsWith("pk+") || nm.EndsWith("pk-"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 1000;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "V";
                }
                else if(nm.EndsWith("cf"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 10;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "";
                }
                else if(nm.EndsWith("thd-F"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 100;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "%";
                }
                else if(nm.EndsWith("thd-R"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 100;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "%";
                }
            }
            else if(nm.StartsWith("I"))
            {
                if(nm.EndsWith("rms") || nm.EndsWith("dc") || nm.EndsWith("pk+") || nm.EndsWith("pk-"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 400;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "A";
                }
                else if(nm.EndsWith("cf"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 10;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "";
                }
                else if(nm.EndsWith("thd-F"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 100;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "%";
                }
                else if(nm.EndsWith("thd-R"))
                {
                    ch.max = ch.origMax = ch.rangeMax = 100;
                    ch.min = ch.origMin = ch.rangeMin = 0;
                    ch.unit = "%";
                }
            }
            else if(nm.StartsWith("Freq"))
            {
                ch.max = ch.origMax = ch.rangeMax = 100;
                ch.min = ch.origMin = ch.rangeMin = 0;
                ch.unit = "Hz";
            }
            else if(nm.StartsWith("PF"))
            {
                ch.max = ch.origMax = ch.rangeMax = 1;
                ch.min = ch.origMin = ch.rangeMin = -1;
                ch.unit = "";
            }
            else if(nm.StartsWith("P") || nm.StartsWith("S") || nm.StartsWith("Q"))
            {
                // P, S and Q share one range, and the first letter is tested again to choose the
                // unit.
                ch.max = ch.origMax = ch.rangeMax = 5000;
                ch.min = ch.origMin = ch.rangeMin = 0;
                if(nm.StartsWith("P"))
                {
                    ch.unit = "W";
                }
                else if(nm.StartsWith("S")) 
                {
                    ch.unit = "VA";
                }
                else
                {
                    ch.unit = "Var";
                }
            }
            else if(nm.StartsWith("WP") || nm.StartsWith("WS"))
            {
                ch.max = ch.origMax = ch.rangeMax = 10000;
                ch.min = ch.origMin = ch.rangeMin = -10000;
                ch.unit = "W";                
            }

            return ch;
        }

        private List<double> ParseData(string dataStr)
        {
            var vals = new List<double>();
            
            // The first item is the device clock as six comma-separated fields, and fields four to
            // six are hours, minutes and seconds. They become seconds since midnight, e.g.
            // 12,30,05 gives 12*3600 + 30*60 + 5 = 45005. A clock with any other field count gives
            // NaN, so each later item still lands at the same position.
            var items = dataStr.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
            if(items.Length > 0)
            {
                var time = items[0].Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                if(time.Length == 6)
                {
                    int h = int.Parse(time[3]);
                    int m = int.Parse(time[4]);
                    int s = int.Parse(time[5]);
                    int secs = h * 3600 + m * 60 + s;
                    vals.Add(secs);
                }
                else
                {
                    vals.Add(double.NaN);
                }
            }

            // Each later item is one value, added in order after the clock value.
            for(var i = 1; i < items.Length; i ++)
            {
                var val = 0.0;
                // These two exact strings become NaN and double.MaxValue instead of being parsed.
                // Any other text goes to double.Parse, which throws if it is not a number.
                if(items[i] == "0.0000E+99")
                {
                    val = double.NaN;
                }
                else if(items[i] == "9999.9E+99")
                {
                    val = double.MaxValue;
                }
                else
                {
                    // Parsing uses the invariant culture, so the period is always read as the
                    // decimal separator whatever the host culture.
                    val = double.Parse(items[i], System.Globalization.CultureInfo.InvariantCulture);
                }

                vals.Add(val);
            }

            return vals;
        }

        private bool ReceiveLine(IComm comm, out string response, int timeout)
        {
            var readedLen = 0;
            // Reading stops at the line feed byte passed as the terminator.
            var ret = comm.Receive(_recvBuffer, ref readedLen, timeout, new byte[] { 0x0A }, null);
            // Only replies longer than two bytes are kept, and their last two characters are cut
            // off as the line ending. A bare line ending gives an empty response but still returns
            // the receive result, which is why ReadHeaderType checks the length.
            if (ret && readedLen > 2)
            {
                response = Encoding.UTF8.GetString(_recvBuffer, 0, readedLen);
                response = response.Substring(0, response.Length - 2);
                return ret;
            }

            response = "";
            return ret;
        }

        private bool SendOneLine(IComm comm, string command)
        {
            // Every command goes out as one ASCII line ended by CR LF.
            command += "\r\n";
            var sendData = Encoding.ASCII.GetBytes(command);
            return comm.Send(sendData, sendData.Length);
        }

        private bool SendAndRecvOneLine(IComm comm, string command, out string response, int timeout)
        {
            response = "";
            command += "\r\n";
            var sendData = Encoding.ASCII.GetBytes(command);
            var ret = comm.Send(sendData, sendData.Length);
            // A failed send skips the read and leaves response empty.
            if (ret)
            {
                ret = ReceiveLine(comm, out response, timeout);
            }

            return ret;
        }

    }
}
