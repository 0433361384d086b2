/*
 * Stores per-channel sensor associations and correction values, and serializes them to a versioned
 * binary form written by BinaryWriter. DeviceExtSetting writes version 0, a channel count, and
 * then each channel's bytes prefixed by their length. DeviceChannelExtSetting writes its own
 * version 0, its channel number, its sensor type string, and a counted list of three-float
 * correction records. Each class's ParseSetting reverses its GetSettingBytes, reading fields in
 * the same order. Either ParseSetting returns a default-filled object when it finds a version
 * other than 0.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 通道关联传感器的设置信息
    /// </summary>
    public class DeviceExtSetting
    {
        /// <summary>
        /// 获取或设置通道的关联传感器
        /// </summary>
        public ObservableCollection<DeviceChannelExtSetting> Channels { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DeviceExtSetting()
        {
            // The collection starts empty so that GetSettingBytes can read Count without a null
            // check.
            Channels = new ObservableCollection<DeviceChannelExtSetting>();
        }

        /// <summary>
        /// 获取当前设置的二进制表示
        /// </summary>
        /// <returns></returns>
        public Byte[] GetSettingBytes()
        {
            MemoryStream mBuffer = new MemoryStream();
            BinaryWriter bWriter = new BinaryWriter(mBuffer);
            // The version tag is written as a 4-byte int, and ParseSetting only decodes version 0.
            bWriter.Write(0); //版本号

            // channels
            bWriter.Write(Channels.Count);
            // Each channel blob is length-prefixed so the reader can slice exactly its bytes. A
            // channel with an empty sensor type and no corrections takes 4+4+1+4 = 13 bytes, or 17
            // with its prefix.
            for (int z = 0; z < Channels.Count; z++)
            {
                Byte[] channelBytes = Channels[z].GetSettingBytes();
                bWriter.Write(channelBytes.Length);
                bWriter.Write(channelBytes);
            }

            // MemoryStream.ToArray still works after Close and returns all bytes written.
            mBuffer.Close();
            return mBuffer.ToArray();
        }

        /// <summary>
        /// 从指定的二进制数据中解析并恢复设置
        /// </summary>
        /// <param name="data">二进制数据</param>
        /// <returns>包含恢复的设置的对象</returns>
        static public DeviceExtSetting ParseSetting(Byte[] data)
        {
            DeviceExtSetting setting = new DeviceExtSetting();

            // Null or empty data returns an empty setting. Data that ends early makes BinaryReader
            // throw EndOfStreamException.
            if (data!=null && data.Length > 0)
            {
                BinaryReader bReader = new BinaryReader(new MemoryStream(data));
                
                int version = bReader.ReadInt32();
                // Any other version leaves Channels empty.
                if (version == 0)
                {
                    setting.Channels.Clear();
                    int chNum = bReader.ReadInt32();
                    for (int z = 0; z < chNum; z++)
                    {
                        int bytesNum = bReader.ReadInt32();
                        // ReadBytes consumes exactly the prefixed length, so the outer stream is
                        // positioned at the next entry whatever the channel parser reads.
                        DeviceChannelExtSetting cs = DeviceChannelExtSetting.ParseSetting(bReader.ReadBytes(bytesNum));
                        setting.Channels.Add(cs);
                    }
                }
            }
            return setting;
        }
    }

    /// <summary>
    /// 通道关联设置
    /// </summary>
    public class DeviceChannelExtSetting
    {
        /// <summary>
        /// 通道号
        /// </summary>
        public int ChNo { get; set; }

        /// <summary>
        /// 传感器类型
        /// </summary>
        public string SensorType { get; set; }

        /// <summary>
        /// 通道的矫正信息（寄存原始变换值、仪器矫正、温度矫正信息）
        /// </summary>
        public ObservableCollection<CorrectInfo> Corrections { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DeviceChannelExtSetting()
        {
            ChNo = 0;
            SensorType = "";
            Corrections = new ObservableCollection<CorrectInfo>();
        }
     
        /// <summary>
        /// 获取通道扩展设置的二进制表示形式
        /// </summary>
        /// <returns></returns>
        public Byte[] GetSettingBytes()
        {
            MemoryStream mBuffer = new MemoryStream();
            BinaryWriter bWriter = new BinaryWriter(mBuffer);
            // This is the channel record's own version tag, separate from the outer one.
            bWriter.Write(0); //版本号

            bWriter.Write(ChNo);
            // Write(string) emits a 7-bit-encoded length followed by UTF-8 bytes, which ReadString
            // reverses. A null SensorType makes this call throw ArgumentNullException.
            bWriter.Write(SensorType);

            // corrections
            bWriter.Write(Corrections.Count);
            for (int z = 0; z < Corrections.Count; z++)
            {
                // Each correction takes 12 bytes: three 4-byte floats in this fixed order, which
                // ParseSetting reads back in the same order.
                bWriter.Write(Corrections[z].OriginValue);
                bWriter.Write(Corrections[z].InstrumentCorrection);
                bWriter.Write(Corrections[z].TCCorrection);
            }

            mBuffer.Close();
            return mBuffer.ToArray();
        }

        /// <summary>
        /// 解析并恢复通道的扩展设置信息
        /// </summary>
        /// <param name="data">通道扩展设置的二进制数据</param>
        /// <returns>恢复后的设置信息</returns>
        static public DeviceChannelExtSetting ParseSetting(Byte[] data)
        {
            DeviceChannelExtSetting outSetting = new DeviceChannelExtSetting();

            // The data must be non-null and hold at least the 4-byte version. The outer parser
            // passes each length-prefixed slice here.
            BinaryReader bReader = new BinaryReader(new MemoryStream(data));

            int version = bReader.ReadInt32();
            // A non-zero version returns the defaults: ChNo 0, an empty sensor type and no
            // corrections.
            if (version == 0)
            {
                outSetting.ChNo = bReader.ReadInt32();
                outSetting.SensorType = bReader.ReadString();
                outSetting.Corrections.Clear();

                int corrNum = bReader.ReadInt32();
                for (int z = 0; z < corrNum; z++)
                {
                    CorrectInfo info = new CorrectInfo();
                    info.OriginValue = bReader.ReadSingle();
                    info.InstrumentCorrection = bReader.ReadSingle();
                    info.TCCorrection = bReader.ReadSingle();
                    outSetting.Corrections.Add(info);
                }
            }
            return outSetting;
        }
    }

    /// <summary>
    /// 通道的矫正信息（寄存原始变换值、仪器矫正、温度矫正信息）
    /// </summary>
    public class CorrectInfo
    {
        /// <summary>
        /// 矫正前的原始变换值
        /// </summary>
        public float OriginValue { get; set; }

        /// <summary>
        /// 仪器矫正
        /// </summary>
        public float InstrumentCorrection { get; set; }

        /// <summary>
        /// 温度矫正
        /// </summary>
        public float TCCorrection { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CorrectInfo()
        {
            OriginValue = 0.0f;
            InstrumentCorrection = 0.0f;
            TCCorrection = 0.0f;
        }
    }
}
