using System.Collections;
using System.Windows.Controls;

namespace MelviRix.Wpf.Controls
{
    /// <summary>
    /// What a ProDataGrid shows and keeps in step: the rows, the selected rows and the current row.
    /// </summary>
    public interface IProDataGridModel
    {
        IEnumerable ItemListView { get; }
        IList SelectedItems { get; }
        object CurrentItem { get; set; }
    }

    /// <summary>
    /// A DataGrid bound to a model: its rows are the model's ItemListView, and its selection and
    /// current row are written back to the model. A header ScrollViewer outside the grid can
    /// follow the grid's horizontal scrolling.
    /// </summary>
    public class ProDataGrid : DataGrid
    {
        private IProDataGridModel model;
        private ScrollViewer headerViewer;

        public ProDataGrid()
        {
            SelectionChanged += (s, e) =>
            {
                if (model != null && e.OriginalSource == this)
                {
                    model.SelectedItems.Clear();
                    foreach (object item in SelectedItems)
                    {
                        model.SelectedItems.Add(item);
                    }
                }
            };
            CurrentCellChanged += (s, e) =>
            {
                if (model != null)
                {
                    model.CurrentItem = CurrentItem;
                }
            };
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) =>
            {
                if (headerViewer != null && e.OriginalSource != headerViewer)
                {
                    headerViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
                }
            }));
        }

        public void Setup(IProDataGridModel model)
        {
            this.model = model;
            ItemsSource = model.ItemListView;
        }

        /// <summary>
        /// The header viewer follows the grid's horizontal offset from now on.
        /// </summary>
        public void SyncHeaderViewer(ScrollViewer header)
        {
            headerViewer = header;
        }

        /// <summary>
        /// Commits the cell and row being edited.
        /// </summary>
        public void EndEditing()
        {
            CommitEdit(DataGridEditingUnit.Row, true);
        }

        public void SelectAllRows()
        {
            SelectAll();
        }

        public void UnselectAllRows()
        {
            UnselectAll();
        }
    }
}
