using System;
using System.Linq;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Data access for the tree nodes (TBNode). A Node's RefID is the id of its TBNode row.
    /// Add and Insert save at once; Update and Delete leave the change to the caller's SaveChanges.
    /// </summary>
    public partial class DBNode
    {
        /// <summary>
        /// Adds the node under a new id, saves it and returns the id (-1 on failure)
        /// </summary>
        public static long Add(ConfigdataEntities context, Node node)
        {
            long id = -1;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                node.RefID = DBGuid.MakeId();
                if (node.CreateTime == DateTime.MinValue)
                {
                    node.CreateTime = DateTime.Now;
                }
                node.UpdateTime = node.CreateTime;
                if (Insert(context, node))
                {
                    id = node.RefID;
                }
            }
            return id;
        }

        /// <summary>
        /// Adds the node under its own RefID and saves it
        /// </summary>
        public static bool Insert(ConfigdataEntities context, Node node)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBNode item = new TBNode();
                DataConvertor.Convert(node, item);
                context.TBNode.AddObject(item);
                try
                {
                    ret = context.SaveChanges() >= 1;
                }
                catch (Exception ex)
                {
                    context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return ret;
        }

        /// <summary>
        /// Takes the node's values into its row (not saved). False when there is no row.
        /// </summary>
        public static bool Update(ConfigdataEntities context, Node node)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBNode item = context.TBNode.Where(n => n.id == node.RefID).SingleOrDefault();
                if (item != null)
                {
                    DateTime createTime = item.createTime;
                    DataConvertor.Convert(node, item);
                    item.createTime = createTime;
                    item.updateTime = DateTime.Now;
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Marks the node's row to be deleted (not saved). False when there is no row.
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBNode item = context.TBNode.Where(n => n.id == id).SingleOrDefault();
                if (item != null)
                {
                    context.DeleteObject(item);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Fills node with the row of node id. Names are stored in one language, so the display
        /// name is the name whatever lcid asks for.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, Node node, long lcid = 0x804)
        {
            bool ret = false;
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                TBNode item = context.TBNode.Where(n => n.id == id).SingleOrDefault();
                if (item != null)
                {
                    DataConvertor.Convert(item, node);
                    node.DisplayName = node.Name;
                    ret = true;
                }
            }
            return ret;
        }

        public static bool GetItem(ConfigdataEntities context, long id, Node node, FindType findType)
        {
            return GetItem(context, id, node);
        }
    }
}
