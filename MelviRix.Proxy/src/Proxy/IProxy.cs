/*
 * Defines the WCF service contract that ProxyClient calls over the channel ProxyExecutor builds.
 * The operations form three groups. MX100 and DA100 calls open a device by address, and each later
 * call takes the returned integer handle as its first argument. TM500 calls take no handle at all.
 * Out parameters come back in the reply message.
 */
using System;
using System.ServiceModel;

namespace MelviRix.Proxy
{
    ///<summary>
    /// （サービス）WCF通信のための（同期型）の
    /// 　インタフェース定義
    ///　　AsyncPattern=true　　非同期型の場合は必要
    ///　　AsyncPattern=false　 同期型の場合は不要
    ///</summary>

    [ServiceContract]
    public interface IProxy
    {
        //
        // MX100
        //
        [OperationContract]
        Int32 openMX100(String address, out Int32 errCode);

        /// <summary>
        /// Takes the handle returned by openMX100, as do the other MX100 operations below.
        /// </summary>
        [OperationContract]
        Int32 closeMX100(Int32 daqmx100);

        [OperationContract]
        Int32 measStartMX100(Int32 daqmx100);

        [OperationContract]
        Int32 measStopMX100(Int32 daqmx100);

        [OperationContract]
        Int32 toUnitSerialMX100(Int32 daqmx100, out String serialNo);

        [OperationContract]
        Int32 statusFIFOIntervalMX100(Int32 daqmx100, Int32 fifoNo);

        [OperationContract]
        Int32 moduleTypeMX100(Int32 daqmx100, Int32 moduleNo);

        [OperationContract]
        Int32 moduleChNumMX100(Int32 daqmx100, Int32 moduleNo);

        /// <summary>
        /// Returns the channel's settings through eight out parameters, all carried back in the
        /// reply.
        /// </summary>
        [OperationContract]
        Int32 GetChannelInfoMX100(Int32 daqmx100, Int32 chNo, out Int32 deciPos, out double rangeMin, out double rangeMax, out double min, out double max, out String tagNo, out String tagComment, out String unit);

        [OperationContract]
        Int32 measInstChMX100(Int32 daqmx100);

        /// <summary>
        /// Nothing is returned directly; value, valid and status all come back as out parameters.
        /// </summary>
        [OperationContract]
        void measGetDataMX100(Int32 daqmx100, Int32 chNo, out double value, out Int32 valid, out Int32 status);

        //
        // DA100
        //
        [OperationContract]
        Int32 openDA100(String address, out Int32 errCode);

        /// <summary>
        /// Takes the handle returned by openDA100; the DA100 operations name a channel by chType
        /// together with chNo.
        /// </summary>
        [OperationContract]
        Int32 closeDA100(Int32 daqda100);

        [OperationContract]
        double unitIntervalDA100(Int32 daqda100);

        [OperationContract]
        Int32 unitValidDA100(Int32 daqda100, Int32 unitNo);

        [OperationContract]
        Int32 moduleCodeDA100(Int32 daqda100, Int32 unitNo, Int32 moduleNo);

        [OperationContract]
        Int32 channelStatusDA100(Int32 daqda100, Int32 chType, Int32 chNo);

        [OperationContract]
        Int32 toChannelUnitDA100(Int32 daqda100, Int32 chType, Int32 chNo, out String unit);

        [OperationContract]
        Int32 channelPointDA100(Int32 daqda100, Int32 chType, Int32 chNo);

        [OperationContract]
        Int32 measInstChDA100(Int32 daqda100, Int32 chType);

        [OperationContract]
        void measGetDataDA100(Int32 daqda100, Int32 chType, Int32 chNo, out double value, out Int32 status);

        //
        // TM500
        //
        [OperationContract]
        Boolean TMOpen(String host, Int32 commType = 8);

        /// <summary>
        /// TM500 operations carry no handle, so the open connection is held on the service side
        /// between calls rather than named by the caller.
        /// </summary>
        [OperationContract]
        void TMClose();

        /// <summary>
        /// These default values apply only to callers typed as IProxy; ProxyClient's wrapper
        /// declares the same defaults of its own.
        /// </summary>
        [OperationContract]
        Boolean TMReceiveBlockData(out Byte[] buf, Int32 trimTailSize = 0, Int32 batchDataSize = 2048);

        [OperationContract]
        Boolean TMReceive(out String buf);

        [OperationContract]
        Boolean TMSend(String msg);
    }
}
