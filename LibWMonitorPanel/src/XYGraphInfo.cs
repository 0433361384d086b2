/*
 * One picture tab: its file path and an optional header title.
 */
namespace MelviRix.Monitor
{
	public class XYGraphInfo
	{
		public string picPath;
		public string title;
	}
}
