using System;
using System.IO;
using System.Linq;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Data access for the test folders (TBDirectory with its TBNode)
    /// </summary>
    public partial class DBDirectory
    {
        /// <summary>
        /// Marks the folder row and its node to be deleted (not saved) and deletes the folder's
        /// data folders under dataFolder: those named "..._nodeId", as the tests' paths name their
        /// parent (TestSetting.MakeRelativeFilePath).
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id, string dataFolder)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBDirectory item = context.TBDirectory.Where(d => d.id == id).SingleOrDefault();
                if (item != null)
                {
                    DBNode.Delete(context, item.nodeId);
                    context.DeleteObject(item);
                    ret = true;

                    if (!string.IsNullOrEmpty(dataFolder) && Directory.Exists(dataFolder))
                    {
                        foreach (string path in Directory.GetDirectories(dataFolder, "*_" + item.nodeId, SearchOption.AllDirectories))
                        {
                            try
                            {
                                if (Directory.Exists(path))
                                {
                                    Directory.Delete(path, true);
                                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete directory[{0}].", path));
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Instance.WriteToLog(ex);
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }
}
