/*
 * Public-field container passing a parent name, name/value lists of devices, benches, intervals
 * and users, a trend time mode, a data provider and display settings. The fields have no
 * initializers, so the lists and references start null.
 */
using System.Collections.Generic;

using MelviRix.Data.Core;


namespace MelviRix.Test.Base
{
    public class SystemData
    {
        public string parentName;
        public List<NameValueItem> deviceList;
        public List<NameValueItem> benchList;
        public List<NameValueItem> intervalList;
        public List<NameValueItem> userList;

        public TrendTimeMode timeMode;
        public IDataProvider dataProvider;

        public DisplaySetting dispSetting;
    }
}
