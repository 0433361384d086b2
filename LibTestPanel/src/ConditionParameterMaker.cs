/*
 * Builds the readable parameter text for a stop condition, in one version from localized resource
 * strings and in another from fixed English text. It also builds a multi-line description that
 * joins the condition's name, reference criterion, parameter and description. Both parameter
 * builders run the same sequence: a lead-in chosen by type, then optional bracketed qualifiers in
 * a fixed order, then the closing trend word.
 */
using MelviRix.Test.Condition;
using System;
using System.Resources;
using System.Text;

namespace MelviRix.Test.Panel
{
    public class ConditionParameterMaker
    {
        public static string MakeConditionParameter(ConditionSetting stopCondition)
        {
            // Starts empty, so a type that matches neither branch still gets the qualifiers and
            // the closing trend text appended.
            string str = "";
            ResourceManager rm = new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
            // This branch splits RunTime into days, hours and minutes and divides
            // SampleDataInterval by 60 for minutes; with the panel's defaults (4 hours, 3 samples,
            // 900) the arguments are 0, 4, 0, 3 and 15.
            if (stopCondition.Type == ConditionType.TemperatureIndexData)
            {
                str = string.Format(rm.GetString("IDS_TempUpWithTime"),
                    stopCondition.RunTime.Days, stopCondition.RunTime.Hours, stopCondition.RunTime.Minutes, stopCondition.SampleDataNum, stopCondition.SampleDataInterval / 60);
            }
            if (stopCondition.Type == ConditionType.TemperatureIndexTime)
            {
                str = string.Format(rm.GetString("IDS_TempUpWithoutTime"), stopCondition.SampleDataNum, stopCondition.SampleDataInterval / 60, stopCondition.SampleTimePercent);
            }
            if (stopCondition.WithoutTempUp)
            {
                str += rm.GetString("IDS_WithoutTempUp");
            }
            if (stopCondition.WithoutObviousChange)
            {
                str += rm.GetString("IDS_WithoutObviousChange");
            }
            if (stopCondition.HasValueDiff)
            {
                str += string.Format(rm.GetString("IDS_ValueLimit"), stopCondition.ValueLimit);
            }
            str += rm.GetString("IDS_Trend");
            return str;
        }
        public static string MakeConditionParameterEng(ConditionSetting stopCondition)
        {
            string str = "";
            // With the panel's default setting this yields "Run 0days 4hours 0minutes, data
            // number: 3, data interval: 15minutes to meet the [No rise] trend".
            if (stopCondition.Type == ConditionType.TemperatureIndexData)
            {
                str = string.Format("Run {0}days {1}hours {2}minutes, data number: {3}, data interval: {4}minutes to meet the ",
                    stopCondition.RunTime.Days, stopCondition.RunTime.Hours, stopCondition.RunTime.Minutes, stopCondition.SampleDataNum, stopCondition.SampleDataInterval / 60);
            }
            if (stopCondition.Type == ConditionType.TemperatureIndexTime)
            {
                str = string.Format("Data number: {0}, data interval: {1}minutes or {2}% total length of time (to whichever) to meet the ", stopCondition.SampleDataNum, stopCondition.SampleDataInterval / 60, stopCondition.SampleTimePercent);
            }
            if (stopCondition.WithoutTempUp)
            {
                str += "[No rise]";
            }
            if (stopCondition.WithoutObviousChange)
            {
                str += "[No significant change]";
            }
            if (stopCondition.HasValueDiff)
            {
                str += string.Format("[Difference of less than {0}]", stopCondition.ValueLimit);
            }
            str += " trend";
            return str;
        }
        /// <summary>
        /// A line break is appended to each of the four values before formatting, so the resource
        /// template only places them; Parameter holds whatever was last assigned, and the settings
        /// panel sets it from MakeConditionParameter on every load.
        /// </summary>
        public static string GetCompleteConditionDecsription(ConditionSetting condition)
        {
            return string.Format(new ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly).GetString("IDS_CompleteConditionDescription"),
                                    condition.Name + Environment.NewLine, condition.ReferCriterion + Environment.NewLine, condition.Parameter + Environment.NewLine, condition.Description + Environment.NewLine);
        }
    }
}
