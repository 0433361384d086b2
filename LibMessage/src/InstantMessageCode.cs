/*
 * Sorts instant message codes into blocks of a hundred by subject: system events below 100, test
 * events from 101, then folders from 201, projects from 301, benches from 401, devices from 501
 * and file upload at 601. Within each of the folder, project, bench and device blocks, 1, 2 and 3
 * mean create, update and delete.
 */
namespace MelviRix.Message
{
    public enum InstantMessageCode
    {
        #region 系统
		IMLogin = 1,
		IMLogout = 2,
		IMTrailTimeup = 3,
		IMDiskNotEnough = 4,
		IMStartBackup = 5,
		IMEndBackup = 6,
		IMStopAllTest = 7,
        #endregion

        #region 试验
		IMCreateTest = 101,
		IMUpdateTest = 102,
		IMDeleteTest = 103,

		IMStartTest = 104,
		IMStopTest = 105,
		IMCancelTest = 106, //一般情况下，不用这个消息（试验服务端内部调用），
        //除非试验文件已创建，需要删除文件，这时需要调用者告诉试验文件的大小和时间
		IMTestAlarmOn = 107,
		IMTestAlarmOff = 108,
		IMAlarmAck = 109,
        IMTempUpMeetCondition = 110,//温升到一定时间，满足某些特定条件
		IMAutoStop = 111,

		//没有用了！
        IMDataFileCreated = 112,

        IMDeviceCommError = 113,
        IMDeviceCommRecovery = 114,

        IMTriggerTest = 115, //设置阈值并触发试验（此时试验非开始状态）

        IMTestOverTolerance = 116, //试验超出阈值时间以上

        IMPauseTest = 117,
        IMResumeTest = 118,

		IMStartMakeTestReport = 119, //开始制作试验报告
		IMStopMakeTestReport = 120, //结束制作试验报告

        IMCancelPartialTest = 121,

        #endregion

        #region 树文件夹
		IMCreateFolder = 201,
		IMUpdateFolder = 202,
		IMDeleteFolder = 203,
        #endregion

        #region 工程
		IMCreateProject = 301,
		IMUpdateProject = 302,
		IMDeleteProject = 303,
        #endregion

        #region 测试台
		IMCreateBench = 401,
		IMUpdateBench = 402,
		IMDeleteBench = 403,
        #endregion

        #region 测试设备
		IMCreateDevice = 501,
		IMUpdateDevice = 502,
		IMDeleteDevice = 503,
        #endregion

        #region 文件上传
        IMUploadFile = 601,
        #endregion

        /// <summary>
        /// Other names of the codes above, as the server's tests spell them.
        /// </summary>
        TAIL_MSG_TEST_SAVED = IMStopTest, //test ended, data file saved
        /// <summary>
        /// These aliases share values with the codes they name, so TAIL_MSG_TEST_SAVED and
        /// TEST_FINISHED both equal 105 and, once received, cannot be told apart from IMStopTest.
        /// </summary>
        TEST_FINISHED = IMStopTest,
        /// <summary>
        /// Connected maps to recovery (114) and disconnected to comm error (113).
        /// </summary>
        DEVICE_CONNECTED = IMDeviceCommRecovery,
        DEVICE_DISCONNECTED = IMDeviceCommError,
        TestCoditionMatched = IMTempUpMeetCondition,

    }
}
