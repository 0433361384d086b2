/*
 * Keeps annex records in the database through DBAnnex and their content as files under the data
 * folder, one file per record named after the record's ID. Adding writes the record first, because
 * the file name needs the ID, then writes the file and updates the record with its location.
 * Replacing carries the stored location over unless new content arrives. Each public method does
 * its work in a callback passed to Execute with the session ID and a permission, and copies
 * results to its out or ref parameters only after Execute returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server
{
    /// <summary>
    /// Annex files by type: the record in the database (DBAnnex), the content in
    /// &lt;DataFolder&gt;/annex/&lt;type&gt;/&lt;id&gt;&lt;extension of the original file&gt;.
    /// </summary>
    public partial class TestService
    {
        public const string AnnexFolder = "annex";

        private string AnnexFilePath(AnnexFileInfo annex)
        {
            // FullPath is relative to the data folder, so the absolute file path is
            // config.DataFolder joined with it.
            return Path.Combine(config.DataFolder, annex.FullPath);
        }

        /// <summary>
        /// Writes the annex's content, when it brings one, and names its file; without content the
        /// stored file stays
        /// </summary>
        private void WriteAnnexContent(AnnexFileInfo annex, AnnexFileInfo stored)
        {
            // Without new content the annex keeps the stored record's location, or none when there
            // is no stored record, so the Update that follows does not clear the file name.
            annex.FolderPath = stored == null ? "" : stored.FolderPath;
            annex.FileName = stored == null ? "" : stored.FileName;
            if (annex.Content != null)
            {
                // The old file is deleted before the new one is written because the new extension,
                // and with it the file name, may differ.
                if (stored != null && !string.IsNullOrEmpty(stored.FullPath))
                {
                    File.Delete(AnnexFilePath(stored));
                }
                annex.FolderPath = Path.Combine(AnnexFolder, annex.AnnexType.ToString());
                // Example: ID 12 with OldFileName "report.pdf" gives annex/<type>/12.pdf; a null
                // OldFileName, or one without an extension, gives just 12.
                annex.FileName = annex.ID + Path.GetExtension(annex.OldFileName ?? "");
                // CreateDirectory does nothing when the folder already exists, so the first annex
                // of a type creates its folder.
                Directory.CreateDirectory(Path.Combine(config.DataFolder, annex.FolderPath));
                File.WriteAllBytes(AnnexFilePath(annex), annex.Content);
            }
        }

        private bool AddAnnex(ConfigdataEntities context, AnnexFileInfo annex, long orderNo)
        {
            // The record is added first because the file name is built from annex.ID, which is
            // read after Add; a failed Add writes no file.
            if (!DBAnnex.Add(context, annex, orderNo))
            {
                return false;
            }
            WriteAnnexContent(annex, null);
            // This second Update stores the FolderPath and FileName that WriteAnnexContent has
            // just set.
            return DBAnnex.Update(context, annex, orderNo);
        }

        private bool ReplaceAnnex(ConfigdataEntities context, AnnexFileInfo annex, AnnexFileInfo stored, long orderNo)
        {
            WriteAnnexContent(annex, stored);
            return DBAnnex.Update(context, annex, orderNo);
        }

        private void ReadAnnexContent(AnnexFileInfo annex)
        {
            // A record without a path, or whose file is missing, leaves Content as it was and
            // raises no error.
            if (!string.IsNullOrEmpty(annex.FullPath) && File.Exists(AnnexFilePath(annex)))
            {
                annex.Content = File.ReadAllBytes(AnnexFilePath(annex));
            }
        }

        public ErrorCode CreateAnnex(Guid sessionID, AnnexFileInfo annex, out long newid)
        {
            // C# lambdas cannot use out parameters, so the new ID goes through this local and
            // reaches newid after Execute returns; it stays -1 unless the add succeeds.
            long id = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageTest, (context, session) =>
            {
                if (DBAnnex.Exists(context, annex.AnnexType, annex.Name))
                {
                    return ErrorCode.AnnexNameAlreadyExists;
                }
                // The order number is the count of existing annexes of the type, so a new annex
                // goes after them; with 3 stored it gets order 3.
                if (!AddAnnex(context, annex, DBAnnex.GetItems(context, annex.AnnexType).Count))
                {
                    return ErrorCode.CreateAnnexFailed;
                }
                id = annex.ID;
                return ErrorCode.NoError;
            });
            newid = id;
            return result;
        }

        public ErrorCode UpdateAnnex(Guid sessionID, AnnexFileInfo annex)
        {
            return Execute(sessionID, PermissionType.ManageTest, (context, session) =>
            {
                List<AnnexFileInfo> stored = DBAnnex.GetItems(context, annex.AnnexType);
                // The annex is looked up among those of its own type, so an ID belonging to
                // another type yields NotExist; the index it is found at becomes its order number
                // again.
                int index = stored.FindIndex(a => a.ID == annex.ID);
                if (index < 0)
                {
                    return ErrorCode.NotExist;
                }
                if (DBAnnex.Exists(context, annex.AnnexType, annex.Name, annex.ID))
                {
                    return ErrorCode.AnnexNameAlreadyExists;
                }
                return Result(ReplaceAnnex(context, annex, stored[index], index), ErrorCode.UpdateAnnexFailed);
            });
        }

        public ErrorCode DeleteAnnex(Guid sessionID, AnnexFileInfo annex)
        {
            return Execute(sessionID, PermissionType.ManageTest, (context, session) =>
            {
                // The lookup is by ID only, whatever type the caller's annex carries.
                AnnexFileInfo stored = DBAnnex.GetItem(context, annex.ID);
                if (stored == null)
                {
                    return ErrorCode.NotExist;
                }
                // A record without a path has no file to delete.
                if (!string.IsNullOrEmpty(stored.FullPath))
                {
                    File.Delete(AnnexFilePath(stored));
                }
                return Result(DBAnnex.Delete(context, annex.ID), ErrorCode.DeleteAnnexFailed);
            });
        }

        /// <summary>
        /// The list becomes the annexes of the type, in its order: new ones (ID -1) are created,
        /// the others updated (their content only where they bring one), the stored ones it lacks
        /// deleted. The list comes back with the ids and files given.
        /// </summary>
        public ErrorCode UpdateAnnexs(Guid sessionID, AnnexTypes type, ref ObservableCollection<AnnexFileInfo> annex)
        {
            // A null list is treated as empty, which deletes every stored annex of the type. Ref
            // parameters cannot be used inside a lambda either, so the work goes through this
            // local.
            ObservableCollection<AnnexFileInfo> list = annex ?? new ObservableCollection<AnnexFileInfo>();
            ErrorCode result = Execute(sessionID, PermissionType.ManageTest, (context, session) =>
            {
                List<AnnexFileInfo> stored = DBAnnex.GetItems(context, type);
                // Example: with stored IDs 5, 7 and 9 and a list of 7, a new item and 5, record 9
                // and its file are deleted; then 7 is updated with order 0, the new item is added
                // with order 1 and 5 is updated with order 2.
                foreach (AnnexFileInfo gone in stored.Where(s => !list.Any(a => a.ID == s.ID)))
                {
                    if (!string.IsNullOrEmpty(gone.FullPath))
                    {
                        File.Delete(AnnexFilePath(gone));
                    }
                    if (!DBAnnex.Delete(context, gone.ID))
                    {
                        return ErrorCode.DeleteAnnexFailed;
                    }
                }
                for (int i = 0; i < list.Count; i++)
                {
                    AnnexFileInfo item = list[i];
                    // Each item is set to the given type before it is stored, whatever type it
                    // arrived with.
                    item.AnnexType = type;
                    AnnexFileInfo old = stored.FirstOrDefault(s => s.ID == item.ID);
                    // Any item whose ID is not among the stored ones of this type is added as new,
                    // not only those with ID -1; the first failure stops the loop with
                    // UpdateAnnexFailed.
                    if (!(old == null ? AddAnnex(context, item, i) : ReplaceAnnex(context, item, old, i)))
                    {
                        return ErrorCode.UpdateAnnexFailed;
                    }
                }
                return ErrorCode.NoError;
            });
            // The caller gets back the same list objects, now holding whatever IDs, folders and
            // file names were set while they were stored.
            annex = list;
            return result;
        }

        public ErrorCode GetAnnexInfo(Guid sessionID, AnnexTypes type, long id, out AnnexFileInfo item, bool isContent = false)
        {
            AnnexFileInfo found = null;
            // Unlike the methods that change annexes, the reads pass no permission to Execute.
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                found = DBAnnex.GetItem(context, id);
                // An annex of another type is reported as NotExist, and item comes back null.
                if (found == null || found.AnnexType != type)
                {
                    found = null;
                    return ErrorCode.NotExist;
                }
                if (isContent)
                {
                    ReadAnnexContent(found);
                }
                return ErrorCode.NoError;
            });
            item = found;
            return result;
        }

        public ErrorCode GetAnnexs(Guid sessionID, AnnexTypes type, out ObservableCollection<AnnexFileInfo> list, bool isContent = false)
        {
            ObservableCollection<AnnexFileInfo> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                found = new ObservableCollection<AnnexFileInfo>(DBAnnex.GetItems(context, type));
                if (isContent)
                {
                    // ObservableCollection has no ForEach, so a List copy is used; it holds the
                    // same annex objects, so the content read into them shows up in found.
                    found.ToList().ForEach(ReadAnnexContent);
                }
                return ErrorCode.NoError;
            });
            list = found;
            return result;
        }
    }
}
