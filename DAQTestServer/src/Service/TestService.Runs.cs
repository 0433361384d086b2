using System;
using System.Collections.Generic;

using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;

namespace MelviRix.Server
{
    /// <summary>
    /// Running-test records and files. The test-run operations are served through the test
    /// classes in TestService.Run.cs; export and import, annexes, backup, mail and reports in
    /// TestService.Exchange/Annex/Backup/Report.cs.
    /// </summary>
    public partial class TestService
    {
        /// <summary>
        /// Whether a session has the test open
        /// </summary>
        private bool IsTestOpen(long testID)
        {
            return openTests.Get(testID) != null;
        }

        public ErrorCode GetRunningTestList(Guid sessionID, out List<TestNode> settingList)
        {
            List<TestNode> found = null;
            ErrorCode result = Execute(sessionID, null, (context, session) =>
            {
                DBTest.GetRunningTestItems(context, out found);
                return ErrorCode.NoError;
            });
            settingList = found;
            return result;
        }

        /// <summary>
        /// Sets the status of a test that is not open, keeping its start and end time
        /// </summary>
        public ErrorCode ChangeTestStatusDirectly(Guid sessionID, long testID, TestRunStatus testRunStatus)
        {
            ErrorCode result = Execute(sessionID, PermissionType.StartStop, (context, session) =>
            {
                TestNode node;
                if (!DBTest.GetItem(context, testID, out node))
                {
                    return ErrorCode.NotExist;
                }
                if (IsTestOpen(testID))
                {
                    return ErrorCode.TestIsOpen;
                }
                return Result(DBTest.UpdateTestStatus(context, testID, testRunStatus, node.StartTime, node.EndTime));
            });
            if (result == ErrorCode.NoError)
            {
                GlobalDBContext.Context.SetTBTestModified(testID);
            }
            return result;
        }

        /// <summary>
        /// Takes an archived test back into its folder; parentID is the node it is back under
        /// </summary>
        public ErrorCode RecoverTest(Guid sessionID, long testID, out long parentID)
        {
            long parent = -1;
            ErrorCode result = Execute(sessionID, PermissionType.ManageTest, (context, session) =>
            {
                TestNode node;
                if (!DBTest.GetItem(context, testID, out node))
                {
                    return ErrorCode.NotExist;
                }
                return Result(DBTest.RecoverTest(context, node.RefID, out parent), ErrorCode.NotExist);
            });
            parentID = parent;
            return result;
        }
    }
}
