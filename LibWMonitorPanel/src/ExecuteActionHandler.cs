/*
 * Parameterless callback signature that reports its outcome as a bool.
 */
namespace MelviRix.Monitor
{
	public delegate bool ExecuteActionHandler();
}
