/*
 * Provides a base class for IDeviceComm drivers. The link, info and data methods are abstract.
 * SetConfig and UpdateChannelInfo keep the parameters and channels in protected fields, and the
 * optional features report no support. A derived driver overrides only the optional members it
 * supports, such as WriteData, recipes, ExecuteOnDevice or device search.
 */
using System;
using System.Collections.Generic;

using MelviRix.Log;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
    public abstract class DeviceCommBase : IDeviceComm
    {
        // ====================================================================
        // Implemention of IDeviceComm 
        public abstract bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null);
        public abstract bool Disconnect(IComm comm);

        public abstract bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id);

        public virtual bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
        {
            // comm and interval are not kept, and the call always succeeds. Derived classes can
            // read _commParam and _channels afterwards.
            _commParam = param;
            _channels = channels;
            return true;
        }
        public virtual void CheckChannelConfig(List<ChannelInfo> offlineChannels, List<bool> channelValids)
        {
            // Every slot of channelValids is set to true without looking at offlineChannels. The
            // caller sizes the list.
            for (int i = 0; i < channelValids.Count; i++)
            {
                channelValids[i] = true;
            }
        }

        public abstract bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib);
        public abstract bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels);
        public virtual void UpdateChannelInfo(List<ChannelInfo> channels)
        {
            // Keeps the caller's list object in place of the one stored by SetConfig.
            _channels = channels;
        }


        public abstract bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged);

        public virtual int WriteData(IComm comm, Dictionary<int, double> dataDict)
        {
            // The default writes nothing and reports 0 values written.
            return 0;
        }

        public virtual bool IsConfigRecipeEnabled()
        {
            return false;
        }
        public virtual bool ReadConfigRecipe(IComm comm, out byte[] recipe)
        {
            recipe = null;
            return false;
        }
        public virtual bool SetConfigRecipe(IComm comm, byte[] recipe)
        {
            return false;
        }

        public virtual bool ExecuteOnDevice(IComm comm, string command, out string recvMessage)
        {
            recvMessage = "";
            return false;
        }

        /// <summary>
        /// searching device capability
        /// </summary>
        /// <returns>can search or not</returns>
        public virtual bool CanSearchDevice()
        {
            return false;
        }

        /// <summary>
        /// search device in local network
        /// </summary>
        public virtual bool SearchDevices()
        {
            return false;
        }

        /// <summary>
        /// get searched device list
        /// </summary>
        /// <returns>device list</returns>
        public virtual List<DeviceBasicInfo> GetSearchedDevices()
        {
            return new List<DeviceBasicInfo>();
        }

        // ====================================================================
        // Member fields
        protected CommParam _commParam;
        /// <summary>
        /// _commParam stays null until SetConfig runs, while _channels starts as an empty list.
        /// </summary>
        protected List<ChannelInfo> _channels = new List<ChannelInfo>();
    }
}
