/*
 * Drives another application's window through Windows UI Automation to fill in and submit a
 * connection form. It scans top-level desktop windows for one that holds both a "Disconnected"
 * text and a "New connection" button, then clicks that button. In the child window found under it,
 * it selects the first combo item, types the IP address, user name and password into the first
 * three edit boxes, and clicks "Connect". It returns true only when every element in that chain
 * was found, and it logs the outcome either way.
 */
using MelviRix.Log;
using System.Threading;
using System.Windows.Automation;

namespace MelviRix.Test.Panel
{
  public class UIAutomationVZ20X
  {
    public static bool VZConfigAutoConnect(string ipAddress, string userName, string password)
    {
      // Becomes true only at the very end of the nested chain; any failed lookup leaves it false.
      bool result = false;

      string statusString = "Disconnected";                     //Listbox 「状況」加载时没有
      string connectBtnString = "New connection";               //「手動配置」-點击前没有
      string applyBtnString = "Connect";                        //「連線配置」-点击前没有

      //取得windows桌面画面
      AutomationElement aeVirtualInstrument = null;
      AutomationElement aeButton = null;

      AutomationElement aeRootElement = AutomationElement.RootElement;//桌面画面
      if (aeRootElement != null)
      {
        // Only direct children of the desktop that have an empty Name and Window control type are
        // scanned.
        AutomationElementCollection aeChildWindowCollection = aeRootElement.FindAll(TreeScope.Children, new AndCondition(
          new PropertyCondition(AutomationElement.NameProperty, ""),
          new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)));
        // The loop stops at the first matching window. aeButton is overwritten on each pass, so
        // the check after the loop also needs aeVirtualInstrument.
        for (int i = 0; i < aeChildWindowCollection.Count && aeVirtualInstrument == null; ++i)
        {
          AutomationElement child = aeChildWindowCollection[i];
          //「状況」是否存在画面  - 使用「状況」判断
          AutomationElement aeStatus = child.FindFirst(TreeScope.Children, new AndCondition(
            new PropertyCondition(AutomationElement.NameProperty, statusString, PropertyConditionFlags.None),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text)));

          //「发送命令」-这个画面是否存在
          aeButton = child.FindFirst(TreeScope.Children, new AndCondition(
            new PropertyCondition(AutomationElement.NameProperty, connectBtnString, PropertyConditionFlags.None),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)));

          if (aeStatus != null && aeButton != null)
          {
            aeVirtualInstrument = child;
          }
          // Each window scanned adds a 200 ms pause, so 10 windows cost about two seconds.
          System.Threading.Thread.Sleep(200);      // 2000/10
        }

        if (aeVirtualInstrument != null && aeButton != null)
        {
          // The dialog is searched for right after the click with no wait. If it is not there yet,
          // the lookup gives null and result stays false.
          UIAutomationHelper.ClickButton(aeButton);  // 点击画面上的 New connection

          //获取操作窗口
          AutomationElement aeConnectWindow = aeVirtualInstrument.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));
          if (aeConnectWindow != null)//获取ConnectDialog窗口
          {
            AutomationElement aeApplyBtn = aeConnectWindow.FindFirst(TreeScope.Children, new AndCondition(
              new PropertyCondition(AutomationElement.NameProperty, applyBtnString, PropertyConditionFlags.None),
              new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)));

            //tab page
            AutomationElement aeTabControl = aeConnectWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Tab));
            // Both the Connect button and the tab control must exist before any field is touched,
            // so a partly found dialog is left unedited.
            if (aeApplyBtn != null && aeTabControl != null)//获取tabcontrol
            {
              // Only the first tab item is used, and its fields sit two Custom levels below it.
              AutomationElement aeTabPage1 = aeTabControl.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem));
              if (aeTabPage1 != null)
              {
                AutomationElement child = aeTabPage1.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom));
                if (child != null)
                {
                  child = child.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom));
                  if (child != null)
                  {
                    AutomationElementCollection cbCollection = child.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox));
                    AutomationElementCollection editCollection = child.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                    // Fields are chosen by position: combo 0, then edits 0, 1 and 2 for IP, user
                    // and password. With fewer than 2 combos or 3 edits nothing is filled.
                    if (cbCollection.Count >= 2 && editCollection.Count >= 3)
                    {
                      UIAutomationHelper.SelectComboBoxItem(cbCollection[0], 0);
                      UIAutomationHelper.SetEditText(editCollection[0], ipAddress);
                      UIAutomationHelper.SetEditText(editCollection[1], userName);
                      UIAutomationHelper.SetEditText(editCollection[2], password);
                      System.Threading.Thread.Sleep(200);
                      UIAutomationHelper.ClickButton(aeApplyBtn);

                      result = true;
                    }
                  }
                }
              }
            }
          }
        }
      }
      // Written at Error level whatever the result; the password is not included.
      LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("VZConfigAutoConnect, ip:{0}, user:{1}, result:{2}", ipAddress, userName, result));
      return result;
    }
  }
}
