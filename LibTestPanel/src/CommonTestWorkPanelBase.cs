/*
 * Base user control for test work panels that works with the test server through
 * TestServiceExecutor. It loads one test setting or the settings of all children of a parent node,
 * creates or updates a test and then reports the change through panelEvent, and closes tests. It
 * also checks that the prediction switch and the prediction time length agree, deletes a local
 * .pts display setting file, and looks up a setting's trigger or recorder oscilloscope device.
 * Server failures are shown in error dialogs owned by the application's main window and returned
 * as false, except in the child loader, which shows nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Newtonsoft.Json.Linq;

using WPF = MelviRix.WPF.Controls;

using Message = MelviRix.Message;
using MelviRix.Message;
using MelviRix.Monitor;
using MelviRix.TestServer;
using MelviRix.Log;
using MelviRix.Math;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// 试验工作页面基类
    /// </summary>
    public class CommonTestWorkPanelBase : UserControl
    {
        /// <summary>
        /// Panel change callback; this class never assigns it, and while it is null
        /// CreateOrUpdateTestSetting sends no notification.
        /// </summary>
        protected PanelEventHandler panelEvent;

        #region USER METHOD
        /// <summary>
        /// 指定したIDの試験設定を読み込む
        /// </summary>
        /// <param name="testID">試験ID</param>
        /// <param name="testType">試験タイプ</param>
        /// <param name="testSetting">試験設定</param>
        /// <returns>処理結果</returns>
        protected virtual bool LoadSetting(long testID, long testType, out TestSetting testSetting)
        {
            // OpenTest writes into this local inside the lambda; it reaches the out parameter only
            // after the call succeeds.
            TestSetting setting = null;
            Message.ErrorCode errCode = Message::ErrorCode.CommonSuccess;

            // テスト設定を取得する
            errCode = TestServiceExecutor.Execute((client) =>
            {
                client.OpenTest(testID, testType, out setting);
            });

            // 正常に終了しているか？
            if (errCode != Message::ErrorCode.CommonSuccess)
            {
                testSetting = null;
                // On failure the caller gets null and the error dialog is already shown here, so
                // callers need only check the returned flag.
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode);
            }
            else
            {
                testSetting = setting;
            }

            return errCode == Message::ErrorCode.CommonSuccess;
        }

        /// <summary>
        /// Reads the settings of the parent's child tests one by one, opening each test and closing
        /// it right after. It returns false with testSettings null when the list call fails or
        /// gives no nodes. A filter that removes every node gives true with an empty list. If any
        /// open fails, the loop stops and returns false, but testSettings keeps what was read so
        /// far: with three children and the second failing, it holds one entry.
        /// </summary>
        protected bool LoadChildrenTestSettings(long parentId, Func<TestNode, bool> testFilter, out List<TestSetting> testSettings)
        {
            // 初期化
            bool ret = false;
            testSettings = null;

            // メンバリストを取得する
            List<TestNode> subNodes = null;
            if (TestServiceExecutor.Execute((client) => client.GetTestList(parentId, out subNodes)) == ErrorCode.CommonSuccess 
                && subNodes != null
                && subNodes.Any())
            {
                // 追加テスト条件でフィルタリング
                if (testFilter != null) subNodes = subNodes.Where(n => testFilter(n)).ToList();

                // 試験条件を保持するメモリを確保
                testSettings = new List<TestSetting>();
                ret = true;

                foreach (TestNode node in subNodes)
                {
                    TestSetting setting = null;

                    // テスト設定を取得する
                    if (TestServiceExecutor.Execute((client) => client.OpenTest(node.ID, node.Type, out setting)) == ErrorCode.CommonSuccess)
                    {
                        // The setting is kept before the test is closed; the CloseTest result is
                        // not checked, so only a failed open ends the loop.
                        testSettings.Add(setting);

                        // テストを閉じる
                        TestServiceExecutor.Execute((client) => client.CloseTest(node.ID));
                    }
                    else
                    {
                        ret = false;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 预测配置(预测开关、预测间隔和预测时间长度)的合法性验证
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        protected virtual bool CheckPredictConfigConsistency(TestSetting setting)
        {
            double predictTimeLength = 0;
            // The setting counts as consistent only when a positive length and the switch agree:
            // length 5 with prediction on passes, length 0 with prediction on fails.
            setting.GetPredictTimeLengthSetting(out predictTimeLength);         // 预测时间长度

            bool predictionEnabled = setting.IsPredictEnabled();                // 预测开关状态

            // 预测时间间隔和预测开关合法性验证
            bool consistent = predictTimeLength > 0 == predictionEnabled;       // 合法性验证

            // 错误提示
            if (!consistent)
            {
                // Only two mismatches can reach here, a positive length with prediction off or a
                // zero or negative length with prediction on, and each gets its own error code
                // along with the panel Name.
                if (predictTimeLength > 0 && !predictionEnabled)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.HasPredictTimeRangeConfig, this.Name);
                }
                else if (predictTimeLength <= 0 && predictionEnabled)
                {
                    MessageDialog.ShowError(Application.Current.MainWindow, (int)ErrorCode.NoPredictTimeRangeConfig, this.Name);
                }
            }
                        
            return consistent;
        }

        /// <summary>設定オブジェクトを作成して、試験を新規作成または更新する。</summary>
        /// <param name="dataModel">データモデル</param>
        /// <param name="setting">試験設定</param>
        /// <returns>処理结果</returns>
        protected virtual bool CreateOrUpdateTestSetting(WorkPanelDataModel dataModel, TestSetting setting)
        {
            // Stays -1 unless AddTest sets it.
            long testID = -1;
            ErrorCode errCode = ErrorCode.CommonSuccess;

            // テスト設定を作成または更新する
            errCode = TestServiceExecutor.Execute((client) =>
            {
                // Create adds a new test and writes the server's ID back into the node before the
                // notification below; Edit updates the existing test; any other mode makes no
                // server call inside the lambda.
                if (dataModel.PanelMode == WorkPanelMode.Create)
                {
                    client.AddTest(setting, out testID);
                    dataModel.Node.ID = testID;
                }
                else if (dataModel.PanelMode == WorkPanelMode.Edit)
                {
                    client.UpdateTest(setting);
                }
            });

            bool bl = false;
            if (errCode == ErrorCode.CommonSuccess)
            {
                // パネル変更イベントを通知する
                if (panelEvent != null)
                {
                    // Every mode other than Create is reported as ChildrenUpdated.
                    panelEvent(this, dataModel.PanelMode == WorkPanelMode.Create ? WorkPanelEventType.ChildrenAdded : WorkPanelEventType.ChildrenUpdated, dataModel.Node);
                }

                bl = true;
            }
            else
            {
                MessageDialog.ShowError(Application.Current.MainWindow, (int)errCode, this.Name);
            }

            return bl;
        }

        /// <summary>試験を閉じる</summary>
        /// <param name="dataModel">データモデル</param>
        protected virtual void CloseTest(WorkPanelDataModel dataModel)
        {
            // Nothing is sent to the server in Create mode; other modes close the test by the
            // node's ID without checking the result.
            if (dataModel.PanelMode != WorkPanelMode.Create)
            {
                // 試験を閉じる
                TestServiceExecutor.Execute((client) =>
                {
                    client.CloseTest(dataModel.Node.ID);
                });
            }
        }

        /// <summary>ローカルの表示設定ファイルを削除しようとします。 </summary>
        /// <param name="dataModel">データモデル</param>
        /// <param name="setting">試験設定</param>
        protected void TryToDeleteLocalDisplaySettingFile(WorkPanelDataModel dataModel, TestSetting setting)
        {
            // ローカル試験の場合
            if (dataModel.ServerDataModel.IsLocalAccess)
            {
                // 表示設定ファイルが存在すれば、削除する
                string dspSettingFilePath = Path.ChangeExtension(dataModel.ServerDataModel.SystemSetting.DataFolder + setting.MakeTrendDataFilePath(), ".pts");

                // 表示設定ファイルを削除する（存在しない場合、例外発生しない）
                try
                {
                    // Only local access reaches here. The path joins DataFolder and the setting's
                    // trend data path by plain concatenation and swaps the extension, so a trend
                    // path ending in run.dat gives run.pts. Any exception from the check or the
                    // delete is caught and dropped.
                    if (File.Exists(dspSettingFilePath))
                    {
                        File.Delete(dspSettingFilePath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>獲取Trigger示波器设备ID</summary>
        /// <param name="dataModel"></param>
        protected long GetTriggerOsciloscopeDeviceId(WorkPanelDataModel dataModel, TestSetting setting)
        {
            List<long> devIds = setting.GetDeviceIdList();
            // Takes the first device, in the order of the server's oscilloscope list, whose ID is
            // in the setting's device list and whose parsed type is a trigger oscilloscope; 0 is
            // returned when none matches, so callers treat 0 as not found.
            var device = dataModel.ServerDataModel.OsciloscopeDeviceList.Where(d => devIds.Contains(d.ID) && DeviceHelper.IsTriggerOscilloscopeDevice(DeviceHelper.ParseDeviceType(d.DeviceType))).FirstOrDefault();
            if (device == null)
            {
                return 0;
            }
            else
            {
                return device.ID;
            }
        }

        /// <summary>获取Recorder示波器设备ID</summary>
        /// <param name="dataModel"></param>
        protected long GetRecorderOsciloscopeDeviceId(WorkPanelDataModel dataModel, TestSetting setting)
        {
            List<long> devIds = setting.GetDeviceIdList();
            // Same lookup as the trigger variant, but matching recorder oscilloscope types.
            var device = dataModel.ServerDataModel.OsciloscopeDeviceList.Where(d => devIds.Contains(d.ID) && DeviceHelper.IsRecorderOscilloscopeDevice(DeviceHelper.ParseDeviceType(d.DeviceType))).FirstOrDefault();

            if (device == null)
            {
                return 0;
            }
            else
            {
                return device.ID;
            }
        }

        #endregion
    }
}
