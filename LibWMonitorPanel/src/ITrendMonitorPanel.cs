/*
 * Contract for a trend monitor panel. The implementer exposes settable callbacks for marks, range
 * changes, cursor changes, alarm acknowledgement, detail settings and status-page switches, plus
 * three image hooks keyed by strings for loading, saving and deleting. The methods cover setup
 * from a data provider and display setting, adding and deleting marks, alarm sound, device status
 * pages, cursor queries, scale limits, update mode and exporting trend images. Setup's historyMode
 * and monitorType default to false and 1.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Trend;
using MelviRix.WPF.Controls.Monitor;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MelviRix.Monitor
{
	public interface ITrendMonitorPanel
	{
		#region Event

		AppendMarkEventHandler AppendMarkEvent { get; set; }
		DeleteMarkEventHandler DeleteMarkEvent { get; set; }
		EventHandler MarkValueChanged { get; set; }
		MultiViewRangeChangedHandler RangeChangedEvent { get; set; }
		EventHandler AlarmAckEvent { get; set; }
		EventHandler DetailSettingEvent { get; set; }
		EventHandler ShowTrendEvent { get; set; }
		TrendCursorChangedEvent CursorChangedEvent { get; set; }
		StatusPageChangedEventHandler StatusPageChanged { get; set; }
		
		Func<string, Image> ReqImageFunc { get; set; }
		Func<string, string, bool> SaveImageFunc { get; set; }
		Action<string> DeleteImageFunc { get; set; }

		#endregion

		void Setup(IDataProvider dataProvider, DisplaySetting setting, bool showDigital, bool historyMode = false, int monitorType = 1);
		void AppendMark(DataMark mark);
		void DeleteMark(int monitorGroupNo, int groupNo, long start, long end);

		void SetAppendMarkEnable(bool enable);
		void SetDeleteMarkEnable(bool enable);
		void SetAlarmAckEnable(bool enable);

		void PlayAlarmSound();
		void StopAlarmSound();

		#region Status page

		void SetupDeviceStatus(List<DeviceInfo> deviceInfos);
		void UpdateDeviceStatus(List<DeviceStatus> statusList);

		#endregion

		void DrawAlarmAndData(WTrendControl trend, long startNo, long endNo);
		int GetVisibleTrendNum();
		void OnTrendDataUpdated(WTrendControl trend, long rangeA, long rangeB);
		void GetCursor(out long cursorA, out long cursorB);
		void UpdateStatusCursor(long cursorA, long cursorB);
		void SetMaxScale(int scale);
		void SetMinScale(int scale);
		void Start();
		void AutoLayout();
		void SetUpdateMode(UpdateMode mode);
		void SetMode(bool isRealtime);
		void UpdateData();
		/// <summary>
		/// Width and height default to 1280 by 600 pixels when omitted.
		/// </summary>
		bool SaveTrendImages(string path, int width = 1280, int height = 600);
		/// <summary>
		/// compareAB and extendMissingCursor both default to true; the two cursors come back
		/// through out parameters alongside the bool result.
		/// </summary>
		bool GetSelectedDataRange(out long cursorA, out long cursorB, int maxDataNum, bool compareAB = true, bool extendMissingCursor = true);
		int GetActiveGroupNo();
	}
}
