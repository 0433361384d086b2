/*
 * Tree item for a project. LoadChildren adds its directories and then its tests sorted by OrderNo.
 * UpdateDataModel refetches the project node on a targeted reload, and AddChildTestNode lets a
 * caller insert one test under the project whose RefID matches, without reloading.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class ProjectItemDataModel : NavigationItemDataModel
    {
        public ProjectItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, lazyLoadChildren, 2052)
        {
        }

        #region 实时刷新

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                TestNode test = null;
                TestServiceExecutor.Execute((client) => { client.GetTestNode(node.ID, out test); });

                if (test != null)
                {
                    node = test;
                }

                // Raised whether or not the refetch returned a node.
                OnPropertyChanged("Name");
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        #endregion

        public override bool AddChildTestNode(long nodeID, TestNode testNode)
        {
            bool isSet = false;

            // Returns true on a RefID match even when the test was already present, so the result
            // tells the caller the target was found, not that something was added.
            if (Node.RefID == nodeID)
            {
                isSet = true;

                // Duplicates are detected by RefID across all child nodes, directories included. A
                // new test is appended after the existing children without re-sorting.
                if (!childNodes.Exists(item => { return (item.RefID == testNode.RefID); }))
                {
                    childNodes.Add(testNode);
                    children.Add(new TestItemDataModel(testNode, this));
                }
            }
            return isSet;
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            List<TestDirectory> dirList = null;
            if (TestServiceExecutor.Execute((c) => { c.GetDirectoryList(node.RefID, out dirList, 2052); }) == ErrorCode.Success
                && dirList != null && dirList.Count > 0)
            {
                childNodes.AddRange(dirList);

                foreach (TestDirectory dir in dirList)
                {
                    // Directories whose type has a registered handler become custom items; the
                    // rest become directory items with the default lcid.
                    if (NodeHandlerFactory.GetHandler(dir.Type) != null)
                        children.Add(new CustomItemDataModel(dir, this));
                    else
                        children.Add(new DirectoryItemDataModel(dir, this));
                }
            }

            List<TestNode> settingList = null;
            if (TestServiceExecutor.Execute((c) => { c.GetTestList(node.RefID, out settingList); }) == ErrorCode.Success
                && settingList != null && settingList.Count > 0)
            {
                // Uses the same ascending OrderNo order as the directory model; ties have no fixed
                // order.
                settingList.Sort(delegate(TestNode a, TestNode b)
                {
                    if (a.OrderNo == b.OrderNo)
                        return 0;
                    return (a.OrderNo > b.OrderNo) ? 1 : -1;
                });
                childNodes.AddRange(settingList);

                foreach (TestNode setting in settingList)
                {
                    children.Add(new TestItemDataModel(setting, this));
                }
            }
        }
    }
}
