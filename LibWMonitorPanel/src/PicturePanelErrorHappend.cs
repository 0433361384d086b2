/*
 * Event callback signature carrying a sender and a PicturePanelError code.
 */
namespace MelviRix.Monitor
{
	public delegate void PicturePanelErrorHappendHandler(object sender, PicturePanelError error);
}
