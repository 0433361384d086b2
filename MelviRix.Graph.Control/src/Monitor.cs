using System;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Monitor
{
    /// <summary>
    /// Alarm lamp of one alarm level of a channel: lit (red) while the channel's latest sample
    /// carries an alarm of that level (bit 'no' of the alarm byte).
    /// </summary>
    public class Signal : GraphObj
    {
        private IChannel channel;
        private readonly int no;

        public Signal(GraphObj parent, int x, int y, int width, int height, IChannel channel, int no)
            : base(parent, x, y, width, height)
        {
            this.channel = channel;
            this.no = no;
        }

        public void SetChannel(IChannel channel)
        {
            this.channel = channel;
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            bool on = false;
            if (channel != null && channel.GetNextNo() > channel.GetOriginNo())
            {
                double data;
                DataStatus status;
                byte alarm;
                channel.GetData(out data, out status, out alarm);
                on = ((alarm >> no) & 1) != 0;
            }
            DrawIF.FillEllipse(dc, rect, on ? PColor.Red : PColor.DarkGray);
            DrawIF.DrawEllipse(dc, rect, PColor.Black, 1);
        }
    }

    /// <summary>
    /// Title of a channel: a box of the wave colour and the channel's name as the label mode gives it.
    /// </summary>
    public class Title : GraphObj
    {
        private IChannel channel;
        public PColor WaveColor;
        public LabelMode LabelMode = LabelMode.TagIndex;

        public Title(GraphObj parent, int x, int y, int width, int height, IChannel channel, PColor waveColor, PColor backColor)
            : base(parent, x, y, width, height)
        {
            this.channel = channel;
            WaveColor = waveColor;
            BackColor = backColor;
        }

        public void SetChannel(IChannel channel)
        {
            this.channel = channel;
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            DrawIF.FillRectangle(dc, BackColor, rect);
            int box = Math.Max(2, rect.Height / 2);
            DrawIF.FillRectangle(dc, WaveColor, new Rectangle(rect.Left + 2, rect.Top + (rect.Height - box) / 2, box, box));
            TagInfo tag = channel != null ? channel.GetTagInfo() : null;
            if (tag != null)
            {
                Rectangle text = new Rectangle(rect.Left + box + 6, rect.Top, Math.Max(1, rect.Width - box - 8), rect.Height);
                DrawIF.DrawSuitableText(dc, text, TagInfoUtility.GetTagDisplayTitle(tag, LabelMode), ForeColor, Alignment.LEFT);
            }
        }
    }

    /// <summary>
    /// Analog meter: a 180 degree scale from min (left) to max (right) with a needle at the
    /// channel's latest value.
    /// </summary>
    public class AnalogMeterEx : GraphObj
    {
        private IChannel channel;
        private double min = 0;
        private double max = 100;
        private int deciPos = 1;
        private DigitFormat format = DigitFormat.Float;

        public AnalogMeterEx(GraphObj parent, int x, int y, int width, int height, IChannel channel)
            : base(parent, x, y, width, height)
        {
            this.channel = channel;
        }

        public void SetChannel(IChannel channel)
        {
            this.channel = channel;
        }

        public void SetFormat(DigitFormat format)
        {
            this.format = format;
        }

        public void SetMinMax(double min, double max)
        {
            this.min = min;
            this.max = max;
        }

        public void SetDeciPos(int deciPos)
        {
            this.deciPos = deciPos;
        }

        public override void DrawPrivate(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            int r = Math.Min(rect.Width / 2, rect.Height) - 2;
            if (r <= 2)
                return;
            Point c = new Point(rect.Left + rect.Width / 2, rect.Top + 2 + r);
            Rectangle circle = new Rectangle(c.X - r, c.Y - r, 2 * r, 2 * r);
            DrawIF.DrawArc(dc, circle, 180, 180, ForeColor, 2);
            string fmt = format == DigitFormat.Exponent ? "E" + deciPos : "F" + deciPos;
            DrawIF.DrawText(dc, rect.Left, c.Y - FontSize, FontSize, min.ToString(fmt), ForeColor, Alignment.LEFT);
            DrawIF.DrawText(dc, rect.Right, c.Y - FontSize, FontSize, max.ToString(fmt), ForeColor, Alignment.RIGHT);
            if (channel == null || channel.GetNextNo() <= channel.GetOriginNo() || max == min)
                return;
            double data;
            DataStatus status;
            byte alarm;
            channel.GetData(out data, out status, out alarm);
            if (status != DataStatus.Normal)
                return;
            double ratio = Math.Max(0, Math.Min(1, (data - min) / (max - min)));
            double angle = Math.PI * (1 - ratio);
            Point tip = new Point(c.X + (int)Math.Round(Math.Cos(angle) * (r - 4)), c.Y - (int)Math.Round(Math.Sin(angle) * (r - 4)));
            DrawIF.DrawLine(dc, c, tip, PColor.Red, 2);
        }
    }
}
