/*
 * Writes comma-separated lines to a file. openFile recreates the file with a byte order mark and
 * keeps a StreamWriter that appends to it. appendData turns one list of values into a line,
 * flushes it and empties the list. closeFile closes the writer. openFile must run before either of
 * the other two.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace MelviRix.Data.CSVFile
{
    /// <summary>
    /// CSVファイルへの読み書きを行う
    /// </summary>
    public class CSVFile
    {
        #region "プロパティ"
        private StreamWriter streamWriter;
        /// <summary>
        /// Line type for ordinary rows: empty strings become empty fields, other strings are
        /// quoted, and numbers are written unquoted after four spaces.
        /// </summary>
        public const int CSV_COMMON = 0;
        /// <summary>
        /// Line type for file comment rows: every string is quoted, even an empty one, and
        /// non-strings are written bare.
        /// </summary>
        public const int CSV_FILECOMMENT = 1;
        public const string CSV_TAG_INDEX = "Tag Index";
        public const string CSV_TAG_COMMENT = "Tag Comment";
        public const string CSV_TAG_NO = "Tag No.";
        public const string CSV_UNIT = "Unit";
        #endregion "プロパティ"

        #region "メソッド"

        public CSVFile()
        {
        }

        /// <summary>
        /// １行分のデータをCSVファイルに書き込み
        /// </summary>
        /// <param name="data"></param>
        // v3.3.0.2 メソッド引数の記法を整理
        public void appendData(ref ArrayList data, int type)
        {
            StringBuilder stringBuilderData = new StringBuilder();
            string temp = "";

            for (int i = 0; i < data.Count; i++)
            {
                switch (type)
                {
                    case CSV_COMMON:
                        // A string such as a"b is written as "a""b", because inner quotes are
                        // doubled. An int 5 becomes "    5" and the double 0.25 becomes "
                        // 0.250".
                        if (data[i] is string)
                        {
                            if (data[i].ToString() == "")
                                temp += ",";
                            else
                                temp += "\"" + data[i].ToString().Replace("\"", "\"\"") + "\",";
                        }
                        else if (data[i] is double)
                        {
                            temp += "    " + Convert.ToDouble(data[i]).ToString("0.000") + ",";
                        }
                        else
                        {
                            temp += "    " + data[i].ToString() + ",";
                        }
                        break;
                    case CSV_FILECOMMENT:
                        if (data[i] is string)
                        {
                            temp += "\"" + data[i].ToString().Replace("\"", "\"\"") + "\",";
                        }
                        else
                        {
                            temp += data[i].ToString() + ",";
                        }
                        break;
                }
            }

            // Every field adds a trailing comma and this drops the last one, so the list must hold
            // at least one value and type must be one of the two constants.
            stringBuilderData.Append(temp.Remove(temp.Length - 1));

            streamWriter.WriteLine(stringBuilderData.ToString());
            streamWriter.Flush();
            // The caller's list is emptied here, so it can be filled again for the next line.
            data.Clear();
        }

        //v3.3.0.1 SaveToCSVファイル作成部分を関数化
        /// <summary>
        /// ファイルオープン
        /// </summary>
        /// <param name="path">ファイルパス</param>
        public void openFile(string path)
        {
            // Any existing file at the path is replaced rather than appended to.
            if (File.Exists(path))
                File.Delete(path);

            // CSVファイルの先頭にバイト順マークを書く
            FileInfo fl = new FileInfo(path);
            FileStream stream = fl.Create();
            byte[] bom = new byte[] { 0xEF, 0xBB, 0xBF };
            stream.Write(bom, 0, bom.Length);
            stream.Close();

            // The writer appends after the three marker bytes written above, and it stays open
            // until closeFile.
            streamWriter = File.AppendText(path);
        }

        public void closeFile()
        {
            this.streamWriter.Close();
        }

        #endregion
    }
}
