using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// Finds the DataGrid cell that holds an element, e.g. the source of a mouse event.
    /// </summary>
    public static class DataGridHelper
    {
        /// <summary>
        /// Walks up the visual tree; null when the element is in no cell.
        /// </summary>
        public static DataGridCell GetDataGridCell(DependencyObject element)
        {
            while (element != null && !(element is DataGridCell))
            {
                element = (element is Visual) ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as DataGridCell;
        }
    }
}
