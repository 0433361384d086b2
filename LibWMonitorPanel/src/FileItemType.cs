/*
 * Kinds of file item: a file, a directory or a link.
 */
namespace MelviRix.Monitor
{
	public enum FileItemType
	{
		File,
		Directory,
		Link
	}
}
