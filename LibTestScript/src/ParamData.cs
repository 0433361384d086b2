/*
 * Holds ten free-form string test parameters, Param01 to Param10, settable by name.
 */
namespace MelviRix.Test.Script
{
    /// <summary>
    /// 默认的测试条件数据
    /// </summary>
    public class ParamData
    {
        /// <summary>
        /// Each starts as an empty string, so a fresh ParamData never returns null unless one is
        /// set to null.
        /// </summary>
        public string Param01 { get; set; } = "";
        public string Param02 { get; set; } = "";
        public string Param03 { get; set; } = "";
        public string Param04 { get; set; } = "";
        public string Param05 { get; set; } = "";
        public string Param06 { get; set; } = "";
        public string Param07 { get; set; } = "";
        public string Param08 { get; set; } = "";
        public string Param09 { get; set; } = "";
        public string Param10 { get; set; } = "";

        public ParamData()
        {
        }
    }
}
