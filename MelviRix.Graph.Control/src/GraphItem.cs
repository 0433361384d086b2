/*
 * Builds graph items from tab-separated setting lines and draws their borders and images.
 * GraphItem.SetSetting reads optional ID, visibility, position and size parameters through
 * ParamHelper. It then cuts the lines into one block for its Action and one block per extended
 * action, and creates each extended action by reflection from a type named after the concrete item
 * class. Setup passes the data provider and display setting to the Action and to whatever extended
 * actions exist at that moment, so it must run after SetSetting for the created extended actions
 * to receive them. Subclasses query IsVisible and GetValidAction for the actions' state, and the
 * static DrawBorder and DrawImage helpers paint through Drawer.DrawIF.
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
    public abstract class GraphItem : GraphObj, IGraph
    {
        public int ID
        {
            get;
            set;
        }

        public GraphAction Action
        {
            get;
            set;
        } = new GraphAction();

        /// <summary>
        /// Extended actions are kept in the order their blocks appear in the settings.
        /// GetValidAction returns the first valid one, so this order decides precedence. SetSetting
        /// clears and refills the list.
        /// </summary>
        public List<GraphExtAction> ExtActions = new List<GraphExtAction>();

        /// <summary>
        /// Both are assigned only by Setup and stay null until it runs.
        /// </summary>
        protected IDataProvider dataProvider;
        protected DisplaySetting dispSetting;

        public GraphItem()
            : base(null, 0, 0, 0, 0)
        {
        }

        /// <summary>
        /// The same provider and setting go to the Action and to each extended action currently in
        /// ExtActions. Actions that SetSetting adds later are not reached unless Setup is called
        /// again.
        /// </summary>
        public virtual void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
        {
            this.dataProvider = dataProvider;
            this.dispSetting = displaySetting;

            // Actionのセットアップ
            Action.Setup(dataProvider, displaySetting);

            // ExActionのセットアップ
            ExtActions.ForEach(a => a.Setup(dataProvider, displaySetting));
        }

        /// <summary>
        /// Each scalar parameter is applied only if its line exists, so an absent parameter keeps
        /// its current value. Lines are read as a name, a tab, then the value.
        /// </summary>
        public virtual void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            // ID
            if (ParamHelper.IsParamExist(setting, "ID") == true)
            {
                ID = (int)ParamHelper.GetParamValue(setting, "ID", typeof(int));
            }
            // ビジブル
            if (ParamHelper.IsParamExist(setting, "Visible") == true)
            {
                Visible = (bool)ParamHelper.GetParamValue(setting, "Visible", typeof(bool));
            }
            // X
            if (ParamHelper.IsParamExist(setting, "X") == true)
            {
                X = (int)ParamHelper.GetParamValue(setting, "X", typeof(int));
            }
            // Y
            if (ParamHelper.IsParamExist(setting, "Y") == true)
            {
                Y = (int)ParamHelper.GetParamValue(setting, "Y", typeof(int));
            }
            // Width
            if (ParamHelper.IsParamExist(setting, "Width") == true)
            {
                Width = (int)ParamHelper.GetParamValue(setting, "Width", typeof(int));
            }
            // Height
            if (ParamHelper.IsParamExist(setting, "Height") == true)
            {
                Height = (int)ParamHelper.GetParamValue(setting, "Height", typeof(int));
            }

            // Actionのセットアップ

            List<string> lineList = new List<string>();
            // The Action block runs from the first line starting with ActAttribute through the
            // first line starting with CondEnd, both included, and scanning stops there. A CondEnd
            // line ends the scan even if no ActAttribute line came before it, and if neither
            // marker exists the Action receives an empty list.
            String lineHead = "ActAttribute";
            String lineTail = "CondEnd";
            bool readStart = false;

            foreach (var line in setting)
            {
                if (line.StartsWith(lineHead))
                {
                    readStart = true;
                    lineList.Add(line);
                }
                else if (line.StartsWith(lineTail))
                {
                    lineList.Add(line);
                    break;
                }
                else if (readStart == true)
                {
                    lineList.Add(line);
                }
            }

            Action.SetSetting(lineList, resMgr, eventMgr);

            // ExActionのセットアップ

            ExtActions.Clear();
            // The same list object is reused to collect the extended-action blocks.
            lineList.Clear();

            // Each extended-action block holds the lines after an ExtActBegin marker up to and
            // including the next ExtActEnd line; the begin marker itself is not passed on. Several
            // blocks yield several actions. Because readStart is never reset, lines between an end
            // marker and the next begin marker are collected into the following block.
            lineHead = "ExtActBegin";
            lineTail = "ExtActEnd";
            readStart = false;

            foreach (var line in setting)
            {
                if (line.StartsWith(lineHead))
                {
                    readStart = true;
                }
                else if (line.StartsWith(lineTail))
                {
                    lineList.Add(line);
                    // CreateExtAction can return null, and a null result is not added to the list.
                    var oneAction = CreateExtAction(lineList, resMgr, eventMgr);
                    if (oneAction != null)
                    {
                        ExtActions.Add(oneAction);
                    }
                    lineList.Clear();
                }
                else if (readStart == true)
                {
                    lineList.Add(line);
                }
            }
        }

        /// <summary>
        /// This is an overridable hook; the base does nothing, whatever the flush flag.
        /// </summary>
        public virtual void UpdateData(bool flush = true)
        {
        }

        /// <summary>
        /// The action type is resolved by appending ExtAction to the runtime class's full name, so
        /// MelviRix.Graph.Control.Line gives MelviRix.Graph.Control.LineExtAction. Type.GetType
        /// with a name that isn't assembly-qualified searches only the calling assembly and the
        /// core library. The method returns null when no such type exists or when creation or the
        /// cast fails.
        /// </summary>
        protected GraphExtAction CreateExtAction(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            GraphExtAction ret = null;

            try
            {
                Type _type = Type.GetType(this.GetType().FullName + "ExtAction");
                if (_type != null)
                {
                    ret = (GraphExtAction)Activator.CreateInstance(_type);

                    if (ret != null)
                    {
                        // An exception from SetSetting is swallowed, but ret is already assigned,
                        // so the instance is returned with its settings only partly applied.
                        ret.SetSetting(setting, resMgr, eventMgr);
                    }
                }
            }
            catch
            { }

            return ret;
        }

        protected bool IsVisible()
        {
            // Visibility comes from the Action's evaluated result, not from the Visible property
            // set in SetSetting.
            return Action.CalcActionResult();
        }

        protected GraphExtAction GetValidAction()
        {
            GraphExtAction ret = null;

            // The loop stops at the first action whose IsValid is true, so earlier blocks take
            // precedence. An empty list, or one with no valid action, gives null.
            for (int i = 0; (ret == null) && (i < ExtActions.Count); i++)
            {
                if (ExtActions[i].IsValid())
                {
                    ret = ExtActions[i];
                }
            }

            return ret;
        }

        /// <summary>
        /// The fill is drawn before the outline so the border stays on top. lineSize only decides
        /// whether a border is drawn; the pen width passed is always 1.
        /// </summary>
        public static void DrawBorder(object dc, Rectangle rect, PColor lineColor, int lineSize, PColor fillColor, bool fill)
        {
            if (fill == true)
            {
                Drawer.DrawIF.FillRectangle(dc, fillColor, rect);
            }
            if (lineSize > 0)
            {
                // Width and height shrink by one so the right and bottom edges fall inside rect;
                // for example, (0,0,10,10) is outlined as (0,0,9,9).
                Rectangle _rect = new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                Drawer.DrawIF.DrawRectangle(dc, lineColor, _rect, 1);
            }
        }

        /// <summary>
        /// The placement is picked by config, and any other value draws nothing. The source
        /// rectangle covers the whole bitmap in every mode except Normal.
        /// </summary>
        public static void DrawImage(object dc, Rectangle rect, PBitmap bitmap, ImageConfigs config)
        {
            int width = bitmap.BitmapSize.Width;
            int height = bitmap.BitmapSize.Height;
            Rectangle src = new Rectangle(0, 0, width, height);

            if (config == ImageConfigs.Normal)
            {
                // Normal draws the bitmap unscaled at the top-left, cut to the smaller size on
                // each axis. For example, an 80x20 bitmap in a 50x30 rect draws its left 50x20
                // pixels.
                int tmpWidth = (rect.Width < width) ? rect.Width : width;
                int tmpHeight = (rect.Height < height) ? rect.Height : height;
                Drawer.DrawIF.DrawBitmap(dc, bitmap, new Rectangle(rect.Left, rect.Top, tmpWidth, tmpHeight), new Rectangle(0, 0, tmpWidth, tmpHeight));
            }
            else if (config == ImageConfigs.Center)
            {
                // The bitmap is centered at its natural size without scaling, so a larger bitmap
                // spills outside rect. For example, rect (0,0,100,100) and a 40x20 bitmap give dst
                // (30,40,40,20).
                int x = rect.Left + rect.Width / 2;
                int y = rect.Top + rect.Height / 2;
                Rectangle dst = new Rectangle(x - width / 2, y - height / 2, width, height);
                Drawer.DrawIF.DrawBitmap(dc, bitmap, dst, src);
            }
            else if (config == ImageConfigs.Stretch)
            {
                Drawer.DrawIF.DrawBitmap(dc, bitmap, rect, src);
            }
            else if (config == ImageConfigs.StretchFixRatio)
            {
                double ratioX = rect.Width * 1d / width;
                double ratioY = rect.Height * 1d / height;
                // Using the smaller ratio keeps the aspect ratio and fits both sides. For example,
                // rect (0,0,200,100) and a 100x100 bitmap give ratio 1 and dst (50,0,100,100).
                double ratio = ratioX < ratioY ? ratioX : ratioY;
                int x = rect.Left + rect.Width / 2;
                int y = rect.Top + rect.Height / 2;
                Rectangle dst = new Rectangle(x - (int)(ratio * width / 2), y - (int)(ratio * height / 2), (int)(ratio * width), (int)(ratio * height));
                Drawer.DrawIF.DrawBitmap(dc, bitmap, dst, src);
            }
            else if (config == ImageConfigs.FitWidth)
            {
                // FitWidth stretches only horizontally to rect's width and keeps the bitmap's own
                // height; FitHeight below does the reverse.
                Rectangle dst = new Rectangle(rect.Left, rect.Top, rect.Width, height);
                Drawer.DrawIF.DrawBitmap(dc, bitmap, dst, src);
            }
            else if (config == ImageConfigs.FitHeight)
            {
                Rectangle dst = new Rectangle(rect.Left, rect.Top, width, rect.Height);
                Drawer.DrawIF.DrawBitmap(dc, bitmap, dst, src);
            }
        }
    }

    /// <summary>
    /// Static helpers for creating items by class name and reading name, tab, value setting lines.
    /// </summary>
    class ParamHelper
    {
        public static GraphItem CreatePart(string name, List<string> settingList)
        {
            GraphItem obj = null;
            // Item types are looked up by simple name inside this namespace. An unknown name gives
            // null, and a found type that is not a GraphItem makes the cast throw.
            Type type = Type.GetType("MelviRix.Graph.Control." + name);
            if (type != null)
            {
                obj = (GraphItem)Activator.CreateInstance(type);
            }
            return obj;
        }

        public static bool IsParamExist(List<string> settingList, string param)
        {
            // Matching on the name plus a tab keeps X from matching a line such as XOffset. A
            // matching line is never empty, so this only tells whether any line matched.
            string line = settingList.Where(line1 => line1.StartsWith(param + "\t")).FirstOrDefault();

            return !(string.IsNullOrEmpty(line));
        }

        public static object GetParamValue(List<string> settingList, string param, Type type)
        {
            object value = null;

            // Only the first matching line is used; later duplicates are ignored.
            string line = settingList.Where(line1 => line1.StartsWith(param + "\t")).FirstOrDefault();
            if (string.IsNullOrEmpty(line) == false)
            {
                var parts = AnalyzeParam(line);
                try
                {
                    // A bool is true only for the exact text On; any other value gives false.
                    if (type == typeof(bool))
                    {
                        value = (parts[1] == "On");
                    }
                    else if (type == typeof(int))
                    {
                        value = int.Parse(parts[1]);
                    }
                    else if (type == typeof(double))
                    {
                        value = double.Parse(parts[1]);
                    }
                    else if (type == typeof(PColor))
                    {
                        // A color line with a name and one field gives PColor(0,0,0,0), and a name
                        // plus three fields gives an RGB color. Any other field count leaves value
                        // null.
                        if (parts.Length == 2)
                        {
                            value = new PColor(0, 0, 0, 0);
                        }
                        else if (parts.Length == 4)
                        {
                            value = new PColor(int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                        }
                    }
                    else if (type == typeof(String))
                    {
                        value = parts[1];
                    }
                    else if (type.BaseType == typeof(Enum))
                    {
                        // Enum types are detected through their base type and parsed by member
                        // name, case-sensitively.
                        value = Enum.Parse(type, parts[1]);
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures are written to the console and return null, and so does an
                    // unsupported type. Callers that unbox the result must expect null.
                    Console.WriteLine("Unknown type in ParamHelper.GetParamValue(). Exception:{0}", ex.Message);
                }
            }

            return value;
        }

        public static string[] AnalyzeParam(string param)
        {
            // Empty fields are kept, so a name, a tab, a value and two more tabs split into four
            // parts.
            var parts = param.Split('\t');

            return parts;
        }

        public static int PointsToPixels(double points)
        {
            // This uses 4/3 pixels per point (96 pixels against 72 points per inch) and truncates,
            // so 10 points give 13 pixels, and converting 13 pixels back gives 9 points.
            return (int)(points * (4.0d / 3.0d));
        }

        public static int PixelsToPoints(double pixels)
        {
            return (int)(pixels * (3.0d / 4.0d));
        }

        /// <summary>
        /// The result is in seconds. msec is tested before sec because every msec string also ends
        /// with sec. For example, 500msec gives 0.5, 2min gives 120, and 1month counts as 30 days,
        /// 2592000. A string with no known suffix gives 1.0, while a non-numeric prefix makes
        /// double.Parse throw.
        /// </summary>
        public static double ParseTimeString(string timeStr)
        {
            double value = 1;

            if (timeStr.EndsWith("msec") == true)
            {
                value = double.Parse(timeStr.Substring(0, timeStr.Length - 4)) / 1000.0;
            }
            else if (timeStr.EndsWith("sec") == true)
            {
                value = double.Parse(timeStr.Substring(0, timeStr.Length - 3));
            }
            else if (timeStr.EndsWith("min") == true)
            {
                value = double.Parse(timeStr.Substring(0, timeStr.Length - 3)) * 60.0;
            }
            else if (timeStr.EndsWith("hour") == true)
            {
                value = double.Parse(timeStr.Substring(0, timeStr.Length - 4)) * 3600.0;
            }
            else if (timeStr.EndsWith("day") == true)
            {
                value = double.Parse(timeStr.Substring(0, timeStr.Length - 3)) * 3600.0 * 24.0;
            }
            else if (timeStr.EndsWith("month") == true)
            {
                value = double.Parse(timeStr.Substring(0, timeStr.Length - 5)) * 3600.0 * 24.0 * 30.0;
            }
            else
            {
                value = 1.0;
            }

            return value;
        }
    }
}
