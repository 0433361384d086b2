/*
 * Writes rows of strings given by the caller to the file through the inherited buffer and CSVFile.
 * Null entries become empty fields. Open must run first, since it creates the buffer.
 */
using MelviRix.Data.Core;
using System.Collections;

namespace MelviRix.Data.CSVFile
{
    /// <summary>
    /// 規程reportを出力するためCSVライタを改造
    /// </summary>
    public class CustomizeCSVWriter : CSVWriter
    {
        public CustomizeCSVWriter(CSVFileSetting setting) : base(setting)
        {
        }

        /// <summary>
        /// １行分のデータをCSVファイルに書き込み
        /// </summary>
        /// <param name="csvData"></param>
        public void WriteLine(string[] csvData)
        {// ３：データ
            // This calls the private version below, which replaces nulls with empty strings.
            GenerateCsvData(ref csvDataList, csvData);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);
        }

        /// <summary>
        /// 配列データをリストに変換
        /// </summary>
        /// <param name="data">リスト</param>
        /// <param name="str">配列データ</param>
        new private void GenerateCsvData(ref System.Collections.ArrayList data, string[] str)
        {
            data.Clear();

            for (int i = 0; i < str.Length; i++)
            {
                // v3.3.0.2 nullガードを追加
                data.Add(str[i] ?? "");
            }
        }
    }
}
