/*
 * Holds the default settings for a custom test type; TestTypeData carries the overall flags, name,
 * report and class settings and one 初始数据 object. 初始数据 collects the run settings and the parameter
 * and metric lists, which AddParam and AddMetric fill by converting editor items into 参数 and 指标
 * entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using MelviRix.Test.Logic;

namespace MelviRix.Test.Editor
{
    class TestTypeData
    {
        // 自定义试验不按试验级别选择, 默认为所有类型
        public bool 全部试验 { get; set; } = true;
        public bool 型式试验 { get; set; } = true;
        public bool 例行试验 { get; set; } = true;
        public 初始数据 初始数据 { get; set; } = new 初始数据();
        /// <summary>
        /// Starts as an empty JSON object, not null.
        /// </summary>
        public JToken 演算 { get; set; } = new JObject();
        public string 名称 { get; set; } = "自定义测试";
        public string 报表处理类 { get; set; } = "TestReportMaker";
        public string 报表模板 { get; set; } = "报告模板.docx";
        public string 类名 { get; set; } = "CustomizedTestSetting";
    }

    public class 初始数据
    {
        public string 检测依据 { get; set; } = "检测依据是国标XXX";
        public string 提示信息 { get; set; } = "";
        public string 技术要求 { get; set; } = "";
        public int 触发等待时间 { get; set; } = 100;
        public bool 并行脚本 { get; set; } = false;
        public string 脚本路径 { get; set; } = @"Script\OutputWaveDistortionScript.cs";
        public bool 继续下个试验 { get; set; } = true;
        public List<参数> 参数 { get; set; } = new List<参数>();
        public List<指标> 指标 { get; set; } = new List<指标>();

        public 低速采集设备 低速采集设备 { get; set; } = new 低速采集设备();
        public 高速采集设备 高速采集设备 { get; set; } = new 高速采集设备();
        public string 监视面板 { get; set; } = "";
        public string 显示设定 { get; set; } = "";
        public bool 允许编辑 { get; set; } = false;
        public bool 允许删除 { get; set; } = false;

        /// <summary>
        /// Copies name, value and unit from the editor item into a new entry appended to the list;
        /// duplicates are not checked.
        /// </summary>
        public void AddParam(TestParamItem item)
        {
            var param = new 参数()
            {
                名字 = item.ParamName,
                值 = item.ParamValue,
                单位 = item.ParamUnit,
            };
            参数.Add(param);
        }

        /// <summary>
        /// FormulaType records the runtime type name of the item's TestCheckCondition, so that
        /// condition must be set before this is called; its paramList is taken from the same
        /// object.
        /// </summary>
        public void AddMetric(TestMetricItem item)
        {
            var metrics = new 指标()
            {
                名字 = item.Name,
                注释 = item.Comment,
                单位 = item.Unit,
                小数点 = item.DeciPos,
                FormulaType = item.TestCheckCondition.GetType().Name,
                paramList = item.TestCheckCondition.paramList
            };
            指标.Add(metrics);
        }
    }
}
