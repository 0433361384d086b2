/*
 * Builds one combined report from several test reports in two phases. ExecMakeReport runs once per
 * test: it writes the collected JSON to a data file under basePath, fills the template from it and
 * keeps the resulting document handle in groupReportFiles. PostMakeReport then merges an optional
 * table-header document and all kept handles into the first one, updates its fields, saves it as
 * Word or PDF, closes every handle and optionally opens the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Message;
using Newtonsoft.Json.Linq;
using MelviRix.Log;
using MelviRix.ReportWrapper;

namespace MelviRix.Test.Panel.Report
{
    public class GroupReportMaker : ReportMakerBase
    {
        /// <summary>
        ///    各报告文档的句柄
        /// </summary>
        private List<IntPtr> groupReportFiles = new List<IntPtr>();

        /// <summary>
        ///    构造函数
        /// </summary>
        /// <param name="tempKind"> 模板类型 </param>
        public GroupReportMaker(TemplateKind tempKind):base(tempKind)
        {

        }

        /// <summary>
        /// 构成最终报告的步骤(JobJsonGenerate生成数据后调用)
        /// </summary>
        /// <param name="basePath">基础路径</param>
        /// <returns></returns>
        public override ErrorCode ExecMakeReport(string basePath)
        {
            string reportDataFilePath = Path.Combine(basePath, reportDataFileName);
            // The template path is a plain concatenation of the template folder and name, while
            // the image path gets a trailing backslash so file names can be appended to it
            // directly.
            string reportTemplateFilePath = GetTemplatePath() + reportTempPath;
            string reportImagePath = basePath + "\\";

            // A missing template skips all work and returns E_INVALID_FILE_PATH after logging.
            ErrorCode ret = File.Exists(reportTemplateFilePath) ? ErrorCode.E_NONE : ErrorCode.E_INVALID_FILE_PATH;
            if (ret == ErrorCode.E_NONE)
            {
                bool bExecRet = false;
                try
                {
                    //创建目录
                    if (Directory.Exists(basePath) == false)
                    {
                        Directory.CreateDirectory(basePath);
                    }
                    //生成json
                    bExecRet = SaveJsonData(dataJObject, reportDataFilePath);
                    //测试数据插入文档
                    if (bExecRet)
                    {
                        bExecRet = ReplaceDoc(reportTemplateFilePath, reportDataFilePath, reportImagePath);
                    }

                    if (bExecRet)
                    {
                        // The handle is kept only when both the JSON save and the replacement
                        // succeeded, so failed tests are left out of the merge.
                        groupReportFiles.Add(reportHandler);
                    }
                }
                catch (Exception excp)
                {
                    bExecRet = false;
                    LogWriter.Instance.WriteToLog(excp);
                }
                // Any exception, such as one from directory creation, is logged and turned into
                // E_SAVE_REPORT_FAILED.
                ret = bExecRet ? ErrorCode.E_NONE : ErrorCode.E_SAVE_REPORT_FAILED;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Report template file not exist, path: {0}", reportTemplateFilePath));
            }

            return ret;
        }

        /// <summary>
        ///  合并各试验报告，在UI线程中调用
        /// </summary>
        /// <param name="basePath">基础路径</param>
        /// <param name="docKind">合成文档类型</param>
        /// <param name="openFile">是否打开文件</param>
        public override ErrorCode PostMakeReport(string basePath, DocKind docKind = DocKind.Word, bool openFile = true)
        {
            string docPath = GetReportFilePath(); //文件完整路径
            // An empty stored path falls back to basePath plus the generated file name; for PDF
            // only the extension is swapped, so Report.docx becomes Report.pdf.
            if (docPath.Length <= 0)
            {
                docPath = Path.Combine(basePath, this.GetReportFileName());
            }
            if (docKind == DocKind.PDF)
            {
                docPath = Path.ChangeExtension(docPath, "pdf");//使用pdf格式
            }
            string reportTableHeaderFilePath = GetTemplatePath() + reportTableHeaderFileName;
            bool bExecRet = true;
            try
            {
                if (File.Exists(docPath))
                {
                    // Any existing file at the target path is removed before saving.
                    File.Delete(docPath);
                }
                List<IntPtr> reportToMergeList = new List<IntPtr>();
                // The header, when it exists and opens, goes first, so it becomes the document the
                // others are merged into.
                if (File.Exists(reportTableHeaderFilePath))
                {
                    IntPtr reportHandler = (ReportWrapper.ReportWrapper.RTOpen(reportTableHeaderFilePath, "", ""));
                    if (reportHandler != IntPtr.Zero)
                    {
                        reportToMergeList.Add(reportHandler);
                    }
                }
                reportToMergeList.AddRange(groupReportFiles);
                // With a single document nothing is merged; with none, reportToMergeList[0] throws
                // and the catch turns that into E_SAVE_REPORT_FAILED.
                if (reportToMergeList.Count > 1)
                {
                    bExecRet = MergeDoc(reportToMergeList);
                }
                if (bExecRet)
                {
                    bExecRet = ReportWrapper.ReportWrapper.RTUpdateFields(reportToMergeList[0]);
                }
                if (bExecRet)
                {
                    if (docKind == DocKind.Word)
                    {
                        bExecRet = ReportWrapper.ReportWrapper.RTSaveAsDoc(reportToMergeList[0], docPath);
                    }
                    else
                    {
                        bExecRet = ReportWrapper.ReportWrapper.RTSaveAsPdf(reportToMergeList[0], docPath);
                    }
                }
                //关闭文档
                for (int i = 0; i < reportToMergeList.Count && bExecRet; i++)
                {
                    // Closing stops at the first failed close and the result becomes a failure;
                    // the file is opened only when every step and every close succeeded.
                    bExecRet = ReportWrapper.ReportWrapper.RTClose(reportToMergeList[i]);
                }

                if (bExecRet && openFile)
                {
                    OpenDocFile(docPath);
                }
            }
            catch (Exception excp)
            {
                bExecRet = false;
                LogWriter.Instance.WriteToLog(excp);
            }
            return bExecRet ? ErrorCode.E_NONE : ErrorCode.E_SAVE_REPORT_FAILED;
        }
    }
}
