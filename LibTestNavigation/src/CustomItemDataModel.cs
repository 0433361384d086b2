using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    /// <summary>
    /// Item for a node whose type has a registered INodeHandler (NodeHandlerFactory).
    /// </summary>
    public class CustomItemDataModel : NavigationItemDataModel
    {
        public CustomItemDataModel(Node node = null, NavigationItemDataModel parent = null)
            : base(node, parent, false, 2052)
        {
        }
    }

    /// <summary>
    /// Folder of the users under the access item.
    /// </summary>
    public class UsersItemDataModel : DirectoryItemDataModel
    {
        private User user;

        public UsersItemDataModel(Node node = null, User user = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
            this.user = user;
        }
    }

    /// <summary>
    /// Folder of the roles under the access item.
    /// </summary>
    public class RolesItemDataModel : DirectoryItemDataModel
    {
        public RolesItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }
    }
}
