/*
 * Event callback signature carrying a sender and a file name.
 */
namespace MelviRix.Monitor
{
	public delegate void DataFileEventHandler(object sender, string fileName);
}
