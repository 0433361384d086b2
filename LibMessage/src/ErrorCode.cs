namespace MelviRix.Message
{
    /// <summary>
    /// Error codes occupy the 3001 range, apart from None; keep them distinct from the 1001
    /// messages and 2001 warnings so a bare number identifies its list.
    /// </summary>
    public enum ErrorCode
    {
		/// <summary>
		/// Zero means success, and it is also the default value of an uninitialised ErrorCode
		/// field.
		/// </summary>
		None = 0, //无错误

		UnknownError = 3001, //未知错误
		DatabaseError = 3002, //数据库错误
		NotExist = 3003, //不存在
		VersionNotMatch = 3004, //版本不匹配
		NotPermit = 3005, //权限不够
		CannotConnectServer = 3006, //无法连接服务器
		LoginFailed = 3007, //登录失败
		CommunicationWithServerError = 3008, //与服务器通信错误
		PasswordError = 3009, //密码错误
		NotEqualWithConfirmPassword = 3010, //不相同于确认密码
		UserNameAlreadyExists = 3011, //用户名称已存在
		UserIsLogin = 3012, //用户已登陆
		RoleNameAlreadyExists = 3013, //角色名称已存在
		UserNumUptoMax = 3014, //用户数量已达最大
		RoleNumUptoMax = 3015, //角色数量已达最大
		SpecifiedDirNotExists = 3016, //指定的目录不存在
		DeviceNameAlreadyExists = 3017, //设备名称存在
		CannotGetDeviceInfo = 3018, //无法获取设备信息
		DeviceIsInUse = 3019, //设备正在使用
		TestIsRunningInProject = 3020, //工程中有试验正在运行
		TestIsOpen = 3021, //试验已打开
		TestIsRunning = 3022, //试验正在进行
		DeviceUsedBeDeleted = 3023, //设备在使用前被删除
		GetDataFileFailed = 3024, //获取数据文件失败
		OpenDataFileFailed = 3025, //打开数据文件失败
		ConvertToCSVFailed = 3026, //转换到CSV格式失败
		ReportTemplateLoss = 3027, //报表模板缺失
		CreateReportFailed = 3028, //创建报表失败
		BackupIsRunning = 3029, //备份正在进行
		ExportCSVFileFailed = 3030, //导出为CSV文件失败
		ExportBinaryFileFailed = 3031, //导出为二进制文件失败
		TestCreateInChButOpenInTerminal = 3032, //试验在通道上创建，但却是通过测试点打开的。

		TerminalCountToMax = 3033, //测试点数量已达专业版最大，不能再添加！
		ChannelCountToMax = 3034, //通道数量已达专业版最大，不能再添加！
		RunningTestCountToMax = 3035, //同时进行的试验数已达专业版最大，不能战新试验！
		NotAssignedChannelOrTerminal = 3036, //没有分配通道或测试点

		/// <summary>
		/// The lines after this one are part of the user-facing text for this code, not notes on
		/// the enum.
		/// </summary>
		AdobeStartFailed = 3037,//无法启动Adobe Reader来打开报告，解决方法：
		//1.确保已安装Adobe Reader
		//2.如果已安装，但问题依然存在，请修改注册表：运行 regedit，定位到
		//[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths]
		//，右击 [App Paths] 选择“修改”，重命名Acrord32.exe或AcroRd32.exe（取决于AcroRd32.exe是否存在，两者中的哪个存在），重启计算机，再试。

		GA10Error = 3038, //GA-10设备获取时发生错误，请修改设备配置，然后重新运行。
		DiskSpaceNotEnough = 3039, //数据分区剩余空间已不足，请有关人员处理，必要时备份，然后删除数据，以释放空间。
		ClientNumUptoMax = 3040, //终端客户端数量已达最大
		CannotConnectDevice = 3041, //无法连接设备，请检查设备配置，然后重试。
		ExecStatisticFailed = 3042, //执行统计失败
		CannotSendSetting = 3043, //数据采集卡获取设置信息发送失败
		CannotRecvSetting = 3044, //数据采集卡获取设置信息接收失败
		ExportToBmpFailed = 3045, //导出图片到Bmp文件时失败。
		DataViewerWindowSizeSmall = 3046, //数据查看器的窗口尺寸太小，请将数据查看器全屏显示。
		DataViewerNotRun = 3047, //数据查看器没有运行，请重新启动数据查看器。
		TagNotEnough = 3048, //数据文件显示标签的捕获信息不足，请加载其他数据文件，然后回到本试验，再重试。
		DataNotReady = 3049, //试验还没有获取到足够的数据，无法查看。
		SpecifiedFileNotExists = 3050, //指定的文件不存在
		FailedToLaunch = 3051, //启动失败
		TrialOverdue = 3052, //试用版已过期
		CannotStartRecord = 3053, //无法启动跳站记录
		NotAssignedAmbientChannel = 3054, //没有分配环境温度（TC）的处理通道
		BackupDirInvalid = 3055, //应先设置正确的备份文件保存目录。
		WriteDataFileFailed = 3056, //写数据文件失败。
		NotAssignedChannelOrTerminalInMonitorGroup = 3057, //篇章设置中没有添加通道或测试点
		ChannelIsUsed = 3058, //通道已分配给其他Bench，你确认要强制分配给本Bench吗？

		CreateWorkFolderFailed = 3059, //创建工作目录失败。请为目录授予完全控制权限（SYSTEM NETWORD SERVICE Administrators三个用户组）。

		DeleteNodeFailed = 3060, //删除选定节点失败。请检查此节点下是否含有以它为父节点的项（比如：文件夹下可能含有工程......）

		ConnectAlarmLightFailed = 3061, //连接报警灯失败。

		CannotDeleteNotEmptyFolder = 3062, //含有下级节点的文件夹不能删除

		SampleNoNotValid = 3063, //样品编号对应的样品属性不存在。

		TooManyAmbientChannel = 3064, // TC 的计算通道中绑定多个 AT 的处理通道。

		TcTypeNotValid = 3065, //查找TC的类型不属于S 与 K

		/// <summary>
		/// %1 is a placeholder filled with the install directory when the message is shown; callers
		/// must supply it.
		/// </summary>
		WriteLicenseFailed = 3066, //无法将授权文件写入安装目录%1！

		LicenseWrong = 3067, //授权码验证失败！请重新输入授权码！

		NoAmbientChannel = 3068, //您正处于数据图表专业版的免费试用（15天）期间，数据图表专业版至少可以支持6个通道（监控点），如果试验中的通道数超过6个，必须分配环境温度处理通道，否则不允许启动试验。

		TagNameIsEmpty = 3069, //标签名称为空，这意味着本设备下的标签必须带名称，否则不符合规范！
		/// <summary>
		/// %1 receives the offending tag name, and the same holds for the duplicate-name code
		/// below.
		/// </summary>
		TagNameIsNotValid = 3070, //标签名称[%1]不合规范，最多6个汉字或12个字母（必须全为字母，不能包含数字）
		TagNameIsDuplicate = 3071, //标签名称[%1]重复

		LvrtTestCanNotCancel = 3072, //低电压试验不能取消

		RawDataMissed = 3073, // 无法从原始数据文件中收集实测数据。

		DeviceCommError = 3074, //设备通讯异常

		SettingInvalid = 3075, //测量参数不合规范

		ImportAuthFailed = 3076, //未能成功导日授权文件

		ChangeAuthFailed = 3077, //未能成功更换授权码

		DeviceNotLicensed = 3078, // 设备没有授权，建议升级系统，否则无法获得更新的参数设置功能。

		NoValidPredictChannel = 3079, // 设备没有预测对象：因为数据类型没有勾选预测项

		NotValidPredictTimeLen = 3080, // 预测时长不合要求

		UploadFileFailed = 3081, // 文件上传失败。

		AnnexNameAlreadyExists = 3082, // 附件名称已经存在。

		CreateAnnexFailed = 3083, // 创建附件失败。

		UpdateAnnexFailed = 3084, // 更新附件失败。

		DeleteAnnexFailed = 3085, // 删除附件失败。

		ImageTooLarge = 3086, // 图片超过4096x4096，可能无法上传，建议缩小后上传。

		ReportFileUsed = 3087, // 报告文件被打开（可能是正在打开），无法成功重建。

		FiledProjectFailed = 3088, //工程归档失败

		/// <summary>
		/// Cancellation by the user is reported through this list too, so callers testing for
		/// failure may need to treat it separately.
		/// </summary>
		UserCancelled = 3089,  //用户主动取消操作


		/// <summary>
		/// This group starts at 3100, leaving 3090 to 3099 free; new general errors should not
		/// spill into it.
		/// </summary>
		NotLogin = 3100, //尚未登录
		AlreadyOpen = 3101, //已经打开
		NotOpen = 3102,  //还没有打开

		/// <summary>
		/// Other names of the codes above, as the callers spell them; each has the value of the
		/// code that means the same.
		/// </summary>
		NoError = None,
		NO_ERROR = None,
		ERROR_0_NOERROR = None,
		E_NONE = None,
		NONE = None,
		Success = None,
		SUCCESS = None,
		SUCCEED = None,
		SUCCEEDED = None,
		CommonSuccess = None,
		kSuccess = None,
		OK = None,
		Ok = None,
		OK_CODE = None,
		AllRight = None,

		FAIL = UnknownError,
		Failed_Generic = UnknownError,
		OPERATION_NORMAL = UnknownError, //exception while starting the test
		TEST_RUNNER_DATA_MODEL_CONTROLLER_CANCLE_FAILED = UnknownError,
		OPERATION_UPDATE = DatabaseError, //test setting not written to the database
		MSG_STATUS_FILE_ID_NOT_EXISTED = NotExist,
		SESSION_TEST_ALREADYOPEN = AlreadyOpen,
		SESSION_TEST_NOTOPEN = NotOpen,
		DRIVER_LICENSE_EXCEED = RunningTestCountToMax, //no further acquisition task can be created
		ReachMaxDBContext = RunningTestCountToMax,
		OPERATION_GETITEM = GetDataFileFailed,
		RESULT_NO_MESSAGE = GetDataFileFailed,
		FileDownloadException = GetDataFileFailed,
		FileTimeout = GetDataFileFailed,
		TEST_READRECORD_FILE = OpenDataFileFailed,
		FAILED_READ_DATA = OpenDataFileFailed,
		CAN_NOT_OPEN_FILE = OpenDataFileFailed,
		CannotReadWaveFile = OpenDataFileFailed,
		TestRunVirtualDataFileInvalid = OpenDataFileFailed,
		FILE_NOT_FOUND = SpecifiedFileNotExists,
		CannotFindWaveFile = SpecifiedFileNotExists,
		CanNotFindResumeDataFile = SpecifiedFileNotExists,
		TestRunVirtualDataFileNotFound = SpecifiedFileNotExists,
		ERROR_INVALID_FILE_PATH = SpecifiedFileNotExists,
		TestRunVirtualDataFileEmpty = RawDataMissed,
		ERROR_FILE_DISK_OPTION = WriteDataFileFailed,
		ERROR_FILE_EXISTS = AnnexNameAlreadyExists,
		FileServiceError = UploadFileFailed,
		E_INVALID_FILE_PATH = ReportTemplateLoss,
		E_SAVE_REPORT_FAILED = CreateReportFailed,
		EXPORT_DATA_FILE_FAILED = ExportBinaryFileFailed,
		FILE_EXPORT_ERR = ExportBinaryFileFailed,
		errId_BinaryExportFail = ExportBinaryFileFailed,
		FailedToStartDAQTest = FailedToLaunch,
		OPERATION_ADDTEST = FailedToLaunch,
		WAVEMONITOR_START_ERROR = FailedToLaunch,
		ERROR_NETWORK_FAILED = CannotConnectDevice,
		UNABLE_TO_GET_DATA = DataNotReady,
		USR_WAVE_EXCEED_RECORD_LENGTH = DataNotReady, //read position beyond the recorded length
		GROUP_CHANNEL_EMPTY = NotAssignedChannelOrTerminalInMonitorGroup,
		errId_EmptyGroupChannel = NotAssignedChannelOrTerminalInMonitorGroup,
		MULTIINTERVAL_NO_VALID_CHANNEL = NotAssignedChannelOrTerminalInMonitorGroup,
		Measure_Start_NoValidChannelFoundInGroup = NotAssignedChannelOrTerminalInMonitorGroup,
		CONFIGURATION_INPUT_NOT_CHECKED = NotAssignedChannelOrTerminalInMonitorGroup,
		HasPredictTimeRangeConfig = NoValidPredictChannel, //prediction time set, but no prediction item ticked
		NoPredictTimeRangeConfig = NotValidPredictTimeLen, //prediction ticked, but no prediction time set
		/// <summary>
		/// Shown as a warning asking to reset the password of the user named by the argument,
		/// the same text as WarningCode.ResetUserPwd.
		/// </summary>
		TestServer_User_Reset_Password_Warning = 2008,

		/// <summary>
		/// Codes the callers use that mean nothing above; they fill the free 3090 to 3099 range.
		/// </summary>
		TestCompleted = 3090, //the test has already completed
		NO_ENOUGH_MEMORY = 3091, //not enough memory
		ERROR_PARE_COMPENSATION_TIMEOUT = 3092, //compensation timed out
		WaitVacuumFinish_Timeout = 3093, //waiting for the vacuum to finish timed out; keep waiting?
		errId_TestStartTimeout = 3094, //the test start timed out; keep waiting?
		TestRunVirtualDataTimeRangeInconsistent = 3095, //time ranges of the virtual data do not agree
		TEST_RUNNER_STOPPED_BY_COMPLETE_CONDITION = 3096, //stop condition met, the test has stopped
		TestComplete_StopConditionHit = TEST_RUNNER_STOPPED_BY_COMPLETE_CONDITION,
		GENERAL_ERROR_CANNOT_DO_IN_CURRENT_STATE = 3097, //the operation cannot be done in the current state
		E_API_UNEXEC = GENERAL_ERROR_CANNOT_DO_IN_CURRENT_STATE,
		HISPEED_DATAMISSED = 3098, //high-speed data lost
		ERROR_FILE_OCCUPY_OR_LOCKED = 3099, //file in use or locked

	}
}
