/*
 * Hosts three channel panels (real-time, max/min and cursor) as tabs in one tab control. It relays
 * their display-setting and channel-selection callbacks to its own delegates, and resizes itself
 * for the selected tab. Setup passes providers and the group to all three panels. UpdateSetting
 * and UpdateDisplaySetting fall back to the cursor tab when the remembered tab's panel is
 * collapsed. SelectedTabPage follows the tab index through the selection handler, which raises
 * SelectedTabPageChanged unless SyncSelectedIndex has suppressed it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{

    public partial class WTBStatusPanel : UserControl, INotifyPropertyChanged
	{
		public String ActiveGroupNo { get; private set; }
		public int GroupNo { get; private set; }
		/// <summary>
		/// Index 0 is the real-time tab and 2 is the cursor tab, as ActiveRTCtrl and
		/// ActiveCursorCtrl set them; the fallback checks treat 1 as the max/min tab.
		/// </summary>
		public int SelectedTabPage { get; private set; } = 0;

        public EventHandler DisplaySettingChanged;
        public EventHandler SelectedTabPageChanged;

        public event PropertyChangedEventHandler PropertyChanged;

		public SelectedChannelChangedEventHandler SelectChannelChanged;

		/// <summary>
		/// While false, the selection handler still resizes and updates SelectedTabPage but does
		/// not raise SelectedTabPageChanged.
		/// </summary>
		private bool fireTabPageChange = true;

		public WTBStatusPanel()
		{ 
			InitializeComponent();

			channelCursorCtrl.DisplaySettingChanged = OnDisplaySettingChanged;
			channelCursorCtrl.SelectChannelChanged = OnSelectChannelChanged;
			channelRTCtrl.DisplaySettingChanged = OnDisplaySettingChanged;
			channelRTCtrl.SelectChannelChanged = OnSelectChannelChanged;
			channelMaxCtrl.DisplaySettingChanged = OnDisplaySettingChanged;
			channelMaxCtrl.SelectChannelChanged = OnSelectChannelChanged;

			maxminItem.Visibility = Visibility.Collapsed;
			channelMaxCtrl.Visibility = Visibility.Collapsed;
			rtItem.Visibility = Visibility.Collapsed;
			channelRTCtrl.Visibility = Visibility.Collapsed;

			// Lets bindings resolve against this control's own properties, with ActiveGroupNo
			// refreshed through PropertyChanged.
			DataContext = this;
			
			channelMaxCtrl.Editable = false;
			channelRTCtrl.Editable = false;
			channelCursorCtrl.Editable = true;

		}

		public void SetMaxMinItemVisibility(Visibility visibility)
		{
			maxminItem.Visibility = visibility;
			channelMaxCtrl.Visibility = visibility;
		}

		public void SyncSelectedIndex(int index)
		{
			// Suppresses the outgoing notification so an index pushed in from outside is not
			// reported back as a user change.
			this.fireTabPageChange = false;
			this.SelectedTabPage = index;
            tabControlStatus.SelectedIndex = index;
			this.fireTabPageChange = true;
		}

		public void SetRtItemVisibility(Visibility visibility)
		{
			rtItem.Visibility = visibility;
			channelRTCtrl.Visibility = visibility;

			// Only one panel is editable at a time: the real-time panel when it is shown,
			// otherwise the cursor panel.
			if (visibility == Visibility.Visible)
			{
				channelRTCtrl.Editable = true;
				channelMaxCtrl.Editable = false;
				channelCursorCtrl.Editable = false;
			}
			else
            {
				channelRTCtrl.Editable = false;
				channelMaxCtrl.Editable = false;
				channelCursorCtrl.Editable = true;
			}

			// Called directly because the cursor panel's editability, and with it the cursor width
			// of 440 or 400, may have changed without any tab change; the handler then forwards
			// null as the event args.
			OnStatusTabControlSelectionChanged(this, null);
        }

		public void ActiveCursorCtrl()
        {
			cursorItem.IsSelected = true;
			this.SelectedTabPage = 2;
		}

		public void ActiveRTCtrl()
        {
			rtItem.IsSelected = true;
			this.SelectedTabPage = 0;
		}

		public void SetupCursor(List<IDataProvider> dataProviders, DisplaySetting setting, int groupNo)
		{
			channelCursorCtrl.Setup(dataProviders, setting, groupNo);

			// groupNo must be a valid index into setting.groups, or this lookup throws.
			ActiveGroupNo = setting.groups[groupNo].groupName;
			GroupNo = groupNo;

			OnPropertyChanged("ActiveGroupNo");
		}

		public void Setup(List<IDataProvider> dataProviders, DisplaySetting setting, int groupNo)
        {
			// Only the first provider reaches the real-time and max/min panels, so the list must
			// not be empty.
			channelRTCtrl.Setup(dataProviders[0], setting, groupNo);
			channelMaxCtrl.Setup(dataProviders[0], setting, groupNo);
			SetupCursor(dataProviders, setting, groupNo);
		}

		public TBChannelCursorDataModel GetDataModel()
		{
			return channelCursorCtrl.DataModel;
		}

		public void UpdateValue()
		{
			channelRTCtrl.UpdateData(true);
			channelMaxCtrl.UpdateData(true);
		}

		public void UpdateSetting(List<IDataProvider> dataProviders, DisplaySetting setting, int groupNo)
		{
			// Example: with SelectedTabPage 1 and the max/min panel collapsed, the page becomes 2,
			// the cursor tab.
			if ((this.SelectedTabPage == 0 && channelRTCtrl.Visibility == Visibility.Collapsed)
				|| (this.SelectedTabPage == 1 && channelMaxCtrl.Visibility == Visibility.Collapsed)) {
				this.SelectedTabPage = 2;
			}

			// Changing the index runs the selection handler, which resizes the panel and may raise
			// SelectedTabPageChanged.
			tabControlStatus.SelectedIndex = this.SelectedTabPage;

			// The cursor panel is set up again only when the cursor tab ends up selected.
			if (tabControlStatus.SelectedIndex == 2)
			{
                SetupCursor(dataProviders, setting, groupNo);
			}

			this.ActiveGroupNo = setting.groups[groupNo].groupName;
			this.GroupNo = groupNo;

			OnPropertyChanged("ActiveGroupNo");
        }

		public void UpdateDisplaySetting(DisplaySetting setting)
        {
			if ((this.SelectedTabPage == 0 && channelRTCtrl.Visibility == Visibility.Collapsed)
				|| (this.SelectedTabPage == 1 && channelMaxCtrl.Visibility == Visibility.Collapsed))
			{
				this.SelectedTabPage = 2;
			}

			tabControlStatus.SelectedIndex = this.SelectedTabPage;
			channelCursorCtrl.UpdateSetting(setting);
		}

		public void UpdateCursor(DateTime cursorA, DateTime cursorB)
        {
			channelCursorCtrl.UpdateCursor(cursorA, cursorB);
		}

		void OnDisplaySettingChanged(Object sender, EventArgs e)
		{
			if (DisplaySettingChanged != null)
				DisplaySettingChanged(sender, e);

		}

		void OnSelectChannelChanged(Object sender, int groupNo, int waveNo)
		{
			if (SelectChannelChanged != null)
				SelectChannelChanged(sender, groupNo, waveNo);
		}

		protected void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		private void OnStatusTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Example: tab 1 gives 284; tab 2 gives 440 when the cursor panel is editable,
			// otherwise 400.
			int widthCursorPanel = channelCursorCtrl.Editable ? 440 : 400;
			int widthPanel = 0;
			if (tabControlStatus.SelectedIndex == 0)
			{
				widthPanel = 262;
			}
			else if (tabControlStatus.SelectedIndex == 1)
			{
				widthPanel = 284;
			}
			else if(tabControlStatus.SelectedIndex == 2)
            {
				widthPanel = widthCursorPanel;
            }
			else
			{
				widthPanel = widthCursorPanel;
			}

			Width = widthPanel;

			// Any index other than 0 or 1, including -1 when no tab is selected, gets the cursor
			// width, and SelectedTabPage copies that index.
			this.SelectedTabPage = tabControlStatus.SelectedIndex;

			if (SelectedTabPageChanged != null && fireTabPageChange)
				SelectedTabPageChanged(sender, e);
		}
	}
}
