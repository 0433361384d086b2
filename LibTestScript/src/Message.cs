/*
 * Carries a test message, its dialog settings and its outcome flags as public mutable fields, with
 * MessageType grading it.
 */
namespace MelviRix.Test.Script
{
    /// <summary>
    /// 测试消息类型
    /// </summary>
    public enum MessageType
    {
        Information,
        /// <summary>
        /// INFO and OK are aliases of Information with the same value 0, so comparisons cannot tell
        /// the three apart.
        /// </summary>
        INFO = Information,
        OK = Information,
        /// <summary>
        /// Warning follows the aliases and takes value 1, and Error takes 2.
        /// </summary>
        Warning,
        Error
    }

    /// <summary>
    /// 测试消息
    /// </summary>
    public class Message
    {
        public string content;
        public bool showMessage;
        public MessageType messageType;
        public bool showOkCancelButton;
        public bool showCloseButton;
        public int showTime;

        public bool okButtonClicked;
        public bool cancelButtonClicked;
        public bool closeButtonClicked;
        public bool dialogClosed;

        /// <summary>
        /// Every parameter is optional, so new Message() gives empty content, hidden, Information,
        /// no buttons, showTime 0 and all outcome flags false.
        /// </summary>
        public Message(string content = "", bool showMessage = false, MessageType messageType = MessageType.Information,
            bool showOkCancelButton = false, bool showCloseButton = false, int showTime = 0, bool okButtonClicked = false,
            bool cancelButtonClicked = false, bool closeButtonClicked = false, bool dialogClosed = false)
        {
            this.content = content;
            this.showMessage = showMessage;
            this.messageType = messageType;
            this.showOkCancelButton = showOkCancelButton;
            this.showCloseButton = showCloseButton;
            this.showTime = showTime;

            this.okButtonClicked = okButtonClicked;
            this.cancelButtonClicked = cancelButtonClicked;
            this.closeButtonClicked = closeButtonClicked;
            this.dialogClosed = dialogClosed;
        }
    }
}
