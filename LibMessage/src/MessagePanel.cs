/*
 * A user control that holds one message and exposes bindable properties derived from its type.
 * These are the icon, taken from the first merged application resource dictionary; the dialog
 * title, taken from named resource strings; and the visibility of an optional choice.
 * MessageDialog hosts it as content and uses DialogTitle as its window title.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelviRix.Message
{
    /// <summary>
    /// 메세지 판넬
    /// </summary>
    public partial class MessagePanel : UserControl
    {
        public MessageType MsgType { get; private set; }
        public string Message { get; private set; }

        public ImageSource ImagePath
        {
            get
            {
                ImageSource image = null;
                if (MsgType == MessageType.Error)
                {
                    // Each key must map to an ImageBrush in MergedDictionaries[0]. Information,
                    // and any type other than Error or Warning, falls through to information_32.
                    image = (Application.Current.Resources.MergedDictionaries[0]["error_32"] as ImageBrush).ImageSource;
                }
                else if (MsgType == MessageType.Warning)
                {
                    image = (Application.Current.Resources.MergedDictionaries[0]["warning_32"] as ImageBrush).ImageSource;
                }
                else
                {
                    image = (Application.Current.Resources.MergedDictionaries[0]["information_32"] as ImageBrush).ImageSource;
                }
                return image;
            }
        }

        public string DialogTitle
        {
            get
            {
                string title = "";
                if (MsgType == MessageType.Error)
                {
                    title = ResourceHelper.Helper.GetString("IDS_Error");
                }
                else if (MsgType == MessageType.Warning)
                {
                    title = ResourceHelper.Helper.GetString("IDS_Warning");
                }
                else
                {
                    title = ResourceHelper.Helper.GetString("IDS_Information");
                }

                return title;
            }
        }

        public bool IsOptionChecked { get; set; }
        /// <summary>
        /// Maps IsOptionVisible to Visible or Collapsed, so a hidden option takes no layout space.
        /// </summary>
        public Visibility OptionVisibility
        {
            get
            {
                const Visibility hideVisibility = Visibility.Collapsed;
                const Visibility showVisibility = Visibility.Visible;

                if (IsOptionVisible)
                {
                    return showVisibility;
                }
                else
                {
                    return hideVisibility;
                }
            }
        }
        public bool IsOptionVisible { get; set; }

        public MessagePanel(MessageType type, string message)
        {
            InitializeComponent();

            this.MsgType = type;
            this.Message = message;

            // The option starts unchecked and hidden; callers such as ShowMessageWithHideNext
            // change these values after construction.
            this.IsOptionChecked = false;
            this.IsOptionVisible = false;

            this.DataContext = this;
        }

        /// <summary>
        /// Sets the foreground of the message text block directly.
        /// </summary>
        public void SetMessageColorBrush(Brush brush)
        {
            tbMessage.Foreground = brush;
        }
    }
}
