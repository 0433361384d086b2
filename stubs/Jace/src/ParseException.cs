// Stands in for the Jace library (Jace.ParseException): thrown for a bad formula or an unknown name.
using System;

namespace Jace
{
    public class ParseException : Exception
    {
        public ParseException(string message)
            : base(message)
        {
        }
    }
}
