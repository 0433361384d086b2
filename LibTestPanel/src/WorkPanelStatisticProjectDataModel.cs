/*
 * Makes a work-panel project data model whose test setting lives inside a statistic project
 * setting, and adds lists of sample levels and sample types.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    internal class WorkPanelStatisticProjectDataModel : WorkPanelProjectDataModel
    {
        public StatisticProjectSetting StatisticProjSetting;

        public List<string> SampleLevels;

        public List<string> SampleTypes;

        /// <summary>
        /// The getter reads the Setting held by StatisticProjSetting, and the setter wraps each
        /// value in a new StatisticProjectSetting.
        /// </summary>
        public override TestSetting Setting
        {
            get => StatisticProjSetting.Setting;
            protected set
            {
                // A null value is ignored, so the current StatisticProjSetting stays in place.
                if (value != null)
                {
                    StatisticProjSetting = new StatisticProjectSetting(value);
                }
            }
        }

        public WorkPanelStatisticProjectDataModel(
            IServerDataModel serverDataModel,
            Node              node       ,
            List<Node>        subNodes   ,
            WorkPanelMode     mode       ,
            TestSetting       setting    ,
            string            ownerName  ) : base(serverDataModel, node, subNodes, mode, setting, ownerName)
        {
            // Both lists start empty.
            SampleLevels = new List<string>();
            SampleTypes = new List<string>   ();
        }
    }
}
