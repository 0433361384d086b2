/*
 * Declares one method that builds and returns a new list of ReportGroup objects.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Panel.Common
{
    public interface IGroupReportTestSetting
    {
        List<ReportGroup> MakeReportGroups();
    }

}
