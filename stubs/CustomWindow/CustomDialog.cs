// Stands in for the CustomWindow library (not in the tree, served by no registry): a modal dialog
// that shows a title, the given content and, when asked, OK and Cancel buttons.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CustomWindow
{
    public class CustomDialog : EssentialWindow
    {
        private readonly Border windowButtonsPlaceholder = new Border();
        private readonly Func<object, bool> okClicked;

        /// <summary>
        /// Shows or hides the close button of the header.
        /// </summary>
        public Visibility CloseButtonVisible
        {
            get { return CloseButtonState == WindowButtonState.Hidden ? Visibility.Collapsed : Visibility.Visible; }
            set { CloseButtonState = value == Visibility.Visible ? WindowButtonState.Normal : WindowButtonState.Hidden; }
        }

        /// <summary>
        /// With showOkCancel the dialog has OK and Cancel: OK asks okClicked (given this dialog)
        /// and closes with DialogResult true when it returns true or is null; Cancel closes with
        /// false. Without it the content or the close button ends the dialog.
        /// </summary>
        public CustomDialog(Window owner, string title, bool showOkCancel, UIElement content,
            Func<object, bool> okClicked = null)
        {
            this.okClicked = okClicked;
            this.Title = title;
            if (owner != null && owner != this && owner.IsLoaded)
            {
                this.Owner = owner;
            }
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ShowInTaskbar = false;
            this.ResizeMode = ResizeMode.NoResize;
            this.MinimizeButtonState = WindowButtonState.Hidden;
            this.MaximizeButtonState = WindowButtonState.Hidden;

            DockPanel root = new DockPanel();

            DockPanel header = new DockPanel { Background = System.Windows.Media.Brushes.Transparent };
            header.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            };
            DockPanel.SetDock(windowButtonsPlaceholder, Dock.Right);
            header.Children.Add(windowButtonsPlaceholder);
            TextBlock titleText = new TextBlock { Margin = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
            titleText.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = this });
            header.Children.Add(titleText);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            if (showOkCancel)
            {
                StackPanel buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(8),
                };
                Button ok = new Button { Content = "OK", MinWidth = 80, Margin = new Thickness(4, 0, 4, 0), IsDefault = true };
                Button cancel = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(4, 0, 4, 0) };
                ok.Click += (s, e) => OnOk();
                cancel.Click += (s, e) => CloseWith(false);
                buttons.Children.Add(ok);
                buttons.Children.Add(cancel);
                DockPanel.SetDock(buttons, Dock.Bottom);
                root.Children.Add(buttons);
            }

            if (content != null)
            {
                root.Children.Add(content);
            }

            this.Content = root;
        }

        protected override Decorator GetWindowButtonsPlaceholder()
        {
            return windowButtonsPlaceholder;
        }

        private void OnOk()
        {
            if (okClicked == null || okClicked(this))
            {
                CloseWith(true);
            }
        }

        private void CloseWith(bool result)
        {
            try
            {
                this.DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Shown with Show() rather than ShowDialog(): there is no dialog result to set.
                this.Close();
            }
        }
    }
}
