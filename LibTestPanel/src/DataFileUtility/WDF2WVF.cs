namespace DataFileUtility
{
    /// <summary>
    /// Stands in for the instrument maker's WDF-to-WVF converter, which is not available here:
    /// WDF is the maker's closed binary format, so no source can be read and every conversion
    /// ends with OpenFileFailed (the caller reports ConvertFileFailed).
    /// </summary>
    public class WDF2WVF
    {
        public ConvertErrorCode Convert(object owner, string wdfPath, string wvfPath)
        {
            return ConvertErrorCode.OpenFileFailed;
        }
    }
}
