using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Osci
{
    /// <summary>
    /// Common control surface for acquisition devices: connection, start and stop of acquisition,
    /// and reads of the buffered samples and their metadata.
    /// </summary>
    public interface IOsciController
    {
        //획득시작시간
        DateTime StartTime { get; set; }

        //통신열기
        bool Open(string host, OsciDeviceType devType);

        //통신닫기
        void Close();

        //가상장치기지 설정
        void SetupOfflineDevice(OsciDevice dev);

        //통신상태 얻기
        CommStatus GetCommStatus();

        //장치상태 얻기
        bool GetDevStatus(out bool isAcq, out bool isRec);

        //자료획득, 파형저장 시작
        bool StartAcq(bool startDevRec);

        //자료획득, 파형저장 중지
        void StopAcq();

        //중단없는 파형 다운로드 시작
        bool StartDevRec();

        //중단없는 파형 다운로드 중지
        void StopDevRec();

        //Osci 자료획득 시작
        bool StartDevAcq();

        //Osci 자료획득 중지
        void StopDevAcq();

        //장치 LCD 켜기
        bool TurnDevLcdOn(OsciDeviceType devType, string host);

        //장치 LCD 끄기
        bool TurnDevLcdOff(OsciDeviceType devType, string host);

        //획득자료기지 구성유무 검사
        bool IsDataProviderConstructed();

        //획득간격(초단위정밀도)
        bool GetAcqInterval(out double interval);

        //획득된 자료번호범위(초단위정밀도)
        bool GetDataRange(out long startDataNo, out long endDataNo);

        //매개변수 startDataNo, endDataNo에 해당되는 제정채널 자료얻기
        bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes);

        //파형분석에 필요한 메타자료 얻기
        bool GetMetaData(out List<TagInfo> tags, out long originNo, out DateTime originTime,
            out double interval, out List<double> scales, out List<double> offsets);

        //채널의 측정범위 설정
        bool SetRange(List<OsciChannel> newRanges);

        //명령어 일람표를 이용해 오실로스코프의 파라메터를 설정한다.
        bool SendCmdList(string host, List<CalibChannelSet> cmdList);

        //명령 송신과 수신
        bool TestCommand(string cmd, out string buf);

        //명령 송신
        bool SendCommand(string cmd);

        //자료기지 얻기
        IDataProvider GetDataProvider();

        /// <summary>
        /// Identifies which device type an implementation drives, so callers can tell controllers
        /// apart.
        /// </summary>
        OsciDeviceType GetDevType();
    }

}
