/*
 * Defines two editable row types: one for test metrics, with formula and judgement fields, and one
 * for plain name, value and unit parameters. Every property setter stores the value and raises
 * PropertyChanged with the property's name, even when the value is unchanged, so bound views
 * refresh on each assignment. Each type offers Clone for duplicating rows; the metric copy gets
 * its own parameter-name list and its own copy of the check condition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;

namespace MelviRix.Test.Logic
{
    // 测试指标项
    public class TestMetricItem : INotifyPropertyChanged
    {
        private String name;
        private String comment;
        private String unit;
        private Int16 deciPos;
        // 公式定义项
        private List<String> formulaParamNames;
        private String measureValue;
        private String testFormula;
        private String testResult;
        private String testLevel;

        // 是否允许修改
        private Boolean isEnabled;

        // 判定条件项
        public IFormula TestCheckCondition { get; set; }

        /// <summary>
        /// The defaults describe a greater-than check against the value "1", with the placeholder
        /// name "name" and editing enabled.
        /// </summary>
        public TestMetricItem()
        {
            name = "name";
            comment = "";
            unit = "";
            deciPos = 0;

            formulaParamNames = new List<String>();
            measureValue = "1";
            testFormula = ">";
            testResult = "";
            testLevel = "";

            isEnabled = true;
        }


        // 名称
        public String Name
        {
            get { return name; }
            set { name = value; OnPropertyChanged("Name"); }
        }
        // 补充说明
        public String Comment
        {
            get { return comment; }
            set { comment = value; OnPropertyChanged("Comment"); }
        }
        // 单位
        public String Unit
        {
            get { return unit; }
            set { unit = value; OnPropertyChanged("Unit"); }
        }
        // 小数位数
        public Int16 DeciPos
        {
            get { return deciPos; }
            set { deciPos = value; OnPropertyChanged("DeciPos"); }
        }

        // 公式
        // 公式参数(最多四个)
        public List<String> FormulaParamNames
        {
            get { return formulaParamNames; }
            // Only replacing the whole list raises a notification; adding or removing names in
            // place does not.
            set { formulaParamNames = value; OnPropertyChanged("FormulaParamNames"); }
        }

        // 参数7
        public String MeasureValue
        {
            get { return measureValue; }
            set { measureValue = value; OnPropertyChanged("MeasureValue"); }
        }
        // 判定公式(<,>,等于,小于等于，大于等于)【非空白时参与判定计算】
        public String TestFormula
        {
            get { return testFormula; }
            set { testFormula = value; OnPropertyChanged("TestFormula"); }
        }
        // 判定结果
        public String TestResult
        {
            get { return testResult; }
            set { testResult = value; OnPropertyChanged("TestResult"); }
        }
        // 判定档位
        public String TestLevel
        {
            get { return testLevel; }
            set { testLevel = value; OnPropertyChanged("TestLevel"); }
        }

        // 是否允许修改
        public Boolean IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; OnPropertyChanged("IsEnabled"); }
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the PropertyChanged delegate, so the clone
        /// starts with the same subscribers. The check condition goes through Copy, and a null
        /// condition stays null.
        /// </summary>
        public TestMetricItem Clone()
        {
            TestMetricItem newItem = this.MemberwiseClone() as TestMetricItem;
            // A fresh list keeps edits to the copy's parameter names from reaching the original.
            newItem.formulaParamNames = new List<String>(formulaParamNames);

            // 采用方法的值拷贝克隆判定条件（暂只支持全局判定）(允许用户移动判定项)
            newItem.TestCheckCondition = TestCheckCondition != null ? TestCheckCondition.Copy() : null;

            return newItem;
        }

        #region INotifyPropertyChanged 成员

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            // Copying the handler to a local before the null check means a subscriber leaving on
            // another thread cannot cause a call on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }

    // 测试参数项
    public class TestParamItem : INotifyPropertyChanged
    {
        private String paramName;
        private String paramValue;
        private String paramUnit;

        // 名称
        public String ParamName
        {
            get { return paramName; }
            set { paramName = value; OnPropertyChanged("ParamName"); }
        }
        // 数值
        public String ParamValue
        {
            get { return paramValue; }
            set { paramValue = value; OnPropertyChanged("ParamValue");}
        }
        // 单位
        public String ParamUnit
        {
            get { return paramUnit; }
            set { paramUnit = value; OnPropertyChanged("ParamUnit");}
        }

        /// <summary>
        /// The name defaults to "name", as in TestMetricItem; the value and unit start empty.
        /// </summary>
        public TestParamItem()
        {
            paramName = "name";
            paramValue = "";
            paramUnit = "";
        }

        /// <summary>
        /// A shallow copy gives the clone the same three strings; the PropertyChanged subscribers
        /// are copied along with them.
        /// </summary>
        public TestParamItem Clone()
        {
            return this.MemberwiseClone() as TestParamItem;
        }

        #region INotifyPropertyChanged 成员

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            // Uses the same local-copy pattern as TestMetricItem's OnPropertyChanged.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
