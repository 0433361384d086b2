/*
 * Holds what the user panel binds to: the server model, node and mode through the base class, plus
 * the user being edited and its owner's display name.
 */
using System.Collections.Generic;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    internal class WorkPanelUserDataModel : WorkPanelDataModel
    {
        public User UserProperty { get; private set; }
        public string OwnerName { get; private set; }
        
        public WorkPanelUserDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, User user, string ownerName)
            : base(serverDataModel, node, mode)
        {
            UserProperty = user;
            OwnerName = ownerName;
        }
    }
}
