/*
 * A parameter grid whose rows are name/value pairs (ParamDataItem). The host supplies rows through
 * paraSource, which reads and writes the grid's ItemsSource directly, with no field of its own.
 * Each item raises PropertyChanged on every set, so a change made in code appears in the grid row.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WParameterSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WParameterSettingPanel : UserControl
    {
        public WParameterSettingPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The getter casts ItemsSource back to the item collection; it returns null while nothing
        /// has been assigned.
        /// </summary>
        public ObservableCollection<ParamDataItem> paraSource
        {
            get
            {
                return (ObservableCollection<ParamDataItem>)this.dataGrid.ItemsSource;
            }
            set
            {
                this.dataGrid.ItemsSource = value;
            }
        }

        /// <summary>
        /// DataContext is set when the control loads, not in the constructor, so bindings to the
        /// control itself resolve only after loading.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
        }
    }

    public class ParamDataItem : INotifyPropertyChanged
    {
        private string m_paramName;

        private string m_paramValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public string paramName
        {
            get
            {
                return this.m_paramName;
            }
            set
            {
                this.m_paramName = value;
                this.OnPropertyChanged("paramName");
            }
        }

        public string paramValue
        {
            get
            {
                return this.m_paramValue;
            }
            set
            {
                this.m_paramValue = value;
                this.OnPropertyChanged("paramValue");
            }
        }

        /// <summary>
        /// Copying the handler to a local keeps the null check and the call on the same delegate,
        /// even if a subscriber detaches in between.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if ((handler != null))
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

}
