using System;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    public enum DBDeleteResult
    {
        Finished,
        /// <summary>
        /// Not deleted: a test concerned is running, pausing or being confirmed
        /// </summary>
        Stopped,
        Error,
    }

    /// <summary>
    /// Node types of TBNode.type that the data access code works with
    /// </summary>
    public enum NODE_TYPEID : long
    {
        CONSTPROJECTID = (long)NodeType.Project,
        CONSTTESTID = (long)NodeType.Test,
        CONSTDIRECTORYID = (long)NodeType.TestSubFolder,
    }

    /// <summary>
    /// What the id given to DBNode.GetItem stands for
    /// </summary>
    public enum FindType
    {
        /// <summary>
        /// The id of the TBNode row
        /// </summary>
        FIND_BY_NODE,
    }

    /// <summary>
    /// Node types (Node.Type) of the objects that hold other nodes
    /// </summary>
    public static class ObjTypeWithChildren
    {
        public const long OBJ_TEST = (long)NodeType.Test;
        public const long OBJ_FOLDER = (long)NodeType.TestSubFolder;
    }

    /// <summary>
    /// The lock all data access takes: readers share it, writers hold it alone
    /// </summary>
    public static class DBLocker
    {
        public static readonly System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
    }

    /// <summary>
    /// Makes the ids of new rows: microseconds since 2000-01-01 (UTC), rising by at least one per
    /// call, so ids stay unique and positive across restarts.
    /// </summary>
    public static class DBGuid
    {
        private static readonly object sync = new object();
        private static readonly long epochTicks = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        private static long lastId;

        public static long MakeId()
        {
            lock (sync)
            {
                long id = (DateTime.UtcNow.Ticks - epochTicks) / 10;
                lastId = (id > lastId) ? id : lastId + 1;
                return lastId;
            }
        }
    }
}
