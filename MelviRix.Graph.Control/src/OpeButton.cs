/*
 * Implements a clickable button item that draws in a raised or a pressed look and, on release,
 * runs one command through its parent GraphCanvas. SetSetting reads appearance and action settings
 * and loads an optional picture. Mouse handlers repaint through a back buffer and track
 * buttonDown, which DrawPrivate uses to pick the look. A mouse-up inside the button calls
 * Activate, which runs the Activated handler built in the constructor. Text and colours can be
 * replaced by an OpeButtonExtAction, and shape chooses between static rectangle and ellipse
 * painters that share the border-inset, shading and text-rectangle rules.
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
	public class OpeButton : GraphItem
	{
		public int BorderWidth { get; set; }
		public bool BorderOn { get; set; }
		public GraphShapes Shape { get; set; }
		public CornerStatuses CornerStatus { get; set; }
		public ButtonActions ButtonAction { get; set; }
		public BitActions BitAction { get; set; }
		public ValueDispFormats ValDispFmt { get; set; }
		/// <summary>
		/// Value handed with Tag to the canvas's WriteConstAction when ButtonAction is WriteConst.
		/// </summary>
		public double Constant { get; set; }

		public string Text { get; set; } = "";
		public string FontName { get; set; } = "Arial";
		public PColor BorderColor { get; set; } = PColor.Black;
		public bool Buttonlize { get; set; } = true;
		/// <summary>
		/// Board number passed to GraphCanvas.ChangeBoard for the ChangeView action.
		/// </summary>
		public int ScreenNo { get; set; } = 1;
		public string Mark { get; set; } = "";
		public string Message { get; set; } = "";
		public int Tag { get; set; } = 1;
		public int DecimalPos { get; set; } = 4;
		public bool ConfirmDlg { get; set; } = true;
		public PColor EnableTextClr { get; set; } = PColor.White;
		public PColor DisableTextClr { get; set; } = PColor.Gray;
		public bool Fill { get; set; } = true;
		public PColor EnableFillClr { get; set; } = PColor.Gray;
		public PColor DisableFillClr { get; set; } = PColor.Black;
		public string BasePictName { get; set; } = "Picture.png";

		protected PBitmap bitmap;
		protected System.Drawing.Image image;
		/// <summary>
		/// True between MouseDown and MouseUp; DrawPrivate draws the pressed look while it is set.
		/// </summary>
		protected bool buttonDown;
		/// <summary>
		/// Width in pixels of the shaded edge, also the base text inset and how far pressed text
		/// shifts.
		/// </summary>
		protected const int buttonShadowSize = 5;

		public OpeButton()
		{
			// This handler runs when MouseUp calls Activate; without a GraphCanvas ancestor it
			// does nothing.
			Activated = new EventHandler((object sender, EventArgs e) =>
			{
			Object canvas = GetParent(typeof(GraphCanvas));
			if (canvas != null)
			{
				GraphCanvas gCanvas = canvas as GraphCanvas;
				if (gCanvas != null)
				{
					bool permit = true;
					// With ConfirmDlg set, the canvas's ConfirmAction must return true; a canvas
					// with no ConfirmAction lets the action run without asking.
					if (ConfirmDlg)
					{
						permit = gCanvas.ConfirmAction == null || gCanvas.ConfirmAction.Invoke("确定执行操作吗？");

					}
					
					if (permit)
					{
						// Each ButtonAction runs at most one canvas callback, and a callback left
						// null makes the click do nothing; the begin and end values of Collect and
						// Record share StartAction and StopAction, and any other value does
						// nothing.
						if (ButtonAction == ButtonActions.ChangeView)
						{
						// 执行画面切换指令
						gCanvas.ChangeBoard(ScreenNo);
						}
						else if (ButtonAction == ButtonActions.ImageDisp)
						{
							// Passes the picture loaded in SetSetting, which is null when
							// BasePictName was empty.
							gCanvas.ShowImageAction?.Invoke(image);
						}
						else if (ButtonAction == ButtonActions.MsgDisp)
						{
							gCanvas.ShowMessageAction?.Invoke(Message);
					}
						else if (ButtonAction == ButtonActions.WriteConst)
						{
							gCanvas.WriteConstAction?.Invoke(Tag, Constant);
					}
						else if (ButtonAction == ButtonActions.CollectBegin || ButtonAction == ButtonActions.RecordBegin)
						{
						//发送启动数据采集指令
						gCanvas.StartAction?.Invoke();
						}
						else if (ButtonAction == ButtonActions.CollectEnd || ButtonAction == ButtonActions.RecordEnd)
						{
						//发送停止数据采集指令
						gCanvas.StopAction?.Invoke();
						}
					else if (ButtonAction == ButtonActions.AddMark)
					{
						gCanvas.AppendMarkAction?.Invoke(Mark);
					}
					}
				}
			}
		});
		}

		public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			base.SetSetting(setting, resMgr, eventMgr);

			Text = (string)ParamHelper.GetParamValue(setting, "Text", typeof(string));
			FontName = (string)ParamHelper.GetParamValue(setting, "FontType", typeof(string));
			int pix = (int)ParamHelper.GetParamValue(setting, "FontSize", typeof(int));
			// The setting holds pixels; the button keeps points, as Label does.
			base.FontSize = ParamHelper.PixelsToPoints(pix);
			BorderWidth = (int)ParamHelper.GetParamValue(setting, "LineWidth", typeof(int));
			BorderOn = (string)ParamHelper.GetParamValue(setting, "LineColor", typeof(string)) == "SelectColor";
			BorderColor = (PColor)ParamHelper.GetParamValue(setting, "LineColorDef", typeof(PColor));
			Shape = (GraphShapes)ParamHelper.GetParamValue(setting, "Shape", typeof(GraphShapes));
			CornerStatus = (CornerStatuses)ParamHelper.GetParamValue(setting, "CornerStatus", typeof(CornerStatuses));
		// Only the exact string "Yes" turns Buttonlize on.
		Buttonlize = (string)ParamHelper.GetParamValue(setting, "Buttonlize", typeof(string)) == "Yes";
		ButtonAction = (ButtonActions)ParamHelper.GetParamValue(setting, "Action", typeof(ButtonActions));
		ScreenNo = (int)ParamHelper.GetParamValue(setting, "ScreenNo", typeof(int));
		Mark = (string)ParamHelper.GetParamValue(setting, "Mark", typeof(string));
		Message = (string)ParamHelper.GetParamValue(setting, "Message", typeof(string));
		Tag = (int)ParamHelper.GetParamValue(setting, "Tag", typeof(int));
		BitAction = (BitActions)ParamHelper.GetParamValue(setting, "BitAction", typeof(BitActions));
		ValDispFmt = (ValueDispFormats)ParamHelper.GetParamValue(setting, "ValDispFmt", typeof(ValueDispFormats));
		DecimalPos = (int)ParamHelper.GetParamValue(setting, "DecimalPlace", typeof(int));
		Constant = (double)ParamHelper.GetParamValue(setting, "Constant", typeof(double));
		ConfirmDlg = (bool)ParamHelper.GetParamValue(setting, "ConfirmDlg", typeof(bool));
		EnableTextClr = (PColor)ParamHelper.GetParamValue(setting, "EnableTextClr", typeof(PColor));
		DisableTextClr = (PColor)ParamHelper.GetParamValue(setting, "DisableTextClr", typeof(PColor));
		Fill = (string)ParamHelper.GetParamValue(setting, "Fill", typeof(string)) == "SelectColor";
		EnableFillClr = (PColor)ParamHelper.GetParamValue(setting, "EnableFillClr", typeof(PColor));
		DisableFillClr = (PColor)ParamHelper.GetParamValue(setting, "DisableFillClr", typeof(PColor));
		BasePictName = (string)ParamHelper.GetParamValue(setting, "BasePictName", typeof(string));

		// Only the picture is loaded here; the button draws no bitmap, and it only passes image on
		// for the ImageDisp action.
		if (BasePictName.Length > 0)
		{
			this.image = resMgr.GetImage(BasePictName);
		}
		else
		{
			image = null;
		}
	}

		public override void DrawPrivate(Object dc)
		{
			if (buttonDown)
				DrawStatusB(dc);
			else
				DrawStatusA(dc);
		}

		/// <summary>
		/// Raised look: GetDrawParam merges the action overrides and the enabled state;
		/// GraphShapes.Rectangle gets the rectangle painter and every other shape the ellipse
		/// painter.
		/// </summary>
		public virtual void DrawStatusA(Object dc)
		{
			string drawText;
			PColor drawTextColor, drawFillColor;
			GetDrawParam(out drawText, out drawTextColor, out drawFillColor);
			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			if (Shape == GraphShapes.Rectangle)
				DrawRectButtonStatusA(dc, rect, drawText, drawTextColor, FontSize, BorderOn, BorderWidth, BorderColor, Fill, drawFillColor, CornerStatus, FontName);
			else
				DrawRoundButtonStatusA(dc, rect, drawText, drawTextColor, FontSize, BorderOn, BorderWidth, BorderColor, Fill, drawFillColor, FontName);
		}

		/// <summary>
		/// Pressed look, chosen the same way as DrawStatusA.
		/// </summary>
		public virtual void DrawStatusB(Object dc)
		{
			string drawText;
			PColor drawTextColor, drawFillColor;
			GetDrawParam(out drawText, out drawTextColor, out drawFillColor);
			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			if (Shape == GraphShapes.Rectangle)
			{
				DrawRectButtonStatusB(dc, rect, drawText, drawTextColor, FontSize, BorderOn, BorderWidth, BorderColor, Fill, drawFillColor, CornerStatus, FontName);
			}
			else
				DrawRoundButtonStatusB(dc, rect, drawText, drawTextColor, FontSize, BorderOn, BorderWidth, BorderColor, Fill, drawFillColor, FontName);
		}

		/// <summary>
		/// Draws nothing in this class.
		/// </summary>
		public virtual void DrawStatusC(Object dc)
		{

		}

		public virtual void DrawStatusD(Object dc)
		{

		}

		/// <summary>
		/// A disabled button ignores the press. Otherwise it paints the pressed look into the back
		/// DC and flushes it to the screen DC, each clipped to the item. Both states are saved
		/// first and restored in reverse order, so the clips do not leak into later drawing.
		/// </summary>
		public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
		{
			if (Enable)
			{
				Object dcB = BackDC();
				Object dcG = DC();
				DrawIF.SaveState(dcG);
				DrawIF.SaveState(dcB);
				isSelected = true;
				Clip(dcB);
				DrawStatusB(dcB);
				Clip(dcG);
				Flush(dcG, dcB);
				DrawIF.RestoreState(dcB);
				DrawIF.RestoreState(dcG);

				buttonDown = true;
			}
		}

		/// <summary>
		/// Repaints the raised look the same way, then fires Activate only if the release point is
		/// still inside the button, so dragging off before release cancels. buttonDown is not
		/// checked, so any release inside activates.
		/// </summary>
		public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
		{
			if (Enable)
			{
				Object dcB = BackDC();
				Object dcG = DC();
				DrawIF.SaveState(dcG);
				DrawIF.SaveState(dcB);
				Clip(dcB);
				DrawStatusA(dcB);
				Clip(dcG);
				Flush(dcG, dcB);
				DrawIF.RestoreState(dcB);
				DrawIF.RestoreState(dcG);

				buttonDown = false;
				if (IsSelected(point, true, true))
				{
					Activate();
				}
			}
		}

		/// <summary>
		/// Repaints only when the pointer crosses the button edge, drawing straight to the screen
		/// DC without the back buffer: pressed look when inside, raised look when outside. A
		/// disabled button just clears isSelected.
		/// </summary>
		public override void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
		{
			if (Enable)
			{
				bool selected = IsSelected(point, true, true);
				if (isSelected != selected)
				{
					isSelected = selected;

					Object dcG = DC();
					DrawIF.SaveState(dcG);
					Clip(dcG);
					if (selected)
						DrawStatusB(dcG);
					else
						DrawStatusA(dcG);
					DrawIF.RestoreState(dcG);
				}
			}
			else
				isSelected = false;
		}

		/// <summary>
		/// The second click of a double click is handled as a fresh press.
		/// </summary>
		public override void MouseDoubleClick(MouseButtons button, Point point)
		{
			MouseDown(button, point);
		}

		/// <summary>
		/// The border is drawn on the full rect, which then shrinks by borderWidth on each side:
		/// 100×40 at (0,0) with width 2 becomes 96×36 at (2,2). The fill gets light and dark
		/// shading for a raised bevel. Straight corners use the square shadowed fill; any other
		/// CornerStatus uses the rounded one.
		/// </summary>
		static void DrawRectButtonStatusA(Object dc, Rectangle rect, string text, PColor textColor, int fontSize, bool borderOn, int borderWidth, PColor borderColor, bool fillOn, PColor fillColor, CornerStatuses cornerStatus, string fontName)
		{
			if (borderOn)
			{
				DrawRectBorder(dc, rect, borderWidth, borderColor, cornerStatus);
				rect.Inflate(-borderWidth, -borderWidth);
			}
			if (fillOn)
			{
				PColor lightColor = default(PColor), darkColor = default(PColor);
				GetShadeColor(fillColor, out lightColor, out darkColor);
				if (cornerStatus == CornerStatuses.Straight)
				{
					DrawIF.FillShadowedRect(dc, rect, buttonShadowSize, fillColor, lightColor, darkColor);
				}
				else
				{
					DrawIF.FillRoundShadowedRectangle(dc, rect, buttonShadowSize, fillColor, lightColor, darkColor);
				}
			}
			// CalcTextRect adds borderWidth again to the already shrunk rect: from the 96×36 rect
			// at (2,2), the offset 7 gives text at (9,9), 82×22.
			Rectangle txtRect = CalcTextRect(rect, borderOn, borderWidth, false);
			if (fontSize > 0)
			{
				DrawIF.DrawText(dc, txtRect, fontSize, text, textColor, Alignment.Center, fontName);
			}
			else
			{
				DrawIF.DrawSuitableText(dc, txtRect, text, textColor, Alignment.Center, FontStyle.Regular, fontName);
			}
		}

		static void DrawRectButtonStatusB(Object dc, Rectangle rect, string text, PColor textColor, int fontSize, bool borderOn, int borderWidth, PColor borderColor, bool fillOn, PColor fillColor, CornerStatuses cornerStatus, string fontName)
		{
			if (borderOn)
			{
				DrawRectBorder(dc, rect, borderWidth, borderColor, cornerStatus);
				rect.Inflate(-borderWidth, -borderWidth);
			}
			if (fillOn)
			{
				// Using the same dark colour for both shaded edges flattens the bevel in the
				// pressed look.
				PColor DDD = GetDarkColor(fillColor);
				if (cornerStatus == CornerStatuses.Straight)
				{
					DrawIF.FillShadowedRect(dc, rect, buttonShadowSize, fillColor, DDD, DDD);
				}
				else
				{
					DrawIF.FillRoundShadowedRectangle(dc, rect, buttonShadowSize, fillColor, DDD, DDD);
				}
			}
			// true shifts the text 5 pixels toward the top-left.
			Rectangle txtRect = CalcTextRect(rect, borderOn, borderWidth, true);
			if (fontSize > 0)
			{
				DrawIF.DrawText(dc, txtRect, fontSize, text, textColor, Alignment.Center, fontName);
			}
			else
			{
				DrawIF.DrawSuitableText(dc, txtRect, text, textColor, Alignment.Center, FontStyle.Regular, fontName);
			}
		}

		static void DrawRoundButtonStatusA(Object dc, Rectangle rect, string text, PColor textColor, int fontSize, bool borderOn, int borderWidth, PColor borderColor, bool fillOn, PColor fillColor, string fontName)
		{
			if (borderOn)
			{
				DrawRoundBorder(dc, rect, borderWidth, borderColor);
				rect.Inflate(-borderWidth, -borderWidth);
			}
			if (fillOn)
			{
				PColor lightColor = default(PColor), darkColor = default(PColor);
				GetShadeColor(fillColor, out lightColor, out darkColor);
				Rectangle pieRect = rect;
				// Angle in degrees of the rect's diagonal, atan(height/width): 100×100 gives 45
				// and 200×100 gives about 26.57. The two 180-degree pies split the ellipse at that
				// angle into a dark half and a light half. A smaller ellipse, inset by
				// buttonShadowSize, then covers the middle, so only a 5-pixel shaded ring shows.
				float percent = (float)(Math.Atan(rect.Height * 1.0 / rect.Width) * 180 / Math.PI);
				DrawIF.FillPie(dc, pieRect, -percent, 180, darkColor);
				DrawIF.FillPie(dc, pieRect, 180 - percent, 180, lightColor);
				
				Rectangle ellipseRect = rect;
				ellipseRect.Inflate(-buttonShadowSize, -buttonShadowSize);
				DrawIF.FillEllipse(dc, ellipseRect, fillColor);
			}
			Rectangle txtRect = CalcTextRect(rect, borderOn, borderWidth, false);
			// A round face also loses an eighth of its shorter side on each edge: an 80×40 text
			// rect is inset by 5, giving 70×30.
			int offset = txtRect.Width < txtRect.Height ? txtRect.Width : txtRect.Height;
			txtRect.Inflate(-offset / 8, -offset / 8);
			if (fontSize > 0)
			{
				DrawIF.DrawText(dc, txtRect, fontSize, text, textColor, Alignment.Center, fontName);
			}
			else
			{
				DrawIF.DrawSuitableText(dc, txtRect, text, textColor, Alignment.Center, FontStyle.Regular, fontName);
			}
		}

		static void DrawRoundButtonStatusB(Object dc, Rectangle rect, string text, PColor textColor, int fontSize, bool borderOn, int borderWidth, PColor borderColor, bool fillOn, PColor fillColor, string fontName)
		{
			if (borderOn)
			{
				DrawRoundBorder(dc, rect, borderWidth, borderColor);
				rect.Inflate(-borderWidth, -borderWidth);
			}
			if (fillOn)
			{
				PColor darkColor = GetDarkColor(fillColor);
				Rectangle pieRect = rect;
				float percent = (float)(Math.Atan(rect.Height * 1.0 / rect.Width) * 180 / Math.PI);
				DrawIF.FillPie(dc, pieRect, -percent, 180, darkColor);
				// Both halves are dark, so the ring shows no light side while pressed.
				DrawIF.FillPie(dc, pieRect, 180 - percent, 180, darkColor);
				
				Rectangle ellipseRect = rect;
				ellipseRect.Inflate(-buttonShadowSize, -buttonShadowSize);
				DrawIF.FillEllipse(dc, ellipseRect, fillColor);
			}
			Rectangle txtRect = CalcTextRect(rect, borderOn, borderWidth, true);
			if (fontSize > 0)
			{
				DrawIF.DrawText(dc, txtRect, fontSize, text, textColor, Alignment.Center, fontName);
			}
			else
			{
				DrawIF.DrawSuitableText(dc, txtRect, text, textColor, Alignment.Center, FontStyle.Regular, fontName);
			}
		}

		/// <summary>
		/// Example: with no action override and Enable false, the defaults give Gray text on a
		/// Black fill.
		/// </summary>
		void GetDrawParam(out string drawText, out PColor drawTextColor, out PColor drawFillColor)
		{
			drawText = Text;
			PColor enableTextClr = EnableTextClr;
			PColor disableTextClr = DisableTextClr;
			PColor enableFillClr = EnableFillClr;
			PColor disableFillClr = DisableFillClr;
			OpeButtonExtAction btnExt = GetValidAction() as OpeButtonExtAction;
			if (btnExt != null)
			{
				drawText = btnExt.Text;
				enableTextClr = btnExt.EnableTextClr;
				disableTextClr = btnExt.DisableTextClr;
				enableFillClr = btnExt.EnableFillClr;
				disableFillClr = btnExt.DisableFillClr;
			}
			drawTextColor = Enable ? enableTextClr : disableTextClr;
			drawFillColor = Enable ? enableFillClr : disableFillClr;
		}

		static void DrawRectBorder(Object dc, Rectangle rect, int borderWidth, PColor borderColor, CornerStatuses cornerStatus)
		{
			// Width and height are reduced by 1 so the outline's right and bottom edges stay
			// inside rect.
			Rectangle rect1 = new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1);

			if (cornerStatus == CornerStatuses.Straight)
				DrawIF.DrawRectangle(dc, borderColor, rect1, borderWidth);
			else
				DrawIF.DrawRoundRectangle(dc, rect1, borderColor, borderWidth);
		}

		static void DrawRoundBorder(Object dc, Rectangle rect, int borderWidth, PColor borderColor)
		{
			Rectangle rect1 = rect;
			// Insets by borderWidth − 1: a width-3 pen is drawn on an ellipse 2 pixels inside on
			// each side, keeping most of the stroke within rect.
			rect1.Inflate(-borderWidth + 1, -borderWidth + 1);
			DrawIF.DrawEllipse(dc, rect1, borderColor, borderWidth);
		}

		static Rectangle CalcTextRect(Rectangle rect, bool borderOn, int borderWidth, bool buttonDown)
		{

			// With the border on at width 2, offset is 7, so rect (0,0,100,40) yields (7,7,86,26);
			// pressed, it moves to (2,2,86,26).
			int offset = borderOn ? borderWidth + buttonShadowSize : buttonShadowSize;
			//文本显示位置
			Rectangle txtRect = new Rectangle(
				rect.X + offset,
				rect.Y + offset,
				rect.Width - offset * 2,
				rect.Height - offset * 2);

			if (buttonDown)
			{
				txtRect.Offset(-buttonShadowSize, -buttonShadowSize);
			}
			return txtRect;
		}
	}

	/// <summary>
	/// Replaces only the button's text and its enabled and disabled colours; shape, border, font
	/// and the click action always come from the OpeButton.
	/// </summary>
	public class OpeButtonExtAction : GraphExtAction
	{
		public string Text { get; set; } = "";
		public PColor EnableTextClr { get; set; } = PColor.White;
		public PColor DisableTextClr { get; set; } = PColor.Gray;
		public PColor EnableFillClr { get; set; } = PColor.Gray;
		public PColor DisableFillClr { get; set; } = PColor.Black;
		public OpeButtonExtAction()
		{

		}
		public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			base.SetSetting(setting, resMgr, eventMgr);
			Text = (string)ParamHelper.GetParamValue(setting, "Text", typeof(string));
			EnableTextClr = (PColor)ParamHelper.GetParamValue(setting, "EnableTextClr", typeof(PColor));
			DisableTextClr = (PColor)ParamHelper.GetParamValue(setting, "DisableTextClr", typeof(PColor));
			EnableFillClr = (PColor)ParamHelper.GetParamValue(setting, "EnableFillClr", typeof(PColor));
			DisableFillClr = (PColor)ParamHelper.GetParamValue(setting, "DisableFillClr", typeof(PColor));
		}
	}
}
