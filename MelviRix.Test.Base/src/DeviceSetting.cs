/*
 * Holds one registered device's settings on top of the common Node fields, together with its
 * channel settings and a byte payload in ext. IsDeviceConfigEqual compares two settings field by
 * field, then the ext bytes, then the channels in order, and ExtractOsciDevice turns ext into an
 * oscilloscope device object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelviRix.Osci;

namespace MelviRix.Test.Base
{
    public class DeviceSetting : Node
    {
        public Guid Guid { get; set; }
        public String DeviceType { get; set; }
        public String Address { get; set; }
        public String UserName { get; set; }
        public String UserID { get; set; }
        public String Password { get; set; }
        public String SerialNo { get; set; }
        public DateTime CheckTime { get; set; }
        public DateTime ValidTime { get; set; }
        public String Comment { get; set; }
        public Int32 Status { get; set; }
        public Int32 RefNum { get; set; }
        /// <summary>
        /// Holds the raw bytes handed to OsciDevice.CreateInstance; null means there is no
        /// oscilloscope data.
        /// </summary>
        public Byte[] ext { get; set; }

        public ObservableCollection<DeviceChannelSetting> Channels { get; set; }

        public DeviceSetting()
        {
            Guid = Guid.Empty;
            // Stores the hex text as its decimal string, which is the form ParseDeviceType reads
            // back with int.TryParse.
            DeviceType = Convert.ToInt32("04110111", 16).ToString();
            Address = "127.0.0.1,34316";
            UserName = "admin";
            UserID = "";
            Password = "";
            SerialNo = "";
            CheckTime = DateTime.MinValue;
            ValidTime = DateTime.MinValue;
            UpdateTime = DateTime.MinValue;
            Comment = "";
            Status = 0;
            RefNum = 0;
            ext = null;
            Channels = null;
        }

        // Envを参照してチャンネル設定を設定しなければいけない場合、IDではなく、DeviceSettingのChannelListでのインデックスと、DeviceChannelSettingの
        // 対応テーブル情報を返す
        public Dictionary<long, Tuple<int, DeviceChannelSetting>> MakeDeviceChDict()
        {
            // Channels must not be null here. Keys are channel IDs; if two channels share an ID,
            // the later one overwrites the earlier one and keeps its own index.
            Dictionary<long, Tuple<int, DeviceChannelSetting>> chDict = new Dictionary<long, Tuple<int, DeviceChannelSetting>>();
            for (int i = 0; i < Channels.Count; ++i)
            {
                DeviceChannelSetting ch = Channels[i];
                chDict[ch.ID] = Tuple.Create<int, DeviceChannelSetting>(i, ch);
            }
            return chDict;
        }

        /// <summary>
        /// Returns false for null. Status, RefNum, ParentID, ParentType, OwnerID, OrderNo and
        /// AccessableUserIDs are left out of the comparison.
        /// </summary>
        public bool IsDeviceConfigEqual(DeviceSetting other)
        {
            bool isConfigEqual = false;
            if (other != null)
            {
                // デバイスの基本情報比較
                isConfigEqual = (
                    Name == other.Name &&
                    ID == other.ID &&
                    Type == other.Type &&
                    DisplayName == other.DisplayName &&
                    CreateTime == other.CreateTime &&
                    UpdateTime == other.UpdateTime &&
                    RefID == other.RefID &&
                    Guid == other.Guid &&
                    DeviceType == other.DeviceType &&
                    Address == other.Address &&
                    UserName == other.UserName &&
                    UserID == other.UserID &&
                    Password == other.Password &&
                    SerialNo == other.SerialNo &&
                    CheckTime == other.CheckTime &&
                    ValidTime == other.ValidTime &&
					Comment == other.Comment);

                // ユーザー情報
                if (isConfigEqual)
                {
                    // Two null payloads count as equal, while one null and one non-null payload
                    // count as different. The byte loop stops at the first mismatch.
                    if ((ext != null) && (other.ext != null))
                    {
                        isConfigEqual = ext.Length == other.ext.Length;
                        for (int i = 0; i < ext.Length && isConfigEqual; i++)
                        {
                            isConfigEqual = (ext[i] == other.ext[i]);
                        }
                    }
                    else if ((ext != null) || (other.ext != null))
                    {
                        isConfigEqual = false;
                    }
                }

                // チャンネル情報
                if (isConfigEqual)
                {
                    // Channels are matched by position, so the same channels in a different order
                    // compare as unequal.
                    if ((Channels != null) && (other.Channels != null))
                    {
                        isConfigEqual = Channels.Count == other.Channels.Count;
                        for (int i = 0; i < Channels.Count && isConfigEqual; i++)
                        {
                            isConfigEqual = Channels[i].IsConfigEqual(other.Channels[i]);
                        }
                    }
                    else if ((Channels != null) || (other.Channels != null))
                    {
						// NG
						isConfigEqual = false;
                    }
                }
            }
            return isConfigEqual;
        }

        /// <summary>
        /// Returns null when ext is null; otherwise it returns whatever CreateInstance builds from
        /// the bytes.
        /// </summary>
        public OsciDevice ExtractOsciDevice()
        {
            OsciDevice device = null;
            if(ext != null)
            {
                device = OsciDevice.CreateInstance(ext);
            }
            return device;
        }
    }
}
