/*
 * Provides the WPF side of the partial panel class. It makes the panel a UserControl, raises
 * PropertyChanged notifications, and offers the recursive visual-tree search that UpdateData uses
 * to find tagged text boxes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MelviRix.Test.Panel.DevControlPanel
{
    public abstract partial class DevControlPanelBase : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null, so the notification is skipped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk: each child is yielded before its descendants. Because it
        /// uses yield, the tree is read only while the caller enumerates, and a null root yields
        /// nothing.
        /// </summary>
        protected IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // The recursion also continues below children that matched T, so a TextBox
                    // nested inside another match is still found.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
    }
}
