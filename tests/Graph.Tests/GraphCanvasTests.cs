/*
 * Renders display packages through GraphCanvas and checks the resulting pixels. Each test writes a
 * one-entry package to a temp file: WriteScd wraps a tab-separated part list in a single
 * WriteBlock entry. Float scans come from a MemDataProvider. The canvas then runs LoadSettingFile,
 * Setup and Arrange, plus UpdateData where values matter, before Render draws onto a bitmap sized
 * to the board. The pixel coordinates in the asserts come from the part geometry written in the
 * lines, so moving a part in the text means moving the checks too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Control;
using MelviRix.Platform;
using Xunit;

namespace Graph.Tests
{
    public class GraphCanvasTests
    {
        // One block of a display package: the 30-byte header (a ZIP local file header of a stored
        // entry), the name, the content.
        static void WriteBlock(BinaryWriter w, string name, byte[] content)
        {
            // The name is UTF-8, and its byte count, not its character count, goes into the
            // header.
            byte[] key = Encoding.UTF8.GetBytes(name);
            w.Write((ushort)0x4B50);
            w.Write(0x00140403u);
            w.Write(0u);
            w.Write(0u);
            w.Write(0u);
            // The content length is written twice, once into each size field. With the ushort and
            // seven uints the header comes to 2 + 7 × 4 = 30 bytes.
            w.Write((uint)content.Length);
            w.Write((uint)content.Length);
            w.Write((uint)key.Length);
            w.Write(key);
            w.Write(content);
        }

        // A board of 300 x 200 filled green, with a Digital part showing tag 1 (the first channel).
        static string MakeScd()
        {
            // Each line is a key followed by tab-separated values, and blank lines separate the
            // parts between EditorBegin and EditorEnd. The Digital part covers x 20..259 and y
            // 20..179 (20 + 240, 20 + 160); these are the bounds the first test uses to split its
            // pixel count.
            string[] lines =
            {
                "EditorBegin",
                "PartsType\tBoard", "DisplayNo\t1", "ScreenName\tMain", "Width\t300", "Height\t200",
                "BgColor\tSelectColor", "BgColorDef\t0\t128\t0", "BasePict\tOff", "BasePictName\t", "ImageConfig\tStretch",
                "",
                "PartsType\tDigital", "ID\t1", "X\t20", "Y\t20", "Width\t240", "Height\t160", "Tag\t1", "Format\tF",
                "TagColor\t255\t0\t0", "ValDispFmt\tNormal", "DecimalPlace\t1", "ScaleUpper\t100", "ScaleLower\t0",
                "ActAttribute\tNone", "CondBegin", "CondType\tCompValue", "CondEnd",
                "",
                "EditorEnd",
            };
            return WriteScd(lines);
        }

        static string WriteScd(string[] lines)
        {
            // A fresh GUID name keeps tests from sharing a file, and the callers delete it in
            // finally.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".scd");
            using (var w = new BinaryWriter(File.Create(path)))
                WriteBlock(w, "DisplayConf.SCD", Encoding.UTF8.GetBytes(string.Join("\r\n", lines)));
            return path;
        }

        /// <summary>
        /// One channel's record is the 2-byte status word followed by the 4-byte float, 6 bytes in
        /// all, in BitConverter's machine byte order.
        /// </summary>
        static byte[] Scan(float value, ushort status = 0)
        {
            var scan = new List<byte>();
            scan.AddRange(BitConverter.GetBytes(status));
            scan.AddRange(BitConverter.GetBytes(value));
            return scan.ToArray();
        }

        static Bitmap Render(GraphCanvas canvas)
        {
            // The bitmap matches the 300 x 200 canvas and board, so the part coordinates can be
            // used directly as pixel positions.
            var bmp = new Bitmap(300, 200);
            using (Graphics g = Graphics.FromImage(bmp))
                canvas.Draw(g);
            return bmp;
        }

        [Fact]
        public void CanvasLoadsDisplayFileAndShowsTheLiveValue()
        {
            var tag = new TagInfo { index = 0, tagNo = "CH1", tagComment = "CH1", dataType = (int)DataType.Float };
            tag.channelInfo = new ChannelInfo { no = 1, tagNo = "CH1", tagComment = "CH1", unit = "V", decimalPoint = 1 };
            var provider = new MemDataProvider(new List<TagInfo> { tag }, 0, DateTime.Now, 1.0, 100);
            provider.AppendData(0, Scan(12.5f));

            string path = MakeScd();
            try
            {
                var canvas = new GraphCanvas(0, 0, 300, 200, 0, MelviRix.Platform.FillMode.Fill, PColor.Black, PColor.White, null, true);
                // The true return here is the only direct check that the package parsed; every
                // pixel assert below depends on it.
                Assert.True(canvas.LoadSettingFile(path));
                canvas.Setup(provider, new DisplaySetting(1, 1));
                canvas.Arrange();
                // Pulls the scan at data number 0 (12.5) into the parts before the first render.
                canvas.UpdateData(false);

                Bitmap first = Render(canvas);
                // The board's fill shows outside the part.
                Assert.Equal(Color.FromArgb(0, 128, 0).ToArgb(), first.GetPixel(5, 190).ToArgb());

                // The second scan, at data number 1, holds 87.5, so the next UpdateData has a new
                // latest value to show.
                provider.AppendData(1, Scan(87.5f));
                canvas.UpdateData(false);
                Bitmap second = Render(canvas);

                // A new value redraws the digital part, and only it.
                int changedInside = 0, changedOutside = 0;
                // Full-bitmap compare: each differing pixel counts as inside when it lies in the
                // part's 240 x 160 rectangle, and as outside otherwise.
                for (int y = 0; y < 200; y++)
                    for (int x = 0; x < 300; x++)
                        if (first.GetPixel(x, y) != second.GetPixel(x, y))
                        {
                            if (x >= 20 && x < 260 && y >= 20 && y < 180) changedInside++;
                            else changedOutside++;
                        }
                // Requiring more than 20 changed pixels inside means the digits really changed
                // from 12.5 to 87.5, not just a stray pixel or two.
                Assert.True(changedInside > 20, "changed pixels in the part: " + changedInside);
                Assert.Equal(0, changedOutside);
            }
            finally
            {
                File.Delete(path);
            }
        }

        // An arc with an extended action block: arcs have no ext action type of their own. Beside
        // it a filled ellipse shown while tag 1 is in level-1 alarm, and a line 5 wide.
        [Fact]
        public void ArcWithAnExtendedActionIsSetUpAndDrawn()
        {
            // The board fill is white. The arc's LineColorDef is 0 0 255 and the line's is 0 160
            // 0. The blue and green counts below look for these exact RGB values, and the ellipse
            // fill is checked as pure red.
            string[] lines =
            {
                "EditorBegin",
                "PartsType\tBoard", "DisplayNo\t1", "ScreenName\tMain", "Width\t300", "Height\t200",
                "BgColor\tSelectColor", "BgColorDef\t255\t255\t255", "BasePict\tOff", "BasePictName\t", "ImageConfig\tStretch",
                "",
                "PartsType\tArc", "ID\t1", "X\t20", "Y\t20", "Width\t160", "Height\t160", "Text\t", "FontType\tArial",
                "FontSize\t12", "FontColor\t0\t0\t0", "Arrangement\tCenter", "LineWidth\t3", "LineColor\tSelectColor",
                "LineColorDef\t0\t0\t255", "LineType\tNormal", "Fill\tNone", "FillColor\t255\t255\t255", "TransLevel\t0",
                "BeginAngle\t0", "EndAngle\t180",
                "ActAttribute\tNone", "CondBegin", "CondType\tCompValue", "CondEnd",
                "ExtActBegin", "CondBegin", "CondType\tCompValue", "CondEnd", "ExtActEnd",
                "",
                "PartsType\tEllipse", "ID\t2", "X\t190", "Y\t20", "Width\t100", "Height\t60", "Text\t", "FontType\tArial",
                "FontSize\t12", "FontColor\t0\t0\t0", "Arrangement\tCenter", "LineWidth\t1", "LineColor\tNone",
                "LineColorDef\t0\t0\t0", "LineType\tNormal", "Fill\tSelectColor", "FillColor\t255\t0\t0", "TransLevel\t0",
                "ActAttribute\tVisible", "ActOnValue\tOn", "CondBegin", "CondType\tAlarm", "Tag\t1", "ActAlmLevel\t1", "CondEnd",
                "",
                "PartsType\tLine", "ID\t3", "LineType\tNormal", "LineWidth\t5", "LineArrow\tDisable", "StartX\t190",
                "StartY\t150", "EndX\t290", "EndY\t150", "LineColorDef\t0\t160\t0",
                "ActAttribute\tNone", "CondBegin", "CondType\tCompValue", "CondEnd",
                "",
                "EditorEnd",
            };
            var tag = new TagInfo { index = 0, tagNo = "CH1", tagComment = "CH1", dataType = (int)DataType.Float };
            tag.channelInfo = new ChannelInfo { no = 1, tagNo = "CH1", tagComment = "CH1", unit = "V", decimalPoint = 1 };
            var provider = new MemDataProvider(new List<TagInfo> { tag }, 0, DateTime.Now, 1.0, 100);
            // The first scan carries a non-zero status word. The ellipse is conditioned on tag 1's
            // alarm, and the red check at (240, 50) expects it to be drawn.
            provider.AppendData(0, Scan(10f, 0x0001));

            string path = WriteScd(lines);
            try
            {
                var canvas = new GraphCanvas(0, 0, 300, 200, 0, MelviRix.Platform.FillMode.Fill, PColor.Black, PColor.White, null, true);
                Assert.True(canvas.LoadSettingFile(path));
                canvas.Setup(provider, new DisplaySetting(1, 1));
                canvas.Arrange();
                // Here the render follows Arrange directly, with no UpdateData call.
                Bitmap bmp = Render(canvas);
                int blue = 0;
                for (int y = 0; y < 200; y++)
                    for (int x = 0; x < 300; x++)
                        if (bmp.GetPixel(x, y).ToArgb() == Color.FromArgb(0, 0, 255).ToArgb())
                            blue++;
                // Pure blue can only come from the arc outline (LineWidth 3, 0 to 180 degrees), so
                // more than 50 such pixels shows the arc was set up and drawn despite its extended
                // action block.
                Assert.True(blue > 50, "arc pixels: " + blue);
                // (240, 50) is the ellipse's centre: 190 + 100 / 2 and 20 + 60 / 2.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bmp.GetPixel(240, 50).ToArgb());
                int green = 0;
                for (int y = 140; y < 160; y++)
                    if (bmp.GetPixel(240, y).ToArgb() == Color.FromArgb(0, 160, 0).ToArgb())
                        green++;
                Assert.True(green >= 5, "line width: " + green);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
