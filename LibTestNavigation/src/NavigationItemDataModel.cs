using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    /// <summary>
    /// Base of the navigation tree items. An item made with lazyLoadChildren holds one placeholder
    /// child until it is first expanded; expanding it then calls LoadChildren, which fills
    /// children (the tree items) and childNodes (the server nodes they show). The refresh calls
    /// go down the tree until an item takes them.
    /// </summary>
    public class NavigationItemDataModel : INotifyPropertyChanged
    {
        private static readonly NavigationItemDataModel placeholder = new NavigationItemDataModel();

        protected Node node;
        protected long lcid;
        protected ObservableCollection<NavigationItemDataModel> children = new ObservableCollection<NavigationItemDataModel>();
        protected List<Node> childNodes = new List<Node>();

        private bool isExpanded;
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        private NavigationItemDataModel()
        {
        }

        public NavigationItemDataModel(Node node, NavigationItemDataModel parent, bool lazyLoadChildren, long lcid)
        {
            this.node = node;
            this.Parent = parent;
            this.lcid = lcid;
            if (lazyLoadChildren)
            {
                children.Add(placeholder);
            }
        }

        public Node Node
        {
            get { return node; }
        }

        public string Name
        {
            get { return node != null ? node.Name : string.Empty; }
        }

        public NavigationItemDataModel Parent { get; private set; }

        public ObservableCollection<NavigationItemDataModel> Children
        {
            get { return children; }
        }

        /// <summary>
        /// True when the children are not loaded yet (only the placeholder is there).
        /// </summary>
        public bool HasPlaceholderChild
        {
            get { return children.Count == 1 && children[0] == placeholder; }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (value != isExpanded)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
                if (isExpanded && Parent != null)
                {
                    Parent.IsExpanded = true;
                }
                if (isExpanded && HasPlaceholderChild)
                {
                    children.Remove(placeholder);
                    LoadChildren();
                }
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Drops the loaded children; the items add what the server now holds.
        /// </summary>
        protected virtual void LoadChildren()
        {
            children.Clear();
            childNodes.Clear();
        }

        /// <summary>
        /// A node of this type and ID changed: without reload its children are fetched again (if
        /// they were loaded); the items refetch their own node when reload is set. Other items pass
        /// the call to their loaded children.
        /// </summary>
        public virtual void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {
            if (IsMatched(nodeType, nodeID))
            {
                if (!reload && !HasPlaceholderChild)
                {
                    LoadChildren();
                }
                return;
            }
            foreach (NavigationItemDataModel child in new List<NavigationItemDataModel>(children))
            {
                child.UpdateDataModel(nodeType, nodeID, reload);
            }
        }

        /// <summary>
        /// Refreshes the state of the matching items; the base passes it to the loaded children.
        /// </summary>
        public virtual void ReloadDataModel(long nodeType, long nodeID)
        {
            foreach (NavigationItemDataModel child in new List<NavigationItemDataModel>(children))
            {
                child.ReloadDataModel(nodeType, nodeID);
            }
        }

        /// <summary>
        /// Offers testNode to the item whose node has RefID nodeID; true when one took it.
        /// </summary>
        public virtual bool AddChildTestNode(long nodeID, TestNode testNode)
        {
            foreach (NavigationItemDataModel child in children)
            {
                if (child.AddChildTestNode(nodeID, testNode))
                {
                    return true;
                }
            }
            return false;
        }

        protected bool IsMatched(long nodeType, long nodeID)
        {
            return node != null && node.Type == nodeType && node.ID == nodeID;
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
