using System.Collections.Generic;

namespace MelviRix.Osci
{
    // Comm 을 생성하고 해당 장치 주소를 전달해 Comm을 만드는 함수 정의
    public delegate IOsciDeviceComm CreateCommInstanceFunc(string host);

    /// <summary>
    /// Setup operations for a device: entering setup mode, sending or receiving configuration and
    /// showing or hiding channels.
    /// </summary>
    public interface IOsciConfig
    {
        // 통신 열기
        bool Open(string host, OsciDeviceType devType);

        // 통신 닫기
        void Close();

        //설정모드로 들어가기
        bool SetupMode();

        //설정하기
        bool SendConfig(OsciDevice device);

        //초기화 설정
        bool SendInitSetting(OsciDevice device);

        //명령 송신과 수신
        bool TestCommand(string cmd, out string buf);

        //채널 보이기 혹은 감추기
        bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels);
        //장치설정정보 얻기
        bool RecvConfig(string[] allowedModel, out OsciDevice device);
    }
}
