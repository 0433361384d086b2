/*
 * Sends command text to a device; ExecuteAndRecv also returns the device's reply.
 */
namespace MelviRix.DriverEx
{
    public interface IDevCommon
    {
        bool ExecuteOnDevice(string command);
        bool ExecuteAndRecv(string command, out string recvMessage);
    }
}
