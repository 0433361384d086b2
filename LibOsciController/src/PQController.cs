/*
 * Connects to a power-quality process through a single executor, streams its fast channel data
 * into an in-memory provider on a background task, and answers metadata and data queries from that
 * provider. Open obtains the executor, and StartAcq starts device monitoring if it is not already
 * running. StartAcq then launches StartAcqMemData, which first builds the provider from the device
 * metadata and then polls raw data every quarter second, splitting each block per channel.
 * Executor calls are serialized on commLockObject and provider access on dataLockObject; the
 * polling loop always takes the data lock before the comm lock. StopAcq or Close must end the task
 * before the executor is dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviRix.Osci;
using MelviRix.PQClient;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Osci
{
   public class PQController : IOsciController, IOsciConfig
   {

      #region // fields

      /// <summary>
      /// Created with the controller; Open asks it for the connection and StartAcq asks it to start
      /// monitoring.
      /// </summary>
      private MelviRix.PQClient.PQProcess _iPQProcessor = new PQProcess();

      /// <summary>
      /// Null until Open succeeds and again after Close; every device call goes through it.
      /// </summary>
      private PQOsciExecutor _executor = null;
      /// <summary>
      /// Kept from Open because StartAcq passes it when starting monitoring.
      /// </summary>
      private string _hostName = "";

      // task for streaming data
      private Task acqTask = null;
      /// <summary>
      /// True whenever no streaming task should run; the polling loop checks it on each pass and
      /// exits once it is set.
      /// </summary>
      private bool stopFlag;

      // provider for streaming data
      private MemDataProvider memDataProvider;

      /// <summary>
      /// Device data number that maps to the provider's first sample; the loop adds it when
      /// requesting data and subtracts it when storing, e.g. 5000 means device sample 5000 becomes
      /// local sample 0.
      /// </summary>
      private long offsetDataNo; // for catching up with state

      // status of command connection
      private CommStatus commStatus;

      // locking lbjects
      private object commLockObject;
      /// <summary>
      /// Guards memDataProvider; the background task holds it while reading and appending, so
      /// readers never see a half-built provider.
      /// </summary>
      private object dataLockObject;

      /// <summary>
      /// Stays DateTime.MinValue until the loop builds a provider, then takes that provider's
      /// OriginTime.
      /// </summary>
      public DateTime StartTime { get; set; }

      #endregion

      #region // constructor

      public PQController()
      {
         StartTime = DateTime.MinValue;

         this.acqTask = null;
         this.stopFlag = true;
         this.memDataProvider = null;

         this.commStatus = CommStatus.eStatusClosed;

         this.commLockObject = new object();
         this.dataLockObject = new object();
      }

      #endregion

      #region // APIs

      // establish command connection between pc and device
      public bool Open(string host, OsciDeviceType devType = MelviRix.Osci.OsciDeviceType.ePQIA)
      {
         // The host is stored even if the connection fails; only StartAcq uses it later.
         _hostName = host;
         // The connection result alone decides between the opened and error status; devType is not
         // consulted.
         bool ret = _iPQProcessor.ConnectToiPQAProcess("");
         if (ret)
         {
            _executor = _iPQProcessor.GetExecutor();
            commStatus = CommStatus.eStatusOpened;
            return ret;
         }
         commStatus = CommStatus.eStatusError;
         return ret;
      }

      // close command connection
      public void Close()
      {
         // stop acq if monitoring
         if (acqTask != null)
         {
            // The task is stopped and awaited before the executor is disconnected, because the
            // loop still calls through _executor while it runs.
            stopFlag = true;
            acqTask.Wait();
            acqTask = null;
         }

         // close connection with device
         lock (commLockObject)
         {
            if (_executor != null)
            {
               _executor.Disconnect();
               commStatus = CommStatus.eStatusClosed;
               _executor = null;
            }
         }
      }

      // setup offline device
      // this function is useful when connection between device and pc is not established.
      public void SetupOfflineDevice(OsciDevice dev)
      {
         // do nothing
      }

      // check if device is opened
      public CommStatus GetCommStatus()
      {
         // Read under the comm lock so a status change made during Close is seen whole.
         CommStatus status = CommStatus.eUnknown;
         lock (commLockObject)
         {
            status = commStatus;
         }
         return status;
      }

      // get if start acq and then record are launched
      public bool GetDevStatus(out bool isAcq, out bool isRec)
      {
         // init
         isAcq = false;
         // Only the monitoring state is queried, so isRec is always reported false.
         isRec = false;

         bool result = false;
         lock (commLockObject)
         {
            if (_executor != null)
            {
               bool isMonitoring = false;
               // The return value is the executor's result, so a false result leaves isAcq false
               // even if the device is monitoring.
               result = _executor.Execute((PQOsciClient client)=> 
               {
                  isMonitoring = client.IsMonitoring();
               });
               isAcq = isMonitoring;
            }
         }
         return result;
      }

      // start the acq
      public bool StartAcq(bool startDevRec)
      {
         // Stays false when there is no executor or a task already exists, so a second call while
         // streaming does nothing and reports false.
         bool result = false;

         // Start streaming of iPQA if not started yet
         if (this._executor != null && acqTask == null)
         {
            bool isAcq = false;
            bool isRec = false;
            // If the status query fails, no acquisition starts and false is returned.
            result = GetDevStatus(out isAcq, out isRec);
            if (result)
            {
               // Monitoring is started only when the device is not already monitoring; startDevRec
               // has no effect here.
               if (!isAcq)
               {
                  lock (commLockObject)
                  {
                     result = _iPQProcessor.iPQAStartMonitor(OsciDeviceType.eMeterAnalyser, _hostName);
                  }
               }
               if (result)
               {
                  // stopFlag must be cleared before the task starts, or the loop would exit on its
                  // first check.
                  stopFlag = false;
                  // A previous error status is cleared so the new loop and the data getters are
                  // not blocked by it.
                  commStatus = CommStatus.eStatusOpened;
                  {
                     // Clearing the provider makes the new loop build a fresh one from current
                     // metadata and a new offsetDataNo.
                     memDataProvider = null;
                  }
                  acqTask = new Task(new Action(StartAcqMemData));
                  acqTask.Start();
               }
            }
         }

         return result;
      }

      // stop acq
      public void StopAcq()
      {
         // Blocks until the polling loop ends, including its final read.
         if (acqTask != null)
         {
            stopFlag = true;
            acqTask.Wait();
            acqTask = null;
         }
      }

      // start device recording
      public bool StartDevRec()
      {
         return true;
      }

      // stop device recording
      public void StopDevRec()
      {
      }

      // start acq on device
      public bool StartDevAcq()
      {
         return true;
      }

      // stop acq on deivce
      public void StopDevAcq()
      {
      }

      // turn device lcd display on
      public bool TurnDevLcdOn(OsciDeviceType devType, string host)
      {
         return true;
      }

      // turn device lcd display off
      public bool TurnDevLcdOff(OsciDeviceType devType, string host)
      {
         return true;
      }

      // check if data provider is constructed
      public bool IsDataProviderConstructed()
      {
         bool isConstructed = false;
         lock (dataLockObject)
         {
            // Read under the data lock because the background task assigns the provider while
            // holding it.
            isConstructed = (this.memDataProvider != null);
         }
         return isConstructed;
      }

      // get acq interval
      public bool GetAcqInterval(out double interval)
      {
         // Until the loop has built a provider, the interval is reported as 0 with false.
         interval = 0;
         bool result = false;
         lock (dataLockObject)
         {
            if (this.memDataProvider != null)
            {
               interval = this.memDataProvider.Interval;
               result = true;
            }
         }
         return result;
      }

      // get data range
      public bool GetDataRange(out long startDataNo, out long endDataNo)
      {
         startDataNo = 0;
         endDataNo = 0;
         bool result = false;
         lock (dataLockObject)
         {
            if (this.memDataProvider != null)
            {
               // After a communication error the range is withheld and false is returned, even
               // though the provider still holds data.
               if (this.commStatus != CommStatus.eStatusError)
               {
                  this.memDataProvider.GetDataRange(out startDataNo, out endDataNo);
                  result = true;
               }
            }
         }

         return result;
      }

      // get data
      public bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes)
      {
         dataBytes = null;
         dataMissed = false;
         bool result = false;
         // A reversed range returns false without touching the provider and leaves dataMissed
         // false.
         if (endDataNo >= startDataNo)
         {
            lock (dataLockObject)
            {
               if (this.memDataProvider == null)
               {
                  return result;
               }
               // Data numbers below OriginNo are no longer in the provider, e.g. OriginNo 500 and
               // startDataNo 480 sets dataMissed and returns false.
               if (startDataNo >= this.memDataProvider.OriginNo)
               {
                  if (this.commStatus != CommStatus.eStatusError)
                  {
                     this.memDataProvider.GetData(chIndex, startDataNo, endDataNo, out dataBytes);
                     // Success requires at least one byte, so an empty or null buffer from the
                     // provider counts as failure.
                     result = ((dataBytes != null) && (dataBytes.Length > 0));
                     return result;
                  }
               }
               else
               {
                  dataMissed = true;
               }
            }
         }

         return result;
      }

      // get metadata
      public bool GetMetaData(out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out List<double> scales, out List<double> offsets)
      {
         bool result = false; ;
         lock (dataLockObject)
         {
            {
               // Defaults are set before the provider check so every out parameter is assigned
               // even when false is returned.
               tags = new List<TagInfo>();
               originNo = -1;
               originTime = DateTime.MinValue;
               interval = 1.0;

               scales = new List<double>();
               offsets = new List<double>();

               if (this.memDataProvider != null)
               {
                  if (DataProviderHelper.IsDataProviderReady(this.memDataProvider))
                  {
                     tags = memDataProvider.Tags;
                     // The origin reported is the newest stored sample, e.g. NextNo 1200 gives
                     // originNo 1199 and that sample's time.
                     originNo = memDataProvider.NextNo - 1;
                     memDataProvider.GetTime(originNo, out originTime);
                     interval = memDataProvider.Interval;

                     scales = FastDataProviderHelper.GetChScales(this.memDataProvider);
                     offsets = FastDataProviderHelper.GetChOffsets(this.memDataProvider);
                     result = true;
                  }
               }
            }
         }

         return result;
      }

      // set range
      public bool SetRange(List<OsciChannel> newRanges)
      {
         return false;
      }

      public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
      {
         return false;
      }

      public bool SendCommand(string cmd)
      {
         // The command runs through the executor without the comm lock, and the executor's result
         // is returned.
         return _executor.Execute((PQOsciClient client) =>
         {
            client.ExecuteOnDevice(cmd);
         });
      }

      public IDataProvider GetDataProvider()
      {
         // Returned without the data lock, so the caller may get null, or a provider the loop
         // replaces after StartAcq.
         return memDataProvider;
      }

      public bool SetupMode()
      {
         return true;
      }

      public bool SendConfig(OsciDevice device)
      {
         return true;
      }

      public bool SendInitSetting(OsciDevice device)
      {
         return true;
      }

      public bool TestCommand(string cmd, out string buf)
      {
         string ret = "";
         // The device's text reply is captured through the local ret, then copied to buf after the
         // call returns.
         bool result = _executor.Execute((PQOsciClient client) =>
            {
               client.ExecuteOnDeviceOut(cmd, out ret);
            });
         buf = ret;

         return result;
      }

      public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
      {
         return true;
      }

      // recv device configuration
      public bool RecvConfig(string[] allowedModel, out OsciDevice device)
      {
         // Acquisition is started just to read the fast metadata, then stopped; a stream that was
         // already running is read as it is and left running.
         bool running = (acqTask != null);
         // Acquisition is needed only so the executor is connected and monitoring; the metadata
         // itself is read directly from the client below.
         bool result = running || StartAcq(false);
         OsciDevice dev = new OsciDevice();
         if (result)
         {
            // result is the executor's result, so a metadata read that fails inside the call still
            // returns true with a device that has no channels.
            result = _executor.Execute((PQOsciClient client) =>
            {
               List<TagInfo> tags = null;
               long originNo = -1;
               DateTime originTime = DateTime.MinValue;
               double interval = 1.0;
               List<double> scales = new List<double>();
               List<double> offsets = new List<double>();

               bool ret = client.GetFastMetaData(ref tags, ref originNo, ref originTime, ref interval, ref scales, ref offsets);
               if (ret)
               {
                  if (tags != null && tags.Count > 0)
                  {
                     // The device-level settings are fixed values and are filled only when at
                     // least one tag is reported.
                     dev.SampleRate = 100000;
                     dev.RecordTime = 1000000;
                     dev.PreTrigger = 15;
                     dev.LogicType = MultiLogicType.eSingle;
                     // One channel per tag; scales and offsets are indexed with the tag index, so
                     // they must have at least as many entries as tags.
                     for (int i = 0; i < tags.Count; i++)
                     {
                        OsciChannel ch = new OsciChannel();
                        ch.ChNo = tags[i].channelInfo.no;
                        ch.SubChNo = 0;
                        ch.ChLabel = tags[i].tagNo;
                        ch.Visible = true;
                        ch.Coupling = CouplingMode.eDCCoupling;
                        ch.Probe = ProbeType.e1X;
                        ch.Range = RangeType.e5V;
                        ch.Offset = offsets[i];
                        ch.Scale = scales[i];
                        ch.OrTrigger = OrTriggerType.eEnable;
                        ch.AndTrigger = AndTriggerType.eEnable;
                        ch.TriggerLevel = 0;
                        ch.TriggerWin = 0;
                        dev.Channels.Add(ch);
                     }
                  }
               }
            });
            // Stops acquisition only when StartAcq started it here, so a failed start leaves no
            // task behind.
            if (!running)
            {
               StopAcq();
            }
         }

         device = dev;

         return result;
      }

      #endregion

      #region // lower functions

      // start state data
      private void StartAcqMemData()
      {
         // Without an executor the task ends immediately and builds no provider.
         if (_executor != null)
         {
            long lastCheckTick = 0;
            long lastReadyTick = 0;
            while (stopFlag == false)
            {
               // time-out check
               long curTick = DateTime.Now.Ticks;
               // Ticks are 100 ns, so 30000000 is 3 seconds since the last successful provider
               // build or fetch; the check is skipped until the first success sets lastReadyTick.
               if (lastReadyTick != 0 && (curTick - lastReadyTick) >= 30000000)
               {
                  commStatus = CommStatus.eStatusError;
                  LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "CommError happened inPQController due to timeout.");
                  break;
               }

               // fetch on 0.25sec
               if ((curTick - lastCheckTick) <= 2500000)
               {
                  System.Threading.Thread.Sleep(10);
                  continue;
               }
               lastCheckTick = curTick;
               lock (dataLockObject)
               {
                  // check if provider is constructed
                  if (this.memDataProvider == null)
                  {
                     MemDataProvider prov;
                     bool ret;
                     lock (commLockObject)
                     {
                        // The comm lock is taken inside the data lock, the same order used for
                        // fetching, so the two locks are always nested the same way.
                        ret = GetRealtimeDataProvider(out prov);
                     }

                     if (ret && (prov != null))
                     {
                        memDataProvider = prov;
                        StartTime = memDataProvider.OriginTime;
                        // Starting the timeout clock here gives the first fetch up to 3 seconds.
                        lastReadyTick = curTick;
                     }
                     else
                     {
                        // A failed build ends the loop with error status; the getters then refuse
                        // data until StartAcq runs again.
                        this.commStatus = CommStatus.eStatusError;

                        // report as an error in the log
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                           "CommError happened in PQController when calling GetRealtimeDataProvider() due to communication error.");

                        break;
                     }
                     // The first fetch waits for the next quarter-second pass after the provider
                     // is built.
                     continue;
                  }

                  // fetch the fast data
                  if (this.commStatus != CommStatus.eStatusError)
                  {
                     // The request starts at the device number of the next sample the provider
                     // lacks, e.g. NextNo 40 with offsetDataNo 5000 asks for 5000 + 40 = 5040.
                     long s = memDataProvider.NextNo + offsetDataNo;
                     long e = -1;
                     byte[] buf = null;
                     bool ret;
                     lock (commLockObject)
                     {
                        // s may come back changed, so the returned value, not the requested one,
                        // decides where the block is stored.
                        ret = GetRealtimeDataRaw(ref s, ref e, out buf);
                     }
                     if (ret)
                     {
                        if (buf != null)
                        {
                           FillInDataFast(this.memDataProvider, s - offsetDataNo, buf);
                        }
                        // A successful call resets the timeout even when it returns no bytes.
                        lastReadyTick = curTick;
                     }
                     else
                     {
                        this.commStatus = CommStatus.eStatusError;

                        // report as an error in the log
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                           String.Format("CommError happened in PQController when calling GetRealtimeDataRaw() due to communication error. startNo:{0}, endNo:{1}", s, e));

                        break;
                     }
                  }
               }
            }

            // After a normal stop one more fetch drains data that arrived since the last pass; an
            // error exit skips it.
            if (commStatus != CommStatus.eStatusError && memDataProvider != null)
            {
               lock (dataLockObject)
               {
                  // This runs only when the loop has built memDataProvider before stopFlag was
                  // set.
                  long s = memDataProvider.NextNo + offsetDataNo;
                  long e = -1;
                  byte[] buf = null;
                  bool ret = false;
                  lock (commLockObject)
                  {
                     ret = GetRealtimeDataRaw(ref s, ref e, out buf);
                  }
                  if (ret && buf != null)
                  {
                     FillInDataFast(this.memDataProvider, s - offsetDataNo, buf);
                  }
               }
            }
         }
      }

      // fill-in data to provider
      private void FillInDataFast(IDataProvider provider, long dataNo, byte[] data)
      {
         // A block that starts before the provider's origin is dropped entirely.
         if (dataNo >= provider.OriginNo)
         {
            // The buffer holds equal-length blocks per channel, one after another, e.g. 3 tags and
            // 600 bytes give 200 bytes each, with channel 1 taking bytes 200 to 399; any remainder
            // bytes are ignored.
            int len = data.Length / provider.TagNum;
            byte[] chbuf = new byte[len];

            for (int i = 0; i < provider.TagNum; i++)
            {
               // A buffer shorter than TagNum gives length 0, and nothing is appended.
               if (len > 0)
               {
                  Array.Copy(data, i * len, chbuf, 0, len);
                  ((MemDataProvider)provider).AppendData(i, dataNo, chbuf);
               }
            }

         }
      }


      #endregion

      #region // lower functions

      // get realtime provider
      private bool GetRealtimeDataProvider(out MemDataProvider data)
      {
         data = null;
         MemDataProvider provider = null;
         // The provider is built inside the executor call and handed out only if the call
         // succeeded and a provider was created.
         bool result = _executor.Execute((PQOsciClient client) =>
            {
               List<TagInfo> tags = null;
               long originNo = -1;
               DateTime originTime = DateTime.MinValue;
               double interval = 1.0;
               List<double> scales = new List<double>() ;
               List<double> offsets = new List<double>();
               // The metadata call's own result is not checked; an empty tag list simply leaves
               // the provider null.
               client.GetFastMetaData(ref tags, ref originNo, ref originTime, ref interval, ref scales, ref offsets);
               {
                  long s;
                  long e;
                  // e is the device's current end number, used below to align the provider with
                  // the latest sample.
                  client.GetFastDataRange(out s, out e);
                  if (tags != null && tags.Count > 0)
                  {
                     // The capacity holds 10 divided by the interval samples, e.g. an interval of
                     // 0.001 gives 10000 samples.
                     int maxDataNum = (int)(10 / interval);
                     // The provider's start time is the metadata origin time moved forward by e
                     // minus originNo intervals, so it matches the sample numbered e.
                     DateTime currentTime = DataProviderHelper.AddInterval(originTime, interval, (int)(e - originNo));
                     // Set before the provider is returned, so the loop's first fetch already uses
                     // the new offset.
                     offsetDataNo = e;
                     provider = new MemDataProvider(tags, 0, currentTime, interval, maxDataNum, false, true);
                     for (int i = 0; i < provider.TagNum; i++)
                     {
                        FastChannelData ch = provider.GetChannel(i) as FastChannelData;
                        // Scales and offsets are indexed by channel, so each list needs at least
                        // TagNum entries.
                        ch.Scale = scales[i];
                        ch.Offset = offsets[i];
                     }
                  }
               }
            });
         if (result && (provider != null))
         {
            data = provider;
         }

         return result;
      }

      private bool GetRealtimeDataRaw(ref long startNo, ref long endNo, out byte[] dataBuf)
      {
         dataBuf = null;
         byte[] buf = null;
         // C# lambdas cannot capture ref parameters, so the values are copied to locals and
         // written back afterwards.
         long s = startNo;
         long e = endNo;
         bool result = _executor.Execute((PQOsciClient client) =>
         {
            client.GetFastRawData(ref s, ref e, ref buf);
         });

         // On failure the caller's startNo and endNo stay as passed and the buffer stays null.
         if (result)
         {
            startNo = s;
            endNo = e;
            dataBuf = buf;
         }
         return result;
      }


      #endregion

      public OsciDeviceType GetDevType()
      {
         // The type is fixed and does not depend on the devType passed to Open.
         return OsciDeviceType.ePQIA;
      }
   }
}
