/*
 * Shared date and time format strings; when formatting, "/" and ":" become the culture's own
 * separators.
 */
namespace MelviRix.Test.Base
{
    public class FormatInfo
    {
        public const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss";
        public const string DateFormat = "yyyy/MM/dd";
        public const string TimeFormat = "HH:mm:ss";
    }
}
