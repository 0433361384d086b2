/*
 * Tree item for a single bench that never lazy-loads children. When a refresh with reload targets
 * it, it fetches the bench again by ID, swaps in the new setting if one came back, and raises a
 * Name change.
 */
using MelviRix.Test.Base;
using MelviRix.TestServer;
using MelviRix.Message;

namespace MelviRix.Test.Navigation
{
    public class BenchItemDataModel : NavigationItemDataModel
    {
        public BenchItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true)
            : base(node, parent, false, 2052)
        {
        }

        #region 实时刷新

        public override void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID) && reload)
            {
                BenchSetting bench = null;
                TestServiceExecutor.Execute((client) => { client.GetBench(node.ID, out bench); });

                if (bench != null)
                {
                    node = bench;
                }

                // Raised even when the fetch returned nothing, so bound views reread the name
                // either way.
                OnPropertyChanged("Name");
            }

            base.UpdateDataModel(nodeType, nodeID, reload);
        }

        #endregion
    }
}
