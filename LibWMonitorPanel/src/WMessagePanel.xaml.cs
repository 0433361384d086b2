/*
 * A panel that is its own binding source and exposes a test item name and description; each setter
 * raises PropertyChanged so the XAML bindings refresh when the host assigns a new value.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WMessagePanel.xaml 的交互逻辑
    /// </summary>
    public partial class WMessagePanel : UserControl, INotifyPropertyChanged
    {
        private string testDescription;

        public WMessagePanel()
        {
            InitializeComponent();
            // Binding to itself means the XAML can bind TestItemName and TestDescription by name
            // with no separate view model.
            this.DataContext = this;
        }

        private string testItemName;

        public string TestItemName
        {
            get => testItemName;
            set
            {
                testItemName = value;
                OnPropertyChanged("TestItemName");
            }
        }

        public string TestDescription
        {
            get => testDescription;
            set
            {
                testDescription = value;
                OnPropertyChanged("TestDescription");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Skips the call when nothing has subscribed, for example before the bindings attach.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
