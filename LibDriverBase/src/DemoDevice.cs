/*
 * Simulates a device. Setup stores the channel list, one wave shape per channel and a value range.
 * Each ReadData call advances a shared sample counter and computes one value per channel from it.
 * WriteData stores values that channels with the Manual shape return on later reads. Connect and
 * Disconnect do nothing and report success.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    public class DemoDevice
    {
        protected double min = 0;

        public bool Connect(IComm comm, bool reconnect)
       {
            return true;
        }

        public bool Disconnect(IComm comm)
        {
            return true;
        }

        public void Setup(List<WaveType> waveTypes, double min, double max, List<ChannelInfo> channels)
        {
            // Starting at -1 makes the first ReadData produce sample 0.
            dataNo = -1;
            this.waveTypes = waveTypes;
            this.min = min;
            this.max = max;
            this.channels = channels;
            chValueDict.Clear();
            // Channel numbers must be distinct, because Dictionary.Add throws on a repeated key.
            foreach (var ch in channels)
            {
                chValueDict.Add(ch.no, 0);
            }
        }

        public bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            configChanged = false;
            sessionChanged = false;
            dataTime = DateTime.Now;
            dataNo++;
            dataDict = new Dictionary<int, List<double>>();

            // waveTypes is indexed alongside channels, so it needs at least as many entries as
            // there are channels. A repeated channel number keeps only its first value.
            for (int i = 0; i < channels.Count; i++)
            {
                double val = CalcData(waveTypes[i], channels[i].no, min, max, dataNo, 100);
                if (!dataDict.ContainsKey(channels[i].no))
                {
                    dataDict.Add(channels[i].no, new List<double>() { val });
                }
            }
            return true;
        }

        public int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // Values for channel numbers not known from Setup are ignored, but the count returned
            // is the size of the input.
            foreach (var kvp in dataDict)
            {
                if (chValueDict.ContainsKey(kvp.Key))
                {
                    chValueDict[kvp.Key] = kvp.Value;
                }
            }
            return dataDict.Count;
        }

        protected long dataNo = -1;
        protected List<WaveType> waveTypes = new List<WaveType>();
        protected double max = 100;
        protected Dictionary<int, double> chValueDict = new Dictionary<int, double>();

        protected double CalcData(WaveType waveType, int chNo, double min, double max, long dataNo, int period)
        {
            double val = 0;
            if (waveType == WaveType.Manual)
            {
                if (chValueDict.ContainsKey(chNo))
                {
                    val = chValueDict[chNo];
                }
            }
            else if (waveType == WaveType.Sin)
            {
                // dataNo is taken in degrees, so one cycle spans 360 samples, and the channel
                // number adds a phase shift in radians. With min 0, max 100, channel 0 and dataNo
                // 90, the value is 100.
                val = ((max - min) / 2) * (1 + Math.Sin(chNo + dataNo * Math.PI / 180)) + min;
            }
            else if (waveType == WaveType.Square)
            {
                val = ((max - min) / 2) * (1 + Math.Sin(chNo + dataNo * Math.PI / 180)) + min;
                // Values above the upper third are held at its edge, values below the lower third
                // at that edge, and values in the middle third become 0. With min 0 and max 100, a
                // sine value of 80 gives about 66.7, and 50 gives 0.
                var m = max - (max - min) / 3; 
                var n = min + (max - min) / 3;
                if (val > m)
                    val = m;
                else if (val < n)
                    val = n;
                else
                    val = 0;
            }
            else if (waveType == WaveType.Slope)
            {
                if (period < 0)
                {
                    period = 3600;
                }
                // With period 100, min 0, max 100, channel 1 and dataNo 7, the phase is 10 and so
                // is the value.
                val = (((max - min) * ((chNo * 3 + dataNo) % period)) / period) + min;
            }
            else if (waveType == WaveType.Triangle)
            {
                if (period < 0)
                {
                    period = 240;
                }
                // With period 100 and range 0 to 100, phase 25 gives 50 on the rising half. Phase
                // 75 gives 50 on the falling half.
                long ms = ((chNo * 3 + dataNo) % period);
                if (ms < period / 2)
                {
                    val = 2 * (max - min) * ms / period + min;
                }
                else
                {
                    val = 2 * (max - min) * (period - ms) / period + min;
                }
            }
            else if (waveType == WaveType.Ln)
            {
                int basis = 50000;  
                // Channel 0 at dataNo 0 gives log 1 = 0, i.e. min. The value then climbs on a
                // logarithmic curve toward max as the counter grows.
                val = (max - min) * Math.Log((chNo * 3 + dataNo + 1) % basis, Math.E) / Math.Log(basis, Math.E) + min;
            }
            return val;
        }

        protected List<ChannelInfo> channels = new List<ChannelInfo>();
    }
}
