/*
 * Lets scripts running off the UI thread show dialogs by marshalling them onto the WPF
 * application's dispatcher. Both methods block the calling thread until the user has closed the
 * dialog.
 */
using MelviRix.Data.Core;
using MelviRix.Message;
using System;
using Script = MelviRix.Test.Script;
using System.Windows;
using System.Threading;

namespace MelviRix.Test.Panel.ParallelScript
{
    public class DialogOperator : Script.Parallel.IDialogOperator
    {
        public DialogOperator()
        {

        }

        public bool ShowMessage(string message)
        {
            bool ret = false;
            // BeginInvoke queues the dialog, and the event is set only after ShowMessage returns,
            // so the caller's thread waits for the user; the result is true once that happens.
            ManualResetEventSlim waitExecuteEvt = 
                new ManualResetEventSlim(false);
            Application.Current.Dispatcher.BeginInvoke(
                (Action) (()=> {
                    MessageDialog.ShowMessage(Application.Current.MainWindow, message);
                    waitExecuteEvt.Set();
                }));
            waitExecuteEvt.Wait();
            ret = true;
            return ret;
        }

        public bool ShowSelectDialog<EnumType>(string title, string tip, EnumType initSelection, out EnumType selectedVal) 
            where EnumType : struct
        {
            selectedVal = default(EnumType);
            bool selected = false;
            // The chosen value goes through tmpVal because an out parameter cannot be captured by
            // a lambda.
            EnumType tmpVal = default(EnumType);

            // Invoke blocks until the modal dialog closes; selected is set only inside the confirm
            // callback, so closing without confirming returns false and leaves selectedVal at
            // default.
            Application.Current.Dispatcher.Invoke(
                (Action)(() => {
                    Dialogs.ComboBoxSelectDlg panel = new Dialogs.ComboBoxSelectDlg();
                    panel.Setup(tip, initSelection);
                    var customWin = new CustomWindow.CustomDialog(Application.Current.MainWindow, title, true, 
                        panel, (result) =>
                    {
                        selected = true;
                        tmpVal = panel.GetSelection<EnumType>();
                        return true;
                    })
                    {
                        Width = 400,
                        Height = 150
                    };
                    customWin.ShowDialog();
                }));
            if (selected)
            {
                selectedVal = tmpVal;
            }
            return selected;
        }
    }
}
