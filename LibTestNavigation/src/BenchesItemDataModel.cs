/*
 * Directory item that first runs the usual directory loading in the base class, then appends one
 * bench item for every bench in the server's full bench list.
 */
using System.Collections.Generic;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Collections.ObjectModel;
using MelviRix.Message;

namespace MelviRix.Test.Navigation
{
    public class BenchesItemDataModel : DirectoryItemDataModel
    {
        public BenchesItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        { 
        }

        protected override void LoadChildren()
        {
            base.LoadChildren();

            ObservableCollection<BenchSetting> benchList = null;
            // The returned error code is not checked; only a non-null, non-empty list adds
            // benches.
            TestServiceExecutor.Execute((c) => { c.GetBenchList(out benchList); });
            if (benchList != null && benchList.Count > 0)
            {
                childNodes.AddRange(benchList);

                foreach (BenchSetting bench in benchList)
                {
                    children.Add(new BenchItemDataModel(bench, this));
                }
            }
        }
    }
}
