/*
 * Keeps a manual test as a list of ManualTestDataItem rows, filled either from JSON initialisation
 * data or from the Setting's ExtSetting blob. The JSON constructor pairs the 要求值, 设定值 and 描述
 * arrays by index. StoreExtData and RestoreExtData round-trip the list as a version-0 Int32
 * followed by a plain JSON string. MakeReportData turns the rows back into parallel arrays once
 * the test has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using MelviRix.Test.Base;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 手动试验设定
    /// </summary>
    public class ManualTestSetting : CommonTestSettingBase
    {
        #region 成员变量

        /// <summary>
        /// 要求项目数据对象
        /// </summary>
        public List<ManualTestDataItem> dataSource { get; set; }

        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public ManualTestSetting()
            : base()
        {
            Setting = new TestSetting();
            dataSource = new List<ManualTestDataItem>();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="setting">设定</param>
        public ManualTestSetting(TestSetting setting)
            : this()
        {
            // Runs after this(), so the fresh TestSetting made there is replaced by the given one
            // before its blob is read.
            Setting = setting;
            RestoreExtData();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="initData">初始化数据</param>
        /// <param name="ext">扩展数据</param>
        public ManualTestSetting(Newtonsoft.Json.Linq.JToken initData, byte[] ext)
        {
            // This constructor does not chain to this(), so it sets up the same empty state
            // itself; ext is not read.
            Setting = new TestSetting();
            dataSource = new List<ManualTestDataItem>();

            // Unless both 要求值 and 描述 are present, the list stays empty.
            if (initData["要求值"] != null && initData["描述"] != null)
            {
                JToken[] arrRequests = initData["要求值"].ToArray();
                JToken[] arrDescriptions = initData["描述"].ToArray();
                JToken[] arrMeasures = initData["设定值"].ToArray();

                // The loop count comes from 要求值; each index also reads 设定值 at the same position,
                // while a missing 描述 entry gives an empty description, e.g. three requests with
                // two descriptions leave the third item's description empty.
                for (int i = 0; i < arrRequests.Count(); ++i)
                {
                    ManualTestDataItem item = new ManualTestDataItem
                    {
                        TestStandardValue = (string)arrRequests[i],
                        TestMeasuredValue = (string)arrMeasures[i],
                        TestResult = ""
                    };

                    item.TestDescription = (i < arrDescriptions.Count() ? arrDescriptions[i].ToString() : string.Empty);
                    dataSource.Add(item);
                }
            }
        }

        #endregion

        #region 重载function

        /// <summary>
        /// 保存至扩展
        /// </summary>
        public override void StoreExtData()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);

            bw.Write((int)0);
            // Serialised without type names, matching the plain JsonSerializer used in
            // DeserializeParam.
            bw.Write(JsonConvert.SerializeObject(this.dataSource));
            //
            stream.Close();
            Setting.ExtSetting = stream.ToArray();
        }
        /// <summary>
        /// 从扩展恢复
        /// </summary>
        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                MemoryStream stream = new MemoryStream(Setting.ExtSetting);
                BinaryReader br = new BinaryReader(stream);
                //
                int version = br.ReadInt32();

                // Only version 0 is read; any other version leaves dataSource as it was.
                if (version == 0)
                {
                    this.dataSource = DeserializeParam(br.ReadString());
                }
                //
                br.Close();
                stream.Close();
            }
        }

        /// <summary>
        /// 生成报表数据
        /// </summary>
        /// <param name="dataFolder">数据目录</param>
        /// <param name="obj">数据节点</param>
        /// <param name="sysData">系统数据</param>
        /// <returns>操作结果</returns>
        public override bool MakeReportData(string dataFolder, JToken obj, SystemData sysData)
        {
            bool bResult = false;

            // Returns false and leaves obj untouched until the test status counts as finished.
            if (TestRunnerStatusHelper.IsTestFinished(this.Setting.Status))
            {
                List<ManualTestDataItem> item = dataSource;

                if (item != null)
                {
                    JArray requests = new JArray();
                    JArray measures = new JArray();
                    JArray results = new JArray();

                    for (int i = 0; i < item.Count; i++)
                    {
                        // Each request entry joins description and standard with a colon, e.g.
                        // "Voltage" and "220V" give "Voltage:220V"; the three arrays stay
                        // index-aligned with the rows.
                        requests.Add(item[i].TestDescription + ":" + item[i].TestStandardValue);
                        measures.Add(item[i].TestMeasuredValue);
                        results.Add(item[i].TestResult);
                    }

                    obj["要求值"] = requests;
                    obj["实测值"] = measures;
                    obj["结论"] = results;
                }

                // A finished test reports true even when dataSource is null and no arrays were
                // written.
                bResult = true;
            }

            return bResult;
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// 逆序列化
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        protected List<ManualTestDataItem> DeserializeParam(string jsonStr)
        {
            // Uses default serializer settings, so no $type data is expected or checked here.
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(jsonStr);
            return serializer.Deserialize(new JsonTextReader(sr), typeof(List<ManualTestDataItem>)) as List<ManualTestDataItem>;
        }
        #endregion
    }
}
