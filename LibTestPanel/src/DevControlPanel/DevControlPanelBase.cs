/*
 * Shows live values from an IDataProvider in every tagged TextBox of the panel. The first
 * UpdateData call walks the visual tree once and caches each tagged box with its tag string in
 * _measDatas. Later calls reuse that cache, so boxes created after the first call are never
 * filled. Each refresh finds the provider tag whose tagNo equals the cached string and writes its
 * value, formatted with that tag's decimal places.
 */
using MelviRix.Data.Core;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel.DevControlPanel
{
    public abstract partial class DevControlPanelBase
    {
        /// <summary>
        /// Cache of (tag number string, TextBox) pairs built lazily on the first UpdateData call
        /// and kept for the panel's lifetime.
        /// </summary>
        protected List<System.Tuple<string, TextBox>> _measDatas;

        /// <summary>
        /// An empty cache list is not rebuilt, because only null triggers the tree walk.
        /// </summary>
        public virtual void UpdateData(object sender, IDataProvider dataProvider)
        {
            if (_measDatas == null)
            {
                _measDatas = new List<System.Tuple<string, TextBox>>();
                var textBoxes = FindVisualChildren<TextBox>(this);
                foreach (var textBox in textBoxes)
                {
                    // Boxes without a Tag are skipped, so only tagged boxes ever get values
                    // written.
                    if (textBox.Tag != null)
                    {
                        var tagNo = GetRelatedTagNo(textBox.Tag);
                        _measDatas.Add(System.Tuple.Create(tagNo, textBox));
                    }
                }
            }
            foreach (var measData in _measDatas)
            {
                var valueStr = GetValueStr(dataProvider, measData.Item1);
                // A tag that is not found, or a null provider, writes an empty string and clears
                // the box.
                measData.Item2.Text = valueStr;
            }
        }

        /// <summary>
        /// Derived panels can override this to map a Tag object to a different tag number; by
        /// default a null Tag gives "" and anything else gives its ToString.
        /// </summary>
        protected virtual string GetRelatedTagNo(object textboxTag)
        {
            if (textboxTag == null)
            {
                return "";
            }
            return textboxTag.ToString();
        }

        protected string GetValueStr(IDataProvider dataProvider, int tagIndex)
        {
            string valueStr = "";
            // Only the upper bound is checked against TagNum, so a negative index is not filtered
            // here.
            if ((dataProvider != null) && (tagIndex < dataProvider.TagNum))
            {
                dataProvider.GetData(tagIndex, out double dValue, out var status, out var mask);
                var tagInfo = dataProvider.Tags[tagIndex];
                // Example: a decimalPoint of 2 gives the format "F2", so 3.14159 is shown as
                // "3.14".
                string formatStr = $"F{tagInfo.decimalPoint}";
                valueStr = dValue.ToString(formatStr);
            }
            return valueStr;
        }

        protected string GetValueStr(IDataProvider dataProvider, string tagNo)
        {
            string valueStr = "";
            if ((dataProvider != null) && (dataProvider.Tags != null))
            {
                // Linear search where the first matching tagNo wins; with no match the result
                // stays the empty string.
                for (int i = 0; i < dataProvider.Tags.Count; i++)
                {
                    if (dataProvider.Tags[i].tagNo == tagNo)
                    {
                        valueStr = GetValueStr(dataProvider, i);
                        break;
                    }
                }
            }
            return valueStr;
        }
    }
}
