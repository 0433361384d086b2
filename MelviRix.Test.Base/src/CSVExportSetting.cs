/*
 * Carries the options for one CSV export as public fields. The defaults are an empty path, a
 * header line, no alarms, no skipping and a step of one, and Clone returns a field-by-field copy.
 */
namespace MelviRix.Test.Base
{
    /// <summary>
    /// 导出数据到CSV的参数
    /// </summary>
    public class CSVExportSetting
    {
        public string exportPath;
        public bool exportFileHeader;
        public bool exportAlarm;
        public bool isCursorData;
        public int skipDataNum;     // 跳过数目
        public int stepDataNum;     // 输出步进
        public bool silent;         // 静默输出
        public bool finished;

        public CSVExportSetting()
        {
            exportPath = "";
            exportFileHeader = true;
            exportAlarm = false;
            isCursorData = false;
            skipDataNum = 0;
            stepDataNum = 1;
            silent = false;
            finished = false;
        }

        public CSVExportSetting Clone()
        {
            // MemberwiseClone copies every field, and that is a full copy here because each field
            // is a value type or a string.
            return MemberwiseClone() as CSVExportSetting;
        }
    }
}
