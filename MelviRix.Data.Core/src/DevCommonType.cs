/*
 * Device connection data: the port kind says which field group in DevConnection applies, the
 * Ethernet host and port or the serial settings, alongside network-folder credentials and free
 * extra text.
 */
using System.IO.Ports;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// デバイスとの通信ポートの種類
    /// </summary>
    public enum DevCommType
    {
        /// <summary>
        /// None is 0, so a default DevConnection has no port kind; the later members count up from
        /// 1.
        /// </summary>
        None = 0,
        Ethernet,
        RS232,
        RS422,
        RS485,
        USB
    }

    /// <summary>
    /// デバイスとの接続情報
    /// </summary>
    public struct DevConnection
    {
        #region Ethernet
        public DevCommType commType;     // 通信ポートの識別種別
        public ushort port;              // ポート番号
        public string host;              // ホスト名, URLなど
        #endregion
        #region ネットワークフォルダのアクセスパス
        public string userName;                             // ネットワークフォルダのアクセスユーザー名
        public string userId;                               // ネットワークフォルダのアクセスユーザーID
        public string password;                             // ネットワークフォルダのアクセスパスワード
        #endregion
        #region Other
        public string extraInfo;
        #endregion
        #region 物理シリアルポート
        /// <summary>
        /// Parity and StopBits are System.IO.Ports types.
        /// </summary>
        public short serialPortNo;
        public int baudRate;
        public byte byteSize;
        public Parity parity;
        public StopBits stopBits;
        public short serialAddress;
        #endregion
    }
}
