/*
 * Wraps a WCF channel to the test service so that each remote operation has one method here, and
 * each method hands back the service's ErrorCode. Every operation shares two pieces of client
 * state. The first is the session GUID, which Login fills on success and Logout clears. The second
 * is LastErrorCode, which most methods overwrite with the code the service just returned. Nearly
 * every call forwards the stored GUID as its first argument, so a client built without one sends
 * an empty session until Login succeeds. Nothing here retries or catches exceptions: a transport
 * exception from Channel reaches the caller and leaves LastErrorCode at its earlier value.
 */
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.LibMailSender;
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Derives from ClientBase, so the channel's lifetime follows WCF's CommunicationObject states.
    /// Listing IDisposable again maps the interface to the public Dispose below, so a using block
    /// runs that method and not ClientBase's own. Channel is created by ClientBase and used by
    /// every wrapper.
    /// </summary>
    public class TestServiceClient : ClientBase<ITestService>, IDisposable
    {
        /// <summary>
        /// Takes the endpoint that the client configuration supplies for ITestService. sessionID
        /// keeps its default Guid.Empty, and LastErrorCode keeps the enum's default value because
        /// nothing here assigns it.
        /// </summary>
        public TestServiceClient()
        {
        }

        /// <summary>
        /// Looks up the endpoint configuration named TestService but replaces its address with uri.
        /// Starting from Guid.Empty means every session-bound call sends an empty session until
        /// Login succeeds.
        /// </summary>
        public TestServiceClient(string uri)
            : base("TestService", uri)
        {
            sessionID = Guid.Empty;
            LastErrorCode = ErrorCode.NoError;
        }

        /// <summary>
        /// 有参构造函数
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="sessionID"></param>
        public TestServiceClient(string uri, Guid sessionID)
            : base("TestService", uri)
        {
            // Adopts a session ID obtained elsewhere, so this instance can make session-bound
            // calls without its own Login. The ID is sent exactly as given; nothing on this side
            // checks that the service still knows it.
            this.sessionID = sessionID;
            LastErrorCode = ErrorCode.NoError;
        }

        /// <summary>
        /// 最后一次操作返回的错误代码
        /// </summary>
        public ErrorCode LastErrorCode { get; private set; }

        /// <summary>
        /// 会话ID， GUID类型，保证唯一，若未登录或会话终止则为空
        /// </summary>
        private Guid sessionID;
        /// <summary>
        /// Read-only to callers. After construction, only Login (on success) and Logout change the
        /// backing field, so outside code cannot attach a different session to an existing client.
        /// </summary>
        public Guid SessionID
        {
            get
            {
                return sessionID;
            }
        }

        #region Login、Logout、KeepAlive

        /// <summary>
        /// 收到的会话ID若为空GUID，代表验证失败
        /// </summary>
        /// <param name="version"></param>
        /// <param name="loginTime"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="serverVersion"></param>
        /// <param name="serverDiffTime"></param>
        /// <returns></returns>
        public ErrorCode Login(Version version, DateTime loginTime, string userName, byte[] password,
            out Version serverVersion, out TimeSpan serverDiffTime)
        {
            // The service fills returnSessionID through an out parameter. Its value is copied into
            // sessionID only when the code is NoError; on any other code it is discarded. A failed
            // attempt therefore leaves an earlier session in place: an instance built with an
            // existing ID still holds that ID after a rejected password.
            Guid returnSessionID;
            LastErrorCode = Channel.Login(version, loginTime, userName, password, out returnSessionID, out serverVersion, out serverDiffTime);

            if (LastErrorCode == ErrorCode.NoError)
            {
                //登录成功后设置SessionID标识
                sessionID = returnSessionID;
            }

            return LastErrorCode;
        }

        /// <summary>
        /// 退出
        /// </summary>
        /// <returns></returns>
        public ErrorCode Logout()
        {
            // The current ID is sent first and then cleared, whatever code comes back, so even a
            // failed logout leaves this instance without a session and later calls send
            // Guid.Empty. If the channel call throws, the clearing line is never reached and the
            // old ID survives.
            LastErrorCode = Channel.Logout(sessionID);
            sessionID = Guid.Empty;

            return LastErrorCode;
        }

        /// <summary>
        /// 保持与服务器会话连接
        /// </summary>
        public void KeepAlive()
        {
            // No result is read from this call, so LastErrorCode keeps whatever the previous call
            // set. A caller cannot learn from this method whether the session is still alive, and
            // a broken channel shows up only as an exception.
            Channel.KeepAlive(sessionID);
        }
        #endregion Login、Logout、KeepAlive

        /// <summary>
        /// 获取服务器信息（版本号、许可证等）
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ErrorCode GetServerInfo(out ServerInfo info)
        {
            // This is the shape most wrappers below share: the service result is stored in
            // LastErrorCode first and then returned. The return value and LastErrorCode agree
            // until the next call on this instance. Out values arrive straight from the service
            // and are not checked for null here.
            LastErrorCode = Channel.GetServerInfo(sessionID, out info);
            return LastErrorCode;
        }

        /// <summary>
        /// 获取服务器实时状态。
        /// </summary>
        /// <returns></returns>
        public ErrorCode GetServerStatus(out ServerStatus status)
        {
            // status is filled from one service call. Polling it means repeated round trips, and
            // each one overwrites LastErrorCode.
            LastErrorCode = Channel.GetServerStatus(sessionID, out status);
            return LastErrorCode;
        }

        /// <summary>
        /// 服务端更新数据库上下文对象
        /// </summary>
        /// <returns></returns>
        public void RefreshDBContext()
        {
            // Like KeepAlive, this sends only the session ID and leaves LastErrorCode untouched,
            // so its success cannot be told from the client state.
            Channel.RefreshDBContext(sessionID);
        }

        /// <summary>
        /// 导出指定试验项目树
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="dbFilePathInServer">提供server端导出文件路径，server端使用。</param>
        /// <returns></returns>
        public ErrorCode ExportProject(long projectId, string dbFilePathInServer)
        {
            // Only the path string travels; this client never creates, opens or reads the file.
            LastErrorCode = Channel.ExportProject(sessionID, projectId, dbFilePathInServer);
            return LastErrorCode;
        }

        /// <summary>
        /// 导入项目前，检查导入的设备设置是否跟当前设备冲突。
        /// </summary>
        /// <param name="dbFilePathInServer">导入文件路径（server端）。</param>
        /// <param name="nameConflictDevices">更新可能导致名称冲突的设备列表。</param>
        /// <param name="configDifferentDevices">更新可能导致配置差异的设备列表</param>
        /// <param name="newDevices">新创建的设备（不会有差异），此处设计的目的在于，后续的导入操作可不用获取这些设备。</param>
        /// <returns></returns>
        public ErrorCode CheckImportDeviceSettings(string dbFilePathInServer, out List<string> nameConflictDevices, out List<Tuple<string, string>> configDifferentDevices, out List<string> newDevices)
        {
            // One round trip fills all three lists. configDifferentDevices pairs two strings per
            // entry, and this wrapper passes every list on without inspecting or merging them.
            LastErrorCode = Channel.CheckImportDeviceSettings(sessionID, dbFilePathInServer, out nameConflictDevices, out configDifferentDevices, out newDevices);
            return LastErrorCode;
        }

        /// <summary>
        /// 导入前检查是否已经存在项目树
        /// </summary>
        /// <param name="dbFilePathInServer">文件路径（server端）</param>
        /// <param name="parentID">准备导入到指定目录下</param>
        /// <param name="isExist">项目树是否已经存在</param>
        /// <param name="existProjectNodePath">存在的项目树父文件名</param>
        /// <returns></returns>
        public ErrorCode CheckImportProject(string dbFilePathInServer, long parentID, out bool isExist, out string existProjectNodePath, out string ownerName)
        {
            // isExist, existProjectNodePath and ownerName all come from the same call, so they
            // describe one consistent view of the server at that moment. parentID is forwarded
            // unchanged.
            LastErrorCode = Channel.CheckImportProject(sessionID, dbFilePathInServer, parentID, out isExist, out existProjectNodePath, out ownerName);
            return LastErrorCode;
        }

        /// <summary>
        /// 导入项目。
        /// </summary>
        /// <param name="dbFilePathInServer">导入文件路径（server端）。</param>
        /// <param name="parentID">导入到指定的文件夹</param>
        /// <param name="updateDevices">是否同步设备设置（默认存在则更新，不存在则新建）。</param>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public ErrorCode ImportProject(string dbFilePathInServer, long parentID, bool updateDevices, out long projectId, out long originalParentId)
        {
            // updateDevices and parentID are forwarded as given. projectId and originalParentId
            // both come back from the service, so a caller can compare originalParentId with the
            // parentID it sent.
            LastErrorCode = Channel.ImportProject(sessionID, dbFilePathInServer, parentID, updateDevices, out projectId, out originalParentId);
            return LastErrorCode;
        }

        /// <summary>
        /// 导出权限及角色到指定的数据库文件中。
        /// </summary>
        /// <param name="dbFilePathInServer">中间数据库文件（Server端路径）</param>
        /// <returns></returns>
        public ErrorCode ExportPermits(string dbFilePathInServer)
        {
            // Sends only the session ID and the server path; the written file is not returned to
            // the client.
            LastErrorCode = Channel.ExportPermits(sessionID, dbFilePathInServer);
            return LastErrorCode;
        }

        /// <summary>
        /// 从指定的数据库文件（中间库文件）中导入权限及角色，并覆盖原有设置。
        /// </summary>
        /// <param name="dbFilePathInServer">中间数据库文件（Server端路径）</param>
        /// <returns></returns>
        public ErrorCode ImportPermits(string dbFilePathInServer)
        {
            // No confirmation or local copy is made on this side before the request goes out, so
            // calling this method is all it takes to start the overwrite on the service.
            LastErrorCode = Channel.ImportPermits(sessionID, dbFilePathInServer);
            return LastErrorCode;
        }

        #region Node
        /// <summary>
        /// Callers that omit lcid send 2052. The same default appears on GetDirectoryList,
        /// GetDirectory and GetRoleList, so changing it in one place alone would make these methods
        /// disagree.
        /// </summary>
        public ErrorCode GetNode(long id, out Node node, long lcid = 2052L)
        {
            LastErrorCode = Channel.GetNode(sessionID, id, out node, lcid);
            return LastErrorCode;
        }

        public ErrorCode GetSubNodes(long parentID, out List<Node> nodes)
        {
            // parentID is forwarded as given. The returned list holds only what the service sends
            // for that parent.
            LastErrorCode = Channel.GetSubNodes(sessionID, parentID, out nodes);
            return LastErrorCode;
        }

        public ErrorCode UpdateNode(Node node)
        {
            // The whole Node object is serialized and sent. Unlike UpdateTest, there is no size
            // check before sending.
            LastErrorCode = Channel.UpdateNode(sessionID, node);
            return LastErrorCode;
        }
        #endregion Node

        #region 系统服务

        public ErrorCode GetSessionInfo(out List<string> sessionInfoList)
        {
            // The entries are strings formatted by the service; this client does not parse them.
            LastErrorCode = Channel.GetSessionInfo(sessionID, out sessionInfoList);
            return LastErrorCode;
        }

        public ErrorCode GetPredictAlgorithmList(out List<string> algorithmList)
        {
            LastErrorCode = Channel.GetPredictAlgorithmList(sessionID, out algorithmList);
            return LastErrorCode;
        }

        public ErrorCode GetServerConfig(out string config)
        {
            // The configuration travels as one string in both directions, and UpdateServerConfig
            // sends a complete string back. Nothing on this side merges the two or validates the
            // text.
            LastErrorCode = Channel.GetServerConfig(sessionID, out config);
            return LastErrorCode;
        }

        public ErrorCode UpdateServerConfig(string config)
        {
            LastErrorCode = Channel.UpdateServerConfig(sessionID, config);
            return LastErrorCode;
        }

        public ErrorCode GetSystemSetting(out SystemSetting setting)
        {
            // SystemSetting and BackupSetting each come with a Get and Set pair. The Set methods
            // send the whole object the caller passes.
            LastErrorCode = Channel.GetSystemSetting(sessionID, out setting);
            return LastErrorCode;
        }

        public ErrorCode SetSystemSetting(SystemSetting setting)
        {
            LastErrorCode = Channel.SetSystemSetting(sessionID, setting);
            return LastErrorCode;
        }

        public ErrorCode GetBackupSetting(out BackupSetting setting)
        {
            LastErrorCode = Channel.GetBackupSetting(sessionID, out setting);
            return LastErrorCode;
        }

        public ErrorCode SetBackupSetting(BackupSetting setting)
        {
            LastErrorCode = Channel.SetBackupSetting(sessionID, setting);
            return LastErrorCode;
        }

        public ErrorCode CheckDirExistance(string path)
        {
            // Sends no session ID. Together with Login and GetSupportedModbusDevList, it is one of
            // the calls in this class that do not depend on the stored session.
            LastErrorCode = Channel.CheckDirExistance(path);
            return LastErrorCode;
        }
        #endregion 系统服务

        #region 触发条件设定
        public void GetConditionList(out ObservableCollection<ConditionSetting> conditions)
        {
            // The service result is dropped and LastErrorCode is not assigned, so afterwards
            // LastErrorCode still reports the call before this one. GetDeviceList and the other
            // void list methods set NoError instead.
            Channel.GetConditionList(sessionID, out conditions);
        }

        public ErrorCode AddCondition(ConditionSetting condition, out long addedID)
        {
            // addedID is the ID the service assigns. The ConditionSetting passed in is not updated
            // with it by this wrapper.
            LastErrorCode = Channel.AddCondition(sessionID, condition, out addedID);
            return LastErrorCode;
        }

        public ErrorCode UpdateCondition(ConditionSetting condition)
        {
            LastErrorCode = Channel.UpdateCondition(sessionID, condition);
            return LastErrorCode;
        }

        public ErrorCode DeleteCondition(long conditionID)
        {
            LastErrorCode = Channel.DeleteCondition(sessionID, conditionID);
            return LastErrorCode;
        }

        public ErrorCode GetCondition(long conditionID, out ConditionSetting condition)
        {
            LastErrorCode = Channel.GetCondition(sessionID, conditionID, out condition);
            return LastErrorCode;
        }
        #endregion 触发条件设定

        #region 设备设定

        public ErrorCode GetSupportedModbusDevList(out ObservableCollection<ModbusDeviceInfo> devices)
        {
            // No session ID is sent, so nothing on this side requires a login before the supported
            // Modbus device list is requested.
            LastErrorCode = Channel.GetSupportedModbusDevList(out devices);
            return LastErrorCode;
        }

        public void GetDeviceList(out ObservableCollection<DeviceSetting> devices)
        {
            // The channel call returns nothing readable here, and LastErrorCode is then set to
            // NoError unconditionally. If the call throws, that assignment is skipped and the
            // earlier code remains. GetSimpleDeviceList, GetBenchList and GetDirectoryList follow
            // the same pattern.
            Channel.GetDeviceList(sessionID, out devices);
            LastErrorCode = ErrorCode.NoError;
        }

        public void GetSimpleDeviceList(out ObservableCollection<DeviceSetting> devices)
        {
            Channel.GetSimpleDeviceList(sessionID, out devices);
            LastErrorCode = ErrorCode.NoError;
        }

        public ErrorCode AddDevice(DeviceSetting device, out long addedID)
        {
            LastErrorCode = Channel.AddDevice(sessionID, device, out addedID);
            return LastErrorCode;
        }

        public ErrorCode UpdateDevice(DeviceSetting device)
        {
            LastErrorCode = Channel.UpdateDevice(sessionID, device);
            return LastErrorCode;
        }

        public ErrorCode UpdateDeviceInfo(DeviceSetting device)
        {
            // Takes the same DeviceSetting type as UpdateDevice but goes to a separate service
            // operation. Which fields each one applies is decided by the service.
            LastErrorCode = Channel.UpdateDeviceInfo(sessionID, device);
            return LastErrorCode;
        }

        public ErrorCode DeleteDevice(long deviceID)
        {
            LastErrorCode = Channel.DeleteDevice(sessionID, deviceID);
            return LastErrorCode;
        }

        public ErrorCode GetDevice(long deviceID, out DeviceSetting device)
        {
            LastErrorCode = Channel.GetDevice(sessionID, deviceID, out device);
            return LastErrorCode;
        }

        public ErrorCode CanSearchDevice(string devTypeName, out bool canSearch)
        {
            // canSearch arrives through an out parameter in the same round trip as the returned
            // code.
            LastErrorCode = Channel.CanSearchDevice(sessionID, devTypeName, out canSearch);
            return LastErrorCode;
        }

        public ErrorCode SearchDevices(string devTypeName)
        {
            // Only the start request is sent, with devTypeName as the key. GetSearchedDevices
            // takes the same type name string to read results, and this call returns no devices
            // itself.
            LastErrorCode = Channel.SearchDevices(sessionID, devTypeName);
            return LastErrorCode;
        }

        public ErrorCode GetSearchedDevices(string devTypeName, out List<DeviceBasicInfo> devices)
        {
            LastErrorCode = Channel.GetSearchedDevices(sessionID, devTypeName, out devices);
            return LastErrorCode;
        }

        public ErrorCode StartTestDevice(TestSetting mockSetting, out long testID)
        {
            // The out testID is the value that StopTestDevice takes to end this device test.
            LastErrorCode = Channel.StartTestDevice(sessionID, mockSetting, out testID);
            return LastErrorCode;
        }

        public ErrorCode StopTestDevice(long testID)
        {
            LastErrorCode = Channel.StopTestDevice(sessionID, testID);
            return LastErrorCode;
        }
        #endregion 设备设定

        #region  设备引用

        public ErrorCode GetDeviceRefNumList(out Dictionary<long, int> refNumList)
        {
            // Keys are long IDs and values are int counts, as typed. An ID with no entry is simply
            // absent; no zero counts are filled in here.
            LastErrorCode = Channel.GetDeviceRefNumList(sessionID, out refNumList);
            return LastErrorCode;
        }

        public ErrorCode GetChannelRefNumList(long deviceID, out Dictionary<long, int> refNumList)
        {
            // Same shape as GetDeviceRefNumList, narrowed to the deviceID passed in.
            LastErrorCode = Channel.GetChannelRefNumList(sessionID, deviceID, out refNumList);
            return LastErrorCode;
        }
        #endregion 设备引用

        #region 测试台
        public void GetBenchList(out ObservableCollection<BenchSetting> benchs)
        {
            Channel.GetBenchList(sessionID, out benchs);
            LastErrorCode = ErrorCode.NoError;
        }

        public ErrorCode AddBench(BenchSetting bench, out long addedID)
        {
            LastErrorCode = Channel.AddBench(sessionID, bench, out addedID);
            return LastErrorCode;
        }

        public ErrorCode UpdateBench(BenchSetting bench)
        {
            LastErrorCode = Channel.UpdateBench(sessionID, bench);
            return LastErrorCode;
        }

        public ErrorCode DeleteBench(long benchID)
        {
            LastErrorCode = Channel.DeleteBench(sessionID, benchID);
            return LastErrorCode;
        }

        public ErrorCode GetBench(long benchID, out BenchSetting bench)
        {
            LastErrorCode = Channel.GetBench(sessionID, benchID, out bench);
            return LastErrorCode;
        }

        public ErrorCode GetTerminalRefNumList(long benchID, out Dictionary<long, int> refNumList)
        {
            // Same dictionary shape as the device reference counts, keyed per bench through
            // benchID.
            LastErrorCode = Channel.GetTerminalRefNumList(sessionID, benchID, out refNumList);
            return LastErrorCode;
        }
        #endregion 测试台

        #region 试验树目录子服务

        public void GetDirectoryList(long parentID, out List<TestDirectory> dirs, long lcid = 2052L)
        {
            // lcid is forwarded with the same 2052 default as GetNode. After the call,
            // LastErrorCode is forced to NoError as in GetDeviceList.
            Channel.GetDirectoryList(sessionID, parentID, out dirs, lcid);
            LastErrorCode = ErrorCode.NoError;
        }

        public ErrorCode AddDirectory(TestDirectory dir, out long addedID)
        {
            LastErrorCode = Channel.AddDirectory(sessionID, dir, out addedID);
            return LastErrorCode;
        }

        public ErrorCode UpdateDirectory(TestDirectory dir)
        {
            LastErrorCode = Channel.UpdateDirectory(sessionID, dir);
            return LastErrorCode;
        }

        public ErrorCode DeleteDirectory(long dirID)
        {
            LastErrorCode = Channel.DeleteDirectory(sessionID, dirID);
            return LastErrorCode;
        }

        public ErrorCode GetDirectory(long dirID, out TestDirectory dir, long lcid = 2052L)
        {
            // Takes the same lcid default as GetDirectoryList, so one directory read alone and one
            // read as part of a list are requested with matching language arguments.
            LastErrorCode = Channel.GetDirectory(sessionID, dirID, out dir, lcid);
            return LastErrorCode;
        }

        public ErrorCode GetDirectoryByNodeID(long nodeID, out TestDirectory dir)
        {
            // Looks up by node ID rather than directory ID. Both are long values, so passing the
            // wrong kind compiles without complaint.
            LastErrorCode = Channel.GetDirectoryByNodeID(sessionID, nodeID, out dir);
            return LastErrorCode;
        }

        public ErrorCode GetItemByRefID(long refId, out TestSetting setting)
        {
            // refId is forwarded unchanged, and the result comes back as a TestSetting.
            LastErrorCode = Channel.GetItemByRefID(sessionID, refId, out setting);
            return LastErrorCode;
        }

        #endregion 试验树目录子服务

        #region 项目服务

        public ErrorCode DeleteProject(long projectID)
        {
            LastErrorCode = Channel.DeleteProject(sessionID, projectID);
            return LastErrorCode;
        }

        public ErrorCode GetProject(long projectID, out TestSetting project)
        {
            LastErrorCode = Channel.GetProject(sessionID, projectID, out project);
            return LastErrorCode;
        }

        public ErrorCode GetProjectByTestSubFolder(long projectID, out TestSetting project)
        {
            // The argument is named projectID but goes to the sub-folder lookup. It is forwarded
            // exactly as passed.
            LastErrorCode = Channel.GetProjectByTestSubFolder(sessionID, projectID, out project);
            return LastErrorCode;
        }

        public ErrorCode GetProjectByTestParentID(long testParentNodeID, out TestSetting project)
        {
            LastErrorCode = Channel.GetProjectByTestParentID(sessionID, testParentNodeID, out project);
            return LastErrorCode;
        }

        public ErrorCode UpdateProject(TestSetting project)
        {
            // Sends the whole TestSetting without the size check that UpdateTest runs first.
            LastErrorCode = Channel.UpdateProject(sessionID, project);
            return LastErrorCode;
        }
        #endregion 项目服务

        #region 提示消息子服务

        public ErrorCode GetInstantMessage(long startNo, long endNo,
                                           out List<InstantMessage> messageList)
        {
            // startNo and endNo are passed by value, unlike GetTestData's ref range, so the caller
            // does not learn here which range the service actually served.
            LastErrorCode = Channel.GetInstantMessage(sessionID, startNo, endNo, out messageList);
            return LastErrorCode;
        }

        public ErrorCode GetInstantMessageByTime(DateTime startTime, out List<InstantMessage> messageList)
        {
            // startTime is the only filter sent; no end time is passed.
            LastErrorCode = Channel.GetInstantMessageByTime(sessionID, startTime, out messageList);
            return LastErrorCode;
        }

        public ErrorCode GetStringRes(out List<StringRes> stringList)
        {
            LastErrorCode = Channel.GetStringRes(sessionID, out stringList);
            return LastErrorCode;
        }


        #endregion 提示消息子服务

        #region Email报警子服务

        public ErrorCode SendTestMailMsg(string emailAddr, EmailServer emailServer, out EmailCode mailCode)
        {
            // The mail outcome comes back in mailCode, separate from the ErrorCode that is stored
            // in LastErrorCode and returned.
            LastErrorCode = Channel.SendTestMailMsg(sessionID, emailAddr, emailServer, out mailCode);
            return LastErrorCode;
        }

        public ErrorCode GetEmailAlertConfig(out EmailServer server, out string sendTo, out MailAlertSetting alarmSetting)
        {
            // Returns the three values that SaveEmailAlertConfig takes, so a caller can read them,
            // change some and send all three back.
            LastErrorCode = Channel.GetEmailAlertConfig(sessionID, out server, out sendTo, out alarmSetting);
            return LastErrorCode;
        }

        public ErrorCode SaveEmailAlertConfig(EmailServer server, string sendTo, MailAlertSetting alarmSetting)
        {
            LastErrorCode = Channel.SaveEmailAlertConfig(sessionID, server, sendTo, alarmSetting);
            return LastErrorCode;
        }
        #endregion Email报警子服务

        #region 附件服务
        public ErrorCode CreateAnnex(AnnexFileInfo item, out long newid)
        {
            // newid is assigned by the service; the AnnexFileInfo passed in is not updated with it
            // here.
            LastErrorCode = Channel.CreateAnnex(sessionID, item, out newid);
            return LastErrorCode;
        }

        public ErrorCode UpdateAnnex(AnnexFileInfo item)
        {
            LastErrorCode = Channel.UpdateAnnex(sessionID, item);
            return LastErrorCode;
        }

        public ErrorCode DeleteAnnex(AnnexFileInfo item)
        {
            LastErrorCode = Channel.DeleteAnnex(sessionID, item);
            return LastErrorCode;
        }

        public ErrorCode UpdateAnnexs(AnnexTypes type, ref ObservableCollection<AnnexFileInfo> list)
        {
            // list is passed by ref, so after the call the caller's variable may point to a
            // different collection deserialized from the service reply. Other references to the
            // old collection will not see what the service sent back.
            LastErrorCode = Channel.UpdateAnnexs(sessionID, type, ref list);
            return LastErrorCode;
        }

        public ErrorCode GetAnnex(AnnexTypes type, long id, out AnnexFileInfo item, bool isContent = false)
        {
            // Forwards to GetAnnexInfo on the channel, so the service operation name differs from
            // this wrapper's. Callers that omit isContent send false.
            LastErrorCode = Channel.GetAnnexInfo(sessionID, type, id, out item, isContent);
            return LastErrorCode;
        }

        public ErrorCode GetAnnexs(AnnexTypes type, out ObservableCollection<AnnexFileInfo> list, bool isContent = false)
        {
            // isContent has the same false default as GetAnnex and is forwarded unchanged.
            LastErrorCode = Channel.GetAnnexs(sessionID, type, out list, isContent);
            return LastErrorCode;
        }

        #endregion 附件服务

        #region 用户、角色和权限服务

        #region 用户相关接口
        public ErrorCode AddUser(User user, out long addedUserId)
        {
            // addedUserId comes from the service; the User object passed in keeps whatever ID it
            // had.
            LastErrorCode = Channel.AddUser(sessionID, user, out addedUserId);
            return LastErrorCode;
        }

        public ErrorCode UpdateUser(User user)
        {
            LastErrorCode = Channel.UpdateUser(sessionID, user);
            return LastErrorCode;
        }

        public ErrorCode ChangePassword(User user)
        {
            // Sends the whole User object. Which of its fields carry the password is decided by
            // the service.
            LastErrorCode = Channel.ChangePassword(sessionID, user);
            return LastErrorCode;
        }

        public ErrorCode DeleteUser(long userId)
        {
            LastErrorCode = Channel.DeleteUser(sessionID, userId);
            return LastErrorCode;
        }

        public ErrorCode GetUserList(out ObservableCollection<User> users)
        {
            LastErrorCode = Channel.GetUserList(sessionID, out users);
            return LastErrorCode;
        }

        public ErrorCode GetUserPermission(string userName, out ObservableCollection<Permit> permissions)
        {
            LastErrorCode = Channel.GetUserPermission(sessionID, userName, out permissions);
            return LastErrorCode;
        }
        #endregion 用户相关接口

        #region 角色服务
        public ErrorCode AddRole(Role role, out long addedRoleId)
        {
            LastErrorCode = Channel.AddRole(sessionID, role, out addedRoleId);
            return LastErrorCode;
        }

        public ErrorCode UpdateRole(Role role)
        {
            LastErrorCode = Channel.UpdateRole(sessionID, role);
            return LastErrorCode;
        }

        public ErrorCode DeleteRole(long roleId)
        {
            LastErrorCode = Channel.DeleteRole(sessionID, roleId);
            return LastErrorCode;
        }

        public ErrorCode GetRoleList(out ObservableCollection<Role> roles, long lcid = 2052L)
        {
            // The default lcid of 2052 matches the node and directory reads.
            LastErrorCode = Channel.GetRoleList(sessionID, out roles, lcid);
            return LastErrorCode;
        }

        public ErrorCode GetRolePermission(string roleName, out ObservableCollection<Permit> permissions)
        {
            LastErrorCode = Channel.GetRolePermission(sessionID, roleName, out permissions);
            return LastErrorCode;
        }
        #endregion 角色服务

        #region 权限服务

        public ErrorCode AddSysPermit(Permit permit)
        {
            LastErrorCode = Channel.AddSysPermit(sessionID, permit);
            return LastErrorCode;
        }

        public ErrorCode GetPermissionList(out ObservableCollection<Permit> permissions)
        {
            LastErrorCode = Channel.GetPermissionList(sessionID, out permissions);
            return LastErrorCode;
        }

        public ErrorCode CheckUserPermit(string userName, byte[] password, PermissionType permit)
        {
            // The user name and password bytes are forwarded unchanged, as in Login, alongside the
            // current session ID.
            LastErrorCode = Channel.CheckUserPermit(sessionID, userName, password, permit);
            return LastErrorCode;
        }
        #endregion 权限服务

        #endregion 用户、角色和权限服务

        #region 试验服务

        public ErrorCode GetProjectList(long parentID, out List<TestNode> settingList)
        {
            // GetProjectList and GetTestList both take parentID. GetAllTestList below takes a
            // project node ID instead.
            LastErrorCode = Channel.GetProjectList(sessionID, parentID, out settingList);
            return LastErrorCode;
        }

        public ErrorCode GetTestList(long parentID, out List<TestNode> settingList)
        {
            LastErrorCode = Channel.GetTestList(sessionID, parentID, out settingList);
            return LastErrorCode;
        }

        public ErrorCode GetAllTestList(long projectNodeId, out List<TestNode> settingList)
        {
            LastErrorCode = Channel.GetAllTestList(sessionID, projectNodeId, out settingList);
            return LastErrorCode;
        }

        public ErrorCode GetRunningTestList(out List<TestNode> settingList)
        {
            // Takes no ID argument; the service decides which tests count as running.
            LastErrorCode = Channel.GetRunningTestList(sessionID, out settingList);
            return LastErrorCode;
        }

        public ErrorCode AddTest(TestSetting test, out long testID)
        {
            // testID is assigned by the service. AddTest runs no size check on the outgoing
            // TestSetting.
            LastErrorCode = Channel.AddTest(sessionID, test, out testID);
            return LastErrorCode;
        }

        public ErrorCode UpdateTest(TestSetting test)
        {
            // The size check runs before sending and only logs, so an oversized ExtSetting is
            // still sent. The warning is written even when the update afterwards fails or throws.
            CheckAndWarnTestSettingSize(test);

            LastErrorCode = Channel.UpdateTest(sessionID, test);
            return LastErrorCode;
        }

        public ErrorCode UpdateTestSilently(TestSetting test)
        {
            // Runs the same pre-send check as UpdateTest; only the channel operation differs.
            CheckAndWarnTestSettingSize(test);

            LastErrorCode = Channel.UpdateTestSilently(sessionID, test);
            return LastErrorCode;
        }

        public ErrorCode ChangeTestStatusDirectly(long testID, TestRunStatus testRunStatus)
        {
            // Uses the SessionID property instead of the field. Both give the same value, so the
            // call carries the same session as its neighbors.
            LastErrorCode = Channel.ChangeTestStatusDirectly(SessionID, testID, testRunStatus);
            return LastErrorCode;
        }

        public ErrorCode DeleteTest(long testID)
        {
            LastErrorCode = Channel.DeleteTest(sessionID, testID);
            return LastErrorCode;
        }

        public ErrorCode GetTestNode(long testID, out TestNode setting)
        {
            LastErrorCode = Channel.GetTestNode(sessionID, testID, out setting);
            return LastErrorCode;
        }

        public ErrorCode GetOpenedTestSetting(long testID, out TestSetting testSetting)
        {
            LastErrorCode = Channel.GetOpenedTestSetting(sessionID, testID, out testSetting);
            return LastErrorCode;
        }

        public ErrorCode OpenTest(long testID, long testType, out TestSetting testSetting)
        {
            // testType is forwarded as a plain long, and the opened TestSetting comes back in the
            // same round trip.
            LastErrorCode = Channel.OpenTest(sessionID, testID, testType, out testSetting);
            return LastErrorCode;
        }

        public ErrorCode CloseTest(long testId)
        {
            LastErrorCode = Channel.CloseTest(sessionID, testId);
            return LastErrorCode;
        }


        /// <summary>
        /// 一次性的启动试验
        /// 相比需要分多次（比如启动以前先更新测试设置）的启动步骤的方法，这个方法解决了启动前进行参数修改传入时可能带来的修改无效或效果不全面的问题。
        /// </summary>
        /// <example>
        /// 调用这个函数前一定调用OpenTest()
        /// </example>
        /// <param name="testId"></param>
        /// <returns></returns>
        public ErrorCode StartTest(long testId)
        {
            // Only testId is sent, with no TestSetting, so any settings the test should start with
            // must already be on the service side.
            LastErrorCode = Channel.StartTest(sessionID, testId);
            return LastErrorCode;
        }

        public ErrorCode StopTest(long testId)
        {
            LastErrorCode = Channel.StopTest(sessionID, testId);
            return LastErrorCode;
        }

        public ErrorCode PauseTest(long testId)
        {
            LastErrorCode = Channel.PauseTest(sessionID, testId);
            return LastErrorCode;
        }

        public ErrorCode ResumeTest(long testId)
        {
            LastErrorCode = Channel.ResumeTest(sessionID, testId);
            return LastErrorCode;
        }

        public ErrorCode CancelTest(long testID)
        {
            LastErrorCode = Channel.CancelTest(sessionID, testID);
            return LastErrorCode;
        }

        public ErrorCode ResetTest(TestSetting setting)
        {
            // Sends a whole TestSetting but, unlike UpdateTest, skips the size check, so a large
            // ExtSetting produces no warning here. CancelPartialTest behaves the same way.
            LastErrorCode = Channel.ResetTest(sessionID, setting);
            return LastErrorCode;
        }

        public ErrorCode TriggerTest(long testID, int triggerType, object param)
        {
            // param is typed object, so its runtime type must be one the service contract can
            // serialize. A type the serializer does not know fails while sending, with an
            // exception instead of an ErrorCode.
            LastErrorCode = Channel.TriggerTest(sessionID, testID, triggerType, param);
            return LastErrorCode;
        }

        public ErrorCode CancelPartialTest(TestSetting setting)
        {
            LastErrorCode = Channel.CancelPartialTest(sessionID, setting);
            return LastErrorCode;
        }

        public ErrorCode GetTestAlarmHold(long testID, out bool alarmHold)
        {
            // Reads the hold flag only; AckTestAlarm is the separate call that acknowledges the
            // alarm.
            LastErrorCode = Channel.GetTestAlarmHold(sessionID, testID, out alarmHold);
            return LastErrorCode;
        }

        public ErrorCode AckTestAlarm(long testID)
        {
            LastErrorCode = Channel.AckTestAlarm(sessionID, testID);
            return LastErrorCode;
        }

        /// <summary>
        /// 用于实时监视试验执行情况
        /// </summary>
        /// <param name="testId"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public ErrorCode GetTestStatus(long testId, out TestRunStatus status)
        {
            LastErrorCode = Channel.GetTestStatus(sessionID, testId, out status);
            return LastErrorCode;
        }

        public ErrorCode GetTestDevState(long testID, out List<DeviceCommStatus> statusList)
        {
            LastErrorCode = Channel.GetTestDevState(sessionID, testID, out statusList);
            return LastErrorCode;
        }

        public ErrorCode GetTestData(long testID, ref long startNo, ref long endNo,
                                     out MemDataProvider data)
        {
            // startNo and endNo go out as the requested range and come back with the values the
            // service sets. Reading them after the call gives the range the service reports, which
            // need not be the one requested.
            LastErrorCode = Channel.GetTestData(sessionID, testID, ref startNo, ref endNo, out data);
            return LastErrorCode;
        }

        public ErrorCode GetTestRawData(long testID, ref long startNo, ref long endNo,
                                     out byte[] dataBuf)
        {
            // Same ref range handling as GetTestData, but the data arrives as a raw byte buffer
            // that the caller must interpret.
            LastErrorCode = Channel.GetTestRawData(sessionID, testID, ref startNo, ref endNo, out dataBuf);
            return LastErrorCode;
        }

        public ErrorCode GetTestAllData(long testID, out MemDataProvider data)
        {
            LastErrorCode = Channel.GetTestAllData(sessionID, testID, out data);
            return LastErrorCode;
        }

        public ErrorCode GetTestDataRange(long testID, out long startNo, out long endNo)
        {
            LastErrorCode = Channel.GetTestDataRange(sessionID, testID, out startNo, out endNo);
            return LastErrorCode;
        }

        public ErrorCode GetTestDataWithPredict(long testID, ref long startNo, ref long endNo,
                                     out MemDataProvider data, ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            // predictDataId also round-trips by ref next to the range, so the caller's variable
            // holds the service's value after the call.
            LastErrorCode = Channel.GetTestDataWithPredict(sessionID, testID, ref startNo, ref endNo, out data, ref predictDataId, out predictDatas);
            return LastErrorCode;
        }

        public ErrorCode GetTestRawDataWithPredict(long testID, ref long startNo, ref long endNo,
                                     out byte[] dataBuf, ref long predictDataId, out Dictionary<int, List<double>> predictDatas)
        {
            LastErrorCode = Channel.GetTestRawDataWithPredict(sessionID, testID, ref startNo, ref endNo, out dataBuf, ref predictDataId, out predictDatas);
            return LastErrorCode;
        }

        public ErrorCode GetTestDataRangeWithPredict(long testID, out long startNo, out long endNo
                                                        , out long predictDataId)
        {
            // Unlike the data reads, all range values here are out-only, so nothing the caller
            // holds beforehand is sent.
            LastErrorCode = Channel.GetTestDataRangeWithPredict(sessionID, testID, out startNo, out endNo, out predictDataId);
            return LastErrorCode;
        }

        /// <summary>
        /// 多段采样模式下获取指定段的位号定义、起始值终止值
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="intervalIndex"></param>
        /// <param name="tags"></param>
        /// <param name="originNo"></param>
        /// <param name="originTime"></param>
        /// <param name="interval"></param>
        /// <param name="dataNum"></param>
        /// <returns></returns>
        public ErrorCode ReadTestDataFileInfo(long testID, int intervalIndex, out List<TagInfo> tags,
            out long originNo, out DateTime originTime, out double interval, out int dataNum)
        {
            // intervalIndex picks the segment, and every descriptive value for it comes back
            // through out parameters in one round trip.
            LastErrorCode = Channel.ReadTestDataFileInfo(sessionID, testID, intervalIndex, out tags,
                                                         out originNo, out originTime, out interval, out dataNum);
            return LastErrorCode;
        }

        /// <summary>
        /// 读取多段采样模式下指定段的简单数据（最大最小值 + 计算值）
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="intervalIndex"></param>
        /// <returns></returns>
        public ErrorCode ReadTestFileScanData(long testID, int intervalIndex, ref long startNo, ref long endNo, out byte[] dataBuffer)
        {
            // startNo and endNo round-trip by ref as in GetTestData, and the result is a raw byte
            // buffer.
            LastErrorCode = Channel.ReadTestFileScanData(sessionID, testID, intervalIndex, ref startNo, ref endNo, out dataBuffer);
            return LastErrorCode;
        }

        public ErrorCode GetDualTestData(long testID, ref long startNo, ref long endNo,
                                         out MemDataProvider data)
        {
            // The Dual variants mirror the single-data methods above in parameters and range
            // handling; they differ only in the channel operation they call.
            LastErrorCode = Channel.GetDualTestData(sessionID, testID, ref startNo, ref endNo, out data);
            return LastErrorCode;
        }

        public ErrorCode GetDualTestRawData(long testID, ref long startNo, ref long endNo,
                                         out byte[] dataBuf)
        {
            LastErrorCode = Channel.GetDualTestRawData(sessionID, testID, ref startNo, ref endNo, out dataBuf);
            return LastErrorCode;
        }

        public ErrorCode GetDualTestAllData(long testID, out MemDataProvider data)
        {
            LastErrorCode = Channel.GetDualTestAllData(sessionID, testID, out data);
            return LastErrorCode;
        }

        public ErrorCode GetDualTestDataRange(long testID, out long startNo, out long endNo)
        {
            LastErrorCode = Channel.GetDualTestDataRange(sessionID, testID, out startNo, out endNo);
            return LastErrorCode;
        }

        #region 试验里的打标功能

        public ErrorCode GetTestMark(long testID, ref int startMarkNo, ref int endMarkNo,
                                             out List<DataMark> marks)
        {
            // The mark range uses int numbers, unlike the long data numbers, and round-trips by
            // ref.
            LastErrorCode = Channel.GetTestMark(sessionID, testID, ref startMarkNo, ref endMarkNo, out marks);
            return LastErrorCode;
        }

        public ErrorCode AppendTestMark(long testID, DataMark mark)
        {
            LastErrorCode = Channel.AppendTestMark(sessionID, testID, mark);
            return LastErrorCode;
        }

        public ErrorCode DeleteTestMark(long testID, int monitorGroupNo, long groupMask, long startDataNo, long endDataNo)
        {
            // Deletion is by group and data range rather than by mark object. monitorGroupNo,
            // groupMask and both data numbers are forwarded unchanged.
            LastErrorCode = Channel.DeleteTestMark(sessionID, testID, monitorGroupNo, groupMask, startDataNo, endDataNo);
            return LastErrorCode;
        }

        #endregion 试验里的打标功能

        #region 试验显示设置
        public ErrorCode UpdateTestDisplaySetting(long testID, byte[] displaySetting)
        {
            // The display setting is an opaque byte array; this client neither builds nor parses
            // it.
            LastErrorCode = Channel.UpdateTestDisplaySetting(sessionID, testID, displaySetting);
            return LastErrorCode;
        }

        public ErrorCode GetTestDisplaySetting(long testID, out byte[] displaySetting)
        {
            LastErrorCode = Channel.GetTestDisplaySetting(sessionID, testID, out displaySetting);
            return LastErrorCode;
        }
        #endregion 试验显示设置


        #region 并行显示搜索试验

        public ErrorCode SearchTest(SearchSetting setting, int startNo, int reqNum,
            out List<TestNode> testList, out int totalNum)
        {
            // startNo and reqNum are forwarded without checks. totalNum comes back with the page,
            // so a caller can work out how many pages remain.
            LastErrorCode = Channel.SearchTest(sessionID, setting, startNo, reqNum, out testList, out totalNum);
            return LastErrorCode;
        }

        public ErrorCode SearchProject(SearchSetting setting, int startNo, int reqNum,
            out List<TestNode> projectList, out int totalNum)
        {
            LastErrorCode = Channel.SearchProject(sessionID, setting, startNo, reqNum, out projectList, out totalNum);
            return LastErrorCode;
        }

        #endregion

        public ErrorCode BackupImmediately()
        {
            // Sends only the session ID; the backup runs on the service side.
            LastErrorCode = Channel.BackupImmediately(sessionID);
            return LastErrorCode;
        }

        public ErrorCode WriteTestData(long testID, int tagIndex, double value)
        {
            // tagIndex and value are forwarded unchanged; no range check happens here.
            LastErrorCode = Channel.WriteTestData(sessionID, testID, tagIndex, value);
            return LastErrorCode;
        }

        /// <summary>
        /// 执行通道级设备交互指令
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="tagIndex">通道索引</param>
        /// <param name="command"></param>
        /// <param name="recvMessage"></param>
        /// <returns></returns>
        public ErrorCode ExecuteOnTag(long testID, int tagIndex, string command, out string recvMessage)
        {
            // command and the reply are plain strings, passed through without parsing.
            LastErrorCode = Channel.ExecuteOnTag(sessionID, testID, tagIndex, command, out recvMessage);
            return LastErrorCode;
        }

        /// <summary>
        /// 执行设备级设备交互指令
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="devName"></param>
        /// <param name="command"></param>
        /// <param name="recvMessage"></param>
        /// <returns></returns>
        public ErrorCode ExecuteOnDevice(long testID, string devName, string command, out string recvMessage)
        {
            LastErrorCode = Channel.ExecuteOnDevice(sessionID, testID, devName, command, out recvMessage);
            return LastErrorCode;
        }

        /// <summary>
        /// 执行通道级设备交互指令(Json)
        /// </summary>
        /// <param name="testID"></param>
        /// <param name="tagIndex">通道索引</param>
        /// <param name="commandJson"></param>
        /// <param name="outParamJson"></param>
        /// <returns></returns>
        public ErrorCode ExecuteOnTagEx(long testID, int tagIndex, string commandJson, out string outParamJson)
        {
            // The Ex variants carry JSON text in both directions. This wrapper does not parse or
            // validate that JSON.
            LastErrorCode = Channel.ExecuteOnTagEx(sessionID, testID, tagIndex, commandJson, out outParamJson);
            return LastErrorCode;
        }

        public ErrorCode ExecuteOnDeviceEx(long testID, string devName, string commandJson, out string outParamJson)
        {
            LastErrorCode = Channel.ExecuteOnDeviceEx(sessionID, testID, devName, commandJson, out outParamJson);
            return LastErrorCode;
        }

        public ErrorCode CheckDeviceFunctionType(long testID, string devName, string devFuncInterface, out bool isImplemented)
        {
            // devFuncInterface is sent as a string name, and isImplemented comes back from the
            // service.
            LastErrorCode = Channel.CheckDeviceFunctionType(sessionID, testID, devName, devFuncInterface, out isImplemented);
            return LastErrorCode;
        }

        public ErrorCode GetFunctionTypeDevices(long testID, string devFuncInterface, out List<string> devNames)
        {
            LastErrorCode = Channel.GetFunctionTypeDevices(sessionID, testID, devFuncInterface, out devNames);
            return LastErrorCode;
        }

        public ErrorCode MakeTestReport(long testID, string devInfo, byte[] dispSetting, string reportFileName, int reportKind, int timeout)
        {
            // timeout is an argument to the service operation, separate from the channel's own
            // send timeout in configuration. A long report can still hit the channel timeout and
            // throw.
            LastErrorCode = Channel.MakeTestReport(sessionID, testID, devInfo, dispSetting, reportFileName, reportKind, timeout);
            return LastErrorCode;
        }

        public ErrorCode FiledProject(long testID)
        {
            LastErrorCode = Channel.FiledProject(sessionID, testID);
            return LastErrorCode;
        }

        public ErrorCode FiledTest(long testID)
        {
            LastErrorCode = Channel.FiledTest(sessionID, testID);
            return LastErrorCode;
        }

        public ErrorCode RecoverTest(long testID, out long parentID)
        {
            // parentID comes back from the service together with the returned code.
            LastErrorCode = Channel.RecoverTest(sessionID, testID, out parentID);
            return LastErrorCode;
        }

        #endregion 试验服务

        public void Dispose()
        {
            // Any state other than Closed, including Opened and Faulted, is ended with Abort,
            // which tears the channel down without waiting for a graceful close. The Close that
            // follows then finds the object already closed.
            if (State != CommunicationState.Closed)
            {
                Abort();
            }
            Close();
        }

        /// <summary>
        /// TestSetting的Size检查功能:
        /// 在大数据传输时如果出现问题，用来区分问题是否是因为大数据传输导致的。
        /// 启示：未来涉及到TestSetting大数据传输的接口，都应该调用这个方法进行检查。
        /// </summary>
        /// <param name="testSetting"></param>
        private void CheckAndWarnTestSettingSize(TestSetting testSetting)
        {
            // Logs only when all three conditions hold: a test is given, it has an ExtSetting, and
            // that ExtSetting's Length is above 100 * 1024 = 102400. A length of exactly 102400
            // stays silent, while 102401 logs. A null test or null ExtSetting is skipped without
            // any message.
            if((testSetting != null) &&
               (testSetting.ExtSetting != null) &&
               (testSetting.ExtSetting.Length > 100 * 1024))
            {
                // Writes a warning through the shared LogWriter instance, naming ClassName and ID
                // so the oversized test can be found. Nothing is returned, so callers cannot react
                // to the warning.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,
                    String.Format("The ExtSetting's size of this test is too big, consider using IAdditionalResultTestSetting instead, test type: {0}, test id: {1}.",
                    testSetting.ClassName,
                    testSetting.ID));
            }
        }
    }
}
