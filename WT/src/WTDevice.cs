using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRix.Driver
{
    /// <summary>
    /// 待设置指令结果
    /// </summary>
    public enum WTCmdResults { SET_OK = 1, // 设置成功
                               /// <summary>
                               /// SET_ERR has the value 0, so an unassigned or
                               /// default(WTCmdResults) value reads as a failed set rather than a
                               /// success.
                               /// </summary>
                               SET_ERR = 0, // 设置失败
                               SET_AUTO_NG = 2, // 自动设置NG
                               // Command codes (WriteData keys) of the switches: from 9000 on, so
                               // they are neither power (1000..7999) nor motor (8100..8499) codes;
                               // each ON code is its OFF code + 1, and a pair's OFF code is its group.
                               INTEG_RESet = 9000, INTEG_START = 9001, INTEG_STOP = 9002,
                               /// <summary>
                               /// Following the rule above, this pair belongs to group 9010, and
                               /// WT_NULL_ON is 9010 + 1.
                               /// </summary>
                               WT_NULL_OFF = 9010, WT_NULL_ON = 9011,
                               LOCK_HOLD_OFF = 9020, LOCK_HOLD_ON = 9021,
                               LOCK_TLOCK_OFF = 9030, LOCK_TLOCK_ON = 9031,
                               HARMONIC_STATE_OFF = 9040, HARMONIC_STATE_ON = 9041,
                               // Update rates: UPDDT_0 + 1 .. UPDDT_0 + 9 pick uCodeTable[0..8].
                               UPDDT_0 = 9100, UPDDT_9 = UPDDT_0 + 9,
                               // Measure modes (group 9500) and flicker steps (group 9600) of WT5000/PA5000.
                               MEAS_NORMAL = 9500, MEAS_IECHARM = 9501, MEAS_FLICKER = 9502,
                               /// <summary>
                               /// FLIC_RESET is both the base of the flicker group and its first
                               /// step, so sending 9600 selects the reset step.
                               /// </summary>
                               FLIC_RESET = 9600, FLIC_INITIALIZE = 9601, FLIC_START = 9602,
    }
    /// <summary>
    /// 指令字节顺序
    /// </summary>
    public enum WTCmdByteOrders { MSB_First, //最高位字节优先
                                  LSB_First  //最高位字节后传
    }
    /// <summary>
    /// 写入数据指令类
    /// </summary>
    public struct WTCmdItem
    {
        /// <summary>
        /// 设置标记
        /// </summary>
        public int lSetCode;

        /// <summary>
        /// 设置数值
        /// </summary>
        public float fSetValue;

        /// <summary>
        /// 设置数值(字符串型)
        /// </summary>
        public string strSetValue;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="lSetCode"></param>
        /// <param name="fSetValue"></param>
        /// <param name="strSetValue"></param>
        public WTCmdItem(int lSetCode, float fSetValue, string strSetValue)
        {
            this.lSetCode = lSetCode;
            this.fSetValue = fSetValue;
            this.strSetValue = strSetValue;
        }
    }
    /// <summary>
    /// 配置参数类
    /// </summary>
    public class WTSetting
    {
        #region public members
        /// <summary>
        /// 设备类型
        /// </summary>
        public string WTType { get; set; }
        /// <summary>
        /// 定义类型
        /// </summary>
        public string WTDefineType { get; set; }
        /// <summary>
        /// 数据读取间隔时间
        /// </summary>
        public int IntervalMS { get; set; }
        /// <summary>
        /// Item List
        /// </summary>
        public List<WTFuncItem> ItemList { get; set; }
        /// <summary>
        /// Setup communication param
        /// </summary>
        public CommParam Param { get; set; }

        /// <summary>
        /// ctor
        /// </summary>
        public WTSetting()
        {
            // These defaults stand until LoadSettingFile overwrites them; WTType is always
            // replaced there by the file name.
            WTType = "WT300";
            WTDefineType = "WT300";
            IntervalMS = 1000;
            ItemList = new List<WTFuncItem>();
            Param = new CommParam();
        }

        /// <summary>
        /// 添加一项功能设置参数
        /// </summary>
        /// <param name="itemParam"></param>
        public void AppendItem(string itemParam)
        {
            // The item parses the comma-separated line itself. A parse exception thrown there is
            // not caught here, so during loading it reaches the catch in LoadSettingFile and the
            // whole load returns null.
            WTFuncItem newItem = new WTFuncItem(itemParam);
            this.ItemList.Add(newItem); 
        }
        #endregion
    }
    /// <summary>
    /// 配置参数文件相关函数
    /// </summary>
    class WTSettingFile
    {
        #region public static members
        /// <summary>
        /// 从设置文件中加载WT通信参数
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>WTSetting</returns>
        public static WTSetting LoadSettingFile(string path)
        {
            WTSetting setting = null;
            try
            {
                // The ASCII decoder replaces any non-ASCII byte with '?', so a file whose header
                // holds such bytes fails the header check below.
                string[] msgs = File.ReadAllLines(path, Encoding.ASCII);
                if (msgs.Length > 10 && msgs[0] == "WT-CAN Setting File")
                {
                    if (msgs[1] == "1")
                    {   //open file version 1
                        setting = new WTSetting();
                        if (msgs[3].StartsWith("USB,") || msgs[3].StartsWith("VISAUSB,"))
                        {
                            if (msgs[3].StartsWith("USB,"))
                                setting.Param.CommType = CommType.USB;
                            else
                                setting.Param.CommType = CommType.VISAUSB;
                            // Worked example: "USB,3" gives ID 3, while a bare "USB" has one field
                            // and falls back to ID 1. A non-numeric ID makes int.Parse throw,
                            // which ends the load.
                            var paramstrs = msgs[3].Split(',');
                            if (paramstrs.Length > 1)
                                setting.Param.Usb.ID = int.Parse(paramstrs[1]);
                            else
                                setting.Param.Usb.ID = 1;
                        }
                        else
                        {
                            // Any other prefix only sets the Ethernet port from field 1, for
                            // example "x,5025" gives 5025. CommType keeps whatever default
                            // CommParam gives it. A value above 65535 makes Convert.ToUInt16 throw
                            // OverflowException, so the load fails.
                            var paramstrs = msgs[3].Split(',');
                            if (paramstrs.Length > 1)
                                setting.Param.Ethernet.Port = Convert.ToUInt16(paramstrs[1]);
                            else
                                setting.Param.Ethernet.Port = 0;
                        }
                        setting.WTType = Path.GetFileNameWithoutExtension(path);
                        setting.WTDefineType = msgs[4];
                        setting.IntervalMS = int.Parse(msgs[5]);
                        // Every remaining line becomes an item, blank ones included. A line with
                        // fewer than 8 fields still adds an item, but with none of its properties
                        // set.
                        for (int i = 9; i < msgs.Length; i++ )
                        {
                            setting.AppendItem(msgs[i]);
                        }
                        // The logged channel count is simply the number of item lines from index 9
                        // to the end of the file.
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            string.Format("Succeed to load WT define file[{0}], chNum:{1}!", path, setting.ItemList.Count));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                            string.Format("Failed to load WT define file[{0}] because wrong file version!", path));
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                        string.Format("Failed to load WT define file[{0}] because wrong format!", path));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    string.Format("Failed to load WT define file[{0}], Exception:{1}!", path, ex.Message));
                // Resetting to null keeps a partly filled setting from being returned after an
                // exception.
                setting = null;
            }
            return setting;
        }
        #endregion
    }
}
