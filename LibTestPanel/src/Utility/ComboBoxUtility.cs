/*
 * Fills a WPF ComboBox with every value of an enum type. Each item shows the value's Description
 * attribute text, or its name when it has none, and the selection is bound to the enum value
 * itself.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace MelviRix.Test.Panel.Utility
{
    /// <summary>
    /// ComboBoxUtility
    /// </summary>
    public static class ComboBoxUtility
    {
        /// <summary>
        /// Combobox enum load
        /// </summary>
        /// <typeparam name="EnumType">display enum</typeparam>
        /// <param name="cbo">combobox</param>
        public static void LoadComboEnum<EnumType>(ComboBox cbo) where EnumType : struct
        {
            // Items are anonymous objects ordered by enum value. A non-enum EnumType makes
            // Enum.GetValues throw.
            cbo.ItemsSource = Enum.GetValues(typeof(EnumType))
                                    .Cast<Enum>()
                                    .Select(value => new
                                    {
                                        Description = (Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(DescriptionAttribute)) as DescriptionAttribute)
                                                        ?.Description ?? value.ToString(),
                                        value
                                    })
                                    .OrderBy(item => item.value)
                                    .ToList();
            // Both path strings must match the anonymous property names exactly, including the
            // lowercase "value".
            cbo.DisplayMemberPath = "Description";
            cbo.SelectedValuePath = "value";
        }
    }
}
