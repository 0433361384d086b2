/*
 * Declares template kinds, test categories, search units, and an extension contract. That contract
 * checks for a running test through a service executor and turns a test setting into JSON.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.TestServer;
using MelviRix.Test.Base;
using MelviRix.Message;

namespace MelviRix.Test.Panel
{
    public enum TemplateKind
    {
        Report,
        Record,
    }

    public enum TestCategory
    {
        全部试验,
        型式试验,
        例行试验,
    }
}

namespace MelviRix.Test.Panel.Common
{
    public enum SearchUnit
    {
        Test,
        Project,
        /// <summary>
        /// SearchedTest equals Test (0), so the two compare equal.
        /// </summary>
        SearchedTest = Test,
    }

    public interface ITestRESTExtendable
    {
        /// <summary>
        /// serviceExecutor takes an action on a TestServiceClient and returns an ErrorCode. This
        /// lets the implementer run a call against a client supplied by the caller.
        /// </summary>
        bool CheckRunningTest(Func<Action<TestServiceClient>, ErrorCode> serviceExecutor, TestNode testNode, ObservableCollection<DeviceSetting> devices);
        JObject GetJsonSetting(TestSetting testSetting);
    }
}
