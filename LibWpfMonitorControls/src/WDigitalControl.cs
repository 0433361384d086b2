/*
 * Builds a two-column grid, with titles on the left and right-aligned values, from the valid waves
 * of one display group, and refills the value cells from the data provider. Setup stores the
 * provider and builds the rows; UpdateSetting rebuilds them after a setting change. UpdateData
 * rewrites the values while Start has set the running flag, or when forced. Stop halts the
 * unforced updates, FinalizeControl drops the rows and the provider, and GetImage renders the
 * current look into an image.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelviRix.Data.Core;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Digital view of one display group: one row per valid wave with its title and latest value.
    /// </summary>
    public class WDigitalControl : UserControl
    {
        private class Row
        {
            /// <summary>
            /// The tag's index selects the data read for the row, and its channel info gives the
            /// decimal places and unit.
            /// </summary>
            public TagInfo Tag;
            public TextBlock Value;
        }

        private readonly Grid grid = new Grid();
        private readonly List<Row> rows = new List<Row>();
        private IDataProvider dataProvider;
        /// <summary>
        /// Set by Start and cleared by Stop and FinalizeControl; it gates only the unforced
        /// updates.
        /// </summary>
        private bool running;

        public MouseEventHandler MouseDownEventHandler;

        public WDigitalControl()
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            MouseDownEventHandler?.Invoke(this, e);
        }

        /// <summary>
        /// The control as it is shown now, or null before it has a size.
        /// </summary>
        public System.Drawing.Image GetImage()
        {
            // The sizes are truncated to whole pixels below, so a width of 0.6 would give 0; such
            // sizes return null instead.
            if (ActualWidth < 1 || ActualHeight < 1) return null;
            // At 96 dpi one pixel is one device-independent unit, so the bitmap matches the
            // control's on-screen size.
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The stream is left open because System.Drawing.Image.FromStream needs its stream for
            // as long as the image lives; Position goes back to 0 because Save leaves it at the
            // end.
            var stream = new MemoryStream();
            encoder.Save(stream);
            stream.Position = 0;
            return System.Drawing.Image.FromStream(stream);
        }

        public void Setup(IDataProvider provider, DisplaySetting setting, int groupNo)
        {
            dataProvider = provider;
            UpdateSetting(setting, groupNo, true);
        }

        /// <summary>
        /// Rebuilds the rows from the group's waves; with update set, the values are read at once.
        /// </summary>
        public void UpdateSetting(DisplaySetting setting, int groupNo, bool update)
        {
            // Cleared first, so an invalid setting, a missing provider or an out-of-range group
            // leaves an empty view rather than stale rows.
            rows.Clear();
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            if (setting == null || dataProvider == null || groupNo < 0 || groupNo >= setting.groups.Length) return;

            foreach (WaveSetting wave in setting.groups[groupNo].waves)
            {
                // Skipped waves take no row, so rows stay dense: rows.Count is always the index of
                // the row definition added just below.
                if (!wave.use || !wave.IsValid()) continue;
                TagInfo tag = DataHelper.GetProviderTag(dataProvider, wave.logicalChNo, wave.tagID);
                if (tag == null) continue;

                var title = new TextBlock { Text = TagInfoUtility.GetTagDisplayTitle(tag, setting.labelMode), Margin = new Thickness(4, 2, 8, 2) };
                var value = new TextBlock { TextAlignment = TextAlignment.Right, Margin = new Thickness(4, 2, 4, 2) };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(title, rows.Count);
                Grid.SetRow(value, rows.Count);
                Grid.SetColumn(value, 1);
                grid.Children.Add(title);
                grid.Children.Add(value);
                rows.Add(new Row { Tag = tag, Value = value });
            }
            // Forced, so the new rows get values even while stopped.
            if (update) UpdateData(true);
        }

        public void Start()
        {
            running = true;
        }

        public void Stop()
        {
            running = false;
        }

        /// <summary>
        /// Shows each row's latest value; while stopped only a forced update reads the data.
        /// </summary>
        public void UpdateData(bool force)
        {
            // Without a provider nothing is read, for example after FinalizeControl.
            if (dataProvider == null || (!running && !force)) return;
            foreach (Row row in rows)
            {
                double value;
                DataStatus status;
                byte alarm;
                dataProvider.GetData(row.Tag.index, out value, out status, out alarm);
                row.Value.Text = DataHelper.FormatData(value, status, row.Tag.channelInfo.decimalPoint, row.Tag.channelInfo.unit);
            }
        }

        public void FinalizeControl()
        {
            Stop();
            rows.Clear();
            grid.Children.Clear();
            dataProvider = null;
        }
    }
}
