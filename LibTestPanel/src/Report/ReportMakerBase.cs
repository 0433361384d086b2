using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MelviRix.Message;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Panel.Report
{
    /// <summary>
    /// Report documents from a Word template and a JSON data file, through ReportWrapper:
    /// the data is saved as JSON, replaced into the template, then merged and saved.
    /// </summary>
    public abstract class ReportMakerBase
    {
        protected TemplateKind templateKind;
        protected string reportDataFileName = "ReportData.json";
        protected string reportTempPath;
        protected string reportTableHeaderFileName;
        protected JObject dataJObject = new JObject();
        protected IntPtr reportHandler = IntPtr.Zero;
        protected string reportFilePath = "";

        protected ReportMakerBase(TemplateKind tempKind)
        {
            templateKind = tempKind;
            reportTempPath = tempKind == TemplateKind.Report ? "Report.docx" : "Record.docx";
            reportTableHeaderFileName = tempKind == TemplateKind.Report ? "ReportHeader.docx" : "RecordHeader.docx";
        }

        public abstract ErrorCode ExecMakeReport(string basePath);

        public abstract ErrorCode PostMakeReport(string basePath, DocKind docKind = DocKind.Word, bool openFile = true);

        /// <summary>
        /// The template folder beside the program, ending with a separator.
        /// </summary>
        protected string GetTemplatePath()
        {
            string exDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            return exDir + @"\template\";
        }

        protected string GetReportFilePath()
        {
            return reportFilePath;
        }

        protected string GetReportFileName()
        {
            return (templateKind == TemplateKind.Report ? "Report_" : "Record_") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".docx";
        }

        protected bool SaveJsonData(JObject data, string path)
        {
            File.WriteAllText(path, data.ToString());
            return true;
        }

        /// <summary>
        /// Opens the template with the data file and replaces its fields; the document stays open in reportHandler.
        /// </summary>
        protected bool ReplaceDoc(string templatePath, string dataFilePath, string imagePath)
        {
            if (!ReportWrapper.ReportWrapper.RTSetDataFile(dataFilePath)) return false;
            reportHandler = ReportWrapper.ReportWrapper.RTOpen(templatePath, "", imagePath);
            return reportHandler != IntPtr.Zero && ReportWrapper.ReportWrapper.RTReplace(reportHandler);
        }

        /// <summary>
        /// Appends every following document to the first.
        /// </summary>
        protected bool MergeDoc(List<IntPtr> reports)
        {
            bool ret = true;
            for (int i = 1; i < reports.Count && ret; i++)
            {
                ret = ReportWrapper.ReportWrapper.RTMerge(reports[0], reports[i], true, true);
            }
            return ret;
        }

        protected void OpenDocFile(string path)
        {
            Process.Start(path);
        }
    }
}
