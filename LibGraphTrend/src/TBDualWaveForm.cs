using MelviRix.Graph.Core;

namespace MelviRix.Graph.Trend
{
    /// <summary>
    /// Time-based trend for comparing recordings: with the X axes synchronised (AlignTime) every
    /// provider is shifted so that its first sample meets the first provider's; without, each
    /// provider is shown at its own clock time.
    /// </summary>
    public class TBDualWaveForm : TBWaveForm
    {
        public TBDualWaveForm(GraphObj parent = null)
            : base(parent)
        {
        }

        public void SetSyncXAxis(bool sync)
        {
            if (sync)
            {
                AlignTime();
                return;
            }
            for (int i = 0; tbProvider != null && i < tbProvider.Providers.Count; i++)
                tbProvider.SetOffset(i, 0);
            Refresh();
        }

        public void AlignTime()
        {
            for (int i = 1; tbProvider != null && i < tbProvider.Providers.Count; i++)
                tbProvider.SetOffset(i, (tbProvider.Providers[0].OriginTime - tbProvider.Providers[i].OriginTime).TotalSeconds);
            Refresh();
        }

        private void Refresh()
        {
            if (tbProvider == null)
                return;
            UpdateData(false);
            if (Width > 0 && Height > 0)
            {
                Arrange();
                Display();
            }
        }
    }
}
