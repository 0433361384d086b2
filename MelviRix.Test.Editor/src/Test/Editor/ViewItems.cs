/*
 * Wrapper rows that the editor's lists and math channel grid bind to. The tag, constant and
 * parameter items each expose one model object; a parameter's Text also writes back and notifies.
 * MathTagInfoSettingViewItem edits its TagConfig in place. Several setters write both tagInfo (or
 * the TagConfig) and the nested channelInfo, so the two copies agree. The Disp properties turn
 * numbers into text and back in the current culture, and they ignore text that does not parse.
 */
using System.ComponentModel;
using System.Globalization;
using MelviRix.Data.Core;
using MelviRix.Math;

namespace MelviRix.Test.Editor
{
    /// <summary>
    /// One channel the expression editor offers. VariableNo is the text the channel stands for in
    /// an expression, tag("tagNo").
    /// </summary>
    public class TagInfoViewItem
    {
        public TagInfo Tag { get; private set; }
        public string TagNo { get { return Tag.tagNo; } }
        public string Comment { get { return Tag.tagComment; } }
        /// <summary>
        /// For tagNo A01 this gives tag("A01").
        /// </summary>
        public string VariableNo { get { return string.Format("tag(\"{0}\")", Tag.tagNo); } }

        public TagInfoViewItem(TagInfo tag)
        {
            Tag = tag;
        }
    }

    /// <summary>
    /// One constant the expression editor offers.
    /// </summary>
    public class VariableViewItem
    {
        public Variable Value { get; private set; }

        public VariableViewItem(Variable value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// One parameter of the selected function. Text edits the parameter's value, which
    /// CompositeFunction reads.
    /// </summary>
    public class ParameterViewItem
    {
        public Parameter Value { get; private set; }
        public string Name { get { return Value.Name; } }
        public string Comment { get { return Value.Comment; } }
        public string Text
        {
            get { return Value.Value; }
            // The parameter's Changed is called with "Value" only after storing, so listeners read
            // the new text.
            set { Value.Value = value; Value.Changed("Value"); }
        }

        public ParameterViewItem(Parameter value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// One row of the math channel grid. Every property reads and writes the TagConfig it wraps
    /// (and its tag and channel info), so the math settings hold what the grid shows.
    /// </summary>
    public class MathTagInfoSettingViewItem : INotifyPropertyChanged
    {
        private readonly TagConfig tag;

        /// <summary>
        /// Held on this row only; it is not written into the TagConfig.
        /// </summary>
        public bool IsEnabled { get; set; }
        public TagInfo TagInfo { get { return tag.tagInfo; } }
        /// <summary>
        /// One-based row number from the zero-based index: index 0 shows as 1.
        /// </summary>
        public int No { get { return tag.tagInfo.index + 1; } }

        public string TagNo
        {
            get { return tag.tagInfo.tagNo; }
            // The tag number is written to both tagInfo and channelInfo so both carry the same
            // number.
            set { tag.tagInfo.tagNo = value; tag.tagInfo.channelInfo.tagNo = value; }
        }
        public string TagComment
        {
            get { return tag.tagInfo.tagComment; }
            set { tag.tagInfo.tagComment = value; tag.tagInfo.channelInfo.tagComment = value; }
        }
        public string Unit
        {
            get { return tag.tagInfo.channelInfo.unit; }
            set { tag.tagInfo.channelInfo.unit = value; }
        }
        public string MathExpression
        {
            get { return tag.expression; }
            // A null expression is stored as an empty string.
            set { tag.expression = value ?? ""; }
        }
        public int DecimalPoint
        {
            get { return tag.tagInfo.channelInfo.decimalPoint; }
            // channelInfo keeps the int, while tagInfo gets a short cast, so 40000 would be stored
            // there as -25536.
            set { tag.tagInfo.channelInfo.decimalPoint = value; tag.tagInfo.decimalPoint = (short)value; }
        }
        public double Min
        {
            get { return tag.tagInfo.channelInfo.min; }
            set { tag.tagInfo.channelInfo.min = value; }
        }
        public double Max
        {
            get { return tag.tagInfo.channelInfo.max; }
            set { tag.tagInfo.channelInfo.max = value; }
        }
        public string MinDisp
        {
            get { return Format(Min); }
            // Parsed with NumberStyles.Float, so under en-US "1.5e3" gives 1500. Text that fails,
            // including text with thousands separators, leaves Min unchanged.
            set { double v; if (Parse(value, out v)) { Min = v; } }
        }
        public string MaxDisp
        {
            get { return Format(Max); }
            set { double v; if (Parse(value, out v)) { Max = v; } }
        }
        public int TLogTime
        {
            get { return tag.tlogTime; }
            set { tag.tlogTime = value; }
        }
        public string PredictConfig
        {
            get { return tag.predictConfig; }
            set { tag.predictConfig = value; }
        }
        public short AlarmType01 { get { return GetAlarmType(0); } set { SetAlarmType(0, value); } }
        public short AlarmType02 { get { return GetAlarmType(1); } set { SetAlarmType(1, value); } }
        /// <summary>
        /// The getters read only the TagConfig's arrays; the setters write both arrays.
        /// </summary>
        public double AlarmValue01 { get { return tag.alarmValues[0]; } set { SetAlarmValue(0, value); } }
        public double AlarmValue02 { get { return tag.alarmValues[1]; } set { SetAlarmValue(1, value); } }
        public string AlarmValueDisp01
        {
            get { return Format(AlarmValue01); }
            set { double v; if (Parse(value, out v)) { AlarmValue01 = v; } }
        }
        public string AlarmValueDisp02
        {
            get { return Format(AlarmValue02); }
            set { double v; if (Parse(value, out v)) { AlarmValue02 = v; } }
        }

        public MathTagInfoSettingViewItem(TagConfig tag, bool isEnabled)
        {
            this.tag = tag;
            IsEnabled = isEnabled;
        }

        private short GetAlarmType(int level)
        {
            return tag.alarmTypes[level];
        }

        /// <summary>
        /// Stores the type at the same level in the TagConfig's and channelInfo's arrays; level 0
        /// and 1 back the 01 and 02 properties.
        /// </summary>
        private void SetAlarmType(int level, short type)
        {
            tag.alarmTypes[level] = type;
            tag.tagInfo.channelInfo.alarmTypes[level] = type;
        }

        private void SetAlarmValue(int level, double value)
        {
            tag.alarmValues[level] = value;
            tag.tagInfo.channelInfo.alarmValues[level] = value;
        }

        /// <summary>
        /// Uses the same culture as Parse, so a displayed value parses back on edit.
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        private static bool Parse(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property. None of this class's setters call it, so
        /// code that changes a value must call it to refresh the row.
        /// </summary>
        public void Changed(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
