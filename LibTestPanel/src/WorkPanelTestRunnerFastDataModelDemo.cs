/*
 * Simulates a fast test runner with no hardware. Setup connects the timer to the tick handler.
 * StartMonitor builds an in-memory provider of ten synthetic voltage tags and starts the timer.
 * Each tick appends 1000 sine samples per tag and mirrors them into the file provider while
 * recording. It raises OnDataUpdated and splits the file once its NextNo reaches splitDataNum.
 * StopMonitor stops the timer, ends any recording and saves the display settings.
 */
using System;
using System.Collections.Generic;
using MelviRix.DAQEngine;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.Osci;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Windows.Controls;


namespace MelviRix.Test.Panel
{
    public class WorkPanelTestRunnerFastDataModelDemo : WorkPanelTestRunnerFastDataModel
    {
        public WorkPanelTestRunnerFastDataModelDemo(IServerDataModel serverDataModel)
            : base(serverDataModel)
        {
        }

        /// <summary>
        /// Base sample number. It is private and never reassigned here, so sample numbers start at
        /// 0.
        /// </summary>
        private long originNo = 0;

        /// <summary>
        /// Samples appended per tag since StartMonitor. It grows by 1000 per tick and sets both the
        /// sample number and the timestamp of the next block.
        /// </summary>
        private long dataNum = 0;

        private int tagNum = 10;

        /// <summary>
        /// Generated timestamps count from DateTime.MinValue, not from the provider's start time.
        /// </summary>
        private DateTime originTime = DateTime.MinValue;

        /// <summary>
        /// Sample period in seconds, 1 µs. At 1000 samples per tick, each tick adds 1 ms of data.
        /// </summary>
        private double interval = 0.000001;

        /// <summary>
        /// Together with scaleMax this gives ±30000. The range serves both as every channel's range
        /// and as the generator's value bounds.
        /// </summary>
        private double scaleMin = -30000;

        private double scaleMax = 30000;

        private WVFDataProviderGenerator generator = new WVFDataProviderGenerator();
       
       /// <summary>
       /// Must run before StartMonitor, because it is what connects updateDataTimer to the handler
       /// that produces the data.
       /// </summary>
       public override void Setup(TestSetting setting, OsciDevice dev, int splitDataNum = int.MaxValue)
       {
           Setting = setting;
           Device = dev;
           OsciHost = GetDeviceSettingHost();

           this.splitDataNum = splitDataNum;
           
           updateDataTimer.Tick += new EventHandler(timerUpdateData_Tick);
       }

       /// <summary>
       /// Hands back the device given to Setup without any communication, and always reports
       /// success.
       /// </summary>
       public override bool RecvDeviceSetting(out OsciDevice dev, bool setup = false)
       {
           dev = this.Device;
           return true;
       }

       /// <summary>
       /// Status is set to Monitoring first, because the tick handler only produces data in
       /// Monitoring or Recording. Display settings are loaded, or built when loading fails, before
       /// OnDataProviderReady is raised.
       /// </summary>
       public override bool StartMonitor( )
       {
            SetStatus( RunStatus.Monitoring );

            memDataProvider = CreateMemDataProvider();
            // Resetting the count makes the new provider start at sample 0, with timestamps
            // starting again at originTime.
            dataNum = 0;
            if ( memDataProvider != null )
            {
                if ( !LoadDisplaySetting() )
                {
                    ConstructDisplaySetting();
                }

                if ( OnDataProviderReady != null )
                {
                    OnDataProviderReady( this, null );
                }
            }
            
            updateDataTimer.Start();
            return true;
       }

       /// <summary>
       /// The timer stops first so that no tick appends data while recording ends. Resetting
       /// timerCount restarts the ten-tick status cadence.
       /// </summary>
       public override void StopMonitor()
       {
            updateDataTimer.Stop();
            timerCount = 0;

            // Recording is ended before the status changes to Stopped.
            if (IsStatus(RunStatus.Recording))
            {
                StopRecord();
            }

            SetStatus( RunStatus.Stopped );

            UpdateDeviceStatusList();

            SaveDisplaySetting();

       }

       /// <summary>
       /// Starts monitoring first when stopped. Status becomes Recording only if both monitoring
       /// and SplitDataFile succeed; otherwise false is returned and the status is left as it was.
       /// </summary>
       public override bool StartRecord ( string fullFilePath )
       {
            bool bRet = true;

            if (IsStatus(RunStatus.Stopped))
            {
                bRet = StartMonitor();
            }

            if (bRet)
            {
                this.recordDataFile = fullFilePath;

                bRet = SplitDataFile(DateTime.Now, true);
                if (bRet)
                {
                    SetStatus(RunStatus.Recording);
                }
            }

            return bRet;
       }

       /// <summary>
       /// A single Normal entry stands for the one simulated device.
       /// </summary>
       public override List<DeviceCommStatus> GetDeviceStatus()
       {
            List<DeviceCommStatus> statusList = new List<DeviceCommStatus>();
            statusList.Add(DeviceCommStatus.Normal);
            return statusList;
       }

