/*
 * Declares three panel operations: taking a project name with test names, reacting to a created
 * test, and returning a type name and suite ids.
 */
using MelviRix.Test.Base;
using System.Collections.Generic;

namespace MelviRix.Test.Panel.Common
{
    public interface IMultiSuiteProjectEditPanel
    {
        void SetSelectedTestList(string projectName, List<string> testNameList);
        void OnCreateTest(TestSetting projectSetting,TestSetting testSetting);
        void GetSelectedTestSuites(TestSetting projectSetting, out string projectTypeName, out List<string> suiteIdList);
    }
}
