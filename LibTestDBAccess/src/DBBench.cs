/*
 * Provides locked, save-at-once data access for three kinds of settings: benches, test conditions
 * and the single system-setting row. A bench spans a TBNode row made or updated through DBNode, a
 * TBBench row and one TBTerminal row per terminal. All three are written under one writer lock
 * and, apart from the node that DBNode.Add saves first, committed by one SaveChanges. Reads take
 * the reader lock, and DataConvertor copies values between rows and setting objects. Every method
 * catches save exceptions, logs them and reports false instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Data access for benches (TBBench with its TBNode) and their terminals (TBTerminal). A bench's
    /// ID is the id of its TBBench row and its RefID that of its node. Every call saves at once.
    /// </summary>
    public class DBBench
    {
        /// <summary>
        /// Returns true and addedID = the new TBBench id when the bench row and its terminals were
        /// saved; addedID stays -1 when the node could not be added.
        /// </summary>
        public static bool Add(ConfigdataEntities context, BenchSetting bench, out long addedID)
        {
            bool ret = false;
            addedID = -1;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // DBNode.Add saves the node on its own and returns its new id, or -1 on failure,
                // which skips everything below.
                bench.RefID = DBNode.Add(context, bench);
                if (bench.RefID > 0)
                {
                    TBBench item = new TBBench();
                    // The id is set before Convert and SetTerminals, so the bench row and every
                    // terminal's benchId get the same value.
                    bench.ID = DBGuid.MakeId();
                    DataConvertor.Convert(bench, item);
                    context.TBBench.AddObject(item);
                    SetTerminals(context, bench);
                    try
                    {
                        // addedID is set whenever SaveChanges does not throw, even if it reports
                        // zero rows.
                        ret = context.SaveChanges() >= 1;
                        addedID = bench.ID;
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
        /// Returns false when no TBBench row has bench.ID.
        /// </summary>
        public static bool Update(ConfigdataEntities context, BenchSetting bench)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBBench item = context.TBBench.Where(b => b.id == bench.ID).SingleOrDefault();
                if (item != null)
                {
                    // The node id is taken from the stored row, so any RefID the caller set is
                    // overwritten.
                    bench.RefID = item.nodeId;
                    // DBNode.Update keeps the node's createTime, stamps updateTime and does not
                    // save, so the SaveChanges below commits node, bench and terminals together.
                    DBNode.Update(context, bench);
                    DataConvertor.Convert(bench, item);
                    SetTerminals(context, bench);
                    try
                    {
                        // The row count is not checked here, unlike in Add and Delete, so an
                        // update that changes nothing still returns true.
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

        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBBench item = context.TBBench.Where(b => b.id == id).SingleOrDefault();
                if (item != null)
                {
                    // The node, the terminals and the bench row are only marked here; the single
                    // SaveChanges below deletes all of them.
                    DBNode.Delete(context, item.nodeId);
                    // ToList runs the query before any row is marked for deletion, and gives
                    // List.ForEach to call DeleteObject on each row.
                    context.TBTerminal.Where(t => t.benchId == id).ToList().ForEach(context.DeleteObject);
                    context.DeleteObject(item);
                    try
                    {
                        ret = context.SaveChanges() >= 1;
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
        /// Returns true with bench filled, or false with bench null when no row has the id.
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out BenchSetting bench)
        {
            bench = null;
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                TBBench item = context.TBBench.Where(b => b.id == id).SingleOrDefault();
                if (item != null)
                {
                    bench = MakeBench(context, item);
                }
            }
            return bench != null;
        }

        public static void GetItems(ConfigdataEntities context, out ObservableCollection<BenchSetting> benches)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // ToList ends the bench query first; MakeBench then runs further queries for each
                // bench: its node, its terminals and each terminal's channel.
                benches = new ObservableCollection<BenchSetting>(context.TBBench.ToList().Select(b => MakeBench(context, b)));
            }
        }

        private static BenchSetting MakeBench(ConfigdataEntities context, TBBench item)
        {
            BenchSetting bench = new BenchSetting();
            // Node values are copied first and the TBBench row's values after them.
            DBNode.GetItem(context, item.nodeId, bench);
            DataConvertor.Convert(item, bench);
            foreach (TBTerminal t in context.TBTerminal.Where(t => t.benchId == item.id).ToList())
            {
                BenchTerminalSetting terminal = new BenchTerminalSetting();
                DataConvertor.Convert(t, terminal);
                // Looks up the channel by the terminal's chId; when there is none,
                // terminal.Channel is left as the new terminal built it.
                TBChannel ch = context.TBChannel.Where(c => c.id == t.chId).SingleOrDefault();
                if (ch != null)
                {
                    DataConvertor.Convert(ch, terminal.Channel);
                }
                bench.Terminals.Add(terminal);
            }
            return bench;
        }

        /// <summary>
        /// Replaces the terminals rather than merging them: every stored row of the bench is marked
        /// for deletion and each terminal in bench.Terminals is added as a new row. Nothing is
        /// saved here.
        /// </summary>
        private static void SetTerminals(ConfigdataEntities context, BenchSetting bench)
        {
            context.TBTerminal.Where(t => t.benchId == bench.ID).ToList().ForEach(context.DeleteObject);
            // A null Terminals collection adds no rows, so the bench ends up with no terminals.
            foreach (BenchTerminalSetting terminal in bench.Terminals ?? new ObservableCollection<BenchTerminalSetting>())
            {
                // Each terminal gets a fresh id on every Add or Update, and that id is written
                // back to the caller's object.
                terminal.ID = DBGuid.MakeId();
                terminal.BenchID = bench.ID;
                TBTerminal t = new TBTerminal();
                DataConvertor.Convert(terminal, t);
                context.TBTerminal.AddObject(t);
            }
        }
    }

    /// <summary>
    /// Data access for the test conditions (TBCondition). Every call saves at once.
    /// </summary>
    public class DBCondition
    {
        /// <summary>
        /// Unlike the bench, a condition is a single TBCondition row; the save must report exactly
        /// one row for the call to return true.
        /// </summary>
        public static bool Add(ConfigdataEntities context, MelviRix.Test.Condition.ConditionSetting condition, out long addedID)
        {
            bool ret = false;
            addedID = -1;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBCondition item = new TBCondition();
                // Assigned before Convert so the stored row carries it; addedID repeats it after a
                // save that does not throw.
                condition.ID = DBGuid.MakeId();
                DataConvertor.Convert(condition, item);
                context.TBCondition.AddObject(item);
                try
                {
                    ret = context.SaveChanges() == 1;
                    addedID = condition.ID;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return ret;
        }

        public static bool Update(ConfigdataEntities context, MelviRix.Test.Condition.ConditionSetting condition)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBCondition item = context.TBCondition.Where(c => c.id == condition.ID).SingleOrDefault();
                if (item != null)
                {
                    DataConvertor.Convert(condition, item);
                    try
                    {
                        // As in DBBench.Update, the count is ignored and any save that does not
                        // throw returns true.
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

        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBCondition item = context.TBCondition.Where(c => c.id == id).SingleOrDefault();
                if (item != null)
                {
                    context.DeleteObject(item);
                    try
                    {
                        // Exactly one deleted row is required for true.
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

        public static bool GetItem(ConfigdataEntities context, long id, out MelviRix.Test.Condition.ConditionSetting condition)
        {
            condition = null;
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                TBCondition item = context.TBCondition.Where(c => c.id == id).SingleOrDefault();
                if (item != null)
                {
                    condition = new MelviRix.Test.Condition.ConditionSetting();
                    DataConvertor.Convert(item, condition);
                }
            }
            return condition != null;
        }

        public static void GetItems(ConfigdataEntities context, out ObservableCollection<MelviRix.Test.Condition.ConditionSetting> conditions)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // ToList loads all rows first; each ConditionSetting is then filled in memory.
                conditions = new ObservableCollection<MelviRix.Test.Condition.ConditionSetting>(context.TBCondition.ToList().Select(c =>
                {
                    var condition = new MelviRix.Test.Condition.ConditionSetting();
                    DataConvertor.Convert(c, condition);
                    return condition;
                }));
            }
        }
    }

    /// <summary>
    /// Data access for the system setting: the one TBSystemSetting row
    /// </summary>
    public class DBSystemSetting
    {
        /// <summary>
        /// The stored setting, or the defaults while none is stored
        /// </summary>
        public static SystemSetting GetItem(ConfigdataEntities context)
        {
            // Starts from a new SystemSetting, which is what the caller gets back when the table
            // is empty.
            SystemSetting setting = new SystemSetting();
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // Takes the first row; Update keeps the table at that one row by reusing it.
                TBSystemSetting item = context.TBSystemSetting.FirstOrDefault();
                if (item != null)
                {
                    DataConvertor.Convert(item, setting);
                }
            }
            return setting;
        }

        public static bool Update(ConfigdataEntities context, SystemSetting setting)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // With no row yet, a new one is added under a fresh id; otherwise the existing row
                // is overwritten.
                TBSystemSetting item = context.TBSystemSetting.FirstOrDefault();
                if (item == null)
                {
                    item = new TBSystemSetting();
                    setting.ID = DBGuid.MakeId();
                    DataConvertor.Convert(setting, item);
                    context.TBSystemSetting.AddObject(item);
                }
                else
                {
                    // The caller's ID is replaced by the stored row's id before the values are
                    // copied across.
                    setting.ID = item.id;
                    DataConvertor.Convert(setting, item);
                }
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
            return ret;
        }
    }
}
