/*
 * Connects to a networked multi-channel measurement instrument through a COM interop driver and
 * implements the connect, read and disconnect contract of DeviceCommBase. SetConfig chooses the
 * mode before Connect runs. With no channel list, Connect reads the instrument's current settings
 * into a ConfigRecipe and saves them as JSON next to the assembly. Otherwise, Connect loads that
 * JSON and writes it back onto the instrument. The recipe that succeeds becomes
 * _workingConfigRecipe, which ReadBasicInfo, ReadChannelInfo and ReadData all read, so those calls
 * belong after a successful Connect. ReadData drains buffered samples, stamps the block with its
 * first timestamp and splits the interleaved values per enabled channel.
 */
using Newtonsoft.Json;
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RALSANO.VTEX10xxA.Interop;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class EX1000A : DeviceCommBase
    {
        /// <summary>
        /// COM driver session. It is non-null only between a successful Connect and Disconnect, and
        /// it is set back to null on every failure path inside Connect.
        /// </summary>
        private VTEX10xxA _driver;
        /// <summary>
        /// 1-based numbers of the channels the instrument reports as enabled after Connect; their
        /// order is the column order ReadData uses to de-interleave each scan.
        /// </summary>
        private List<int> _validChNos = new List<int>();
        /// <summary>
        /// Set only by SetConfig when it receives no channels; Connect then captures and saves the
        /// device recipe instead of applying the saved one. Nothing in this class clears it.
        /// </summary>
        private bool _needSaveConfigRecipe;
        /// <summary>
        /// Recipe that was saved or applied at the last successful Connect; the interval and
        /// channel settings reported to callers come from here, not from the device.
        /// </summary>
        private ConfigRecipe _workingConfigRecipe;
        /// <summary>
        /// Timestamp of the previous fetched block; MaxValue is the sentinel for "no previous
        /// block", which turns off the time-jump check in ReadData.
        /// </summary>
        private DateTime _preDataTime = DateTime.MaxValue;
        /// <summary>
        /// A block whose timestamp differs from the previous one by 24 hours or more, in either
        /// direction, is rejected by ReadData.
        /// </summary>
        private readonly TimeSpan _maxTolerateTimeChange = new TimeSpan(24, 0, 0);
        /// <summary>
        /// Raised when Connect starts a measurement and consumed by the first successful ReadData,
        /// so sessionChanged is reported true exactly once per connection.
        /// </summary>
        private bool _isNewSession;
        /// <summary>
        /// Sample intervals in milliseconds that a captured recipe may use; a device set to any
        /// other interval makes a capture-mode Connect fail.
        /// </summary>
        private readonly List<int> SupportIntervalMsList = new List<int>() { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };

        public EX1000A() : base()
        {
        }

        public override bool Connect(IComm comm, bool reconnect,byte[] configRecipe = null)
        {
            // Only the first comma-separated item of the display address is the host, e.g.
            // "host,extra" gives the resource "TCPIP::host::INSTR".
            string address = comm.GetDisplayAddress().Split(',').First();
            string resource_string = string.Format("TCPIP::{0}::INSTR",address);
            bool configSucceed = false;
            bool retb = this.TryExecute(delegate
            {
                var devPassword = this.GetDevicePassword();
                // Stops any acquisition over HTTP before the driver session is opened; errors
                // there are only logged, so Connect carries on.
                this.AbortThroughHttp(address, devPassword);

                _driver = new VTEX10xxA();
                ((RALSANO.VTEX10xxA.Interop.IVTEX10xxA2)this._driver).Initialize(resource_string, true, false, "Simulate=false, DriverSetup= Model=EX1000A");
                this._driver.Measurement.Abort();

                double timeSec = 0;
                double extraSec = 0;
                // The device returns whole seconds since the Unix epoch and a separate fractional
                // part, which MakeTime adds together.
                _driver.Time.GetSystemTime(ref timeSec, ref extraSec);
                 
                DateTime devTime = MakeTime(timeSec, extraSec);
                devTime = devTime.ToLocalTime();

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("EX1000A - Get Device time:{0}", devTime.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                // A device clock at or before 2020 is treated as unsynchronised. This plain
                // Exception is not a COMException, so TryExecute does not catch it and it leaves
                // Connect to the caller.
                if (devTime.Year <= 2020)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("EX1000A - Device's time is not synchronized!"));
                    _driver.Close();
                    _driver = null;
                    throw new Exception("Device's time must be synchronized!");
                }


                // One recipe file per unit, named from model and serial number; if the folder
                // cannot be created the path is empty, so the save or load below fails and Connect
                // returns false.
                string cfgFilePath = this.MakeConfigRecipeFilePath(_driver.Platform.Model+"_"+_driver.System.SerialNumber);
                ConfigRecipe recipe = null;

                if (_needSaveConfigRecipe)
                {
                    // Capture mode: reading fails when the interval cannot be derived from the
                    // trigger setup, and configSucceed then stays false.
                    if(ReadConfigRecipeFromDev(out recipe)&& recipe!=null)
                    {
                        // For example, a device at 1000 ms is saved, while one at 3000 ms is only
                        // logged, leaving configSucceed false so Connect fails.
                        if (SupportIntervalMsList.Contains(recipe.IntervalMs))
                        {
                            configSucceed = SaveConfigRecipe(recipe, cfgFilePath);
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("EX1000A - Not supported interval: {0} ms.",  recipe.IntervalMs));
                        }              
                    }
                }
                else 
                {
                    // Apply mode: a missing or unreadable file, or a file holding JSON null,
                    // leaves configSucceed false.
                    if (LoadConfigRecipe(cfgFilePath,out recipe) && recipe != null)
                    {
                        Stopwatch watch = Stopwatch.StartNew();
                        configSucceed = ApplyConfigRecipeToDev(recipe);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Apply config recipe for EX1000A cost time: {0} ms.", watch.ElapsedMilliseconds));
                        watch.Stop();
                    }
                }

                if (configSucceed && recipe!=null)
                {
                    _workingConfigRecipe = recipe;

                    _validChNos.Clear();
                    // Driver channel indexes are 1-based, so position back is stored as back + 1.
                    for (int back = 0; back < _driver.Channels.Count; back++)
                    {
                        var ChName = _driver.Channels.Name[back + 1];
                        if (_driver.Channels[ChName].Enabled)
                        {
                            _validChNos.Add(back + 1);
                        }
                    }

                    // Reporting options are set before Initiate starts the measurement that
                    // ReadData later fetches from.
                    this.InitMeasurementCommonSettings();
                    this._driver.Measurement.Initiate();
                    _isNewSession = true;
                    // Clearing the previous timestamp keeps the first block of this session from
                    // being compared with a block from an earlier session.
                    _preDataTime = DateTime.MaxValue;
                }
                else
                {
                    // Whenever no recipe was applied or saved, the driver is closed and the call
                    // returns false.
                    _driver.Close();
                    _driver = null;
                }
            });
            // TryExecute only reports that no COMException occurred; the connection also needs a
            // recipe to have been saved or applied.
            retb = retb && configSucceed;
            if(retb)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Connect EX1000A[{0}] OK.", resource_string));
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Connect EX1000A[{0}] failed!", resource_string));
            }

            return retb;
        }

        public override bool Disconnect(IComm comm)
        {
            // The resource string is built the same way as in Connect and is only used for logging
            // here.
            string address = comm.GetDisplayAddress().Split(',').First();
            string resource_string = string.Format("TCPIP::{0}::INSTR", address);
            bool retb = TryExecute(() =>
           {
               if (_driver != null)
               {
                   LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Start disconnect EX1000A[{0}].",resource_string));
                   _driver.Measurement.Abort();
                   _driver.Close();
               }
           });

            // The session is dropped even when Abort or Close threw a COMException, so later calls
            // see no driver.
            _driver = null;
            return retb;
        }

        public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
        {
            // The URL is a format template that takes the host; id 0 identifies this in-process
            // driver.
            devTypes = new string[] { "AMETEK-EX1000A" };
            portNos = new ushort[] { 80 };
            configUrl = "http://{0}";
            id = 0;
            return true;
        }

        /// <summary>
        /// The serial number comes live from the device, but the interval comes from the working
        /// recipe, e.g. IntervalMs 500 gives 500 × 10,000 ticks = 0.5 s. fifoMode and timeCalib are
        /// always returned true.
        /// </summary>
        public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
        {
            bool succeed = false;
            serialNo = null;
            interval = new TimeSpan();
            fifoMode = true;
            timeCalib = true;
            if(_driver!=null)
            {
                string sn = null;
                TryExecute(() =>
                {
                    sn = _driver.System.SerialNumber;
                    succeed = true;
                });

                if(succeed)
                {
                    serialNo = sn;
                    interval = new TimeSpan(_workingConfigRecipe.IntervalMs * TimeSpan.TicksPerMillisecond);
                }
            }

            return succeed;
        }

        public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
        {
            List<ChannelInfo> tmpChannels = new List<ChannelInfo>();

            // Any unit other than Celsius is labelled as Fahrenheit.
            string temperUnits = _workingConfigRecipe.TemperatureUnits == VTEX10xxATemperatureUnitsEnum.VTEX10xxATemperatureUnitsCelsius ? "℃" : "℉";
            bool succeed = TryExecute(() =>
             {
                 // Walks the shorter of the device channel list and the recipe list, pairing
                 // channel i + 1 with recipe entry i; disabled channels are skipped but still
                 // traced.
                 for (int i = 0; i < this._driver.Channels.Count && i < _workingConfigRecipe.Channels.Count; i++)
                 {
                     var channelName = this._driver.Channels.Name[i + 1];
                     var chCfg = _workingConfigRecipe.Channels[i];

                     if (chCfg.Enabled)
                     {
                         // The value in no is the same 1-based number ReadData uses as a
                         // dictionary key. Infinite limits fall back to 0 and 100. Channels with
                         // no conversion are in volts; all others use the temperature unit.
                         tmpChannels.Add(new ChannelInfo()
                         {
                             no = i + 1,//驱动主动维护index
                             type = 264,
                             decimalPoint = 6,
                             tagNo = channelName,
                             tagComment = string.Format("CH{0:D2}", i + 1),
                             min = double.IsInfinity(chCfg.Set0LowerLimit) ? 0 : chCfg.Set0LowerLimit,
                             max = double.IsInfinity(chCfg.Set0UpperLimit) ? 100 : chCfg.Set0UpperLimit,
                             unit = chCfg.Conversion == VTEX10xxAEuConversionEnum.VTEX10xxAEuConversionNone ? "V" : temperUnits
                         });
                     }

                     Trace.WriteLine(string.Format("Channel index: {0}. channel name: {1}, is enabled: {2}, unit: {3}, range: {4}.",
                          i + 1, channelName, chCfg.Enabled, chCfg.ChType, chCfg.Range));
                 }
             });

            channels = tmpChannels;
            return succeed;
        }

        public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
        {
            bool retb = false;
            configChanged = false;
            sessionChanged = false;
            DateTime retTime = DateTime.MinValue;
            Dictionary<int, List<double>> retData = null;

            bool executed = TryExecute(() =>
            {
                int num = 0;
                double[] rt = new double[0];
                double[] xs = new double[0];
                double[] ys = new double[0];
                // Drains about one second of samples per call, e.g. 100 ms gives 10 samples with a
                // 3 s limit. Intervals over 1000 ms round down to 0, so one sample is fetched with
                // a limit of three intervals: 2000 ms gives 1 sample and 6 s.
                int NumToDrain = 1000/_workingConfigRecipe.IntervalMs;
                int MaxTime =3;
                if (NumToDrain < 1)
                {
                    NumToDrain = 1;
                    MaxTime = _workingConfigRecipe.IntervalMs * 3 /1000;
                }

                // The fetch fills rt with num values, and xs and ys with timestamp parts; only the
                // first timestamp is used to stamp the whole block.
                _driver.Measurement2.FetchOTDEx(MaxTime, NumToDrain, ref xs, ref ys, ref rt, ref num);
                if (num>0 && xs.Length > 0)
                {
                    retTime = MakeTime(xs[0], ys[0]);
                    retTime = retTime.ToLocalTime();

                    bool hasDataTimeChangeTooMuch = false;
                    if (_preDataTime != DateTime.MaxValue)
                    {
                        // A jump of 24 hours or more in either direction rejects the block: retb
                        // stays false and dataDict stays null.
                        if (Math.Abs((retTime - _preDataTime).Ticks) >= _maxTolerateTimeChange.Ticks)
                        {
                            hasDataTimeChangeTooMuch = true;
                        }
                    }

                    if (!hasDataTimeChangeTooMuch)
                    {
                        retData = new Dictionary<int, List<double>>();

                        int chanNum = _validChNos.Count;
                        // With no enabled channels, an empty dictionary is built but the read
                        // still counts as failed.
                        if (chanNum > 0)
                        {
                            for (int i = 0; i < chanNum; i++)
                            {
                                retData[_validChNos[i]] = new List<double>();
                            }

                            // Values are interleaved by scan, e.g. channels [3,5] and num 6: rt =
                            // a3 a5 b3 b5 c3 c5 becomes {3:[a,b,c], 5:[a,b,c]}. A remainder when
                            // num is not a multiple of chanNum is dropped.
                            for (int i = 0; i < num / chanNum; i++)
                            {
                                for (int k = 0; k < chanNum; k++)
                                {
                                    double val = rt[i * chanNum + k];
                                    // Infinities are clamped to the finite double extremes.
                                    if (double.IsPositiveInfinity(val))
                                    {
                                        val = double.MaxValue;
                                    }
                                    else if (double.IsNegativeInfinity(val))
                                    {
                                        val = double.MinValue;
                                    }
                                    retData[_validChNos[k]].Add(val);
                                }
                            }

                            retb = true; //正确记录总时间和通道时间数据才是成功
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Read EX1000A data failed! because of data time changed too much, " +
                           "last data time: {0}, current data time: {1}.", _preDataTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), retTime.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                    }

                    // Updated even for a rejected block, so the next block is compared with this
                    // one rather than with the last accepted one.
                    _preDataTime = retTime;
                }
            });

            // When nothing was fetched, the call fails with dataDict null and dataTime
            // DateTime.MinValue.
            retb = retb && executed;
            dataTime = retTime;
            dataDict = retData;

            if (retb)
            {
                // Only a successful read consumes the new-session flag, so a failed first read
                // leaves it pending for the next one.
                sessionChanged = _isNewSession;
                _isNewSession = false;
            }

            return retb;
        }

        public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // The stored parameters feed GetDevicePassword on the next Connect; interval is
            // ignored, since the interval comes from the recipe.
            _commParam = param;
            _channels = channels;
            // A non-empty list leaves the flag untouched, so this call can only switch capture
            // mode on.
            if (channels == null || channels.Count == 0) //说明是新建而非修改配置，需要抓设备配置并保存
            {
                _needSaveConfigRecipe = true;
            }

            return true;
        }

        /// <summary>
        /// Only COMException is caught and logged as a false result; any other exception from the
        /// action leaves this method unchanged.
        /// </summary>
        private bool TryExecute(Action action)
        {
            bool retb = false;

            try
            {
                action();
                retb = true;
            }
            catch (COMException comE)
            {
                LogWriter.Instance.WriteToLog(comE);
            }

            return retb;
        }

        private void SetInterval(TimeSpan interval)
        {
            //设置采样源
            if(_driver != null)
            {
                // Eight-element arrays left at zero and false are passed as the source
                // configuration for both arm and trigger, leaving the trigger timer to pace
                // sampling.
                int[] sourceIDs = new int[8];
                bool[] sourceEnabled = new bool[8];
                int[] routerTypes = new int[8];
                bool[] signalEdges = new bool[8];
                int[] sourceLocations = new int[8];
                bool[] ERIsLegacyFormat = new bool[8];
                _driver.Arm.ConfigureSources(sourceIDs, sourceEnabled, routerTypes, signalEdges, sourceLocations, ERIsLegacyFormat, false, true);
                _driver.Arm.Delay = 0;
                _driver.Arm.Immediate = true;
                _driver.Arm.Infinite = true;
                _driver.Trigger2.ConfigureSources(sourceIDs, sourceEnabled, routerTypes, signalEdges, sourceLocations, ERIsLegacyFormat, false, false);
                _driver.Trigger2.Delay = 0;
                _driver.Trigger2.Infinite = true;
                // The timer takes seconds, e.g. an interval of 500 ms is set as 0.5.
                _driver.Trigger2.TriggerSourceTimer = interval.TotalSeconds;
            }
        }

        private bool ReadInterval(out TimeSpan interval)
        {
            bool ret = false;
            interval = new TimeSpan();
            if (_driver != null)
            {
                int[] sourceIDs = new int[8];
                bool[] sourceEnabled = new bool[8];
                int[] routerTypes = new int[8];
                bool[] signalEdges = new bool[8];
                int[] sourceLocations = new int[8];
                bool[] ERIsLegacyFormat = new bool[8];

                bool available = false; ;
                bool overwritten = false; ;
                _driver.Arm.QuerySources(sourceIDs, sourceEnabled, routerTypes, signalEdges, sourceLocations, ERIsLegacyFormat, ref available, ref overwritten);
                // An interval is reported only when the arm query sets overwritten, arming is
                // infinite, and the trigger reports no enabled sources, edges or legacy flags.
                if (overwritten && _driver.Arm.Infinite)
                {
                    _driver.Trigger2.QuerySources(sourceIDs, sourceEnabled, routerTypes, signalEdges, sourceLocations, ERIsLegacyFormat, ref available, ref overwritten);
                    if (IsAllFalse(sourceEnabled) && IsAllFalse(signalEdges) && IsAllFalse(ERIsLegacyFormat))
                    {
                        // TimerInterval is in seconds, e.g. 0.2 s → 200 ms → 2,000,000 ticks,
                        // rounded to the nearest tick.
                        interval = new TimeSpan((long)Math.Round(_driver.Trigger2.TimerInterval * 1000 * TimeSpan.TicksPerMillisecond));
                        ret = true;
                    }

                    Trace.WriteLine(string.Format("TimerEnabledA: {0}. TimerEnabledB: {1}. interval: {2} sec.",
                        _driver.Trigger2.TimerEnabled, available, _driver.Trigger2.TimerInterval));
                }
            }

            return ret;
        }

        private bool IsAllFalse(bool[] arr)
        {
            // An empty array counts as all false.
            return !arr.Any(b => b == true);
        }

        private void InitMeasurementCommonSettings()
        {
            _driver.Measurement.ReportCJC = false;
            _driver.Measurement.ReportTimestamps = false;
        }


        private string MakeConfigRecipeFilePath(string devId)
        {
            // Recipes live in an EX1000A folder next to the executing assembly, e.g.
            // <dir>/EX1000A/<model>_<serial>.cfg; the folder is created on first use.
            string cfgFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            cfgFilePath = Path.Combine(cfgFilePath, "EX1000A");

            string cfgFile = "";
            try
            {
                if (!Directory.Exists(cfgFilePath))
                {
                    Directory.CreateDirectory(cfgFilePath);
                }

                cfgFile = Path.Combine(cfgFilePath, string.Format("{0}.cfg", devId));
            }
            catch(Exception e)
            {
                // On failure the empty path is returned, and the later file read or write then
                // fails and logs.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("ConfigRecipe file operate failed! dev: {0}.", devId));
                LogWriter.Instance.WriteToLog(e);
            }

            return cfgFile;
        }

        private bool ReadConfigRecipeFromDev(out ConfigRecipe recipe)
        {
            bool retb = false;
            recipe = null;
            if (_driver != null) 
            {
                int chNum = _driver.Channels2.Count;
                // The recipe object is returned even when the interval cannot be read, with
                // IntervalMs 1 and no channels, but the method then returns false.
                recipe = new ConfigRecipe() { IntervalMs = 1, Channels = new List<ChConfig>(chNum) };

                TimeSpan interval;
                if(ReadInterval(out interval))
                {
                    // Rounding absorbs floating error, e.g. 0.0999999 s gives 100 ms.
                    recipe.IntervalMs = (int)Math.Round(interval.TotalMilliseconds);
                    recipe.TemperatureUnits = _driver.Measurement2.TemperatureUnits;

                    for(int i=0;i<chNum;i++)
                    {
                        // Channels are addressed by their 1-based name and then looked up by that
                        // name; recipe entry i holds channel i + 1.
                        string chName = _driver.Channels2[i + 1];
                        var ch = _driver.Channels2.Item2[chName];
                        recipe.Channels.Add(new ChConfig()
                        {
                            Conversion = ch.Conversion,
                            Enabled = ch.Enabled,
                            FilterFrequency = ch.FilterFrequency,
                            LinearCorrectionGain = ch.LinearCorrectionGain,
                            LinearCorrectionOffset = ch.LinearCorrectionOffset,
                            OtdEnabled = ch.OtdEnabled,
                            Range = ch.Range,
                            Set0LowerLimit = ch.Set0LowerLimit,
                            Set0ManualLimitsEnabled = ch.Set0ManualLimitsEnabled,
                            Set0UpperLimit = ch.Set0UpperLimit,
                            Set1LowerLimit = ch.Set1LowerLimit,
                            Set1UpperLimit = ch.Set1UpperLimit,
                            ChType = ch.Type,
                            UserCJCTemperature = ch.UserCJCTemperature,
                            UserCJCTemperatureEnabled = ch.UserCJCTemperatureEnabled
                        });
                    }

                    retb = true;
                }
            }
            return retb;
        }

        private bool ApplyConfigRecipeToDev(ConfigRecipe recipe)
        {
            bool retb = false;

            // A recipe with no channels is not applied and makes Connect fail.
            if (recipe != null && recipe.Channels != null&& recipe.Channels.Any() && _driver!=null)
            {
                TimeSpan interval = new TimeSpan(recipe.IntervalMs * TimeSpan.TicksPerMillisecond);
                // The interval and temperature units are written before any channel settings.
                SetInterval(interval);

                _driver.Measurement2.TemperatureUnits = recipe.TemperatureUnits;

                // Device channels beyond the recipe's count keep their current settings, and
                // recipe entries beyond the device's count are ignored.
                int chNum =Math.Min(recipe.Channels.Count,_driver.Channels2.Count);
                for (int i = 0; i < chNum; i++)
                {
                    string chName = _driver.Channels2[i + 1];
                    var ch = _driver.Channels2.Item2[chName];
                    var chCfg = recipe.Channels[i];

                    // ChType is captured in the recipe but never written back to the device.
                    ch.Conversion = chCfg.Conversion;
                    ch.Enabled = chCfg.Enabled;
                    ch.FilterFrequency = chCfg.FilterFrequency;
                    ch.LinearCorrectionGain = chCfg.LinearCorrectionGain;
                    ch.LinearCorrectionOffset = chCfg.LinearCorrectionOffset;
                    ch.OtdEnabled = chCfg.OtdEnabled;
                    ch.Range = chCfg.Range;
                    ch.Set0LowerLimit = chCfg.Set0LowerLimit;
                    ch.Set0ManualLimitsEnabled = chCfg.Set0ManualLimitsEnabled;
                    ch.Set0UpperLimit = chCfg.Set0UpperLimit;
                    ch.Set1LowerLimit = chCfg.Set1LowerLimit;
                    ch.Set1UpperLimit = chCfg.Set1UpperLimit;
                    ch.UserCJCTemperature = chCfg.UserCJCTemperature;
                    ch.UserCJCTemperatureEnabled = chCfg.UserCJCTemperatureEnabled;
                }

                retb = true;
            }

            return retb;
        }



        private bool SaveConfigRecipe(ConfigRecipe recipe,string filePath)
        {
            bool retb = false;
            try
            {
                // Enum members are written as names because of the StringEnumConverter attributes
                // on the recipe types.
                string jsonString = JsonConvert.SerializeObject(recipe);
                File.WriteAllText(filePath, jsonString);
                retb = true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }

            return retb;
        }

        private bool LoadConfigRecipe(string filePath,out ConfigRecipe recipe)
        {
            bool retb = false;
            recipe = null;
            try
            {
                // A missing file throws, is logged and returns false; a file holding JSON null
                // returns true with a null recipe, which callers check for separately.
                string jsonString = File.ReadAllText(filePath);
                recipe = JsonConvert.DeserializeObject<ConfigRecipe>(jsonString);
                retb = true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e);
            }

            return retb;
        }

        /// <remarks> 
        /// 见 EX1000硬件操作指南 “Driver to Instrument Communications” 章节
        /// 可使用命令： http://&lt;设备地址&gt;/cgi-bin/abort.cgi? 访问
        /// </remarks>
        private void AbortThroughHttp(string address, string password)
        {
            // A new client is created per call with automatic cookies off, so the password goes
            // only in the hand-built Cookie header.
            var httpClient = new HttpClient(new HttpClientHandler()
            {
                UseCookies = false
            });

            string url = string.Format("http://{0}/cgi-bin/abort.cgi?", address);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Cookie", string.Format("password={0}", password));
            var response = httpClient.SendAsync(request);

            try
            {
                // The call blocks until the request and body complete; HTTP errors and timeouts
                // land in the catch, are logged as warnings, and are never rethrown.
                response.Wait();
                response.Result.EnsureSuccessStatusCode();
                Task<string> waitRet = response.Result.Content.ReadAsStringAsync();
                waitRet.Wait();

                // Success is recognised only by this text in the response body; any other body is
                // logged in full as a failed abort.
                if (waitRet.Result.Contains("Acquisition Aborted"))
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("EX1000A {0} abort succeed", address));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("EX1000A {0} abort failed.\n", address)+ waitRet.Result);
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("EX1000A {0} abort failed.",  address));
                LogWriter.Instance.WriteToLog(e);
            }
        }

        /// <summary>
        /// EX1000A 设备密码，默认"ex1048"。也可在连接配置里自定义密码，填写到 "扩展配置串" 里，作为以逗号分隔的第4项。
        /// </summary>
        private string GetDevicePassword()
        {
            string devPassword = null;
            if (_commParam != null)
            {
                // The password is used only when the string has exactly four items, e.g.
                // "a,b,c,pw" gives "pw". Three items, or an empty fourth item as in "a,b,c,", fall
                // back to the default.
                string[] KeyValArr = _commParam.ExtData.Split(',');
                if (KeyValArr != null && KeyValArr.Length == 4)
                {
                    devPassword = KeyValArr[3];
                }
            }
            if (string.IsNullOrEmpty(devPassword))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "EX1000A using default password.");
                devPassword = "ex1048";
            }

            return devPassword;
        }

        /// <summary>
        /// 转换为系统时间1970/1/1 起的秒数
        /// </summary>
        /// <param name="timeUnderSec">timeUnderSec: extras seconds after timeSec</param>
        static private DateTime MakeTime(double timeSec, double timeUnderSec)
        {
            // The result has unspecified kind, so the callers' ToLocalTime treats it as UTC, e.g.
            // 1.5 s plus 0.25 s gives 1970-01-01 00:00:01.750.
            DateTime devTime = new DateTime(1970, 1, 1);
            devTime = devTime.AddSeconds(timeSec);
            devTime = devTime.AddSeconds(timeUnderSec);

            return devTime;
        }

        /// <summary>
        /// The JSON shape of a saved recipe: one sample interval, one temperature unit, and
        /// per-channel settings in driver channel order.
        /// </summary>
        private class ConfigRecipe
        {
            public int IntervalMs { get; set; }

            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public VTEX10xxATemperatureUnitsEnum TemperatureUnits { get; set; }
            public List<ChConfig> Channels { get; set; }
        }

        /// <summary>
        /// Settings for one channel; its position in the list is its channel number minus one.
        /// ChType is only read back for tracing.
        /// </summary>
        private class ChConfig
        {
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public VTEX10xxAEuConversionEnum Conversion { get; set; }
            public bool Enabled { get; set; }
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public VTEX10xxAFilterFrequencyEnum FilterFrequency { get; set; }
            public double LinearCorrectionGain { get; set; }
            public double LinearCorrectionOffset { get; set; }
            public bool OtdEnabled { get; set; }
            public double Range { get; set; }
            public double Set0LowerLimit { get; set; }
            public bool Set0ManualLimitsEnabled { get; set; }
            public double Set0UpperLimit { get; set; }
            public double Set1LowerLimit { get; set; }
            public double Set1UpperLimit { get; set; }
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public VTEX10xxAChannelTypeEnum ChType { get; set; }
            public double UserCJCTemperature { get; set; }
            public bool UserCJCTemperatureEnabled { get; set; }
        }
    }
}
