/*
 * Sizes the release of the oldest records in a bounded buffer and reports how much room is left.
 * Removal never takes less than a tenth of the maximum once the maximum is exceeded, and is
 * rounded up to whole compression groups.
 */
using System;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    class DataReleaseAlgorithm
    {
        /// <summary>
        /// 削除するデータ数を計算する
        /// </summary>
        /// <paramref name="maxBufferNum">最大バッファ数</paramref>
        /// <paramref name="currentDataNum">現在のデータ数</paramref>
        /// <returns>削除必要データ数</returns>
        public static int CalcDataNumToRemove(int maxBufferNum, int currentDataNum)
        {
            /******************************************************
             ○データ削除方針。
             利用可能バッファ数が少なくなった場合に、古くなったデータを削除する。
             削除対象とするデータ数は、最大バッファ数の10%となるデータ。
             例えば、最大受信データ数＝1000,000データで圧縮倍率10倍の場合は、
             マージン＝0.3 x 1000,000/10（圧縮倍率）で、10,000データ分の余裕を持っているので、
             平均スキャン250ms（一秒間に4データ）の場合だと、約1時間分先の情報がアクセシビリティとして保障されていることになる。
            ******************************************************/

            var releaseDataNum = 0;
            var exceedVal = currentDataNum - maxBufferNum; // 超えている分

            if (0 < exceedVal)
            {
                // With max 1000 and current 1050, the excess is 50 and the floor is 100, so 100 is
                // taken. That count is then rounded up to the next multiple of dataNumToCompress.
                releaseDataNum = Math.Max(GetMinReleaseNum(maxBufferNum), exceedVal);

                var compLv = ChannelData<float>.dataNumToCompress; // 1つの圧縮データが代表するデータ数
                if ((releaseDataNum / compLv) * compLv < releaseDataNum)
                    releaseDataNum = (releaseDataNum / compLv + 1) * compLv;
            }

            return releaseDataNum;
        }

        /// <summary>
        /// 現在のデータ数を元に利用可能バッファ数を計算する
        /// </summary>
        /// <paramref name="maxBufferNum">最大バッファ数</paramref>
        /// <paramref name="currentDataNum">現在のデータ数</paramref>
        /// <paramref name="reserveDataIndex">次に保持するデータのインデックス</paramref>
        /// <returns></returns>
        public static int CalcAvailableCapacity(int maxBufferNum, int currentDataNum, int reserveDataIndex)
        {
            int availableCapacity = int.MaxValue;

            // A negative reserve index means no limit and returns int.MaxValue.
            if (reserveDataIndex >= 0)
            {
                var marginDataNum = GetMinReleaseNum(maxBufferNum);

                /* 次に残すデータが最小リリースよりも古い場合は、リリースされる分はカウントしない */
                if (reserveDataIndex < marginDataNum)
                {
                    // With max 1000 and current 950, reserve 50 gives 50 because it is under the
                    // 100 margin. Reserve 150 gives 200, because the records before it count as
                    // releasable.
                    availableCapacity = maxBufferNum - currentDataNum;
                }
                else
                {
                    availableCapacity = maxBufferNum - currentDataNum + reserveDataIndex;
                }
            }
            return availableCapacity;
        }

        private static int GetMinReleaseNum(int maxBufferNum)
        {
            return maxBufferNum / 10;
        }
    }
}
