/*
 * Holds the settings of a temperature-rise test and turns them into report data. A setting can be
 * built in three ways: with four default groups, from a stored TestSetting whose ExtSetting bytes
 * RestoreExtData decodes, or from a JSON block that fills the stop condition and the first group's
 * reference channel. StoreExtData and RestoreExtData share one versioned binary layout in
 * Setting.ExtSetting, so the write order in one must match the read order in the other.
 * MakeReportData writes into the caller's JSON object only after the test has finished. It adds
 * the info fields first, then one table row per channel with its reference and judge flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.Logic
{
	public class TempUpTestSetting : CommonTestSettingBase
	{
		/// <summary>
		/// When false, the report shows "-" in place of BaseTemperature.
		/// </summary>
		public bool UseBaseTemperature { get; set; }
		public double BaseTemperature { get; set; }

		public ConditionSetting StopCondition { get; set; }

		/// <summary>
		/// Cleared by ResetStatusInfo so that a restarted test begins with the condition unmet.
		/// </summary>
		public bool isConditionMeeted { get; set; }

		/// <summary>
		/// One entry per group, index-aligned with Setting.Groups; each entry lists the positions,
		/// within that group's channels, of the channels the report flags as reference channels.
		/// </summary>
		public ObservableCollection<GroupAmbientSetting> GroupAmbients { get; set; }
		/// <summary>
		/// Same layout as GroupAmbients, but these indices fill the report's last, judge-channel
		/// column.
		/// </summary>
		public ObservableCollection<GroupAmbientSetting> GroupJudgeChs { get; set; }


		/// <summary>
		/// Builds four empty groups named Group01 to Group04 and four matching entries in each
		/// ambient list. MakeSettingReportData reads indices 0 to 3 of all three lists, so each
		/// list must keep at least four entries.
		/// </summary>
		public TempUpTestSetting() : base()
		{
			Setting = new TestSetting();
			StopCondition = new ConditionSetting();
			GroupAmbients = new ObservableCollection<GroupAmbientSetting>();
			GroupJudgeChs = new ObservableCollection<GroupAmbientSetting>();
			for (int i = 0; i < 4; ++i)
			{
				GroupAmbients.Add(new GroupAmbientSetting());
                GroupJudgeChs.Add(new GroupAmbientSetting());
				Setting.Groups.Add(new TestGroupSetting());
				Setting.Groups[i].Name = "Group0" + Convert.ToString(i + 1);
			}
		}

		/// <summary>
		/// Runs the default constructor first so the lists and StopCondition exist. It then swaps
		/// in the given setting, which drops the four default groups, and overlays whatever
		/// ExtSetting holds.
		/// </summary>
		public TempUpTestSetting(TestSetting setting) : this()
		{
			Setting = setting;

			RestoreExtData();
		}

		// 通过传入JSON进行初始化
		public TempUpTestSetting(JToken initData, Byte[] ext) : this()
		{
			// If this block is missing, every field keeps the defaults from this(); each key
			// missing inside it falls back to the default set just before its lookup.
			JToken cData = initData["温升参数"];
			if (cData != null)
			{
				Int32 refer = 1;
				JToken cReferCh = cData["基准通道"];
				if (cReferCh != null)
				{
					// The JSON value is one-based; below it is stored as a zero-based index.
					refer = cReferCh.Value<Int32>();
				}

				// 允许偏差 
				Int32 allowDif = 1;
				JToken cAllowDiff = cData["稳定范围"];
				if (cAllowDiff != null)
				{
					allowDif = cAllowDiff.Value<Int32>();
				}

				// 运行时间
				Int32 cRunTime = 3600;
				JToken cRunDuration = cData["运行时间"];
				if (cRunDuration != null)
				{
					// Seconds; the default 3600 is one hour.
					cRunTime = cRunDuration.Value<Int32>();
				}

				// 稳定必要时间
				Int32 cStableTime = 3600;
				JToken cStableDuration = cData["稳定时间"];
				if (cStableDuration != null)
				{
					cStableTime = cStableDuration.Value<Int32>();
				}

				// 温度稳定值终了判定条件    仅提示标记
				bool cNotifyOnly = false;
				JToken cNotifyOnlyTab = cData["仅提醒"];
				if (cNotifyOnlyTab != null)
				{
					cNotifyOnly = cNotifyOnlyTab.Value<Boolean>();
				}

				// Only group 0 gets a reference channel from JSON; for example, a reference
				// channel value of 3 stores index 2.
				GroupAmbients[0].TagIndexList.Add((short)(refer - 1));

				// RunTime takes cRunTime as seconds. SampleDataNum splits the stable time into
				// 60-second samples with integer division, so the default 3600 gives 60 samples
				// and 90 gives 1. ValueLimit takes the allowed deviation.
				StopCondition = new ConditionSetting()
				{
					ID = -1,
					Type = ConditionType.feedbackedValue,
					Name = "",
					ReferCriterion = "",
					Description = "",
					RunTime = new TimeSpan(0, 0, 0, cRunTime),
					SampleDataInterval = 60,
					SampleDataNum = cStableTime / 60,
					SampleTimePercent = 20,
					WithoutTempUp = false,
					WithoutObviousChange = false,
					HasValueDiff = true,
					ValueLimit = allowDif,
					OnlyNotified = cNotifyOnly
				};
			}
		}


		/// <summary>
		/// Always writes the version 1 layout. That is the version number, UseBaseTemperature and
		/// BaseTemperature, then each list as a count followed by one length-prefixed string per
		/// entry, then the stop condition's bytes preceded by their length.
		/// </summary>
		public override void StoreExtData()
		{
			// 存储配置
			MemoryStream tempStream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(tempStream);
			writer.Write(1);		 // 版本
			writer.Write(UseBaseTemperature);
			writer.Write(BaseTemperature);
			Int32 qty = GroupAmbients.Count;
			writer.Write(qty);
			foreach (GroupAmbientSetting ambient in GroupAmbients)
			{
				writer.Write(ambient.ToString());
			}
			qty = GroupJudgeChs.Count;
			writer.Write(qty);
			foreach (GroupAmbientSetting ambient in GroupJudgeChs)
			{
				writer.Write(ambient.ToString());
			}

			Byte[] tempData = StopCondition.StoreData();
			Int32 len = tempData.Length;
			writer.Write(len);
			writer.Write(tempData);

			// ToArray still returns the stream's contents after it is closed.
			tempStream.Close();
			Setting.ExtSetting = tempStream.ToArray();
		}

		public override void RestoreExtData()
		{
			// With no stored bytes, the current values stay as they are.
			if (Setting.ExtSetting == null)
			{
				return;
			}

			MemoryStream tempStream = new MemoryStream(Setting.ExtSetting);
			BinaryReader reader = new BinaryReader(tempStream);
			Int32 tempVer = reader.ReadInt32();
			// Version 0 has no judge-channel list, so GroupJudgeChs keeps its current entries.
			if (tempVer == 0)
			{
				UseBaseTemperature = reader.ReadBoolean();
				BaseTemperature = reader.ReadDouble();
				// Clearing first makes the stored entries replace the constructor's defaults
				// rather than append to them, so the list ends up with exactly the stored count.
				GroupAmbients.Clear();
				Int32 count = reader.ReadInt32();
				for (Int32 i = 0; i < count; i++)
				{
					String room = reader.ReadString();
                    GroupAmbientSetting one = new GroupAmbientSetting();
                    one.Parse(room);
                    GroupAmbients.Add(one);
				}

				Int32 len = reader.ReadInt32();
				// The length prefix bounds the condition bytes, so StopCondition.RestoreData
				// receives only its own data.
				Byte[] conData = reader.ReadBytes(len);
				StopCondition.RestoreData(conData);
			}
			else if (tempVer == 1)
			{
				UseBaseTemperature = reader.ReadBoolean();
				BaseTemperature = reader.ReadDouble();
				GroupAmbients.Clear();
				Int32 count = reader.ReadInt32();
				for (Int32 i = 0; i < count; i++)
				{
					String room = reader.ReadString();
                    GroupAmbientSetting one = new GroupAmbientSetting();
                    one.Parse(room);
                    GroupAmbients.Add(one);
				}
				GroupJudgeChs.Clear();
				count = reader.ReadInt32();
				for (Int32 i = 0; i < count; i++)
				{
					String room = reader.ReadString();
                    GroupAmbientSetting one = new GroupAmbientSetting();
                    one.Parse(room);
                    GroupJudgeChs.Add(one);
				}

				Int32 len = reader.ReadInt32();
				Byte[] conData = reader.ReadBytes(len);
				StopCondition.RestoreData(conData);
			}
			// Any version other than 0 or 1 reads nothing past the version number and leaves every
			// field unchanged.
			reader.Close();
			tempStream.Close();
		}

		public override void ResetStatusInfo()
		{
			base.ResetStatusInfo();

			isConditionMeeted = false;
		}

		/// <summary>
		/// Returns false and leaves obj untouched unless Setting.Status counts as finished;
		/// otherwise it fills the info fields, then the settings table, and returns true.
		/// </summary>
		public override Boolean MakeReportData(String dataFolder, JToken obj, SystemData sysData)
		{
			Boolean isCanMake = false;

			// 基本信息和基本
            if (TestRunnerStatusHelper.IsTestFinished(Setting.Status))
			{
				MakeInfoReportData(dataFolder, obj, sysData);
				MakeSettingReportData(dataFolder, obj, sysData);
				isCanMake = true;
			}
			return isCanMake;
		}

		private void MakeInfoReportData(String dataFolder, JToken obj, SystemData sysData)
		{
			// 第1区/第1区/第1区
			obj["测试ID"] = Setting.ID.ToString();
			obj["项目名称"] = sysData.parentName;
			obj["测试名称"] = Setting.Name;
			obj["测试分类"] = DataConvertor.FormatStringForReport(Setting.Category);
			obj["产品名称"] = DataConvertor.FormatStringForReport(Setting.ProductName);
			obj["产品型号"] = DataConvertor.FormatStringForReport(Setting.ProductType);
			obj["产品分类"] = DataConvertor.FormatStringForReport(Setting.ProductCategory);
			obj["样品编号"] = DataConvertor.FormatStringForReport(Setting.SampleNo);
			obj["项目编号"] = DataConvertor.FormatStringForReport(Setting.ProjectNo);
			obj["档案编号"] = DataConvertor.FormatStringForReport(Setting.FileNo);

			// The base temperature is formatted with 1 as the second argument only when it is
			// enabled.
			if (UseBaseTemperature)
			{
                obj["基准温度"] = DataConvertor.FormatValueForReport(BaseTemperature.ToString(), 1);
			}
			else
			{
				obj["基准温度"] = "-";
			}

			obj["测试者"] = DataConvertor.FormatStringForReport(Setting.Tester);
			obj["确认者"] = DataConvertor.FormatStringForReport(Setting.Confirmor);
			obj["拥有者"] = DataConvertor.GetName(sysData.userList, (Int32)Setting.OwnerID);
			obj["创建时间"] = Setting.CreateTime.ToString("yyyy/MM/dd HH:mm:ss");
			obj["备注"] = DataConvertor.FormatStringForReport(Setting.Comment);
			// Interval is scaled by 1000 and truncated to find its entry in intervalList; for
			// example, 0.5 becomes key 500.
			obj["采集周期"] = DataConvertor.GetName(sysData.intervalList, (Int32)(Setting.Interval * 1000));

			// The trend picture is listed by file name only, and only if that file exists under
			// dataFolder.
			if (File.Exists(Path.Combine(dataFolder, Setting.MakeTrendPicFileName())))
			{
				obj["趋势图片"] = Path.GetFileName(Setting.MakeTrendPicFileName());
			}
		}


		private void MakeSettingReportData(String dataFolder, JToken obj, SystemData sysData)
		{
			// 第2区
			JArray area2 = new JArray();
			// The new array is attached before it is filled; rows added later still appear in obj
			// because it holds this same JArray.
			obj["设定信息"] = area2;

			Int32 i = 0;

			// Walks the four groups in order; GroupAmbients and GroupJudgeChs are indexed by group
			// number, so each needs an entry for every group.
			for (i = 0; i < 4; i++)
			{
                TestGroupSetting groupSetting = Setting.Groups[i];
                GroupAmbientSetting listSetting = GroupAmbients[i];
                GroupAmbientSetting listCondSetting = GroupJudgeChs[i];
                // A group without channels produces no rows at all, not even a header.
                if (groupSetting.Channels.Count > 0)
                {
                    JArray stVol;
                    // 第2区/表头
                    stVol = new JArray();
                    // The header row carries the group label in its second column and dashes
                    // everywhere else.
                    area2.Add(stVol);

                    stVol.Add("-");
					stVol.Add(String.Format(Resource.IDS_FmtGroup, i + 1));
					stVol.Add("-");
					stVol.Add("-");
					stVol.Add("-");
					stVol.Add("-");
					stVol.Add("-");
					stVol.Add("-");
					stVol.Add("-");
                    for (Int32 j = 0; j < 4; j++)
                    {
                        stVol.Add("-");
                        stVol.Add("-");
                    }

                    for (Int32 j = 0; j < groupSetting.Channels.Count; j++)
                    {
                        JArray oneRow;
                        // 第2区/数据
                        oneRow = new JArray();
                        area2.Add(oneRow);

                        TestChannelSetting chSet = groupSetting.Channels[j];
                        ChannelInfo chInfo;
                        // A channel bound to a terminal takes its info, bench name and terminal
                        // name from the terminal; otherwise the row uses the device channel, the
                        // device list and a device channel label.
                        if (chSet.Terminal != null)
                        {
                            chInfo = chSet.Terminal.Channel.Channel;
                        }
                        else
                        {
                            chInfo = chSet.Channel.Channel;
                        }
                        // 是否为基准通道
                        if (listSetting.TagIndexList.Contains((Int16)j))
                        {
                            oneRow.Add(Resource.IDS_Yes);
                        }
                        else
                        {
                            oneRow.Add("");
                        }
                        // 测试点
                        oneRow.Add(chInfo.tagComment);
                        if (chSet.Terminal != null)
                        {
                            oneRow.Add(DataConvertor.GetName(sysData.benchList, (Int32)chSet.BenchID));
                            oneRow.Add(chSet.Terminal.TerminalName);
                        }
                        else
                        {
                            oneRow.Add(DataConvertor.GetName(sysData.deviceList, (Int32)chSet.DevID));
                            oneRow.Add(ChannelLabelMaker.MakeDevChannelLabel((uint)chSet.Channel.Channel.no));
                        }
                        // 名称
                        oneRow.Add(chSet.Name);
                        // 单位
                        oneRow.Add(chInfo.unit);
                        // 小数位数
                        oneRow.Add(chInfo.decimalPoint.ToString());
                        // Max, min and alarm values use the channel's decimal places; for example,
                        // decimalPoint 2 gives "F2", and 12.3 prints as 12.30.
                        String format = String.Format("F{0}", chInfo.decimalPoint);
                        oneRow.Add(chInfo.max.ToString(format));
                        oneRow.Add(chInfo.min.ToString(format));

                        // Each of the four alarm slots adds a type label and a value cell; a slot
                        // whose type is zero gets an empty value.
                        for (Int32 k = 0; k < 4; k++)
                        {
                            String alarmType = AlarmHelper.GetAlarmTypeLable((AlarmType)(Int32)chInfo.alarmTypes[k]);
                            oneRow.Add(alarmType);
                            if (chInfo.alarmTypes[k] != 0)
                            {
                                oneRow.Add(chInfo.alarmValues[k].ToString(format));
                            }
                            else
                            {
                                oneRow.Add("");
                            }
                        }


                        // The last column flags judge channels from GroupJudgeChs, using the same
                        // in-group index.
                        if (listCondSetting.TagIndexList.Contains((Int16)j))
                        {
                            oneRow.Add(Resource.IDS_Yes);
                        }
                        else
                        {
                            oneRow.Add("");
                        }
                    }
			    }
			}
		}
	}


    /// <summary>
    /// Keeps channel indices and converts them to and from the comma-separated text stored in the
    /// ExtSetting layout.
    /// </summary>
    public class GroupAmbientSetting
    {
        public List<Int16> TagIndexList { get; set; }

        public GroupAmbientSetting()
        {
            TagIndexList = new List<Int16>();
        }

        /// <summary>
        /// Joins the indices with commas and drops the trailing one; for example, [0, 2] builds
        /// "0,2," and returns "0,2". An empty list uses a lone comma as a placeholder and so
        /// returns an empty string.
        /// </summary>
        public override String ToString()
        {
            String comma = "";
            foreach (Int16 idx in TagIndexList)
            {
                comma = comma + idx.ToString() + ",";
            }
            if (comma.Length == 0)
            {
                comma = ",";
            }
            return comma.Substring(0, comma.Length - 1);
        }

        /// <summary>
        /// Replaces the list with every token that parses as Int16 and skips blanks and other text.
        /// An empty string therefore yields an empty list, and the output of ToString round-trips.
        /// </summary>
        public void Parse(String setting)
        {
            Int16 num;
            TagIndexList.Clear();
            foreach (String tag in setting.Split(new Char[] { ',' }))
            {
                if (Int16.TryParse(tag, out num))
                {
                    TagIndexList.Add(num);
                }
            }
        }
    }
}
