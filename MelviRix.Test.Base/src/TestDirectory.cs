/*
 * A Node with a comment; CloneDirectory copies the names, type, parent, owner, comment and
 * accessible user IDs into a new directory whose ID is -1.
 */
using System;

namespace MelviRix.Test.Base
{
    public class TestDirectory: Node
    {
        public string Comment { get; set; }

        public TestDirectory()
        {
            this.Comment = "";
        }

        public TestDirectory CloneDirectory()
        {
            TestDirectory clone = new TestDirectory();

            clone.ID = -1;
            clone.Name = this.Name;
            clone.DisplayName = this.DisplayName;
            clone.Type = this.Type;
            clone.ParentID = this.ParentID;
            clone.ParentType = this.ParentType;
            clone.OwnerID = this.OwnerID;
            clone.Comment = this.Comment;
            // IDs are added into the clone's own list, so the clone does not share this list
            // object.
            this.AccessableUserIDs.ForEach((id) => {
                clone.AccessableUserIDs.Add(id);
            });

            return clone;
        }
    }
}
