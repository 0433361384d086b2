/*
 * Reads the node tree and manages test folders. A folder is a TBDirectory row tied to its TBNode
 * through nodeId. Add and Insert create and save the node through DBNode first, then add and save
 * the folder row separately. Update and the read methods work through nodeId: Update changes node
 * and folder with one SaveChanges. The read methods all build folders through MakeDirectory, which
 * fills node values first and folder-row values after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    public partial class DBNode
    {
        /// <summary>
        /// The nodes whose parent is parentID, in their order
        /// </summary>
        public static List<Node> GetSubItems(ConfigdataEntities context, long parentID)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // ToList runs the filtered, sorted query; the Node objects are then built in
                // memory.
                return context.TBNode.Where(n => n.parentId == parentID).OrderBy(n => n.orderNo).ToList().Select(n =>
                {
                    Node node = new Node();
                    DataConvertor.Convert(n, node);
                    // DisplayName is always the stored name, as in DBNode.GetItem.
                    node.DisplayName = node.Name;
                    return node;
                }).ToList();
            }
        }
    }

    /// <summary>
    /// A folder is a TBDirectory row with its TBNode; its ID is the id of the TBDirectory row and its
    /// RefID that of the node. Add and Update save at once.
    /// </summary>
    public partial class DBDirectory
    {
        public static bool Add(ConfigdataEntities context, TestDirectory dir, out long addedID)
        {
            bool ret = false;
            addedID = -1;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // DBNode.Add has already saved the node when it returns a positive id; -1 stops
                // here with addedID still -1.
                dir.RefID = DBNode.Add(context, dir);
                if (dir.RefID > 0)
                {
                    TBDirectory item = new TBDirectory();
                    // The folder gets its own new id, separate from RefID, before Convert writes
                    // it into the row.
                    dir.ID = DBGuid.MakeId();
                    DataConvertor.Convert(dir, item);
                    context.TBDirectory.AddObject(item);
                    try
                    {
                        // Only the folder row is pending here, so exactly one saved row means
                        // success.
                        ret = context.SaveChanges() == 1;
                        addedID = dir.ID;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Adds the folder under its own ids (ID and RefID), as an import does
        /// </summary>
        public static bool Insert(ConfigdataEntities context, TestDirectory dir)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // DBNode.Insert saves the node under dir.RefID as given, and no id is made here,
                // so the caller must supply both ids.
                if (DBNode.Insert(context, dir))
                {
                    TBDirectory item = new TBDirectory();
                    DataConvertor.Convert(dir, item);
                    context.TBDirectory.AddObject(item);
                    try
                    {
                        ret = context.SaveChanges() == 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        public static bool Update(ConfigdataEntities context, TestDirectory dir)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBDirectory item = context.TBDirectory.Where(d => d.id == dir.ID).SingleOrDefault();
                if (item != null)
                {
                    // The node id comes from the stored folder row, not from the caller.
                    dir.RefID = item.nodeId;
                    // Only marks the node's change; the SaveChanges below commits it together with
                    // the folder row.
                    DBNode.Update(context, dir);
                    DataConvertor.Convert(dir, item);
                    try
                    {
                        // The count is ignored, so any save that does not throw returns true.
                        context.SaveChanges();
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        public static bool GetItem(ConfigdataEntities context, long id, out TestDirectory dir, long lcid = 0x804)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // MakeDirectory takes the null from SingleOrDefault and returns false with dir
                // null.
                return MakeDirectory(context, context.TBDirectory.Where(d => d.id == id).SingleOrDefault(), out dir, lcid);
            }
        }

        public static bool GetItemByNodeID(ConfigdataEntities context, long nodeID, out TestDirectory dir)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // Finds the folder through its node id and uses the same default lcid as GetItem.
                return MakeDirectory(context, context.TBDirectory.Where(d => d.nodeId == nodeID).SingleOrDefault(), out dir, 0x804);
            }
        }

        /// <summary>
        /// The folders whose parent node is parentID
        /// </summary>
        public static List<TestDirectory> GetItems(ConfigdataEntities context, long parentID, long lcid = 0x804)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // The join keeps only folders whose node exists and has this parent, sorted by the
                // node's orderNo.
                var items = (from d in context.TBDirectory
                             join n in context.TBNode on d.nodeId equals n.id
                             where n.parentId == parentID
                             orderby n.orderNo
                             select d).ToList();
                List<TestDirectory> dirs = new List<TestDirectory>();
                foreach (TBDirectory item in items)
                {
                    TestDirectory dir;
                    if (MakeDirectory(context, item, out dir, lcid))
                    {
                        dirs.Add(dir);
                    }
                }
                return dirs;
            }
        }

        /// <summary>
        /// Returns false with dir null only when item is null.
        /// </summary>
        private static bool MakeDirectory(ConfigdataEntities context, TBDirectory item, out TestDirectory dir, long lcid)
        {
            dir = null;
            if (item != null)
            {
                dir = new TestDirectory();
                // The result is not checked, so a folder whose node row is missing is still
                // returned, carrying only the TBDirectory values.
                DBNode.GetItem(context, item.nodeId, dir, lcid);
                // Runs after the node copy, so the folder-row values are applied on top of the
                // node's.
                DataConvertor.Convert(item, dir);
            }
            return dir != null;
        }
    }
}
