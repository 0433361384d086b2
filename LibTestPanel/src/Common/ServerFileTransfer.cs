/*
 * Transfers files between local paths and virtual paths on the file server, moving companion files
 * along with the main file. Uploading .ptf or .wvf files first sends a .pts preset if one exists
 * beside the local file. A .wvf file also has a .hdr header, which is sent or fetched before the
 * main file. The main file is transferred only after the header succeeds. Results come back as
 * FileErrorCode, as bool for uploads, or as ErrorCode converted by FileErrorCodeConvertor for the
 * existence check.
 */
using MelviRix.Message;
using System.Windows;
using System;
using System.IO;
using MelviRix.FileService;

namespace MelviRix.Test.Panel.Common
{
    public static class ServerFileTransfer
    {
        public static FileErrorCode DeleteFile(string virtualPath)
        {
            return FileServiceExecutor.Execute(client => client.DeleteFile(virtualPath));
        }

        /// <summary>
        /// Returns true only when the last transfer succeeded; the preset upload's result is
        /// ignored, and extensions are compared in lower case, so "DATA.WVF" is handled as ".wvf".
        /// </summary>
        public static bool UploadFileHandler(object sender, string virtualPath, string localFilePath)
        {
            FileErrorCode result = FileErrorCode.Success;
            string extension = Path.GetExtension(virtualPath).ToLower();  // 付属のファイルが存在する場合は同時にアップロードする

            if (extension == ".ptf")
            {
                var presetVirtualPath = Path.ChangeExtension(virtualPath, ".pts");
                var presetLocalFilePath = Path.ChangeExtension(localFilePath, ".pts");
                if (File.Exists(presetLocalFilePath))
                {
                    FileServiceHelper.UploadFile(presetLocalFilePath, presetVirtualPath);
                }
                result = FileServiceHelper.UploadFile(localFilePath, virtualPath);
            }
            else if (extension == ".wvf")
            {
                var presetVirtualPath = Path.ChangeExtension(virtualPath, ".pts");
                var presetLocalFilePath = Path.ChangeExtension(localFilePath, ".pts");
                if (File.Exists(presetLocalFilePath))
                {
                    FileServiceHelper.UploadFile(presetLocalFilePath, presetVirtualPath);
                }

                var hdrVirtualPath = Path.ChangeExtension(virtualPath, ".hdr");
                var hdrLocalFilePath = Path.ChangeExtension(localFilePath, ".hdr");
                // If the header upload fails the main file is not sent and the method returns
                // false.
                result = FileServiceHelper.UploadFile(hdrLocalFilePath, hdrVirtualPath);
                if (result == FileErrorCode.Success)
                {
                    result = FileServiceHelper.UploadFile(localFilePath, virtualPath);
                }
            }
            else
            {
                result = FileServiceHelper.UploadFile(localFilePath, virtualPath);
            }
            return result == FileErrorCode.Success;
        }

        /// <summary>
        /// Downloads never fetch a .pts preset; for "a/b.wvf" the header "a/b.hdr" is fetched
        /// first, and its failure code is returned without fetching the main file.
        /// </summary>
        public static FileErrorCode DownloadFile(string virtualPath, string localFilePath)  // サーバにあるファイルを取得する
        {
            FileErrorCode result = FileErrorCode.Success;
            if (Path.GetExtension(virtualPath).ToLower() == ".wvf")
            {
                var hdrVirtualPath = Path.ChangeExtension(virtualPath, ".hdr");
                var hdrLocalFilePath = Path.ChangeExtension(localFilePath, ".hdr");
                result = FileServiceHelper.DownloadFile(hdrVirtualPath, hdrLocalFilePath);
                if (result == FileErrorCode.Success)
                {
                    result = FileServiceHelper.DownloadFile(virtualPath, localFilePath);
                }
            }
            else
            {
                result = FileServiceHelper.DownloadFile(virtualPath, localFilePath);
            }
            return result;
        }

        public static ErrorCode IsFileExistOnServer(string relativePath, string fileName, out bool exist)
        {
            exist = false;
            bool res = false;
            // The lambda stores the server's answer in res, which is copied to exist only when the
            // call succeeded; otherwise exist stays false.
            ErrorCode errorCode = FileErrorCodeConvertor.ConvertErrorCode(FileServiceExecutor.Execute(client => res = client.IsFileExist(relativePath, fileName)));
            if (errorCode == ErrorCode.Success)
            {
                exist = res;
            }

            return errorCode;
        }
    }
}
