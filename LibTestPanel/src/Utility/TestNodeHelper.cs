/*
 * Loads the full TestSetting of each child test under a parent from the test server, optionally
 * filtered by a predicate on the TestNode. Each child is opened to fetch its setting and closed
 * right after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Panel.Utility
{
    public static class TestNodeHelper
    {
        public static bool LoadChildrenTestSettings(long parentId, Func<TestNode, bool> testFilter, out List<TestSetting> testSettings)
        {
            var bRet = false;
            testSettings = null;
            List<TestNode> subNodes = null;
            // Returns false with testSettings null when the list call fails or yields no children;
            // if the filter removes every child, the result is true with an empty list.
            if (TestServiceExecutor.Execute(
                client => client.GetTestList(parentId, out subNodes)) == ErrorCode.E_NONE &&
                subNodes != null && subNodes.Any())
            {
                if (testFilter != null)
                {
                    subNodes = subNodes.Where(n => testFilter(n)).ToList();
                }
                testSettings = new List<TestSetting>();
                bRet = true;
                foreach (var node in subNodes)
                {
                    TestSetting setting = null;
                    // The first child that fails to open ends the loop with false, but
                    // testSettings keeps the settings loaded before it; the result of CloseTest is
                    // not checked.
                    if (TestServiceExecutor.Execute(
                        client => client.OpenTest(node.ID, node.Type, out setting)) == ErrorCode.E_NONE)
                    {
                        testSettings.Add(setting);
                        TestServiceExecutor.Execute(client => client.CloseTest(node.ID));
                    }
                    else
                    {
                        bRet = false;
                        break;
                    }
                }
            }
            return bRet;
        }
    }
}
