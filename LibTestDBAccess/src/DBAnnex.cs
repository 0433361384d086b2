/*
 * Keeps annex records in TBAnnex and converts them to and from AnnexFileInfo. Exists, GetItem and
 * GetItems share DBLocker.rwLock as readers, while Add, Update and Delete hold it as writer. Every
 * write fills the row through Convert(AnnexFileInfo, TBAnnex) and then calls Save, which commits
 * at once and turns an exception into a logged false. AnnexFileInfo has no order field, so callers
 * pass orderNo to Add and Update, and GetItems uses it only to sort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// The record of an annex file; its content is a file under the server's data folder
    /// (folderPath, fileName)
    /// </summary>
    public class TBAnnex
    {
        public long id { get; set; }
        /// <summary>
        /// Holds an AnnexTypes value cast to long; Exists and GetItems filter on it.
        /// </summary>
        public long type { get; set; }
        public string name { get; set; }
        public string oldFileName { get; set; }
        public string fileName { get; set; }
        public string folderPath { get; set; }
        /// <summary>
        /// Sort key for GetItems; Convert never copies it into AnnexFileInfo, so it exists only in
        /// this row.
        /// </summary>
        public long orderNo { get; set; }
    }

    /// <summary>
    /// Data access for the annex records (TBAnnex). Every call saves at once; the content is not
    /// kept here.
    /// </summary>
    public class DBAnnex
    {
        /// <summary>
        /// Answers whether another annex of the same type already has this name. exceptId lets a
        /// rename skip the record itself; the default -1 matches no id made by DBGuid.MakeId.
        /// </summary>
        public static bool Exists(ConfigdataEntities context, AnnexTypes type, string name, long exceptId = -1)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                return context.TBAnnex.Any(a => a.type == (long)type && a.name == name && a.id != exceptId);
            }
        }

        /// <summary>
        /// Adds the record under a new id (annex.ID)
        /// </summary>
        public static bool Add(ConfigdataEntities context, AnnexFileInfo annex, long orderNo)
        {
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // The id is written back to the caller's annex before saving, so it stays changed
                // even when Save returns false.
                annex.ID = DBGuid.MakeId();
                TBAnnex item = new TBAnnex() { id = annex.ID };
                Convert(annex, item);
                // Set after Convert, because Convert does not touch orderNo.
                item.orderNo = orderNo;
                context.TBAnnex.AddObject(item);
                return Save(context);
            }
        }

        /// <summary>
        /// Takes the annex's name and file into its record; false when there is none
        /// </summary>
        public static bool Update(ConfigdataEntities context, AnnexFileInfo annex, long orderNo)
        {
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // SingleOrDefault gives null when no row has the id, and throws when more than one
                // does.
                TBAnnex item = context.TBAnnex.Where(a => a.id == annex.ID).SingleOrDefault();
                if (item == null)
                {
                    return false;
                }
                // Overwrites type as well as name and file fields; id is kept.
                Convert(annex, item);
                item.orderNo = orderNo;
                return Save(context);
            }
        }

        public static bool Delete(ConfigdataEntities context, long id)
        {
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBAnnex item = context.TBAnnex.Where(a => a.id == id).SingleOrDefault();
                if (item == null)
                {
                    return false;
                }
                context.DeleteObject(item);
                return Save(context);
            }
        }

        public static AnnexFileInfo GetItem(ConfigdataEntities context, long id)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                TBAnnex item = context.TBAnnex.Where(a => a.id == id).SingleOrDefault();
                return item == null ? null : Convert(item);
            }
        }

        /// <summary>
        /// The annexes of that type, in their order
        /// </summary>
        public static List<AnnexFileInfo> GetItems(ConfigdataEntities context, AnnexTypes type)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // The first ToList runs the filtered, sorted query in the database;
                // Select(Convert) then builds the AnnexFileInfo objects in memory.
                return context.TBAnnex.Where(a => a.type == (long)type).OrderBy(a => a.orderNo).ToList().Select(Convert).ToList();
            }
        }

        private static void Convert(AnnexFileInfo annex, TBAnnex item)
        {
            item.type = (long)annex.AnnexType;
            item.name = annex.Name;
            item.oldFileName = annex.OldFileName;
            item.fileName = annex.FileName;
            item.folderPath = annex.FolderPath;
        }

        /// <summary>
        /// orderNo is not carried over, so the order survives only in the sequence GetItems
        /// returns.
        /// </summary>
        private static AnnexFileInfo Convert(TBAnnex item)
        {
            return new AnnexFileInfo()
            {
                ID = item.id,
                AnnexType = (AnnexTypes)item.type,
                Name = item.name,
                OldFileName = item.oldFileName,
                FileName = item.fileName,
                FolderPath = item.folderPath,
            };
        }

        private static bool Save(ConfigdataEntities context)
        {
            try
            {
                // A save that writes no row counts as failure, so Update with unchanged values can
                // return false.
                return context.SaveChanges() >= 1;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
                return false;
            }
        }
    }
}
