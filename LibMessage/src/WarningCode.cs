namespace MelviRix.Message
{
    /// <summary>
    /// Most entries ask the user to confirm an action; the 2001 range keeps them apart from
    /// messages and errors.
    /// </summary>
    public enum WarningCode
    {
		DeleteDevice = 2001, //确认删除试验设备
		DeleteBench = 2002, //确认删除试验台
		DeleteFolder = 2003, //确认删除文件夹
		DeleteProject = 2004, //确认删除工程
		DeleteUser = 2005, //确认删除用户
		DeleteRole = 2006, //确认删除角色
		DeleteTest = 2007, //确认删除试验
		ResetUserPwd = 2008, //确认重置用户密码
		DeleteCondition = 2009, //确认删除条件
		BackupImmediately = 2010, //需要立即备份
		DeleteCalcItem = 2011, //确认删除计算项目（有相关条件约束）
		TableDataNotComplete = 2012, // 表数据信息不完整，无法写入数据库。
		/// <summary>
		/// A normal start is unaffected; the user is only asked here whether to force a start
		/// despite the mismatch.
		/// </summary>
		ConfigNotSame = 2013,//配置不太一致，正常启动没问题的，强制启动可能会异常。确认要强制启动目标程序吗？
		NeedToStopTest = 2014, //有试验正在运行，请先停止它们。

		CannotDealAllData = 2015, //瞬时记录测量时间超限数，无法批量计算所有数据，请在保证字符串表在合适的前提下，再试“计算全部数据”",

		DeleteNode = 2016, //确认删除文件夹中下级目录或文件

		CommErrorToContinue = 2017, //有设备（数据采集卡）通信失败，可能会丢失重要数据，确认要继续试验吗？

		SerialNoNotValid = 2018, //设备序列号不合法。将影响授权估算，确认是否继续？
    }
}
