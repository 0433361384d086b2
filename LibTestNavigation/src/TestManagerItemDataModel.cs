/*
 * Tree item that loads sub-nodes from the server and, when there are any, adds directories, then
 * projects and tests, then leftover sub-nodes with a registered handler. Any sub-node already
 * shown as a directory or project is removed by RefID first. Unlike the directory model, it loads
 * no sorted test list and has no refresh override.
 */
using System;
using System.Collections.Generic;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class TestManagerItemDataModel : NavigationItemDataModel
    {
        public TestManagerItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        { 
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            List<Node> nodeList = null;
            // Without a successful, non-empty sub-node list, no children are added.
            if (TestServiceExecutor.Execute((c) => { c.GetSubNodes(node.RefID, out nodeList); }) == Message.ErrorCode.Success
                && nodeList != null && nodeList.Count > 0)
            {
                List<TestDirectory> dirList = null;
                Message.ErrorCode result = TestServiceExecutor.Execute((c) => { c.GetDirectoryList(node.RefID, out dirList, 2052); });
                // result is reused below, so a failed directory call also stops projects from
                // loading.
                if (result == Message.ErrorCode.Success
                    && dirList != null && dirList.Count > 0)
                {
                    childNodes.AddRange(dirList);

                    foreach (TestDirectory dir in dirList)
                    { 
                        if (NodeHandlerFactory.GetHandler(dir.Type) != null)
                            children.Add(new CustomItemDataModel(dir, this));
                        else
                            children.Add(new DirectoryItemDataModel(dir, this, true, 2052));
                    }
                }
                // Filtering needs only a filled dirList, not a successful call.
                if (dirList != null)
                    nodeList.RemoveAll(n => dirList.Exists(dir => { return dir.RefID == n.RefID; }));

                List<TestNode> testList = null;
                if (result == Message.ErrorCode.Success
                    && TestServiceExecutor.Execute((c) => { c.GetProjectList(node.RefID, out testList); }) == Message.ErrorCode.Success
                    && testList != null && testList.Count > 0)
                {
                    childNodes.AddRange(testList);

                    foreach (TestNode test in testList)
                    {
                        // A handler wins; otherwise type 4 becomes a project item and every other
                        // type a test item with lazyLoadChildren false.
                        if (NodeHandlerFactory.GetHandler(test.Type) != null)
                            children.Add(new CustomItemDataModel(test, this));
                        else if (test.Type == 4)
                            children.Add(new ProjectItemDataModel(test, this));
                        else
                            children.Add(new TestItemDataModel(test, this, false));
                    }
                }
                if (testList != null)
                    nodeList.RemoveAll(n => testList.Exists(test => { return test.RefID == n.RefID; }));

                // Only leftovers with a handler are shown. Each is added to children and
                // childNodes together, keeping the two lists in step.
                foreach (Node n in nodeList)
                {
                    if (NodeHandlerFactory.GetHandler(n.Type) != null)
                    {
                        children.Add(new CustomItemDataModel(n, this));
                        childNodes.Add(n);
                    }
                }
            }
        }
    }
}
