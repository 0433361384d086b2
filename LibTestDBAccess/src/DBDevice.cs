/*
 * Keeps device rows, their channel rows and the node row each device refers to in step through a
 * caller-supplied entity context, using DBNode for the node part and DataConvertor to map between
 * settings and rows. Writing methods hold the writer side of DBLocker.rwLock and reading methods
 * the reader side. Add and Insert call Delete while still inside their own writer lock. Import
 * takes no lock itself and calls GetItem, Delete and Insert one after another. SaveChanges
 * failures are logged and turned into a false result, not rethrown, and reads rebuild a
 * DeviceSetting from device, node and channels ordered by channel number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Log;
using MelviRix.Test.Base;
using System.Collections.ObjectModel;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Holds only static methods; none of them opens or disposes a context, so all changes stay in
    /// the caller's context until a SaveChanges here commits them.
    /// </summary>
    public class DBDevice
    {
        /// <summary>
        /// 插入设备信息
        /// </summary>
        public static bool Add(ConfigdataEntities context, DeviceSetting setting, out long addedID)
        {
            bool isSuccess = false;

            // The writer lock spans node insert, device insert and channel inserts, so callers
            // taking the reader lock cannot run between these steps.
            using (WriterLockWrapper rl = new WriterLockWrapper(DBLocker.rwLock))
            {
                // The node is added before the device row, and the value DBNode.Add returns is
                // stored in setting.RefID before the setting is converted into the device row.
                setting.RefID = DBNode.Add(context, setting);

                // addedID keeps -1 only when SaveChanges throws; if it returns, addedID is the
                // generated id even when the returned count is not 1.
                addedID = -1;

                TBDevice nddDevice = new TBDevice();
                DataConvertor.Convert(setting, nddDevice);
                // The id comes from DBGuid.MakeId rather than the database, so it is known before
                // saving and can be given to the channels as DevID.
                nddDevice.id = DBGuid.MakeId();
                context.TBDevice.AddObject(nddDevice);
                try
                {
                    // Success needs exactly one written entry, so any other change already pending
                    // in the context makes the count differ from 1 and the result false.
                    isSuccess = context.SaveChanges() == 1;
                    addedID = nddDevice.id;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }

                // Channels are saved only after the device row succeeds, since each channel takes
                // the device id as DevID; a channel save failure is logged, removes the device again
                // and makes the returned result false.
                if (isSuccess && setting.Channels != null)
                {
                    List<TBChannel> addedChannels = new List<TBChannel>();
                    foreach (DeviceChannelSetting dChSetting in setting.Channels)
                    {
                        TBChannel nddChannel = new TBChannel();
                        // Each channel setting is changed in place, so after the call the caller's
                        // DeviceChannelSetting objects carry the new channel and device ids.
                        dChSetting.ID = DBGuid.MakeId();
                        dChSetting.DevID = nddDevice.id;
                        DataConvertor.Convert(dChSetting, nddChannel);
                        context.TBChannel.AddObject(nddChannel);
                        addedChannels.Add(nddChannel);
                    }
                    try
                    {
                        context.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                        isSuccess = false;
                        // The unsaved channels are detached so the SaveChanges inside Delete does
                        // not try to write them again.
                        addedChannels.ForEach(context.Detach);
                        // Delete removes the device row and its node; its own result is not
                        // checked here.
                        Delete(context, nddDevice.id);
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// 删除设备信息
        /// </summary>
        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool isSuccess = false;

            using (WriterLockWrapper rl = new WriterLockWrapper(DBLocker.rwLock))
            {
                // SingleOrDefault throws if more than one device row has this id; with none, no
                // node is deleted.
                TBDevice device = context.TBDevice.Where(d => d.id == id).SingleOrDefault();
                if (device != null && device.id > 0)
                {
                    DBNode.Delete(context, device.nodeId);
                }

                // Channels and the device are only queued here and committed by the one
                // SaveChanges below.
                context.TBChannel.Where(c => c.deviceId == id).ToList().ForEach(context.DeleteObject);
                context.TBDevice.Where(d => d.id == id).ToList().ForEach(context.DeleteObject);

                try
                {
                    // Any written entry counts as success; if nothing with this id exists and
                    // nothing else is pending, zero entries are written and the result is false.
                    isSuccess = context.SaveChanges() >= 1;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }

            return isSuccess;
        }



        /// <summary>
        /// 更新设备信息
        /// </summary>
        public static bool Update(ConfigdataEntities context, DeviceSetting setting)
        {
            bool isSuccess = false;

            using (WriterLockWrapper rl = new WriterLockWrapper(DBLocker.rwLock))
            {
                List<TBChannel> allChannel = context.TBChannel.Where(c => c.deviceId == setting.ID).ToList();
                // setting.Channels must not be null, since Select is called on it without a check.
                HashSet<long> chNos = new HashSet<long>(setting.Channels.Select(c => (long)c.Channel.no).Distinct());
                // delete old channel
                foreach (TBChannel ch in allChannel)
                {
                    // Stored channels whose number is absent from the new settings are deleted.
                    // Example: stored 1, 2, 3 and new 2, 3, 4 delete 1, update 2 and 3, and add 4.
                    if (!chNos.Contains(ch.chNo))
                    {
                        context.DeleteObject(ch);
                    }
                }
                // update or insert channel
                Dictionary<long, TBChannel> readChannels = context.TBChannel.Where(c => c.deviceId == setting.ID).ToList().ToDictionary(c => c.chNo);
                // readChannels is keyed by chNo, so ToDictionary throws if two stored channels of
                // this device share a number; each incoming channel is matched by its number.
                foreach (DeviceChannelSetting dChSetting in setting.Channels)
                {
                    TBChannel channel = null;
                    // A matched channel keeps its stored id and deviceId, which are written back
                    // into the setting before its other fields overwrite the row.
                    if (readChannels.TryGetValue(dChSetting.Channel.no, out channel) && channel != null && channel.id > 0)
                    {
                        dChSetting.ID = channel.id;
                        dChSetting.DevID = channel.deviceId;
                        DataConvertor.Convert(dChSetting, channel);
                    }
                    else
                    {
                        // An unmatched channel becomes a new row with a fresh id and the device's
                        // id as DevID.
                        channel = new TBChannel();

                        dChSetting.ID = DBGuid.MakeId();
                        dChSetting.DevID = setting.ID;
                        DataConvertor.Convert(dChSetting, channel);
                        context.TBChannel.AddObject(channel);
                    }
                }

                // update device param
                TBDevice nddDevice = context.TBDevice.Where(d => d.id == setting.ID).SingleOrDefault();
                // If the device row is missing, nothing is saved and false is returned, while the
                // channel changes above stay queued in the context.
                if (nddDevice != null && nddDevice.id > 0)
                {
                    DBNode.Update(context, setting);

                    DataConvertor.Convert(setting, nddDevice);

                    try
                    {
                        // One SaveChanges commits the channel deletions, updates and inserts
                        // together with the device changes.
                        isSuccess = context.SaveChanges() >= 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Does the node and device part of Update but leaves every channel row as it is.
        /// </summary>
        public static bool UpdateInfo(ConfigdataEntities context, DeviceSetting setting)
        {
            bool isSuccess = false;

            using (WriterLockWrapper rl = new WriterLockWrapper(DBLocker.rwLock))
            {
                TBDevice nddDevice = context.TBDevice.Where(d => d.id == setting.ID).SingleOrDefault();
                if (nddDevice != null && nddDevice.id > 0)
                {
                    #region update node
                    DBNode.Update(context, setting);
                    #endregion

                    #region update device
                    DataConvertor.Convert(setting, nddDevice);
                    try
                    {
                        isSuccess = context.SaveChanges() >= 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }                    
                    #endregion
                }
             }
            return isSuccess;
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public static bool GetItem(ConfigdataEntities context, long id, out DeviceSetting setting)
        {
            bool isSuccess = false;
            // setting stays null and false is returned when no device row with a positive id is
            // found.
            setting = null;

            using (ReaderLockWrapper rl = new ReaderLockWrapper(DBLocker.rwLock))
            {
                DeviceSetting readSetting = new DeviceSetting();

                TBDevice device = context.TBDevice.Where(d => d.id == id).SingleOrDefault();
                if (device != null && device.id > 0)
                {
                    #region read device info
                    DataConvertor.Convert(device, readSetting);
                    #endregion

                    #region read node info
                    // The node fields are read into the same readSetting that holds the device
                    // fields.
                    DBNode.GetItem(context, device.nodeId, readSetting);
                    #endregion

                    #region read channels
                    // Channels are appended in ascending chNo; readSetting.Channels is used
                    // without a null check, so a new DeviceSetting must already provide the list.
                    foreach (TBChannel ch in context.TBChannel.Where(c => c.deviceId == id).OrderBy(ch => ch.chNo).ToList())
                    {
                        DeviceChannelSetting chSetting = new DeviceChannelSetting();
                        DataConvertor.Convert(ch, chSetting);                       

                        readSetting.Channels.Add(chSetting);
                    }
                    #endregion
                    setting = readSetting;
                    isSuccess = true;
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 获取系统中所有的设备及其对应的通道信息
        /// </summary>
        public static void GetItems(ConfigdataEntities context, out ObservableCollection<DeviceSetting> settingList)
        {
            // The inner join orders devices by their node's orderNo and leaves out any device
            // whose node row is not found.
            using (ReaderLockWrapper rl = new ReaderLockWrapper(DBLocker.rwLock))
            {
                ObservableCollection<DeviceSetting> devices = new ObservableCollection<DeviceSetting>();
                (from d in context.TBDevice
                 join n in context.TBNode on d.nodeId equals n.id
                 orderby n.orderNo
                 select d).ToList().ForEach(d =>
                     {
                         DeviceSetting setting;
                         // The result of GetItem is not checked, so for a device it cannot read,
                         // the null it leaves in setting is added to the list.
                         GetItem(context, d.id, out setting);
                         devices.Add(setting);
                     }
                    );
                settingList = devices;
            }
        }

        /// <summary>
        /// 获取设备信息，不获取设备通道信息
        /// </summary>
        public static bool GetItemWithoutChannels(ConfigdataEntities context, long id, out DeviceSetting setting)
        {
            bool isSuccess = false;
            setting = null;

            using (ReaderLockWrapper rl = new ReaderLockWrapper(DBLocker.rwLock))
            {
                DeviceSetting readSetting = new DeviceSetting();

                TBDevice device = context.TBDevice.Where(d => d.id == id).SingleOrDefault();
                if (device != null && device.id > 0)
                {
                    #region read device info
                    DataConvertor.Convert(device, readSetting);
                    #endregion

                    #region read node info
                    DBNode.GetItem(context, device.nodeId, readSetting);
                    #endregion

                    setting = readSetting;
                    isSuccess = true;
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 获取系统中所有的设备及其对应的通道信息
        /// </summary>
        public static void GetSimpleItems(ConfigdataEntities context, out ObservableCollection<DeviceSetting> settingList)
        {
            using (ReaderLockWrapper rl = new ReaderLockWrapper(DBLocker.rwLock))
            {
                ObservableCollection<DeviceSetting> devices = new ObservableCollection<DeviceSetting>();
                // MQTT没有通道
                List<TBDevice> nodeDevice = (from d in context.TBDevice
                                             join n in context.TBNode on d.nodeId equals n.id
                                             orderby n.orderNo
                                             select d).ToList();
                // Only the first MQTTGateway device in node order is read with its channels; every
                // later one is read without them.
                bool mqttDevLoaded = false;
                nodeDevice.ForEach(d =>
                {
                    
                    // The device type is the last comma-separated part of the address, used only
                    // when there are at least two parts. Example: "a,b,MQTTGateway" gives
                    // "MQTTGateway", while "MQTTGateway" alone gives "" and is read as an ordinary
                    // device.
                    String[] devTypeInfoArr = d.address.Split(',') ;
                    String devTypeStr = "";
                    if(devTypeInfoArr!=null&& devTypeInfoArr.Length>1)
                        devTypeStr=devTypeInfoArr[devTypeInfoArr.Length-1];
                    DeviceSetting setting;
                   
                    if(devTypeStr == "MQTTGateway")
                        {
                        if (mqttDevLoaded)
                        {
                            GetItemWithoutChannels(context, d.id, out setting);                            
                        }
                        else
                        {
                            GetItem(context, d.id, out setting);
                            mqttDevLoaded = true;
                        }
                    }
                    else
                        GetItem(context, d.id, out setting);
                            
                    
                    devices.Add(setting);
                    
                }
                ); 
                
                settingList = devices;
            }
        }

        /// <summary>
        /// 导入设备信息
        /// </summary>
        public static bool Import(ConfigdataEntities context, DeviceSetting setting, out bool replaced)
        {
            // Three outcomes: no readable stored device leads to a plain Insert, an equal stored
            // setting returns true without writing, and a differing one is replaced by delete then
            // insert.
            bool isSuccess = false;
            replaced = false;
            DeviceSetting readSetting = null;
            // The stored setting is read with its channels, so it serves both for the comparison
            // and as the copy restored if the replacement fails.
            if(GetItem(context, setting.ID, out readSetting) && readSetting != null)
            {
                if(!setting.IsDeviceConfigEqual(readSetting))
                {
                    isSuccess = Delete(context, setting.ID);
                    if (isSuccess)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Delete old device setting when import device, devId: {0}, old devName: {1}.",
                            setting.ID, readSetting.Name));
                    }

                    // The insert runs only after the delete succeeded; if the insert then fails,
                    // the old setting is inserted again so the device is not lost.
                    isSuccess = isSuccess && Insert(context, setting);
                    if (isSuccess)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Insert new device setting when import device, devId: {0}, new devName: {1}",
                            setting.ID, setting.Name));
                    }
                    else if (!GetItem(context, setting.ID, out _))
                    {
                        // The old setting is put back only when its device can no longer be read,
                        // meaning the delete took effect; the result of this Insert is not
                        // checked.
                        Insert(context, readSetting);
                    }

                    // replaced is true only when both the delete and the new insert succeeded.
                    replaced = isSuccess;
                }
                else
                {
                    // An equal configuration counts as success even though nothing is written.
                    isSuccess = true;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                        string.Format("DeviceSetting is equal, skip import device, devName: {0}, devId: {1}.", setting.Name, setting.ID));
                }
            }
            else
            {
                isSuccess = Insert(context, setting);
            }
            return isSuccess;
        }



        /// <summary>
        /// 插入设备以及通道信息
        /// </summary>
        public static bool Insert(ConfigdataEntities context, DeviceSetting setting)
        {
            // Unlike Add, Insert keeps the ids already present in the setting: no new device or
            // channel ids are made, and only each channel's DevID is set.
            bool isSuccess = false;

            using (WriterLockWrapper rl = new WriterLockWrapper(DBLocker.rwLock))
            {
                // If DBNode.Insert fails, no device or channel row is added and false is returned.
                isSuccess = DBNode.Insert(context, setting);
                if (isSuccess)
                {
                    TBDevice nddDevice = new TBDevice();
                    DataConvertor.Convert(setting, nddDevice);
                    context.TBDevice.AddObject(nddDevice);
                    try
                    {
                        // As in Add, success needs exactly one written entry for the device row.
                        isSuccess = context.SaveChanges() == 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }

                    if (isSuccess && setting.Channels != null)
                    {
                        List<TBChannel> addedChannels = new List<TBChannel>();
                        foreach (DeviceChannelSetting dChSetting in setting.Channels)
                        {
                            TBChannel nddChannel = new TBChannel();
                            // The channel keeps the ID already in its setting; only DevID is taken
                            // from the device row.
                            dChSetting.DevID = nddDevice.id;
                            DataConvertor.Convert(dChSetting, nddChannel);
                            context.TBChannel.AddObject(nddChannel);
                            addedChannels.Add(nddChannel);
                        }
                        try
                        {
                            // A failed channel save is logged, removes the device again and makes the
                            // method return false.
                            context.SaveChanges();
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Instance.WriteToLog(ex);
                            isSuccess = false;
                            // Detaching keeps the failed channels out of the SaveChanges that
                            // Delete performs.
                            addedChannels.ForEach(context.Detach);
                            Delete(context, nddDevice.id);
                        }
                    }
                }
            }
            return isSuccess;
        }

        private static bool ContainChannel(DeviceSetting setting, long chNo)
        {
            // True when exactly one channel has the number; SingleOrDefault throws if several
            // channels share it.
            return setting.Channels.Where(c => c.Channel.no == chNo).SingleOrDefault() != null;
        }
    }
}
