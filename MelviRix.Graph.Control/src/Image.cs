/*
 * Shows a picture from the resource manager inside a graph item, with an optional background fill
 * and an outline. SetSetting loads the picture by name and clears the cached bitmap. The next
 * DrawPrivate copies the picture into a PBitmap once, then reuses it. When GetValidAction returns
 * an ImageExtAction, that action's bitmap, layout and back colour replace the item's own.
 */
using MelviRix.Graph.Core;
using MelviRix.Platform;
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Platform.Drawer;


namespace MelviRix.Graph.Control
{
	public class Image : GraphItem
	{
		public string BasePictName { get; set; } = "Picture.png";
		public ImageConfigs ImageConfig { get; set; } = ImageConfigs.Stretch;
		public bool Fill { get; set; }

		/// <summary>
		/// Off-screen copy of image, rebuilt lazily by DrawPrivate; it stays null while image is
		/// null.
		/// </summary>
		protected PBitmap bitmap;
		protected System.Drawing.Image image;

		public Image()
		{

		}

		public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			base.SetSetting(setting, resMgr, eventMgr);
			BasePictName = (string)ParamHelper.GetParamValue(setting, "BasePictName", typeof(string));
			ImageConfig = (ImageConfigs)ParamHelper.GetParamValue(setting, "ImageConfig", typeof(ImageConfigs));
			BackColor = (PColor)ParamHelper.GetParamValue(setting, "BgColorDef", typeof(PColor));
			// Fill is true only when the "BgColor" parameter is exactly "SelectColor"; any other
			// value leaves the background unfilled.
			Fill = (string)ParamHelper.GetParamValue(setting, "BgColor", typeof(string)) == "SelectColor";

			// An empty name leaves image null, so DrawPrivate builds no bitmap and draws only the
			// border.
			if (BasePictName.Length > 0)
			{
				this.image = resMgr.GetImage(BasePictName);
			}
			else
			{
				this.image = null;
			}
			// Clearing the bitmap makes the next draw rebuild it from the newly loaded image
			// instead of the old one.
			this.bitmap = null;
		}

		public override void DrawPrivate(Object dc)
		{
			// The bitmap is built once on first draw and reused until a new setting clears it.
			if (this.bitmap == null && image != null)
			{
				// The copy takes the target's DPI, so GDI+ draws it at one image pixel per device
				// pixel into a bitmap sized exactly image.Width by image.Height.
				Bitmap cimage = new Bitmap(image);
				cimage.SetResolution(((Graphics)dc).DpiX, ((Graphics)dc).DpiY);
				this.bitmap = new PBitmap(dc, image.Width, image.Height);
				bitmap.GetDC();
				((Graphics)bitmap.DC()).DrawImage(cimage, new Point(0, 0));
				bitmap.ReleaseDC();
			}

			// Every entry in ExtActions, not just the active one, builds its bitmap here, and each
			// entry must be an ImageExtAction or the cast throws.
			ExtActions.ForEach(delegate (GraphExtAction action)
			{
				((ImageExtAction)action).SetupImage(dc);
			});

			PBitmap drawBitmap = this.bitmap;
			ImageConfigs imageConfig = ImageConfig;
			PColor backColor = BackColor;
			ImageExtAction imgExt = GetValidAction() as ImageExtAction;
			if (imgExt != null)
			{
				drawBitmap = imgExt.bitmap;
				imageConfig = imgExt.ImageConfig;
				backColor = imgExt.BackColor;
			}
			Rectangle rect = new Rectangle();
			GetLocation(out rect);
			// Outline drawn with ForeColor at width 0; the background is filled only when Fill is
			// set.
			DrawBorder(dc, rect, ForeColor, 0, backColor, Fill);
			if (drawBitmap != null)
			{
				DrawImage(dc, rect, drawBitmap, imageConfig);
			}
		}
	}

	public class ImageExtAction : GraphExtAction
	{
		public string BasePictName { get; set; } = "Picture.png";
		public ImageConfigs ImageConfig { get; set; } = ImageConfigs.Stretch;
		public PBitmap bitmap;
		public System.Drawing.Image image;
		public PColor BackColor { get; set; } = PColor.White;
		public ImageExtAction()
		{

		}
		public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			base.SetSetting(setting, resMgr, eventMgr);
			BasePictName = (string)ParamHelper.GetParamValue(setting, "BasePictName", typeof(string));
			ImageConfig = (ImageConfigs)ParamHelper.GetParamValue(setting, "ImageConfig", typeof(ImageConfigs));
			BackColor = (PColor)ParamHelper.GetParamValue(setting, "BgColorDef", typeof(PColor));
			if (BasePictName.Length > 0)
			{
				this.image = resMgr.GetImage(BasePictName);
			}
			else
			{
				this.image = null;
			}
			this.bitmap = null;
		}

		/// <summary>
		/// Builds this action's bitmap once from its image, at the image's size, drawing it
		/// straight from the image with no DPI adjustment.
		/// </summary>
		public void SetupImage(Object dc)
		{
			if (this.bitmap == null && image != null)
			{
				this.bitmap = new PBitmap(dc, image.Width, image.Height);
				bitmap.GetDC();
				((Graphics)bitmap.DC()).DrawImage(image, new Point(0, 0));
				bitmap.ReleaseDC();
			}
		}
	}
}
