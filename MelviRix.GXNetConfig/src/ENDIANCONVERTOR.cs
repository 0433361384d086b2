/*
 * Swaps packet fields between host and network (big-endian) byte order, and turns IPv4 addresses
 * from 32-bit numbers into dotted strings and back. The scalar overloads do the byte swapping.
 * Each ref overload for a packet struct swaps that packet's top-level fields and calls the nested
 * header, unit, network and connect-info overloads. Applying any overload twice gives back the
 * original value on any host. So GXPacketMaker calls the same overload just before it serializes a
 * request, and GXPacketParser calls it just after it deserializes a reply.
 */
using System;
using System.Net;

namespace MelviRix.GXNetConfig
{
    #region エンディアン変換クラス
    public class EndianConvertor
    {
        // 整数
        /// <summary>
        /// 整数
        /// </summary>
        /// <param name="value">変換整数</param>
        /// <returns>変換結果整数</returns>
        public static int Convert(int value)
        {
            // On a little-endian host this reverses the four bytes, so 0x01010100 becomes
            // 0x00010101. On a big-endian host the value comes back unchanged.
            return IPAddress.HostToNetworkOrder(value);
        }
        /// <summary>
        /// Unsigned整数
        /// </summary>
        /// <param name="value">変換Unsigned整数</param>
        /// <returns>変換結果Unsigned整数</returns>
        public static UInt32 Convert(UInt32 value)
        {
            // Reverses the bytes on any host, using the private byte-array overload. GetBytes
            // gives host-order bytes, they are flipped, and ToUInt32 reads them back. For example,
            // 0x0A000001 becomes 0x0100000A.
            return BitConverter.ToUInt32(Convert(BitConverter.GetBytes(value)), 0);
        }
        public static Int64 Convert(Int64 value)
        {
            // Same host-independent reversal, here over all eight bytes.
            return BitConverter.ToInt64(Convert(BitConverter.GetBytes(value)), 0);
        }

        // IPv4アドレス表現変換
        /// <summary>
        /// IPv4アドレス表現変換
        /// </summary>
        /// <param name="address">IPアドレスValue</param>
        /// <returns>変換IPアドレス</returns>
        public static String ConvertAddress(UInt32 address)
        {
            String ret = "";
            ret += ((address >> 24) & 0xFF).ToString() + ".";
            ret += ((address >> 16) & 0xFF).ToString() + ".";
            ret += ((address >> 8) & 0xFF).ToString() + ".";
            ret += ((address) & 0xFF).ToString();
            
            return ret;
        }
        /// <summary>
        /// IPv4アドレス逆表現変換
        /// </summary>
        /// <param name="addressStr">IPアドレス文字列</param>
        /// <returns>変換IPアドレス</returns>
        public static UInt32 ConvertAddress(String addressStr)
        {
            UInt32 address = 0;
            String[] strAddress = addressStr.Split('.');
            if (strAddress.Length == 4)
            {
                address = ((UInt32)(byte.Parse(strAddress[0]) & 0xFF) << 24)
                    | ((UInt32)(byte.Parse(strAddress[1]) & 0xFF) << 16)
                    | ((UInt32)(byte.Parse(strAddress[2]) & 0xFF) << 8)
                    | ((UInt32)(byte.Parse(strAddress[3]) & 0xFF));
            }
            return address;
        }

        /// <summary>
        /// Returns a new array with the bytes in reverse order and leaves the input as it was.
        /// </summary>
        private static byte[] Convert(byte[] value)
        {
            int lLength = value.Length;
            byte[] ret = new byte[lLength];
            for (int count = 0; count < lLength; count++)
            {
                ret[count] = value[lLength - count - 1];
            }
            return ret;
        }
        #endregion

