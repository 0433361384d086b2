/*
 * A straight line item that reads its endpoints, width, line type, arrow style and color from
 * setting lines and draws them through Drawer.DrawIF. After the base settings are applied, the
 * line replaces the item's position and size with a box derived from its endpoints. It draws only
 * when its Action evaluates to true. LineExtAction is the type GraphItem.CreateExtAction finds for
 * this class by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;
using MelviRix.Graph.Core;
using MelviRix.Data.Core;

namespace MelviRix.Graph.Control
{
    /// <summary>線(直線のみ)を表すクラスです。</summary>
    public class Line : GraphItem
    {
        /// <summary>
        /// The color is stored in the inherited BackColor, so setting either one changes both.
        /// </summary>
        public PColor LineColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }
        public LineTypes LineType
        {
            get;
            set;
        }
        public int LineWidth
        {
            get;
            set;
        }
        public LineArrow LineArrow
        {
            get;
            set;
        }
        public Point Start
        {
            get;
            set;
        }
        public Point End
        {
            get;
            set;
        }

        /// <summary>コンストラクタです。</summary>
        public Line()
        {
            BackColor = PColor.Black;
            LineType = LineTypes.Normal;
            LineWidth = 1;
            LineArrow = LineArrow.Disable;
        }

        public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            // The base runs first, so any X, Y, Width and Height it reads are then replaced by the
            // bounds computed below.
            base.SetSetting(setting, resMgr, eventMgr);

            // Unlike the base parameters, these are read unconditionally. Unboxing a null result
            // to int or an enum throws, so LineType, LineWidth, LineArrow and the four coordinates
            // must be present and parsable.
            LineType = (LineTypes)ParamHelper.GetParamValue(setting, "LineType", typeof(LineTypes));
            LineWidth = (int)ParamHelper.GetParamValue(setting, "LineWidth", typeof(int));
            LineArrow = (LineArrow)ParamHelper.GetParamValue(setting, "LineArrow", typeof(LineArrow));
            Start = new Point((int)ParamHelper.GetParamValue(setting, "StartX", typeof(int)), (int)ParamHelper.GetParamValue(setting, "StartY", typeof(int)));
            End = new Point((int)ParamHelper.GetParamValue(setting, "EndX", typeof(int)), (int)ParamHelper.GetParamValue(setting, "EndY", typeof(int)));

            // The bounding box includes both endpoints and the line's width, e.g. (10,5) to (3,5)
            // gives X=3, Width=8, Height=1 at width 1, and X=1, Width=12, Height=5 at width 5.
            Width = Math.Abs(Start.X - End.X) + LineWidth;
            Height = Math.Abs(Start.Y - End.Y) + LineWidth;
            X = Math.Min(Start.X, End.X) - LineWidth / 2;
            Y = Math.Min(Start.Y, End.Y) - LineWidth / 2;

            LineColor = (PColor)ParamHelper.GetParamValue(setting, "LineColorDef", typeof(PColor));
        }

        public override void DrawPrivate(object dc)
        {
            if (IsVisible() == true)
            {
                // Start and End are passed unchanged, so the line is drawn at its setting
                // coordinates, not relative to X and Y.
                Drawer.DrawIF.DrawArrowLine(dc, Start, End, LineColor, LineType, LineArrow, LineWidth);
            }
        }
    }

    public class LineExtAction : GraphExtAction
    {
        /// <summary>
        /// This only forwards to the base; its class name is what lets CreateExtAction resolve it
        /// for Line.
        /// </summary>
        public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            base.SetSetting(setting, resMgr, eventMgr);
        }
    }
}
