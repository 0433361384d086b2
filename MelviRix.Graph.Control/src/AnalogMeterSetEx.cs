/*
 * Combines a title, four signal lamps, an analog meter and a digital readout into one meter panel,
 * and all of them read the same channel. Behind them it paints a gradient background that pulses
 * while the channel holds an alarm. The constructor builds the children, so every setter can
 * forward format, range and decimal settings to both the meter and the readout. ArrangePrivate
 * stacks the title, meter, readout and, when alarms are shown, the lamp row from top to bottom.
 * DrawPrivate builds the shared background frames on its first use, then reads the channel's alarm
 * flag and hold state to pick one frame.
 */
using System.Drawing;

using MelviRix.Graph.Core;
using MelviRix.Graph.Core.UI;
using MelviRix.Graph.Monitor;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Control
{
	//using (graphic-structure) AnalogMeterSetEx graphs

	public class AnalogMeterSetEx : GraphGroup
	{
		const int margin = 3;
		const int signalNum = 4;
		/// <summary>
		/// The pane's flash counter is divided by this, so the background frame advances once every
		/// two counter ticks.
		/// </summary>
		const int meterSetUpdateFreq = 2;

		//CONTROL_DEFAULT_VALUE
		const double defaultMeterSetRatio = 1.2;
		/// <summary>
		/// The title and the readout each take an eighth of the panel height, e.g. 25 pixels of a
		/// 200-pixel panel.
		/// </summary>
		const double titleHeightRatio = 0.125f;
		const double digitHeightRatio = 0.125f;

		/// <summary>
		/// These are the bottom and top gradient colors of the normal frames; the alarm pair below
		/// is used while the channel's alarm flag is nonzero.
		/// </summary>
		PColor normalDownColor = new PColor(98,196, 0);
		PColor normalTopColor = new PColor(15, 57, 0);
		PColor alarmDownColor = PColor.Red;
		PColor alarmTopColor = new PColor(64, 0, 0);

		/// <summary>
		/// Frames are rendered at 200x200 and scaled to the panel, and flashNum sets how many
		/// frames each animation has.
		/// </summary>
		SKMeterSet skin = new SKMeterSet()
		{
			gradRadiusScale = { hScale = 1.6f, vScale = 0.8f },
			centerOffsetScale = { hScale = 1.1f, vScale = 0.0f },
			offsetScale = { hScale = 0.1f, vScale = 0.0f },
			background = new PColor(DigitalColor.Back.R,DigitalColor.Back.G, DigitalColor.Back.B),
			offset = new PColor(DigitalColor.Offset.R,DigitalColor.Offset.G,DigitalColor.Offset.B),
			borderLine = new PColor( DigitalColor.BorderLine.R, DigitalColor.BorderLine.G, DigitalColor.BorderLine.B),
			bmpHeight = 200,
			bmpWidth = 200,
			flashNum = 10
		};

		/// <summary>
		/// These are static, so the frames built from the first instance's skin and colors at its
		/// first draw are reused by every instance.
		/// </summary>
		static PBitmap[] alarmFlashBitmaps = null;//for alarm
		static PBitmap[] normalFlashBitmaps = null;//for normal

		Signal[] signal = new Signal[signalNum];
		Title title;
		protected IChannel channel;
		bool showAlarm = true;

		SimpleDigitalEx digital;
		AnalogMeterEx meter;


		/// <summary>
		/// The children are created here, so the setters can use them right away; ArrangePrivate
		/// replaces their placeholder sizes later.
		/// </summary>
		public AnalogMeterSetEx(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, IChannel channel = null)
			: base(parent, x ,y,width,height)
		{
			this.channel = channel;

			BackColor = skin.background;
			CreateGraphObj();
		}
		/// <summary>
		/// Stores the channel and passes it to every child, because each child reads data through
		/// its own reference.
		/// </summary>
		public void SetChannel(IChannel channel)
		{
			this.channel = channel;

			SetChannel();
		}
		public void SetTitelWaveColor(PColor color)
		{
			title.WaveColor = color;
		}
		public void SetDigitalFormat(DigitFormat format)
		{
			meter.SetFormat(format);
			digital.SetFormat(format);
		}
		public void SetMinMax(double min, double max)
		{
			meter.SetMinMax(min, max);
			digital.SetMinMax(min, max);
		}
		public void SetDeciPos(int deciPos)
		{
			meter.SetDeciPos(deciPos);
			digital.SetDeciPos(deciPos);
		}
		public void SetLabelMode(LabelMode mode)
		{
			title.LabelMode = mode;
		}
		public void SetAlarmVisible( bool visible)
		{
			showAlarm = visible;
		}
		public override void DrawPrivate(object dc)
		{
			if (alarmFlashBitmaps == null || normalFlashBitmaps == null)
			{
				CreateFlashBitmaps(dc);
			}

			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			byte flag = 0;
			DataStatus status = DataStatus.Normal;
			double value = 0;

			bool alarmOn = false;
			bool hold = false;

			// Without a channel, alarmOn and hold stay false, so the panel shows the normal middle
			// frame.
			if (channel != null)
			{
				channel.GetData(out value, out status, out flag);
				// Any nonzero alarm flag selects the alarm colors.
				alarmOn = flag > 0;
				hold = channel.GetAlarmHold();
			}

			if (dc != null)
			{
				Erase(dc);
			}

			DrawBackgound(dc, rect, hold, alarmOn);
		}
		public override void ArrangePrivate()
		{
			// Worked example for a panel 160 wide and 200 high: the title and readout heights are
			// 25, and meterY is 3 + 25 + 3 = 31.
			int titleHeight = (int)(Rect.Height * titleHeightRatio);
			int digitHeight = (int)(Rect.Height * digitHeightRatio);

			//title
			int titleX = margin;
			int titleY = margin;
			title.Rect = new Rectangle(titleX, titleY, Rect.Width -2*margin, titleHeight);

			int baseX = margin;
			int meterY = margin + titleHeight + margin;

			int signalAndAlarmHeight = 0;
			int meterHeight = 0;
			if (showAlarm)
			{
				signalAndAlarmHeight = titleHeight;
				// Lamps are squares as tall as the title, unless four of them plus five margins
				// exceed the width; a 100-wide panel gives (100 - 15) / 4 = 21.
				if (signalAndAlarmHeight * signalNum + (signalNum+1) * margin * 1 > Rect.Width)
				{
					signalAndAlarmHeight = (Rect.Width - (signalNum+1) * margin * 1) / signalNum;
				}
				//meter
				meterHeight = Rect.Height - titleHeight - signalAndAlarmHeight - digitHeight - 5 * margin;
				// The meter gets the height left after the title, readout, lamp row and five
				// margins: 200 - 25 - 25 - 25 - 15 = 110. The readout then starts at 31 + 110 + 6
				// = 147.
				meter.Rect = new Rectangle(baseX, meterY,
							Rect.Width - 2 * margin,//X
							 meterHeight);//Height

				//digital
				digital.Rect = new Rectangle(baseX, meterY + meterHeight + 2 * margin,
							Rect.Width - 2 * margin,//X
							digitHeight);//Height


				//signal
				for (int i = 0; i < signalNum; i++)
				{
					// The lamp row sits on the bottom margin, here at 200 - 3 - 25 = 172.
					int signalY = Rect.Height - margin - signalAndAlarmHeight;
					// offsetX is the spare width split four ways, here (160 - 15 - 100) / 4 = 11.
					// Half of it pads the left, so the lamps land at x = 8, 47, 86 and 125.
					int offsetX = (Rect.Width - (signalNum + 1) * margin * 1 - signalAndAlarmHeight * signalNum) / signalNum;
					int signalX = offsetX / 2 + (margin + signalAndAlarmHeight + offsetX) * i + margin;
					signal[i].Rect = new Rectangle(signalX, signalY, signalAndAlarmHeight, signalAndAlarmHeight);
				}
			}
			else
			{
				signalAndAlarmHeight = 0;
				// With the lamp row hidden, the meter takes the row's space; 4 * 3 is four
				// margins.
				meterHeight = Rect.Height - titleHeight - signalAndAlarmHeight - digitHeight - 4 * 3;
				meter.Rect = new Rectangle(baseX, meterY,
							Rect.Width - 2 * margin,//X
							 meterHeight);//Height

				//digital
				digital.Rect = new Rectangle(baseX, meterY + meterHeight + 2 * margin,
							Rect.Width - 2 * margin,//X
							digitHeight);//Height

				for (int i = 0; i < signalNum; i++)
				{
					// Hidden lamps are kept but given a zero-sized rectangle at the origin.
					signal[i].Rect = new Rectangle(0, 0, signalAndAlarmHeight, signalAndAlarmHeight);
				}
			}
		}

		#region private meth

		private void DrawBackgound(object dc, Rectangle rect, bool hold, bool alarmOn)
		{
			// Frames play forward and then back without repeating either end, so 10 frames make a
			// cycle of 18 steps.
			int circleStep = skin.flashNum * 2 - 2;
			int animStep = GetPane().flashCounter / meterSetUpdateFreq % circleStep;
			// This middle frame (4 when there are 10 frames) is shown whenever no alarm is held.
			int bmpIndx = (skin.flashNum - 1) / 2;
			if (hold)
			{
				//run a circle 
				bmpIndx = animStep % skin.flashNum;
				// The second half of the cycle runs back down: step 12 gives 12 % 10 = 2 and then
				// 10 - 2 - 2 = 6, step 17 gives frame 1, and step 0 starts over at frame 0.
				if( animStep >= skin.flashNum )
				{
					bmpIndx = skin.flashNum - 2 - bmpIndx;
				}
			}

			PBitmap bitmap = (alarmOn) ? alarmFlashBitmaps[bmpIndx] : normalFlashBitmaps[bmpIndx];
			// The whole frame bitmap is scaled into the panel's location, then outlined with a
			// one-pixel green border.
			DrawIF.DrawBitmap(dc, bitmap, rect, new Rectangle(0, 0, skin.bmpWidth, skin.bmpHeight));

			DrawIF.DrawRectangle(dc, new PColor(127,255,0), rect, 1);
		}

		/// <summary>
		/// Each array gets flashNum frames graded between its pair of colors.
		/// </summary>
		private void CreateFlashBitmaps(object dc)
		{
			normalFlashBitmaps = new PBitmap[skin.flashNum];
			alarmFlashBitmaps = new PBitmap[skin.flashNum];
			GradientBitmapManger.CreateAnimationBmp(dc, ref skin, normalDownColor, normalTopColor, normalFlashBitmaps);
			GradientBitmapManger.CreateAnimationBmp(dc, ref skin, alarmDownColor, alarmTopColor, alarmFlashBitmaps);
		}

		private double GetWHRatio()
		{
			return defaultMeterSetRatio;
		}
		private void CreateGraphObj()
		{
			for (int i = 0; i < signalNum; i++)
			{
				signal[i] = new Signal(this, 0, 0, 30, 30, channel, i);
			}
			title = new Title(this, 0, 0, 200, 200, channel, PColor.Red, PColor.White);
			meter = new AnalogMeterEx(this, 0, 0, 0, 0, channel);
			digital = new SimpleDigitalEx(this, 0, 0, 200, 200, channel);

		}

		private void SetChannel()
		{
			//set signal
			for (int i = 0; i < signalNum; i++)
			{
				signal[i].SetChannel(channel);
			}
			//set title
			title.SetChannel(channel);
			//set meter
			meter.SetChannel(channel);
			digital.SetChannel(channel);
		}

		#endregion
	}
}
