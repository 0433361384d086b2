/*
 * Tree item for a single test. NodeImage maps the test's run status to an icon. UpdateDataModel
 * replaces the whole test node on a targeted reload and raises Name, while ReloadDataModel copies
 * only the status and timing fields into the existing node and raises NodeImage. Both refresh
 * methods match when nodeType equals the node's type or is 17, and the IDs agree.
 */
using System;
using System.Windows.Media;
using MelviRix.Message;
using MelviRix.Test.Base;
using TestStatus = MelviRix.Test.Base.TestRunStatus;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class TestItemDataModel : NavigationItemDataModel
    {
        /// <summary>
        /// lazyLoadChildren is accepted, but the base always receives false.
        /// </summary>
        public TestItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true) 
            : base(node, parent, false, 2052)
        { 
        }

        public ImageSource NodeImage
        {
            get
            {
                TestNode test = node as TestNode;

                ImageSource imgSource;

                // Only the bits under StatusMask are compared, so flags such as IsPause do not
                // prevent a match. The paused branch must stay before plain Done, or a status of
                // Done with IsPause set would show the done icon.
                if((test.Status & TestStatus.StatusMask) == TestStatus.Running)
                {
                    imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["test_run_16_100"]).ImageSource;
                }
                else if((test.Status & TestStatus.StatusMask) == TestStatus.Done
                    && (test.Status & TestStatus.IsPause) == TestStatus.IsPause)
                {
                    imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["test_pause_16_100"]).ImageSource;
                }
                else if((test.Status & TestStatus.StatusMask) == TestStatus.Done)
                {
                    imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["test_done_16_100"]).ImageSource;
                }
                else if((test.Status & TestStatus.StatusMask) == TestStatus.Abnormal)
                {
                    imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["test_abnormal_16_100"]).ImageSource;
                }
                else
                {
                    // Any other masked status, including one not listed here, uses the plain test
                    // icon.
                    imgSource = ((ImageBrush)System.Windows.Application.Current.Resources.MergedDictionaries[0]["test_16_100"]).ImageSource;
                }
                return imgSource;
            }
        }

        #region 实时刷新

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if ((node.Type == nodeType || 17 == nodeType) && node.ID == nodeID && reload)
            {
                TestNode test = null;
                TestServiceExecutor.Execute((client) => { client.GetTestNode(node.ID, out test); });

                if (test != null)
                {
                    node = test;
                }

                OnPropertyChanged("Name");
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }
        
        public override void ReloadDataModel(long nodeType, long nodeID)
        {
            if (node.Type == nodeType || 17 == nodeType)
            {
                if (node.ID == nodeID)
                {
                    TestNode test = null;
                    // On failure nothing changes and NodeImage is not raised.
                    if (TestServiceExecutor.Execute((client) => { client.GetTestNode(node.ID, out test); }) == ErrorCode.Success && test != null)
                    {
                        // The fields are copied into the existing object instead of replacing
                        // node, so any other holder of this instance sees the new status too.
                        TestNode localNode = node as TestNode;
                        localNode.Status = test.Status;
                        localNode.StartTime = test.StartTime;
                        localNode.EndTime = test.EndTime;
                      
                        OnPropertyChanged("NodeImage");
                    }
                }
            }

            base.ReloadDataModel(nodeType, nodeID);
        }

        #endregion
    }
}
