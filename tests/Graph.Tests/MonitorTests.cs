using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Windows.Controls;
using Xunit;

namespace Graph.Tests
{
    // WinForms controls: run under a display (Xvfb).
    public class MonitorTests
    {
        static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);
        static readonly Color Red = Color.FromArgb(255, 0, 0);
        static readonly Color Blue = Color.FromArgb(0, 0, 255);

        static TagInfo Tag(short index, int chNo, string tagNo)
        {
            var tag = new TagInfo { index = index, tagNo = tagNo, tagComment = tagNo, dataType = (int)DataType.Float };
            tag.channelInfo = new ChannelInfo { no = chNo, tagNo = tagNo, tagComment = tagNo, unit = "V", decimalPoint = 1 };
            return tag;
        }

        // Two float channels: channel 1 around 25, channel 2 around 75 (status word, then value).
        static MemDataProvider MakeProvider(int scans)
        {
            var provider = new MemDataProvider(new List<TagInfo> { Tag(0, 1, "CH1"), Tag(1, 2, "CH2") }, 0, Start, 1.0, 10000);
            var records = new List<byte>();
            for (int i = 0; i < scans; i++)
            {
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)(25 + 10 * Math.Sin(i / 10.0))));
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)(75 + 10 * Math.Cos(i / 10.0))));
            }
            Assert.Equal(scans, provider.AppendData(0, records.ToArray()));
            return provider;
        }

        static DisplaySetting MakeSetting()
        {
            var setting = new DisplaySetting(1, 2);
            var group = setting.groups[0];
            group.use = true;
            for (int i = 0; i < 2; i++)
            {
                group.waves[i].use = true;
                group.waves[i].logicalChNo = i + 1;
                group.waves[i].scaleMin = 0;
                group.waves[i].scaleMax = 100;
                group.waves[i].yAxis.no = (short)i;
            }
            group.waves[0].color = new ColorValue(255, 255, 0, 0);
            group.waves[1].color = new ColorValue(255, 0, 0, 255);
            return setting;
        }

        // Mean Y of the pixels of a colour, and their count.
        static double MeanY(Bitmap bmp, Color color, out int count)
        {
            long sum = 0;
            count = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb())
                    {
                        sum += y;
                        count++;
                    }
            return count > 0 ? (double)sum / count : double.NaN;
        }

        [Fact]
        public void TrendMonitorPrintsBothWavesInTheirColours()
        {
            using (var monitor = new TrendMonitor())
            {
                monitor.Size = new Size(800, 400);
                monitor.Setup(MakeProvider(300), MakeSetting(), 0);
                monitor.UpdateData(false);

                using (Bitmap bmp = monitor.PrintToImage(800, 400))
                {
                    int red, blue;
                    double redY = MeanY(bmp, Red, out red);
                    double blueY = MeanY(bmp, Blue, out blue);
                    Assert.True(red > 200, "red pixels: " + red);
                    Assert.True(blue > 200, "blue pixels: " + blue);
                    // Channel 2 (about 75 of 0..100) runs above channel 1 (about 25).
                    Assert.True(blueY < redY, $"blue at {blueY}, red at {redY}");
                }
            }
        }
            [Fact]
        public void XYMonitorPlotsOneChannelAgainstTheOther()
        {
            // Channel 1 rises 0..99 while channel 2 falls 100..1: plotted against channel 1 the
            // second channel is a line falling from the top left to the bottom right.
            var provider = new MemDataProvider(new List<TagInfo> { Tag(0, 1, "CH1"), Tag(1, 2, "CH2") }, 0, Start, 1.0, 1000);
            var records = new List<byte>();
            for (int i = 0; i < 100; i++)
            {
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)i));
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)(100 - i)));
            }
            provider.AppendData(0, records.ToArray());
            var setting = MakeSetting();
            Color magenta = Color.FromArgb(200, 0, 200);
            setting.groups[0].waves[1].color = new ColorValue(255, 200, 0, 200);

            using (var monitor = new XYMonitor())
            {
                monitor.Size = new Size(600, 400);
                monitor.Setup(provider, setting, 0);
                monitor.UpdateData(false);
                using (Bitmap bmp = monitor.PrintToRangeImage(600, 400))
                {
                    var left = new List<int>();
                    var right = new List<int>();
                    for (int y = 0; y < bmp.Height; y++)
                        for (int x = 0; x < bmp.Width; x++)
                            if (bmp.GetPixel(x, y).ToArgb() == magenta.ToArgb())
                                (x < bmp.Width / 2 ? left : right).Add(y);
                    Assert.True(left.Count > 20 && right.Count > 20, $"pixels left {left.Count}, right {right.Count}");
                    Assert.True(left.Average() < right.Average(), $"left at {left.Average()}, right at {right.Average()}");
                }
            }
        }
    }
}
