/*
 * Extends the WinForms DataGridView with double-buffered painting, a helper that blanks a block of
 * cells, and sizing logic for subclasses that fits the grid to a container. Height follows the
 * header plus all rows, width follows the summed column widths, and both are capped by the
 * container.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelviRix.Test.Panel
{
    public class UserDataGridView : DataGridView
    {

        public UserDataGridView()
        {

            // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer together route painting
            // through an off-screen buffer, and UpdateStyles applies them to the live control.
            SetStyle(ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            UpdateStyles();
        }

        /// <summary>
        /// Nulls every cell from rowStart and columnsStart through the last row and column; a start
        /// at or past the count leaves the grid unchanged.
        /// </summary>
        public void ClearGridData(int rowStart, int columnsStart )
        {
            for(int i = rowStart; i < this.Rows.Count; i++)
            {
                for(int j = columnsStart; j < Columns.Count; j++ )
                {
                    this[j, i].Value = null;
                }
            }
        }

        protected int SumColumnsWidth()
        {
            int sumWidth = 0;
            for (int i = 0; i < ColumnCount; ++i)
            {
                sumWidth += Columns[i].Width;
            }
            return sumWidth;
        }

        int GetVerScroBarWidth()
        {
            return VerticalScrollBar.Width;   //获取当前垂直滚动条的宽度
        }

        protected void Grid_SizeChanged(Size containerSize, float widthRatio)
        {
            // Example: header 25, row height 22, 4 rows gives 25 + 88 + 2 = 115, which is then
            // capped at container height minus 2.
            int height = ColumnHeadersHeight + RowTemplate.Height*RowCount + 2;
            int cellWidth = SumColumnsWidth();

            Height = (height > (containerSize.Height - 2)) ? (containerSize.Height - 2) : height;

            if (cellWidth > (containerSize.Width * widthRatio))
            {
                Width = System.Convert.ToInt32(containerSize.Width * widthRatio);
            }
            else
            {
                // Once the height was capped the rows overflow, so the vertical scroll bar width
                // is added; e.g. columns 180, visible row headers 40, no cap gives 222.
                int scrollWidth = this.RowHeadersVisible ? this.RowHeadersWidth : 0;
                Width = height > (containerSize.Height - 2) 
                    ? (cellWidth + GetVerScroBarWidth() + scrollWidth + 2) : (cellWidth + scrollWidth + 2);
            }
        }

    }
}
