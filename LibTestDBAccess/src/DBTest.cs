/*
 * Provides static read, write, archive and delete operations for test and project records, each
 * kept as a TBTest row linked to a TBNode row through nodeId, with node fields filled in by
 * DBNode.GetItem. Most methods hold DBLocker.rwLock: writers take the writer lock and readers the
 * reader lock. Writers stage changes on the caller's context, call SaveChanges once, and log and
 * swallow any exception from it. Archiving ("filing") a node negates its parentId, which removes
 * it from queries that match a positive parent, and recovery negates it back. Deletion and project
 * filing use GetAllDirectories to collect the directory subtree and refuse to proceed while any
 * test inside it is running or pausing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Linq;
using System.Linq.Expressions;

using MelviRix.DataCore.TestConfigDataAccess;
using MelviRix.Log;
using MelviRix.DataCore;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.DBAccess
{
	/// <summary>
	/// Stateless: every method works only on the ConfigdataEntities context it is given, so callers
	/// own the context's lifetime and any pending changes on it.
	/// </summary>
	public class DBTest
	{
		#region Public

		/// <summary>
		/// Creates the node first and stores the returned id in setting.RefID before the
		/// conversion, so the new row is converted from a setting that already carries its node id.
		/// Returns true only when SaveChanges reports exactly one written entry. addedID stays -1
		/// only when the save throws.
		/// </summary>
		public static bool Add(ConfigdataEntities context, TestSetting setting, out long addedID)
		{
			bool ret = false;
			addedID = -1;

			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				setting.RefID = DBNode.Add(context, setting);
				TBTest item = new TBTest();
				DataConvertor.Convert(setting, item);
				// The row id comes from DBGuid.MakeId rather than from the database, so it is
				// known before the save.
				item.id = DBGuid.MakeId();
				context.TBTest.AddObject(item);

				try
				{
					ret = (context.SaveChanges() == 1);
					addedID = item.id;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Looks up the test by id, collects every directory node under its RefID, and first
		/// deletes the tests in that subtree, then the row itself, then the subtree's TBDirectory
		/// rows. It returns Stopped before anything is staged if any test there is running or
		/// pausing, and it returns Error only when the final save throws.
		/// </summary>
		public static DBDeleteResult Delete(ConfigdataEntities context, long id, string dataFolder)
		{
			DBDeleteResult result = DBDeleteResult.Finished;

			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				TestNode testNode = null;
				GetItem(context, id, out testNode);
				List<long> dirList = GetAllDirectories(context, testNode.RefID);

				// Materialized with ToList so the list is fixed before DeleteTest starts marking
				// rows and nodes for deletion.
				var testList = (from t in context.TBTest
								join n in context.TBNode on t.nodeId equals n.id
								where dirList.Contains(n.parentId) && n.type == ((long)NODE_TYPEID.CONSTTESTID)
								select t).ToList();

				if (testList.Any(t => TestRunnerStatusHelper.IsTestRunning((TestRunStatus)t.status) || TestRunnerStatusHelper.IsTestPausing((TestRunStatus)t.status)))
				{
					result = DBDeleteResult.Stopped;
					// Returns from inside the lock without calling SaveChanges, so nothing from
					// this call is persisted.
					return result;
				}
				else
				{
					// Stops at the first test that does not finish. DeleteTest returns Stopped for
					// a CONFIRMING test, and the remaining tests are left in place.
					for (int i = 0; i < testList.Count && result == DBDeleteResult.Finished; i++)
					{
						result = DeleteTest(context, testList[i], dataFolder);
					}
				}

				List<TBTest> tests = (from t in context.TBTest
									  where t.id == id
									  select t).ToList();

				for (int i = 0; i < tests.Count && result == DBDeleteResult.Finished;  i++)
				{
					result = DeleteTest(context, tests[i], dataFolder);
				}

				// DeleteTest yields only Finished or Stopped, so directories are removed only when
				// every test deletion finished.
				if (result != DBDeleteResult.Stopped)
				{
					// Joins TBDirectory to the in-memory list of node ids to turn directory node
					// ids into directory row ids. The starting RefID is in dirList too, but it
					// matches only if that node has a TBDirectory row.
					List<long> deleteDirList = (from t in context.TBDirectory join nodeId in dirList on t.nodeId equals nodeId select t.id).ToList();
					foreach (long dirid in deleteDirList)
					{
						DBDirectory.Delete(context, dirid, dataFolder);
					}
				}

				try
				{
					context.SaveChanges();
				}
				catch (Exception ex)
				{
					result = DBDeleteResult.Error;
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return result;
		}

		/// <summary>
		/// Marks one test row and its node for deletion without saving; the caller's SaveChanges
		/// commits them. A test whose masked status is CONFIRMING is left untouched and reported as
		/// Stopped. For test and project nodes, the data folder at dataFolder\relative path is
		/// deleted recursively. A failure there is only logged and still yields Finished.
		/// </summary>
		private static DBDeleteResult DeleteTest(ConfigdataEntities context, TBTest test, string dataFolder)
		{
			DBDeleteResult result = DBDeleteResult.Finished;
			int status = (int)test.status;
			TestSetting setting = new TestSetting();
			DataConvertor.Convert(test, setting);
			// The setting is completed from the node before the node is deleted further down,
			// because the data path is built from this setting afterwards.
			DBNode.GetItem(context, test.nodeId, setting, 0x804);

			if ((status & (int)TestRunStatus.TEST_STATUS_MASK) != (int)TestRunStatus.CONFIRMING)
			{
				Node node = new Node();
				// The node is read into a separate object before deletion so its Type and Name
				// remain available for the log messages and the folder check.
				DBNode.GetItem(context, test.nodeId, node, 0x804);
				DBNode.Delete(context, test.nodeId);
				using (new WriterLockWrapper(DBLocker.rwLock))
				{
					context.DeleteObject(test);
				}

				if (node.Type == (long)NODE_TYPEID.CONSTPROJECTID)
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete project in DBTest[{0}, {1}].", test.id, node.Name));
				}
				else
				{
					LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete test in DBTest[{0}, {1}].", test.id, node.Name));
				}

				string dataPath = dataFolder + "\\" + setting.MakeRelativeFilePath();
				if (node.Type == (long)NODE_TYPEID.CONSTTESTID || node.Type == (long)NODE_TYPEID.CONSTPROJECTID)
				{
					if (Directory.Exists(dataPath))
					{
						try
						{
							Directory.Delete(dataPath, true);
							LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Succeed to delete directory[{0}].", dataPath));
						}
						catch (Exception ex)
						{
							LogWriter.Instance.WriteToLog(ex);
						}
					}
				}

				result = DBDeleteResult.Finished;
			}
			else
			{
				result = DBDeleteResult.Stopped;
			}

			return result;
		}

		/// <summary>
		/// Upsert: updates the node and the test row if the row exists, otherwise adds a new row
		/// with the id taken from setting. Returns true when the save reports no exception and at
		/// least one row changed, and false when the save throws.
		/// </summary>
		public static bool Update(ConfigdataEntities context, TestSetting setting)
		{
			bool ret = false;
			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				DBNode.Update(context, setting);

				// SingleOrDefault throws when more than one row has this id. That happens outside
				// the try, so it is not caught here.
				var item = (from li in context.TBTest where li.id == setting.ID select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					DataConvertor.Convert(setting, item);
				}
				else
				{
					item = new TBTest();
					DataConvertor.Convert(setting, item);
					context.TBTest.AddObject(item);
				}

				try
				{
					ret = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Overwrites status, start time and end time together. A missing id stages nothing, so the
		/// save reports zero changes and the method returns false.
		/// </summary>
		public static bool UpdateTestStatus(ConfigdataEntities context, long id, TestRunStatus status, DateTime startTime, DateTime endTime)
		{
			bool ret = false;
			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0     )
				{
					// The full enum value is stored, including any flag bits above the status
					// mask, such as FILED.
					item.status = (long)status;
					item.startTime = startTime;
					item.endTime = endTime;
				}

				try
				{
					ret = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Returns false and leaves status at INIT when no row with a positive id matches.
		/// </summary>
		public static bool GetTestStatus(ConfigdataEntities context, long id, out TestRunStatus status)
		{
			bool ret = false;
			status = TestRunStatus.INIT;

			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					status = (TestRunStatus)item.status;
					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Only non-empty arguments overwrite a field, so an empty string means "leave unchanged"
		/// and this method cannot clear a field. For example, calling it with ext01 "" and ext02
		/// "B" changes only ext02. The arguments must be non-null because their Length is read.
		/// </summary>
		public static bool UpdateTestExtInfo(ConfigdataEntities context, long id, string ext01 = "", string ext02 = "", string ext03 = "", string ext04 = "", string ext05 = "")
		{
			bool ret = false;

			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					if (ext01.Length > 0)
					{
						item.ext01 = ext01;
					}
					if (ext02.Length > 0)
					{
						item.ext02 = ext02;
					}
					if (ext03.Length > 0)
					{
						item.ext03 = ext03;
					}
					if (ext04.Length > 0)
					{
						item.ext04 = ext04;
					}
					if (ext05.Length > 0)
					{
						item.ext05 = ext05;
					}
				}

				try
				{
					ret = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Only records who confirmed the test; the status is not changed here.
		/// </summary>
		public static bool ConfirmTest(ConfigdataEntities context, long id, string confirmor)
		{
			bool ret = false;

			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					item.confirmor = confirmor;
				}

				try
				{
					ret = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Files every test whose end time lies more than filedDays before now, whose masked status
		/// is FINISHED or CANCELED, whose FILED flag is clear and whose node is not already filed.
		/// For example, with filedDays 30, a test that ended 31 days ago qualifies. Tests whose
		/// names contain any of the excluded strings are skipped. Returns true when at least one
		/// change was saved.
		/// </summary>
		public static bool FiledTest(ConfigdataEntities context, Int32 filedDays, List<string> excludeTestNames)
		{
			bool ret = false;

			// Uses local time, so endTime values are compared as local times as well.
			DateTime end = DateTime.Now.AddDays(-filedDays);

			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				// The positive parentId check skips nodes already filed by negation.
				var filedList = from t in context.TBTest
								join n in context.TBNode on t.nodeId equals n.id
								where n.type == (long)NODE_TYPEID.CONSTTESTID &&
									  n.parentId > 0 &&
									  t.endTime < end &&
									  (((TestRunStatus)t.status & TestRunStatus.TEST_STATUS_MASK) == TestRunStatus.FINISHED ||
									   ((TestRunStatus)t.status & TestRunStatus.TEST_STATUS_MASK) == TestRunStatus.CANCELED) &&
									  ((TestRunStatus)t.status & TestRunStatus.FILED) != TestRunStatus.FILED
								orderby n.orderNo
								select n;

				filedList.ToList().ForEach(n =>
				{
					if (excludeTestNames != null && excludeTestNames.Any())
					{
						// The exclusion is a substring match on the node name. With the list
						// ["demo"], a test named "demo_run1" is left unfiled.
						if (!excludeTestNames.Exists(item => n.name.Contains(item)))
						{
							// Negating keeps the original parent recoverable: a parentId of 12
							// becomes -12, and RecoverTest turns it back into 12.
							n.parentId = n.parentId * (-1);
						}
					}
					else
					{
						n.parentId = n.parentId * (-1);
					}
				});

				try
				{
					ret = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Files one unfiled project node, but only when no test anywhere in its directory subtree
		/// is running or pausing. Returns true only when the filing happened and the save wrote at
		/// least one change.
		/// </summary>
		public static bool FiledProject(ConfigdataEntities context, long nodeID)
		{
			bool rslt = false;
			bool hasFiled = false;
			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				var item = (from t in context.TBTest
							join n in context.TBNode on t.nodeId equals n.id
							where n.type == (long)NODE_TYPEID.CONSTPROJECTID &&
									n.parentId > 0 &&
									n.id==nodeID
							select n).FirstOrDefault();
				if (item!=null && item.id > 0)
				{
					// The project node id itself heads the list, so tests placed directly under
					// the project are checked too.
					List<long> dirList = GetAllDirectories(context, item.id);
					bool anyTestRunning = (from t in context.TBTest
									join n in context.TBNode on t.nodeId equals n.id
									where dirList.Contains(n.parentId) && n.type == ((long)NODE_TYPEID.CONSTTESTID)
									select t).ToList().Any(t => TestRunnerStatusHelper.IsTestRunning((TestRunStatus)t.status) 
										|| TestRunnerStatusHelper.IsTestPausing((TestRunStatus)t.status));
					if (!anyTestRunning)
					{
						hasFiled = true;
						item.parentId = item.parentId * (-1);
					}
				}
				
				try
				{
					rslt = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return rslt&&hasFiled;
		}

		/// <summary>
		/// Files a single test node by id under the same status and flag conditions as the bulk
		/// FiledTest overload. Returns false when the node does not qualify or nothing was saved.
		/// </summary>
		public static bool FiledTest(ConfigdataEntities context, long nodeID)
		{
			bool rslt = false;
			bool hasFiled = false;
			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				var item = (from t in context.TBTest
							join n in context.TBNode on t.nodeId equals n.id
							where n.type == (long)NODE_TYPEID.CONSTTESTID &&  n.id == nodeID &&
									n.parentId > 0 &&
									  (((TestRunStatus)t.status & TestRunStatus.TEST_STATUS_MASK) == TestRunStatus.FINISHED ||
									   ((TestRunStatus)t.status & TestRunStatus.TEST_STATUS_MASK) == TestRunStatus.CANCELED) &&
									  ((TestRunStatus)t.status & TestRunStatus.FILED) != TestRunStatus.FILED
							select n).FirstOrDefault();

				if (item!=null && item.id > 0)
				{
					hasFiled = true;
					item.parentId = item.parentId * (-1);

				}

				try
				{
					rslt = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return rslt && hasFiled;
		}

		/// <summary>
		/// Restores a filed node by flipping its negative parentId back to positive and returns the
		/// restored parent through parentID, which stays -1 otherwise. A qualifying filed test is
		/// tried first, then the enclosing project.
		/// </summary>
		public static bool RecoverTest(ConfigdataEntities context, long nodeID, out long parentID)
		{
			bool rslt = false;
			bool hasRecover = false;
			parentID = -1;

			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				var item = (from t in context.TBTest
							join n in context.TBNode on t.nodeId equals n.id
							where n.type == (long)NODE_TYPEID.CONSTTESTID && n.id == nodeID &&
									n.parentId < 0 &&
									  (((TestRunStatus)t.status & TestRunStatus.TEST_STATUS_MASK) == TestRunStatus.FINISHED ||
									   ((TestRunStatus)t.status & TestRunStatus.TEST_STATUS_MASK) == TestRunStatus.CANCELED) &&
									  ((TestRunStatus)t.status & TestRunStatus.FILED) != TestRunStatus.FILED
							select n).FirstOrDefault();

				// The fallback walks up from nodeID through GetProjectNode; the project node is
				// restored only when its parentId is negative.
				if (item==null)
				{
					item=GetProjectNode(context, nodeID);
				}

				if (item != null && item.id>0 && item.parentId < 0)
				{
					hasRecover = true;
					item.parentId = item.parentId * (-1);
					parentID = item.parentId;
				}

				try
				{
					rslt = context.SaveChanges() >= 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return rslt && hasRecover;
		}

		/// <summary>
		/// Walks up from nodeID through ParentID, one DBNode.GetItem per level, and stops at the
		/// first project node or at the first failed lookup. Takes no lock itself; within this
		/// class it is called while RecoverTest holds the writer lock.
		/// </summary>
		public static TBNode GetProjectNode(ConfigdataEntities context, long nodeID)
		{
			bool rslt = false;

			Node project = null;
			Node node = null;
			do
			{
				node = new Node();
				rslt = DBNode.GetItem(context, nodeID, node, 0x804);

				if (rslt)
				{
					if (node.Type==(long)NODE_TYPEID.CONSTPROJECTID)
					{
						project = node;
					}
					nodeID = node.ParentID;
				}
			} while (rslt && node.Type != (long)NODE_TYPEID.CONSTPROJECTID);

			TBNode retNode = null;
			if (project!=null)
			{
				// Matches the project's RefID against TBNode.id. The join with TBTest limits the
				// result to nodes that also have a test row.
				retNode = (from t in context.TBTest
							join n in context.TBNode on t.nodeId equals n.id
							where n.id == project.RefID
							select n).FirstOrDefault();
			}

			return retNode;
		}

		/// <summary>
		/// Returns false with a null setting when no row with a positive id matches. Otherwise the
		/// row's fields are converted and then completed from its node.
		/// </summary>
		public static bool GetItem(ConfigdataEntities context, long id, out TestSetting setting)
		{
			bool rslt = false;
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				setting = null;
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					setting = new TestSetting();
					DataConvertor.Convert(item, setting);
					DBNode.GetItem(context, item.nodeId, setting, 0x804);
					rslt = true;
				}
			}

			return rslt;
		}


		/// <summary>
		/// Performs the same lookup by TBTest.id as the TestSetting overload of GetItem.
		/// </summary>
		public static bool GetItemByTestSubFolder(ConfigdataEntities context, long id, out TestSetting setting)
		{
			bool rslt = false;
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				setting = null;
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					setting = new TestSetting();
					DataConvertor.Convert(item, setting);
					DBNode.GetItem(context, item.nodeId, setting, 0x804);
					rslt = true;
				}
			}

			return rslt;
		}

		/// <summary>
		/// Same lookup as the other GetItem overloads, but fills a TestNode.
		/// </summary>
		public static bool GetItem(ConfigdataEntities context, long id, out TestNode node)
		{
			bool rslt = false;
			node = null;
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				var item = (from li in context.TBTest where li.id == id select li).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					node = new TestNode();
					DataConvertor.Convert(item, node);
					DBNode.GetItem(context, item.nodeId, node, 0x804);
					rslt = true;
				}
			}

			return rslt;
		}

		/// <summary>
		/// Lists project rows directly under parentID, ordered by orderNo. A filed project has a
		/// negated parentId, so it does not match a positive parentID.
		/// </summary>
		public static void GetProjectItems(ConfigdataEntities context, long parentID, out List<TestNode> settingList)
		{
			List<TestNode> tests = new List<TestNode>();
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{

				var scenarioList = from t in context.TBTest
								   join n in context.TBNode on t.nodeId equals n.id
								   where n.parentId == parentID 
								   && n.type == (long)NODE_TYPEID.CONSTPROJECTID
								   orderby n.orderNo
								   select t;

				// ToList finishes the query before DBNode.GetItem runs its own per-item lookups on
				// the same context.
				scenarioList.ToList().ForEach(t =>
				{
					TestNode setting = new TestNode();
					DataConvertor.Convert(t, setting);
					DBNode.GetItem(context, t.nodeId, setting, 0x804);
					tests.Add(setting);
				});
				settingList = tests;
			}
		}

		/// <summary>
		/// Has no parentId filter, so filed projects are included as well.
		/// </summary>
		public static void GetProjectItems(ConfigdataEntities context, out List<TestNode> settingList)
		{
			List<TestNode> tests = new List<TestNode>();
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{

				var scenarioList = from t in context.TBTest
								   join n in context.TBNode on t.nodeId equals n.id
								   where n.type == (long)NODE_TYPEID.CONSTPROJECTID
								   orderby n.orderNo
								   select t;

				scenarioList.ToList().ForEach(t =>
				{
					TestNode setting = new TestNode();
					DataConvertor.Convert(t, setting);
					DBNode.GetItem(context, t.nodeId, setting, 0x804);
					tests.Add(setting);
				});
				settingList = tests;
			}
		}

		/// <summary>
		/// Lists tests directly under one parent node, ordered by orderNo; tests in subdirectories
		/// are not included.
		/// </summary>
		public static void GetTestItems(ConfigdataEntities context, long parentID, out List<TestNode> settingList)
		{
			List<TestNode> tests = new List<TestNode>();
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{

				var scenarioList = from t in context.TBTest
								   join n in context.TBNode on t.nodeId equals n.id
								   where n.parentId == parentID
								   && n.type == (long)NODE_TYPEID.CONSTTESTID
								   orderby n.orderNo
								   select t;

				scenarioList.ToList().ForEach(t =>
				{
					TestNode setting = new TestNode();
					DataConvertor.Convert(t, setting);
					DBNode.GetItem(context, t.nodeId, setting, 0x804);
					tests.Add(setting);
				});
				settingList = tests;
			}
		}

		/// <summary>
		/// Collects the tests directly under the project first, then those under each descendant
		/// directory, in the order GetAllDirectories returns them.
		/// </summary>
		public static void GetProjectAllTestItems(ConfigdataEntities context, long projectNodeID, out List<TestNode> settingList)
		{
			settingList = new List<TestNode>();
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{ 
				List<long> dirList =GetAllDirectories(context, projectNodeID);
				List<TestNode> tests=null;
				GetTestItems(context, projectNodeID, out tests);
				if (tests!=null)
				{
					settingList.AddRange(tests);
				}

				// The project id heads dirList and its tests were already added, so it is skipped
				// to avoid listing them twice.
				foreach(long id in dirList.Where(id => id!=projectNodeID))
				{
					GetTestItems(context, id, out tests);
					if (tests != null)
					{
						settingList.AddRange(tests);
					}
				}
			}
		}

		public static void GetRunningTestItems(ConfigdataEntities context, out List<TestNode> settingList)
		{
			List<TestNode> tests = new List<TestNode>();
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{

				// Selects rows whose status, masked with 0xf in the query, equals CONFIRMING.
				var scenarioList = from t in context.TBTest where (((t.status) & 0xf) == (long)TestRunStatus.CONFIRMING) select t;
				scenarioList.ToList().ForEach(t =>
				{
					TestNode setting = new TestNode();
					DataConvertor.Convert(t, setting);
					DBNode.GetItem(context, t.nodeId, setting, 0x804);
					tests.Add(setting);
				});

				settingList = tests;
			}
		}

		/// <summary>
		/// Depth-first and recursive, issuing one query per level. The result always starts with
		/// dirid, even when dirid is a project or test node, followed by each child directory and
		/// its descendants. For example, 10 with children 11 and 12, where 11 has child 13, yields
		/// [10, 11, 13, 12].
		/// </summary>
		public static List<long> GetAllDirectories(ConfigdataEntities context, long dirid)
		{
			List<long> ret = new List<long>();
			ret.Add(dirid);
			
			var dirList = from pn in context.TBNode where ((pn.type == (long)NODE_TYPEID.CONSTDIRECTORYID) && (pn.parentId == dirid)) select pn.id;
			foreach (long id in dirList.ToList())
			{
				ret.AddRange(GetAllDirectories(context, id));
			}

			return ret;
		}

		/// <summary>
		/// Returns the directory children of parentId, followed by each child's full subtree, in
		/// that order. Each entry's ID is the TBDirectory row id, while its RefID is passed on as
		/// the parent node id for the recursion.
		/// </summary>
		public static void GetTestSubFolders(ConfigdataEntities context, long parentId, out List<TestDirectory> testSubFolders)
		{
			testSubFolders = new List<TestDirectory>();
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				var children = (from pn in context.TBNode
								join dir in context.TBDirectory on pn.id equals dir.nodeId where pn.type == (long)NODE_TYPEID.CONSTDIRECTORYID && pn.parentId == parentId select new { pn, dir });
				List<TestDirectory> testSubs = children.ToList().Select(p => 
				{ 
					TestDirectory testSubDirectory = new TestDirectory(); 
					DataConvertor.Convert(p.pn, testSubDirectory); 
					// Overwrites whatever the conversion set as ID with the directory row id.
					testSubDirectory.ID = p.dir.id; 
					return testSubDirectory; 
				}).ToList<TestDirectory>();

				testSubFolders = testSubs;
			}

			// The recursion runs after the reader lock is released; each recursive call takes the
			// lock again for its own level.
			List<TestDirectory> retTestSubFolders = new List<TestDirectory>();
			foreach (TestDirectory testSub in testSubFolders)
			{
				List<TestDirectory> tempChildFolders = null;
				GetTestSubFolders(context, testSub.RefID, out tempChildFolders);
				if (tempChildFolders != null)
				{
					retTestSubFolders.AddRange(tempChildFolders);
				}
			}
			testSubFolders.AddRange(retTestSubFolders);
		}

		/// <summary>
		/// Filters non-project tests by optional criteria, where an empty string or a DeviceID of
		/// -1 disables a criterion. It then counts the matches into totalNum and returns the page
		/// given by startNo and reqNum, in creation order.
		/// </summary>
		public static void SearchItems(ConfigdataEntities context, SearchSetting searchSetting, int startNo, int reqNum, out List<TestNode> testList, out int totalNum)
		{
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				// Matches a device id inside the DeviceIDs text. ID 7 gives " 7,", which matches "
				// 3, 7," but not " 17,", because the leading space rules out a longer number.
				string deviceIDStr = " " + searchSetting.DeviceID.ToString() + ",";
				DateTime startDate = searchSetting.StartTime.Date;
				// Covers the whole EndTime day: an EndTime at 15:00 gives midnight at the start of
				// the following day.
				DateTime endDate = searchSetting.EndTime.AddDays(1).Date;

				List<long> projectIdList = null;
				if (searchSetting.ProjectName.Length > 0)
				{
					projectIdList = (from pjt in context.TBTest
								   join pn in context.TBNode on pjt.nodeId equals pn.id
								   where pn.type == (long)NODE_TYPEID.CONSTPROJECTID &&
									(searchSetting.ProjectName.Length <= 0 || pn.name.Contains(searchSetting.ProjectName))
								   select pjt.nodeId).ToList();
				}

				// Expands the matched project node ids into every directory node id under them. If
				// a ProjectName is given but matches nothing, the list stays empty, and the parent
				// filter below then rejects every test.
				if (projectIdList != null && projectIdList.Count > 0)
				{
					List<long> allProjectIdList = new List<long>();
					foreach (long projectId in projectIdList)
					{
						List<long> directoryIdList = GetAllDirectories(context, projectId);
						allProjectIdList.AddRange(directoryIdList);
					}

					projectIdList = allProjectIdList;
				}


				List<TestNode> tests = new List<TestNode>();
				var queryTempList = from t in context.TBTest
									join tn in context.TBNode on t.nodeId equals tn.id
									where
										tn.type != (long)NODE_TYPEID.CONSTPROJECTID &&
										(searchSetting.TestName.Length <= 0 || tn.name.Contains(searchSetting.TestName)) &&
										(searchSetting.SampleNo.Length <= 0 || t.sampleNo.Contains(searchSetting.SampleNo)) &&
										(searchSetting.FileNo.Length <= 0 || t.fileNo.Contains(searchSetting.FileNo)) &&
										(searchSetting.ProductName.Length <= 0 || t.productName.Contains(searchSetting.ProductName)) &&
										(searchSetting.ProductType.Length <= 0 || t.productType.Contains(searchSetting.ProductType)) &&
										(searchSetting.ProductCategory.Length <= 0 || t.productCategory.Contains(searchSetting.ProductCategory)) &&
										(searchSetting.ProjectNo.Length <= 0 || t.projectNo.Contains(searchSetting.ProjectNo)) &&
										(searchSetting.Tester.Length <= 0 || t.tester == searchSetting.Tester) &&
										(t.startTime >= startDate || t.startTime == DateTime.MinValue) &&
										(t.endTime <= endDate || t.endTime == DateTime.MinValue) &&
										(searchSetting.DeviceID == -1 || t.DeviceIDs.Contains(deviceIDStr))
									orderby tn.createTime
									select new { t, tn };

				var queryList = new List<TBTest>();

				// The project filter is applied in memory on each test node's parentId after the
				// query has been materialized.
				queryTempList.ToList().Where(i =>
					projectIdList == null || projectIdList.Contains(i.tn.parentId))
						 .ToList().ForEach(i =>
				{
					queryList.Add(i.t);
				});

				// queryList is an in-memory List, so this join and its repeated filters run in
				// LINQ to Objects. totalNum counts these results, and Skip/Take pages them.
				var scenarioList = from t in queryList
								   join tn in context.TBNode on t.nodeId equals tn.id
								   where
										(searchSetting.TestName.Length <= 0 || tn.name.Contains(searchSetting.TestName)) &&
										(searchSetting.SampleNo.Length <= 0 || t.sampleNo.Contains(searchSetting.SampleNo)) &&
										(searchSetting.FileNo.Length <= 0 || t.fileNo.Contains(searchSetting.FileNo)) &&
										(searchSetting.ProductName.Length <= 0 || t.productName.Contains(searchSetting.ProductName)) &&
										(searchSetting.ProductType.Length <= 0 || t.productType.Contains(searchSetting.ProductType)) &&
										(searchSetting.ProductCategory.Length <= 0 || t.productCategory.Contains(searchSetting.ProductCategory)) &&
										(searchSetting.ProjectNo.Length <= 0 || t.projectNo.Contains(searchSetting.ProjectNo)) &&
										(searchSetting.Tester.Length <= 0 || t.tester == searchSetting.Tester) &&
										(t.startTime >= startDate || t.startTime == DateTime.MinValue) &&
										(t.endTime <= endDate || t.endTime == DateTime.MinValue) &&
										(searchSetting.DeviceID == -1 || t.DeviceIDs.Contains(deviceIDStr))
									orderby tn.createTime
									select t;

				List<TBTest> testResultList = new List<TBTest>();
				totalNum = scenarioList.Count();
				testResultList = scenarioList.Skip(startNo).Take(reqNum).ToList();
				if (testResultList != null && testResultList.Count > 0)
				{
					testResultList.ToList().ForEach(t =>
					{
						TestNode setting = new TestNode();
						DataConvertor.Convert(t, setting);
						DBNode.GetItem(context, t.nodeId, setting, 0x804);
						tests.Add(setting);
					});
				}

				testList = tests;
			}
		}


		/// <summary>
		/// Unlike SearchItems, filters project rows and applies the date range to the node's
		/// createTime instead of the test start and end times. Counting and paging run against the
		/// database query.
		/// </summary>
		public static void SearchProjectItems(ConfigdataEntities context, SearchSetting searchSetting, int startNo, int reqNum, out List<TestNode> projectList, out int totalNum)
		{
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				DateTime startDate = searchSetting.StartTime.Date;
				DateTime endDate = searchSetting.EndTime.AddDays(1).Date;

				var queryTempList = from p in context.TBTest
								join pn in context.TBNode on p.nodeId equals pn.id
							   where
									pn.type == (long)NODE_TYPEID.CONSTPROJECTID &&
									(searchSetting.ProjectName.Length <= 0 || pn.name.Contains(searchSetting.ProjectName)) &&
									(searchSetting.SampleNo.Length <= 0 || p.sampleNo.Contains(searchSetting.SampleNo)) &&
									(searchSetting.FileNo.Length <= 0 || p.fileNo.Contains(searchSetting.FileNo)) &&
									(searchSetting.ProductName.Length <= 0 || p.productName.Contains(searchSetting.ProductName)) &&
									(searchSetting.ProductType.Length <= 0 || p.productType.Contains(searchSetting.ProductType)) &&
									(searchSetting.ProductCategory.Length <= 0 || p.productCategory.Contains(searchSetting.ProductCategory)) &&
									(searchSetting.ProjectNo.Length <= 0 || p.projectNo.Contains(searchSetting.ProjectNo)) &&
									(searchSetting.Tester.Length <= 0 || p.tester == searchSetting.Tester) &&
									(pn.createTime >= startDate) &&
									(pn.createTime <= endDate)
							orderby pn.createTime
							select p;

				List<TBTest> testResultList = new List<TBTest>();
				totalNum = queryTempList.Count();
				testResultList = queryTempList.Skip(startNo).Take(reqNum).ToList();
				List<TestNode> tests = new List<TestNode>();
				if (testResultList != null && testResultList.Count > 0)
				{
					testResultList.ToList().ForEach(t =>
					{
						TestNode setting = new TestNode();
						DataConvertor.Convert(t, setting);
						DBNode.GetItem(context, t.nodeId, setting, 0x804);
						tests.Add(setting);
					});
				}

				projectList = tests;
			}
		}

		/// <summary>
		/// Updates the row when GetItem finds setting.ID, and inserts it otherwise. The read lock
		/// taken by GetItem is released before Update or Insert takes the writer lock.
		/// </summary>
		public static bool Import(ConfigdataEntities context, TestSetting setting)
		{
			bool added = false;

			TestNode node = null;
			if (GetItem(context, setting.ID, out node) &&
				node != null)
			{
				added = Update(context, setting);
			}
			else
			{
				added = Insert(context, setting);
			}

			return added;
		}

		/// <summary>
		/// Unlike Add, this method generates no id and does not reassign RefID. The row keeps
		/// whatever DataConvertor copies from setting. The result of DBNode.Insert is replaced by
		/// the save outcome, and it is returned as-is only when SaveChanges throws.
		/// </summary>
		public static bool Insert(ConfigdataEntities context, TestSetting setting)
		{
			bool ret = false;
			using (new WriterLockWrapper(DBLocker.rwLock))
			{
				ret = DBNode.Insert(context, setting);
				TBTest item = new TBTest();
				DataConvertor.Convert(setting, item);
				context.TBTest.AddObject(item);

				try
				{
					ret = context.SaveChanges() == 1;
				}
				catch (Exception ex)
				{
					LogWriter.Instance.WriteToLog(ex);
				}
			}

			return ret;
		}

		/// <summary>
		/// Looks the test up by its node id rather than its row id. SingleOrDefault throws if more
		/// than one row shares that node id.
		/// </summary>
		public static bool GetItemByRefID(ConfigdataEntities context, long refId, out TestSetting setting)
		{
			bool rslt = false;
			using (new ReaderLockWrapper(DBLocker.rwLock))
			{
				setting = null;
				var item = (from t in context.TBTest where t.nodeId == refId select t).SingleOrDefault();
				if (item != null && item.id > 0)
				{
					setting = new TestSetting();
					DataConvertor.Convert(item, setting);
					DBNode.GetItem(context, item.nodeId, setting, 0x804);
					rslt = true;
				}
			}

			return rslt;
		}
		#endregion
	}
}
