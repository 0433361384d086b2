/*
 * Holds one screen: its own background and optional base picture, plus child parts built from a
 * flat list of setting lines. SetSetting discards the current children and splits the list into
 * blocks that each begin with a PartsType line and end at a blank line. A Board block sets the
 * screen itself, every other block becomes a child part, and the screen is then redrawn. Setup and
 * UpdateData are passed on to each child that is a GraphItem, and DrawPrivate converts the base
 * image to a bitmap on its first draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Control
{
	//Defines items in screen. may bundle the graphobjs
	public class Board : GraphItem
	{
		//property
		public int DisplayNo { get; set; } = 1;
		public string ScreenName { get; set; } = "";
		public bool Fill { get; set; }
		public bool BasePictureOn { get; set; }
		public string BasePictName { get; set; } = "";
		public ImageConfigs BasePicLoc { get; set; } = ImageConfigs.Stretch;
		/// <summary>
		/// This caches the converted image and is reset to null whenever the settings change, so
		/// the next draw rebuilds it.
		/// </summary>
		protected PBitmap bitmap;
		protected System.Drawing.Image image = null;

		public Board()
			: base()
		{

		}

		public override void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
		{
			base.Setup(dataProvider, displaySetting);
			foreach (GraphObj g in children)
			{
				if(g is GraphItem)
				{
					(g as GraphItem).Setup(dataProvider, displaySetting);
				}
			}
		}

		public override void SetSetting(List<string> settingList, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			// DisplayNo is read from the whole list. The children are then cleared, so each call
			// replaces the screen's parts instead of adding to them.
			DisplayNo = (int)ParamHelper.GetParamValue(settingList, "DisplayNo", typeof(int));

			//remove all snigle items
			RemoveAllGraph();

			//Organize String list to each item type
			List<string> items = new List<string>();
			string partType = "";
			foreach (string s in settingList)
			{
				// A block is handled only when a blank line follows it, so the last block needs a
				// trailing blank line; a block with no lines after its PartsType line is skipped.
				if (string.IsNullOrEmpty(s))
				{
					// blank line detected
					if (items.Count > 0 && partType.Length > 0)
					{
						if (partType == "Board")
						{
							//Set Board Properpty
							SetSettingInner(items, resMgr);

						}
						else
						{
							// Part types for which CreatePart returns null are dropped without
							// error.
							GraphItem part = ParamHelper.CreatePart(partType, items);
							if (part != null)
							{
								part.SetSetting(items,resMgr,eventMgr);
								AddGraph(part);
							}
						}
					}
					// Clearing the type makes every line after a blank line be ignored until the
					// next PartsType line.
					partType = "";
				}
				else if (partType.Length == 0 && s.StartsWith("PartsType\t"))
				{
					string[] buf = ParamHelper.AnalyzeParam(s);
					// A PartsType line that does not split into exactly a key and a value starts
					// no block. A PartsType line met inside a block is kept as an ordinary line.
					if (buf.Length == 2)
					{
						partType = buf[1];
						items.Clear();
					}
				}
				else if (partType.Length > 0)
				{
					items.Add(s);
				}
			}

			//Do Draw all
			Display();
		}

		public override void UpdateData(bool flush = true)
		{
			// A hidden screen skips data updates for all its parts.
			if (Visible)
			{
				foreach (GraphObj g in children)
				{
					if (g is GraphItem)
					{
						(g as GraphItem).UpdateData();
					}
				}
			}

		}



		public override void DrawPrivate(object dc)
		{
			base.DrawPrivate(dc);

			if (bitmap == null)
			{
				if (image != null)
				{
					Bitmap bmp = new Bitmap(image);
					// The copy takes the target's DPI, so drawing it at a point keeps its pixel
					// size. dc must be a System.Drawing.Graphics, or the cast throws.
					bmp.SetResolution((float)((System.Drawing.Graphics)dc).DpiX, (float)((System.Drawing.Graphics)dc).DpiY);
					bitmap = new PBitmap(dc, image.Width, image.Height);
					bitmap.GetDC();
					(bitmap.DC() as System.Drawing.Graphics).DrawImage(bmp, new System.Drawing.Point(0, 0));
					bitmap.ReleaseDC();
				}
			}

			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			// The black one-pixel border is always drawn; the back color fills it only when Fill
			// is set.
			DrawBorder(dc, rect, new PColor(0,0,0), 1, BackColor, Fill);

			if (BasePictureOn)
			{
				if (bitmap != null)
				{
					// The picture is drawn over the border box only when it is switched on and an
					// image was found.
					DrawImage(dc, rect, bitmap, BasePicLoc);
				}
			}

		}

		private void SetSettingInner(List<string> setting, ResourceManager resMgr)
		{
			ScreenName = (string)ParamHelper.GetParamValue(setting, "ScreenName", typeof(string));
			Width = (int)ParamHelper.GetParamValue(setting, "Width", typeof(int));
			Height = (int)ParamHelper.GetParamValue(setting, "Height", typeof(int));
			// Fill is true only for the literal value "SelectColor".
			Fill = (string)ParamHelper.GetParamValue(setting, "BgColor", typeof(string)) == "SelectColor";
			BackColor = (PColor)ParamHelper.GetParamValue(setting, "BgColorDef", typeof(PColor));
			BasePictureOn = (bool)ParamHelper.GetParamValue(setting, "BasePict", typeof(bool));
			BasePictName = (string)ParamHelper.GetParamValue(setting, "BasePictName", typeof(string));
			BasePicLoc = (ImageConfigs)ParamHelper.GetParamValue(setting, "ImageConfig", typeof(ImageConfigs));

			// An empty picture name clears the image, so BasePictureOn then draws no picture.
			if (BasePictName.Length > 0)
			{
				image = resMgr.GetImage(BasePictName);
			}
			else
			{
				image = null;
			}
			bitmap = null;
		}
	}
}
