/*
 * Base for conditional appearance overrides. An action carries a number, an enable flag and a
 * GraphCondition, and it is in effect only while it is enabled and its condition matches.
 * SetSetting reads the number and the flag, cuts the condition lines out of the same settings and
 * hands them to the condition. Setup forwards the data provider to the condition so that IsValid
 * can evaluate it.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;

namespace MelviRix.Graph.Control
{
	public class GraphExtAction : IGraph
	{
		public int ActionNo { get; set; }
		public bool ActionValid { get; set; }
		public GraphCondition Condition {get; set; } = new GraphCondition();

		public GraphExtAction()
		{
		}

		public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
		{
			this.Condition.Setup(dataProvider, displaySetting);
		}

		public virtual void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			this.ActionNo = (int)ParamHelper.GetParamValue(setting, "ExtActNo", typeof(int));
			this.ActionValid = (bool)ParamHelper.GetParamValue(setting, "ExtActValid", typeof(bool));

			// Condition
			var strConditionSetting = new List<string>();
			String beginStr = "CondBegin";
			String endStr = "CondEnd";
			bool start = false;
			// Collects the lines after the one starting with CondBegin, up to and including the
			// first line ending with CondEnd. The CondBegin line itself is left out, and a CondEnd
			// line stops the scan even if no CondBegin came before it.
			foreach (var str in setting)
			{
				if (str.StartsWith(beginStr))
				{
					start = true;
					continue;
				}
				else if (str.EndsWith(endStr))
				{
					strConditionSetting.Add(str);
					break;
				}
				else if (start)
				{
					strConditionSetting.Add(str);
				}
			}
			this.Condition.SetSetting(strConditionSetting, resMgr, eventMgr);
		}

		public void UpdateData(bool flush = true)
		{
		}

		public bool IsValid()
		{
			// The condition is evaluated only when ActionValid is true, since && short-circuits.
			bool ret = this.ActionValid && this.Condition.IsMatched();
			return ret;
		}
	}
}