       #region Internal process

       /// <summary>
       /// Creates tagNum (10) tags, each with a display range of 0 to 1.
       /// </summary>
       private WVFFileDataProvider CreateMemDataProvider()
       {
            List<TagInfo> tagList = new List<TagInfo>();
            List<double> dispRangeMaxList = new List<double>();
            List<double> dispRangeMinList = new List<double>();

            for (int iTag = 0; iTag < tagNum; iTag++)
            {
                TagInfo tag = CreateTag(iTag);
                tagList.Add(tag);
                dispRangeMaxList.Add(1);
                dispRangeMinList.Add(0);
            }


            WVFFileDataProvider dataProvider = new WVFFileDataProvider(tagList, 0, DateTime.Now, interval, 6000000, dispRangeMaxList, dispRangeMinList);

            return dataProvider;
       }

       /// <summary>
       /// For index 0 this gives tagNo "tag01" and comment "tagcomment01"; for index 9 it gives
       /// "tag10". Every channel gets the ±30000 scale, the unit V and four alarm slots set to
       /// AlarmType.No.
       /// </summary>
       private TagInfo CreateTag( int index)
       {
           TagInfo tag = new TagInfo();
            tag.index = (short)index;
            tag.devIndex = 0;
            tag.devChNo = index;
           tag.dataType = (short)DataType.Float16;
           tag.decimalPoint = 4;

           tag.tagNo = string.Format("tag{0:00}", index + 1);
           tag.tagComment = string.Format("tagcomment{0:00}", index + 1);

            tag.channelInfo = new ChannelInfo();
           tag.channelInfo.no = index;
           tag.channelInfo.type = (short)ChannelType.Voltage;
           tag.channelInfo.decimalPoint = 4;
           tag.channelInfo.min = this.scaleMin;
           tag.channelInfo.max = this.scaleMax;
           tag.channelInfo.origMin = this.scaleMin;
           tag.channelInfo.origMax = this.scaleMax;
           tag.channelInfo.rangeMin = this.scaleMin;
           tag.channelInfo.rangeMax = this.scaleMax;
           
           tag.channelInfo.tagNo = tag.tagNo;
           tag.channelInfo.tagComment = tag.tagComment;
           tag.channelInfo.unit = "V";

           // Four alarm slots, each cleared to no alarm and a value of 0.
           tag.channelInfo.alarmTypes = new short[4];
           tag.channelInfo.alarmValues = new double[4];
           for( int i = 0; i < 4; i++ )
           {
                tag.channelInfo.alarmTypes[i] = (short)AlarmType.No;
                tag.channelInfo.alarmValues[i] = 0;
           }
           return tag;
       }

        private void UpdateDeviceStatusList()
        {
            if (OnDeviceStatusChanged != null)
            {
                OnDeviceStatusChanged(this, null);
            }
        }

        /// <summary>
        /// On the third tick after StartMonitor, dataNum is 2000, so each tag gets samples 2000 to
        /// 2999 stamped from originTime + 0.002 s. The recording copy subtracts recordStartNo, so
        /// file numbering counts from the start of the recording.
        /// </summary>
        private void timerUpdateData_Tick(object sender, EventArgs e)
        {
            if (IsStatus(RunStatus.Monitoring) || IsStatus(RunStatus.Recording))
            {
                int dataNumToAdd = 1000;
                TimeSpan dataTime = TimeSpan.FromSeconds(interval * dataNum);
                DateTime time = originTime + dataTime;

                for (int iCh = 0; iCh < this.memDataProvider.TagNum; iCh ++)
                {
                    long no = originNo + dataNum;
                    byte[] data = generator.GenerateData(WVFDataProviderGenerator.WaveType.Sine, iCh, no, time, dataNumToAdd, scaleMin, scaleMax, interval);
                    memDataProvider.AppendData(iCh, no, data);

                    if (IsStatus(RunStatus.Recording))
                    {
                        if (this.fileDataProvider != null)
                        {
                            ((MemDataProvider)this.fileDataProvider).AppendData(iCh, no - this.recordStartNo, data);
                        }
                    }
                }

                // Advanced only after the loop, so every tag in one tick shares the same starting
                // number and timestamp.
                dataNum += dataNumToAdd;

                if (OnDataUpdated != null)
                {
                    OnDataUpdated(this, null);
                }

                // The split check runs after appending, so a file can reach or pass splitDataNum
                // by up to one block before a new file starts.
                if (this.fileDataProvider != null && ((MemDataProvider)this.fileDataProvider).NextNo >= splitDataNum)
                {
                    SplitDataFile ( DateTime.Now, false );
                }
            }

            // Counted even while stopped; every tenth tick raises the device-status event.
            timerCount++;
            if (timerCount % 10 == 0)
            {
                UpdateDeviceStatusList();
            }
         }
        #endregion
    }
}
