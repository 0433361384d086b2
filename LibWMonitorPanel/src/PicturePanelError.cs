namespace MelviRix.Monitor
{
	public enum PicturePanelError
	{
		None,
		OpenDataFileError,
		DataFileNotExist,
		OpenBimapFileError,
		DataViewWindowSizeError,
		DataViewNotRun,
		// Names the panels (045) use; the last three are data errors the picture panel does not raise itself.
		FILE_NOT_FOUND_ERR = DataFileNotExist,
		DATA_INVALID = OpenDataFileError,
		DATA_EMPTY_ERR = 6,
		INCONSISTENT = 7,
		POINTS_LESS_THAN_TWO = 8,
	}
}
