/*
 * Extends the generic channel setting panel for temperature-rise tests, using one
 * GroupTempChannelSettingPanel per group that also carries that group's ambient and judge
 * settings. Setup stores the server data model and settings, runs the base setup, then hides
 * extended columns according to whether the product mode is "UL". ConvertDataToFrame loads group,
 * ambient and judge data into each panel before calling the base class. ConvertFrameToData reads
 * them back, then runs a chain of checks (UL rules, base conversion, total channel count) that
 * stops at the first failure and shows its error dialog. Setup must run before either conversion,
 * since both read the stored settings and data model.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Message;

namespace MelviRix.Test.Panel
{
	public class TempTestChannelSettingPanel : TestChannelSettingPanel
	{
		private TempUpTestSetting setting;
		private IServerDataModel serverDataModel;

		//判断温升试验通道总数量限制
		private static readonly int maxTotalChannel = 500;

		public TempTestChannelSettingPanel()
		{
			this.MaxChannelOrTerminalCount = 100;
		}

		public bool Setup(int groupNum, IServerDataModel serverDataModel, TempUpTestSetting setting, WorkPanelMode panelMode)
		{
			this.serverDataModel = serverDataModel;
			this.setting = setting;

			var result = this.Setup(groupNum, serverDataModel, ((CommonTestSettingBase)setting).Setting, panelMode, "");

			// UL mode hides extended columns 10 and 11, other modes hide column 7; panels of other
			// types are skipped.
			if (serverDataModel.ProductMode == "UL")
			{
				// groupPanels is walked after the base Setup, so the columns are hidden on the
				// panels that exist at that point.
				foreach (var panel in groupPanels)
				{
					if (panel is GroupTempChannelSettingPanel)
					{
						((GroupTempChannelSettingPanel)panel).HideExtendColumns(10, 11);
					}
				}
			}
			else
			{
				foreach (var panel in groupPanels)
				{
					if (panel is GroupTempChannelSettingPanel)
					{
						((GroupTempChannelSettingPanel)panel).HideExtendColumns(7);
					}
				}
			}

			return result;
		}

		protected override IChannelSettingPanel CreateChannelSettingPanel()
		{
			var panel = new GroupTempChannelSettingPanel();
			// The predict column's visibility is fixed from IsSupportPredict when the panel is
			// created.
			panel.ShowPredictColumn(this.IsSupportPredict);
			return panel;
		}

		protected override string GetDefaultChannelName(ChannelListViewItem ch, int tabNo, int chIndex, string deviceName)
		{
			string chName = "";

			// With TestPointName "DEV-CH", device "D1" and channel 5 give "D1-5"; a missing or
			// unknown setting gives the resource prefix plus the 1-based index, so chIndex 2 ends
			// in "3".
			string nameformat = ConfigurationManager.AppSettings["TestPointName"];

			if (nameformat == "DEV-CH")
			{
				chName = string.Format("{0}-{1}", deviceName, ch.ChannelNo);
			}
			else if (nameformat == "DEV-TAG")
			{
				chName = string.Format("{0}-{1}", deviceName, ch.TagNo);
			}
			else if (nameformat == "DEV-TAGCOMMENT")
			{
				chName = string.Format("{0}-{1}", deviceName, ch.TagComment);
			}
			else if (nameformat == "TAGCOMMENT")
			{
				chName = string.Format("{0}", ch.TagComment);
			}
			else
			{
				chName = Resource.IDS_TestPoint + (chIndex + 1).ToString();
			}

			return chName;
		}

		protected override void ConvertDataToFrame()
		{
			// Panel i pairs with entry i of Groups, GroupAmbients and GroupJudgeChs, so those
			// lists must be at least as long as groupPanels.
			for (int i = 0; i < groupPanels.Count; i++)
			{
				var panel = groupPanels[i] as GroupTempChannelSettingPanel;
				var group = setting.Setting.Groups[i];
				panel.AmbientSetting = setting.GroupAmbients[i];
				panel.JudgeSetting = setting.GroupJudgeChs[i];
				panel.ConvertDataToFrame(group);
			}

			base.ConvertDataToFrame();
		}

		protected override bool ConvertFrameToData()
		{
			bool success = true;
			for (int i = 0; i < groupPanels.Count; i++)
			{
				var panel = groupPanels[i] as GroupTempChannelSettingPanel;
				var group = setting.Setting.Groups[i];
				// Panel values are written into the settings before any check runs, so the
				// settings change even when validation then returns false.
				setting.GroupAmbients[i] = panel.AmbientSetting;
				setting.GroupJudgeChs[i] = panel.JudgeSetting;
				panel.ConvertFrameToData(group);
			}

			success = true;
			// Each stage runs only if the stages before it passed: UL checks first, then the base
			// conversion, then the total channel count.
			if (serverDataModel.ProductMode == "UL")
			{
				success = ULChannelCheck();
			}
			if (success == true)
			{
				success = base.ConvertFrameToData();
				if (!success)
				{
					MessageDialog.ShowError(Application.Current.MainWindow, 3064);
				}
			}

			if (success == true)
			{
				success = CheckChannelNum();
            }

			return success;
		}

		bool CheckULSampleNo(string sampleNos)
		{
			bool result = true;
			result = string.IsNullOrWhiteSpace(sampleNos) == false;
			if (result == true)
			{
				// Each comma-separated entry, or the part before its hyphen, must be 7 or 8
				// characters that parse as an int: "1234567, 12345678-2" passes and "123456"
				// fails; a blank string fails.
				string[] items = sampleNos.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string item in items)
				{
					string no = item.Trim();
					if (item.IndexOf("-") > 0)
					{
						no = item.Substring(0, item.IndexOf("-")).Trim();
					}

					int value = 0;
					result = (no.Length == 7 || no.Length == 8) && int.TryParse(no, out value);
					if (result == false)
						break;
				}
			}
			return result;
		}

		bool CheckULTcType(ObservableCollection<TestGroupSetting> groups)
		{
			bool result = true;

			foreach (TestGroupSetting group in groups)
			{
				foreach (TestChannelSetting ch in group.Channels)
				{
					// Each temperature channel needs a non-blank Ext value.
					if (ChannelHelper.IsTemperatureChannel(ch.Channel.Channel.unit) && string.IsNullOrWhiteSpace(ch.Ext))
					{
						result = false;
						break;
					}
				}

				if (result == false)
					break;
			}

			return result;
		}

		bool CheckULAmbient(ObservableCollection<GroupAmbientSetting> groupAmbients)
		{
			bool result = false;

			foreach (var ambient in groupAmbients)
			{
				// Passes when at least one group has an ambient tag; no groups, or groups that all
				// lack tags, fail.
				if (ambient.TagIndexList != null && ambient.TagIndexList.Count > 0)
				{
					result = true;
					break;
				}
			}

			return result;
		}

		bool CheckULTagNameNull(ObservableCollection<TestGroupSetting> groups)
		{
			bool result = true;

			foreach (TestGroupSetting group in groups)
			{
				foreach (TestChannelSetting ch in group.Channels)
				{
					if (string.IsNullOrWhiteSpace(ch.Name))
					{
						result = false;
						break;
					}
				}

				if (result == false)
					break;
			}

			return result;
		}

		bool CheckULTagNameDuplicate(ObservableCollection<TestGroupSetting> groups)
		{
			bool result = true;

			Dictionary<string, string> tmp = new Dictionary<string, string>();

			foreach (TestGroupSetting group in groups)
			{
				// Names are compared case-sensitively across all groups, so "T1" and "t1" count as
				// different names.
				foreach (TestChannelSetting ch in group.Channels)
				{
					if (tmp.Count == 0)
					{
						tmp.Add(ch.Name, ch.Name);
					}
					else
					{
						if (tmp.ContainsKey(ch.Name))
						{
							result = false;
							break;
						} 
						else
                        {
							tmp.Add(ch.Name, ch.Name);
                        }

					}
				}

				if (result == false)
					break;
			}

			return result;
		}

		bool CheckULTagNameValid(ObservableCollection<TestGroupSetting> groups)
		{
			bool result = true;

			foreach (TestGroupSetting group in groups)
			{
				foreach (TestChannelSetting ch in group.Channels)
				{
					long value;
					// A name that parses whole as a long, such as "123", is rejected; "T123" is
					// accepted.
					if (long.TryParse(ch.Name, out value))
					{
						result = false;
						break;
					}
				}

				if (result == false)
					break;
			}

			return result;
		}

		bool ULChannelCheck()
		{
			bool result = false;
			result = CheckULSampleNo(this.setting.Setting.SampleNo);
			if (!result)
			{
				MessageDialog.ShowError(Application.Current.MainWindow, 3063);
			}

			if (result == true)
			{
				// The blank-name check runs before the duplicate check, so a null name is rejected
				// before it could be used as a dictionary key.
				result = CheckULTagNameNull(this.setting.Setting.Groups);
				if (!result)
				{
					MessageDialog.ShowError(Application.Current.MainWindow, 3069);
				}
			}

			if (result == true)
			{
				result = CheckULTagNameValid(this.setting.Setting.Groups);
				if (!result)
				{
					MessageDialog.ShowError(Application.Current.MainWindow, 3070);
				}
			}

			if (result == true)
			{
				result = CheckULTagNameDuplicate(this.setting.Setting.Groups);
				if (!result)
				{
					MessageDialog.ShowError(Application.Current.MainWindow, 3071);
				}
			}

			if (result == true)
			{
				result = CheckULTcType(this.setting.Setting.Groups);
				if (!result)
				{
					MessageDialog.ShowError(Application.Current.MainWindow, 3065);
 				}
			}

			if (result == true)
			{
				result = CheckULAmbient(this.setting.GroupAmbients);
				if (!result)
				{
					MessageDialog.ShowError(Application.Current.MainWindow, 3068);
				}
			}
			return result;
		}

		private bool CheckChannelNum()
		{
			int channelNum = 0;
			for (int i = 0; i < this.setting.Setting.Groups.Count; i++)
			{
				var group = this.setting.Setting.Groups[i];
				channelNum += group.Channels.Count;
			}

			// Groups of 300 and 201 channels total 501, which fails and shows error 3034.
			bool success = channelNum <= maxTotalChannel;
			if (success == false)
			{
				MessageDialog.ShowError(Application.Current.MainWindow, 3034);
			}

			return success;
		}
	}
}
