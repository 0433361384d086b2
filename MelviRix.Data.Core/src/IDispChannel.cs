/*
 * Read access for display channels that give a min and max pair per data number instead of one
 * value.
 */
namespace MelviRix.Data.Core
{
    public interface IDispChannel
    {
        void GetData(long no, out double min, out double max, out DataStatus status, out byte alarm);
        void GetData(long no, out double min, out double max, out ushort status);
        void GetData(out double min, out double max, out DataStatus status, out byte alarm);        
    }
}
