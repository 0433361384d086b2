/*
 * Draws a configured ellipse with optional fill, an optional outline and text, and reads its
 * appearance from display configuration lines. SetSetting fills the properties from named keys. At
 * draw time an EllipseExtAction returned by GetValidAction replaces the text, font size, text
 * colour, outline colour and fill colour, while the fill and outline switches, the outline width
 * and the alignment stay as configured. EllipseExtAction parses its own copy of those keys, on top
 * of the base settings for its number, enable flag and condition.
 */
using MelviRix.Graph.Core;
using MelviRix.Graph.Monitor;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using System.Collections.Generic;
using System.Drawing;

namespace MelviRix.Graph.Control
{
	public class Ellipse : GraphItem
	{
		public string Text { set; get; } = "";
		public string FontName { set; get; } = "Arial";
		public Alignment HorizontalAlignment { set; get; }
		public int BorderWidth { set; get; }
		public bool BorderOn { set; get; }
		public LineTypes BorderType { set; get; }
		public PColor BorderColor { set; get; } = PColor.Black;
		public bool Fill { set; get; }

		public Ellipse()
		{
			this.ForeColor = PColor.Black;
		}

		// 设置配置文件
		public override void SetSetting(List<string> setting,
											ResourceManager resMgr,
											GraphEventManager eventMgr)
		{
			// OnView
			base.SetSetting(setting, resMgr, eventMgr);

			// Text
			this.Text = (string)ParamHelper.GetParamValue(setting,
											"Text", typeof(string));

			// The FontType key holds the font name.
			this.FontName = (string)ParamHelper.GetParamValue(setting,
											"FontType", typeof(string));

			int px = (int)ParamHelper.GetParamValue(
								setting, "FontSize", typeof(int));

			// The font size is kept in points; DrawPrivate converts it back to pixels to centre
			// the text.
			this.FontSize = ParamHelper.PixelsToPoints(px);

			this.ForeColor = (PColor)ParamHelper.GetParamValue(setting,
											"FontColor", typeof(PColor));

			this.HorizontalAlignment =
					(Alignment)ParamHelper.GetParamValue(setting,
										"Arrangement", typeof(Alignment));

			this.BorderWidth = (int)ParamHelper.GetParamValue(
									setting, "LineWidth", typeof(int));

			// The outline is drawn only when LineColor reads exactly "SelectColor"; any other
			// value turns it off. Fill below follows the same rule.
			this.BorderOn = ((string)ParamHelper.GetParamValue(
								setting, "LineColor", typeof(string)))
												== "SelectColor";

			this.BorderColor = (PColor)ParamHelper.GetParamValue(setting,
										"LineColorDef", typeof(PColor));

			this.BorderType = (LineTypes)ParamHelper.GetParamValue(setting,
										"LineType", typeof(LineTypes));

			this.Fill = ((string)ParamHelper.GetParamValue(setting,
										"Fill", typeof(string)))
												== "SelectColor";

			PColor fillColor = (PColor)ParamHelper.GetParamValue(setting,
											"FillColor", typeof(PColor));

			int tansLevel = (int)ParamHelper.GetParamValue(
									setting, "TransLevel", typeof(int));

			// TransLevel is a transparency percentage turned into the first PColor component,
			// ahead of the fill's R, G and B: 0 gives 255, 40 gives (int)(255 * 0.6) = 153, and
			// 100 gives 0.
			this.BackColor = new PColor(
						(int)(0xFF * (1 - (tansLevel/100.0))),
						fillColor.R, fillColor.G, fillColor.B);
		}

		public override void DrawPrivate(object dc)
		{
			// An invisible ellipse draws nothing, not even its text.
			if (!this.IsVisible())
				return;

			Rectangle abs = new Rectangle();

			// 得到绘制区
			this.GetLocation(out abs);

			// Shrinking by one pixel keeps the right and bottom edges of fill and outline inside
			// the located area.
			abs.Width -= 1;
			abs.Height -= 1;

			// 外观: 如果重载了动作，使用动作中数值
			string dispText = this.Text;
			int textSize = this.FontSize;
			PColor textColor = this.ForeColor;
			PColor borderColor = this.BorderColor;
			PColor fillColor = this.BackColor;

			// Only an EllipseExtAction overrides; any other action type, or none, leaves the
			// configured values in place.
			EllipseExtAction et = this.GetValidAction() as EllipseExtAction;
			if (et != null)
			{
				dispText = et.Text;
				textSize = et.FontSize;
				textColor = et.FontColor;
				borderColor = et.BorderColor;
				fillColor = et.BackColor;
			}

			if (this.Fill)
				DrawIF.FillEllipse(dc, abs, fillColor);

			if (this.BorderOn)
				DrawIF.DrawEllipse(dc, abs, borderColor, this.BorderWidth);

			// A positive size places the text so that a line of fontSize pixels sits at
			// mid-height: with height 99 and 20 px, Y moves down (99 - 20) / 2 = 39. The rect
			// keeps its full height.
			if (textSize > 0)
			{
				int fontSize = ParamHelper.PointsToPixels(textSize);
				Rectangle inflateAbs = new Rectangle(abs.X,
						abs.Y + (abs.Height - fontSize) / 2,
						abs.Width, abs.Height);
				DrawIF.DrawText(dc, inflateAbs, textSize, dispText,
									textColor, this.HorizontalAlignment);
			}
			else
			{
				// A size of zero or less leaves the text sizing to DrawSuitableText over the whole
				// ellipse rect.
				DrawIF.DrawSuitableText(dc, abs, dispText, textColor,
										   this.HorizontalAlignment);
			}
		}
	}

	/// <summary>
	/// Conditional appearance for an Ellipse, read by Ellipse.DrawPrivate when GetValidAction
	/// returns it.
	/// </summary>
	public class EllipseExtAction : GraphExtAction
	{
		public string Text { set; get; } = "";
		public int FontSize { set; get; } = 12;
		public PColor FontColor { set; get; } = PColor.Black;
		public PColor BorderColor { set; get; } = PColor.Black;
		public PColor BackColor { set; get; } = PColor.Black;

		public override void SetSetting(List<string> setting,
										ResourceManager resMgr,
										GraphEventManager eventMgr)
		{
			// OnView
			base.SetSetting(setting, resMgr, eventMgr);

			// Text
			this.Text = (string)ParamHelper.GetParamValue(setting,
											"Text", typeof(string));

			// The pixel size is converted to points, the same as in Ellipse.
			this.FontSize = ParamHelper.PixelsToPoints((int)ParamHelper.GetParamValue(
								setting, "FontSize", typeof(int)));

			this.FontColor = (PColor)ParamHelper.GetParamValue(setting,
											"FontColor", typeof(PColor));

			this.BorderColor = (PColor)ParamHelper.GetParamValue(setting,
									"LineColorDef", typeof(PColor));

			PColor fillColor = (PColor)ParamHelper.GetParamValue(setting,
									"FillColor", typeof(PColor));

			int tansLevel = (int)ParamHelper.GetParamValue(setting,
												"TransLevel", typeof(int));

			// Same TransLevel-to-colour rule as Ellipse.SetSetting: 0 gives 255 and 100 gives 0.
			this.BackColor = new PColor(
						(int)(0xFF * (1 - (tansLevel/100.0))),
						fillColor.R, fillColor.G, fillColor.B);
		}
	}
}
