/*
 * Holds at most one search result. AddChildTestNode replaces all children with the given node and
 * remembers it. LoadChildren then rebuilds that single child by fetching the remembered node again
 * from the server.
 */
using System;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class SearchItemDataModel : DirectoryItemDataModel
    {
        private TestNode _testNode;

        public SearchItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        public override bool AddChildTestNode(long nodeID, TestNode testNode)
        {
            bool isSet = false;

            if (Node.RefID == nodeID)
            {
                isSet = true;

                _testNode = testNode;

                childNodes.Clear();
                children.Clear();

                childNodes.Add(testNode);

                // Type 17 becomes a test item and type 4 a project item; any other type stays in
                // childNodes with no child view model.
                if (testNode.Type == 17)
                    children.Add(new TestItemDataModel(testNode, this));
                else if (testNode.Type == 4)
                    children.Add(new ProjectItemDataModel(testNode, this));
            }
            return isSet;
        }

        protected override void LoadChildren()
        {
            // Base loading is skipped, so a search item never shows directory contents. Before any
            // AddChildTestNode call it ends up empty.
            childNodes.Clear();
            children.Clear();

            if (_testNode != null)
            {
                TestNode setting = null;
                if (TestServiceExecutor.Execute((c) => { c.GetTestNode(_testNode.ID, out setting); }) == ErrorCode.Success && setting != null)
                {
                    childNodes.Add(setting);

                    children.Add(new TestItemDataModel(setting, this));
                }
            }
        }
    }
}
