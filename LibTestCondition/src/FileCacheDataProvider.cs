/*
 * Reads scans back from a recorded data file for scan numbers no longer held in memory, and turns
 * raw scan bytes into per-channel values and statuses. Setup reads the file's main info once.
 * ReadData then reopens the file for each scan, finds the block holding the number, and reads one
 * scan or builds a filler scan for blocks flagged in their info. GetDataFromBuffer walks a scan
 * buffer channel by channel and scales integer values by each channel's decimal places.
 */
using System;
using System.IO;
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Test.Condition
{
    public class FileCacheDataProvider : FileDataProvider
    {
        private string filePath;
        /// <summary>
        /// Powers of ten indexed by decimal places, so deciPos must be 0 to 9.
        /// </summary>
        private static int[] deciPosRatios = new int[] {1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000};

        public FileCacheDataProvider()
        {
            this.markEnabled = false;
            this.filePath = "";
        }

        /// <summary>
        /// True only when the file exists, opens and its main info reads. The path is kept only
        /// once the reader has opened, and the reader is closed again.
        /// </summary>
        public bool Setup(string path)
        {
            bool result = File.Exists(path);

            if (result) {
                result = base.OpenReader(path);
                if (result) {
                    result = base.ReadMainInfo(false);
                    base.CloseReader();
                    this.filePath = path;
                }
            }
            return result;
        }

        /// <summary>
        /// Opens and closes the file on every call; any exception is logged and turns into false.
        /// </summary>
        public bool ReadData(long dataNo, out byte[] data)
        {
            bool result = true;

            data = null;
            try {
                result = base.OpenReader(this.filePath);
                if (result) {
                    int index = this.GetBlockIndex(dataNo);

                    if (this.comDataBlockList[index].dataInfoBlock.padding_1[0] == 1) {
                        data = GetLackScanData();
                    } else {
                        long blockPos, blockOffset;
                        this.GetComDataBlockPosOffset(index, dataNo, out blockPos, out blockOffset);
                        binaryFileReader.ReadScanDatas(blockPos, out data, (int)this.comDataBlockList[0].scanInfoBlock.dataSize, 1, blockOffset);
                    }
                    base.CloseReader();
                }
            } catch(Exception ex) {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.Error, ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Per channel the scan holds a 2-byte status, then the value, whose byte count is the low
        /// byte of the channel's allocation type. Every channel is walked to advance the offset,
        /// but only those in channelIndexes are collected, in ascending channel order rather than
        /// list order. An unknown type yields value 0 with status ALLOC_TYPE, and a boolean is 1
        /// for any non-zero byte.
        /// </summary>
        public static void GetDataFromBuffer(IDataProvider provider, System.Collections.Generic.List<short> channelIndexes, byte[] buffer, out System.Collections.Generic.List<double> valueList, out System.Collections.Generic.List<ushort> statusList)
        {
            valueList = new System.Collections.Generic.List<double>();
            statusList = new System.Collections.Generic.List<ushort>();

            int offset = 0;
            for (short i = 0; i < provider.TagNum; ++i) {
                IChannel ch = provider.GetChannel(i);

                ushort channelStatus = BitConverter.ToUInt16(buffer, offset);
                offset += 2;

                DataType allocType = DataTypeHelper.GetAllocDataType((DataType)ch.GetDataType());
                if (channelIndexes.Contains(i)) {
                    double dblData;
                    if (allocType == DataType.BOOL) {
                        byte data = (buffer[offset] > 0) ? (byte)1 : (byte)0;
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else if (allocType == DataType.INT16) {
                        short data = BitConverter.ToInt16(buffer, offset);
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else if (allocType == DataType.UINT16) {
                        ushort data = BitConverter.ToUInt16(buffer, offset);
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else if (allocType == DataType.INT32) {
                        int data = BitConverter.ToInt32(buffer, offset);
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else if (allocType == DataType.UINT32) {
                        uint data = BitConverter.ToUInt32(buffer, offset);
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else if (allocType == DataType.FLOAT) {
                        float data = BitConverter.ToSingle(buffer, offset);
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else if (allocType == DataType.DOUBLE) {
                        double data = BitConverter.ToDouble(buffer, offset);
                        dblData = TransDataByDeciPos(ch.GetDeciPos(), ch.GetDataType(), data);
                    } else {
                        channelStatus = (ushort)DataStatusEnum.ALLOC_TYPE;
                        dblData = 0;
                    }
                    valueList.Add(dblData);
                    statusList.Add(channelStatus);
                }
                offset += (int)allocType & 0xFF;
            }
        }

        /// <summary>
        /// Only integer types are scaled; floats, doubles and booleans pass through. Example: INT16
        /// raw 1234 with deciPos 2 gives 12.34.
        /// </summary>
        private static double TransDataByDeciPos(int deciPos, int dataType, double data)
        {
            double ret = data;
            switch (DataTypeHelper.GetAllocDataType((DataType)dataType)) {
                case DataType.INT16:
                case DataType.UINT16:
                case DataType.INT32:
                case DataType.UINT32:
                    if (deciPos > 0) {
                        ret = TransDeciPos(data, deciPos);
                    }
                    break;
            }
            return ret;
        }
        
        private static double TransDeciPos(double value, int deciPos)
        {
            return value / FileCacheDataProvider.deciPosRatios[deciPos];
        }


        /// <summary>
        /// Returns the last block whose start serial is not above dataNo. Example: with starts 0,
        /// 1000, 2000, dataNo 1500 stops at block 2 and returns 1, while dataNo 2500 finds no
        /// larger start and returns 2.
        /// </summary>
        private int GetBlockIndex(long dataNo)
        {
            int index = this.comDataBlockList.Count - 1;
            for (int i = 0; i < this.comDataBlockList.Count; ++i) {
                if (this.comDataBlockList[i].dataInfoBlock.startSerial > dataNo) {
                    index = i - 1;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// blockPos is the scan's position within its block. blockOffset is the fixed start offset
        /// computed from TagNum plus the header-reported sizes of all earlier blocks.
        /// </summary>
        private void GetComDataBlockPosOffset(int blockIndex, long dataNo, out long blockPos, out long blockOffset)
        {
            blockPos = dataNo - this.comDataBlockList[blockIndex].dataInfoBlock.startSerial;
            blockOffset = 176 + base.TagNum * 16;
            long offset = 0;
            for(int i = 0; i < blockIndex; ++i) {
                offset += this.comDataBlockList[i].blockHeader.size;
            }
            blockOffset += offset;
        }

        /// <summary>
        /// Builds a full-size scan with zeroed values; when the file stores statuses, each
        /// channel's leading bytes get PRE_CONNECT.
        /// </summary>
        private byte[] GetLackScanData()
        {
            byte[] scanData = new byte[GetScanSize()];

            byte[] statusData = BitConverter.GetBytes((int)DataStatusEnum.PRE_CONNECT);
            int offset = 0;
            for (int i = 0; i < base.TagNum; ++i) {
                byte[] tmp = new byte[channels[i].GetScanSize()];
                Array.Clear(tmp, 0, tmp.Length);
                if (this.dataStatusExist) {
                    Array.Copy(statusData, 0, tmp, 0, statusData.Length);
                }
                Array.Copy(tmp, 0, scanData, offset, tmp.Length);
                offset += tmp.Length;
            }

            return scanData;
        }
    }
}
