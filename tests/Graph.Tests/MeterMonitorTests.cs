/*
 * Renders a BarMonitor and an AnalogMonitor to bitmaps and checks their pixels. Tag, Provider and
 * Setting build two float channels with a high alarm at 50, a memory provider holding ten samples
 * of each, and one display group of two green waves scaled 0 to 100. Count and Bars read the image
 * back: red pixels per half, or the green height of each bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Windows.Controls;
using Xunit;

namespace Graph.Tests
{
    // Bar and analog meter monitors (WinForms: run under a display).
    public class MeterMonitorTests
    {
        /// <summary>
        /// chNo matches the logicalChNo 1 and 2 that Setting gives the waves, and both tag and
        /// channel are named CH plus that number.
        /// </summary>
        static TagInfo Tag(short index, int chNo)
        {
            var tag = new TagInfo { index = index, tagNo = "CH" + chNo, tagComment = "CH" + chNo, dataType = (int)DataType.Float };
            tag.channelInfo = new ChannelInfo { no = chNo, tagNo = tag.tagNo, unit = "V", decimalPoint = 1 };
            // Level 0: high alarm at 50.
            tag.channelInfo.alarmTypes[0] = (short)AlarmType.High;
            tag.channelInfo.alarmValues[0] = 50;
            return tag;
        }

        // Channel 1 at 25; channel 2 at 75, over its limit, so its samples carry the level-0 alarm bit
        // (bit 0 of the status word) as the engine marks them.
        static MemDataProvider Provider()
        {
            var provider = new MemDataProvider(new List<TagInfo> { Tag(0, 1), Tag(1, 2) }, 0, DateTime.Now, 1.0, 100);
            var records = new List<byte>();
            for (int i = 0; i < 10; i++)
            {
                // Each record is a status word then a float value for each tag in tag order, 12
                // bytes for two tags; ten records give ten samples, which AppendData reports.
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes(25f));
                records.AddRange(BitConverter.GetBytes((ushort)1));
                records.AddRange(BitConverter.GetBytes(75f));
            }
            Assert.Equal(10, provider.AppendData(0, records.ToArray()));
            return provider;
        }

        static DisplaySetting Setting()
        {
            var setting = new DisplaySetting(1, 2);
            setting.groups[0].use = true;
            for (int i = 0; i < 2; i++)
            {
                var wave = setting.groups[0].waves[i];
                wave.use = true;
                wave.logicalChNo = i + 1;
                wave.scaleMin = 0;
                wave.scaleMax = 100;
                // Opaque green 0,160,0, the exact colour Bars looks for.
                wave.color = new ColorValue(255, 0, 160, 0);
            }
            return setting;
        }

        // Pixels of the left and right half whose colour passes the test.
        static int[] Count(Bitmap bmp, Func<Color, bool> match)
        {
            // Columns below Width / 2 count as left: for a 400-pixel image, x 0 to 199 go to n[0].
            var n = new int[2];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (match(bmp.GetPixel(x, y)))
                        n[x < bmp.Width / 2 ? 0 : 1]++;
            return n;
        }

        static bool IsRed(Color c) { return c.R > 150 && c.G < 60 && c.B < 60; }

        // Bar heights in the image, left to right: the green pixels of each run of green columns, at its middle.
        static List<int> Bars(BarMonitor monitor)
        {
            var bars = new List<int>();
            using (Bitmap bmp = monitor.PrintToImage(400, 300))
            {
                int runStart = -1;
                // x runs one past the last column, where no pixel is read and green stays false,
                // so a bar touching the right edge still closes its run.
                for (int x = 0; x <= bmp.Width; x++)
                {
                    bool green = false;
                    for (int y = 0; x < bmp.Width && y < bmp.Height && !green; y++)
                        green = bmp.GetPixel(x, y).ToArgb() == Color.FromArgb(0, 160, 0).ToArgb();
                    if (green && runStart < 0)
                        runStart = x;
                    if (!green && runStart >= 0)
                    {
                        // Example: green columns 100 to 119 end at x = 120, so mid is 110; height
                        // counts every green pixel in that column, contiguous or not.
                        int mid = (runStart + x) / 2, height = 0;
                        for (int y = 0; y < bmp.Height; y++)
                            if (bmp.GetPixel(mid, y).ToArgb() == Color.FromArgb(0, 160, 0).ToArgb())
                                height++;
                        bars.Add(height);
                        runStart = -1;
                    }
                }
            }
            return bars;
        }

        [Fact]
        public void BarMonitorDrawsEachValueAsABarAndLimitModeDropsThoseOutsideTheXScale()
        {
            using (var monitor = new BarMonitor())
            {
                monitor.Size = new Size(400, 300);
                // As WBarControl.UpdateData sets it up: wave 0 the X axis (0 to Count + 1), wave 1 the values' scale.
                DisplaySetting setting = Setting();
                // Three values give an X axis of 0 to 4.
                setting.groups[0].waves[0].scaleMax = 4;
                var values = new List<List<float>> { new List<float> { 10, 80, 40 } };
                monitor.Setup("x", new List<string> { "" }, values, setting, 0);
                List<int> bars = Bars(monitor);
                Assert.Equal(3, bars.Count);
                // Heights follow the values 10, 80 and 40: the second tallest, the first shortest
                // but above zero.
                Assert.True(bars[1] > bars[2] && bars[2] > bars[0] && bars[0] > 0, string.Join(",", bars));

                // With the X scale cut to 2.5, limit mode leaves two bars, the third value falling
                // outside it.
                setting.groups[0].waves[0].scaleMax = 2.5;
                monitor.SetLimitMode(true);
                monitor.UpdateData(values);
                Assert.Equal(2, Bars(monitor).Count);
            }
        }

        [Fact]
        public void AnalogMonitorShowsTheDialOfTheChannelInAlarmInTheAlarmColour()
        {
            using (var monitor = new AnalogMonitor())
            {
                monitor.Size = new Size(400, 200);
                monitor.Setup(Provider(), Setting(), 0);
                monitor.UpdateData(false);
                using (var bmp = (Bitmap)monitor.GetImage())
                {
                    // Channel 1 reads 25 and channel 2 reads 75 against the limit of 50; the test
                    // expects channel 2's dial in the right half.
                    int[] red = Count(bmp, IsRed);
                    // The needle is red on both dials; the alarm background only on channel 2's.
                    Assert.True(red[1] > 5 * red[0] && red[1] > 1000, $"red {red[0]} / {red[1]}");
                }
            }
        }
    }
}
