/*
 * Decides whether a configured display condition holds right now, reading channel state through
 * DataAccess.GetChannelData each time IsMatched is called. A condition either tests alarms, on one
 * tag with a level mask, on the used channels of one display group, or on every tag, or it
 * compares one tag's value against CompValue. SetSetting fills the settings from configuration
 * keys and keeps the defaults for absent keys, except CondType, which is always read. Setup must
 * supply the data provider and display settings before any evaluation. AlarmCond switches the
 * alarm tests between "an alarm is present" and "no alarm is present".
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Graph.Control
{
	public class GraphCondition : IGraph
	{
		/// <summary>
		/// SetSetting casts the position of a string in this array directly to CondCompTypes.
		/// </summary>
		private static string[] CompTypeStrs = { ">", ">=", "=", "<=", "<", "<>" };

		// Data
		private IDataProvider dataProvider;
		private DisplaySetting dispSetting;

		// Setting
		public CondTypeEnum CondType { get; set; }			// 条件类型
		public CondAlarmTarget AlarmTarget {set;get;}		// 报警种类 All | Grp | Tag
		/// <summary>
		/// The defaults on these properties stay in force when SetSetting finds no matching key.
		/// </summary>
		public CondAlarmLevel AlarmLevel { get; set; } = CondAlarmLevel.L1;	// 报警级别
		public CondCompTypes CompType { get; set; }			// 数值比较类型
		public double CompValue { get; set; }				// 数值比较值
		public int GroupNo { get; set; } = 1;				// 编组报警类型编号
		public bool AlarmCond { get; set; } = true;			// 报警条件: 发生 | 未发生
		public int Tag { get; set; } = 1;					// 通道报警类型 ChNo

		public GraphCondition()
		{
		}

		//
		//	当条件匹配时返回真
		//
		public bool IsMatched()
		{
			bool ret = false;

			// Any CondType other than Alarm or CompValue never matches; alarm targets other than
			// Tag and Group check every tag.
			if (this.CondType == CondTypeEnum.Alarm)
			{
				if (this.AlarmTarget == CondAlarmTarget.Tag)
				{
					ret = this.IsTagAlarmMatched();
				}
				else if (this.AlarmTarget == CondAlarmTarget.Group)
				{
					ret = this.IsGroupAlarmMatched();
				}
				else
				{
					ret = this.IsAlarmMatched();
				}
			}
			else if (this.CondType == CondTypeEnum.CompValue)
			{
				ret = this.IsValueMatched();
			}

			return ret;
		}

		public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
		{
			this.dataProvider = dataProvider;
			this.dispSetting = displaySetting;
		}

		// 设置配置文件
		public void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			this.CondType = (CondTypeEnum)ParamHelper.GetParamValue(setting, "CondType", typeof(CondTypeEnum));
			if (ParamHelper.IsParamExist(setting, "Tag"))
			{
				this.Tag = (int)ParamHelper.GetParamValue(setting, "Tag", typeof(int));
			}
			if (ParamHelper.IsParamExist(setting, "ActCompValue"))
			{
				this.CompValue = (double)ParamHelper.GetParamValue(setting, "ActCompValue", typeof(double));
			}
			if (ParamHelper.IsParamExist(setting, "ActCompExp"))
			{
				string strCompType = (string)ParamHelper.GetParamValue(setting, "ActCompExp", typeof(string));
				// A string not in CompTypeStrs gives -1, which no case in IsValueMatched handles,
				// so the comparison then never matches.
				int flagIndex = CompTypeStrs.ToList().IndexOf(strCompType);
				this.CompType = (CondCompTypes)flagIndex;
			}
			if (ParamHelper.IsParamExist(setting, "ActAlmLevel"))
			{
				// 1 | 2 | 3 | <All>
				string strAlarmLevel = (string)ParamHelper.GetParamValue(setting, "ActAlmLevel", typeof(string));
				if (strAlarmLevel == "All")
				{
					this.AlarmLevel = CondAlarmLevel.All;
				}
				else
				{
					// Numeric levels are one-based in the settings: "3" becomes 2, which
					// IsTagAlarmMatched turns into the mask 1 << 2 = 0x04. A non-numeric string
					// makes Int32.Parse throw.
					this.AlarmLevel = (CondAlarmLevel)(Int32.Parse(strAlarmLevel) - 1);
				}
			}
			// -1 | Grp1 | Grp2 | Grp3 | <All>
			if (ParamHelper.IsParamExist(setting, "GroupNo"))
			{
				this.GroupNo = (int)ParamHelper.GetParamValue(setting, "GroupNo", typeof(int));
			}
			if (ParamHelper.IsParamExist(setting, "Condition"))
			{
				this.AlarmCond = (bool)ParamHelper.GetParamValue(setting, "Condition", typeof(bool));
			}
		}

		/// <summary>
		/// Nothing is cached, so every IsMatched call reads fresh data.
		/// </summary>
		public void UpdateData(bool flush = true)
		{
		}

		//
		//	通道报警发生（包括通道超限）
		//
		protected bool IsTagAlarmMatched()
		{
			double doubleValue = 0.0;
			DataStatus status = DataStatus.Error;
			byte alarmLevel = 0;
			// Tag is the one-based channel number, the same numbering the loops below produce with
			// index + 1.
			DataAccess.GetChannelData(this.dataProvider, this.Tag, out doubleValue, out status, out alarmLevel);
			// Level n is bit n-1 of the channel's alarm byte; All takes every bit. With AlarmCond
			// false, the condition matches when none of those bits is set.
			byte mask = (this.AlarmLevel == CondAlarmLevel.All) ? (byte)AlarmHelper.MASK_Alarm : (byte)(1 << (int)this.AlarmLevel);
			bool ret = (this.AlarmCond && ((alarmLevel & mask) > 0))
			            || (!this.AlarmCond && (alarmLevel & mask) == 0);
			return ret;
		}

		//
		//	编组报警发生（包括编组内通道超限）
		//
		protected bool IsGroupAlarmMatched()
		{
			// GroupNo is one-based and must name a group marked in use; otherwise the result stays
			// false.
			bool ret = false;

			// 编组编号范围 1:3
			if (this.GroupNo >= 1 && this.GroupNo <= this.dispSetting.groups.Length
				&& this.dispSetting.groups[this.GroupNo - 1].use)
			{
				GroupSetting group = this.dispSetting.groups[this.GroupNo - 1];
				int costNo = 0;
				// Stops at the first wave that makes ret true. No level mask applies here: any
				// alarm bit counts, and with AlarmCond false a single alarm-free channel is
				// enough.
				while(costNo < group.waves.Length && !ret)
				{
					if (group.waves[costNo].use && group.waves[costNo].logicalChNo > 0)
					{
						// The wave names a logical channel number; the list index of the matching
						// tag, plus one, is the number GetChannelData takes. Waves with no
						// matching tag are skipped.
						TagInfo tag = this.dataProvider.Tags
										.Where(t => t.channelInfo.no == group.waves[costNo].logicalChNo)
										.FirstOrDefault();

						if (tag != null)
						{
							int tagNo = this.dataProvider.Tags.IndexOf(tag);
							double value = 0.0;
							DataStatus status = DataStatus.Error;
							byte alarmLevel = 0;
							DataAccess.GetChannelData(dataProvider, tagNo + 1,
										out value, out status, out alarmLevel);
							ret = (this.AlarmCond && alarmLevel > 0)
								|| (!this.AlarmCond && alarmLevel == 0);
						}
					}
					costNo ++;
				}
			}
            return ret;
		}

		//
		//	所有报警发生
		//
		protected bool IsAlarmMatched()
		{
			bool ret = false;
			// Checks tags 1..TagNum and stops at the first one that satisfies AlarmCond; with zero
			// tags the result is false.
			for (int i = 0; i < this.dataProvider.TagNum && !ret; i ++)
			{
				double value = 0.0;
				DataStatus status = DataStatus.Error;
				byte alarmLevel = 0;
				DataAccess.GetChannelData(this.dataProvider, i + 1, out value, out status, out alarmLevel);
				ret = (this.AlarmCond && alarmLevel > 0) || (!this.AlarmCond && alarmLevel == 0);
			}
			return ret;
		}

		//
		//	数值比较成立
		//
		protected bool IsValueMatched()
		{
			bool ret = false;
			double value = 0.0;
			DataStatus status = DataStatus.Error;
			byte alarmLevel = 0;
			DataAccess.GetChannelData(dataProvider, this.Tag, out value, out status, out alarmLevel);
			// A channel whose status is not Normal never matches, whatever its value.
			if (status == DataStatus.Normal)
			{
				switch (this.CompType)
				{
					case CondCompTypes.L:
						ret = value > this.CompValue;
						break;
					case CondCompTypes.LE:
						ret = value >= this.CompValue;
						break;
					case CondCompTypes.E:
						// Exact double equality: 1.0 matches only 1.0, not 0.9999999.
						ret = value == this.CompValue;
						break;
					case CondCompTypes.SE:
						ret = value <= this.CompValue;
						break;
					case CondCompTypes.S:
						ret = value < this.CompValue;
						break;
					case CondCompTypes.LS:
						ret = value != this.CompValue;
						break;
				}
			}
			return ret;
		}
	}
}
