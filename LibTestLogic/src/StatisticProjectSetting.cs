/*
 * Holds a project-level record: a sample level and a collection of TestParamItem parameters,
 * stored in the Setting's ExtSetting blob and rendered into report data. StoreExtData writes
 * version 0, the sample level and type-tagged JSON of the parameters, and RestoreExtData reads
 * them back through SerializerHelper's type-checked deserialiser. MakeReportData adds one JSON
 * object, keyed by a shortened form of the setting's inner name, carrying the project's
 * descriptive fields and three index-aligned parameter arrays.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MelviRix.Test.Base;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 统计值项目设定对象
    /// </summary>
    public class StatisticProjectSetting : CommonTestSettingBase
    {
        #region 成员变量

        /// <summary>
        /// 样品等级
        /// </summary>
        public int SampleLevel { get; set; }
        /// <summary>
        /// 项目参数
        /// </summary>
        public ObservableCollection<TestParamItem> paramSource { get; set; }

        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        public StatisticProjectSetting()
            : base()
        {
            Setting = new TestSetting();
            paramSource = new ObservableCollection<TestParamItem>();
            // The sample level starts at 1 and the parameter list starts empty.
            SampleLevel = 1;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="setting">设定</param>
        public StatisticProjectSetting(TestSetting setting)
            : this()
        {
            // Runs after this(), so the default TestSetting is replaced before RestoreExtData
            // reads its blob.
            Setting = setting;
            RestoreExtData();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="initData">初始化数据</param>
        public StatisticProjectSetting(Newtonsoft.Json.Linq.JToken initData)
        {
            // This constructor does not chain to this() and never reads initData; paramSource
            // starts as an empty collection.
            Setting = new TestSetting();
            paramSource = new ObservableCollection<TestParamItem>();
            SampleLevel = 1;
        }

        #region 重载function

        /// <summary>
        /// 保存至扩展
        /// </summary>
        public override void StoreExtData()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            JsonSerializerSettings jsetting = new JsonSerializerSettings();
            jsetting.TypeNameHandling = TypeNameHandling.All;
            //
            bw.Write(0);
            // Write order is Int32 version 0, Int32 SampleLevel, then the parameters as a
            // length-prefixed JSON string with $type entries; RestoreExtData reads in the same
            // order.
            bw.Write(SampleLevel);
            //
            bw.Write(JsonConvert.SerializeObject(this.paramSource, jsetting));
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


                // SampleLevel is read before the version check, so it is taken from the blob for
                // any version, while the parameters are read only for version 0.
                SampleLevel = br.ReadInt32();

                if (version == 0)
                {
                    // Going through SerializerHelper means every $type in the data must pass its
                    // type binder, or a JsonSerializationException is thrown.
                    this.paramSource = DeserializeParamList<TestParamItem>(br.ReadString());
                }
                //
                br.Close();
                stream.Close();
            }
        }
        /// <summary>
        /// 重置状态
        /// </summary>
        public override void ResetStatusInfo()
        {

        }
        /// <summary>
        /// 生成报表数据
        /// </summary>
        /// <param name="dataFolder">数据目录</param>
        /// <param name="token">数据节点</param>
        /// <param name="sysData">系统数据</param>
        /// <returns>操作结果</returns>
        public override bool MakeReportData(string dataFolder, Newtonsoft.Json.Linq.JToken token, SystemData sysData)
        {
            // Writes regardless of test status and always returns true.
            JToken obj = new JObject();
            // name
            string name = Setting.InnerName.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Replace('.', '．');

            // The key is the inner name with underscores, hyphens and spaces removed and dots
            // replaced by the full-width '．', cut to its last 9 characters, e.g. "AB_CD-EF GH.IJ"
            // becomes "ABCDEFGH．IJ" (11 characters) and then "CDEFGH．IJ".
            if (name.Length > 9)
            {
                name = name.Substring(name.Length - 9);
            }
            // Assigning by key replaces any object already stored under the same shortened name.
            token[name] = obj;
            //
            obj["ID"] = ((Node)base.Setting).ID.ToString();
            // ID, name and create/update times are read through a cast of Setting to Node; dates
            // here and below use the yyyy/MM/dd pattern.
            obj["名称"] = ((Node)base.Setting).Name;
            obj["创建时间"] = ((Node)base.Setting).CreateTime.ToString("yyyy/MM/dd");
            obj["更新时间"] = ((Node)base.Setting).UpdateTime.ToString("yyyy/MM/dd");
            obj["项目分类"] = base.Setting.Category;
            obj["产品名称"] = base.Setting.ProductName;
            obj["产品型号"] = base.Setting.ProductType;
            obj["产品分类"] = base.Setting.ProductCategory;

            obj["样品编号"] = base.Setting.SampleNo;
            obj["产品编号"] = base.Setting.ProductNo;
            obj["文件编号"] = base.Setting.FileNo;
            obj["项目编号"] = base.Setting.ProjectNo;

            obj["测试者"] = base.Setting.Tester;
            obj["确认者"] = base.Setting.Confirmor;
            obj["开始时间"] = base.Setting.StartTime.ToString("yyyy/MM/dd");
            obj["结束时间"] = base.Setting.EndTime.ToString("yyyy/MM/dd");
            obj["备注"] = base.Setting.Comment;

            obj["产品商标"] = base.Setting.ProductMark;
            obj["委托单位"] = base.Setting.ClientCompanyName;
            obj["制造单位"] = base.Setting.MakerName;
            obj["测试分类"] = base.Setting.TestCategory;
            // SampleLevel is the only field taken from this object rather than from Setting.
            obj["样品级别"] = this.SampleLevel;
            obj["样品来源"] = base.Setting.SampleSource;
            obj["样品数量"] = base.Setting.SampleNum;
            obj["抽样日期"] = base.Setting.SampleDate.ToString("yyyy/MM/dd");
            obj["生产日期"] = base.Setting.ProductDate.ToString("yyyy/MM/dd");
            obj["样品到达日期"] = base.Setting.SampleGotDate.ToString("yyyy/MM/dd");
            obj["样品状态"] = base.Setting.SampleStatus;
            obj["抽样方案"] = base.Setting.SamplePlan;
            obj["检测依据"] = base.Setting.TestRule;
            obj["检测地点"] = base.Setting.TestLocation;
            obj["报表编号"] = base.Setting.ReportNo;
            obj["环境温度"] = base.Setting.AmbientTemperture;
            obj["环境湿度"] = base.Setting.AmbientHumidity;

            obj["注释1"] = base.Setting.Ext01;
            obj["注释2"] = base.Setting.Ext02;
            obj["注释3"] = base.Setting.Ext03;
            obj["注释4"] = base.Setting.Ext04;
            obj["注释5"] = base.Setting.Ext05;

            // Names, values and units stay index-aligned: entry i of each array comes from the
            // i-th parameter.
            JArray requests = new JArray();
            JArray measures = new JArray();
            JArray units = new JArray();

            foreach (var item in paramSource)
            {
                requests.Add(item.ParamName);
                measures.Add(item.ParamValue);
                units.Add(item.ParamUnit);
            }

            obj["参数名"] = requests;
            obj["参数值"] = measures;
            obj["参数单位"] = units;

            return true;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// JSON，逆序列化对象
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="jsonStr">序列化字符串</param>
        /// <returns>逆序列化对象</returns>
        private ObservableCollection<T> DeserializeParamList<T>(string jsonStr)
        {
            // Delegates to SerializerHelper so that the same type binder checks apply.
            return SerializerHelper.DeserializeParamList<T>(jsonStr);
        }

        #endregion
    }
}
