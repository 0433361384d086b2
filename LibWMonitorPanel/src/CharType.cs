/*
 * Chart kinds; SetChartType casts these values straight to SeriesChartType.
 */
namespace MelviRix.Monitor
{
	public enum CharType
	{
		Column = 10,
		Spline = 4
	}
}
