/*
 * Builds a WTBTrendControl around a TBDualTrendMonitor. The monitor is created, initialised with
 * Create, and hosted as the WindowsFormsHost child. The constructor re-raises the monitor's events
 * through this control's events of the same names. Each handler reads the control's event when it
 * fires, so subscribers added after construction are still reached. The two public methods pass
 * through to the dual monitor and do nothing if monitor is some other type.
 */
using System;
using System.Windows.Controls;
using MelviRix.Data.Core;
using MelviRix.Windows.Controls;
using MelviRix.Graph.Trend;
using MelviRix.Graph.Core;
using System.Windows.Forms;
using System.Windows;

namespace MelviRix.WPF.Controls.Monitor
{
    public class WTBDualTrendControl : WTBTrendControl
    {
        public WTBDualTrendControl() : base()
        {
            // Create is called before any event is wired and before the monitor is placed in the
            // host.
            monitor = new TBDualTrendMonitor();
            (monitor as TBDualTrendMonitor).Create();
            (monitor as TBDualTrendMonitor).CursorChangedEvent += new TBCursorChangedHandler(OnCursorChangedEvent);
            (monitor as TBDualTrendMonitor).PauseOnEvent += (sender, args) => 
            {
                if (PauseOnEvent != null)
                {
                    PauseOnEvent(sender, args);
                }
            };
            (monitor as TBDualTrendMonitor).PauseOffEvent += (sender, args) =>
            {
                if (PauseOffEvent != null)
                {
                    PauseOffEvent(sender, args);
                }
            };
            (monitor as TBTrendMonitor).RangeChangedEvent = (rangeA, rangeB) => RangeChangedEvent?.Invoke(rangeA, rangeB);
            (monitor as TBDualTrendMonitor).ViewRangeChangedEvent += (rangeA, rangeB) => ViewRangeChangedEvent?.Invoke(rangeA, rangeB);
            (monitor as TBDualTrendMonitor).DataOutOfView += (sender, args) =>
            {
                if (DataOutOfView != null)
                {
                    DataOutOfView(sender, args);
                }
            };
            (monitor as TBTrendMonitor).UpdateModeChangedEvent = (UpdateModeChangedHander)System.Delegate.Combine((monitor as TBTrendMonitor).UpdateModeChangedEvent, new UpdateModeChangedHander((UpdateMode newMode) =>
            {
                if (UpdateModeChangedEvent != null)
                {
                    UpdateModeChangedEvent(newMode);
                }
            }));
            (monitor as TBDualTrendMonitor).ZoneTypeChanged += (s, args) =>
            {
                if (ZoneTypeChanged != null)
                {
                    ZoneTypeChanged(s, args);
                }
            };
            (monitor as GraphControl).MouseDownEventHandler += (s, e) =>
            {
                if (MouseDownEventHandler != null)
                {
                    // The original mouse arguments are dropped, and subscribers always receive
                    // null.
                    MouseDownEventHandler(s, null);
                }
            };
            (monitor as TBDualTrendMonitor).MarkActivated += (s, e) =>
            {
                if (MarkActivated != null)
                {
                    MarkActivated(s, e);
                }
            };
            (monitor as TBDualTrendMonitor).MarkValueChanged += (s, e) =>
            {
                if (MarkValueChanged != null)
                {
                    MarkValueChanged(s, e);
                }
            };
            (monitor as GraphControl).ContextActivated += OnTrendContextMenu;
            (monitor as TBDualTrendMonitor).TBMarkColorLegendActivated = (sender, args) => TBMarkColorLegendActivated?.Invoke(sender, args);
            (monitor as TBDualTrendMonitor).TBMarkLabelLegendActivated = ((sender, args) => TBMarkLabelLegendActivated?.Invoke(sender, args));

            // The monitor is hosted only after every handler is attached.
            windowsFormsHost.Child = monitor as GraphControl;           
        }

        public void SetSyncXAxis(bool sync)
        {
            // Returns quietly when monitor is not a TBDualTrendMonitor.
            var dualMonitor = monitor as TBDualTrendMonitor;
            if(dualMonitor != null)
            {
                dualMonitor.SetSyncXAxis(sync);
            }            
        }

        public void AlignTime()
        {
            var dualMonitor = monitor as TBDualTrendMonitor;
            if (dualMonitor != null)
            {
                dualMonitor.AlignTime();
            }
        }
    }
}
