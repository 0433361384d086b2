/*
 * Document kinds, plus a contract for exporting a trend image to a path.
 */
namespace MelviRix.Test.Panel
{
    public enum DocKind
    {
        Word = 0,
        PDF = 1,
    }

    public interface IExportTrendImage
    {
        void ExportTrendImage(string path, bool cursorRange);
    }
}
