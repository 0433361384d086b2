/*
 * Draws one channel panel of the main screen: four Signal LEDs stacked in a left column, a Title
 * across the top and a DigitalBar filling the rest, all over an animated gradient background. The
 * constructor builds the children and hands them the channel, SetChannel pushes a new channel to
 * all six children, and the other setters forward formatting to the title or the bar.
 * ArrangePrivate sizes every child from the group's own Rect. DrawPrivate reads the channel's
 * event code and hold flag to pick one frame from two static bitmap sets, which are built on the
 * first draw and then shared by every instance.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using Scale = MelviRix.Graph.Core.UI.EllipseGrad;
using MelviRix.Graph.Monitor;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using System.Drawing;

namespace MelviRix.Graph.Control
{
	//
	//	主画面一个通道
	//
	//		LED 4 个、数据条、标题
	//
	public class DigitalMeterSetEx : GraphGroup
	{
		/// <summary>
		/// Also used as the outer border and as the fixed part of the gap between stacked LEDs in
		/// ArrangePrivate.
		/// </summary>
		const int margin = 3;							// LED图标 和 实时监控数值 之间的间隔

		/// <summary>
		/// Bottom and top colours of the normal gradient frames; the alarm pair below builds the
		/// alarm set, and both pairs go to CreateAnimationBmp.
		/// </summary>
		private readonly PColor normalDownColor =
									new PColor(0x62, 0xC4, 0x00);
		private readonly PColor normalTopColor =
									new PColor(0x0F, 0x39, 0x00);
		private readonly PColor alarmDownColor = PColor.Red;
		private readonly PColor alarmTopColor =
									new PColor(0x40, 0x00, 0x00);

		/// <summary>
		/// bmpWidth and bmpHeight give the source rectangle copied in DrawBackgound, and flashNum
		/// sets both the number of frames per set and the length of the hold animation cycle.
		/// </summary>
		SKMeterSet skin = new SKMeterSet()
		{
			gradRadiusScale = new Scale()
			{
				hScale = 1.6f,
				vScale = 0.8f,
			},
			centerOffsetScale = new Scale()
			{
				hScale = 1.1f,
				vScale = 0.0f,
			},
			offsetScale = new Scale()
			{
				hScale = 0.1f,
				vScale = 0.0f,
			},
			background = new PColor(DigitalColor.Back.R,
									DigitalColor.Back.G,
									DigitalColor.Back.B),
			offset = new PColor(DigitalColor.Offset.R,
								DigitalColor.Offset.G,
								DigitalColor.Offset.B),
			borderLine = new PColor(DigitalColor.BorderLine.R,
									DigitalColor.BorderLine.G,
									DigitalColor.BorderLine.B),
			bmpHeight = 200,
			bmpWidth = 200,
			flashNum = 10,
		};

		/// <summary>
		/// Static, so the first instance to draw builds the frames and every later instance reuses
		/// them, whatever its own size.
		/// </summary>
		static PBitmap[] alarmFlashBitmaps;
		static PBitmap[] normalFlashBitmaps;

		private Signal[] signal = new Signal[signalNum];
		private Title title;
		protected MelviRix.Data.Core.IChannel channel;

		const int signalNum = 4;
		/// <summary>
		/// Divisor on the pane's flashCounter, so the hold animation advances one frame every two
		/// counter ticks.
		/// </summary>
		const int meterSetUpdateFreq = 2;
		const double defaultMeterSetRatio = 0.8;
		const double titleHeightRatio = 0.2;

		/// <summary>
		/// When false, ArrangePrivate gives the LEDs zero size, and the title and bar then start
		/// 2*margin from the left edge.
		/// </summary>
		private bool showAlarm = true;
		private DigitalBar digital;

		public DigitalMeterSetEx(GraphObj parent = null,
								int x = 0, int y = 0,
								int width = 0, int height = 0,
								MelviRix.Data.Core.IChannel channel = null)
							: base(parent, x, y, width, height)
		{
			// Stored before CreateGraphObj so the children are created with this channel.
			this.channel = channel;

			this.BackColor = this.skin.background;

			this.CreateGraphObj();
		}

		public void SetChannel(MelviRix.Data.Core.IChannel channel)
		{
			this.channel = channel;
			this.SetChannel();
		}

		public void SetTitelWaveColor(PColor color)
		{
			// title and digital exist from the constructor on, so these forwarding setters can be
			// called before the first arrange or draw.
			this.title.WaveColor = color;
		}

		public void SetDigitalFormat(DigitFormat format)
		{
			this.digital.SetFormat(format);
		}

		public void SetDigitalMinMax(double min, double max)
		{
			this.digital.SetMinMax(min, max);
		}

		public void SetDigitalDeciPos(int deciPos)
		{
			this.digital.SetDeciPos(deciPos);
		}

		public void SetLabelMode(LabelMode mode)
		{
			this.title.LabelMode = mode;
		}

		public void SetAlarmVisible(bool visible)
		{
			// Takes effect at the next ArrangePrivate; the draw path does not read it.
			this.showAlarm = visible;
		}

		public void SetDimensionAutoConvert(bool autoConvert)
		{
			this.digital.SetDimensionAutoConvert(autoConvert);
		}

		public override void DrawPrivate(object dc)
		{
			// Frames are built lazily because CreateAnimationBmp needs the drawing context.
			if (alarmFlashBitmaps == null
						|| normalFlashBitmaps == null)
			{
				this.CreateFlashBitmaps(dc);
			}

			Rectangle abs = new Rectangle();

			// 得到绘制区
			this.GetLocation(out abs);

			// Defaults used when no channel is set: no alarm and no hold, so the middle normal
			// frame is drawn.
			byte bEventCode = 0;
			DataStatus status = DataStatus.Normal;
			double val = 0;
			bool bAlarmOn = false;
			bool bHold = false;

			if (this.channel != null)
			{
				this.channel.GetData (out val, out status, out bEventCode);
				// Any non-zero event code selects the alarm frame set.
				bAlarmOn = bEventCode > 0;
				bHold = this.channel.GetAlarmHold();
			}

			// 清除绘制区
			if (dc != null)
			{
				this.Erase(dc);
			}

			this.DrawBackgound(dc, abs, bHold, bAlarmOn);
		}

		public override void ArrangePrivate()
		{
			double fWhRatio = this.GetWHRatio();
			int    iSetSize,
				   titleHeight;
			int	   alarmBmpWidth = 0;

			// Caps the size used for the LEDs at Height × 0.8. Example: a 100×200 rect gives 100,
			// since 100 is not more than 160; a 300×200 rect gives 160.
			if (this.Rect.Width > fWhRatio * this.Rect.Height)
			{
				iSetSize = (int)(this.Rect.Height * fWhRatio);
			}
			else
			{
				iSetSize = this.Rect.Width;
			}

			titleHeight = (int)(this.Rect.Height * titleHeightRatio);

			if (this.showAlarm)
			{
				// The four LEDs share that size minus five margins. Example: 100 gives (100 - 15)
				// / 4 = 21.
				alarmBmpWidth = (iSetSize - 5*margin) / 4;
			}

			for (int i = 0; i < signalNum; i++)
			{
				int x = margin;
				// Spreads the LEDs over the full height: the leftover height is split into four
				// gaps, half a gap sits above the first LED, and each LED starts one LED, one
				// margin and one gap below the previous. Example: height 200, LED 21: gap (200 -
				// 15 - 84) / 4 = 25, so y = 12 + 49*i + 3, giving 15, 64, 113 and 162.
				int y = (this.Rect.Height - 5*margin - 4 * alarmBmpWidth)/4/2 + (margin + alarmBmpWidth + (this.Rect.Height - 5*margin - 4 * alarmBmpWidth) / 4) * i + margin;

				this.signal[i].Rect = new Rectangle(x, y,
										alarmBmpWidth, alarmBmpWidth);
			}

			int	tH,
				tW,
				dX,
				dY;

			// tH is the LED column width plus a margin on each side, where title and bar both
			// start; tW is the title height plus two margins, where the bar's top begins.
			tH = alarmBmpWidth + 2 * margin;

			tW = titleHeight + 2 * margin;

			dX = tH;

			dY = margin;

			if (this.title != null)
			{
				this.title.Rect = new Rectangle(dX,
										dY,
										this.Rect.Width - dX - margin,
										titleHeight);
			}

			if (this.digital != null)
			{
				// Example with height 200: title height 40, so the bar starts at y 46 and is 200 -
				// 40 - 9 = 151 high, ending at 197, one margin above the bottom.
				this.digital.Rect = new Rectangle(tH,
										tW,
										this.Rect.Width - tH - margin,
										this.Rect.Height - titleHeight - 3*margin);
			}
		}

		// 绘制背景渐变图案
		private void DrawBackgound(object dc, Rectangle rect,
									bool hold, bool alarmOn)
		{
			// A ping-pong cycle over flashNum frames has 2*flashNum - 2 steps, 18 for 10 frames,
			// so the two end frames are not shown twice in a row.
			int count = (this.skin.flashNum)*2 - 2;
			int realCount = base.GetPane().flashCounter/meterSetUpdateFreq % count;
			// Without hold the middle frame is used: (10 - 1) / 2 = 4.
			int index = ((this.skin.flashNum) - 1) / 2;		// 中间的那张

			if (hold)
			{
				// The second half of the cycle runs backwards: realCount 12 gives 12 % 10 = 2,
				// then 10 - 2 - 2 = 6; realCount 10 gives 8 and 17 gives 1, so the frames go 0..9
				// and then 8..1.
				index = realCount % this.skin.flashNum;
				if (realCount >= this.skin.flashNum)
				{
					index = this.skin.flashNum - 2 - index;
				}
			}

			// alarmOn picks the colour set and hold picks the frame; in both branches index stays
			// within 0..flashNum-1.
			PBitmap bmp = !alarmOn
						? normalFlashBitmaps[index]
						: alarmFlashBitmaps[index];

			// The frame is drawn from its full bmpWidth × bmpHeight source rectangle into the
			// panel rect.
			DrawIF.DrawBitmap(dc, bmp, rect,
				new Rectangle(0, 0,
					(int)this.skin.bmpWidth, (int)this.skin.bmpHeight));

			DrawIF.DrawRectangle(dc, new PColor(127, 255, 0), rect, 1);
		}

		//
		//	创建正常和报警时的背景图案
		//
		private void CreateFlashBitmaps(object dc)
		{
			// Arrays are sized from flashNum before CreateAnimationBmp fills them.
			normalFlashBitmaps = new PBitmap[this.skin.flashNum];
			alarmFlashBitmaps = new PBitmap[this.skin.flashNum];

			GradientBitmapManger.CreateAnimationBmp(dc, ref this.skin,
								normalDownColor, normalTopColor,
								normalFlashBitmaps);

			GradientBitmapManger.CreateAnimationBmp(dc, ref this.skin,
								alarmDownColor, alarmTopColor,
								alarmFlashBitmaps);
		}

		// 得到 LED + Meter + Level 的宽高比
		private double GetWHRatio()
		{
			// 高度20%用于Title
			return defaultMeterSetRatio;
		}

		private void CreateGraphObj()
		{
			// ArrangePrivate later sets each child's Rect from the group's own size; each Signal
			// also receives its index 0..3 along with the channel.
			for (int i = 0; i < signalNum; i++)
			{
				this.signal[i] = new Signal( this,
										0, 0, 30, 30,
										this.channel, i);
			}

			this.title = new Title(this, 0, 0, 200, 200,
				this.channel, PColor.Red, PColor.White);

			// The bar starts with range -2 to 2, Normal status and unit "V"; SetDigitalMinMax and
			// the other setters change these later.
			this.digital = new DigitalBar( this, 0, 0, 200, 200,
										-2, 2,
										DataStatus.Normal,
										4, "V", this.channel);
		}

		// 设置通道LED
		private void SetChannel()
		{
			for (int i = 0; i < signalNum; i++)
			{
				this.signal[i].SetChannel(this.channel);
			}

			this.title.SetChannel(this.channel);
			this.digital.SetChannel(this.channel);
		}
	}
}
