/*
 * Describes a method by name, return type name and parameter list.
 */
using System.Collections.Generic;

namespace MelviRix.DriverEx
{
    public class Method
    {
        public List<Paramter> Parameters { get; set; }

        public string Name { get; set; }

        public string ReturnType { get; set; }
    }
}
