/*
 * Serves files under the data folder as one WCF instance that takes concurrent calls. Every public
 * operation goes through Run. Run maps the client's path through GetFullPath and returns
 * InvalidPath when that gives null. Otherwise it runs the action and turns any exception into a
 * logged error code. Out parameters are filled from locals set inside the lambdas, since lambdas
 * cannot assign out parameters.
 */
using System;
using System.IO;
using System.ServiceModel;

using MelviRix.FileService;
using MelviRix.Log;

namespace MelviRix.Server
{
    /// <summary>
    /// The file service the server opens beside TestService: files under the data folder by their
    /// path relative to it. A path that leads outside the data folder is refused (InvalidPath).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = false)]
    public class FileService : IFileService
    {
        private readonly string root;

        public FileService(string dataFolder)
        {
            // Normalized to exactly one trailing separator so the prefix test in GetFullPath
            // cannot match a sibling folder. For example, "/srv/data/" is not a prefix of
            // "/srv/data2/x".
            root = Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public FileErrorCode IsFileExist(string relativePath, string fileName, out bool exist)
        {
            bool found = false;
            // The folder and file name are joined with '/', which GetFullPath maps like any other
            // separator.
            FileErrorCode result = Run(relativePath + "/" + fileName, path =>
            {
                found = File.Exists(path);
                return FileErrorCode.Success;
            });
            exist = found;
            return result;
        }

        public FileErrorCode DeleteFile(string virtualPath)
        {
            return Run(virtualPath, path =>
            {
                if (!File.Exists(path))
                {
                    return FileErrorCode.InvalidPath;
                }
                File.Delete(path);
                return FileErrorCode.Success;
            });
        }

        public FileErrorCode WriteFileBlock(string virtualPath, long offset, byte[] data)
        {
            return Run(virtualPath, path =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Offset 0 creates or truncates, so the first block starts a new file. Later
                // blocks need an existing file: FileMode.Open throws when it is missing, and Run
                // maps that to an error code. FileShare.None keeps other readers and writers out
                // during the write.
                using (FileStream stream = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    if (data != null)
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                return FileErrorCode.Success;
            });
        }

        public FileErrorCode ReadFileBlock(string virtualPath, long offset, int count, out byte[] data)
        {
            byte[] read = new byte[0];
            FileErrorCode result = Run(virtualPath, path =>
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    // The length is clamped to the bytes left after offset and is never negative.
                    // For a 100-byte file, offset 90 with count 50 reads 10 bytes, and offset 120
                    // gives an empty array. The Min with count keeps the int cast in range.
                    byte[] buffer = new byte[(int)System.Math.Max(0, System.Math.Min(count, stream.Length - offset))];
                    int done = 0, n;
                    // Read may return fewer bytes than asked for, so the loop continues until the
                    // buffer is full or Read returns 0 at end of file.
                    while (done < buffer.Length && (n = stream.Read(buffer, done, buffer.Length - done)) > 0)
                    {
                        done += n;
                    }
                    read = buffer;
                }
                return FileErrorCode.Success;
            });
            data = read;
            return result;
        }

        /// <summary>
        /// The full path of a path relative to the data folder, or null when it is none or leads
        /// outside the data folder
        /// </summary>
        public string GetFullPath(string virtualPath)
        {
            try
            {
                // Backslashes become '/' so either separator works. GetFullPath resolves "..", so
                // a path that climbs out of root fails the prefix test. The length check rejects
                // root itself, for example an empty path. The comparison is ordinal, so
                // case-sensitive. Invalid characters or a null path throw, and the catch turns
                // that into null.
                string path = Path.GetFullPath(root + virtualPath.Replace('\\', '/'));
                return path.StartsWith(root, StringComparison.Ordinal) && path.Length > root.Length ? path : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private FileErrorCode Run(string virtualPath, Func<string, FileErrorCode> action)
        {
            string path = GetFullPath(virtualPath);
            if (path == null)
            {
                return FileErrorCode.InvalidPath;
            }
            try
            {
                return action(path);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                // The exception is logged first, then mapped to the code the client receives.
                return FileServiceHelper.GetErrorCode(ex);
            }
        }
    }
}
