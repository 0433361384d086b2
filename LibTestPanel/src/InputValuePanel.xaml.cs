/*
 * Input panel exposing a clamped number for binding: setting OutputValue forces it into the
 * MinValue to MaxValue range and raises PropertyChanged, and on load the panel binds to itself and
 * selects the text box contents so typing replaces them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using MelviRix.Log;
namespace MelviRix.Test.Panel
{
    /// <summary>
    /// InputValuePanel.xaml の相互作用ロジック
    /// </summary>
    public partial class InputValuePanel : UserControl, INotifyPropertyChanged
    {
        private double outputValue;
        public double OutputValue
        {
            get
            {
                return outputValue;
            }
            set
            {
                // Max is tested first: with Min 0 and Max 10, 15 becomes 10 and -3 becomes 0. Both
                // limits start at 0, so any value stored before they are set becomes 0, and
                // changing a limit later does not re-clamp the stored value.
                if (value > MaxValue)
                {
                    outputValue = MaxValue;
                }
                else if (value < MinValue)
                {
                    outputValue = MinValue;
                }
                else
                {
                    outputValue = value;
                }

                // Raised on every set, even when the stored value stays the same.
                OnPropertyChanged("OutputValue");
            }
        }
        public double MinValue
        {
            get;
            set;
        }

        public double MaxValue
        {
            get;
            set;
        }

        public InputValuePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 画面読み込み時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting DataContext to the control itself lets its bindings resolve to OutputValue
            // and the two limits.
            this.DataContext = this;
            tbOuputValue.Focus();
            tbOuputValue.Select(0, tbOuputValue.Text.Length);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (null != this.PropertyChanged)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
