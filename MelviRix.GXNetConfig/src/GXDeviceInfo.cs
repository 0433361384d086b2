using System;

namespace MelviRix.GXNetConfig
{
    // 機器の形名 (the names are cut at '_' into the device name, e.g. GX20_1 -> "GX20").
    // The instrument's own type codes are not in the tree; these values are this build's numbering.
    public enum GXUnitType
    {
        UNKNOWN = 0,
        GX10_1 = 1,
        GX20_1 = 2,
        GX20_2 = 3,
        GP10_1 = 4,
        GP20_1 = 5,
        GP20_2 = 6,
        GM10_1 = 7,
        GM10_2 = 8,
    }

    // 付加仕様 (one bit each)
    [Flags]
    public enum GXUnitOptoin
    {
        NONE = 0,
        C2 = 1 << 0,
        C3 = 1 << 1,
        D5 = 1 << 2,
        FAIL = 1 << 3,
        M1 = 1 << 4,
        MC1 = 1 << 5,
        P1 = 1 << 6,
        UH = 1 << 7,
        AS1 = 1 << 8,
        E1 = 1 << 9,
        E2 = 1 << 10,
        CD = 1 << 11,
        LG = 1 << 12,
        C8 = 1 << 13,
        AH = 1 << 14,
        BT = 1 << 15,
        E3 = 1 << 16,
        E4 = 1 << 17,
    }

    // ユニット情報
    public class GXUnitInfo
    {
        public GXUnitType type;
        public GXUnitOptoin option;
        public int style;
        public long serialNo;
        public byte[] macAddress;
    }

    // ネットワーク設定情報
    public class GXNetConfig
    {
        public uint address;
        public int port;
        public uint subMask;
        public uint gateway;
        public string host;
        public int autoIP;
        public int autoDNS;
        public int registration;
        public string domain;
        public int dnsNum;
        public int[] dns;
        public int domainsuffixNum;
        public string domainsuffix01;
        public string domainsuffix02;
    }

    // 接続情報
    public class GXConnectInfo
    {
        public int software;
        public uint address;
        public string host;
    }

    // 検索された機器の情報
    public class GXDeviceInfo
    {
        public int key;
        public GXUnitInfo unit;
        public GXNetConfig netConfig;
        public GXConnectInfo connInfo;
    }
}
