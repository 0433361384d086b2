using System.Globalization;

namespace MelviRix.Osci
{
    internal static class InvariantNumber
    {
        // Replies are parsed with the invariant culture, so "12.5" reads as 12.5 on any host.
        internal static bool ParseInvariant(string s, out double value)
        {
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }
    }
}
