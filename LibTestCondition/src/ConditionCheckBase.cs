/*
 * Decides, scan by scan, whether a test's stop condition has been reached by looking back over
 * recorded channel data. Setup must run first, and each MeetCondition call resumes after
 * lastDataNo, so repeated calls check only scans that are new. For each new scan number it gathers
 * SampleDataNum samples per channel. It reads them from the in-memory provider while the number is
 * still held there and from the file cache otherwise. It then lets the overridable CheckSampleData
 * judge them, with IsConditionMatched applying the per-channel value rules.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Test.Condition
{
    public abstract class ConditionCheckBase
    {
        /// <summary>
        /// Dot2Dot judges each pair of neighbouring samples, while Peak2Peak judges the spread
        /// between the highest and lowest sample. IsTempNotUp always uses neighbours whichever is
        /// chosen.
        /// </summary>
        protected enum CheckAlgorithmType
        {
            Dot2Dot = 0,
            Peak2Peak,
        }

        protected ConditionSetting spCondition;
        protected long lastDataNo;
        protected TimeSpan reqTs;
        protected List<List<DataValue>> listChannelData;
        protected List<short> listChannel;
        /// <summary>
        /// Kept from the first MeetCondition call and then used for all reads, intervals and times,
        /// even if later calls pass a different provider.
        /// </summary>
        protected IDataProvider memDataProvider;
        protected FileCacheDataProvider fileDataProvider;
        protected string dataFileFullPath;
        protected struct DataValue
        {
            public double Data;
            public ushort Status;
            public DateTime Time;
        }
        protected CheckAlgorithmType checkType;
        
        public ConditionCheckBase()
        {
            this.listChannelData = new List<List<DataValue>>();
            this.lastDataNo = -1;
            this.memDataProvider = null;
            this.fileDataProvider = null;
            this.dataFileFullPath = "";

            // Only the exact value Peak2Peak selects that algorithm; a missing or different
            // setting falls back to Dot2Dot.
            if (ConfigurationManager.AppSettings["CheckAlgorithm"] == "Peak2Peak") {
                this.checkType = CheckAlgorithmType.Peak2Peak;
            } else {
                this.checkType = CheckAlgorithmType.Dot2Dot;
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                          string.Format("ConditionCheckBase checkType:{0}", checkType));
        }

        /// <summary>
        /// Clears earlier samples and builds one empty list per channel, index for index with
        /// listChannel. Checking begins at startCheckNo + 1, so the default -1 starts at scan 0.
        /// </summary>
        public void Setup(List<short> listChannel, ConditionSetting spCondition, string fullPath, long startCheckNo = -1)
        {
            this.listChannel = listChannel;
            this.spCondition = spCondition;
            this.reqTs = spCondition.RunTime;
            this.listChannelData.Clear();
            for(int i = 0; i < listChannel.Count; i++) {
                this.listChannelData.Add(new List<DataValue>());
            }
            this.lastDataNo = startCheckNo;
            this.dataFileFullPath = fullPath;
        }

        public virtual bool MeetCondition(IDataProvider provider, out DateTime meetTime)
        {
            if (this.memDataProvider == null) {
                this.memDataProvider = provider;
            }

            // The file cache is rebuilt while it is missing or reports no data, so a failed Setup
            // is retried on the next call. While it stays null the loop below runs no iteration,
            // yet lastDataNo still moves forward.
            if (this.fileDataProvider == null ||
                this.fileDataProvider.DataNum <= 0) {
                this.fileDataProvider = MakeFileDataProvider(this.memDataProvider);
            }

            bool meet = false;
            meetTime = DateTime.MinValue;
            for (long no = this.lastDataNo + 1; (no < provider.NextNo) && (!meet) && (fileDataProvider != null); ++no) {
                ResetSampleData();
                provider.GetTime(no, out meetTime);

                // Samples are taken backwards from no. Example: no 100, interval 15 and
                // SampleDataNum 3 give scans 100, 85 and 70, and because each is inserted at the
                // front every channel list ends up as 70, 85, 100. A number below zero ends the
                // walk early with fewer samples.
                for (int i = 0; i < spCondition.SampleDataNum; ++i) {
                    long sampleNo = no - i * GetSampleDataNumInterval();
                    if (sampleNo < 0) {
                        break;
                    }
                    DateTime dataTime;
                    List<double> valueList;
                    List<ushort> statusList;
                    // A scan that cannot be read is skipped for all channels, so the subclass
                    // checks can see fewer than SampleDataNum samples and fail.
                    if (GetData(sampleNo, out dataTime, out valueList, out statusList)) {
                        for (int j = 0; j < listChannel.Count; ++j) {
                            if ((j >= valueList.Count) || (j >= statusList.Count)) {
                                break;
                            }
                            InsertSampleData(this.listChannelData[j], valueList[j], statusList[j], dataTime);
                        }
                    }
                }

                meet = CheckSampleData(no, meetTime);
            }
            // Marks every number up to NextNo - 1 as checked, including those after an early
            // match.
            this.lastDataNo = provider.NextNo - 1;
            return meet;
        }

        /// <summary>
        /// True only when every channel passes every enabled check; a disabled check counts as
        /// passed, and with no channels the result is true.
        /// </summary>
        protected virtual bool IsConditionMatched()
        {
            bool meet = true;
            for (int channelIndex = 0; (channelIndex < listChannel.Count) && meet; ++channelIndex) {
                if (meet) {
                    if (spCondition.WithoutTempUp) {
                        meet = IsTempNotUp(this.listChannelData[channelIndex]);
                    } else {
                        meet = true;
                    }
                }

                if (meet) {
                    if (spCondition.WithoutObviousChange) {
                        meet = IsObviousChange(this.listChannelData[channelIndex]);
                    } else {
                        meet = true;
                    }
                }

                if (meet) {
                    if (spCondition.HasValueDiff) {
                        meet = IsValueDiff(this.listChannelData[channelIndex]);
                    } else {
                        meet = true;
                    }
                }
            }
            return meet;
        }

        protected virtual bool CheckSampleData(long no, DateTime time)
        {
            DumpSampleData();

            return true;
        }

        /// <summary>
        /// Converts the spacing from seconds to scan numbers, truncating: 900 s at a 60 s interval
        /// gives 15. A spacing shorter than one interval gives 0, so every sample repeats the same
        /// scan.
        /// </summary>
        protected virtual int GetSampleDataNumInterval()
        {
            int interval = (int)(spCondition.SampleDataInterval / memDataProvider.Interval);
            return interval;
        }

        /// <summary>
        /// Counts the first channel's list, which is at least as long as any other; returns 0 when
        /// there are no channels.
        /// </summary>
        protected int GetSampleDataNum()
        {
            int getNum = 0;
            if (this.listChannelData.Count > 0) {
                getNum = this.listChannelData[0].Count;
            }
            return getNum;
        }

        protected FileCacheDataProvider MakeFileDataProvider(IDataProvider provider)
        {
            FileCacheDataProvider fileProvider = new FileCacheDataProvider();
            bool result = false;
            FileMutexExecutor.MutexExec(Path.GetFileName(this.dataFileFullPath), () => {
                result = fileProvider.Setup(this.dataFileFullPath);
            });

            if (!result) {
                return null;
            }
            return fileProvider;
        }

        protected bool GetData(long dataNo, out DateTime time, out List<double> valueList, out List<ushort> statusList)
        {
            // The time is computed for any number, even one that is then not found: origin 500,
            // interval 60 s and dataNo 510 give OriginTime plus 600 s.
            time = this.memDataProvider.OriginTime.AddSeconds(this.memDataProvider.Interval * (dataNo - this.memDataProvider.OriginNo));
            bool result = false;

            byte[] scanBuffer = null;
            if ((dataNo >= this.memDataProvider.OriginNo) &&
                (dataNo < this.memDataProvider.NextNo)) {
                scanBuffer = this.memDataProvider.GetScanData(dataNo);
                result = (scanBuffer != null);
            } else {
                // get data from file
                FileMutexExecutor.MutexExec(Path.GetFileName(dataFileFullPath), () => {
                    result = fileDataProvider.ReadData(dataNo, out scanBuffer) && (scanBuffer != null);
                });
            }

            if (result) {
                // Convert binary to float double
                FileCacheDataProvider.GetDataFromBuffer(this.memDataProvider, listChannel, scanBuffer, out valueList, out statusList);
            } else {
                valueList = new List<double>();
                statusList = new List<ushort>();
            }
            return result;
        }

        protected void InsertSampleData(List<DataValue> list, double value, ushort status, DateTime time)
        {
            DataValue data = new DataValue();
            data.Data = value;
            data.Status = status;
            data.Time = time;

            list.Insert(0,data);
        }

        protected void ResetSampleData()
        {
            foreach (var list in this.listChannelData) {
                list.Clear();
            }
        }

        protected void DumpSampleData()
        {
        }

        /// <summary>
        /// Passes when no sample is higher than the one before it in the oldest-first list. A
        /// non-zero upper status byte on either sample of a pair fails the check; lists of one or
        /// zero samples pass.
        /// </summary>
        private bool IsTempNotUp(List<DataValue> list)
        {
            for (int i = 0; i < list.Count - 1; ++i) {
                if (((list[i + 1].Status >> 8 ) != 0) ||
                    ((list[i].Status >> 8) != 0) ||
                    (list[i + 1].Data > list[i].Data)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes when values change by less than 1. In Dot2Dot every neighbouring difference must
        /// be below 1; in Peak2Peak the overall spread must be. Any sample with a non-zero upper
        /// status byte fails it.
        /// </summary>
        private bool IsObviousChange(List<DataValue> list)
        {
            if (this.checkType == CheckAlgorithmType.Dot2Dot) {
                for (int i = 0; i < list.Count - 1; ++i) {
                    if (((list[i + 1].Status >> 8) != 0) ||
                        ((list[i].Status >> 8) != 0) ||
                        (Math.Abs(list[i + 1].Data - list[i].Data) >= 1)) {
                        return false;
                    }
                }
                return true;
            }
            return CalcPeakToPeak(list) < 1;
        }

        /// <summary>
        /// Same as IsObviousChange, with ValueLimit in place of 1. Example in Dot2Dot with a limit
        /// of 0.5: 20.0, 20.3, 20.9 fails because the second step is 0.6.
        /// </summary>
        private bool IsValueDiff(List<DataValue> list)
        {
            if (this.checkType == CheckAlgorithmType.Dot2Dot) {
                for (int i = 0; i < list.Count - 1; ++i) {
                    if (((list[i + 1].Status >> 8) != 0) ||
                        ((list[i].Status >> 8) != 0) ||
                        (Math.Abs(list[i + 1].Data - list[i].Data) >= spCondition.ValueLimit)) {
                        return false;
                    }
                }
                return true;
            }
            return CalcPeakToPeak(list) < spCondition.ValueLimit;
        }

        /// <summary>
        /// Returns max minus min, e.g. 20.1, 20.4, 19.9 gives 0.5. It returns Double.MaxValue when
        /// any sample has a non-zero upper status byte, so every limit comparison then fails.
        /// </summary>
        private double CalcPeakToPeak(List<DataValue> list)
        {
            double min = Double.MaxValue;
            double max = Double.MinValue;

            int caledCount = 0;
            foreach (var dataValue in list) {
                if ((dataValue.Status >> 8) != 0) {
                    continue;
                }

                if (dataValue.Data > max) {
                    max = dataValue.Data;
                }

                if (dataValue.Data < min) {
                    min = dataValue.Data;
                }

                caledCount++;
            }

            double ret = Double.MaxValue;
            if (caledCount == list.Count) {
                ret = Math.Abs(max - min);
            }
            return ret;
        }
    }
}
