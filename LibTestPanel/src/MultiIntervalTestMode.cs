/*
 * Declares three speed choices: low, high, or both low and high.
 */
using MelviRix.Message;
using MelviRix.Test.Condition;
using MelviRix.Test.Script;
using System.Xml.Serialization;

namespace MelviRix.Test.Panel
{
    public enum MultiIntervalTestMode
    {
        LowSpeed,
        HighSpeed,
        LowHighSpeed,
    }
}
