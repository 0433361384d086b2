/*
 * Copies values between database row objects (the TB types) and in-memory setting and model
 * objects, with one static Convert overload for each direction of each pair. Row-to-model
 * overloads overwrite the target's properties; for benches, terminals and devices they also reset
 * the child collection or channel to a new empty object, so children must be loaded separately.
 * Model-to-row overloads pack values that the row stores as bytes. Device credentials go into a
 * fixed-width UTF-16 login blob, node visibility into a byte array of 64-bit IDs, and test groups
 * and condition data go through those types' own byte methods. Each Make/Parse helper pair at the
 * end must agree on offsets and sizes for a round trip to work.
 */
using System;
using System.Linq;
using System.Text;

using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// All members are static, so the class holds no per-call state and is used without an
    /// instance.
    /// </summary>
    internal class DataConvertor
    {
        /// <summary>
        /// Byte width of each field in the login blob, which holds 40 UTF-16 code units.
        /// MakeLoginBlob and ParseLoginBlob write the offsets 80 and 160 as literals, so changing
        /// this constant alone would misalign the fields.
        /// </summary>
        private const int stringSize = 80;

        #region System Setting

        /// <summary>
        /// The row keeps the enum-typed values as integers and casts them back here. An integer
        /// with no matching enum member still casts without error.
        /// </summary>
        public static void Convert(TBSystemSetting dbData, SystemSetting setting)
        {            
            setting.ID = dbData.id;
            setting.ChIdentifier = (ChannelIdentifiers)dbData.identifier;
            setting.DefaultBaseTemperature = dbData.baseTemp;
            setting.DefaultInterval = dbData.interval;
            setting.TimeMode = (TrendTimeMode)dbData.timeMode;
        }

        public static void Convert(SystemSetting setting, TBSystemSetting dbData)
        {
            dbData.id = setting.ID;
            dbData.identifier = (int)setting.ChIdentifier;
            dbData.baseTemp = setting.DefaultBaseTemperature;
            dbData.interval = setting.DefaultInterval;
            dbData.timeMode = (int)setting.TimeMode;
        }

        #endregion

        /// <summary>
        /// Terminals is replaced with a new empty collection, so any terminals already on the
        /// setting are dropped. The reverse overload writes no terminals, so terminal rows go
        /// through the TBTerminal overloads.
        /// </summary>
        public static void Convert(TBBench dbData, BenchSetting setting){
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            setting.Comment = dbData.comment;
            setting.Terminals = new System.Collections.ObjectModel.ObservableCollection<BenchTerminalSetting>();
        }

        public static void Convert(BenchSetting setting, TBBench dbData){
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.comment = setting.Comment;
        }
        public static void Convert(TBTerminal dbData, BenchTerminalSetting setting)
        {
            setting.ID = dbData.id;
            setting.BenchID = dbData.benchId;
            setting.ChID = dbData.chId;
            setting.TerminalNo = dbData.terminalNo;
            setting.TerminalName = dbData.terminalName;
            // Channel is set to a new empty DeviceChannelSetting rather than looked up from chId,
            // so the caller must fill it afterwards.
            setting.Channel = new DeviceChannelSetting();
        }

        public static void Convert(BenchTerminalSetting setting, TBTerminal dbData){
            dbData.id = setting.ID;
            dbData.benchId = setting.BenchID;
            dbData.chId = setting.ChID;
            dbData.terminalNo = setting.TerminalNo;
            dbData.terminalName = setting.TerminalName;
        }

        #region Device
        public static void Convert(TBDevice dbData, DeviceSetting setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            // The stored GUID text must parse as a GUID: new Guid throws FormatException on a
            // malformed string and ArgumentNullException on null.
            setting.Guid = new Guid(dbData.guid);
            setting.DeviceType = dbData.devType;
            setting.Address = dbData.address;
            string userName, userId, password;
            // ParseLoginBlob reads 240 bytes from the login column, so a shorter blob makes
            // Encoding.GetString throw ArgumentOutOfRangeException.
            ParseLoginBlob(dbData.login, out userName, out userId, out password);
            setting.UserName = userName;
            setting.UserID = userId;
            setting.Password = password;
            setting.SerialNo = dbData.serialNo;
            setting.CheckTime = dbData.checkTime;
            setting.ValidTime = dbData.validTime;
            setting.Comment = dbData.comment;
            setting.Status = (int)dbData.status;
            setting.ext = dbData.ext;
            // The channel list starts empty here. Channel rows are converted one by one through
            // the TBChannel overload.
            setting.Channels = new System.Collections.ObjectModel.ObservableCollection<DeviceChannelSetting>();
        }

        public static void Convert(DeviceSetting setting, TBDevice dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.guid = setting.Guid.ToString();
            dbData.devType = setting.DeviceType;
            dbData.address = setting.Address;
            // Packs the three credential strings into one 240-byte blob that ParseLoginBlob can
            // split again.
            dbData.login = MakeLoginBlob(setting.UserName, setting.UserID, setting.Password);
            dbData.serialNo = setting.SerialNo;
            dbData.checkTime = setting.CheckTime;
            dbData.validTime = setting.ValidTime;
            dbData.comment = setting.Comment;
            dbData.status = setting.Status;
            // A null ext is stored as a zero-length array, so the row's ext column is never null
            // after this call.
            if (setting.ext != null)
            {
                dbData.ext = setting.ext;
            }
            else
            {
                dbData.ext = new byte[0];
            }
        }
        #endregion

        #region Device Channel
        /// <summary>
        /// Builds a fresh ChannelInfo rather than updating the existing one. The four numbered
        /// alarm columns are folded into arrays of exactly four elements.
        /// </summary>
        public static void Convert(TBChannel dbData, DeviceChannelSetting setting)
        {
            setting.ID = dbData.id;
            setting.DevID = dbData.deviceId;
            ChannelInfo channel = new ChannelInfo();
            channel.type = (int)dbData.type;
            channel.no = (int)dbData.chNo;
            channel.unit = dbData.unit;
            channel.tagNo = dbData.tagNo;
            channel.tagComment = dbData.tagComment;           
            channel.decimalPoint = (int)dbData.decimalPoint;
            
            channel.origMin = dbData.origMin;
            channel.origMax = dbData.origMax;
            channel.min = dbData.min;
            channel.max = dbData.max;
            channel.rangeMin = dbData.rangeMin;
            channel.rangeMax = dbData.rangeMax;

            // Alarm types are narrowed to short. The reverse overload writes them back into four
            // columns.
            channel.alarmTypes = new short[] {  
                (short)dbData.alarmType01,(short)dbData.alarmType02,(short)dbData.alarmType03,(short)dbData.alarmType04};

            channel.alarmValues = new double[] {  
                dbData.alarmValue01,dbData.alarmValue02,dbData.alarmValue03,dbData.alarmValue04};
            setting.Channel = channel;
        }


        /// <summary>
        /// setting.Channel is dereferenced on every line, so a setting with a null Channel throws
        /// NullReferenceException.
        /// </summary>
        public static void Convert(DeviceChannelSetting setting, TBChannel dbData)
        {
            dbData.id = setting.ID;
            dbData.deviceId = setting.DevID;
            dbData.type = setting.Channel.type;
            dbData.chNo = setting.Channel.no;
            dbData.unit = setting.Channel.unit;
            dbData.tagNo = setting.Channel.tagNo;
            dbData.tagComment = setting.Channel.tagComment;
            dbData.decimalPoint = setting.Channel.decimalPoint;
            dbData.origMin = setting.Channel.origMin;
            dbData.origMax = setting.Channel.origMax;
            dbData.min = setting.Channel.min;
            dbData.max = setting.Channel.max;
            dbData.rangeMin = setting.Channel.rangeMin;
            dbData.rangeMax = setting.Channel.rangeMax;
            // Each alarm slot falls back to 0 when the array is null or too short, and elements
            // after the fourth are ignored. For example, alarmTypes {3, 5} writes 3, 5, 0, 0.
            dbData.alarmType01 = (setting.Channel.alarmTypes != null && setting.Channel.alarmTypes.Length > 0) ? setting.Channel.alarmTypes[0] : 0;
            dbData.alarmType02 = (setting.Channel.alarmTypes != null && setting.Channel.alarmTypes.Length > 1) ? setting.Channel.alarmTypes[1] : 0;
            dbData.alarmType03 = (setting.Channel.alarmTypes != null && setting.Channel.alarmTypes.Length > 2) ? setting.Channel.alarmTypes[2] : 0;
            dbData.alarmType04 = (setting.Channel.alarmTypes != null && setting.Channel.alarmTypes.Length > 3) ? setting.Channel.alarmTypes[3] : 0;

            // Alarm values follow the same rule: a null or one-element array such as {12.5} writes
            // 12.5, 0, 0, 0.
            dbData.alarmValue01 = (setting.Channel.alarmValues != null && setting.Channel.alarmValues.Length > 0) ? setting.Channel.alarmValues[0] : 0;
            dbData.alarmValue02 = (setting.Channel.alarmValues != null && setting.Channel.alarmValues.Length > 1) ? setting.Channel.alarmValues[1] : 0;
            dbData.alarmValue03 = (setting.Channel.alarmValues != null && setting.Channel.alarmValues.Length > 2) ? setting.Channel.alarmValues[2] : 0;
            dbData.alarmValue04 = (setting.Channel.alarmValues != null && setting.Channel.alarmValues.Length > 3) ? setting.Channel.alarmValues[3] : 0;
        }
        #endregion

        #region Test Setting
        /// <summary>
        /// Copies every test column onto the full TestSetting, including the serialized groups and
        /// the extended setting bytes.
        /// </summary>
        public static void Convert(TBTest dbData, TestSetting setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;           
            setting.Status = (TestRunStatus)dbData.status;
            setting.Category = dbData.category;
            setting.ProductName = dbData.productName;                        
            setting.ProductType = dbData.productType;
            setting.ProductCategory = dbData.productCategory;
            setting.SampleNo = dbData.sampleNo;
            setting.ProductNo = dbData.productNo;
            setting.FileNo = dbData.fileNo;
            setting.ProjectNo = dbData.projectNo;
            setting.Tester = dbData.tester;
            setting.Confirmor = dbData.confirmor;
            setting.StartTime = dbData.startTime;
            setting.EndTime = dbData.endTime;
            setting.Comment = dbData.comment;
            setting.Interval = dbData.interval;
            setting.Ext01 = dbData.ext01;
            setting.Ext02 = dbData.ext02;
            setting.Ext03 = dbData.ext03;
            setting.Ext04 = dbData.ext04;
            setting.Ext05 = dbData.ext05;
            setting.InnerName = dbData.InnerName;
            setting.ClassName = dbData.ClassName;
            setting.DeviceIDs = dbData.DeviceIDs;
            setting.ProductMark = dbData.productMark;
            setting.ClientCompanyName = dbData.clientCompanyName;
            setting.MakerName = dbData.makerName;
            setting.TestCategory = dbData.testCategory;
            setting.SampleSource = dbData.sampleSource;
            setting.SampleNum = dbData.sampleNum;
            setting.SampleDate = dbData.sampleDate;
            setting.ProductDate = dbData.productDate;
            setting.SampleGotDate = dbData.sampleGotDate;
            setting.SampleStatus = dbData.sampleStatus;
            setting.SamplePlan = dbData.samplePlan;
            setting.TestRule = dbData.testRule;
            setting.TestLocation = dbData.testLocation;
            setting.ReportNo = dbData.reportNo;
            setting.AmbientTemperture = dbData.ambientTemperture;
            setting.AmbientHumidity = dbData.ambientHumidity;

            // Groups are rebuilt from the stored bytes by TestGroupSetting.ToObject, the inverse
            // of the GetBytes call in the reverse overload.
            setting.Groups = TestGroupSetting.ToObject(dbData.groups);
            setting.ExtSetting = dbData.setting;
        }

        /// <summary>
        /// Fills a lighter TestNode with only the subset of test columns it carries, such as
        /// identity, names, sample, timing, status and device IDs. The status goes through int
        /// before the enum cast.
        /// </summary>
        public static void Convert(TBTest dbData, TestNode node) {
            node.ID = dbData.id;
            node.RefID = dbData.nodeId;
            node.InnerName = dbData.InnerName;
            node.ClassName = dbData.ClassName;
            node.TestSampleNo = dbData.sampleNo;
            node.TestProductType = dbData.productType;
            node.TestCategory = dbData.testCategory;
            node.TestRule = dbData.testRule;
            node.Tester = dbData.tester;
            node.StartTime = dbData.startTime;
            node.EndTime = dbData.endTime;
            node.Interval = dbData.interval;
            node.Status = (TestRunStatus)(int)dbData.status;
            node.Comment = dbData.comment;
            node.DeivceIDs = dbData.DeviceIDs;

        }

        public static void Convert(TestSetting setting, TBTest dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.status = (int)setting.Status;
            dbData.category = setting.Category;
            dbData.productName = setting.ProductName;
            dbData.productType = setting.ProductType;
            dbData.productCategory = setting.ProductCategory;
            dbData.sampleNo = setting.SampleNo;
            dbData.productNo = setting.ProductNo;
            dbData.fileNo = setting.FileNo;
            dbData.projectNo = setting.ProjectNo;
            dbData.tester = setting.Tester;
            dbData.confirmor = setting.Confirmor;
            dbData.startTime = setting.StartTime;
            dbData.endTime = setting.EndTime;
            dbData.comment = setting.Comment;
            dbData.interval = setting.Interval;
            dbData.ext01 = setting.Ext01;
            dbData.ext02 = setting.Ext02;
            dbData.ext03 = setting.Ext03;
            dbData.ext04 = setting.Ext04;
            dbData.ext05 = setting.Ext05;
            // Serializes the group list back to bytes. The format is owned by TestGroupSetting, so
            // both directions must use its pair of methods.
            dbData.groups = TestGroupSetting.GetBytes(setting.Groups);
            dbData.setting = setting.ExtSetting;
            dbData.InnerName = setting.InnerName;
            dbData.ClassName = setting.ClassName;
            // Non-empty DeviceIDs are stored as given. Otherwise the IDs are derived from the
            // setting via ExtractUsedSlowDeviceIdList and formatted by FormatDeviceIdsStr. A null
            // DeviceIDs throws here on Length.
            if (setting.DeviceIDs.Length > 0)
            {
                dbData.DeviceIDs = setting.DeviceIDs;
            }
            else
            {
                dbData.DeviceIDs = TestSetting.FormatDeviceIdsStr(setting.ExtractUsedSlowDeviceIdList());
            }
            dbData.productMark = setting.ProductMark;
            dbData.clientCompanyName = setting.ClientCompanyName;
            dbData.makerName = setting.MakerName;
            dbData.testCategory = setting.TestCategory;
            dbData.sampleSource = setting.SampleSource;
            dbData.sampleNum = setting.SampleNum;
            dbData.sampleDate = setting.SampleDate;
            dbData.productDate = setting.ProductDate;
            dbData.sampleGotDate = setting.SampleGotDate;
            dbData.sampleStatus = setting.SampleStatus;
            dbData.samplePlan = setting.SamplePlan;
            dbData.testRule = setting.TestRule;
            dbData.testLocation = setting.TestLocation;
            dbData.reportNo = setting.ReportNo;
            dbData.ambientTemperture = setting.AmbientTemperture;
            dbData.ambientHumidity = setting.AmbientHumidity;
        }
        #endregion

        #region Directory Setting
        public static void Convert(TBDirectory dbData, TestDirectory setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            setting.Comment = dbData.comment;
        }

        public static void Convert(TestDirectory setting, TBDirectory dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.comment = setting.Comment;
        }
        #endregion

        #region Condition Setting

        public static void Convert(TBCondition dbData, ConditionSetting setting)
        {
            // RestoreData runs before the column copies, so the column values below win over
            // anything it sets on the same properties.
            setting.RestoreData(dbData.condition);
            setting.ID = dbData.id;
            setting.Type = (ConditionType)dbData.type;
            setting.Name = dbData.name;
            setting.ReferCriterion = dbData.@ref;
            setting.Description = dbData.description;
        }

        public static void Convert(ConditionSetting setting, TBCondition dbData)
        {
            dbData.id = setting.ID;
            dbData.type = (int)setting.Type;
            dbData.name = setting.Name;
            dbData.@ref = setting.ReferCriterion;
            dbData.description = setting.Description;
            // StoreData produces the bytes that RestoreData reads back in the other overload.
            dbData.condition = setting.StoreData();
        }
        #endregion

        #region Sys其他部分
        /// <summary>
        /// Permission columns have different names from the model: name maps to PermissionTitle and
        /// innerName to PermissionConstantName.
        /// </summary>
        public static void Convert(Permit setting, TBPermit dbData)
        {
            dbData.id = setting.id;
            dbData.PermissionTitle = setting.name;
            dbData.PermissionConstantName = setting.innerName;

        }

        public static void Convert(TBPermit dbData, Permit setting)
        {
            setting.id = dbData.id;
            setting.name = dbData.PermissionTitle;
            setting.innerName = dbData.PermissionConstantName;
        }

        /// <summary>
        /// The model's IsAdmin maps to the row's IsSuperAdmin. Both overloads copy the other user
        /// fields unchanged.
        /// </summary>
        public static void Convert(User setting, TBUser dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;
            dbData.FullName = setting.FullName;
            dbData.Password = setting.Password;
            dbData.Email = setting.Email;
            dbData.IsSuperAdmin = setting.IsAdmin;
        }

        public static void Convert(TBUser dbData, User setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
            setting.FullName = dbData.FullName;
            setting.Password = dbData.Password;
            setting.Email = dbData.Email;
            setting.IsAdmin = dbData.IsSuperAdmin;
        }
        /// <summary>
        /// Only the two identifiers are mapped for roles. No other role data passes through these
        /// overloads.
        /// </summary>
        public static void Convert(Role setting, TBRole dbData)
        {
            dbData.id = setting.ID;
            dbData.nodeId = setting.RefID;

        }

        public static void Convert(TBRole dbData, Role setting)
        {
            setting.ID = dbData.id;
            setting.RefID = dbData.nodeId;
        }

        /// <summary>
        /// The node's RefID becomes the row's id; Node has no separate ID here. The visibility list
        /// is packed into 8 bytes per user ID.
        /// </summary>
        public static void Convert(Node setting, TBNode dbData)
        {
            dbData.id = setting.RefID;
            dbData.type = setting.Type;
            dbData.parentId = setting.ParentID;
            dbData.parentType = setting.ParentType;
            dbData.name = setting.Name;
            dbData.createTime = setting.CreateTime;
            dbData.updateTime = setting.UpdateTime;
            dbData.ownerId = setting.OwnerID;
            dbData.orderNo = setting.OrderNo;            
            dbData.visibility = MakeLongArrayBuffer(setting.AccessableUserIDs);
        }

        public static void Convert(TBNode dbData, Node setting)
        {
            setting.RefID = dbData.id;
            setting.Type = dbData.type;
            setting.ParentID = dbData.parentId;
            setting.ParentType = dbData.parentType;
            setting.Name = dbData.name;
            setting.CreateTime = dbData.createTime;
            setting.UpdateTime = dbData.updateTime;
            setting.OwnerID = dbData.ownerId;
            setting.OrderNo = dbData.orderNo;            
            // A null or empty visibility column means all users (User.AllUserID). The -1 marker is
            // dropped, so an empty list saved earlier as [-1] reads back as an empty list, not as
            // all users.
            setting.AccessableUserIDs = ParseLongArrayBuffer(dbData.visibility);
        }
        #endregion

        #region Helper
        /// <summary>
        /// The blob is 240 bytes with three 80-byte fields at offsets 0, 80 and 160. Each field
        /// holds UTF-16 text padded with zero bytes. For example, "ab" fills the first field with
        /// 61 00 62 00 followed by 76 zeros.
        /// </summary>
        private static byte[] MakeLoginBlob(string userName, string userId, string password)
        {
            byte[] data = new byte[110 + 110 + 20];
            byte[] userNameBuff = MakeStringBuffer(userName, stringSize);
            byte[] userIdBuff = MakeStringBuffer(userId, stringSize);
            byte[] passwordBuff = MakeStringBuffer(password, stringSize);
            System.Array.Copy(userNameBuff, 0, data, 0, stringSize);
            System.Array.Copy(userIdBuff, 0, data, 80, stringSize);
            System.Array.Copy(passwordBuff, 0, data, 80 + 80, stringSize);
            return data;
        }

        private static void ParseLoginBlob(byte[] buffer, out string userName,
            out string userId, out string password)
        {
            userName = ParseStringBuffer(buffer, 0, stringSize);
            userId = ParseStringBuffer(buffer, 80, stringSize);
            password = ParseStringBuffer(buffer, 80 + 80, stringSize);
        }

        /// <summary>
        /// Encodes s as little-endian UTF-16 into exactly size bytes. Longer text is cut at size
        /// bytes and shorter text is followed by zeros, which ParseStringBuffer reads as the end. A
        /// null s makes GetBytes throw.
        /// </summary>
        private static byte[] MakeStringBuffer(string s, int size)
        {
            byte[] data = new byte[size];
            byte[] str = Encoding.Unicode.GetBytes(s);
            if (data.Length < str.Length)
            {
                System.Array.Copy(str, data, data.Length);
            }
            else
            {
                System.Array.Copy(str, data, str.Length);
                for (int i = str.Length; i < data.Length; i++)
                {
                    data[i] = 0;
                }
            }
            return data;
        }

        /// <summary>
        /// Decodes size bytes starting at index and cuts at the first NUL character. With size 80,
        /// a field holding 61 00 62 00 and then zeros yields "ab". Text that itself contains a NUL
        /// character is cut at that point.
        /// </summary>
        private static string ParseStringBuffer(byte[] buffer, int index, int size)
        {
            string s = Encoding.Unicode.GetString(buffer, index, size);
            int end = s.IndexOf('\0');
            if (end < 0)
            {
                return s;
            }
            return s.Substring(0, end);
        }

        /// <summary>
        /// Writes each ID as 8 bytes in BitConverter's machine byte order. For example, [5, 7]
        /// becomes a 16-byte buffer. An empty list gets -1 appended in place, on the caller's own
        /// list, so the result is never empty.
        /// </summary>
        private static byte[] MakeLongArrayBuffer(System.Collections.Generic.List<long> data)
        {
            if (data.Count <= 0)
            {
                data.Add(-1);
            }
            int size = sizeof(long);
            byte[] buffer = new byte[size * data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                System.Array.Copy(BitConverter.GetBytes(data[i]), 0, buffer, i * size, size);
            }
            return buffer;
        }

        /// <summary>
        /// Reads 8-byte steps and skips the -1 marker. The buffer length must be a multiple of 8,
        /// or BitConverter.ToInt64 throws ArgumentException on the trailing bytes.
        /// </summary>
        private static System.Collections.Generic.List<long> ParseLongArrayBuffer(
            byte[] buffer)
        {
            var data = new System.Collections.Generic.List<long>();
            int size = sizeof(long);
            if (buffer == null || buffer.Length == 0)
            {
                data.Add(User.AllUserID);
                return data;
            }
            for (int i = 0; i < buffer.Length; i += size)
            {
                var id = BitConverter.ToInt64(buffer, i);
                if (id != -1)
                {
                    data.Add(id);
                }
            }
            return data;
        }

        /// <summary>
        /// Collects each distinct channel DevID across all groups in the order first seen, skipping
        /// groups whose channel list is null or empty. A null Groups throws on enumeration.
        /// </summary>
        private static System.Collections.Generic.List<long> MakeUsedDeviceIDList(
            TestSetting setting)
        {
            var data = new System.Collections.Generic.List<long>();
            foreach (var g in setting.Groups)
            {
                if (g.Channels == null || g.Channels.Count <= 0)
                {
                    continue;
                }
                foreach (var c in g.Channels)
                {
                    if (!data.Contains(c.DevID))
                    {
                        data.Add(c.DevID);
                    }
                }
            }
            return data;
        }
        #endregion
    }
}
