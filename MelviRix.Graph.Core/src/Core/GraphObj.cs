using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Node of the retained-mode scene graph. X and Y are in the coordinate space of the parent's
    /// children (see Transformation); GetLocation gives the rectangle in root (pane) coordinates,
    /// where drawing happens. Mouse points handed to a node are in the same space as its X and Y.
    /// </summary>
    public class GraphObj
    {
        public GraphObj parent;
        public List<GraphObj> children = new List<GraphObj>();
        public GraphObj target;

        /// <summary>Point where the current drag began (shared by all objects).</summary>
        public static Point dragPoint;
        public static Point preMousePos;

        protected int x;
        protected int y;
        protected int width;
        protected int height;

        public bool Visible = true;
        public bool Enable = true;
        public bool active;
        public bool isSelected;
        public bool isPrint;
        public int borderWidth;
        public FillMode fillMode = FillMode.Fill;
        public int FontSize = 12;
        public PColor ForeColor = PColor.Black;
        public PColor BackColor = PColor.LightGray;
        public double xScale = 1.0;
        public double yScale = 1.0;
        public object Tag;

        public EventHandler Activated;
        public EventHandler ValueChanged;
        public EventHandler ContextActivated;
        public EventHandler Scrolled;

        private GraphObj hover;

        public GraphObj(GraphObj parent, int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            if (parent != null)
            {
                ForeColor = parent.ForeColor;
                BackColor = parent.BackColor;
                FontSize = parent.FontSize;
                xScale = parent.xScale;
                yScale = parent.yScale;
                isPrint = parent.isPrint;
                parent.AddGraph(this);
            }
        }

        public GraphObj(GraphObj parent)
            : this(parent, 0, 0, 0, 0)
        {
        }

        #region Geometry
        public int X { get { return x; } set { x = value; } }
        public int Y { get { return y; } set { y = value; } }
        public int Width { get { return width; } set { width = value; } }
        public int Height { get { return height; } set { height = value; } }

        public Rectangle Rect
        {
            get { return new Rectangle(x, y, width, height); }
            set { x = value.X; y = value.Y; width = value.Width; height = value.Height; }
        }

        /// <summary>Rectangle in root coordinates.</summary>
        public void GetLocation(out Rectangle rect)
        {
            Point origin;
            GetOrigin(out origin);
            rect = new Rectangle(origin.X + x, origin.Y + y, width, height);
        }

        /// <summary>Root position of the coordinate space this object's X and Y are given in.</summary>
        public void GetOrigin(out Point origin)
        {
            if (parent == null)
            {
                origin = Point.Empty;
                return;
            }
            parent.GetChildOrigin(out origin);
        }

        /// <summary>Root position of the coordinate space of this object's children.</summary>
        public void GetChildOrigin(out Point origin)
        {
            GetOrigin(out origin);
            Point t = Transformation();
            origin.X -= t.X;
            origin.Y -= t.Y;
        }

        /// <summary>
        /// Offset that turns a point given in this object's own space (the parent's child space)
        /// into the space of its children.
        /// </summary>
        public virtual Point Transformation()
        {
            return new Point(-x, -y);
        }

        /// <summary>Clip rectangle in root coordinates: own location within the parent's clip.</summary>
        public virtual void GetClipRect(out Rectangle rect)
        {
            GetLocation(out rect);
            if (parent != null)
            {
                Rectangle prect;
                parent.GetClipRect(out prect);
                rect.Intersect(prect);
            }
        }

        public int RootToChildX(int rx)
        {
            Point o;
            GetChildOrigin(out o);
            return rx - o.X;
        }

        public int ChildToRootX(int cx)
        {
            Point o;
            GetChildOrigin(out o);
            return cx + o.X;
        }

        public virtual void GetRSize(out long width, out long height)
        {
            width = this.width;
            height = this.height;
        }

        public int XS(int v)
        {
            return (int)(v * xScale);
        }

        public int YS(int v)
        {
            return (int)(v * yScale);
        }

        public virtual void SetScale(bool print, double xScale, double yScale)
        {
            this.isPrint = print;
            this.xScale = xScale;
            this.yScale = yScale;
            foreach (GraphObj child in children.ToArray())
                child.SetScale(print, xScale, yScale);
        }

        public virtual void SetSize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
        #endregion

        #region Tree
        public GraphObj GetParent()
        {
            return parent;
        }

        public GraphObj GetParent(Type type)
        {
            for (GraphObj p = parent; p != null; p = p.parent)
                if (type.IsInstanceOfType(p))
                    return p;
            return null;
        }

        public GraphPane GetPane()
        {
            GraphObj o = this;
            while (o.parent != null)
                o = o.parent;
            return o as GraphPane;
        }

        /// <summary>First child of the type: direct children first, then their descendants.</summary>
        public GraphObj GetChild(Type type)
        {
            foreach (GraphObj child in children)
                if (type.IsInstanceOfType(child))
                    return child;
            foreach (GraphObj child in children)
            {
                GraphObj found = child.GetChild(type);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The no-th direct child of the type (from 0).</summary>
        public GraphObj GetChild(int no, Type type)
        {
            int n = 0;
            foreach (GraphObj child in children)
            {
                if (type.IsInstanceOfType(child))
                {
                    if (n == no)
                        return child;
                    n++;
                }
            }
            return null;
        }

        public int GetChildNum(Type type = null)
        {
            if (type == null)
                return children.Count;
            int n = 0;
            foreach (GraphObj child in children)
                if (type.IsInstanceOfType(child))
                    n++;
            return n;
        }

        public int GetVisbileChildNum(Type type)
        {
            int n = 0;
            foreach (GraphObj child in children)
                if (type.IsInstanceOfType(child) && child.Visible)
                    n++;
            return n;
        }

        /// <summary>Index of this object among its parent's children (of the type, when given).</summary>
        public int GetChildNo(Type type = null)
        {
            if (parent == null)
                return -1;
            int n = 0;
            foreach (GraphObj child in parent.children)
            {
                if (child == this)
                    return n;
                if (type == null || type.IsInstanceOfType(child))
                    n++;
            }
            return -1;
        }

        public void AddGraph(GraphObj child)
        {
            if (child.parent != null && child.parent != this)
                child.parent.RemoveGraph(child);
            child.parent = this;
            if (!children.Contains(child))
                children.Add(child);
        }

        public void RemoveGraph(GraphObj child)
        {
            if (child == null)
                return;
            children.Remove(child);
            if (target == child)
                target = null;
            if (hover == child)
                hover = null;
            if (child.parent == this)
                child.parent = null;
        }

        public void RemoveAllGraph()
        {
            foreach (GraphObj child in children.ToArray())
                RemoveGraph(child);
        }

        public GraphObj GetTarget()
        {
            return target;
        }

        public GraphObj GetNext()
        {
            if (parent == null)
                return null;
            int i = parent.children.IndexOf(this);
            return (i >= 0 && i + 1 < parent.children.Count) ? parent.children[i + 1] : null;
        }

        public GraphObj GetPrev()
        {
            if (parent == null)
                return null;
            int i = parent.children.IndexOf(this);
            return (i > 0) ? parent.children[i - 1] : null;
        }
        #endregion

        /// <summary>Text the object shows as its label (none by default).</summary>
        public virtual string GetLabel()
        {
            return null;
        }

        #region Colour
        public virtual PColor GetForeground()
        {
            return ForeColor;
        }

        public virtual PColor GetBackground()
        {
            return BackColor;
        }

        /// <summary>Light and dark shades of a colour for raised frames.</summary>
        public static void GetShadeColor(PColor color, out PColor topLeft, out PColor bottomRight)
        {
            topLeft = new PColor(color.A, color.R + (255 - color.R) / 2, color.G + (255 - color.G) / 2, color.B + (255 - color.B) / 2);
            bottomRight = GetDarkColor(color);
        }

        public static PColor GetDarkColor(PColor color)
        {
            return new PColor(color.A, color.R / 2, color.G / 2, color.B / 2);
        }
        #endregion

        #region Rendering
        public void Draw()
        {
            Draw(BackDC());
        }

        /// <summary>Draws this object clipped to its rectangle, then its visible children.</summary>
        public virtual void Draw(object dc)
        {
            if (!Visible || dc == null)
                return;
            DrawIF.SaveState(dc);
            Clip(dc);
            DrawPrivate(dc);
            DrawIF.RestoreState(dc);
            foreach (GraphObj child in children.ToArray())
                child.Draw(dc);
        }

        public virtual void DrawPrivate(object dc)
        {
            if (fillMode == FillMode.NONE)
                return;
            Rectangle rect;
            GetLocation(out rect);
            DrawIF.FillRectangle(dc, GetBackground(), rect);
        }

        /// <summary>Fills the rectangle with the parent's background.</summary>
        public virtual void Erase(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            PColor bg = parent != null ? parent.GetBackground() : GetBackground();
            DrawIF.SaveState(dc);
            Clip(dc);
            DrawIF.FillRectangle(dc, bg, rect);
            DrawIF.RestoreState(dc);
        }

        public void Clip(object dc, Rectangle rect)
        {
            DrawIF.Clip(dc, rect);
        }

        public void Clip(object dc)
        {
            Rectangle rect;
            GetClipRect(out rect);
            DrawIF.Clip(dc, rect);
        }

        /// <summary>Draws into the back buffer and shows the result.</summary>
        public void Display()
        {
            Draw(BackDC());
            Flush();
        }

        /// <summary>Copies this object's part of the back buffer to the screen.</summary>
        public void Flush()
        {
            GraphPane pane = GetPane();
            if (pane == null)
                return;
            object dc = pane.GetDC();
            if (dc == null)
                return;
            Flush(dc, pane.BackDC());
            pane.ReleaseDC(dc);
        }

        /// <summary>Copies a rectangle (root coordinates) of the back buffer to the screen.</summary>
        public void Flush(Rectangle rect)
        {
            GraphPane pane = GetPane();
            if (pane == null)
                return;
            object dc = pane.GetDC();
            if (dc == null)
                return;
            pane.CopyToDC(dc, rect);
            pane.ReleaseDC(dc);
        }

        public virtual void Flush(object dc, object backDC)
        {
            GraphPane pane = GetPane();
            if (pane == null || dc == null || dc == backDC)
                return;
            Rectangle rect;
            GetClipRect(out rect);
            pane.CopyToDC(dc, rect);
        }

        public object BackDC()
        {
            GraphPane pane = GetPane();
            return pane != null ? pane.BackDC() : null;
        }

        public object DC()
        {
            GraphPane pane = GetPane();
            return pane != null ? pane.GetDC() : null;
        }

        /// <summary>Moves the src part of the back buffer (root coordinates) to x, y.</summary>
        public void CopyBackDC(int x, int y, Rectangle src)
        {
            GraphPane pane = GetPane();
            if (pane != null)
                pane.MoveBackArea(x, y, src);
        }

        /// <summary>Lays out this object (ArrangePrivate), then its children.</summary>
        public virtual void Arrange()
        {
            ArrangePrivate();
            foreach (GraphObj child in children.ToArray())
                child.Arrange();
        }

        public virtual void ArrangePrivate()
        {
        }
        #endregion

        #region Input
        public virtual bool IsSelected(Point point, bool visible, bool enable)
        {
            return CheckMode(visible, enable) && Rect.Contains(point);
        }

        public bool IsSelected(Point point)
        {
            return IsSelected(point, true, true);
        }

        /// <summary>Whether the object is visible and enabled as far as the flags ask.</summary>
        public bool CheckMode(bool visible, bool enable)
        {
            return (!visible || Visible) && (!enable || Enable);
        }

        /// <summary>Topmost child under the point (given in this object's own space).</summary>
        public virtual GraphObj GetSelectedChild(Point point, bool visible, bool enable)
        {
            Point t = Transformation();
            point.Offset(t);
            for (int i = children.Count - 1; i >= 0; i--)
                if (children[i].IsSelected(point, visible, enable))
                    return children[i];
            return null;
        }

        private Point ToChild(Point point)
        {
            Point t = Transformation();
            point.Offset(t);
            return point;
        }

        public virtual void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            target = GetSelectedChild(point, true, true);
            if (target != null)
                target.MouseDown(button, ToChild(point), gesture);
        }

        public virtual void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            GraphObj t = target;
            if (t != null)
            {
                t.MouseUp(button, ToChild(point), gesture);
                if (target == t)
                    target = null;
            }
        }

        public virtual void MouseMove(MouseButtons button, Point point, Gesture gesture = null)
        {
            if (target != null)
                target.MouseMove(button, ToChild(point), gesture);
        }

        /// <summary>Pointer motion with no button down.</summary>
        public virtual void MouseMove(Point point, Gesture gesture = null)
        {
            GraphObj child = GetSelectedChild(point, true, true);
            Point cp = ToChild(point);
            if (child != hover)
            {
                hover = child;
                if (child != null)
                    child.OnEnter(cp);
            }
            if (child != null)
                child.MouseMove(cp, gesture);
        }

        public virtual void MouseDoubleClick(MouseButtons button, Point point)
        {
            GraphObj child = GetSelectedChild(point, true, true);
            if (child != null)
                child.MouseDoubleClick(button, ToChild(point));
        }

        public virtual void OnEnter(Point point = default(Point))
        {
        }

        public virtual void Activate()
        {
            if (Activated != null)
                Activated(this, null);
        }

        public virtual void SetValue(long value)
        {
        }

        public void SetCursor(CursorType type)
        {
            GraphPane pane = GetPane();
            if (pane != null)
                pane.SetCursor(type);
        }

        public void SetTimer(TimerType type, int ms)
        {
            GraphPane pane = GetPane();
            if (pane != null)
                pane.SetTimer(this, type, ms);
        }

        public void KillTimer(TimerType type)
        {
            GraphPane pane = GetPane();
            if (pane != null)
                pane.KillTimer(this, type);
        }

        public virtual void OnTimer(TimerType type)
        {
        }
        #endregion
    }
}
