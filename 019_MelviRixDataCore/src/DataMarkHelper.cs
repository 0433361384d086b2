using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Builds and reads the structured parameter of a mark: "#MARK|showTime|lock|text" (0/1 flags).
    /// A mark whose parameter is not in this form is plain text, unlocked.
    /// </summary>
    public static class DataMarkHelper
    {
        private const string MarkPrefix = "#MARK|";

        public static string MakeMarkParam(string text, bool showTime, bool lockMark)
        {
            return MarkPrefix + (showTime ? "1" : "0") + "|" + (lockMark ? "1" : "0") + "|" + text;
        }

        public static bool TryParseMarkParam(string param, out string text, out bool showTime, out bool lockMark)
        {
            text = param;
            showTime = false;
            lockMark = false;
            if (param == null || !param.StartsWith(MarkPrefix, StringComparison.Ordinal))
                return false;
            string[] parts = param.Substring(MarkPrefix.Length).Split(new[] { '|' }, 3);
            if (parts.Length != 3)
                return false;
            showTime = parts[0] == "1";
            lockMark = parts[1] == "1";
            text = parts[2];
            return true;
        }

        public static bool IsMarkLocked(string param)
        {
            return TryParseMarkParam(param, out _, out _, out bool lockMark) && lockMark;
        }
    }
}
