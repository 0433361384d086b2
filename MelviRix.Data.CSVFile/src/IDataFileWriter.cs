using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.CSVFile
{
    /// <summary>
    /// データファイル出力のインターフェース
    /// </summary>
    public interface IDataFileWriter
    {
        bool FileHeaderOutput { get; set; }
        bool AlarmDataOutput { get; set; }
        string SoftwareVersion { get; set; }
        string SoftwareName { get; set; }


        /// <summary>
        /// 出力ファイルを作成する
        /// </summary>
        /// <param name="path">出力先</param>
        /// <returns>True 成功/False 不成功</returns>
        bool Open(string path);
        void Close();
        /// <summary>
        /// ヘッダーを書く
        /// </summary>
        /// <returns>True 成功/False 不成功</returns>
        bool WriteHeader(IDataProvider data, List<ExportSetting> settings = null);

        /// <summary>
        /// データの追記する
        /// </summary>
        /// <returns>True 成功/False 不成功</returns>
        bool AppendData(IDataProvider data);
    }
}
