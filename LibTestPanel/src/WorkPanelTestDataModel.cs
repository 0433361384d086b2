/*
 * Provides the test data model that exposes a node as a TestSetting along with its owner's name,
 * and a binding converter that maps true to Visible and false to Collapsed.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using System.ServiceModel;
using System;
using System.Collections.Generic;
using MelviRix.Log;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace MelviRix.Test.Panel
{
    public class WorkPanelTestDataModel : WorkPanelDataModel
    {
        public TestSetting Setting
        {
            get
            {
                // Returns null when the node is not a TestSetting.
                return this.Node as TestSetting;
            }
        }

        public string OwnerName { get; private set; }

        public WorkPanelTestDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, string ownerName)
            : base(serverDataModel, node, mode)
        {
            OwnerName = ownerName;// 作成者名を登録する
        }
    }

    public class BoolToVisibilityConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws on a null or non-bool value.
            return (((bool)value) == true) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; converting back always throws.
            throw new NotSupportedException();
        }
    }
}
