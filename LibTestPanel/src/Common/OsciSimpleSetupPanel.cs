using MelviRix.Test.Panel;
using System.Collections.Generic;
using System.Windows.Controls;

namespace MelviRix.Osci
{
    /// <summary>
    /// The oscilloscope setup of OsciSimpleSetupDialog: the channel grid of HSChannelSetupPanel
    /// for the device's model, with its U/I channel assignment.
    /// </summary>
    public class OsciSimpleSetupPanel : UserControl
    {
        private readonly HSChannelSetupPanel channelPanel = new HSChannelSetupPanel();

        public OsciSimpleSetupPanel()
        {
            Content = channelPanel;
        }

        public void Setup(OsciDevice device, List<int> IChList, List<int> UChList)
        {
            channelPanel.Setup(device.DevModel ?? "", device, IChList, UChList);
        }

        public OsciDevice GetDevice(out List<int> IChList, out List<int> UChList)
        {
            return channelPanel.GetDevice(out IChList, out UChList, out int recordSplitTimeSec);
        }
    }
}
