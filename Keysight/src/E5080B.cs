/*
 * Drives a network analyzer over VXI-11 and turns each sweep into numbered channel values. Connect
 * rewrites the shared settings to VXI-11, opens tmComm and checks the *IDN? model. It then presets
 * the instrument, defines measurements 1 to 4 as S11, S21, S12 and S22 in window 1, and sets the
 * point count. Connect must run first, since every other method talks through the tmComm it
 * creates rather than through the comm argument. ReadChannelInfo and ReadData both call Sweep,
 * which triggers one sweep and concatenates the formatted data of the four measurements; both then
 * map value i to channel i + 1.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using ChType = MelviRix.Data.Core.ChannelType;
using MelviRix.Log;

namespace MelviRix.Driver
{
    public class E5080B : DeviceCommBase
    {
        const int _bufSize = 20480;
        byte[] _recvBuffer = new byte[_bufSize];

        /// <summary>
        /// Created and opened by Connect; every query below goes through this object, whatever comm
        /// argument the method is given.
        /// </summary>
        IComm tmComm;

        /// <summary>
        /// Kept by Connect for ReadBasicInfo from the third *IDN? field; stays empty when the reply
        /// has fewer than four fields.
        /// </summary>
        string devSerialNo = "";


        /// <summary>
        /// Inserted into the CALC1:MEAS{n}:DATA:{type}? query that ReadDataList builds.
        /// </summary>
        const string recvDataType = "FDATA";  // SDATA, FDATA, or UFMT
        /// <summary>
        /// Points per sweep, sent with SENS:SWE:POIN at the end of Connect, so each of the four
        /// measurements returns data for this many points.
        /// </summary>
        const int sweepDataNum = 50;

        /// <summary>
        /// Returns true only when every step from opening through setting the sweep points
        /// succeeds; the steps form a chain in which the first failure skips all later ones.
        /// </summary>
        public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
        {
            tmComm = new SyncTMComm();
            bool bRet = false;

            if (_commParam != null)
            {
                // The connection settings are rewritten in place to VXI-11, reusing the configured
                // Ethernet host as the VXI-11 address.
                _commParam.CommType = CommType.VXI11;
                _commParam.VXI11.Address = _commParam.Ethernet.Host;
                _commParam.TMTrimTailSize = 1;
                ((SyncTMComm)tmComm).Setup(_commParam, 5000);

                bRet = true;
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "_commParam is null.");
            }

            if (bRet)
            {
                bRet = tmComm.Open();
            }

            if (bRet)
            {
                string strRecv = "";

                // *IDN? replies with comma-separated manufacturer, model, serial and firmware
                // fields, so index 1 is the model and index 2 the serial. A different model
                // rejects the connection, while a reply with fewer than three fields skips the
                // model check.
                bRet = SendAndRecv(tmComm, "*IDN?", out strRecv);

                if (bRet)
                {
                    string[] idn = strRecv.Split(',');

                    if (idn.Length > 2)
                    {
                        bRet = (idn[1] == "E5080B");
                    }

                    if (idn.Length > 3)
                    {
                        devSerialNo = idn[2];
                    }
                }

                string strStatus = "";

                if (bRet)
                {
                    // Appending *OPC? turns this into a query that answers only after the reset
                    // finishes, so later commands do not reach a busy instrument.
                    bRet = SendAndRecv(tmComm, "*RST;*OPC?", out strStatus);
                }
               
                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "*CLS");
                }
                if (bRet)
                {
                    // SYST:FPR presets the analyzer and removes its default measurement and
                    // window. That is why window 1 and the four measurements are created
                    // afterwards; putting those definitions before this line would lose them.
                    bRet = SendAndRecv(tmComm, "SYST:FPR;*OPC?", out strStatus);
                }
                if (bRet)
                {
                    // Selects 32-bit binary floats with swapped byte order. RecvBlockData depends
                    // on this when it reads every 4 bytes with BitConverter.ToSingle, which
                    // matches on little-endian hosts.
                    bRet = SendOneLineString(tmComm, "FORM REAL,32;FORM:BORD SWAP");
                }

          

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "DISP:WIND1 1");
                }

                if (bRet)
                {
                    // Each measurement is defined and then fed to its own trace in window 1; Sweep
                    // later reads measurement numbers 1 to 4 in this same order.
                    bRet = SendOneLineString(tmComm, "CALC1:MEAS1:DEF 'S11'");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "DISP:WIND1:TRAC1:FEED:MNUM 1");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "CALC1:MEAS2:DEF 'S21'");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "DISP:WIND1:TRAC2:FEED:MNUM 2");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "CALC1:MEAS3:DEF 'S12'");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "DISP:WIND1:TRAC3:FEED:MNUM 3");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "CALC1:MEAS4:DEF 'S22'");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "DISP:WIND1:TRAC4:FEED:MNUM 4");
                }

                if (bRet)
                {
                    bRet = SendOneLineString(tmComm, "SENS:SWE:POIN " + sweepDataNum.ToString());
                }

                // Any failed step closes the link so that a partly configured session is not left
                // open.
                if (!bRet)
                {
                    tmComm.Close();
                }

            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Failed to connect E5080B device.");
            }

            return bRet;
        }

        //在关闭连接的时候的操作，目前没有什么操作，直接关闭连接就行了。
        public override bool Disconnect(IComm comm)
        {
             tmComm.Close();

            // Always reports success; the result of the close is not checked.
            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Info, "Succeed to disconnect E5080B device.");

            return true;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // One device type paired by index with one port, plus a URL pattern and the driver id.
            devTypes = new string[] { "KEYSIGHT-E5080B" };
            portNos = new ushort[] { 2000 };
            configUrl = "http://{0}";
            id = 40055;

            return true;
        }

        public override bool ReadBasicInfo(IComm comm, out string serialNo,
            out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            fifoMode = false;
            timeCalib = false;

            // The serial comes from the *IDN? reply saved by Connect, not from a new query.
            serialNo = devSerialNo;
            
            // The interval is built from the configured Ethernet port value read as milliseconds,
            // so a value of 2000 gives 2 seconds.
            interval = new TimeSpan(0, 0, 0, 0, (int)_commParam.Ethernet.Port);
            
            return true;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            // Runs a full sweep only to count the returned values, then builds one NumberInArray
            // channel per value, numbered from 1.
            bool bRet = false;
            List<ChannelInfo> chs = new List<ChannelInfo>();

            try
            {
                List<double> tdataList = null;

                bRet = Sweep(tmComm, out tdataList);

                if (bRet)
                {
                    if (tdataList.Count > 0)
                    {
                        for (int i = 0; i < tdataList.Count; i++)
                        {
                            // D04 pads to four digits: i = 0 gives CH0001 and i = 199 gives
                            // CH0200.
                            string nametag = string.Format("CH{0:D04}", (i + 1));

                            ChannelInfo chInfo = new ChannelInfo()
                            {
                                no = i + 1,
                                tagComment = nametag,
                                tagNo = nametag,
                                min = 0.0,
                                max = 200,
                                type = (short)ChType.NumberInArray,
                                decimalPoint = 5,
                            };

                            chs.Add(chInfo);
                        }
                    }
                }
             }
             catch (Exception ex)
             {
                 // On an exception the channels built so far are still returned through chs.
                 MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to ReadChannelInfo. Exception:{0}", ex.Message));
             }

            channels = chs;

            return bRet;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime,
            out Dictionary<int, List<double>> dataDict, 
            out bool configChanged, out bool sessionChanged)
        {
            // Every call triggers a new sweep, and the values are stamped with the PC clock at
            // entry rather than the instrument's time.
            bool bRet = false;

            dataTime = DateTime.Now;
            dataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;

            try
            {
                List<double> tdataList = null;

                bRet = Sweep(tmComm, out tdataList);

                if (bRet)
                {
                    if (tdataList.Count > 0)
                    {
                        // Value i goes to channel i + 1 as a one-element list, stopping at
                        // whichever is shorter, the sweep data or the configured _channels; 200
                        // values and 150 channels fill channels 1 to 150.
                        for (int i = 0; i < tdataList.Count && i < _channels.Count; i++)
                        {
                            dataDict.Add(i + 1, new List<double> { tdataList[i] });
                        }
                    }
                }
            }
             catch (Exception ex)
             {
                 MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to ReadData. Exception:{0}", ex.Message));
             }


                


            return bRet;
        }

        bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            // The reply is read only after the send succeeds; otherwise dataValue stays empty.
            dataValue = "";

            bool bRet = SendOneLineString(comm, command);

            if (bRet)
            {
                bRet = RecvOneLineString(comm, out dataValue);
            }

            return bRet;
        }

        bool SendOneLineString(IComm comm, string command)
        {
            // Each command is terminated by a newline.
            return comm.SendString(command + "\n");
        }

        bool RecvOneLineString(IComm comm, out string dataValue)
        {
            
            return comm.RecvString(out dataValue);
        }

        bool RecvBlockData(IComm comm, out List<double> dataList)
        {
            // Reads one definite-length block through the comm's ReceiveSCPIBlock and unpacks the
            // payload as consecutive 32-bit floats widened to double, so a 16-byte payload yields
            // 4 values.
            dataList = new List<double>();

            byte[] buf = null;

            bool bRet = comm.ReceiveSCPIBlock(ref buf, 0, 2048);

            // Keysight Protocol for binary float data:
            // For example, the response data “#216” contains the number 16, which indicates the number of bytes that follow the number.
            // Every 4 is a float
            if (bRet && (buf != null))
            {
                for (int i = 0; i < buf.Length; i += 4)
                {
                    float value = BitConverter.ToSingle(buf, i);
                    dataList.Add(value);
                }
            }

            return bRet;
        }

        bool Sweep(IComm comm, out List<double> dataList)
        {
            // Puts the analyzer in hold, triggers one sweep on channel 1 and waits for it, then
            // appends the data of measurements 1 to 4. The position in dataList therefore
            // identifies both the measurement and the point.
            bool bRet = true;

            dataList = new List<double>();

            try
            {
                string strStatus = "";

                if (bRet)
                {
                    // INIT:CONT 0 stops continuous sweeping, so the data read below comes from the
                    // single triggered sweep and not from one still in progress.
                    bRet = SendOneLineString(tmComm, "INIT:CONT 0");
                }

                if (bRet)
                {
                    // *OPC? answers only when the triggered sweep has finished, which keeps the
                    // data queries from reading a partial sweep.
                    bRet = SendAndRecv(tmComm, "INIT1;*OPC?", out strStatus);
                }

                if (bRet)
                {
                    // ReadDataList returns null when a send or receive fails, and the sweep then
                    // fails, so a missing trace never shifts later values to other channels.
                    for (int measNo = 1; bRet && measNo <= 4; measNo++)
                    {
                        List<double> traceData = ReadDataList(comm, measNo);
                        bRet = (traceData != null);
                        if (bRet)
                        {
                            dataList.AddRange(traceData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, string.Format("Failed to Sweep data. Exception:{0}", ex.Message));
            }

            return bRet;
        }

        List<double> ReadDataList(IComm comm, int measNo)
        {
            // Queries one measurement's data in the recvDataType form and returns null if either
            // the send or the block read fails; Sweep treats that as failure of the whole sweep.
            List<double> dataList = new List<double>();

            if (!SendOneLineString(tmComm, string.Format("CALC1:MEAS{0}:DATA:{1}?", measNo, recvDataType))
                || !RecvBlockData(tmComm, out dataList))
            {
                dataList = null;
            }

            return dataList;
        }

        void TestComm()
        {
            bool bRet = true;
            string strStatus = "";

            if (bRet)
            {
                bRet = SendAndRecv(tmComm, "*RST;*OPC?", out strStatus);
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "*CLS");
            }
            if (bRet)
            {
                bRet = SendAndRecv(tmComm, "SYST:FPR;*OPC?", out strStatus);
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "DISP:WIND1 1");
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "CALC1:MEAS1:DEF 'S11'");
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "DISP:WIND1:TRAC1:FEED:MNUM 1");
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "CALC1:MEAS2:DEF 'S21'");
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "DISP:WIND1:TRAC2:FEED:MNUM 2");
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "INIT:CONT 0");
            }

            if (bRet)
            {
                bRet = SendAndRecv(tmComm, "INIT1;*OPC?", out strStatus);
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "FORM REAL,32;FORM:BORD SWAP");
            }

            if (bRet)
            {
                bRet = SendOneLineString(tmComm, "CALC1:MEAS1:DATA:FDATA?");
            }

            List<double> dataList = null;

            if (bRet)
            {
                bRet = RecvBlockData(tmComm, out dataList);
            }

        }

    }
}
