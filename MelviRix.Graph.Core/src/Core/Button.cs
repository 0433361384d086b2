using System.Drawing;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Push button: raised look (status A) normally, sunken look (status B) while pressed.
    /// Activate runs on press.
    /// </summary>
    public class Button : GraphObj
    {
        public bool buttonDown;

        public Button(GraphObj parent, int x, int y, int width, int height, int borderWidth)
            : base(parent, x, y, width, height)
        {
            this.borderWidth = borderWidth;
        }

        public static void DrawButton(object dc, Rectangle rect, int borderWidth, PColor background, PColor topLeft, PColor bottomRight)
        {
            DrawIF.FillShadowedRect(dc, rect, borderWidth, background, topLeft, bottomRight);
        }

        public override void DrawPrivate(object dc)
        {
            if (buttonDown)
                DrawStatusB(dc);
            else
                DrawStatusA(dc);
        }

        public virtual void DrawStatusA(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            PColor topLeft, bottomRight;
            GetShadeColor(GetBackground(), out topLeft, out bottomRight);
            DrawButton(dc, rect, borderWidth, GetBackground(), topLeft, bottomRight);
        }

        public virtual void DrawStatusB(object dc)
        {
            Rectangle rect;
            GetLocation(out rect);
            PColor topLeft, bottomRight;
            GetShadeColor(GetBackground(), out topLeft, out bottomRight);
            DrawButton(dc, rect, borderWidth, GetBackground(), bottomRight, topLeft);
        }

        public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
        {
            buttonDown = true;
            Display();
        }

        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            bool wasDown = buttonDown;
            buttonDown = false;
            Display();
            if (wasDown && Rect.Contains(point))
                Activate();
        }
    }
}
