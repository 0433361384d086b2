/*
 * Exports an IDataProvider's samples as a CSV file. ExportSetting entries pick channels by number
 * or by tag number. CSVWriter writes an optional common header of metadata and file comment rows,
 * then the channel header rows, then one row per data number. Every row goes through the shared
 * csvDataList buffer, which CSVFile.appendData writes and then clears. Open must run first because
 * it creates both the file and the buffer, and Close ends the output. CalcChColumns gives the
 * header rows and the data rows the same layout: three time columns, then for each channel one
 * value column, one more for display channels and one more when alarms are output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Data.CSVFile
{
    /// <summary>
    /// CSVファイルを作成するためのデータ設定クラス
    /// </summary>
    public class ExportSetting
    {
        public string GroupName { get; set; }
        /// <summary>
        /// MakeExportChList matches this against channelInfo.no when it is zero or more. A negative
        /// value makes it match TagID against tagNo instead.
        /// </summary>
        public int Channel { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Used for matching only when Channel is negative.
        /// </summary>
        public string TagID { get; set; }
        // v3.3.0.2 CSVライタ出力のチャ不明時の対応時に使用予定
        public string DeviceName { get; set; } = "";
    }

    /// <summary>
    /// データファイル出力で使用するCSVライタ
    /// </summary>
    public class CSVWriter : IDataFileWriter
    {
        #region Member Variable
        /// <summary>
        /// Every row is written through this object, which is created in the constructor and opened
        /// by Open.
        /// </summary>
        public CSVFile file;
        /// <summary>
        /// Row buffer shared by all writing methods and by the derived class. It is null until
        /// Open, and each appendData call writes its contents and then clears it, so every row
        /// starts from empty.
        /// </summary>
        public ArrayList csvDataList;
        /// <summary>
        /// Scratch array that the header builders fill and return. GetTagHeader and GetChHeader
        /// replace it on every call.
        /// </summary>
        string[] csvData = null;
        CSVFileSetting setting;
        /// <summary>
        /// When true, date and time are combined in the second column and the first column is left
        /// blank, in the channel header and in every data row.
        /// </summary>
        public bool ChWholeTime = false;
        /// <summary>
        /// Number of columns before the first channel block: date, time and the fraction of a
        /// second.
        /// </summary>
        const int preChColNum = 3;

        #endregion

        public CSVWriter(CSVFileSetting setting)
        {
            file = new CSVFile();
            // The setting object is kept by reference, so later changes to its fields show up in
            // headers written after the change.
            this.setting = setting;
        }

        /// <summary>
        /// When false, WriteHeader skips the common header and writes only the channel header rows.
        /// </summary>
        public bool FileHeaderOutput { get; set; }
        /// <summary>
        /// Adds one alarm column per channel to the header and data rows. It must not change
        /// between writing the header and writing the data, or the columns stop lining up.
        /// </summary>
        public bool AlarmDataOutput { get; set; }
        /// <summary>
        /// Written in the first common header row, next to SoftwareName. SoftwareName is also used
        /// as the Device Type value.
        /// </summary>
        public string SoftwareVersion { get; set; }
        public string SoftwareName { get; set; }

        #region file opration
        /// <summary>
        /// 出力先ファイルを作成する
        /// </summary>
        /// <param name="path">出力先</param>
        public bool Open(string path)
        {
            // Any existing file at the path is deleted first. Exceptions from the file operations
            // reach the caller, so the method only ever returns true.
            this.file.openFile(path);

            // The buffer exists only after this point, so every header or data method needs Open
            // to have run.
            this.csvDataList = new System.Collections.ArrayList();

            return true;
        }
        /// <summary>
        /// 出力先ファイルをクローズする
        /// </summary>
        public void Close()
        {
            // The buffer is kept, but nothing more can be written once the file is closed.
            this.file.closeFile();
        }
        #endregion

        #region データの書き込み

        /// <summary>
        /// CSVファイルにヘッダーを書く
        /// </summary>
        /// <param name="data">入力データ</param>
        /// <param name="settings">チャンネル設定（指定がない時はすべて）</param>
        /// <returns>True 成功/False 不成功</returns>
        public bool WriteHeader(IDataProvider data, List<ExportSetting> settings = null)
        {
            // Without settings every tag counts as a measurement channel and the Math Ch. row gets
            // 0.
            int measCh = settings?.Count ?? data.TagNum;

            // v3.3.0.1 取得データ数指定時は指定値
            var startNo = data.GetDataNo(this.setting.StartTime);
            // The count includes both ends. For example, start number 10 and end number 19 give
            // 10.
            var dataCount = data.GetDataNo(this.setting.EndTime) - startNo + 1;
            if (setting.dataNum.HasValue)
            {
                // An explicit data count from the setting overrides the count taken from the time
                // range.
                dataCount = setting.dataNum.Value;
            }

            if (FileHeaderOutput)
            {
                // The Math Ch. argument takes its default of 0.
                this.WriteCommonHeader(data, dataCount, measCh);
            }

            // Channel rows are written whether or not the common header is.
            this.WriteChHeader(data, settings);

            return true;
        }

        /// <summary>
        /// CSVファイルにヘッダーを書く
        /// </summary>
        /// <param name="dataCount">データ数</param>
        /// <returns>True 成功/False 不成功</returns>
        public bool WriteHeader(IDataProvider data, long dataCount, List<ExportSetting> settings = null)
        {
            // Channels numbered below CHTYPE_INI_MATH count as measurement channels. All the
            // others are counted as math channels. Without settings every tag counts.
            var measCh = (settings?.Select(c => c.Channel) ?? data.Tags.Select(t => t.channelInfo.no)).Count(c => c < (int)PCF.CHTYPE.CHTYPE_INI_MATH);
            // For example, five settings whose channels include three below the math threshold
            // give measCh 3 and mathCh 2.
            var mathCh = (settings?.Count ?? data.TagNum) - measCh;
            if (FileHeaderOutput)
            {
                // The data count comes from the caller here, not from the setting's time range or
                // dataNum.
                this.WriteCommonHeader(data, dataCount, measCh, mathCh);
            }

            this.WriteChHeader(data, settings);

            return true;
        }

        #endregion

        #region データの追記
        /// <summary>
        /// CSVファイルにデータを追記する
        /// </summary>
        /// <param name="data">入力データ</param>
        /// <returns>True 成功/False 不成功</returns>
        public bool AppendData(IDataProvider data)
        {
            // With no tags nothing is written, and the call still reports success.
            if (data.TagNum <= 0)
                return true;

            long startNo, endNo;
            // The range includes both ends, so 0 to 99 writes 100 rows, each in data-number order.
            data.GetDataRange(out startNo, out endNo);
            for (int i = 0; i < endNo - startNo + 1; i++)
            {
                // No settings: MakeExportChList takes every channel, as WriteHeader without
                // settings does.
                this.AppendOneDataRecord(data, startNo + i, null);
            }
            // Only true is returned; failures surface as exceptions.
            return true;
        }

        /// <summary>
        ///  1行出力（外部データへの出力）
        /// </summary>
        /// <param name="data">入力データ</param>
        /// <param name="dataNo">データNO</param>
        // v3.3.1.1 デジタルデータと圧力値調整対象のデータは1つのメソッドで出力するように変更
        public void AppendOneData(IDataProvider data, long dataNo, List<ExportSetting> settings = null)
        {
            // The settings should be the same ones passed to WriteHeader, so that the row's
            // channels and columns match the header.
            if (data.TagNum <= 0)
                return;

            // Writes exactly one row for dataNo.
            this.AppendOneDataRecord(data, dataNo, settings);
            return;
        }

        #endregion

        /// <summary>
        /// ヘッダー共通部を出力
        /// </summary>
        /// <param name="measCh">出力対象測定ch数</param>
        /// <param name="mathCh">出力対象演算ch数</param>
        /// <returns>True 成功/False 不成功</returns>
        // v3.3.0.1 fileのヘッダを状態に応じて出力させるように変更
        private bool WriteCommonHeader(IDataProvider data, long dataCount, int measCh, int mathCh = 0)
        {
            // ①：ファイルヘッダー部
            csvData = new string[] { this.SoftwareName, "", this.SoftwareVersion };
            // Each pair of calls makes one line: GenerateCsvData replaces the buffer with these
            // strings, and appendData writes them and clears the buffer.
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "", "", "" };
            // Two rows of three empty strings follow. In CSV_COMMON mode they come out as the line
            // ",,".
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Process Type", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Device Type", "", this.SoftwareName };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Serial No.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "File Message", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Time Correction", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            // The starting and dividing conditions are always written as None.
            csvData = new string[] { "Starting Condition", "", "None" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Dividing Condition", "", "None" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Meas Ch.");
            csvDataList.Add("");
            // measCh is added as an int, so it is written unquoted with four leading spaces, as in
            // "Meas Ch.",,    3.
            csvDataList.Add(measCh);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            // mathCh is converted to a string first, so it is quoted, as in "Math Ch.",,"2",
            // unlike the Meas Ch. value above.
            csvData = new string[] { "Math Ch.", "", mathCh.ToString() };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Ctrl Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Ext Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            // dataCount is also passed as a string, so it is written quoted.
            csvData = new string[] { "Data Count", "", dataCount.ToString() };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Sampling Interval");
            csvDataList.Add("");
            // v3.3.0.2 取得間隔をわかりやすく表示する処理を追加
            if (setting.Interval != null && setting.Interval.HasValue)
            {
                // For example, an interval of 0.5 becomes 500 and "ms". The int is written
                // unquoted with leading spaces.
                GetIntervalStrAndUnit(setting.Interval.Value, out int showInterval, out string unit);
                csvDataList.Add(showInterval);
                csvDataList.Add(unit);
            }
            else
            {
                // Without an interval in the setting, the provider's own interval is written with
                // the unit sec.
                csvDataList.Add(data.Interval);
                csvDataList.Add("sec");
            }
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Start Time");
            csvDataList.Add("");
            // Date and time are built from the components with zero padding, for example
            // 2024/03/05 and 09:07:02, and each goes in its own quoted field.
            csvDataList.Add(this.setting.StartTime.Year.ToString("0000") + "/" + this.setting.StartTime.Month.ToString("00") + "/" + this.setting.StartTime.Day.ToString("00"));
            csvDataList.Add(this.setting.StartTime.Hour.ToString("00") + ":" + this.setting.StartTime.Minute.ToString("00") + ":" + this.setting.StartTime.Second.ToString("00"));
            // Milliseconds become a fraction of a second as a double, so 250 ms is written as "
            // 0.250".
            csvDataList.Add(Convert.ToDouble(this.setting.StartTime.Millisecond) / 1000.0);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Stop Time");
            csvDataList.Add("");
            csvDataList.Add(this.setting.EndTime.Year.ToString("0000") + "/" + this.setting.EndTime.Month.ToString("00") + "/" + this.setting.EndTime.Day.ToString("00"));
            csvDataList.Add(this.setting.EndTime.Hour.ToString("00") + ":" + this.setting.EndTime.Minute.ToString("00") + ":" + this.setting.EndTime.Second.ToString("00"));
            csvDataList.Add(Convert.ToDouble(this.setting.EndTime.Millisecond) / 1000.0);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Trigger Time");
            csvDataList.Add("");
            // The trigger time row repeats the start time.
            csvDataList.Add(this.setting.StartTime.Year.ToString("0000") + "/" + this.setting.StartTime.Month.ToString("00") + "/" + this.setting.StartTime.Day.ToString("00"));
            csvDataList.Add(this.setting.StartTime.Hour.ToString("00") + ":" + this.setting.StartTime.Minute.ToString("00") + ":" + this.setting.StartTime.Second.ToString("00"));
            csvDataList.Add(Convert.ToDouble(this.setting.StartTime.Millisecond) / 1000.0);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Trigger No.");
            csvDataList.Add("");
            // Built directly in the buffer, so the third field is written as an empty field.
            csvDataList.Add("");
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Damage Check");
            csvDataList.Add("");
            csvDataList.Add("");
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Started By", "", this.setting.StartUser };
            GenerateCsvData(ref csvDataList, csvData);                          // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Stopped By", "", this.setting.StopUser };
            GenerateCsvData(ref csvDataList, csvData);                          // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Int. data", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Calibration Corrected Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "", "", "" };
            GenerateCsvData(ref csvDataList, csvData);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            // One row per entry of FileComments. The default setting has eight, labelled from
            // "File Comment 1".
            for (int i = 0; i < this.setting.FileComments.Length; i++)
            {
                csvData = new string[] { "File Comment " + (i + 1), "", this.setting.FileComments[i] };
                GenerateCsvData(ref csvDataList, csvData);                          // one record
                // CSV_FILECOMMENT quotes every string, so an empty comment is written as "" rather
                // than as an empty field.
                file.appendData(ref csvDataList, CSVFile.CSV_FILECOMMENT);
            }

            // ②：ファイルコメント後の空行部分
            csvData = new string[] { "", "", "" };
            // This blank row separates the common header from the channel header rows that
            // WriteChHeader adds next.
            GenerateCsvData(ref csvDataList, csvData);                          // first record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);


            return true;
        }

        // v3.3.0.1 fileのヘッダを状態に応じて出力させるように変更
        private bool WriteCommonHeader(IDataProvider data, long dataCount)
        {
            // ①：ファイルヘッダー部
            csvData = new string[] { this.SoftwareName, "", this.SoftwareVersion };
            // Produces the same rows as the four-argument overload except for the Meas Ch. and
            // Math Ch. values.
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Process Type", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Device Type", "", this.SoftwareName };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Serial No.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "File Message", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Time Correction", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Starting Condition", "", "None" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Dividing Condition", "", "None" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Meas Ch.");
            csvDataList.Add("");
            // The provider's full tag count is written here, whatever channels the export selects.
            csvDataList.Add(data.TagNum);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            // Math Ch. is left empty in this form.
            csvData = new string[] { "Math Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Ctrl Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Ext Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Data Count", "", dataCount.ToString() };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Sampling Interval");
            csvDataList.Add("");
            // v3.3.0.2 取得間隔をわかりやすく表示する処理を追加
            if (setting.Interval != null && setting.Interval.HasValue)
            {
                GetIntervalStrAndUnit(setting.Interval.Value, out int showInterval, out string unit);
                csvDataList.Add(showInterval);
                csvDataList.Add(unit);
            }
            else
            {
                csvDataList.Add(data.Interval);
                csvDataList.Add("sec");
            }
            // The interval rules are the same as in the four-argument overload.
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Start Time");
            csvDataList.Add("");
            csvDataList.Add(this.setting.StartTime.Year.ToString("0000") + "/" + this.setting.StartTime.Month.ToString("00") + "/" + this.setting.StartTime.Day.ToString("00"));
            csvDataList.Add(this.setting.StartTime.Hour.ToString("00") + ":" + this.setting.StartTime.Minute.ToString("00") + ":" + this.setting.StartTime.Second.ToString("00"));
            csvDataList.Add(Convert.ToDouble(this.setting.StartTime.Millisecond) / 1000.0);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Stop Time");
            csvDataList.Add("");
            csvDataList.Add(this.setting.EndTime.Year.ToString("0000") + "/" + this.setting.EndTime.Month.ToString("00") + "/" + this.setting.EndTime.Day.ToString("00"));
            csvDataList.Add(this.setting.EndTime.Hour.ToString("00") + ":" + this.setting.EndTime.Minute.ToString("00") + ":" + this.setting.EndTime.Second.ToString("00"));
            csvDataList.Add(Convert.ToDouble(this.setting.EndTime.Millisecond) / 1000.0);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Trigger Time");
            csvDataList.Add("");
            csvDataList.Add(this.setting.StartTime.Year.ToString("0000") + "/" + this.setting.StartTime.Month.ToString("00") + "/" + this.setting.StartTime.Day.ToString("00"));
            csvDataList.Add(this.setting.StartTime.Hour.ToString("00") + ":" + this.setting.StartTime.Minute.ToString("00") + ":" + this.setting.StartTime.Second.ToString("00"));
            csvDataList.Add(Convert.ToDouble(this.setting.StartTime.Millisecond) / 1000.0);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Trigger No.");
            csvDataList.Add("");
            csvDataList.Add("");
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvDataList.Add("Damage Check");
            csvDataList.Add("");
            csvDataList.Add("");
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Started By", "", this.setting.StartUser };
            GenerateCsvData(ref csvDataList, csvData);                          // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Stopped By", "", this.setting.StopUser };
            GenerateCsvData(ref csvDataList, csvData);                          // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Int. data", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "Calibration Corrected Ch.", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                  // one record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            csvData = new string[] { "", "", "" };
            GenerateCsvData(ref csvDataList, csvData);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            for (int i = 0; i < this.setting.FileComments.Length; i++)
            {
                csvData = new string[] { "File Comment " + (i + 1), "", this.setting.FileComments[i] };
                GenerateCsvData(ref csvDataList, csvData);                          // one record
                // Empty comments come out as quoted empty fields here too.
                file.appendData(ref csvDataList, CSVFile.CSV_FILECOMMENT);
            }

            // ②：ファイルコメント後の空行部分
            csvData = new string[] { "", "", "" };
            GenerateCsvData(ref csvDataList, csvData);                          // first record
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);


            return true;
        }

        /// <summary>
        /// チャンネルに関するヘッダーを書く
        /// </summary>
        /// <param name="data">入力データ</param>
        /// <param name="settings">取得対象のch情報</param>
        /// <returns>True 成功/False 不成功</returns>
        private bool WriteChHeader(IDataProvider data, List<ExportSetting> settings = null)
        {
            List<string> deviceNameList = null;
            // The channel list is built once, so all header rows describe the same channels in the
            // same order. The device names are used only for the Tag Index row.
            var channels = MakeExportChList(data, settings, out deviceNameList).ToArray();

            // v3.3.0.1 ヘッダー部に書く項目を1つの関数にまとめる
            //          １：TAGインデックス
            csvData = GetTagHeader("Tag Index", channels, deviceNameList);
            GenerateCsvData(ref csvDataList, csvData);
            // Each header row is written separately, and the buffer is empty again after every
            // appendData call.
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);
            //          ２：TAGコメント
            csvData = GetTagHeader("Tag Comment", channels);
            GenerateCsvData(ref csvDataList, csvData);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);
            //          ３：TAGNo.
            csvData = GetTagHeader("Tag No.", channels);
            GenerateCsvData(ref csvDataList, csvData);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            // v3.3.0.1 ディジタルの場合はユニットの行は不要
            if (channels.Any(IsDispData))
            {
                //    ４：UNIT
                csvData = GetTagHeader("Unit", channels);
                // This row is written only when at least one selected channel is a display
                // channel. It holds each channel's channelInfo.unit.
                GenerateCsvData(ref csvDataList, csvData);
                file.appendData(ref csvDataList, CSVFile.CSV_COMMON);
            }

            //          ９：チャンネル
            csvData = GetChHeader(channels);
            // The last header row labels every column. Data rows follow it directly.
            GenerateCsvData(ref csvDataList, csvData);
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);

            return true;

        }

        /// <summary>
        /// 配列データをリストに変換
        /// </summary>
        /// <param name="data">リスト</param>
        /// <param name="str">配列データ</param>
        private void GenerateCsvData(ref System.Collections.ArrayList data, string[] str)
        {
            // Clearing first keeps items left from an earlier row out of this one.
            data.Clear();

            for (int i = 0; i < str.Length; i++)
            {
                data.Add(str[i]);
            }

        }

        //
        // v3.3.0.1 ヘッダー部に書く項目を1つの関数にまとめる
        //
        /// <summary>
        /// tagに関するヘッダ行を作成する
        /// </summary>
        /// <param name="tagStr">tagに関するヘッダー項目</param>
        /// <param name="channels"></param>
        /// <param name="deviceNameList"></param>
        /// <returns>ヘッダ行</returns>
        private string[] GetTagHeader(string tagStr, IChannel[] channels, List<string> deviceNameList = null)
        {
            // Each channel's block is as wide as the columns its data rows write, so a display
            // channel's block is one column wider than a normal channel's.
            int[] col = CalcChColumns(channels);
            // The last element of col is the total column count, so the array covers every channel
            // block.
            csvData = CreateHeadLine(col[channels.Length]);

            csvData[0] = "";
            csvData[1] = "";
            // The first two columns stay blank and the third holds the row label.
            csvData[2] = tagStr;

            switch (tagStr)
            {
                // Tag idはチャンネル番号に変換する
                case "Tag Index":
                    // v3.3.1.1 panelvewと共通関数にしたのに合わせて，
                    // ID=>INDEXの変換を可能にする（思想的にはID=>INDEXのほうが正しい）
                    // 33-1ではID<=>チャンネル番号の方向で運用するが、将来的には続けるのが正しいと考え直して変更した。
                    if (TagInfoUtility.ChannelNoConvertor != null)
                    {
                        // When a channel number converter is set, the label reads Channel No.
                        // instead of Tag Index.
                        csvData[2] = "Channel No.";
                    }
                    for (int i = 0; i < channels.Length; i++)
                    {
                        // The title comes from GetTagDisplayTitle in Channel label mode.
                        var info = channels[i].GetTagInfo();
                        // Each channel's value goes in the first column of its block, col[i]. The
                        // remaining columns of the block stay empty.
                        csvData[col[i]] = TagInfoUtility.GetTagDisplayTitle(info, LabelMode.Channel);
                        // v3.3.0.2 異なるレコーダのデータが混ざる場合に機器名.ch名でh表示するように変更
                        if(deviceNameList != null && deviceNameList.Count > i && !string.IsNullOrEmpty(deviceNameList[i]))
                        {
                            // deviceNameList lines up with channels by index because
                            // MakeExportChList adds to both together. A channel with a device name
                            // Rec1 gets the title Rec1- followed by its own title.
                            csvData[col[i]] = deviceNameList[i] + "-" + csvData[col[i]];
                        }
                    }
                    break;

                // Tagコメントに変換する
                case "Tag Comment":
                    for (int i = 0; i < channels.Length; i++)
                    {
                        var tag = channels[i].GetTagInfo();
                        // Tag comments go in the first column of each block, and the other columns
                        // of the block stay empty.
                        csvData[col[i]] = tag.tagComment;
                    }
                    break;

                // Tag idに変換する
                case "Tag No.":
                    for (int i = 0; i < channels.Length; i++)
                    {
                        var tag = channels[i].GetTagInfo();
                        // Fills the Tag No. row with each tag's tagNo.
                        csvData[col[i]] = tag.tagNo;
                    }
                    break;

                // 単位に変換する
                case "Unit":
                    for (int i = 0; i < channels.Length; i++)
                    {
                        var tag = channels[i].GetTagInfo();
                        // The unit comes from the tag's channel info, while the channel row uses
                        // GetUnit.
                        csvData[col[i]] = tag.channelInfo.unit;
                    }
                    break;
                // Any other label gives a row with only the label and empty columns.
                default:
                    break;
            }
            return csvData;
        }

        /// <summary>
        /// チャンネルに関するヘッダ行を作成する
        /// </summary>
        /// <param name="channels"></param>
        /// <returns>チャンネルに関するヘッダ行</returns>
        private string[] GetChHeader(IChannel[] channels)
        {
            // Uses the same layout as GetTagHeader and the data rows, so every value has a
            // labelled column.
            int[] col = CalcChColumns(channels);
            csvData = CreateHeadLine(col[channels.Length]);

            for (int i = 0; i < channels.Length; i++)
            {
                // A normal channel has the unit in its first column and, when alarms are output,
                // Alarm in the next one.
                if (!IsDispData(channels[i]))
                {
                    // v3.3.0.1 タグ単位を廃止
                    csvData[col[i]] = channels[i].GetUnit();
                    // 状態ラベル
                    if (this.AlarmDataOutput)
                    {
                        csvData[col[i] + 1] = "Alarm";
                    }
                }
                else
                {
                    // 表示クリップの場合はMAX/MINを出力（状態ラベルも出力する）
                    csvData[col[i]] = "MIN";
                    // A display channel has two value columns, MIN then MAX, in the same order as
                    // the two values AppendOneDataRecord writes. Alarm follows in the third
                    // column.
                    csvData[col[i] + 1] = "MAX";
                    // 状態ラベル
                    if (this.AlarmDataOutput)
                    {
                        csvData[col[i] + 2] = "Alarm";
                    }
                }
            }

            // These three labels match the time fields that AppendOneDataRecord writes at the
            // start of each row.
            if (!ChWholeTime)
            {
                csvData[0] = "Date";
                csvData[1] = "Time";
            }
            else
            {
                csvData[0] = "";
                csvData[1] = "Date Time";
            }
            csvData[2] = "sec";

            return csvData;

        }

        // v3.3.1.1 panelviewに合わせ型判定を委譲
        private static bool IsDispData(IChannel ch)
        {
            // A channel counts as display data when its type shares any bit with the
            // CHTYPE_INI_DISP flag.
            return (ch.GetTagInfo().channelInfo.type & (int)PCF.CHTYPE.CHTYPE_INI_DISP) > 0;
        }

        /// <summary>
        /// 指定した列数のヘッダー行を生成する
        /// </summary>
        /// <param name="columns"></param>
        /// <returns></returns>
        private string[] CreateHeadLine(int columns)
        {
            // Every column starts as an empty string, so columns that are not set come out as
            // empty fields.
            string[] s = new string[columns];
            for (int i = 0; i < columns; i++)
            {
                s[i] = "";
            }

            return s;
        }

        /// <summary>
        /// 1chあたり列数を算出する
        /// </summary>
        /// <param name="outputAlarm">ステータスを出力対象とするか</param>
        /// <returns></returns>
        private static int CalcColNumPerChannel(bool outputAlarm, IChannel ch)
        {
            // One value column, plus one for alarms, plus one for a display channel's second
            // value. That gives 1 to 3 columns.
            int num = 1;

            if (outputAlarm)
                num += 1;

            if (IsDispData(ch))
                num += 1;

            return num;
        }

        /// <summary>
        /// 各chの先頭列を算出する（最後の要素は1行の列数）
        /// </summary>
        /// <returns></returns>
        private int[] CalcChColumns(IChannel[] channels)
        {
            // v3.3.0.1 状態出力設定の追加とCSVの1chあたりの列数追加
            // For example, a display channel then a normal channel, with alarms, start at
            // columns 3 and 6, and the row has 8 columns.
            int[] col = new int[channels.Length + 1];
            // With no channels the array is just {3}, so rows have only the time columns.
            col[0] = preChColNum;
            for (int i = 0; i < channels.Length; i++)
            {
                // Each entry is the previous start plus the width of the previous channel. The
                // last entry is the row width.
                col[i + 1] = col[i] + CalcColNumPerChannel(this.AlarmDataOutput, channels[i]);
            }
            return col;
        }

        /// <summary>
        ///  1行出力
        /// </summary>
        /// <param name="data">入力データ</param>
        /// <param name="dataNo">データNO</param>
        private void AppendOneDataRecord(IDataProvider data, long dataNo, List<ExportSetting> settings = null)
        {
            // time
            DateTime relativeTime;
            // The row's timestamp comes from the provider for this data number.
            data.GetTime(dataNo, out relativeTime);
            if (!ChWholeTime)
            {
                csvDataList.Add(relativeTime.Year.ToString("0000") + "/" + relativeTime.Month.ToString("00") + "/" + relativeTime.Day.ToString("00"));
                csvDataList.Add(relativeTime.Hour.ToString("00") + ":" + relativeTime.Minute.ToString("00") + ":" + relativeTime.Second.ToString("00"));
            }
            else
            {
                csvDataList.Add("");
                csvDataList.Add(relativeTime.Year.ToString("0000") + "/" + relativeTime.Month.ToString("00") + "/" + relativeTime.Day.ToString("00") + " " +
                    relativeTime.Hour.ToString("00") + ":" + relativeTime.Minute.ToString("00") + ":" + relativeTime.Second.ToString("00"));
            }
            // The fraction of a second is a double, so it is written as, for example, "    0.250",
            // like in the header.
            csvDataList.Add(Convert.ToDouble(relativeTime.Millisecond) / 1000.0);

            // v3.3.0.1 ステータス情報の出力
            double oneData = 0.0;
            double oneData1 = 0.0, oneData2 = 0.0;
            DataStatus status = 0;
            byte flag = 0;
            int ch = 0;
            string alarmStatus = "";
            // One bit of the flag byte per alarm slot, from slot 0 to slot 3.
            byte[] bits = { 0x01, 0x02, 0x04, 0x08 };
            short[] alarmTypes = new short[4];

            List<string> deviceNameList;
            // The channel list is rebuilt for every row from the same settings, so the columns
            // keep the header's order.
            List<IChannel> channels = MakeExportChList(data, settings, out deviceNameList);
            for (var chIndex = 0; chIndex < channels.Count; chIndex ++)
            {
                var channel = channels[chIndex];
                if (!IsDispData(channel))
                {
                    // flag from this call is later used for the channel's alarm string.
                    channel.GetData(dataNo, out oneData, out status, out flag);
                    if (status == 0)
                    {
                        string format = string.Format("F{0}", channel.GetDeciPos());
                        // With GetDeciPos 2, the value 1.234 becomes "1.23". Because it is a
                        // string, it is written quoted.
                        csvDataList.Add(oneData.ToString(format));

                    }
                    else
                    {
                        // A non-zero status writes its label with a leading space in place of the
                        // value.
                        string content = " " + DataStatusHelper.GetStatusLabel(status);
                        csvDataList.Add(content);
                    }

                }
                else
                {
                    ((IDispChannel)channel).GetData(dataNo, out oneData1, out oneData2, out status, out flag);
                    if (status == 0)
                    {
                        string format = string.Format("F{0}", channel.GetDeciPos());
                        csvDataList.Add(oneData1.ToString(format));
                        // Minimum and maximum use the channel's decimal places.
                        csvDataList.Add(oneData2.ToString(format));
                    }
                    else
                    {
                        string content = " " + DataStatusHelper.GetStatusLabel(status);
                        csvDataList.Add(content);
                        // The status label is written twice so that the display channel still
                        // fills both of its value columns.
                        csvDataList.Add(content);
                    }
                }

                // v3.3.0.2 ステータス出力
                if (AlarmDataOutput)
                {
                    // bits has four entries, so a channel's alarmTypes must have at most four
                    // slots.
                    alarmTypes = channel.GetTagInfo().channelInfo.alarmTypes;
                    for (int i = 0; i < alarmTypes.Length; i++)
                    {
                        if (alarmTypes[i] != Convert.ToUInt16(AlarmType.NON))
                        {
                            ch = ((flag & bits[i]) > 0) ? 1 : 0;
                            // Each slot's character is put in front of the string, so slot 0 ends
                            // up last. For example, with slots 0 and 2 set and flag 0x01 the
                            // string is -0-1.
                            alarmStatus = ch.ToString() + alarmStatus;
                        }
                        else
                        {
                            // A slot with no alarm type shows a dash.
                            alarmStatus = "-" + alarmStatus;
                        }
                    }
                    csvDataList.Add(alarmStatus);
                    // Cleared so the next channel builds its own string.
                    alarmStatus = "";
                }
            }

            //v3.3.0.1	file出力データ一行出力
            file.appendData(ref csvDataList, CSVFile.CSV_COMMON);
        }

        /// <summary>
        /// データの出力対象とするchを選定する
        /// </summary>
        /// <param name="data"></param>
        /// <param name="settings"></param>
        private List<IChannel> MakeExportChList(IDataProvider data, List<ExportSetting> settings, out List<string> deviceNameList)
        {
            // Both lists are new on every call, and channels and device names are added together.
            var channels = new List<IChannel>();
            deviceNameList = new List<string>();
            if (settings == null)
            {
                // Without settings every tag index is taken in order, and deviceNameList stays
                // empty.
                for (int i = 0; i < data.TagNum; i++)
                {
                    channels.Add(data.GetChannel(i));
                }
            }
            else
            {
                for (int i = 0; i < settings.Count; i++)
                {
                    var tags = data.Tags
                        .Where(tag =>
                        {
                            // && binds tighter than ||, so a setting matches either by channel
                            // number, when Channel is zero or more, or by tag number, when Channel
                            // is negative.
                            return settings[i].Channel >= 0 && settings[i].Channel == tag.channelInfo.no
                                || settings[i].Channel < 0 && settings[i].TagID == tag.tagNo;
                        })
                        .ToList();
                    // A setting with no matching tag is skipped and adds nothing to either list. A
                    // duplicate setting adds the same channel again.
                    if (tags.Count > 0)
                    {
                        // Only the first matching tag is used, and its index selects the channel.
                        channels.Add(data.GetChannel((int)tags[0].index));
                        // v3.3.0.2 CSV除法の機器名取得用に機器名とチャのリストを取得
                        deviceNameList.Add(settings[i].DeviceName);
                    }
                }
            }

            return channels;
        }

        /// <summary>
        /// 秒数付き間隔を、数値と単位に切り分ける
        /// </summary>
        /// <param name="interval"></param>
        /// <param name="showInterval"></param>
        /// <param name="unit"></param>
        private static void GetIntervalStrAndUnit(double interval, out int showInterval, out string unit)
        {
            // The int cast truncates. For example, 0.0000005 gives 500 ns, 0.5 gives 500 ms, 90
            // gives 1 min and 7200 gives 2 hour.
            if (interval < 0.000001)
            {
                showInterval = (int)(interval * 1000000000.0);
                unit = "ns";
            }
            else if (interval < 0.001)
            {
                showInterval = (int)(interval * 1000000.0);
                unit = "μs";
            }
            else if (interval < 1.0)
            {
                showInterval = (int)(interval * 1000.0);
                unit = "ms";
            }
            else if (interval < 60)
            {
                showInterval = (int)interval;
                unit = "sec";
            }
            else if (interval < 3600)
            {
                // For example, 150 seconds gives 2.5, which truncates to 2 min.
                showInterval = (int)(interval / 60.0);
                unit = "min";
            }
            else
            {
                showInterval = (int)(interval / 3600.0);
                unit = "hour";
            }
        }
    }
}
