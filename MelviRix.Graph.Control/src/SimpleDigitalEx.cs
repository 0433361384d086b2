/*
 * Shows a channel's value as centered white text on a gray box, or a status label when the data is
 * not normal. ArrangePrivate picks one font size from the widest string the configured range and
 * format can produce. DrawPrivate reuses that size unless the current string is longer. Without a
 * channel the status stays Error, so the Error label is shown.
 */
using System.Drawing;

using MelviRix.Graph.Core;
using MelviRix.Graph.Monitor;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Control
{
	public class SimpleDigitalEx : GraphObj
	{
		public const int margin = 4;
		public const float widthHeightRatio = 2.0f;

		/// <summary>
		/// These sample strings only size the font: the E one is used directly, and the F one sets
		/// the minimum width.
		/// </summary>
		public const string eMaxLenDispValue = "-8.8888E-16";
		public const string fMaxLenDispValue = "-8.88888";
		PColor valueFontColor = PColor.White;

		IChannel channel;
		private double max;
		private double min;
		private int deciPos;
		int valueFontSize;
		DigitFormat valueFormatType;

		public SimpleDigitalEx(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, IChannel channel =null)
			: base(parent, x, y, width, height)
		{
			this.channel = channel;
			// -1 means the font size is not computed yet; ArrangePrivate sets it once a back
			// context exists.
			this.valueFontSize = -1;
			this.min = 0;
			this.max = 100;
		}

		public override void DrawPrivate(object drawContext)
		{
			Rectangle rect = new Rectangle();
			GetLocation(out rect);

			DrawIF.FillRectangle(drawContext, PColor.Gray, new Rectangle(0, 0, rect.Width, rect.Height));

			double value = 0;
			DataStatus status = DataStatus.Error;
			byte alarm = 0;
			if (channel != null)
			{
				channel.GetData(out value, out status, out alarm);
			}
			DrawValue(drawContext, rect, value, status);

		}

		public override void ArrangePrivate()
		{
			if (BackDC() != null)
			{
				SetSuitableFont();
			}
		}


		public void SetMinMax(double min, double max)
		{
			this.max = max;
			this.min = min;
		}

		public void SetDeciPos(int deciPos)
		{
			this.deciPos = deciPos;
		}

		public void SetChannel(IChannel channel)
		{
			this.channel = channel;
		}

		public virtual void SetFormat(DigitFormat format)
		{
			this.valueFormatType = format;
		}
		private void SetSuitableFont()
		{
			object dc = BackDC();
			if (dc != null)
			{
				// The font is fitted inside a 4-pixel margin on each side.
				Rectangle validRect = new Rectangle(margin, margin,
						Rect.Width - 2 * margin,
						Rect.Height - 2 * margin);
				string maxLenDispValue = GetMaxLenDispValue();
				valueFontSize = DrawIF.CaclSuitableFontSize(dc, validRect, maxLenDispValue);
			}

		}

		private string GetMaxLenDispValue()
		{
			string maxLenDispValue = eMaxLenDispValue;
			// For F format the longest of the sample, min and max strings wins and becomes that
			// many 'O' characters. For example, min 0 and max 100000 with 2 decimals give
			// "100000.00", 9 characters, so "OOOOOOOOO".
			if (valueFormatType != DigitFormat.E)
			{
				maxLenDispValue = fMaxLenDispValue;
				string minValueStr = min.ToString(GetValueFormat());
				string maxValueStr = max.ToString(GetValueFormat());
				if (maxLenDispValue.Length < minValueStr.Length)
				{
					maxLenDispValue = minValueStr;
				}
				if (maxLenDispValue.Length < maxValueStr.Length)
				{
					maxLenDispValue = maxValueStr;
				}

				int len = maxLenDispValue.Length;
				maxLenDispValue = "";
				for (int j = 0; j < len; j++)
				{
					maxLenDispValue += "O";
				}
			}

			return maxLenDispValue;
		}

		private void GetValueFontSize(object drawContext, Rectangle rect, string valueStr)
		{
			// The font is refitted to the full rectangle only when the string is longer than the
			// sizing string, such as a long status label. That smaller size then stays until the
			// next arrange.
			if (GetMaxLenDispValue().Length < valueStr.Length)
			{
				valueFontSize = DrawIF.CaclSuitableFontSize(drawContext, rect, valueStr);
			}
		}

		private void DrawValue(object drawContext, Rectangle rect, double value, DataStatus status)
		{
			string valueStr = "";
			if (status == DataStatus.Normal)
			{
				valueStr = value.ToString(GetValueFormat());
			}
			else
			{
				valueStr = DataStatusHelper.GetStatusLabel(status);
			}

			GetValueFontSize(drawContext, rect, valueStr);
			Size size = DrawIF.MeasureString(drawContext, valueStr, valueFontSize);

			// Shrinks the box vertically to the text height around its center: a 40-pixel box with
			// 20-pixel text is inset by 10 at top and bottom.
			rect.Inflate(0, -(rect.Height / 2 - size.Height / 2));
			// An empty string draws nothing.
			if (valueStr.Length > 0)
			{
				DrawIF.DrawText(drawContext, rect, valueFontSize, valueStr, valueFontColor, Alignment.Center);
			}
		}

		private void LimitValue(ref double min, ref double max, ref double value)
		{
			if (min > max)
			{
				ConstFuntion<double>.Swap(ref min, ref max);
			}

			if (value > max)
			{
				value = max;
			}
			if (value < min)
			{
				value = min;
			}

		}

		private string GetValueFormat()
		{
			string format = "";
			if (channel != null)
			{
				// deciPos 2 gives "F2" or "E2". Every format other than F uses E, and without a
				// channel the format is "F4" whatever was set.
				if (valueFormatType == DigitFormat.F)
				{
					format = "F" + deciPos.ToString();
				}
				else
				{
					format = "E" + deciPos.ToString();
				}
			}
			else
			{
				format = "F" + 4.ToString();
			}

			return format;
		}
	}
}