        #region パケット様式
        /// <summary>
        /// 問い合わせ要求のバイト順を取得/設定
        /// </summary>
        /// <param name="queryPacket"> </param>
        public static void Convert(ref MXCReqQueryPacket queryPacket)
        {
            // The nested header has its own overload, so each packet overload lists only its own
            // top-level scalar fields.
            Convert(ref queryPacket.header);
            queryPacket.size = Convert(queryPacket.size);
            queryPacket.pad = Convert(queryPacket.pad);
        }
        /// <summary>
        /// パケットデータヘッダーのバイト順を取得/設定
        /// </summary>
        /// <param name="header"></param>
        public static void Convert(ref MXCPacketHeader header)
        {
            // All four header fields are swapped, including check. So the CRC that
            // GXPacketMaker.MakeQueryPacket stores before conversion is also sent in network
            // order.
            header.size = Convert(header.size);
            header.version = Convert(header.version);
            header.command = Convert(header.command);
            header.check = Convert(header.check);
        }
        /// <summary>
        /// 機器保留中パケットのバイト順を取得/設定
        /// </summary>
        /// <param name="queryPacket"></param>
        public static void Convert(ref MXCAckQueryPacket queryPacket)
        {
            // The nested unit, network and connect blocks are handled by the overloads below.
            // Fields those overloads do not list, such as macAddress and host, keep the byte order
            // they arrived in.
            queryPacket.size = Convert(queryPacket.size);
            queryPacket.pad00 = Convert(queryPacket.pad00);
            Convert(ref queryPacket.header);
            queryPacket.key = Convert(queryPacket.key);
            queryPacket.pad01 = Convert(queryPacket.pad01);
            Convert(ref queryPacket.unitInfo);
            Convert(ref queryPacket.netConfig);
            Convert(ref queryPacket.connectInfo);
        }
        public static void Convert(ref MXCUnitInfo unitInfo)
        {
            // Only these five scalar fields are swapped. macAddress is not touched.
            unitInfo.size = Convert(unitInfo.size);
            unitInfo.type = Convert(unitInfo.type);
            unitInfo.option = Convert(unitInfo.option);
            unitInfo.style = Convert(unitInfo.style);
            unitInfo.serialNo = Convert(unitInfo.serialNo);
        }
        public static void Convert(ref MXCNetConfig netConfig)
        {
            netConfig.size = Convert(netConfig.size);
            netConfig.address = Convert(netConfig.address);
            netConfig.port = Convert(netConfig.port);
            netConfig.subMask = Convert(netConfig.subMask);
            netConfig.gateway = Convert(netConfig.gateway);
            netConfig.pad00 = Convert(netConfig.pad00);
            netConfig.autoIP = Convert(netConfig.autoIP);
            netConfig.autoDNS = Convert(netConfig.autoDNS);
            netConfig.registration = Convert(netConfig.registration);
            netConfig.pad01 = Convert(netConfig.pad01);
            netConfig.dnsNum = Convert(netConfig.dnsNum);
            // Swaps the first Const.SPNUM_DNS (2) dns entries in place. The dns array must be
            // non-null and hold at least two elements, or the indexing throws.
            for (int count = 0; count < Const.SPNUM_DNS; count++)
            {
                netConfig.dns[count] = Convert(netConfig.dns[count]);
            }
            // host, domain and the two domain suffix fields are not converted here.
            netConfig.domainsuffixNum = Convert(netConfig.domainsuffixNum);
        }
        public static void Convert(ref MXCConnectInfo connectInfo)
        {
            // The connection's host field is left as received.
            connectInfo.size = Convert(connectInfo.size);
            connectInfo.software = Convert(connectInfo.software);
            connectInfo.address = Convert(connectInfo.address);
            connectInfo.pad = Convert(connectInfo.pad);
        }
        /// <summary>
        /// ネットワーク設定要求
        /// </summary>
        /// <param name="reqNetConfig"></param>
        public static void Convert(ref MXCReqNetConfigPacket reqNetConfig)
        {
            // Network settings request: swaps the outer size, pads, key and serial number, then
            // the header and the nested network block.
            reqNetConfig.size = Convert(reqNetConfig.size);
            reqNetConfig.pad00 = Convert(reqNetConfig.pad00);
            Convert(ref reqNetConfig.header);
            reqNetConfig.key = Convert(reqNetConfig.key);
            reqNetConfig.pad01 = Convert(reqNetConfig.pad01);
            reqNetConfig.serialNo = Convert(reqNetConfig.serialNo);
            Convert(ref reqNetConfig.netConfig);
        }
        /// <summary>
        /// ネットワーク設定応答
        /// </summary>
        /// <param name="ackNetConfig"></param>
        public static void Convert(ref MXCAckNetConfigPacket ackNetConfig)
        {
            ackNetConfig.size = Convert(ackNetConfig.size);
            ackNetConfig.pad00 = Convert(ackNetConfig.pad00);
            Convert(ref ackNetConfig.header);
            // error is swapped here, before GXComm.ConfigDevice compares it with 0. A zero error
            // reads as zero in either byte order.
            ackNetConfig.error = Convert(ackNetConfig.error);
            ackNetConfig.pad01 = Convert(ackNetConfig.pad01);
            ackNetConfig.serialNo = Convert(ackNetConfig.serialNo);
            Convert(ref ackNetConfig.netConfig);
        }
        /// <summary>
        /// ７ｓｅｇ表示要求
        /// </summary>
        /// <param name="req7Segment"></param>
        public static void Convert(ref MXCReq7SegmentsPacket req7Segment)
        {
            // dispType and dispTime are swapped; GXPacketMaker sets them to 1 and 400. The pad01
            // and pad02 byte arrays are not part of this swap.
            req7Segment.size = Convert(req7Segment.size);
            req7Segment.pad00 = Convert(req7Segment.pad00);
            Convert(ref req7Segment.header);
            req7Segment.serialNo = Convert(req7Segment.serialNo);
            req7Segment.dispType = Convert(req7Segment.dispType);
            req7Segment.dispTime = Convert(req7Segment.dispTime);
        }
        /// <summary>
        /// ７ｓｅｇ表示応答
        /// </summary>
        /// <param name="ack7Segment"></param>
        public static void Convert(ref MXCAck7SegmentsPacket ack7Segment)
        {
            ack7Segment.size = Convert(ack7Segment.size);
            ack7Segment.pad00 = Convert(ack7Segment.pad00);
            Convert(ref ack7Segment.header);
            ack7Segment.serialNo = Convert(ack7Segment.serialNo);
            ack7Segment.pad01 = Convert(ack7Segment.pad01);
            ack7Segment.pad02 = Convert(ack7Segment.pad02);
        }
        /// <summary>
        /// 解除要求
        /// </summary>
        /// <param name="reqRelease"></param>
        public static void Convert(ref MXCReqReleasePacket reqRelease)
        {
            // The release request and reply convert only size, header, key or error, and serialNo.
            reqRelease.size = Convert(reqRelease.size);
            Convert(ref reqRelease.header);
            reqRelease.key = Convert(reqRelease.key);
            reqRelease.serialNo = Convert(reqRelease.serialNo);
        }
        /// <summary>
        /// 解除応答
        /// </summary>
        /// <param name="ackRelease"></param>
        public static void Convert(ref MXCAckReleasePacket ackRelease)
        {
            ackRelease.size = Convert(ackRelease.size);
            Convert(ref ackRelease.header);
            ackRelease.error = Convert(ackRelease.error);
            ackRelease.serialNo = Convert(ackRelease.serialNo);
        }
        #endregion
    }
}
