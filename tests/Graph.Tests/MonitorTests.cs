/*
 * Exercises the trend, XY, time-based, frequency and spectrum monitors. Each test builds
 * MemDataProvider instances from raw scan bytes, configures a DisplaySetting, then renders to
 * bitmaps and locates waves by exact colour. The helpers split the work: Tag and the provider
 * builders produce float-channel records, and MakeSetting maps waves 0 and 1 to logical channels 1
 * and 2 on a 0..100 scale in red and blue. MeanY, SpanX and Centroid reduce a bitmap to the
 * position of one colour. Most tests call Setup, then UpdateData, then a print or image call, and
 * the asserts compare where colours land rather than exact pixels, so the helper colours must
 * match the ColorValue set on each wave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Windows.Controls;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;
using Xunit;

namespace Graph.Tests
{
    // WinForms controls: run under a display (Xvfb).
    public class MonitorTests
    {
        /// <summary>
        /// A start time shared by every provider; the time-based test offsets its second provider
        /// from it.
        /// </summary>
        static readonly DateTime Start = new DateTime(2026, 1, 1, 10, 0, 0);
        /// <summary>
        /// Pure red and blue as compared through ToArgb, which includes the alpha byte; the
        /// three-argument FromArgb makes them opaque.
        /// </summary>
        static readonly Color Red = Color.FromArgb(255, 0, 0);
        static readonly Color Blue = Color.FromArgb(0, 0, 255);

        /// <summary>
        /// Tags are built as Tag(0, 1, ...) and Tag(1, 2, ...). The logicalChNo values 1 and 2 set
        /// in MakeSetting refer to these channel numbers.
        /// </summary>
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
                // Each scan is 12 bytes: CH1 status and float, then CH2 status and float. With sin
                // and cos of i / 10 the values stay within 15..35 and 65..85, inside the 0..100
                // scale.
                records.AddRange(BitConverter.GetBytes((float)(25 + 10 * Math.Sin(i / 10.0))));
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)(75 + 10 * Math.Cos(i / 10.0))));
            }
            // The return is checked against the scan count, so a short append fails here rather
            // than in a later pixel check.
            Assert.Equal(scans, provider.AppendData(0, records.ToArray()));
            return provider;
        }

        static DisplaySetting MakeSetting()
        {
            // Built with (1, 2); the code below indexes groups[0] and waves[0] and [1] directly.
            var setting = new DisplaySetting(1, 2);
            var group = setting.groups[0];
            group.use = true;
            for (int i = 0; i < 2; i++)
            {
                group.waves[i].use = true;
                group.waves[i].logicalChNo = i + 1;
                group.waves[i].scaleMin = 0;
                group.waves[i].scaleMax = 100;
                // Each wave gets its own Y axis number, 0 or 1.
                group.waves[i].yAxis.no = (short)i;
            }
            // Wave 0 is pure red and wave 1 pure blue, the colours that Red, Blue and the print
            // tests count.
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
            // Returns NaN when the colour is absent, so a later less-than comparison with it is
            // false rather than passing by default.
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

                // Prints at the control's own 800 x 400 size.
                using (Bitmap bmp = monitor.PrintToImage(800, 400))
                {
                    int red, blue;
                    double redY = MeanY(bmp, Red, out red);
                    double blueY = MeanY(bmp, Blue, out blue);
                    // Image Y grows downward, so in the comparison below the smaller mean Y
                    // belongs to the higher wave.
                    Assert.True(red > 200, "red pixels: " + red);
                    Assert.True(blue > 200, "blue pixels: " + blue);
                    // Channel 2 (about 75 of 0..100) runs above channel 1 (about 25).
                    Assert.True(blueY < redY, $"blue at {blueY}, red at {redY}");
                }
            }
        }
        // Horizontal extent of the pixels of a colour.
        static int SpanX(Bitmap bmp, Color color)
        {
            // A max still at -1 means no match, and the span is then 0; a single matching column
            // also gives 0.
            int min = int.MaxValue, max = -1;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb())
                    {
                        min = Math.Min(min, x);
                        max = Math.Max(max, x);
                    }
            return max < 0 ? 0 : max - min;
        }

        // The range between the cursors, late in the data, is stretched across the page.
        [Fact]
        public void TrendMonitorPrintsTheCursorRangeAcrossThePage()
        {
            var setting = MakeSetting();
            // Cursors at data numbers 2000 and 2299 select 300 of the 3000 scans.
            setting.groups[0].cursorA = 2000;
            setting.groups[0].cursorB = 2299;
            using (var monitor = new TrendMonitor())
            {
                monitor.Size = new Size(800, 400);
                monitor.Setup(MakeProvider(3000), setting, 0);
                monitor.UpdateData(false);

                using (Bitmap bmp = monitor.PrintToRangeImage(800, 400))
                {
                    int span = SpanX(bmp, Red);
                    // Spread over all 3000 scans, those 300 would take about 800 × 300 / 3000 = 80
                    // px. A red span over 600 of 800 px shows the print covers only the cursor
                    // range.
                    Assert.True(span > 600, "red spans " + span + " px");
                }
            }
        }

        // A cursor mark on a trend printed 100 px from the page's left edge, its Y axis on the
        // right (as SpectrumTrendMonitor.Print lays it out): the note sits centred under the arrow.
        [Fact]
        public void TrendCursorMarkNoteSitsUnderItsArrow()
        {
            // The pane starts at x 100 and is 600 wide. The 700 x 300 bitmap therefore covers it
            // up to its right edge, plus the 100 px to its left.
            var pane = new GraphPane(100, 0, 600, 300, 0, MelviRix.Platform.FillMode.Solid, PColor.Black, PColor.LightGray, null, true);
            var form = new WaveForm(pane) { Width = 600, Height = 300 };
            form.Create(HorizontalAlignType.Right);
            // The seventh colour, green (0, 200, 0), is the one the mark is found by below; none
            // of the other colours passed equals it.
            form.SetColor(PColor.White, PColor.Black, PColor.LightGray, PColor.Black, PColor.LightGray, PColor.LightGray, new PColor(0, 200, 0), PColor.LightGray);
            form.SetScrollbarSize(0);
            form.SetHistoryMode(true);
            form.Setup(MakeProvider(300));
            form.UpdateSetting(MakeSetting(), 0, false);
            // The mark sits at data number 100, and MakeMarkCursorParam is given 200, the value
            // RightPadDataNo is checked against at the end.
            form.AppendMark(new MarkData(1, 1, 100, DataMarkHelper.MakeMarkCursorParam(200, "", 0.3, false, true)), false);
            form.Arrange();
            using (var bmp = new Bitmap(700, 300))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    pane.Draw(g);
                Color green = Color.FromArgb(0, 200, 0);
                Func<int, List<int>> row = y => Enumerable.Range(0, bmp.Width).Where(x => bmp.GetPixel(x, y).ToArgb() == green.ToArgb()).ToList();
                // The arrow row is taken as the row with the most green pixels, and the note is
                // searched from 6 rows below it down to the bottom.
                int arrowY = Enumerable.Range(0, bmp.Height).OrderByDescending(y => row(y).Count).First();
                var note = Enumerable.Range(arrowY + 6, bmp.Height - arrowY - 6).SelectMany(row).ToList();
                Assert.True(note.Count > 10, "note pixels: " + note.Count);
                // Each centre is the midpoint of the leftmost and rightmost green pixel: the
                // arrow's from its own row, the note's from all rows below.
                double arrowMid = (row(arrowY).Min() + row(arrowY).Max()) / 2.0, noteMid = (note.Min() + note.Max()) / 2.0;
                Assert.True(Math.Abs(noteMid - arrowMid) < 5, $"arrow centre {arrowMid}, note centre {noteMid}");
                // The note is narrower than the span, so the mark reaches no further than cursor B.
                var marks = (MarkCursorManager)form.GetChild(typeof(TrendGraph)).GetChild(typeof(TrendScreen)).GetChild(typeof(MarkCursorManager));
                // GetChild walks from the form through TrendGraph and TrendScreen to the
                // MarkCursorManager; the explicit cast throws if a child of another type comes
                // back.
                Assert.Equal(200, marks.GetMark(0).RightPadDataNo);
            }
        }

        // Channel 1 rises 0..99 while channel 2 falls 100..1: plotted against channel 1 the
        // second channel is a line falling from the top left to the bottom right.
        static MemDataProvider RampProvider()
        {
            var provider = new MemDataProvider(new List<TagInfo> { Tag(0, 1, "CH1"), Tag(1, 2, "CH2") }, 0, Start, 1.0, 1000);
            var records = new List<byte>();
            for (int i = 0; i < 100; i++)
            {
                records.AddRange(BitConverter.GetBytes((ushort)0));
                // Scan i holds CH1 = i and CH2 = 100 - i, so scan 0 is (0, 100) and scan 99 is
                // (99, 1).
                records.AddRange(BitConverter.GetBytes((float)i));
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)(100 - i)));
            }
            provider.AppendData(0, records.ToArray());
            return provider;
        }

        /// <summary>
        /// Opaque 200, 0, 200; XYSetting gives wave 1 the same RGB so this value finds its line.
        /// </summary>
        static readonly Color Magenta = Color.FromArgb(200, 0, 200);

        static DisplaySetting XYSetting()
        {
            var setting = MakeSetting();
            setting.groups[0].waves[1].color = new ColorValue(255, 200, 0, 200);
            return setting;
        }

        [Fact]
        public void XYMonitorPlotsOneChannelAgainstTheOther()
        {
            var provider = RampProvider();
            // A last scan with channel 1 over its range (+ overflow) and channel 2 at 0: it is
            // pinned to the right edge, at the bottom.
            provider.AppendData(100, BitConverter.GetBytes((ushort)0x0600).Concat(BitConverter.GetBytes(0f))
                .Concat(BitConverter.GetBytes((ushort)0)).Concat(BitConverter.GetBytes(0f)).ToArray());
            // The extra scan at data number 100 is 12 bytes joined with Concat: CH1's status word
            // and float 0, then CH2's zero status and float 0.
            var setting = XYSetting();
            Color magenta = Magenta;

            using (var monitor = new XYMonitor())
            {
                monitor.Size = new Size(600, 400);
                monitor.Setup(provider, setting, 0);
                monitor.UpdateData(false);
                using (Bitmap bmp = monitor.PrintToRangeImage(600, 400))
                {
                    var left = new List<int>();
                    var right = new List<int>();
                    // Each magenta pixel's row goes into the left or the right list, depending on
                    // which half of the 600 px width it falls in.
                    for (int y = 0; y < bmp.Height; y++)
                        for (int x = 0; x < bmp.Width; x++)
                            if (bmp.GetPixel(x, y).ToArgb() == magenta.ToArgb())
                                (x < bmp.Width / 2 ? left : right).Add(y);
                    Assert.True(left.Count > 20 && right.Count > 20, $"pixels left {left.Count}, right {right.Count}");
                    // A line falling left to right has the smaller mean Y, that is the higher
                    // position, in its left half.
                    Assert.True(left.Average() < right.Average(), $"left at {left.Average()}, right at {right.Average()}");
                    // Nothing runs along the bottom through the middle of the plot.
                    int bottom = Enumerable.Range(100, 300).Sum(x => Enumerable.Range(320, 60).Count(y => bmp.GetPixel(x, y).ToArgb() == magenta.ToArgb()));
                    // The box checked is x 100..399 by y 320..379, the middle of the plot near its
                    // bottom. If the last scan were plotted at CH1 = 0 instead of pinned right,
                    // the segment back from (99, 1) to (0, 0) would cross it.
                    Assert.True(bottom == 0, "pixels along the bottom: " + bottom);
                }
            }
        }

        // Mean position of the pixels of a colour.
        static PointF Centroid(Bitmap bmp, Color color, out int count)
        {
            float sx = 0, sy = 0;
            count = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb())
                    {
                        sx += x;
                        sy += y;
                        count++;
                    }
            // Math.Max(1, count) leaves an empty result at (0, 0) instead of dividing by zero;
            // callers check count themselves.
            return new PointF(sx / Math.Max(1, count), sy / Math.Max(1, count));
        }

        [Fact]
        public void XYMonitorCursorSitsOnTheScanOfItsDataNumber()
        {
            var provider = RampProvider();
            // Lime is passed as SetColor's fourth colour and is the only lime in the image, so its
            // pixels are taken as the cursor mark.
            Color lime = Color.FromArgb(0, 255, 0);
            using (var monitor = new XYMonitor())
            {
                monitor.Size = new Size(600, 400);
                monitor.Setup(provider, XYSetting(), 0);
                monitor.SetColor(Color.White, Color.Black, Color.Gray, lime, Color.Gray, Color.Gray, Color.Gray, Color.Gray);
                monitor.UpdateData(false);
                var marks = new List<PointF>();
                // Scans 20 and 80 sit at (20, 80) and (80, 20). Between them CH1 rises by 60 and
                // CH2 falls by 60 of the 0..100 scale, which the check after the loop needs to
                // show as over 200 px right and over 100 px down.
                foreach (long no in new long[] { 20, 80 })
                {
                    // Cursors A and B are both set to the same data number, and GetCursor must
                    // read that number back for each.
                    monitor.UpdateCursor(no, no);
                    long a, b;
                    monitor.GetCursor(out a, out b);
                    Assert.Equal(no, a);
                    Assert.Equal(no, b);
                    using (var bmp = (Bitmap)monitor.GetImage())
                    {
                        int count;
                        marks.Add(Centroid(bmp, lime, out count));
                        Assert.True(count > 10, "cursor pixels: " + count);
                        // The mark is on the plotted line (scan 20 is x 20, y 80).
                        bool onLine = false;
                        // A 7 × 7 box around the centroid must touch a magenta pixel, which ties
                        // the mark to the plotted line and not just anywhere in the plot.
                        for (int dy = -3; dy <= 3; dy++)
                            for (int dx = -3; dx <= 3; dx++)
                                onLine |= bmp.GetPixel((int)marks.Last().X + dx, (int)marks.Last().Y + dy).ToArgb() == Magenta.ToArgb();
                        Assert.True(onLine, "mark at " + marks.Last());
                    }
                }
                // Scan 80 (x 80, y 20) plots right of and below scan 20 (x 20, y 80).
                Assert.True(marks[1].X - marks[0].X > 200 && marks[1].Y - marks[0].Y > 100, $"{marks[0]} -> {marks[1]}");
                // After HideCursor the next image must have no lime pixel at all.
                monitor.HideCursor();
                using (var bmp = (Bitmap)monitor.GetImage())
                {
                    int count;
                    Centroid(bmp, lime, out count);
                    Assert.Equal(0, count);
                }
            }
        }

        [Fact]
        public void TBTrendMonitorPrintsWavesOfTwoProvidersOnOneTimeAxis()
        {
            // Provider 1: 10:00..10:05 every second, about 25. Provider 2 starts two minutes later
            // and samples every 2 s, about 75: on the common time axis its wave begins 2/5 of the
            // way across.
            var first = new MemDataProvider(new List<TagInfo> { Tag(0, 1, "CH1") }, 0, Start, 1.0, 1000);
            // 300 scans at 1 s span 5 minutes. The second provider's 90 scans at 2 s span 180 s
            // from Start + 2 min, so both end at the same time.
            var second = new MemDataProvider(new List<TagInfo> { Tag(0, 2, "CH2") }, 0, Start.AddMinutes(2), 2.0, 1000);
            foreach (var (provider, scans, level) in new[] { (first, 300, 25), (second, 90, 75) })
            {
                var records = new List<byte>();
                for (int i = 0; i < scans; i++)
                {
                    records.AddRange(BitConverter.GetBytes((ushort)0));
                    records.AddRange(BitConverter.GetBytes((float)(level + 10 * Math.Sin(i / 10.0))));
                }
                provider.AppendData(0, records.ToArray());
            }
            var setting = MakeSetting();
            // Wave 1 is logical channel 2, which only the second provider has; its monitorGroupNo
            // is set to 2 while wave 0 keeps its default.
            setting.groups[0].waves[1].monitorGroupNo = 2;

            using (var monitor = new TBTrendMonitor())
            {
                monitor.Size = new Size(800, 400);
                // Unlike the other monitors, this one is created explicitly before Setup, and its
                // Setup takes a list of providers.
                monitor.Create();
                monitor.Setup(new List<IDataProvider> { first, second }, setting, 0);
                monitor.UpdateData(false);
                using (Bitmap bmp = monitor.PrintToImage(800, 400))
                {
                    int red, blue;
                    double redY = MeanY(bmp, Red, out red);
                    double blueY = MeanY(bmp, Blue, out blue);
                    // Blue needs only 100 pixels, since its provider holds 90 scans against red's
                    // 300.
                    Assert.True(red > 200 && blue > 100, $"red pixels {red}, blue pixels {blue}");
                    Assert.True(blueY < redY, $"blue at {blueY}, red at {redY}");
                    // First and Last throw if no column holds the colour; the count assert above
                    // catches that case first.
                    Func<Color, int> firstX = c => Enumerable.Range(0, bmp.Width).First(x => Enumerable.Range(0, bmp.Height).Any(y => bmp.GetPixel(x, y).ToArgb() == c.ToArgb()));
                    Func<Color, int> lastX = c => Enumerable.Range(0, bmp.Width).Last(x => Enumerable.Range(0, bmp.Height).Any(y => bmp.GetPixel(x, y).ToArgb() == c.ToArgb()));
                    // Blue's first column is measured as a fraction of red's full width: 120 s of
                    // 300 s gives 0.4 when red spans the whole axis.
                    double shift = (firstX(Blue) - firstX(Red)) / (double)(lastX(Red) - firstX(Red));
                    Assert.True(Math.Abs(shift - 0.4) < 0.05, $"provider 2 starts at {shift:F2} of the time axis");
                }
            }
        }

        [Fact]
        public void FreqTrendMonitorShowsTheFrequencyRangeSet()
        {
            // A spectrum of 1000 lines 10 Hz apart: 1 kHz..5 kHz are lines 100..500.
            var tag = Tag(0, 1, "SP");
            // The interval of 10.0 is the line spacing, so frequencies divide by 10 into line
            // numbers: 1000 gives 100 and 5000 gives 500.
            var provider = new MemDataProvider(new List<TagInfo> { tag }, 0, Start, 10.0, 2000);
            var records = new List<byte>();
            for (int i = 0; i < 1000; i++)
            {
                records.AddRange(BitConverter.GetBytes((ushort)0));
                // Every 50th line is at 20 and the rest are at -40.
                records.AddRange(BitConverter.GetBytes((float)(i % 50 == 0 ? 20 : -40)));
            }
            provider.AppendData(0, records.ToArray());
            using (var monitor = new FreqTrendMonitor(MelviRix.Graph.Trend.HorizontalAlignType.Left))
            {
                monitor.Size = new Size(800, 400);
                // The range is set before Setup is called.
                monitor.SetXAxisMinMax(1000, 5000);
                monitor.Setup(provider, MakeSetting(), 0);
                long a, b;
                monitor.GetViewRange(out a, out b);
                Assert.Equal(100, a);
                Assert.True(b >= 500 && b < 1000, "view ends at line " + b);
            }
        }

        [Fact]
        public void SpectrumTrendMonitorCursorReportsFrequencyAndLevel()
        {
            // Lines 10 Hz apart from 50 Hz: line 100 is 1050 Hz, and every 50th line stands at 20 dB.
            var provider = new MemDataProvider(new List<TagInfo> { Tag(0, 1, "SP") }, 0, Start, 10.0, 2000);
            var records = new List<byte>();
            for (int i = 0; i < 1000; i++)
            {
                records.AddRange(BitConverter.GetBytes((ushort)0));
                records.AddRange(BitConverter.GetBytes((float)(i % 50 == 0 ? 20 : -40)));
            }
            provider.AppendData(0, records.ToArray());
            using (var monitor = new SpectrumTrendMonitor(MelviRix.Graph.Trend.HorizontalAlignType.Left))
            {
                monitor.Size = new Size(800, 400);
                monitor.CreateWaveForm(new WSpectrumTrendDataModel { FreqStart = 50, FreqEnd = 5050 });
                monitor.ReSetup(provider, MakeSetting(), 0, 50, 5050);
                foreach (var (line, level) in new[] { (100L, 20.0), (101L, -40.0) })
                {
                    // Cursor B is passed as -1, and only cursor A's values are read back.
                    monitor.UpdateCursor(line, -1);
                    double x, y;
                    monitor.GetCursorAValue(out x, out y);
                    Assert.Equal(50 + 10 * line, x, 6);
                    // Both frequency and level are compared to 6 decimal places.
                    Assert.Equal(level, y, 6);
                }

                // The print is the spectrum as on screen (text in the fore colour, black here): its
                // frequency axis follows the unit.
                monitor.SetColor(Color.White, Color.Black, Color.Gray, Color.Yellow, Color.Cyan, Color.Gray, Color.Gray, Color.Magenta, Color.Red);
                monitor.ChangeFreqUnit(FreqUnit.Hz);
                // The Hz print stays open while the kHz print is made, so the two bitmaps can be
                // compared pixel by pixel.
                using (Bitmap hz = monitor.PrintToImage(600, 360))
                {
                    monitor.ChangeFreqUnit(FreqUnit.kHz);
                    using (Bitmap khz = monitor.PrintToImage(600, 360))
                    {
                        int differing = 0;
                        for (int y = 0; y < hz.Height; y++)
                            for (int x = 0; x < hz.Width; x++)
                                if (hz.GetPixel(x, y) != khz.GetPixel(x, y))
                                    differing++;
                        // Any single differing pixel is enough to pass; where the difference lies
                        // is not checked.
                        Assert.True(differing > 0, "the printed axis ignores the frequency unit");
                    }
                }
            }
        }
    }
}

