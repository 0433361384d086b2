/*
 * Wraps a GraphCanvas in a WinForms GraphControl. The constructor makes the canvas the control's
 * pane, and the action properties forward straight to the canvas. LoadSetting, Setup and
 * UpdateData each call into the canvas and then invalidate so the control repaints. Start and Stop
 * set and kill the canvas's blink timer through the control's CanvasContainer side.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Graph.Control;
using MelviRix.Graph.Core;
using MelviRix.Platform;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// The drawing of a customized monitor: a WinForms control showing a GraphCanvas, the screen a
    /// display definition file (.gacd) describes, with the canvas' actions passed through.
    /// </summary>
    public class CustomizedCanvas : GraphControl
    {
        private readonly GraphCanvas graph;

        public CustomizedCanvas()
        {
            // Width and Height can still be zero while the control is being constructed, so each
            // is raised to at least 1 for the canvas size.
            graph = new GraphCanvas(0, 0, System.Math.Max(1, Width), System.Math.Max(1, Height), 0, FillMode.Fill, PColor.Black, PColor.LightGray, this);
            pane = graph;
        }

        /// <summary>
        /// Each action lives on the canvas; the property only reads and writes it there and stores
        /// nothing itself.
        /// </summary>
        public Action<System.Drawing.Image> ShowImageAction { get { return graph.ShowImageAction; } set { graph.ShowImageAction = value; } }
        public Action<string> ShowMessageAction { get { return graph.ShowMessageAction; } set { graph.ShowMessageAction = value; } }
        public Action<int, double> WriteConstAction { get { return graph.WriteConstAction; } set { graph.WriteConstAction = value; } }
        public Action StartAction { get { return graph.StartAction; } set { graph.StartAction = value; } }
        public Action StopAction { get { return graph.StopAction; } set { graph.StopAction = value; } }
        public Action<string> AppendMarkAction { get { return graph.AppendMarkAction; } set { graph.AppendMarkAction = value; } }
        public Func<string, bool> ConfirmAction { get { return graph.ConfirmAction; } set { graph.ConfirmAction = value; } }
        public Func<double, double, double, double?> InputValueAction { get { return graph.InputValueAction; } set { graph.InputValueAction = value; } }

        public bool LoadSetting(string fileName)
        {
            bool ok = graph.LoadSettingFile(fileName);
            // Invalidate runs even when loading fails, and the canvas's result is returned
            // unchanged.
            Invalidate();
            return ok;
        }

        public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
        {
            graph.Setup(dataProvider, displaySetting);
            Invalidate();
        }

        public void UpdateData(bool flush = true)
        {
            // flush is passed to the canvas unchanged, and the repaint is requested either way.
            graph.UpdateData(flush);
            Invalidate();
        }

        /// <summary>Runs the canvas' blink timer (alarm display) while monitoring.</summary>
        public void Start()
        {
            ((CanvasContainer)this).SetTimer(graph, TimerType.BlinkTimer, 500);
        }

        public void Stop()
        {
            ((CanvasContainer)this).KillTimer(graph, TimerType.BlinkTimer);
        }
    }
}
