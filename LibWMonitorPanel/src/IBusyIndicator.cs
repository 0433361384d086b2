/*
 * Show and hide calls for a busy indicator and a progress indicator, plus progress updates.
 */
namespace MelviRix.Monitor
{
	public interface IBusyIndicator
	{
		void ShowBusyIndicator();
		void HideBusyIndicator();

		void ShowProgressIndicator(string tip);
		void HideProgressIndicator();

		void UpdateProgressIndicator(int progress, string tip = "");
	}
}
