// Stands in for the Jace library (Jace.DynamicFunc): a function taking any number of arguments.
namespace Jace
{
    /// <summary>
    /// A function that receives all its arguments as one array, e.g. TEMP_EVEN(x1, x2, x3).
    /// </summary>
    public delegate TResult DynamicFunc<T, TResult>(params T[] values);
}
