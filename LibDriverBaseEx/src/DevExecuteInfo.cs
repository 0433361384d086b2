/*
 * Bundles a Method with its call arguments, parameter names and named out values. The constructor
 * creates all three collections empty, so a new instance starts with none of them null.
 */
using System.Collections.Generic;

namespace MelviRix.DriverEx
{
    public class DevExecuteInfo
    {
        public DevExecuteInfo()
        {
            this.Args = new List<object>();
            this.ParamNames = new List<string>();
            this.OutArgs = new Dictionary<string, object>();
        }
        public Method Method { get; set; }

        public List<object> Args { get; set; }
        public List<string> ParamNames { get; set; }
        public Dictionary<string, object> OutArgs { get; set; }
    }
}
