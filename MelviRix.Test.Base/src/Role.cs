/*
 * A Node carrying its Permit list, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    public class Role : Node
    {
        public List<Permit> Permissions { get; set; }

        public Role()
        {
            Permissions = new List<Permit>();
        }
    }
}
