namespace MelviRix.Message
{
    /// <summary>
    /// Notices use the 1001 range so they never overlap warnings (2001) or errors (3001).
    /// </summary>
    public enum MessageCode
    {
		Exit = 1001, //关闭数据图表服务端
		Logout = 1002, //退出管理端或客户端
		StopTest = 1003, //停止试验
		CancelTest = 1004, //取消试验
        ReadyToStopTest = 1005, //准备停止试验闪烁显示

		TrialVersion = 1006, //未授权的试用版
		ExceedToStopTest = 1007, //超出最大通道数后需要停止试验

		/// <summary>
		/// After this notice the Celsius conversion unit may have changed, so channel windows must
		/// be refreshed.
		/// </summary>
		GotDeviceInfo = 1008, //从设备取得最新信息，摄氏转换单位会有变化，需要更新通道窗口等!
		LoadData = 1009, //加载数据

        SendSettingOk = 1010,
        RecvSettingOk = 1011,

        RecvHarmonicData = 1012, //收到谐波网侧实测数据

        CannotClosePanel = 1013, //不能关闭面板
        LoginToMuch = 1014, //Job Server连接数已达最大
        RunTestToMuch = 1015, //试验运行数已达最大，失去执行能力

        CheckToStartTest = 1016, //检查确认是否需要开始测试

		ExportDBOK = 1017,

		ImportDBOK = 1018,

		InputLicenseOK = 1019,

		PauseTest = 1020,

		/// <summary>
		/// This differs from ErrorCode.TrialOverdue because it limits project files rather than
		/// reporting a failure.
		/// </summary>
		TrialAuthExpired = 1021, //试用版已过期（对“工程文件”进行限制）

		TrialAuthExist = 1022, //已经下载的试用版

		AuthExist = 1023, //授权已经存在

		ImportAuthOk = 1024, //导入授权

		ChangeAuthOk = 1025, //更换授权
    }
}
