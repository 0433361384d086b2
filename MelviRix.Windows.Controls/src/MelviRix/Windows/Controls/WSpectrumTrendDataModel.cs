using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelviRix.Data.Core;

namespace MelviRix.Windows.Controls
{
    /// <summary>
    /// Settings of one spectrum trend that a host panel and SpectrumTrendMonitor share: the
    /// frequency span, the cursor extension, the frequency unit, the phase whose fundamental the
    /// harmonics follow, and the marks kept for the data. A plain model (change notification
    /// only), so the WinForms monitor needs no WPF to use it.
    /// </summary>
    public class WSpectrumTrendDataModel : INotifyPropertyChanged
    {
        private double freqStart;
        private double freqEnd;
        private CursorExtType cursorType;
        private FreqUnit freqUnit;
        private PhaseCompareType phaseShow;

        public event PropertyChangedEventHandler PropertyChanged;

        public double FreqStart { get { return freqStart; } set { Set(ref freqStart, value); } }
        public double FreqEnd { get { return freqEnd; } set { Set(ref freqEnd, value); } }
        public CursorExtType CursorType { get { return cursorType; } set { Set(ref cursorType, value); } }
        public FreqUnit FreqUnit { get { return freqUnit; } set { Set(ref freqUnit, value); } }
        public PhaseCompareType PhaseShow { get { return phaseShow; } set { Set(ref phaseShow, value); } }

        public List<DataMark> Marks { get; } = new List<DataMark>();

        public void DeleteMark(DataMark mark)
        {
            if (Marks.RemoveAll(m => m.MarkNo == mark.MarkNo) > 0)
                OnPropertyChanged(nameof(Marks));
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
