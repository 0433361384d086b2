/*
 * Runs configured math expressions over measured scans and produces combined scans with the
 * measured tags first and the math tags after them. Setup must run first. It builds the full
 * result provider, a small provider holding only math channels, and a combined data access over
 * the measured and math data. It then registers TLOG and alarm work per math tag with the shared
 * MathCalculation. Each Execute walks scan numbers from the math provider's NextNo up to the
 * measured provider's NextNo. Calculate writes each tag's value and status into the math provider,
 * then concatenates the measured and math bytes and appends them to the full provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;


namespace MelviRix.Math
{
    public class MathEngine
    {
        /// <summary>
        /// The measured provider is the source of scans. The math provider holds only math-tag
        /// results, and its NextNo marks the next scan still to compute.
        /// </summary>
        private IDataProvider measDataProvider;
        private IDataProvider mathDataProvider;
        /// <summary>
        /// 실측 데이터와 연산 결과 데이터로 구성된 Data Provider.
        /// Provider 구성 : { 실측채널들, 연산결과채널들 }
        /// </summary>
        private IDataProvider fullDataProvider;

        /// <summary>
        /// 연산 환경 정보.
        /// </summary>
        protected MathConfig mathConfig;
        /// <summary>
        /// TLOG, ALARM, Exception 계산
        /// </summary>
        protected MathCalculation mathCalc;
        /// <summary>
        /// The combined access reads measured and math data together. Expressions, tag-name lookup
        /// and the newest data time all go through it.
        /// </summary>
        protected IDataAccess dataAccess;

        /// <summary>
        /// When this is false, Calculate skips the TLOG step but still evaluates every expression.
        /// </summary>
        public bool TLOGCalcEnable { get; set; }

        public MathEngine()
        {
            measDataProvider = null;
            mathDataProvider = null;
            fullDataProvider = null;

            mathConfig = null;
            mathCalc = null;

            dataAccess = null;

            TLOGCalcEnable = true;
        }

        /// <summary>
        /// Set up the new math engine.
        /// </summary>
        /// <param name="provider">측정 데이터 Data Provider</param>
        /// <param name="config">연산 환경 설정 정보</param>
        public IDataProvider Setup(IDataProvider provider, MathConfig config, 
            MathCalculation mathCalc, int maxDataNum = 10000, DataProviderCreator resultProviderCreator = null)
        {
            this.measDataProvider = provider;
            // The full provider is built first because the math provider copies its tags from the
            // full provider's list, after the measured ones.
            this.fullDataProvider = CreateFullDataProvider(provider, config, maxDataNum, resultProviderCreator);
            // The math provider keeps only 20 scans. Calculate itself reads just the latest stored
            // scan and the scan being written.
            this.mathDataProvider = CreateMathDataProvider(this.fullDataProvider, provider.TagNum, 20);

            this.mathConfig = config;

            this.mathCalc = mathCalc;
            // Each Setup call adds another handler. Calling Setup twice with the same
            // MathCalculation makes one reset event run ResetMath twice.
            this.mathCalc.ResetMathEvent += (sender, args) => { ResetMath(); };

            this.dataAccess = new CombinedDataProviderAccess(this.measDataProvider, this.mathDataProvider);

            TLOGCalculation tlogCalc = new TLOGCalculation();
            AlarmCalculator alarmCalc = new AlarmCalculator();
            this.mathCalc.Setup(this.mathConfig.TagList, this.dataAccess,
                tlogCalc, alarmCalc,
                this.measDataProvider.TagNum);

                // Index i is the math tag's position in TagList. The same index is used for its
                // math channel and for CalculateExpression.
                for (int i = 0; i < this.mathConfig.TagList.Count; i++)
                {
                    TagConfig tagCfg = this.mathConfig.TagList[i];
                    // TLOG
                    string errMsg = "";
                    bool hasVariableTagSymbol = false;
                    object argTagInfo = null;
                    // An empty expression is marked invalid without calling the validator.
                    // Otherwise the validator reports whether the expression names a variable tag,
                    // and what that tag argument is.
                    tagCfg.expressionValid = ((tagCfg.expression.Length > 0)
                        && this.mathCalc.ValidMathExpression(tagCfg.expression, ref errMsg, ref hasVariableTagSymbol, ref argTagInfo));
                    if (tagCfg.expressionValid && hasVariableTagSymbol &&
                            argTagInfo != null)
                    {
                        int varTagIndex = -1;

                        // The tag argument may be a tag name, which is resolved through the
                        // combined access, or a direct index. Any other type, or an unknown name
                        // giving a negative index, leaves TLOG unregistered for this tag.
                        if (argTagInfo is string)
                        {
                            varTagIndex = this.dataAccess.GetTagIndex((string)argTagInfo);
                        }
                        else if (argTagInfo is int)
                        {
                            varTagIndex = (int)argTagInfo;
                        }

                        if (varTagIndex >= 0)
                        {
                            tlogCalc.RegisteTLOG(i, varTagIndex, tagCfg.tlogTime);
                        }
                    }
                    // ALARM
                    bool hasAlarmType = false;
                    // The scan stops at the first alarm type that is not NONE. One configured
                    // alarm is enough to register the tag.
                    for (int x = 0; (x < tagCfg.alarmTypes.Length) && (!hasAlarmType); x++)
                    {
                        hasAlarmType = ((AlarmType)tagCfg.alarmTypes[x] != AlarmType.NONE);
                    }

                    if (tagCfg.expressionValid && hasAlarmType)
                    {
                        // Alarms are keyed by the tag's position in the full provider. For
                        // example, with 8 measured tags, math tag 2 is registered as 10.
                        alarmCalc.RegisteAlarm(this.measDataProvider.TagNum + i,
                                tagCfg.alarmTypes, tagCfg.alarmValues,
                                tagCfg.alarmHysteresis, tagCfg.alarmDelays);
                    }
                }
            
            // Results are read from the returned full provider, not from the math provider.
            return fullDataProvider;
        }

        /// <summary>
        /// Execute the math engine.
        /// </summary>
        public void Execute()
        {
            // Catches up on every scan not yet computed. For example, if the math NextNo is 100
            // and the measured NextNo is 103, scans 100, 101 and 102 are computed. Calculate
            // appends to the math provider, and that moves the math NextNo forward.
            for (long no = mathDataProvider.NextNo; no < measDataProvider.NextNo; no++)
            {
                byte[] measDataBuffer = measDataProvider.GetScanData(no);
                byte[] resultDataBuffer = Calculate(no, measDataBuffer);

                this.fullDataProvider.AppendData(no, resultDataBuffer);
            }
        }

        /// <summary>
        /// Computes real results only for startNo through endNo, both inclusive. Every other
        /// pending scan gets NaN math values in the full provider.
        /// </summary>
        public void Execute(long startNo, long endNo)
        {
            long tempNo;
            // These scans before startNo get NaN results in the full provider only. Nothing is
            // appended to the math provider for them.
            for (tempNo = mathDataProvider.NextNo; tempNo < startNo; tempNo++)
            {
                byte[] measDataBuffer = measDataProvider.GetScanData(tempNo);
                byte[] resultDataBuffer = CalculateNoData(tempNo, measDataBuffer);

                this.fullDataProvider.AppendData(tempNo, resultDataBuffer);
            }

            // Calculate appends each of these scans to the math provider, seeding it from the
            // latest math scan stored there.
            for (tempNo = startNo; tempNo <= endNo; tempNo++)
            {
                byte[] measDataBuffer = measDataProvider.GetScanData(tempNo);
                byte[] resultDataBuffer = Calculate(tempNo, measDataBuffer);

                this.fullDataProvider.AppendData(tempNo, resultDataBuffer);
            }

            for (tempNo = endNo + 1; tempNo < measDataProvider.NextNo; tempNo++)
            {
                byte[] measDataBuffer = measDataProvider.GetScanData(tempNo);
                byte[] resultDataBuffer = CalculateNoData(tempNo, measDataBuffer);

                // Keeps the math provider in step so a later Execute continues after this scan.
                byte[] mathNoDataBuffer = new byte[resultDataBuffer.Length - measDataBuffer.Length];
                // Copies only the math part, which follows the measured bytes. For example, a
                // 64-byte result with a 40-byte measured part gives a 24-byte math scan.
                Array.Copy(resultDataBuffer, measDataBuffer.Length, mathNoDataBuffer, 0, mathNoDataBuffer.Length);
                mathDataProvider.AppendData(tempNo, mathNoDataBuffer);

                this.fullDataProvider.AppendData(tempNo, resultDataBuffer);
            }
        }

        /// <summary>
        /// The start, stop, reset and status members delegate directly to the shared
        /// MathCalculation.
        /// </summary>
        public void StartMath(bool reset = false)
        {
            mathCalc.StartMath(reset);
        }

        public void StopMath()
        {
            mathCalc.StopMath();
        }

        public void ResetMath()
        {
            mathCalc.ResetMath();
        }

        public MathStatus GetMathStatus()
        {
            return this.mathCalc.Status;
        }

        /// <summary>
        /// Stores a seed scan for dataNo in the math provider first, so UpdateTagData can overwrite
        /// each channel in that scan. It then returns the measured bytes followed by the updated
        /// math bytes.
        /// </summary>
        private byte[] Calculate(long dataNo, byte[] measDataBuffer)
        {
            byte[] mathDataBuffer = null;
            // If the math provider holds no data yet, the seed is a zeroed scan. Otherwise it is
            // the latest stored math scan.
            if (mathDataProvider.DataNum <= 0)
            {
                mathDataBuffer = new byte[mathDataProvider.GetScanSize()];
                Array.Clear(mathDataBuffer, 0, mathDataBuffer.Length);
            } else
            {
                mathDataBuffer = mathDataProvider.GetScanData(mathDataProvider.NextNo - 1);
            }

            mathDataProvider.AppendData(dataNo, mathDataBuffer);

            // One newest data time is taken per scan and shared by the TLOG step and every
            // expression.
            DateTime newestDataTime = dataAccess.GetNewestDataTime();
            // TLOG
            if (this.TLOGCalcEnable)
            {
                foreach (int tlogNeedTagIndex in mathCalc.GetTLOGNeedCalculateTagIndexs())
                {
                    // Only measured-tag indexes are passed to CalculateTLOG. Indexes at or above
                    // the measured tag count are skipped here.
                    if (tlogNeedTagIndex < measDataProvider.TagNum)
                        mathCalc.CalculateTLOG(tlogNeedTagIndex, dataAccess.GetNewestTagData(tlogNeedTagIndex), newestDataTime);
                }
            }
            // PrevCalculate must run before the per-tag loop and PostCalculate after it, so that
            // every expression for this scan is evaluated between the two calls.
            mathCalc.PrevCalculate();

            for (int i = 0; i < mathConfig.TagList.Count; i++)
            {
                // Item1 is the value and Item2 is the status, which UpdateTagData writes into the
                // math channel at dataNo.
                var result = mathCalc.CalculateExpression(i, newestDataTime);
                UpdateTagData(i, dataNo, result.Item1, result.Item2);
            }

            mathCalc.PostCalculate();

            // The scan is read back after all the tag updates, so it holds this scan's results in
            // channel order.
            byte[] mathResultBuffer = mathDataProvider.GetScanData(dataNo);

            // Measured bytes come first and math bytes follow, matching the full provider's tag
            // order.
            byte[] fullDataBuffer = new byte[measDataBuffer.Length + mathResultBuffer.Length];
            System.Array.Copy(measDataBuffer, fullDataBuffer, measDataBuffer.Length);
            System.Array.Copy(mathResultBuffer, 0, fullDataBuffer, measDataBuffer.Length, mathResultBuffer.Length);
            return fullDataBuffer;
        }

        /// <summary>
        /// Builds a full scan in which every math tag holds a float NaN. When the math channels
        /// carry status, two status bytes, 3 then 0, come before each value. With status each tag
        /// takes 6 bytes, otherwise 4. For example, 3 tags with status make 18 bytes.
        /// </summary>
        private byte[] CalculateNoData(long dataNo, byte[] measDataBuffer)
        {
            byte[] mathDataBuffer = new byte[mathDataProvider.GetScanSize()];
            bool mathHasStatus = mathDataProvider.GetChannel(0).DataStatusExist;
            // BitConverter uses the machine's byte order, the same as UpdateTagData, so NaN scans
            // and computed scans share one layout.
            byte[] nanBytes = BitConverter.GetBytes(float.NaN);
            int cntMath = 0;
            for (int i = 0; i < mathConfig.TagList.Count; i++)
            {
                if (mathHasStatus)
                {
                    mathDataBuffer[cntMath++] = 3; // fisrt byte
                    mathDataBuffer[cntMath++] = 0; // second byte
                }

                mathDataBuffer[cntMath++] = nanBytes[0];
                mathDataBuffer[cntMath++] = nanBytes[1];
                mathDataBuffer[cntMath++] = nanBytes[2];
                mathDataBuffer[cntMath++] = nanBytes[3];
            }

            byte[] fullDataBuffer = new byte[measDataBuffer.Length + mathDataBuffer.Length];
            System.Array.Copy(measDataBuffer, fullDataBuffer, measDataBuffer.Length);
            System.Array.Copy(mathDataBuffer, 0, fullDataBuffer, measDataBuffer.Length, mathDataBuffer.Length);
            return fullDataBuffer;
        }

        /// <summary>
        /// 연산 데이터를 저장할 Data Provider 생성.
        /// </summary>
        /// <param name="dataProvider"></param>
        /// <param name="measTagNum"></param>
        /// <param name="maxDataNum"></param>
        /// <returns></returns>
        static IDataProvider CreateMathDataProvider(IDataProvider dataProvider, int measTagNum, int maxDataNum)
        {
            List<TagInfo> tagList = dataProvider.Tags.Skip(measTagNum).Select(t =>
            {
                return t.Clone() as TagInfo;
            }).ToList();

            for (int i = 0; i < tagList.Count; i++)
                tagList[i].index = (short)i;

            // The origin number, origin time and interval are copied from the full provider, so
            // the math provider uses the same scan numbers.
            long orgNo = dataProvider.OriginNo;
            DateTime orgTime = dataProvider.OriginTime;
            return new MemDataProvider(tagList, orgNo, orgTime, dataProvider.Interval,
                maxDataNum, dataProvider.GetChannel(0).DataStatusExist, false);
        }

        /// <summary>
        /// 실측 데이터 Provider와 연산 데이터 Provider를 결합한 Provider
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="config"></param>
        /// <param name="maxDataNum"></param>
        /// <returns></returns>
        static IDataProvider CreateFullDataProvider(IDataProvider provider, MathConfig config, int maxDataNum, DataProviderCreator resultProviderCreator = null)
        {
            // Full Provider의 Tag 정보 구성
            // ==> { 실측 태그, 연산 태그 }
            List<TagInfo> tagList = new List<TagInfo>();
            int tagCount = 0;
            foreach (TagInfo tagInfo in provider.Tags)
            {
                tagList.Add(tagInfo.Clone() as TagInfo);
                tagCount++;
            }

            // Math channel numbers count up from this base, one per configured tag in TagList
            // order.
            int chNo = 0x40000000 + 1; // MATH CHANNEL NO
            foreach (TagConfig tagConfig in config.TagList)
            {
                TagInfo tagInfo = tagConfig.tagInfo.Clone() as TagInfo;
                // Indexes continue after the last measured tag, so math tag i lands at the
                // measured tag count plus i.
                tagInfo.index = (short)tagCount;
                tagInfo.devChNo = chNo++;
                // The channel number is kept equal to devChNo.
                tagInfo.channelInfo.no = tagInfo.devChNo;

                tagList.Add(tagInfo);
                tagCount++;
            }

            // Full provider 생성
            IDataProvider fullDataProvider = null;
            // The status setting of the measured provider's first channel applies to every tag in
            // the full provider.
            bool dataStatusExist = provider.GetChannel(0).DataStatusExist;
            // With no creator, the result is an in-memory provider. A creator receives the same
            // arguments, so the caller can choose another store.
            if (resultProviderCreator == null)
            {
                fullDataProvider = new MemDataProvider(tagList, provider.OriginNo, provider.OriginTime, provider.Interval,
                    maxDataNum, dataStatusExist, false);
            }
            else
            {
                fullDataProvider = resultProviderCreator(tagList, provider.OriginNo, provider.OriginTime, provider.Interval,
                        maxDataNum, dataStatusExist);
            }

            return fullDataProvider;
        }

        /// <summary>
        /// Writes one math channel's value at dataNo. The value is narrowed from double to a 4-byte
        /// float. When the channel carries status, the 2-byte status comes before the value, giving
        /// 6 bytes per tag.
        /// </summary>
        private void UpdateTagData(int tagIndex, long dataNo, double chValue, ushort chStatus)
        {
            IChannel ch = mathDataProvider.GetChannel(tagIndex);

            byte[] chData = null;
            if(ch.DataStatusExist)
            {
                chData = new byte[2 + 4];
                Array.Copy(BitConverter.GetBytes(chStatus), chData, 2);
                Array.Copy(BitConverter.GetBytes((float)chValue), 0, chData, 2, 4);
            } else
            {
                chData = new byte[4];
                Array.Copy(BitConverter.GetBytes((float)chValue), chData, 4);
            }

            // The offset is passed by reference and starts at 0 because chData holds only this
            // channel's bytes.
            int offset = 0;
            ch.UpdateData(dataNo, chData, ref offset);
        }
    }
}
