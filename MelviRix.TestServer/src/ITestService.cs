using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Collections.ObjectModel;
using MelviRix.Data.Core;
using MelviRix.Message;
using MelviRix.Data.Provider;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.LibMailSender;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Client에서 Test Server로 연결하는 Interface 정의
    /// </summary>
    [ServiceContract]
    public interface ITestService
    {
        ///<summary>
        /// 로그온
        ///</summary>
        [OperationContract]
        ErrorCode Login(Version version, DateTime loginTime, string userName, byte[] password,
            out Guid sessionID, out Version serverVersion,  out TimeSpan serverDiffTime);

        ///<summary>
        /// 로그오프
        ///</summary>
        [OperationContract]
        ErrorCode Logout(Guid sessionID);

        ///<summary>
        /// 콤포넌트 동작중임을 알림
        ///</summary>
        [OperationContract]
        void KeepAlive(Guid sessionID);

        ///<summary>
        /// 서버의 동작 Info를 얻음
        ///</summary>
        [OperationContract]
        ErrorCode GetServerInfo(Guid sessionID, out ServerInfo info);

        ///<summary>
        /// 서버의 동작 Status를 얻음
        ///</summary>
        [OperationContract]
        ErrorCode GetServerStatus(Guid sessionID, out ServerStatus status);

        ///<summary>
        /// 서버의 DB context를 초기화한다.
        ///</summary>
        [OperationContract]
        void RefreshDBContext(Guid sessionID);

        ///<summary>
        /// 주어진 ProjectId를 가지는 프로젝트 정보(TestParent + TestSubFolder + TestChild)를 주어진 Path의 sqlite 데이터베이스로 Export
        ///</summary>
        [OperationContract]
        ErrorCode ExportProject(Guid sessionID, Int64 projectId, string dbFilePathInServer);

        ///<summary>
        /// Import 할 프로젝트가 가진 Device 중, Device 데이터베이스에 이름이 겹치는 Device가 있는지 조사
        ///</summary>
        [OperationContract]
        ErrorCode CheckImportDeviceSettings(Guid sessionID, string dbFilePathInServer, out List<string> nameConflictDevices, out List<Tuple<string, string>> configDifferentDevices, out List<string> newDevices);

        ///<summary>
        /// Import 하려는 대상이 이미 존재하는지 확인
        ///</summary>
        [OperationContract]
        ErrorCode CheckImportProject(Guid sessionID, string dbFilePathInServer, Int64 parentID, out bool isExist, out string existProjectNodePath, out string ownerName);

        ///<summary>
        /// 주어진 Path의 데이터베이스로부터 프로젝트 정보를 읽어서 주어진 ParentID의 하부로 이동
        ///</summary>
        [OperationContract]
        ErrorCode ImportProject(Guid sessionID, string dbFilePathInServer, Int64 parentID, bool updateDevices, out Int64 projectId, out Int64 originalParentId);
        
        ///<summary>
        /// 현재 데이터베이스의 권한정보를 export
        ///</summary>
        [OperationContract]
        ErrorCode ExportPermits(Guid sessionID, string dbFilePathInServer);

        ///<summary>
        /// 주어진 데이터베이스로부터 권한정보 import
        ///</summary>
        [OperationContract]
        ErrorCode ImportPermits(Guid sessionID, string dbFilePathInServer);

        ///<summary>
        ///<para>시스템 권한을 추가한다. 지원하는 권한의 PermitName 리스트는 아래와 같다.</para>
        ///<para>1: SuperUser, 4: AddDevice, 5: RemoveDevice, 6: EditDevice</para>
        ///<para>7: AddTest, 8: RemoveTest, 9: EditTest</para>
        ///<para>10: AddUser, 11: RemoveUser, 12: EditUser</para>
        ///</summary>
        [OperationContract]
        ErrorCode AddSysPermit(Guid sessionID, Permit permit);

        ///<summary>
        /// ID로 Directory 또는 project 정보를 조회한다.
        ///</summary>
        [OperationContract]
        ErrorCode GetNode(Guid sessionID, Int64 id, out Node node, Int64 lcid = 0x0804);
       
        ///<summary>
        /// ParentID로 해당 폴더 / 프로젝트 정보를 조회한다.
        ///</summary>
        [OperationContract]
        ErrorCode GetSubNodes(Guid sessionID, Int64 parentID, out List<Node> nodes);

        ///<summary>
        /// 폴더 / 프로젝트 이동이나 편집하기 위한 메소드
        ///</summary>
        [OperationContract]
        ErrorCode UpdateNode(Guid sessionID, Node node);

        ///<summary>
        /// 현재 연결된 Session 정보를 Session 별로 얻음
        ///</summary>
        [OperationContract]
        ErrorCode GetSessionInfo(Guid sessionID, out List<string> sessionInfoList);

        ///<summary>
        /// List of TestableAlgorithm Plugins
        ///</summary>
        [OperationContract]
        ErrorCode GetPredictAlgorithmList(Guid sessionID, out List<string> algorithmList);

        ///<summary>
        /// Server의 설정 파일(ini)을 읽어서 얻는다
        ///</summary>
        [OperationContract]
        ErrorCode GetServerConfig(Guid sessionID, out string config);

        ///<summary>
        /// Server의 설정 파일(ini)을 수정한다. 이때 Permission을 참조한다.
        ///</summary>
        [OperationContract]
        ErrorCode UpdateServerConfig(Guid sessionID, string config);

        ///<summary>
        /// 환경설정을 조회한다(color, font 등).
        ///</summary>
        [OperationContract]
        ErrorCode GetSystemSetting(Guid sessionID, out SystemSetting setting);

        ///<summary>
        /// 환경설정을 수행한다(color, font 등).
        ///</summary>
        [OperationContract]
        ErrorCode SetSystemSetting(Guid sessionID, SystemSetting setting);

        ///<summary>
        /// 백업설정을 조회한다.
        ///</summary>
        [OperationContract]
        ErrorCode GetBackupSetting(Guid sessionID, out BackupSetting setting);

        ///<summary>
        /// 백업사항을 설정한다
        ///</summary>
        [OperationContract]
        ErrorCode SetBackupSetting(Guid sessionID, BackupSetting setting);

        ///<summary>
        /// 백업디렉토리 존재여부 체크
        ///</summary>
        [OperationContract]
        ErrorCode CheckDirExistance(string path);

        ///<summary>
        /// 조건 리스트 조회
        ///</summary>
        [OperationContract]
        void GetConditionList(Guid sessionID, out ObservableCollection<ConditionSetting> conditions);

        ///<summary>
        /// 조건 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddCondition(Guid sessionID, ConditionSetting condition, out long addedID);

        ///<summary>
        /// 조건 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateCondition(Guid sessionID, ConditionSetting condition);

        ///<summary>
        /// 조건 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteCondition(Guid sessionID, long conditionID);

        ///<summary>
        /// 조건 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetCondition(Guid sessionID, long conditionID, out ConditionSetting condition);

        ///<summary>
        /// 기본제공 모드버스 장비 리스트 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetSupportedModbusDevList(out ObservableCollection<ModbusDeviceInfo> devices);

        ///<summary>
        /// 측정장비 리스트 조회
        ///</summary>
        [OperationContract]
        void GetDeviceList(Guid sessionID, out ObservableCollection<DeviceSetting> devices);

        ///<summary>
        /// 측정장비 리스트 조회(간단히)
        ///</summary>
        [OperationContract]
        void GetSimpleDeviceList(Guid sessionID, out ObservableCollection<DeviceSetting> devices);

        ///<summary>
        /// 측정장비 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddDevice(Guid sessionID, DeviceSetting device, out Int64 addedID);

        ///<summary>
        /// 측정장비 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateDevice(Guid sessionID, DeviceSetting device);

        ///<summary>
        /// 측정장비 정보 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateDeviceInfo(Guid sessionID, DeviceSetting device);

        ///<summary>
        /// 측정장비 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteDevice(Guid sessionID, Int64 deviceID);

        ///<summary>
        /// 측정장비 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetDevice(Guid sessionID, Int64 deviceID, out DeviceSetting device);

        ///<summary>
        /// 측정장비 검색 가능 여부 조회
        ///</summary>
        [OperationContract]
        ErrorCode CanSearchDevice(Guid sessionID, string devTypeName, out bool canSearch);

        ///<summary>
        /// 측정장비 검색
        ///</summary>
        [OperationContract]
        ErrorCode SearchDevices(Guid sessionID, string devTypeName);

        ///<summary>
        /// 측정장비 검색결과 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetSearchedDevices(Guid sessionID, string devTypeName, out List<DeviceBasicInfo> devices);

        ///<summary>
        /// 간이 측정(연결시험)
        ///</summary>
        [OperationContract]
        ErrorCode StartTestDevice(Guid sessionID, TestSetting mockSetting, out long testID);

        ///<summary>
        /// 간이 측정(연결시험) 정지
        ///</summary>
        [OperationContract]
        ErrorCode StopTestDevice(Guid sessionID, long testID);

        ///<summary>
        /// 측정장비에서 참조되는 Channels, TransformSetting 카운트
        ///</summary>
        [OperationContract]
        ErrorCode GetDeviceRefNumList(Guid sessionID, out Dictionary<Int64, int> refNumList);

        ///<summary>
        /// 채널에서 참조되는 TransformSetting 카운트
        ///</summary>
        [OperationContract]
        ErrorCode GetChannelRefNumList(Guid sessionID, Int64 deviceID, out Dictionary<Int64, int> refNumList);

        ///<summary>
        /// 벤치 리스트 조회
        ///</summary>
        [OperationContract]
        void GetBenchList(Guid sessionID, out ObservableCollection<BenchSetting> benchs);

        ///<summary>
        /// 벤치 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddBench(Guid sessionID, BenchSetting bench, out Int64 addedID);

        ///<summary>
        /// 벤치 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateBench(Guid sessionID, BenchSetting bench);

        ///<summary>
        /// 벤치 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteBench(Guid sessionID, Int64 benchID);

        ///<summary>
        /// 벤치 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetBench(Guid sessionID, Int64 benchID, out BenchSetting bench);

        ///<summary>
        /// 벤치에서 참조되는 TerminalSetting 카운트
        ///</summary>
        [OperationContract]
        ErrorCode GetTerminalRefNumList(Guid sessionID, Int64 benchID, out Dictionary<Int64, int> refNumList);

        ///<summary>
        /// 디렉토리 리스트 조회
        ///</summary>
        [OperationContract]
        void GetDirectoryList(Guid sessionID, Int64 parentID, out List<TestDirectory> dirs, Int64 lcid = 0x0804);

        ///<summary>
        /// 디렉토리 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddDirectory(Guid sessionID, TestDirectory dir, out Int64 addedID);

        ///<summary>
        /// 디렉토리 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateDirectory(Guid sessionID, TestDirectory dir);

        ///<summary>
        /// 디렉토리 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteDirectory(Guid sessionID, Int64 dirID);

        ///<summary>
        /// 디렉토리 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetDirectory(Guid sessionID, Int64 dirID, out TestDirectory dir, Int64 lcid = 0x0804);

        ///<summary>
        /// 디렉토리 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetDirectoryByNodeID(Guid sessionID, Int64 nodeID, out TestDirectory dir);
        
        ///<summary>
        /// RefID로 아이템 조회(TestSetting, BenchSetting, DeviceSetting, ChannelSetting, ProtocolSetting, TransformSetting, StructSetting)
        ///</summary>
        [OperationContract]
        ErrorCode GetItemByRefID(Guid sessionID, Int64 refId, out TestSetting setting);

        ///<summary>
        /// Project 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteProject(Guid sessionID, Int64 projectID);

        ///<summary>
        /// 프로젝트(시편) 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetProject(Guid sessionID, Int64 projectID, out TestSetting project);

        ///<summary>
        /// TestSubFolder의 NodeId로 프로젝트(시편) 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetProjectByTestSubFolder(Guid sessionID, Int64 nodeID, out TestSetting project);

        ///<summary>
        /// TestParent의 Id로 프로젝트(시편) 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetProjectByTestParentID(Guid sessionID, Int64 testParentNodeID, out TestSetting project);

        ///<summary>
        /// Project 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateProject(Guid sessionID, TestSetting project);

        ///<summary>
        /// 즉시운영중인 내용을 읽는다.
        ///</summary>
        [OperationContract]
        ErrorCode GetInstantMessage(Guid sessionID, long startNo, long endNo, out List<InstantMessage> messageList);
        
        ///<summary>
        /// 메시지 읽어오기 (Start time 이후의 모든 메시지 가져오기)
        ///</summary>
        [OperationContract]
        ErrorCode GetInstantMessageByTime(Guid sessionID, DateTime startTime, out List<InstantMessage> messageList);

        ///<summary>
        /// 콤포넌트별 StringRes 요청
        ///</summary>
        [OperationContract]
        ErrorCode GetStringRes(Guid sessionID, out List<StringRes> stringList);

        ///<summary>
        /// 테스트용 Mail발송
        ///</summary>
        [OperationContract]
        ErrorCode SendTestMailMsg(Guid sessionID, string emailAddr, EmailServer emailServer, out EmailCode mailCode);

        ///<summary>
        /// EMAIL Alert Configuration 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetEmailAlertConfig(Guid sessionID, out EmailServer server, out string sendTo, out MailAlertSetting alarmSetting);

        ///<summary>
        /// EMAIL Alert 설정값 저장
        ///</summary>
        [OperationContract]
        ErrorCode SaveEmailAlertConfig(Guid sessionID, EmailServer server, string sendTo, MailAlertSetting alarmSetting);

        ///<summary>
        /// 파일 추가
        ///</summary>
        [OperationContract]
        ErrorCode CreateAnnex(Guid sessionID, AnnexFileInfo annex, out long newid);

        ///<summary>
        /// 파일정보 수정 (첨부파일명)
        ///</summary>
        [OperationContract]
        ErrorCode UpdateAnnex(Guid sessionID, AnnexFileInfo annex);

        ///<summary>
        /// 파일 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteAnnex(Guid sessionID, AnnexFileInfo annex);

        ///<summary>
        /// Annex 전체 내용을 갱신한다.
        ///</summary>
        [OperationContract]
        ErrorCode UpdateAnnexs(Guid sessionID, AnnexTypes type, ref ObservableCollection<AnnexFileInfo> annex);

        ///<summary>
        /// 파일 정보 읽기
        ///</summary>
        [OperationContract]
        ErrorCode GetAnnexInfo(Guid sessionID, AnnexTypes type, long id, out AnnexFileInfo item, bool isContent = false);

        ///<summary>
        /// Annex 전체 내용을 읽는다.
        ///</summary>
        [OperationContract]
        ErrorCode GetAnnexs(Guid sessionID, AnnexTypes type, out ObservableCollection<AnnexFileInfo> list, bool isContent = false);


        ///<summary>
        /// User 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddUser(Guid sessionID, User user, out long addedUserId);

        ///<summary>
        /// User 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateUser(Guid sessionID, User user);

        ///<summary>
        /// User Password 변경
        ///</summary>
        [OperationContract]
        ErrorCode ChangePassword(Guid sessionID, User user);

        ///<summary>
        /// User 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteUser(Guid sessionID, long userId);

        ///<summary>
        /// User 리스트 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetUserList(Guid sessionID, out ObservableCollection<User> users);

        ///<summary>
        /// User 권한 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetUserPermission(Guid sessionID, string userName, out ObservableCollection<Permit> permissions);

        ///<summary>
        /// Role 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddRole(Guid sessionID, Role role, out long addedRoleId);

        ///<summary>
        /// Role 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateRole(Guid sessionID, Role role);

        ///<summary>
        /// Role 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteRole(Guid sessionID, long roleId);

        ///<summary>
        /// Role 리스트 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetRoleList(Guid sessionID, out ObservableCollection<Role> roles, Int64 lcid = 0x0804);

        ///<summary>
        /// Role 권한 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetRolePermission(Guid sessionID, string roleName, out ObservableCollection<Permit> permissions);

        ///<summary>
        /// Permission 리스트 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetPermissionList(Guid sessionID, out ObservableCollection<Permit> permissions);

        ///<summary>
        /// 특정 권한을 가진 사용자인가 조회
        ///</summary>
        [OperationContract]
        ErrorCode CheckUserPermit(Guid sessionID, string userName, byte[] password, PermissionType permit);

        ///<summary>
        /// 프로젝트 리스트를 반환한다(즉, TestParent의 리스트를 반환한다).
        ///</summary>
        [OperationContract]
        ErrorCode GetProjectList(Guid sessionID, Int64 parentID, out List<TestNode> settingList);



        ///<summary>
        /// 주어진 parentID 하위의 모든 TestParent를 검색하며 red 상태인 Parent에 대해서만 ExportedProject를 만든다.
        ///</summary>
        [OperationContract]
        ErrorCode GetTestList(Guid sessionID, Int64 parentID, out List<TestNode> settingList);

        ///<summary>
        /// 주어진 projectNodeId의 하위 TestSubFolder의 모든 TestChild Test 리스트를 검색
        ///</summary>
        [OperationContract]
        ErrorCode GetAllTestList(Guid sessionID, Int64 projectNodeId, out List<TestNode> settingList);

        ///<summary>
        /// running 중인 Test 리스트를 반환한다.
        ///</summary>
        [OperationContract]
        ErrorCode GetRunningTestList(Guid sessionID, out List<TestNode> settingList);

        ///<summary>
        /// Test 추가
        ///</summary>
        [OperationContract]
        ErrorCode AddTest(Guid sessionID, TestSetting test, out Int64 testID);

        ///<summary>
        /// Test 수정
        ///</summary>
        [OperationContract]
        ErrorCode UpdateTest(Guid sessionID, TestSetting test);

        ///<summary>
        /// Test 수정(Notification 없이)
        ///</summary>
        [OperationContract]
        ErrorCode UpdateTestSilently(Guid sessionID, TestSetting test);

        ///<summary>
        /// RunStatus 를 강제로 update한다(유보조건이 만족되면 바로 실행으로 바꾼다)
        ///</summary>
        [OperationContract]
        ErrorCode ChangeTestStatusDirectly(Guid sessionID, Int64 testID, TestRunStatus testRunStatus);

        ///<summary>
        /// Test 삭제
        ///</summary>
        [OperationContract]
        ErrorCode DeleteTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// 테스트 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetTestNode(Guid sessionID, Int64 testID, out TestNode setting);

        ///<summary>
        /// 메모리에 로딩된(Open된) TestSetting 정보 반환
        ///</summary>
        [OperationContract]
        ErrorCode GetOpenedTestSetting(Guid sessionID, Int64 testID, out TestSetting testSetting);

        ///<summary>
        /// Test file을 검색하여 memory에 TestSetting 객체를 생성, localTest 에 넣는다. 
        ///</summary>
        [OperationContract]
        ErrorCode OpenTest(Guid sessionID, Int64 testID, Int64 testType, out TestSetting testSetting);

        ///<summary>
        /// localTest에 있으면 localTest 에서 제거, runningTest에서 상태를 close로 변경
        ///</summary>
        [OperationContract]
        ErrorCode CloseTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// Test 시작
        ///</summary>
        [OperationContract]
        ErrorCode StartTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// Test 정지
        ///</summary>
        [OperationContract]
        ErrorCode StopTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// Test 일시정지
        ///</summary>
        [OperationContract]
        ErrorCode PauseTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// Test 일시정지 재개
        ///</summary>
        [OperationContract]
        ErrorCode ResumeTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// 시험 취소
        ///</summary>
        [OperationContract]
        ErrorCode CancelTest(Guid sessionID, Int64 testID);

        ///<summary>
        /// Test 끝마치기(reset)
        ///</summary>
        [OperationContract]
        ErrorCode ResetTest(Guid sessionID, TestSetting test);

        ///<summary>
        /// Test 트리거
        ///</summary>
        [OperationContract]
        ErrorCode TriggerTest(Guid sessionID, Int64 testID, int triggerType, object param);
        

        ///<summary>
        /// Test 부분 취소
        ///</summary>
        [OperationContract]
        ErrorCode CancelPartialTest(Guid sessionID, TestSetting test);

        ///<summary>
        /// Test에 메시지가 발생한 상태인지 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetTestAlarmHold(Guid sessionID, Int64 testID, out bool alarmHold);

        ///<summary>
        /// Test에 메시지 있음을 확인
        ///</summary>
        [OperationContract]
        ErrorCode AckTestAlarm(Guid sessionID, Int64 testID);

        ///<summary>
        /// Test의 상태 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetTestStatus(Guid sessionID, Int64 testID, out TestRunStatus status);

        ///<summary>
        /// Test의 각 장비 상태 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetTestDevState(Guid sessionID, Int64 testID, out List<DeviceCommStatus> statusList);

        ///<summary>
        /// 시험을 진행하여 시험 데이터를 사전에 정한 단위로 Output 폴더에 기록
        ///</summary>
        [OperationContract]
        ErrorCode GetTestData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out MemDataProvider data);

        ///<summary>
        /// 시험을 진행하여 시험 데이터를 사전에 정한 단위로 Output 폴더에 기록
        ///</summary>
        [OperationContract]
        ErrorCode GetTestRawData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out byte[] dataBuf);

        ///<summary>
        /// 시험을 진행하여 시험 데이터의 모든 데이터 반환
        ///</summary>
        [OperationContract]
        ErrorCode GetTestAllData(Guid sessionID, Int64 testID, out MemDataProvider data);

        ///<summary>
        /// 시험을 진행하여 시험 데이터의 No. 범위 반환
        ///</summary>
        [OperationContract]
        ErrorCode GetTestDataRange(Guid sessionID, Int64 testID, out long startNo, out long endNo);

        ///<summary>
        /// 시험을 진행하여 시험 데이터를 사전에 정한 단위로 Output 폴더에 기록 + Predict 데이터
        ///</summary>
        [OperationContract]
        ErrorCode GetTestDataWithPredict(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out MemDataProvider data, ref long predictDataId, out Dictionary<int, List<double>> predictDatas);

        ///<summary>
        /// 시험을 진행하여 시험 데이터를 사전에 정한 단위로 Output 폴더에 기록 + Predict 데이터
        ///</summary>
        [OperationContract]
        ErrorCode GetTestRawDataWithPredict(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out byte[] dataBuf, ref long predictDataId, out Dictionary<int, List<double>> predictDatas);

        ///<summary>
        /// 시험을 진행하여 시험 데이터의 No. 범위 반환 + Predict 데이터
        ///</summary>
        [OperationContract]
        ErrorCode GetTestDataRangeWithPredict(Guid sessionID, Int64 testID, out long startNo, out long endNo, out long predictDataId);

        ///<summary>
        /// 간격 인덱스에 해당하는 측정 파일의 정보 조회
        ///</summary>
        [OperationContract]
        ErrorCode ReadTestDataFileInfo(Guid sessionID, Int64 testID, int intervalIndex, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum);

        ///<summary>
        /// 측정 파일의 데이터를 읽음
        ///</summary>
        [OperationContract]
        ErrorCode ReadTestFileScanData(Guid sessionID, Int64 testID, int intervalIndex, ref long startNo, ref long endNo, out byte[] dataBuffer);

        ///<summary>
        /// DualTest의 Primary test의 데이터를 사전에 정한 단위로 Output 폴더에 기록
        ///</summary>
        [OperationContract]
        ErrorCode GetDualTestData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out MemDataProvider data);

        ///<summary>
        /// DualTest의 Primary test의 데이터를 사전에 정한 단위로 Output 폴더에 기록
        ///</summary>
        [OperationContract]
        ErrorCode GetDualTestRawData(Guid sessionID, Int64 testID, ref long startNo, ref long endNo, out byte[] dataBuf);

        ///<summary>
        /// DualTest의 Primary test의 모든 데이터 반환
        ///</summary>
        [OperationContract]
        ErrorCode GetDualTestAllData(Guid sessionID, Int64 testID, out MemDataProvider data);

        ///<summary>
        /// DualTest의 Primary test의 시험 데이터의 No. 범위 반환
        ///</summary>
        [OperationContract]
        ErrorCode GetDualTestDataRange(Guid sessionID, Int64 testID, out long startNo, out long endNo);

        ///<summary>
        /// Chart에 marking된 정보
        ///</summary>
        [OperationContract]
        ErrorCode GetTestMark(Guid sessionID, Int64 testID, ref int startMarkNo, ref int endMarkNo, out List<DataMark> marks);

        ///<summary>
        /// Chart에 marking 추가
        ///</summary>
        [OperationContract]
        ErrorCode AppendTestMark(Guid sessionID, Int64 testID, DataMark mark);

        ///<summary>
        /// Chart에 marking 지우기
        ///</summary>
        [OperationContract]
        ErrorCode DeleteTestMark(Guid sessionID, Int64 testID, int monitorGroupNo, Int64 groupMask, Int64 startDataNo, Int64 endDataNo);

        ///<summary>
        /// Chart 화면 표시 설정 저장
        ///</summary>
        [OperationContract]
        ErrorCode UpdateTestDisplaySetting(Guid sessionID, Int64 testID, byte[] displaySetting);

        ///<summary>
        /// Chart 화면 표시 설정 조회
        ///</summary>
        [OperationContract]
        ErrorCode GetTestDisplaySetting(Guid sessionID, Int64 testID, out byte[] displaySetting);

        ///<summary>
        /// Test를 검색한다(Detail 모드)
        ///</summary>
        [OperationContract]
        ErrorCode SearchTest(Guid sessionID, SearchSetting setting, int startNo, int reqNum, out List<TestNode> testList, out int totalNum);

        ///<summary>
        ///Project를 검색한다(Detail 모드)
        ///</summary>           
        [OperationContract]
        ErrorCode SearchProject(Guid sessionID, SearchSetting setting, int startNo, int reqNum, out List<TestNode> projectList, out int totalNum);

        ///<summary>
        /// 즉시 백업을 수행한다.
        ///</summary>
        [OperationContract]
        ErrorCode BackupImmediately(Guid sessionID);

        ///<summary>
        /// 시험 중 수동으로 데이터를 입력함(Elongation meter에 입력하거나, FAC롤러의 Loader 값 입력시)
        ///</summary>
        [OperationContract]
        ErrorCode WriteTestData(Guid sessionID, Int64 testID, int tagIndex, double value);

        ///<summary>
        /// 채널에 연결된 장비에 command를 전송한다.
        ///</summary>
        [OperationContract]
        ErrorCode ExecuteOnTag(Guid sessionID, Int64 testID, int tagIndex, string command, out string recvMessage);

        ///<summary>
        /// 디바이스에 command를 전송한다.
        ///</summary>
        [OperationContract]
        ErrorCode ExecuteOnDevice(Guid sessionID, Int64 testID, string devName, string command, out string recvMessage);

        ///<summary>
        /// 채널에 연결된 장비에 command를 전송한다(JSON 형식 전송).
        ///</summary>
        [OperationContract]
        ErrorCode ExecuteOnTagEx(Guid sessionID, Int64 testID, int tagIndex, string commandJson, out string outParamJson);

        ///<summary>
        /// 디바이스에 command를 전송한다(JSON 형식 전송).
        ///</summary>
        [OperationContract]
        ErrorCode ExecuteOnDeviceEx(Guid sessionID, Int64 testID, string devName, string commandJson, out string outParamJson);

        ///<summary>
        /// 디바이스 인터페이스 타입 별 구현 여부를 체크한다.
        ///</summary>
        [OperationContract]
        ErrorCode CheckDeviceFunctionType(Guid sessionID, Int64 testID, string devName, string devFuncInterface, out bool isImplemented);

        ///<summary>
        /// 디바이스 인터페이스 타입 별 구현 디바이스 이름 리스트를 조회한다.
        ///</summary>
        [OperationContract]
        ErrorCode GetFunctionTypeDevices(Guid sessionID, Int64 testID, string devFuncInterface, out List<string> devNames);


        ///<summary>
        /// 테스트 Report 생성
        ///</summary>
        [OperationContract]
        ErrorCode MakeTestReport(Guid sessionID, Int64 testID, string devInfo, byte[] dispSetting, string reportFileName, int reportKind, int timeout);


        ///<summary>
        /// Project file
        ///</summary>
        [OperationContract]
        ErrorCode FiledProject(Guid sessionID, Int64 projectID);

        ///<summary>
        /// Test file
        ///</summary>
        [OperationContract]
        ErrorCode FiledTest(Guid sessionID, Int64 testID);


        ///<summary>
        /// Filed Test to Recover
        ///</summary>
        [OperationContract]
        ErrorCode RecoverTest(Guid sessionID, Int64 testID, out Int64 parentID);
    }
}
