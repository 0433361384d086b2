/*
 * Hosts the Windows Forms AnalogMonitor inside this WPF control and passes each IMonitor call
 * straight to it. Mouse-down events from the monitor are re-raised through MouseDownEventHandler
 * with null arguments. Cursor changes are reported through CursorChangedEvent, with this control
 * as the sender.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelviRix.Data.Core;
using MelviRix.Windows.Controls;

namespace MelviRix.WPF.Controls.Monitor
{
    public partial class WAnalogControl : UserControl, IMonitor
    {
        AnalogMonitor monitor = new AnalogMonitor();
        public DigitalCursorChangedEvent CursorChangedEvent;

        public System.Windows.Input.MouseEventHandler MouseDownEventHandler;

        public WAnalogControl()
        {
            InitializeComponent();
            // The monitor becomes the host's child, so it is drawn inside this control's layout.
            windowsFormsHost.Child = monitor;


            monitor.MouseDownEventHandler += (s, e) => { if (MouseDownEventHandler != null) MouseDownEventHandler(s, null); };
        }

        public System.Drawing.Image GetImage() { return monitor.GetImage(); }

        /// <summary>
        /// Calls DisposeManually on the Windows Forms host.
        /// </summary>
        public void FinalizeControl()
        {
            windowsFormsHost.DisposeManually();
        }

        public void Setup(MelviRix.Data.Core.IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
        {
            monitor.Setup(dataProvider, displaySetting, groupNo);
        }

        public void Start()
        {
            monitor.Start();
        }
        public void Stop()
        {
            monitor.Stop();
        }

        public void UpdateData(bool flush = true)
        {
            monitor.UpdateData(flush);
        }

        public void UpdateCursor(long cursorA, long cursorB)
        {
            monitor.UpdateCursor(cursorA, cursorB);
        }

        public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
        {
            monitor.UpdateSetting(setting, groupNo, flush);
        }

        private void OnCursorChangedEvent(long cursorA, long cursorB)
        {
            if (CursorChangedEvent != null)
                CursorChangedEvent(this, cursorA, cursorB);
        }
    }
}
