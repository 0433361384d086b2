/*
 * Mirrors a source data provider into an in-memory predict provider and adds forecast values per
 * channel from the configured algorithm. Setup must run first: it builds the destination, copies
 * the existing source data, and creates a calculator and a predicted point count for each setting,
 * indexed like the channels. Each Execute call copies the scans the destination lacks. Once
 * channel 0 holds enough points, it runs each channel's calculator over the latest window and
 * increments the predict data id. If the copy finds that source scans are already gone, prediction
 * stops for the rest of the engine's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.DataPredict.LibDataPredict;
using MelviRix.Log;

namespace MelviRix.Server.LibPredictEngine
{
    public class PredictEngine
    {
        /// <summary>
        /// Non-positive values are ignored and the previous size is kept; the field is static, so
        /// the value applies to every engine in the process.
        /// </summary>
        public static void SetPredictInputDataNum(int dataNum)
        {
            if (dataNum > 0)
            {
                PredictInputDataNum = dataNum;
            }
        }

        /// <summary>
        /// Size of the input window in scan numbers, and the point count channel 0 must reach
        /// before any prediction runs.
        /// </summary>
        static int PredictInputDataNum = 100;

        const int MAX_PHYSICAL_MEM_CHANNEL_NUM = 10000;
        const int PREDICT_LEN_DEFAULT = 100;

        public PredictEngine(long testId)
        {
            _testId = testId;

            _srcProvider = null;
            _dstPredictProvider = null;

            _predictDataId = -1;

            _dataPredictCalcList = new List<IDataPredict>();
            _dataPredictLenList = new List<int>();

            _isDataLackHappened = false;
        }

        public IPredictDataProvider Setup(IDataProvider srcProvider, List<ChannelPredictSetting> predictSettings)
        {//初始化,返回预测数据DataProvider
            _srcProvider = srcProvider;

            //[1] 创建预测数据Provider实例
            _dstPredictProvider = new PredictMemDataProvider(srcProvider.Tags, srcProvider.OriginNo, srcProvider.OriginTime, srcProvider.Interval,
                MAX_PHYSICAL_MEM_CHANNEL_NUM, true, false);//PredictMemDataProvider
            // Seeds the destination with the scans the source already holds, so the first Execute
            // only needs to copy newer scans.
            _dstPredictProvider.AppendData(srcProvider);

            //[2] 创建Predict Calculator实例
            _dataPredictCalcList = new List<IDataPredict>();//此列表和_dstPredictProvider保持对应，但可能存在多个channel预测值相同
            for (int i = 0; i < predictSettings.Count; ++i)
            {
                IDataPredict dataPredict = null;
                int predictLen = 0;
                if (predictSettings[i].EnablePredict)
                {
                    dataPredict = PredictAlgorithmManager.Instance.CreateDataPredictInstance(predictSettings[i].AlgorithmName, predictSettings[i].AdditionalParam);
                    // Converts the time length into a point count, e.g. PredictTimeLen 5 with
                    // Interval 0.1 gives 50 points; a negative result falls back to
                    // PREDICT_LEN_DEFAULT.
                    predictLen = (int)Math.Round(predictSettings[i].PredictTimeLen / srcProvider.Interval);
                    if (predictLen < 0)
                    {
                        predictLen = PREDICT_LEN_DEFAULT;
                    }
                }
                // Every setting adds one entry to both lists, disabled ones as null and 0, so
                // index i stays aligned with channel i.
                _dataPredictCalcList.Add(dataPredict);
                _dataPredictLenList.Add(predictLen);
            }

            return _dstPredictProvider;
        }

        public void Execute()
        {
            if (_isDataLackHappened)
            {
                return;
            }

            //[1] 拷贝普传数据到预测数据
            if (_dstPredictProvider.NextNo < _srcProvider.NextNo)
            {
                // Copies each scan number from the destination's next number up to, but not
                // including, the source's next number.
                long nextNo = _dstPredictProvider.NextNo;
                for (long i = nextNo; i < _srcProvider.NextNo; ++i)
                {
                    // Numbers below the source's OriginNo are no longer held there, e.g.
                    // destination at 40 while the source origin is 50 means scans 40 to 49 are
                    // lost.
                    if (i >= _srcProvider.OriginNo)
                    {
                        var srcScanData = _srcProvider.GetScanData(i);
                        _dstPredictProvider.AppendData(i, srcScanData);
                    }
                    else
                    {
                        _isDataLackHappened = true;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                            string.Format("Predict data lack happened, PC performance may be not enough, data predict for this test {0} will stopped.", _testId));
                        break;
                    }
                }
            }

            //[2] 计算并更新预测数据
            if (!_isDataLackHappened && IsPredictCalcNeeded())
            {
                // Channels without a calculator, including any beyond the settings list, get an
                // empty result list rather than null, so they are still updated.
                for (int i = 0; i < _dstPredictProvider.TagNum; ++i)
                {
                    IPredictChannel predictCh = (_dstPredictProvider.GetChannel(i) as IPredictChannel);

                    IDataPredict calculator = (i < _dataPredictCalcList.Count) ? _dataPredictCalcList[i] : null;
                    int predictNum = (i < _dataPredictLenList.Count) ? _dataPredictLenList[i] : 0;

                    List<double> predictDatas = PredictCalc(predictCh, calculator, predictNum);
                    // Null only when the calculator reports failure; that channel is then left
                    // unchanged.
                    if (predictDatas != null)
                    {
                        predictCh.UpdatePredictDatas(predictDatas);
                    }
                }
                // Incremented once per calculation pass, even if some channels failed, so readers
                // can detect a new result; the first pass moves it from -1 to 0.
                ++_predictDataId;
            }
        }

        public long GetPredictDataId()
        {
            return _predictDataId;
        }

        private bool IsPredictCalcNeeded()
        {
            bool isNeeded = false;
            if (_dstPredictProvider.TagNum > 0)
            {
                // Only channel 0's count is checked, so all channels are treated as filling at the
                // same rate.
                isNeeded = ((_dstPredictProvider.GetChannel(0) as IPredictChannel) as IChannel).GetDataNum() >= PredictInputDataNum;
            }
            return isNeeded;
        }

        private List<double> PredictCalc(IPredictChannel predictCh, IDataPredict calculator, int predictNum)
        {//根据现有数据和计算器，得到预测数据
            var result = new List<double>();
            if (calculator != null)
            {
                var inDatas = new List<Point>();
                // Reads the last PredictInputDataNum scan numbers, e.g. NextNo 500 with window 100
                // reads 400 to 499, using the scan number as x and dropping points whose status is
                // not VALID.
                for (long i = (predictCh as IChannel).GetNextNo() - PredictInputDataNum; i < (predictCh as IChannel).GetNextNo(); ++i)
                {
                    double d = 0; DataStatus ds = default(DataStatus); byte filter = 0;
                    (predictCh as IChannel).GetData(i, out d, out ds, out filter);
                    if (ds == DataStatus.VALID)
                    {
                        inDatas.Add(new Point(i, d));
                    }
                }
                var predictXs = new List<double>();
                // The x values to predict are the next predictNum scan numbers, e.g. 500 to 549
                // for 50 points.
                for (long i = (predictCh as IChannel).GetNextNo(); i < (predictCh as IChannel).GetNextNo() + predictNum; ++i)
                {
                    predictXs.Add(i);
                }
                bool ret = calculator.GeneratePredictData(inDatas, predictXs, out result);
                if (!ret)
                {
                    result = null;
                }
            }
            return result;
        }

        long _testId;
        IDataProvider _srcProvider;
        PredictMemDataProvider _dstPredictProvider;

        long _predictDataId;//-1: 无预测数据; >=0: 有预测数据, 且每次更新加1

        List<IDataPredict> _dataPredictCalcList;//此列表和_dstPredictProvider保持对应，但可能存在多个channel预测值相同
        List<int> _dataPredictLenList;//此列表和_dstPredictProvider保持对应

        /// <summary>
        /// Set once missing source data is detected and never cleared, so every later Execute
        /// returns at once.
        /// </summary>
        bool _isDataLackHappened;
    }
}
