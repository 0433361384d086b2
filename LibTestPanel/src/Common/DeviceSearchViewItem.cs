/*
 * Carries one device found by a search, with its type, host, port, serial number and login
 * details, as a row for the search result grid.
 */
using System;
using System.ComponentModel;

namespace MelviRix.Test.Panel.Common
{
    public class DeviceSearchViewItem : INotifyPropertyChanged
    {
        public string DevType { get; set; }

        public string HostName { get; set; }

        public string SerialNo { get; set; }

        public UInt16 PortNo { get; set; }

        public string UserName { get; set; }

        public string UserID { get; set; }

        public string Password { get; set; }

        public DeviceSearchViewItem()
        {
            // Only the three identity strings start empty; the port stays 0 and the user name,
            // user ID and password stay null.
            DevType = string.Empty;
            HostName = string.Empty;
            SerialNo = string.Empty;
        }
        public DeviceSearchViewItem(
            string devType,
            string hostName,
            UInt16 portNo,
            string userName,
            string userID,
            string password,
            string serialNo)
        {
            // Arguments are stored as given, with no checks; note that serialNo is the last
            // parameter, after password, unlike the order of the properties.
            DevType = devType;
            HostName = hostName;
            SerialNo = serialNo;
            PortNo = portNo;
            UserName = userName;
            UserID = userID;
            Password = password;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local before the null check means a subscriber removed
            // between the check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
