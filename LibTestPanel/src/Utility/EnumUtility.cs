using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Test.Panel.Utility
{
    public class EnumUtility
    {
        /// <summary>
        /// Get the Enum Description String value
        /// </summary>
        /// <typeparam name="EnumType">Specifies the enumeration type</typeparam>
        /// <param name="value">Enum value</param>
        /// <param name="nameInstead">Whether takes name as a substitute description</param>
        public static string GetDescription<EnumType>(EnumType value, bool nameInstead = true) where EnumType : struct
        {
            Type enumType = typeof(EnumType);
            string name = Enum.GetName(enumType, value);
            // Values that match no named member, such as combined flags, return null.
            if (name == null) { return null; }
 
            FieldInfo fieldInfo = enumType.GetField(name);
            DescriptionAttribute attribute = Attribute.GetCustomAttribute(fieldInfo,typeof(DescriptionAttribute)) as DescriptionAttribute;
            // With nameInstead false a member without a Description attribute gives null.
            if (attribute == null && nameInstead == true) { return name; }
            if (attribute == null) { return null; }
 
            return attribute.Description;
        }
    }
}
