/*
 * Draws a text label with an optional outline and a fill colour whose transparency comes from a
 * percentage. SetSetting reads text, font, alignment and colours from the setting list and stores
 * the font size in points. DrawPrivate skips hidden labels. When a LabelExtAction is active, its
 * text, size and colours override the label's own. The text is either placed at a fixed size,
 * centred vertically, or drawn by DrawSuitableText when no size is set.
 */
using MelviRix.Graph.Core;
using MelviRix.Platform;
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Platform.Drawer;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Control
{
	public class Label : GraphItem
	{
		public string Text { get; set; } = "";
		public string FontName { get; set; } = "Arial";
		public Alignment HorizontalAlignment { get; set; }
		public PColor BorderColor { get; set; } = PColor.Black;
		public int BorderWidth { get; set; }
		public bool BorderOn { get; set; }
		public LineTypes BorderType { get; set; }
		public bool Fill { get; set; }

		public Label()
		{
			ForeColor = PColor.Black;
		}

		public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
		base.SetSetting(setting, resMgr, eventMgr);

		Text = (string)ParamHelper.GetParamValue(setting, "Text", typeof(string));
		FontName = (string)ParamHelper.GetParamValue(setting, "FontType", typeof(string));
		int pix = (Int32)ParamHelper.GetParamValue(setting, "FontSize", typeof(Int32));
		// FontSize is kept in points; DrawPrivate converts it back to pixels only to centre the
		// text vertically.
		FontSize = ParamHelper.PixelsToPoints(pix);
		ForeColor = (PColor)ParamHelper.GetParamValue(setting, "FontColor", typeof(PColor));
		HorizontalAlignment = (Alignment)ParamHelper.GetParamValue(setting, "Arrangement", typeof(Alignment));
		BorderWidth = (Int32)ParamHelper.GetParamValue(setting, "LineWidth", typeof(Int32));
		// BorderOn is true only when "LineColor" is exactly "SelectColor".
		BorderOn = (string)ParamHelper.GetParamValue(setting, "LineColor", typeof(string)) == "SelectColor";
		BorderColor = (PColor)ParamHelper.GetParamValue(setting, "LineColorDef", typeof(PColor));
		BorderType = (LineTypes)ParamHelper.GetParamValue(setting, "LineType", typeof(LineTypes));
		Fill = (string)ParamHelper.GetParamValue(setting, "Fill", typeof(string)) == "SelectColor";
		PColor fillColor = (PColor)ParamHelper.GetParamValue(setting, "FillColor", typeof(PColor));
		Int32 transLevel = (Int32)ParamHelper.GetParamValue(setting, "TransLevel", typeof(Int32));

		// Alpha is 255 × (1 − transLevel/100), so transLevel 0 is fully opaque (255), 40 gives
		// 153, and 100 is fully transparent (0).
		BackColor = new PColor((int)(255.0 * (1 - (transLevel / 100.0))), fillColor.R, fillColor.G, fillColor.B);
	}


		public override void DrawPrivate(Object dc)
		{
			if (!IsVisible())
			{
				return;
			}
			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			string labelText = this.Text;
			int fontSize = base.FontSize;
			PColor labelFontColor = ForeColor;
			PColor borderColor = BorderColor;
			PColor fillColor = BackColor;
			// Only text, size and three colours come from the action; alignment, font name, border
			// width, BorderOn and Fill always stay the label's own.
			LabelExtAction extAction = GetValidAction() as LabelExtAction;
			if (extAction != null)
			{
				labelText = extAction.Text;
				fontSize = extAction.FontSize;
				labelFontColor = extAction.FontColor;
				borderColor = extAction.BorderColor;
				fillColor = extAction.BackColor;
			}
			// The fill is painted only through DrawBorder, so with BorderOn false the label gets
			// no background even when Fill is true.
			if (BorderOn)
			{
				DrawBorder(dc, rect, borderColor, BorderWidth, fillColor, Fill);
			}
			if (fontSize > 0)
			{
				int i_Pixels = ParamHelper.PointsToPixels(fontSize);
				// The top moves down by half the spare height: a 40-pixel-high rect with 20-pixel
				// text shifts down 10; the height stays unchanged.
				Rectangle rect1 = new Rectangle(rect.X, rect.Y + (rect.Height - i_Pixels) / 2, rect.Width, rect.Height);
				DrawIF.DrawText(dc, rect1, fontSize, labelText, labelFontColor, HorizontalAlignment, FontName);
			}
			else
			{
				// A size of zero or less means no fixed size, so the text goes through
				// DrawSuitableText, which takes no size argument.
				DrawIF.DrawSuitableText(dc, rect, labelText, labelFontColor, HorizontalAlignment, FontStyle.Regular, FontName);
			}
		}
	}

	/// <summary>
	/// Holds the replacement label text, font size and colours that Label.DrawPrivate uses while
	/// this action is the valid one.
	/// </summary>
	public class LabelExtAction : GraphExtAction
	{
		public string Text { get; set; } = "";
		public int FontSize { get; set; } = 12;
		public PColor FontColor { get; set; } = PColor.Black;
		public PColor BorderColor { get; set; } = PColor.Black;
		public PColor BackColor { get; set; } = PColor.Black;

		public LabelExtAction()
		{
		}
		public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			base.SetSetting(setting, resMgr, eventMgr);

			Text = (string)ParamHelper.GetParamValue(setting, "Text", typeof(string));
			FontSize = ParamHelper.PixelsToPoints((int)ParamHelper.GetParamValue(setting, "FontSize", typeof(int)));
			FontColor = (PColor)ParamHelper.GetParamValue(setting, "FontColor", typeof(PColor));
			BorderColor = (PColor)ParamHelper.GetParamValue(setting, "LineColorDef", typeof(PColor));
			PColor fillColor = (PColor)ParamHelper.GetParamValue(setting, "FillColor", typeof(PColor));
			Int32 transLevel = (Int32)ParamHelper.GetParamValue(setting, "TransLevel", typeof(int));
			// Same alpha rule as Label: transLevel 25 gives 255 × 0.75, truncated to 191.
			BackColor = new PColor((int)(255 * (1 - (transLevel / 100.0))), fillColor.R, fillColor.G, fillColor.B);
		}
	}
}
