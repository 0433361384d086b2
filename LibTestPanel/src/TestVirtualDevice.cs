/*
 * Wraps a data provider as a virtual device for test scripts. Setup splits the provider's tags
 * into measurement, control-input and control-output channels. Each UpdateChData call appends the
 * new samples per channel and advances one step of the output queue. OutputChAsync queues channel
 * writes, and ExecuteOutput sends them one at a time, waiting for a finish channel to change and a
 * result channel to pass before sending the next. Setup must run before any data, channel or
 * output method, because they read the provider and the channel dictionaries it builds.
 */
using MelviRix.Data.Core;
using MelviRix.DriverEx;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Test.Panel.DeviceController;
using MelviRix.Test.Script;
using MelviRix.TestServer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Test.Panel
{
    public class TestVirtualDevice : IVirtualDevice
    {
        /// <summary>
        /// Passed to every test-server call (channel writes and device commands) and to the device
        /// controller manager.
        /// </summary>
        private long testID;
        private  IDataProvider provider;
        /// <summary>
        /// Data number of the last sample appended; -1 means nothing has been read since
        /// construction or the last Setup.
        /// </summary>
        private long measDataNo;
        /// <summary>
        /// Finish-channel value captured when the current command was sent, used as the "before"
        /// value for its finishChecker.
        /// </summary>
        private double oldFinishCtrlChValue;
        /// <summary>
        /// Result-channel value captured when the current command was sent, used as the "before"
        /// value for its resultChecker.
        /// </summary>
        private double oldResultCtrlChValue;

        /// <summary>
        /// Seconds a sent command may wait for its finish channel before ExecuteOutput treats it as
        /// failed.
        /// </summary>
        private const int sendTimeout = 30;
        /// <summary>
        /// Pending async writes. The head command stays queued while it is in flight and is
        /// dequeued only once its finish check passes.
        /// </summary>
        private Queue<OutputCommand> commands = new Queue<OutputCommand>();
        /// <summary>
        /// Starts at MaxValue so that, before anything is sent, DateTime.Now minus it is negative
        /// and the timeout cannot fire.
        /// </summary>
        private DateTime dtSendTime = DateTime.MaxValue;

        private DeviceControllerManager devControllerManager;

        public long StartDataNo { get; private set;}

        public TriggerEventHandler TriggerEvent;

        public TestVirtualDevice(long testID)
        {
            this.testID = testID;
            provider = null;
            MeasChDatas = null;
            CtrlChDatas = null;
            CtrlChList = null;
            CtrlInChList = null;
            CtrlOutChList = null;
            measDataNo = -1;
            CursorAIndex = -1;
            CursorBIndex = -1;
            OutputStatus = DeviceOutputStatus.Idle;
            // Built once here. Setup does not rebuild it, so a later provider change leaves it
            // unchanged.
            this.devControllerManager = new DeviceControllerManager(this.testID, null, null);
        }

        /// <summary>
        /// Resets the read position and cursors and rebuilds the channel lists, so the next
        /// UpdateChData reloads samples starting from data number 0. The command queue is not
        /// cleared.
        /// </summary>
        public void Setup(IDataProvider provider, long startNo = -1)
        {
            this.provider = provider;

            measDataNo = -1;
            CursorAIndex = -1;
            CursorBIndex = -1;
            OutputStatus = DeviceOutputStatus.Idle;

            SetupChannels(provider);

            // A negative startNo means "use the provider's origin". For example, startNo -1 with
            // OriginNo 500 gives StartDataNo 500.
            if ( startNo < 0 )
            {
                StartDataNo = provider.OriginNo;
            }
            else
            {
                StartDataNo = startNo;
            }
        }

        /// <summary>
        /// A tag is a control channel if its comment ends in "[I]" or "[O]", or if its type has the
        /// output bit set.
        /// </summary>
        public static bool IsCtrlCh(int channelType, string tagComment)
        {
            return tagComment.EndsWith("[I]") ||
                tagComment.EndsWith("[O]") ||
                CanOutput(channelType);
        }

        public static bool IsCtrlInCh(int channelType, string tagComment)
        {
            return tagComment.EndsWith("[I]");
        }

        /// <summary>
        /// An explicit "[I]" suffix overrides the output bit, so a tag with an output-capable type
        /// but an "[I]" comment is not an output channel.
        /// </summary>
        public static bool IsCtrlOutCh(int channelType, string tagComment)
        {
            return tagComment.EndsWith("[O]") ||
                (CanOutput(channelType) && !tagComment.EndsWith("[I]") );
        }

        private static bool CanOutput(int channelType)
        {
            // int.MinValue has only bit 31 set, so this is true exactly when that bit of
            // channelType is set, i.e. when channelType is negative.
            return (channelType & int.MinValue) == int.MinValue;
        }


        /// <summary>
        /// Stores the cursor as an offset from StartDataNo. For example, StartDataNo 100 and
        /// cursorA 105 give CursorAIndex 5.
        /// </summary>
        public void SetCursorA(long cursorA)
        {
            CursorAIndex = (int)(cursorA - StartDataNo);
        }

        public void SetCursorB(long cursorB)
        {
            CursorBIndex = (int)(cursorB - StartDataNo);
        }

        public double Interval
        {
            get
            {
                // Falls back to 1.0 when no provider has been set up.
                double interval = 1.0;
                if (provider != null)
                {
                    interval = provider.Interval;
                }
                return interval;
            }
        }

        public int CursorAIndex { get; private set; }
        public int CursorBIndex { get; private set; }
        public List<string> MeasChList { get; private set; }
        public List<string> CtrlChList { get; private set; }
        public List<string> CtrlOutChList { get; private set;}
        public List<string> CtrlInChList { get; private set;}
        public Dictionary<string, List<double>> MeasChDatas { get; private set; }
        public Dictionary<string, List<double>> CtrlChDatas { get; private set; }
        public DeviceOutputStatus OutputStatus { get; private set; }

        /// <summary>
        /// Resolves the name to a tag index first and returns false without writing when no tag
        /// matches.
        /// </summary>
        public bool OutputCh(string chName, double value)
        {
            var ret = false;

            var tagIndex = GetTagIndex(chName);
            if (tagIndex >= 0)
            {
                ret = OutputCh(tagIndex, value);
            }

            return ret;
        }

        /// <summary>
        /// Only queues the command. The write happens on a later UpdateChData through
        /// ExecuteOutput. A command is rejected only while the device is Busy, so queuing is
        /// allowed in the Idle, Completed and Error states.
        /// </summary>
        public bool OutputChAsync(string chName, double value, string finishChName, string resultChName, OutputChecker finishChecker, OutputChecker resultChecker)
        {
            var ret = true;

            if (!IsDeviceBusy())
            {
                commands.Enqueue(new OutputCommand { chName = chName, value = value, finishChName = finishChName, resultChName = resultChName, finishChecker = finishChecker, resultChecker = resultChecker });
            }
            else
            {
                ret = false;

                Console.WriteLine("由于上次的输出未完成，不能向输出队列中插入新的命令。");
            }

            return ret;
        }

        /// <summary>
        /// Performs an immediate, synchronous write through the test service and returns true only
        /// when it reports OK. It reads provider.Tags[chIndex] for the log text, so Setup must have
        /// run.
        /// </summary>
        public bool OutputCh(int chIndex, double value)
        {
            var bRet = false;

            if (IsOutputCh(chIndex))
            {
                ErrorCode errorCode;
                errorCode = TestServiceExecutor.Execute(client => client.WriteTestData(testID, chIndex, value));

                string desc = provider.Tags[chIndex].tagComment;
                if (errorCode == ErrorCode.OK)
                {
                    bRet = true;
                    Console.WriteLine("通道输出成功, 通道序号:{0}, 通道名:{1}, 值:{2}", chIndex, desc, value);
                }
                else
                {
                    Console.WriteLine("通道输出失败, 通道序号:{0}, 通道名:{1}, 值:{2}", chIndex, desc, value);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Failed to write data to test. chIndex:{0}, value:{1}",
                       chIndex, value));
                }
            }
            else
            {
                Console.WriteLine("由于指定通道不存在，通道输出失败, 通道序号:{0},", chIndex);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Failed to write data to test. chIndex:{0}, value:{1} because it is not output channel.",
                    chIndex, value));
            }

            return bRet;
        }

        /// <summary>
        /// Appends every sample from measDataNo+1 up to NextNo-1. For example, with measDataNo -1
        /// and NextNo 3, samples 0, 1 and 2 are added and measDataNo becomes 2. The queue step runs
        /// even when no new samples arrived, so timeouts are still checked. The method always
        /// returns true.
        /// </summary>
        public bool UpdateChData()
        {
            if (provider != null)
            {
                var num = provider.TagNum;
                if (num > 0 && provider.OriginNo >= 0 && provider.NextNo > measDataNo)
                {
                    for (long dataNo = measDataNo + 1; dataNo < provider.NextNo; dataNo++)
                    {
                        AppendData(dataNo);
                    }
                    measDataNo = provider.NextNo - 1;
                }

                this.ExecuteOutput();
            }

            return true;
        }

        public bool IsDeviceBusy()
        {
            return this.OutputStatus == DeviceOutputStatus.Busy;
        }

        /// <summary>
        /// Returns the newest sample, or 0.0 for an unknown channel or an empty list. The result is
        /// NaN when the newest sample was not OK. Before Setup the dictionary is null.
        /// </summary>
        public double GetMeasChInstValue(string chName)
        {
            var ret = 0.0;
            if (MeasChDatas.ContainsKey(chName))
            {
                var ary = MeasChDatas[chName];
                if (ary.Count > 0)
                {
                    ret = ary.Last();
                }
            }
            return ret;
        }

        public double GetCtrlChInstValue(string chName)
        {
            var ret = 0.0;
            if (CtrlChDatas.ContainsKey(chName))
            {
                var ary = CtrlChDatas[chName];
                if (ary.Count > 0)
                {
                    ret = ary.Last();
                }
            }
            return ret;
        }

        /// <summary>
        /// With no handler attached, the trigger counts as successful.
        /// </summary>
        public bool Trigger(int triggerNo)
        {
            var ret = true;
            if (TriggerEvent != null)
            {
                ret = TriggerEvent(this, triggerNo);
            }
            return ret;
        }

        /// <summary>
        /// A failed call leaves recvMessage empty rather than returning whatever was in msg.
        /// </summary>
        public bool ExecuteOnDevice(string devName, string command, out string recvMessage)
        {
            ErrorCode errorCode;
            var msg = "";
            errorCode = TestServiceExecutor.Execute(client => client.ExecuteOnDevice(testID, devName, command, out msg));

            recvMessage = "";
            bool bRet = false;
            if (errorCode == ErrorCode.OK)
            {
                bRet = true;
                recvMessage = msg;
                Console.WriteLine("设备命令输出成功, 设备名:{0}, 命令:{1}, 返回值：{2}", devName, command, recvMessage);
            }
            else
            {
                Console.WriteLine("设备命令输出失败, 设备名:{0}, 命令:{1}", devName, command);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Failed to send command to device in test. devName:{0}, command:{1}",
                    devName, command));
            }


            return bRet;

        }

        public bool CheckDeviceFunctionType(string devName, DeviceEnum iDevice)
        {
            return this.devControllerManager.CheckDeviceFunctionType(devName,iDevice.ToString());
        }

        /// <summary>
        /// Returns null for any DeviceEnum value not listed. The caller must cast the result to the
        /// interface that matches devType.
        /// </summary>
        public object ConvertDevice(string devName, DeviceEnum devType)
        {
            object dev = null;
            switch (devType)
            {
                case DeviceEnum.IDevCommon:
                    dev = this.devControllerManager.GetDeviceController<IDevCommon>(devName);
                    break;
                case DeviceEnum.IDevDCLoad:
                    dev = this.devControllerManager.GetDeviceController<IDevDCLoad>(devName);
                    break;
                case DeviceEnum.IDevSACPower:
                    dev = this.devControllerManager.GetDeviceController<IDevSACPower>(devName);
                    break;
                case DeviceEnum.IDevTACLoad:
                    dev = this.devControllerManager.GetDeviceController<IDevTACLoad>(devName);
                    break;
                case DeviceEnum.IDevTACPower:
                    dev = this.devControllerManager.GetDeviceController<IDevTACPower>(devName);
                    break;
                case DeviceEnum.IDevDCPower:
                    dev = this.devControllerManager.GetDeviceController<IDevDCPower>(devName);
                    break;
                default:
                    break;
            }

            return dev;
        }

        #region 私有方法

        /// <summary>
        /// Tags are grouped by comment text, so tags sharing a comment share one list entry and one
        /// data list. Input is tested before output, so a tag qualifying as both is filed as input.
        /// </summary>
        private void SetupChannels(IDataProvider provider)
        {
            MeasChList = new List<string>();
            CtrlChList = new List<string>();
            CtrlInChList = new List<string>();
            CtrlOutChList = new List<string>();
            MeasChDatas = new Dictionary<string, List<double>>();
            CtrlChDatas = new Dictionary<string, List<double>>();

            for (var tagIndex = 0; tagIndex < provider.TagNum; tagIndex++)
            {
                var name = provider.Tags[tagIndex].tagComment;

                if (IsCtrlInCh(provider.Tags[tagIndex].channelInfo.type, name))
                {
                    if (!CtrlChList.Contains(name))
                    {
                        CtrlChList.Add(name);
                    }
                    if (!CtrlInChList.Contains(name))
                    {
                        CtrlInChList.Add(name);
                    }
                    if (!CtrlChDatas.ContainsKey(name))
                    {
                        CtrlChDatas.Add(name, new List<double>());
                    }
                }
                else if (IsCtrlOutCh(provider.Tags[tagIndex].channelInfo.type, name))
                {
                    if (!CtrlChList.Contains(name))
                    {
                        CtrlChList.Add(name);
                    }
                    if (!CtrlOutChList.Contains(name))
                    {
                        CtrlOutChList.Add(name);
                    }
                    if (!CtrlChDatas.ContainsKey(name))
                    {
                        CtrlChDatas.Add(name, new List<double>());
                    }
                }
                else
                {
                    if (!MeasChList.Contains(name))
                    {
                        MeasChList.Add(name);
                    }
                    if (!MeasChDatas.ContainsKey(name))
                    {
                        MeasChDatas.Add(name, new List<double>());
                    }
                }

            }
        }

        /// <summary>
        /// Reads one data number for every tag and appends it to the list keyed by the tag's
        /// comment. Samples whose status is not OK are stored as NaN, which keeps every list at the
        /// same count. Tags sharing a comment each append to the same list.
        /// </summary>
        private void AppendData(long dataNo)
        {
            double value;
            byte status;
            DataStatus disp;

            for (var tagIndex = 0; tagIndex < provider.TagNum; tagIndex++)
            {
                string name = provider.Tags[tagIndex].tagComment;
                provider.GetData(tagIndex, dataNo, out value, out disp, out status);

                if (MeasChDatas.ContainsKey(name))
                {
                    if (disp == DataStatus.OK)
                    {
                        MeasChDatas[name].Add(value);
                    }
                    else
                    {
                        MeasChDatas[name].Add(double.NaN);
                    }
                }
                else if (CtrlChDatas.ContainsKey(name))
                {
                    if (disp == DataStatus.OK)
                    {
                        CtrlChDatas[name].Add(value);
                    }
                    else
                    {
                        CtrlChDatas[name].Add(double.NaN);
                    }
                }
            }
        }

        /// <summary>
        /// Matches either the exact comment or the name with "[O]" appended, and the loop stops at
        /// the first match. For example, "Volt" finds a tag commented "Volt[O]". It returns -1 when
        /// nothing matches.
        /// </summary>
        private int GetTagIndex(string tagName)
        {
            int tagIndex = -1;
            var vTagName = tagName + "[O]";
            for (var i = 0; tagIndex < 0 && i < provider.TagNum; i++)
            {
                if (tagName == provider.Tags[i].tagComment ||
                    vTagName == provider.Tags[i].tagComment)
                {
                    tagIndex = i;
                }
            }

            return tagIndex;
        }

        private bool IsOutputCh(int tagIndex)
        {
            var ret = true;

            return ret;
        }

        /// <summary>
        /// One step of the send state machine. When the device is not busy, it records the current
        /// finish and result values as baselines and sends the head command. When busy, it compares
        /// the current finish value with its baseline. If the check passes, it dequeues the
        /// command, then checks the result and either sends the next command or marks Completed. If
        /// the check has not passed and more than sendTimeout seconds have gone by since the send,
        /// it fails the queue.
        /// </summary>
        private void ExecuteOutput()
        {
            if (commands.Count > 0)
            {
                var cmd = commands.First();
                if (!IsDeviceBusy())
                {
                    this.oldFinishCtrlChValue = this.GetCtrlChInstValue(cmd.finishChName);
                    this.oldResultCtrlChValue = this.GetCtrlChInstValue(cmd.resultChName);
                    OutputCommand();
                }
                else
                {
                    var finCtrlInstVal = this.GetCtrlChInstValue(cmd.finishChName);
                    var resultCtrlInstVal = this.GetCtrlChInstValue(cmd.resultChName);

                    if (cmd.finishChecker(this.oldFinishCtrlChValue, finCtrlInstVal))
                    {
                        commands.Dequeue();

                        // Logs only the high byte of each finish value. For example, 4660.0 casts
                        // to 4660 (0x1234), and 4660 >> 8 gives 18.
                        Console.WriteLine("发送命令完成，判断完成通道的旧值：{0}，新值：{1}。",
                            (int)((UInt16)this.oldFinishCtrlChValue >> 8), (int)((UInt16)finCtrlInstVal >> 8));

                        if (cmd.resultChecker(this.oldResultCtrlChValue, resultCtrlInstVal))
                        {
                            if (commands.Count > 0)
                            {
                                // The values just read become the baselines for the next command,
                                // so its checkers compare against the state left by the previous
                                // one.
                                this.oldFinishCtrlChValue = finCtrlInstVal;
                                this.oldResultCtrlChValue = resultCtrlInstVal;
                                OutputCommand();
                            }
                            else
                            {
                                this.OutputStatus = DeviceOutputStatus.Completed;
                                Console.WriteLine("队列中的命令全部发送完成。");
                            }
                        }
                        else
                        {
                            // Converts the result values to int and maps them to status labels for
                            // the log.
                            Console.WriteLine("发送命令完成，但输出失败，判断结果通道的旧值：{0}，新值：{1}。",
                                GetCmdStatus((int)this.oldResultCtrlChValue), GetCmdStatus((int)resultCtrlInstVal));

                            OnOutputCommandError();
                        }
                    }
                    else
                    {
                        if ((DateTime.Now - dtSendTime).TotalSeconds > sendTimeout)
                        {
                            Console.WriteLine("由于在超时时间内没有返回状态，发送命令失败。");

                            OnOutputCommandError();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Sends the head command without dequeuing it and starts the timeout clock only when the
        /// write succeeds. A failed write clears the whole queue.
        /// </summary>
        private void OutputCommand()
        {
            if (commands.Count > 0)
            {
                var cmd = commands.First();
                if (OutputCh(cmd.chName, cmd.value))
                {
                    this.OutputStatus = DeviceOutputStatus.Busy;
                    dtSendTime = DateTime.Now;
                }
                else
                {
                    OnOutputCommandError();
                }
            }
        }

        /// <summary>
        /// Maps codes 0 to 3 to fixed labels and any other value to a fallback label.
        /// </summary>
        private string GetCmdStatus(int status)
        {
            string ret = "初始";
            if (status == 0) { ret = "初始"; }
            else if (status == 1) { ret = "设置成功"; }
            else if (status == 2) { ret = "设置失败"; }
            else if (status == 3) { ret = "参数无效"; }
            else { ret = "未知状态"; }

            return ret;
        }

        /// <summary>
        /// Drops every pending command, not just the failing one, and leaves the status at Error
        /// until new commands are queued and sent.
        /// </summary>
        private void OnOutputCommandError()
        {
            commands.Clear();
            this.OutputStatus = DeviceOutputStatus.Error;
        }
        #endregion
    }


}
