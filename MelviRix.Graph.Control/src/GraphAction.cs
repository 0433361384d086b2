/*
 * Decides whether an action's effect applies by comparing a condition's result with the configured
 * polarity. It fills that condition from the lines between a CondBegin and a CondEnd marker.
 */
using System;
using System.Collections.Generic;

using MelviRix.Graph.Core;
using MelviRix.Data.Core;

namespace MelviRix.Graph.Control
{
	/// <summary>
	/// The graphic action
	/// </summary>
	public class GraphAction : IGraph
	{
		public ActionTypes ActionType { get; set; } = ActionTypes.None;
		public bool ActionOnValue { get; set; } = false;
		public GraphCondition Condition { get; set; } = new GraphCondition();

		public GraphAction() : base()
		{
		}

		/// <summary>
		/// Calcurates if the visual effect applies
		/// </summary>
		public bool CalcActionResult()
		{
			//if the effect changing action dosen't assigned, returns 'true'
			bool result = ActionType == ActionTypes.None;
			// The effect applies when the condition's result equals ActionOnValue: a match applies
			// when ActionOnValue is true, and a non-match when it is false.
			if (result == false)
			{
				bool cond = Condition.IsMatched();
				result = (ActionOnValue && cond) || (!ActionOnValue && !cond);
			}

			return result;
		}

		public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
		{
			Condition.Setup(dataProvider, displaySetting);
		}


		/// <summary>
		/// Set Setting
		/// </summary>
		public void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
		{
			//ActAttribute
			if (ParamHelper.IsParamExist(setting, "ActAttribute"))
			{
				// A missing key keeps the current value, so the defaults survive an incomplete
				// list.
				ActionType = (ActionTypes)ParamHelper.GetParamValue(setting, "ActAttribute", typeof(ActionTypes));
			}

			//ActOnValue
			if (ParamHelper.IsParamExist(setting, "ActOnValue"))
			{
				ActionOnValue = (bool)ParamHelper.GetParamValue(setting, "ActOnValue", typeof(bool));
			}

			//pick condition set
			List<string> condSetting = new List<string>();
			string condSettingId = "CondBegin";
			string notCondSettingId = "CondEnd";
			bool condFlag = false;
			// Lines before the CondBegin line are skipped, and the first line ending in CondEnd
			// stops the scan, even one that comes before CondBegin. With no CondBegin line, the
			// condition gets an empty list.
			foreach (string s in setting)
			{
				if (s.StartsWith(condSettingId))
				{
					condFlag = true;
				}
				else if (s.EndsWith(notCondSettingId))
				{
					break;
				}
				else
				{
					if (condFlag)
					{
						condSetting.Add(s);
					}
				}
			}
			Condition.SetSetting(condSetting,resMgr, eventMgr);
		}

		public void UpdateData(bool flush = true)
		{
		}

	}
}
