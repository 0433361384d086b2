/*
 * Draws an arc outline between two angles, with a text placed in the same box, all configured from
 * named setting lines. SetSetting reads every value through ParamHelper and reorders the angles.
 * DrawPrivate uses these values unless a valid ellipse action supplies its own text, font size,
 * font color and border color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using MelviRix.Graph.Core;


namespace MelviRix.Graph.Control
{
	//using (graphic-structure) Arc graphs

	public class Arc : GraphItem
	{
		//(property)
		public string Text { get; set; } = "";
		public Alignment HorizontalAlignment { get; set; }
		public string FontName { get; set; } = "Arial";
		public int BorderWidth { get; set; }
		public bool BorderOn { get; set; }
		public PColor BorderColor { get; set; } = PColor.Black;
		public LineTypes BorderType { get; set; }
		public bool Fill { get; set; }
		public double BeginAngle { get; set; }
		public double EndAngle { get; set; }

		//(function)
		public Arc() : base()
		{
			ForeColor = PColor.Black;
		}

		public override void SetSetting(List<string> setting,ResourceManager resMgr,GraphEventManager eventMgr)
		{
			base.SetSetting( setting,  resMgr, eventMgr);

			Text = (string)ParamHelper.GetParamValue(setting, "Text", typeof(string));
			FontName = (string)ParamHelper.GetParamValue(setting, "FontType", typeof(string));
			int fontSize = (int)ParamHelper.GetParamValue(setting, "FontSize", typeof(int));
			// The setting gives the font size in pixels; it is stored in points and turned back
			// into pixels when the text is placed.
			FontSize = ParamHelper.PixelsToPoints(fontSize);
			ForeColor = (PColor)ParamHelper.GetParamValue(setting, "FontColor", typeof(PColor));
			HorizontalAlignment = (Alignment)ParamHelper.GetParamValue(setting, "Arrangement", typeof(Alignment));

			BorderWidth = (int)ParamHelper.GetParamValue(setting, "LineWidth", typeof(int));
			// The border is on only when the line color setting is the literal "SelectColor"; any
			// other value turns it off.
			BorderOn = (string)ParamHelper.GetParamValue(setting, "LineColor", typeof(string)) == "SelectColor";
            BorderColor = (PColor)ParamHelper.GetParamValue(setting, "LineColorDef", typeof(PColor));
			BorderType = (LineTypes)ParamHelper.GetParamValue(setting, "LineType", typeof(LineTypes));
			Fill = (string)ParamHelper.GetParamValue(setting, "Fill", typeof(string)) == "SelectColor";
			PColor col = (PColor)ParamHelper.GetParamValue(setting, "FillColor", typeof(PColor));
			int transLevel = (int)ParamHelper.GetParamValue(setting, "TransLevel", typeof(int));
			// The transparency percent becomes the alpha: 0 gives 255 (opaque), 25 gives (int)(255
			// * 0.75) = 191, and 100 gives 0.
			BackColor = new PColor((int)(255 * (1.0 - (double)transLevel / 100)), col.R, col.G, col.B);

			BeginAngle = (double)ParamHelper.GetParamValue(setting, "BeginAngle", typeof(double));
			EndAngle = (double)ParamHelper.GetParamValue(setting, "EndAngle", typeof(double));

			// Reversed angles are reordered; the end becomes the old begin.
			if (BeginAngle > EndAngle)
			{
				double tmp = BeginAngle;
				BeginAngle = EndAngle;
				EndAngle = tmp;
			}
		}

		public override void DrawPrivate(object dc)
		{
            Rectangle rect = new Rectangle();
			if (IsVisible())
			{
				GetLocation(out rect);
				// Width and height are cut by one pixel before the arc and the text both use the
				// rectangle.
				rect.Width -= 1;
				rect.Height -= 1;

				//Action
				string text = Text;
				int fontSize = FontSize;
				PColor fontColor = ForeColor;
				PColor lineColor = BorderColor;

				// Only an EllipseExtAction overrides the configured look; any other action type,
				// or no action, leaves it as set.
				EllipseExtAction act = GetValidAction() as EllipseExtAction;
                if (act != null)
				{
					text = act.Text;
					fontSize = act.FontSize;
					fontColor = act.FontColor;
					lineColor = act.BorderColor;
				}

				// The text is drawn whether or not the border is on. A font size of zero or less
				// lets DrawSuitableText fit the text to the box.
				if (BorderOn)
					DrawIF.DrawArc(dc, rect,(float)BeginAngle, (float)EndAngle, lineColor, (float)BorderWidth);//draws only the border

				//Text
				if (fontSize > 0)
				{
					// The box moves down by half the free height to center the text and keeps its
					// full height: a 99-pixel box with 20-pixel text starts 39 pixels lower.
					int textHeight = ParamHelper.PointsToPixels(fontSize);
					Rectangle textRect = new Rectangle(rect.X, rect.Y + (rect.Height - textHeight) / 2, rect.Width, rect.Height);
					DrawIF.DrawText(dc, textRect, fontSize, text, fontColor, HorizontalAlignment);
				}
				else
				{
					//In fit size to region,draws the text at the location
					DrawIF.DrawSuitableText(dc, rect, text, fontColor, HorizontalAlignment);
				}
			}
		}
	}
}
