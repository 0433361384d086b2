using MelviRix.Test.Base;
using System.ComponentModel;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// One row of WorkPanelSearch's result list: the test node found and whether the current
    /// user may open it (Visitable, empty when not).
    /// </summary>
    public class TestInfo : INotifyPropertyChanged
    {
        private string visitable = "";

        public TestNode Node { get; private set; }

        public string Visitable
        {
            get { return visitable; }
            set
            {
                visitable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Visitable"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TestInfo(TestNode node, IServerDataModel serverDataModel)
        {
            Node = node;
        }
    }
}
