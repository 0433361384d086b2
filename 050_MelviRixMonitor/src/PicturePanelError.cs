namespace MelviRix.Monitor
{
	public enum PicturePanelError
	{
		None,
		OpenDataFileError,
		DataFileNotExist,
		OpenBimapFileError,
		DataViewWindowSizeError,
		DataViewNotRun
	}
}
