/*
 * Directory item that first runs the base directory loading, then adds one device item per device
 * in the server's full device list. The settings are kept in childNodes alongside the view models.
 */
using System.Collections.Generic;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Collections.ObjectModel;

namespace MelviRix.Test.Navigation
{
    public class DevicesItemDataModel : DirectoryItemDataModel
    {
        public DevicesItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052) 
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            ObservableCollection<DeviceSetting> deviceList = null;
            // Only a non-null, non-empty list adds anything; the returned error code itself is not
            // checked.
            TestServiceExecutor.Execute((c) => { c.GetDeviceList(out deviceList); });
            if (deviceList != null && deviceList.Count > 0)
            {
                childNodes.AddRange(deviceList);

                foreach (DeviceSetting device in deviceList)
                {
                    children.Add(new DeviceItemDataModel(device, this));
                }
            }
        }
    }
}
