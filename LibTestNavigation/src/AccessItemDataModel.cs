/*
 * Builds an access node's children from the server's directory list. Each directory of type 11
 * becomes a users item that also receives the stored user, and each of type 13 becomes a roles
 * item. Directories of any other type stay in childNodes but get no child view model.
 */
using System;
using System.Collections.Generic;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;

namespace MelviRix.Test.Navigation
{
    public class AccessItemDataModel : DirectoryItemDataModel
    {
        /// <summary>
        /// Passed only to the users items created in LoadChildren.
        /// </summary>
        private User user;

        public AccessItemDataModel(Node node = null, User user = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052) 
            : base(node, parent, lazyLoadChildren, lcid)
        {
            this.user = user;
        }

        protected override void LoadChildren()
        {
            // base.LoadChildren is not called, so sub-nodes, tests and projects are never loaded
            // under this item.
            List<TestDirectory> dirList = null;
            if (TestServiceExecutor.Execute((c) => { c.GetDirectoryList(node.RefID, out dirList, lcid); }) == ErrorCode.Success && dirList != null && dirList.Count > 0)
            {
                childNodes.AddRange(dirList);

                foreach (TestDirectory dir in dirList)
                {
                    if (dir.Type == 11)
                        children.Add(new UsersItemDataModel(dir, user, this, true, lcid));
                    else if (dir.Type == 13)
                        children.Add(new RolesItemDataModel(dir, this, true, lcid));
                }
            }
        }
    }
}
