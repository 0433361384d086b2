/*
 * Tree item for a directory. LoadChildren asks the server for the directory's sub-nodes and, only
 * when that list is non-empty, adds child items in this order: subdirectories, tests sorted by
 * OrderNo, projects, then any remaining sub-nodes that have a registered handler. Sub-nodes
 * already covered by a directory or project are removed by RefID so they are not added twice.
 * UpdateDataModel refetches the directory itself when a refresh with reload targets it.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class DirectoryItemDataModel : NavigationItemDataModel
    {
        public DirectoryItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052) 
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        #region 实时刷新

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            // If the refetch fails, the old node is kept but Name is still raised.
            if (IsMatched(nodeType, nodeID) && reload)
            {
                TestDirectory dir = null;
                TestServiceExecutor.Execute((client) => { client.GetDirectory(node.ID, out dir, lcid); });

                if (dir != null)
                {
                    node = dir;
                }

                OnPropertyChanged("Name");
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        #endregion

        protected override void LoadChildren()
        {
            base.LoadChildren();

            List<Node> nodeList = null;
            // A failed or empty sub-node query adds no children at all, even when directories or
            // tests exist.
            if (TestServiceExecutor.Execute((c) => { c.GetSubNodes(node.RefID, out nodeList); }) == ErrorCode.Success 
                && nodeList != null && nodeList.Count > 0)
            {
                List<TestDirectory> dirList = null;
                if (TestServiceExecutor.Execute((c) => { c.GetDirectoryList(node.RefID, out dirList, 2052); }) == ErrorCode.Success 
                    && dirList != null && dirList.Count > 0)
                {
                    childNodes.AddRange(dirList);

                    foreach (TestDirectory dir in dirList)
                    {
                        // A registered handler for the type takes priority over the plain
                        // directory item.
                        if (NodeHandlerFactory.GetHandler(dir.Type) != null)
                            children.Add(new CustomItemDataModel(dir, this));
                        else
                            children.Add(new DirectoryItemDataModel(dir, this, true, 2052));
                    }
                }
                 // Runs even if the directory call failed, as long as it filled dirList. For
                 // example, sub-nodes with RefIDs 5, 6 and 7 plus a directory with RefID 5 leave 6
                 // and 7.
                 if (dirList != null)
                     nodeList.RemoveAll(n => dirList.Exists(dir => { return dir.RefID == n.RefID; }));

                List<TestNode> settingList = null;
                ErrorCode result = TestServiceExecutor.Execute((c) => { c.GetTestList(node.RefID, out settingList); });
                if (result == ErrorCode.Success 
                    && settingList != null && settingList.Count > 0)
                {
                    // Sorts ascending by OrderNo; List.Sort is not stable, so tests with equal
                    // OrderNo may come out in any order.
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

                List<TestNode> testList = null;
                // Projects are requested only when the test list call succeeded.
                if (result == ErrorCode.Success
                    && TestServiceExecutor.Execute((c) => { c.GetProjectList(node.RefID, out testList); }) == ErrorCode.Success && testList != null 
                    && testList.Count > 0)
                {
                    childNodes.AddRange(testList);

                    foreach (TestNode test in testList)
                    {
                        // A handler is checked first; otherwise type 4 becomes a project item and
                        // anything else a test item created with lazyLoadChildren false.
                        if (NodeHandlerFactory.GetHandler(test.Type) != null)
                            children.Add(new CustomItemDataModel(test, this));
                        else if(test.Type == 4)
                            children.Add(new ProjectItemDataModel(test, this));
                        else
                            children.Add(new TestItemDataModel(test, this, false));
                    }
                }
                if (testList != null)
                    nodeList.RemoveAll(n => testList.Exists(test => { return test.RefID == n.RefID; }));

                // Leftover sub-nodes without a handler are dropped from both children and
                // childNodes.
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
