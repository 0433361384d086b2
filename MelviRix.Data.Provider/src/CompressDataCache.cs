/*
 * Caches one summary value per fixed-size block of consecutive raw data numbers, so that range
 * queries can merge stored block summaries instead of rescanning every raw item. The caller
 * supplies two callbacks: one computes a summary from raw data for an inclusive number range, and
 * the other merges two summaries. CompressData appends summaries for complete blocks up to a given
 * number, and RecompressData refreshes blocks that are already stored. OnHeadDataExpired,
 * AdjustStartDataNo and AdjustCompressOffset drop blocks when the valid raw range or the block
 * alignment changes. GetCompressData answers a query by merging raw-computed summaries for the
 * unaligned edges with the stored block summaries between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// 圧縮データのキャッシュクラス
    /// 生データから圧縮データを生成して、格納する。
    /// </summary>
    public class CompressDataCache<TCompressData>
    {
        /// <summary>
        /// Must return the summary of raw items startNo through endNo, both inclusive; it is also
        /// called for ranges that are not block-aligned, such as query edges.
        /// </summary>
        public delegate TCompressData CalcCompressData(long startNo, long endNo);
        /// <summary>
        /// GetCompressData folds pieces left to right in this order: the raw head range, then the
        /// raw tail range, then blocks by ascending index.
        /// </summary>
        public delegate TCompressData MergeCompressData(TCompressData a, TCompressData b);

        /// <summary>
        /// First raw data number that is still valid; the first stored block starts at the smallest
        /// aligned number not below it.
        /// </summary>
        long _validStartDataNo;
        CalcCompressData _calcFunc;
        MergeCompressData _mergeFunc;
        /// <summary>
        /// Entry i summarizes numbers first + i*CompressRatio through first + (i+1)*CompressRatio -
        /// 1, where first comes from CalcFirstCompressDataStartNo; entries are contiguous with no
        /// gaps.
        /// </summary>
        List<TCompressData> _compressDataList;

        /// <summary>
        /// Number of raw items per block; it is used as a divisor throughout, so it must not be
        /// zero.
        /// </summary>
        public int CompressRatio { get; private set; }
        /// <summary>
        /// Block starts are the numbers congruent to this offset modulo CompressRatio.
        /// </summary>
        public int CompressOffset { get; private set; }


        /// <summary>
        /// The block list starts empty; nothing is computed until CompressData is called.
        /// </summary>
        public CompressDataCache(
            int compressRatio, int compressOffset,
            long startDataNo,
            CalcCompressData calcFunc, MergeCompressData mergeFunc)
        {
            this.CompressRatio = compressRatio;
            this.CompressOffset = compressOffset;
            this._validStartDataNo = startDataNo;
            this._calcFunc = calcFunc;
            _mergeFunc = mergeFunc;

            _compressDataList = new List<TCompressData>();
        }


        public void CompressData(long endDataNo)
        {
            // Resumes right after the stored blocks, e.g. with the first block at 2000, 3 blocks
            // stored and ratio 1000, the next candidate block is 5000 through 5999.
            long startDataNoToCompress = CalcFirstCompressDataStartNo() + _compressDataList.Count * CompressRatio;
            long endDataNoToCompress = startDataNoToCompress + CompressRatio - 1;

            // Only complete blocks are stored: with the next block at 5000-5999 and endDataNo
            // 6500, one block is added and 6000-6500 waits for a later call.
            while (endDataNo >= endDataNoToCompress)
            {
                TCompressData cData = _calcFunc(startDataNoToCompress, endDataNoToCompress);

                _compressDataList.Add(cData);

                startDataNoToCompress += CompressRatio;
                endDataNoToCompress += CompressRatio;
            }
        }


        /// <summary>
        /// 現在格納されている圧縮データを再計算し、再設定する
        /// </summary>
        public void RecompressData(long startDataNo, long endDataNo)
        {
            // An empty or reversed range does nothing.
            if (endDataNo >= startDataNo)
            {
                long firstDataNo = CalcFirstCompressDataStartNo();
                // These are the indices of the blocks containing the range bounds; indices below
                // zero are skipped and the loop stops at the first index not yet stored, so this
                // method never adds blocks.
                int startIndex = (int)((startDataNo - firstDataNo) / CompressRatio);
                int endIndex = (int)((endDataNo - firstDataNo) / CompressRatio);

                for (int lngl = startIndex; lngl <= endIndex; lngl++)
                {
                    if (lngl < _compressDataList.Count)
                    {
                        if (lngl < 0)
                            continue;

                        // Recomputes the whole block, not just the overlapping part, e.g. index 2
                        // with first 0 and ratio 1000 covers 2000-2999.
                        TCompressData cData = _calcFunc(firstDataNo + lngl * CompressRatio, firstDataNo + ((lngl + 1) * CompressRatio) - 1);

                        _compressDataList[lngl] = cData;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 降次圧縮リストの先頭を削除する
        /// </summary>
        public void OnHeadDataExpired(long newStartDataNo)
        {
            // The new start must be strictly greater; an equal or smaller value throws.
            if (newStartDataNo > _validStartDataNo)
            {
                long firstDataNo = CalcFirstCompressDataStartNo();
                // Example with ratio 1000 and offset 0: old start 1500 gives first block 2000, new
                // start 3200 gives 4000, so blocks 2000-2999 and 3000-3999 are removed from the
                // front.
                long newFirstDataNo = CalcFirstCompressDataStartNo(newStartDataNo);

                // When both starts round up to the same block, no block is dropped and only the
                // valid start moves.
                if (newFirstDataNo > firstDataNo)
                {
                    // Both starts are block-aligned, so the difference is a whole number of
                    // blocks. If fewer blocks exist than that, all of them are removed.
                    int numToRemove = (int)((newFirstDataNo - firstDataNo) / CompressRatio);
                    if (_compressDataList.Count >= numToRemove)
                    {
                        _compressDataList.RemoveRange(0, numToRemove);
                    }
                    else
                    {
                        _compressDataList.Clear();
                    }
                }
                _validStartDataNo = newStartDataNo;
            }
            else
            {
                throw new Exception("New start data No should not be smaller than the current one.");
            }
        }

        /// <summary>
        /// A new offset shifts every block boundary, so all stored blocks are discarded; passing
        /// the same offset keeps them.
        /// </summary>
        public void AdjustCompressOffset(int newCompressOffset)
        {
            if (this.CompressOffset != newCompressOffset)
            {
                _compressDataList.Clear();
                this.CompressOffset = newCompressOffset;
            }
        }

        /// <summary>
        /// 降次圧縮リストの先頭位置を調整する
        /// </summary>
        public void AdjustStartDataNo(long newStartDataNo)
        {
            // Any change, forward or backward, discards every block, unlike OnHeadDataExpired,
            // which keeps the blocks that remain valid.
            if (_validStartDataNo != newStartDataNo)
            {
                _compressDataList.Clear();
                _validStartDataNo = newStartDataNo;
            }
        }


        public TCompressData GetCompressData(long startDataNo, long endDataNo)
        {
            // Returned unchanged when startDataNo is greater than endDataNo.
            TCompressData result = default(TCompressData);

            if(startDataNo <= endDataNo)
            {
                if (_compressDataList.Any())
                {
                    // 圧縮データが取得できない部分は生データから取得
                    long firstCompressedDataNo = CalcFirstCompressDataStartNo();
                    // Last raw number covered by stored blocks, e.g. first 2000, 3 blocks and
                    // ratio 1000 give 4999.
                    long lastCompressedDataNo = firstCompressedDataNo + CompressRatio * _compressDataList.Count() - 1;

                    List<Tuple<long, long>> rawDataRanges;
                    int compressedDataStartIndex, compressedDataEndIndex;
                    // Splits the request into raw edge ranges plus a run of stored block indices.
                    CalcPositionsToCalcMinMax(startDataNo, endDataNo, firstCompressedDataNo, lastCompressedDataNo,
                        CompressRatio, out rawDataRanges, out compressedDataStartIndex, out compressedDataEndIndex);

                    // Records whether result holds a value yet: the first piece is taken as is and
                    // later pieces are merged into it.
                    bool isNotFirst = false;
                    if (rawDataRanges != null)
                    {
                        foreach (var range in rawDataRanges)
                        {
                            TCompressData tmpResult = _calcFunc(range.Item1, range.Item2);
                            if (!isNotFirst)
                            {
                                result = tmpResult;
                                isNotFirst = true;
                            }
                            else
                            {
                                result = _mergeFunc(result, tmpResult);
                            }
                        }
                    }

                    // The pair 0 and -1 marks that no block is used.
                    if (compressedDataStartIndex >=0 && compressedDataStartIndex <= compressedDataEndIndex)
                    {
                        for (int i = compressedDataStartIndex; i <= compressedDataEndIndex; i++)
                        {
                            if (!isNotFirst)
                            {
                                result = _compressDataList[i];
                                isNotFirst = true;
                            }
                            else
                            {
                                result = _mergeFunc(result, _compressDataList[i]);
                            }
                        }
                    }

                    return result;
                }
                else
                {
                    // 生データから取得
                    return _calcFunc(startDataNo, endDataNo);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the valid start and offset, so the next CompressData rebuilds from the first
        /// aligned block.
        /// </summary>
        public void Clear()
        {
            _compressDataList.Clear();
        }



        /// <summary>
        /// Finds the run of whole blocks inside the target and the raw ranges left over on either
        /// side. Example with ratio 1000, blocks stored for 0-2999 and target 1500-4200: the block
        /// run is index 2 (2000-2999), and the raw ranges are 1500-1999 and 3000-4200.
        /// </summary>
        void CalcPositionsToCalcMinMax(
            long targetStartNo,
            long targetEndNo,
            long compressedStartNo,
            long compressedEndNo,
            int compressRatio,
            out List<Tuple<long, long>> rawDataRanges,
            out int compressedDataStartIndex,
            out int compressedDataEndIndex)
        {
            rawDataRanges = null;

            // Rounds targetStartNo up to a block start aligned to compressedStartNo modulo
            // compressRatio; 1500 becomes 2000.
            long actualTargetStartNo = (targetStartNo - compressedStartNo % compressRatio + compressRatio - 1) / compressRatio * compressRatio + compressedStartNo % compressRatio;
            // Rounds targetEndNo + 1 down to a block start and steps back one, giving the end of
            // the last block that fits; 4200 becomes 3999.
            long actualTargetEndNo = (targetEndNo - compressedStartNo % compressRatio + 1) / compressRatio * compressRatio - 1 + compressedStartNo % compressRatio;

            // A target that contains no whole block fails this test, e.g. 1500-2500 gives 2000 and
            // 1999.
            if (actualTargetStartNo < actualTargetEndNo)
            {
                // Clipped to the stored blocks: with blocks stored only through 2999, both indices
                // become 2.
                compressedDataStartIndex = (int)((Math.Max(actualTargetStartNo, compressedStartNo) - compressedStartNo) / compressRatio);
                compressedDataEndIndex = (int)((Math.Min(actualTargetEndNo, compressedEndNo) - compressedStartNo) / compressRatio);
            }
            else
            {
                // 圧縮を行わない
                compressedDataStartIndex = 0;
                // Marks an empty block run, so the else branch below sends the whole target to raw
                // computation.
                compressedDataEndIndex = -1;
            }

            if (compressedDataStartIndex <= compressedDataEndIndex)
            {
                long actualCompressedDataStartNo = compressedDataStartIndex * compressRatio + compressedStartNo;
                long actualCompressedDataEndNo = compressedDataEndIndex * compressRatio + compressedStartNo + compressRatio - 1;

                // The raw edges are whatever the chosen blocks leave uncovered, here 1500-1999
                // before them and 3000-4200 after them.
                if (targetStartNo < actualCompressedDataStartNo || actualCompressedDataEndNo < targetEndNo)
                {
                    if (rawDataRanges == null)
                        rawDataRanges = new List<Tuple<long, long>>();

                    if (targetStartNo < actualCompressedDataStartNo)
                    {
                        rawDataRanges.Add(new Tuple<long, long>(targetStartNo, actualCompressedDataStartNo - 1));
                    }

                    if (actualCompressedDataEndNo < targetEndNo)
                    {
                        rawDataRanges.Add(new Tuple<long, long>(actualCompressedDataEndNo + 1, targetEndNo));
                    }
                }
            }
            else
            {
                if (rawDataRanges == null)
                    rawDataRanges = new List<Tuple<long, long>>();

                // No usable block, so the whole target is computed from raw data.
                rawDataRanges.Add(new Tuple<long, long>(targetStartNo, targetEndNo));
            }
        }

        long CalcFirstCompressDataStartNo()
        {
            return CalcFirstCompressDataStartNo(_validStartDataNo);
        }
        long CalcFirstCompressDataStartNo(long rawStartDataNo)
        {
            // Rounds up to the next number congruent to CompressOffset modulo CompressRatio; with
            // ratio 1000 and offset 0, 1500 gives 2000 and 2000 stays 2000.
            return (rawStartDataNo - CompressOffset + CompressRatio - 1) / CompressRatio * CompressRatio + CompressOffset;
        }
    }
}
