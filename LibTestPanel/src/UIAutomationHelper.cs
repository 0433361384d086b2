using System.Windows.Automation;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Operates another program's controls through UI Automation patterns.
    /// </summary>
    public static class UIAutomationHelper
    {
        public static void ClickButton(AutomationElement button)
        {
            ((InvokePattern)button.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
        }

        public static void SetEditText(AutomationElement edit, string text)
        {
            ((ValuePattern)edit.GetCurrentPattern(ValuePattern.Pattern)).SetValue(text);
        }

        /// <summary>
        /// Selects the index-th item of a combo box (expanded first, so its items exist)
        /// </summary>
        public static void SelectComboBoxItem(AutomationElement comboBox, int index)
        {
            ((ExpandCollapsePattern)comboBox.GetCurrentPattern(ExpandCollapsePattern.Pattern)).Expand();
            AutomationElementCollection items = comboBox.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
            ((SelectionItemPattern)items[index].GetCurrentPattern(SelectionItemPattern.Pattern)).Select();
            ((ExpandCollapsePattern)comboBox.GetCurrentPattern(ExpandCollapsePattern.Pattern)).Collapse();
        }
    }
}
