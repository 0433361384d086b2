/*
 * Builds a trend monitor around a dual waveform on its pane and re-raises the waveform's range,
 * cursor, zone, mark, context and legend notifications as the control's own events. Edited mark
 * values are also stored in a mark data manager before being passed on. SetSyncXAxis and AlignTime
 * forward only when the waveform is a TBDualWaveForm.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel.Design;

using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;

namespace MelviRix.Windows.Controls {
	public class TBDualTrendMonitor : TBTrendMonitor {
		public TBDualTrendMonitor() : base() {}

		public override void Create () {
			this.waveForm = new TBDualWaveForm (this.pane);
#pragma warning disable CS0612
			this.waveForm.updateModeChanged += this.OnUpdateModeChanged;
#pragma warning restore CS0612			
			this.waveForm.TBCursorChanged += OnCursorChanged;			
			// These hooks are assigned with "=", so each Create call replaces any earlier handler
			// instead of adding one.
			this.waveForm.TBRangeChanged = (rangeA, rangeB) => {
				if(this.RangeChangedEvent != null)
					this.RangeChangedEvent(rangeA, rangeB);
			};
			this.waveForm.TBViewRangeChanged = (rangeA, rangeB) => {
				if (this.ViewRangeChangedEvent != null)
					this.ViewRangeChangedEvent(rangeA, rangeB);
			};

			this.waveForm.dataOutOfView += (object sender, EventArgs args) => {
				if (DataOutOfView != null) {
					this.DataOutOfView(sender, args);
				}
			};
			this.waveForm.Create (HorizontalAlignType.RIGHT);
			// A new manager is made on every Create, so mark data stored earlier is dropped.
			this.markDataMgr = new TBMarkDataManager ();
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.DoubleBuffer, true);	

			waveForm.ZoneTypeChanged += (object s, EventArgs args) => {
				if(this.ZoneTypeChanged != null)
					this.ZoneTypeChanged (s, args);
			};
			
			waveForm.MarkActivated += (object s, EventArgs args) => {
				if(this.MarkActivated != null)
					this.MarkActivated (s, args);
			};
			
			waveForm.MarkValueChanged += (object s, EventArgs args) => {
				// The sender must be a MarkBase; any other sender throws InvalidCastException
				// here.
				MarkBase mark = (MarkBase)s;
				// The manager is updated before subscribers run, so their handlers see the new
				// mark data.
				this.markDataMgr.UpdateMark (mark, mark.DataNo, mark.Param);
				if(this.MarkValueChanged != null)
					this.MarkValueChanged (s, args);
			};

			this.waveForm.ContextActivated = (sender, args) => {
				if(this.ContextActivated != null) 
					this.ContextActivated(sender, args);
			};

			this.waveForm.TBMarkColorLegendActivated = (sender, args) => {
				if(TBMarkColorLegendActivated != null) 
					TBMarkColorLegendActivated(sender, args);
			};

			this.waveForm.TBMarkLabelLegendActivated = (sender, args) => {
				if(TBMarkLabelLegendActivated != null) 
					TBMarkLabelLegendActivated(sender, args);
			};
		}

		public void SetSyncXAxis(bool sync){
			// For any other waveform type, or a null one, the call does nothing.
			if (this.waveForm as TBDualWaveForm != null) {
				((TBDualWaveForm)this.waveForm).SetSyncXAxis(sync);
			}
		}
		
		public void AlignTime() {
			if (this.waveForm as TBDualWaveForm != null) {
				((TBDualWaveForm)this.waveForm).AlignTime();
			}
		}
	}
}
