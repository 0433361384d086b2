/*
 * Tree item for one device. It picks its icon from the device's validity time, and on a matching
 * refresh with reload it fetches the device again by ID and raises a Name change.
 */
using System;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Windows.Media;
using MelviRix.Message;

namespace MelviRix.Test.Navigation
{
    public class DeviceItemDataModel  : NavigationItemDataModel
    {
        public ImageSource NodeImage
        {
            get
            {
                DeviceSetting device = node as DeviceSetting;

                // Icons come from the first merged resource dictionary of the running application.
                // The normal icon is the default, including when node is not a DeviceSetting.
                ImageSource imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["device_16"]).ImageSource;

                // A ValidTime already earlier than the current local time switches the icon to the
                // abnormal one.
                if(device != null && device.ValidTime < DateTime.Now)
                {
                    imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["device_abnormal_16"]).ImageSource;
                }
                return imgSource;
            }
        }

        public DeviceItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        { 
        }

        #region 实时刷新

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                DeviceSetting dev = null;
                TestServiceExecutor.Execute((client) => { client.GetDevice(node.ID, out dev); });

                if (dev != null)
                {
                    node = dev;
                }

                OnPropertyChanged("Name");
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        #endregion
    }
}
