/*
 * Describes one method parameter: its type, both as text and as a Type, plus in and out flags.
 */
using System;

namespace MelviRix.DriverEx
{
    public class Paramter
    {
        public string ParameterType { get; set; }

        public Type Type { get; set; }

        public bool IsOut { get; set; }

        public bool IsIn { get; set; }
    }
}
