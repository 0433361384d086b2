using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using MelviRix.Data.Core;
using MelviRix.Monitor;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// One printed page: a display group of one monitor group over a range of data numbers.
    /// </summary>
    public class PrintPage
    {
        public SMonitorGroupInfo Info;
        public int GroupNo;
        public long StartNo;
        public long EndNo;
        public int PageIndex;
        public int PageNum;
        public string FileName;
        public string DeviceSerialNo;
    }

    /// <summary>
    /// Splits a print of WMultiIntervalMonitorPanel into pages: for each display group the print setting selects
    /// and each monitor group showing it, the data range it selects, on one page or, for a multi-page print, on as
    /// many pages as the trend needs at the setting's grid time (the trend itself says where each page ends).
    /// </summary>
    public class PrintPageManager
    {
        private readonly List<PrintPage> pages = new List<PrintPage>();
        private int next;
        private PrintPage current;

        public void PreparePrintPages(PageSettings pageSettings, PrintSetting printSetting, Graphics gr,
            List<WSingleIntervalMonitorPanel> monitors, List<SMonitorGroupInfo> monitorGroups, int groupNo)
        {
            pages.Clear();
            next = 0;
            float xRatio = gr.DpiX / 100;
            float yRatio = gr.DpiY / 100;
            Margins m = pageSettings.Margins;
            int paperWidth = pageSettings.Landscape ? pageSettings.PaperSize.Height : pageSettings.PaperSize.Width;
            int paperHeight = pageSettings.Landscape ? pageSettings.PaperSize.Width : pageSettings.PaperSize.Height;

            int groupNum = monitorGroups.Count > 0 ? monitorGroups[0].DisplaySetting.groups.Length : 0;
            for (int g = 0; g < groupNum; g++)
            {
                bool selected = printSetting.GroupType == PrintGroupType.AllGroup
                    || (printSetting.GroupType == PrintGroupType.CurrentGroup && g == groupNo)
                    || (printSetting.GroupType == PrintGroupType.SelectedGroup && ((printSetting.GroupMask >> g) & 1) != 0);
                for (int i = 0; selected && i < monitorGroups.Count; i++)
                {
                    SMonitorGroupInfo info = monitorGroups[i];
                    WSingleIntervalMonitorPanel monitor = i < monitors.Count ? monitors[i] : null;
                    if (monitor == null || !DisplaySettingHelper.CheckGroupChannels(info.DataProvider, info.DisplaySetting, g))
                        continue;
                    long start, end;
                    GetRange(printSetting, info.DataProvider, monitor, out start, out end);
                    while (start <= end)
                    {
                        long pageEnd = end;
                        if (printSetting.PageType == PrintPageType.MultiPage)
                            monitor.Print(gr, xRatio, yRatio, m.Left, m.Top, paperWidth - m.Right - m.Left, paperHeight - m.Bottom - m.Top,
                                start, end, printSetting.GridTime, out pageEnd, false);
                        pages.Add(new PrintPage { Info = info, GroupNo = g, StartNo = start, EndNo = pageEnd });
                        if (pageEnd < start)
                            break;
                        start = pageEnd + 1;
                    }
                }
            }
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].PageIndex = i;
                pages[i].PageNum = pages.Count;
            }
        }

        /// <summary>
        /// All data, the data between the monitor's cursors (all data while they are unset), or the setting's time range.
        /// </summary>
        private static void GetRange(PrintSetting printSetting, IDataProvider provider, WSingleIntervalMonitorPanel monitor, out long start, out long end)
        {
            start = provider.OriginNo;
            end = provider.NextNo - 1;
            if (printSetting.RangeType == PrintRangeType.CursorData)
            {
                long a, b;
                monitor.GetCursor(out a, out b);
                if (a >= 0 && b >= 0)
                {
                    start = Math.Max(start, Math.Min(a, b));
                    end = Math.Min(end, Math.Max(a, b));
                }
            }
            else if (printSetting.RangeType == PrintRangeType.RangeData)
            {
                if (printSetting.Start > DateTime.MinValue)
                    start = Math.Max(start, provider.GetDataNo(printSetting.Start));
                if (printSetting.End < DateTime.MaxValue)
                    end = Math.Min(end, provider.GetDataNo(printSetting.End));
            }
        }

        /// <summary>
        /// File name of each monitor group (in the order of the monitor groups) and the device's serial number.
        /// </summary>
        public void SetPrintData(List<string> fileNames, string deviceSerialNo)
        {
            foreach (PrintPage page in pages)
            {
                int index = page.Info.MonitorGroupNo - 1;
                page.FileName = fileNames != null && index >= 0 && index < fileNames.Count ? fileNames[index] : string.Empty;
                page.DeviceSerialNo = deviceSerialNo;
            }
        }

        public PrintPage GetNextPage()
        {
            current = next < pages.Count ? pages[next++] : null;
            return current;
        }

        public bool HasMorePage()
        {
            return next < pages.Count;
        }

        /// <summary>
        /// Times of the first and last sample of the page last taken.
        /// </summary>
        public void GetPrintTimeRange(out DateTime start, out DateTime end)
        {
            start = end = DateTime.MinValue;
            if (current == null)
                return;
            current.Info.DataProvider.GetTime(current.StartNo, out start);
            current.Info.DataProvider.GetTime(current.EndNo, out end);
        }
    }
}
