/*
 * Base record for tree-structured items, carrying identity, parent link, names, timestamps, owner,
 * order and a user access list. DeviceSetting builds on it.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    public class Node
    {
        public long ID { get; set; }
        public long Type { get; set; }
        public long ParentID { get; set; }
        public long ParentType { get; set; }

        public string DisplayName { get; set; }
        public string Name { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public long OwnerID { get; set; }
        public long OrderNo { get; set; }

        public List<long> AccessableUserIDs { get; set; }
        public long RefID { get; set; }

        /// <summary>
        /// IDs and RefID start at -1, the times at DateTime.MinValue, and the access list starts
        /// empty rather than null. OwnerID keeps its default of 0.
        /// </summary>
        public Node()
        {
            ID = -1;
            Type = 0;
            ParentID = -1;
            ParentType = 0;

            DisplayName = "";
            Name = "";
            CreateTime = DateTime.MinValue;
            UpdateTime = DateTime.MinValue;
            OrderNo = 0;

            AccessableUserIDs = new List<long>();
            RefID = -1;
        }
    }
}
