/*
 * Builds and shows a modal message window with up to three buttons around a content control, plus
 * static helpers that turn either a text or a numeric message code into a shown dialog. The
 * code-based helpers look up the code's text through ResourceHelper, fill in any format arguments,
 * append the code with a letter for its kind, and then call the matching text helper. Each helper
 * builds the dialog, sizes it to suitableWidth by suitableHeight, blocks in ShowDialog, and then
 * reads ClickedButton. The button click handlers set ClickedButton just before closing the window.
 * An optional per-button callback can stop the close by returning false.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using CustomWindow;

namespace MelviRix.Message
{
    /// <summary>
    /// Called with the dialog as sender when its button is clicked. Returning false keeps the
    /// dialog open; returning true lets it record the button and close.
    /// </summary>
    public delegate bool BtnClickedHandler(object sender);

    /// <summary>
    /// 메세지 대화상자
    /// </summary>
    public partial class MessageDialog : EssentialWindow
    {
        /// <summary>
        /// Fixed size, in device-independent pixels, that every static helper here assigns to the
        /// dialog before showing it.
        /// </summary>
        public const int suitableWidth = 384;
        public const int suitableHeight = 200;

        /// <summary>
        /// Optional per-button callbacks passed to the constructor. When a callback is null,
        /// clicking that button always closes the dialog.
        /// </summary>
        BtnClickedHandler btn01Clicked;
        BtnClickedHandler btn02Clicked;
        BtnClickedHandler btn03Clicked;

        /// <summary>
        /// Records which button closed the dialog. It stays None if the window closes any other
        /// way, so the bool helpers then return false.
        /// </summary>
        public MessageBtns ClickedButton = MessageBtns.None;

        public MessageDialog(Window owner, 
                             string title, 
                             string btn01Label, 
                             string btn02Label, 
                             string btn03Label, 
                             UserControl content,
                             BtnClickedHandler btn01Clicked = null,
                             BtnClickedHandler btn02Clicked = null,
                             BtnClickedHandler btn03Clicked = null)
        {
            InitializeComponent();

            // Labels decide which buttons appear: an empty label collapses its button, so passing
            // "" for btn02Label and btn03Label gives a one-button dialog. Labels must not be null,
            // because their Length is read.
            btn01.Content = btn01Label;
            btn02.Content = btn02Label;
            btn03.Content = btn03Label;

            btn01.Visibility = btn01Label.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            btn02.Visibility = btn02Label.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            btn03.Visibility = btn03Label.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            this.MinimizeButtonState = WindowButtonState.Hidden;
            this.MaximizeButtonState = WindowButtonState.Hidden;
            this.Owner = owner;
            this.Title = title;

            // The supplied control is placed in contentPanel; every static helper here passes a
            // MessagePanel.
            contentPanel.Children.Add(content);

            this.btn01Clicked = btn01Clicked;
            this.btn02Clicked = btn02Clicked;
            this.btn03Clicked = btn03Clicked;

            // Lets bindings in the window's markup resolve against this instance's members.
            this.DataContext = this;
        }

        /// <summary>
        /// Only the first button is affected; the second and third keep their current state.
        /// </summary>
        public void SetEnable(bool canClick)
        {
            btn01.IsEnabled = canClick;
        }

        /// <summary>
        /// Example: if code 7 was registered as "File {0} missing", GetMessage(7, "a.txt") gives
        /// "File a.txt missing(M7)". An unregistered code yields empty text, so the result is just
        /// "(M7)".
        /// </summary>
        public static string GetMessage(int code, params object[] args)
        {
            string strLog;
            // Format runs only when arguments are given, so a text containing literal braces is
            // returned unchanged when called without arguments.
            if (args.Count() > 0)
            {
                strLog = string.Format(ResourceHelper.Helper.GetString(code), args);
            }
            else
            {
                strLog = ResourceHelper.Helper.GetString(code);
            }
            // The code suffix is always appended with no space, even when the lookup found no
            // text.
            strLog += string.Format("(M{0})", code);
            return strLog;
        }

        /// <summary>
        /// 그냥 메시지 표시
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="message"></param>
        public static void ShowMessage(Window owner, string message)
        {
            // A single Close button with no callback, so any click closes the dialog. The window
            // title comes from the panel's message type.
            MessagePanel msgPanel = new MessagePanel(MessageType.Information, message);

            MessageDialog dlg = new MessageDialog(Application.Current.MainWindow, 
                                                  msgPanel.DialogTitle, 
                                                  DialogResource.IDS_Close, 
                                                  "", 
                                                  "", 
                                                  msgPanel,
                                                  null,
                                                  null,
                                                  null);
            // Size is set after construction and before the blocking ShowDialog call.
            dlg.Width = MessageDialog.suitableWidth;
            dlg.Height = MessageDialog.suitableHeight;
            dlg.ShowDialog();
        }

        /// <summary>
        /// 그냥 오류 표시
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="message"></param>
        public static void ShowError(Window owner, string message)
        {
            MessagePanel msgPanel = new MessagePanel(MessageType.Error, message);
            MessageDialog dlg = new MessageDialog(Application.Current.MainWindow, 
                                                  msgPanel.DialogTitle, 
                                                  DialogResource.IDS_Close, 
                                                  "", 
                                                  "", 
                                                  msgPanel,
                                                  null,
                                                  null,
                                                  null);
            dlg.Width = MessageDialog.suitableWidth;
            dlg.Height = MessageDialog.suitableHeight;
            dlg.ShowDialog();
        }

        /// <summary>
        /// OK is Button01 and Cancel is Button02. Returns true only when OK closed the dialog, and
        /// false for Cancel or any other way of closing.
        /// </summary>
        public static bool ShowWarning(Window owner, string message)
        {
            MessagePanel msgPanel = new MessagePanel(MessageType.Warning, message);
            MessageDialog dlg = new MessageDialog(Application.Current.MainWindow, 
                                                  msgPanel.DialogTitle, 
                                                  DialogResource.IDS_OK,
                                                  DialogResource.IDS_Cancel,
                                                  "", 
                                                  msgPanel,
                                                  null,
                                                  null,
                                                  null);
            dlg.Width = MessageDialog.suitableWidth;
            dlg.Height = MessageDialog.suitableHeight;
            dlg.ShowDialog();

            return dlg.ClickedButton == MessageBtns.Button01;
        }

        /// <summary>
        /// 코드에 해당하는 메시지 표시
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="code"></param>
        public static void ShowMessage(Window owner, int code, params object[] args)
        {
            // Builds the same text as GetMessage, with an "(M" code suffix, then shows it through
            // the plain-text overload.
            string strLog;
            if (args.Count() > 0)
            {
                strLog = string.Format(ResourceHelper.Helper.GetString(code), args);
            }
            else
            {
                strLog = ResourceHelper.Helper.GetString(code);
            }
            strLog += string.Format("(M{0})", code);
            ShowMessage(owner, strLog);
        }

        /// <summary>
        /// Builds the same text as the overload above, but shows it through the private ShowDialog
        /// so the brush can colour the message. The bool result is discarded.
        /// </summary>
        public static void ShowMessage(Window owner, int code, Brush brush, params object[] args)
        {
            string strLog;
            if (args.Count() > 0)
            {
                strLog = string.Format(ResourceHelper.Helper.GetString(code), args);
            }
            else
            {
                strLog = ResourceHelper.Helper.GetString(code);
            }
            strLog += string.Format("(M{0})", code);
            ShowDialog(owner, MessageType.Information, strLog, false, brush);
        }

        /// <summary>
        /// 동의를 구하는 거다. 예 아니오, 에서 쓰인다.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool ShowMessageWithConfirm(Window owner, string message)
        {
            // Shows OK and Cancel buttons; returns true only if OK was clicked.
            return ShowDialog(owner, MessageType.Information, message, true);
        }

        /// <summary>
        /// The message comes from GetMessage, so it carries an "(M" suffix. Returns true only when
        /// OK, which is Button01, closed the dialog.
        /// </summary>
        public static bool ShowMessageWithConfirm(Window owner, int code, params object[] args)
        {
            string strLog = GetMessage(code, args);

            MessagePanel msgPanel = new MessagePanel(MessageType.Information, strLog);
            MessageDialog dlg = new MessageDialog(Application.Current.MainWindow, 
                                                  msgPanel.DialogTitle, 
                                                  DialogResource.IDS_OK,
                                                  DialogResource.IDS_Cancel,
                                                  "", 
                                                  msgPanel,
                                                  null, 
                                                  null,
                                                  null);
            dlg.Width = MessageDialog.suitableWidth;
            dlg.Height = MessageDialog.suitableHeight;
            dlg.ShowDialog();
            return dlg.ClickedButton == MessageBtns.Button01;
        }

        /// <summary>
        /// Shows the panel's option together with a Close button. Returns the option's state as
        /// read after the modal dialog closes, not which button was used. The code's text is used
        /// without format arguments.
        /// </summary>
        public static bool ShowMessageWithHideNext(Window owner, int code)
        {
            string strLog = GetMessage(code);

            MessagePanel msgPanel = new MessagePanel(MessageType.Information, strLog);
            // Both option flags are set before ShowDialog, so their values are in place when the
            // window is displayed.
            msgPanel.IsOptionVisible = true;
            msgPanel.IsOptionChecked = false;
            MessageDialog dlg = new MessageDialog(Application.Current.MainWindow, 
                                                  msgPanel.DialogTitle, 
                                                  DialogResource.IDS_Close,
                                                  "", 
                                                  "", 
                                                  msgPanel,
                                                  null, 
                                                  null,
                                                  null);
            dlg.Width = MessageDialog.suitableWidth;
            dlg.Height = MessageDialog.suitableHeight;

            dlg.ShowDialog();
            return msgPanel.IsOptionChecked;
        }

        /// <summary>
        /// Error texts get an "(E" suffix, so code 12 ends in "(E12)", and the warning overload
        /// below uses "(W". Both then delegate to their plain-text overloads.
        /// </summary>
        public static void ShowError(Window owner, int code, params object[] args)
        {
            string strLog;
            if (args.Count() > 0)
            {
                strLog = string.Format(ResourceHelper.Helper.GetString(code), args);
            }
            else
            {
                strLog = ResourceHelper.Helper.GetString(code);
            }
            strLog += string.Format("(E{0})", code);
            ShowError(owner, strLog);
        }

        public static bool ShowWarning(Window owner, int code, params object[] args)
        {
            string strLog;
            if (args.Count() > 0)
            {
                strLog = string.Format(ResourceHelper.Helper.GetString(code), args);
            }
            else
            {
                strLog = ResourceHelper.Helper.GetString(code);
            }
            strLog += string.Format("(W{0})", code);
            // Returns the OK/Cancel result of the text overload unchanged.
            return ShowWarning(owner, strLog);
        }

        /// <summary>
        /// Once the window has loaded, moves keyboard focus forward to the next focusable element.
        /// </summary>
        private void EssentialWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove is called only while the left button is down, because WPF's DragMove
            // requires a pressed left mouse button. This lets the user drag the window by its
            // header.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// The callback runs first; if it returns false, ClickedButton is left unchanged and the
        /// dialog stays open. Otherwise the button is recorded before Close, so a caller reading
        /// ClickedButton after ShowDialog sees it, and then the owner is re-activated.
        /// </summary>
        private void btn01_Click(object sender, RoutedEventArgs e)
        {
            bool canLeave = true;

            // 이러지 않으면 엔터키로 닫지 못한다
            btn01.Focus();

            if (btn01Clicked != null)
            {
                canLeave = btn01Clicked(this);
            }

            if (canLeave)
            {
                ClickedButton = MessageBtns.Button01;
                // Close ends the caller's modal ShowDialog; Owner.Activate then hands activation
                // back to the owner window.
                this.Close();
                this.Owner.Activate();
            }
        }

        /// <summary>
        /// Same sequence as btn01_Click, but records Button02.
        /// </summary>
        private void btn02_Click(object sender, RoutedEventArgs e)
        {
            bool canLeave = true;

            // 이러지 않으면 엔터키로 닫지 못한다
            btn02.Focus();

            if (btn02Clicked != null)
            {
                canLeave = btn02Clicked(this);
            }

            if (canLeave)
            {
                ClickedButton = MessageBtns.Button02;
                this.Close();
                this.Owner.Activate();
            }
        }

        /// <summary>
        /// Same sequence as btn01_Click, but records Button03.
        /// </summary>
        private void btn03_Click(object sender, RoutedEventArgs e)
        {
            bool canLeave = true;

            // 이러지 않으면 엔터키로 닫지 못한다
            btn03.Focus();

            if (btn03Clicked != null)
            {
                canLeave = btn03Clicked(this);
            }

            if (canLeave)
            {
                ClickedButton = MessageBtns.Button03;
                this.Close();
                this.Owner.Activate();
            }
        }

		/// <summary>
		/// Gives the EssentialWindow base the WindowButtonsPlaceholder element from this window's
		/// markup.
		/// </summary>
		protected override Decorator GetWindowButtonsPlaceholder()
		{
			return WindowButtonsPlaceholder;
		}

        /// <summary>
        /// confirm selects OK and Cancel instead of a single Close button. In both cases the first
        /// button is Button01, so a non-confirm dialog returns true when Close was clicked.
        /// </summary>
        static private bool ShowDialog(Window owner, MessageType type, string message, bool confirm
            , Brush brush = null)
        {
            MessagePanel msgPanel = new MessagePanel(type, message);
            MessageDialog dlg = null;

            if (confirm)
            {
                dlg = new MessageDialog(owner,
                                    msgPanel.DialogTitle,
                                    DialogResource.IDS_OK,
                                    DialogResource.IDS_Cancel,
                                    "",
                                    msgPanel,
                                    null,
                                    null,
                                    null);
            }
            else
            {
                dlg = new MessageDialog(owner,
                                    msgPanel.DialogTitle,
                                    DialogResource.IDS_Close,
                                    "",
                                    "",
                                    msgPanel,
                                    null,
                                    null,
                                    null);
            }

            dlg.Width = MessageDialog.suitableWidth;
            dlg.Height = MessageDialog.suitableHeight;

            // The brush recolours the message text before the blocking call; without one, the
            // panel keeps its default colour.
            if (!(brush is null))
            {
                msgPanel.SetMessageColorBrush(brush);
            }

            dlg.ShowDialog();

            // Read after ShowDialog returns, once a click handler has set ClickedButton or the
            // window has closed otherwise.
            return dlg.ClickedButton == MessageBtns.Button01;
        }
    }

    /// <summary>
    /// Button01 to Button03 match btn01 to btn03, the buttons whose labels are passed to the
    /// constructor in that order. None (0) is the value before any button closes the dialog.
    /// </summary>
    public enum MessageBtns
    {
        None = 0,
        Button01,
        Button02,
        Button03,
    }
}
