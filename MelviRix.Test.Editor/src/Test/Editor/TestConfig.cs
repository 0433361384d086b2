/*
 * Holds test-editor configuration as plain objects with settable members. 低速采集设备 keeps 采集组名 and
 * 采集组 as parallel lists, and each AddGroup call appends to both, so the name at index i labels the
 * group at index i. Each group is a list of rows, with one row of boxed values per channel. The
 * other classes only hold values and have no behavior.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MelviRix.Test.Editor
{
	public class 低速采集设备
	{
		public double 采集周期 { get; set; } = 1;

		public class InitTagInfo
		{
			public string DevType = "";
			public string DevName = "";
			public string ChNo = "";
			public string ChName = "";
			public string PredictConfig = "";
			public string Unit = "";
			public double RangeMax = 100;
			public double RangeMin = 0;
			public double A = 1.0;
			public double B = 0;
			public bool Scaling = false;
			public int AlarmType01 = 0;
			public double AlarmValue01 = 0.0;
			public int AlarmType02 = 0;
			public double AlarmValue02 = 0.0;

		}

		/// <summary>
		/// Nesting is group, then row, then field. Rows carry no field names, so readers must index
		/// fields by the position that AddGroup writes.
		/// </summary>
		public List<List<List<object>>> 采集组 { get; set; } = new List<List<List<object>>>();
		public List<string> 采集组名 { get; set; } = new List<string>();

		/// <summary>
		/// Builds one five-value row per index of deviceTypeList. If any other list is shorter, the
		/// call throws ArgumentOutOfRangeException after the name has already been added. An empty
		/// deviceTypeList still adds the name and an empty group.
		/// </summary>
		public void AddGroup(string name, List<string> deviceTypeList, List<string> deviceNameList, List<string> chNoList, List<string> chNameList, List<string> predictConfigList)
		{
			采集组名.Add(name);
			List<List<object>> temp = new List<List<object>>();
			for (int i = 0; i < deviceTypeList.Count; i++)
			{
				List<object> subTemp = new List<object>();
				subTemp.Add(deviceTypeList[i]);
				subTemp.Add(deviceNameList[i]);
				subTemp.Add(chNoList[i]);
				subTemp.Add(chNameList[i]);
				subTemp.Add(predictConfigList[i]);
				temp.Add(subTemp);
			}
			采集组.Add(temp);
		}

		/// <summary>
		/// Each row holds sixteen values in this order: index 5 is always true, RangeMin sits at 6
		/// before RangeMax at 7, and Unit comes last at 15. Rows from the other overload stop after
		/// index 4.
		/// </summary>
		public void AddGroup(string name, List<InitTagInfo> tags)
		{
			采集组名.Add(name);
			List<List<object>> temp = new List<List<object>>();
			for (int i = 0; i < tags.Count; i++)
			{
				List<object> subTemp = new List<object>();
				InitTagInfo info = tags[i];
				subTemp.Add(info.DevType);
				subTemp.Add(info.DevName);
				subTemp.Add(info.ChNo);
				subTemp.Add(info.ChName);
				subTemp.Add(info.PredictConfig);
				subTemp.Add(true);
				subTemp.Add(info.RangeMin);
				subTemp.Add(info.RangeMax);
				subTemp.Add(info.Scaling);
				subTemp.Add(info.A);
				subTemp.Add(info.B);
				subTemp.Add(info.AlarmType01);
				subTemp.Add(info.AlarmValue01);
				subTemp.Add(info.AlarmType02);
				subTemp.Add(info.AlarmValue02);
				subTemp.Add(info.Unit);

				temp.Add(subTemp);
			}
			采集组.Add(temp);
		}
	}
	public class 高速采集设备
	{		
		public string 类型 { get; set; } = "";
		public string 名字 { get; set; } = "";
		public int 采集频率 { get; set; } = 100000;
	}

	public class 参数
	{
		public string 名字 { get; set; }
		public object 值 { get; set; }
		public string 单位 { get; set; }
	}

	public class 指标
	{
		public string 名字 { get; set; }
		public string 注释 { get; set; }
		public string 单位 { get; set; }
		public int 小数点 { get; set; }
		public List<Double> paramList { get; set; }
		string formulaType;
		public string FormulaType
		{
			get => formulaType;
			set => formulaType = value;
		}
	}
}
