// Stands in for the CustomWindow library (not in the tree, served by no registry): a window
// without system chrome whose minimize, maximize and close buttons are put into the placeholder
// the derived window gives through GetWindowButtonsPlaceholder.
using System.Windows;
using System.Windows.Controls;

namespace CustomWindow
{
    public class EssentialWindow : Window
    {
        private Button minimizeButton;
        private Button maximizeButton;
        private Button closeButton;

        private WindowButtonState minimizeButtonState = WindowButtonState.Normal;
        private WindowButtonState maximizeButtonState = WindowButtonState.Normal;
        private WindowButtonState closeButtonState = WindowButtonState.Normal;

        public WindowButtonState MinimizeButtonState
        {
            get { return minimizeButtonState; }
            set { minimizeButtonState = value; ApplyState(minimizeButton, value); }
        }

        public WindowButtonState MaximizeButtonState
        {
            get { return maximizeButtonState; }
            set { maximizeButtonState = value; ApplyState(maximizeButton, value); }
        }

        protected WindowButtonState CloseButtonState
        {
            get { return closeButtonState; }
            set { closeButtonState = value; ApplyState(closeButton, value); }
        }

        public EssentialWindow()
        {
            // The derived window draws its own header (title and the buttons placeholder).
            this.WindowStyle = WindowStyle.None;
            this.Loaded += (s, e) => AttachWindowButtons();
        }

        /// <summary>
        /// The derived window returns the element that holds the window buttons; null shows none.
        /// </summary>
        protected virtual Decorator GetWindowButtonsPlaceholder()
        {
            return null;
        }

        private void AttachWindowButtons()
        {
            Decorator placeholder = GetWindowButtonsPlaceholder();
            if (placeholder == null || placeholder.Child != null)
            {
                return;
            }

            minimizeButton = MakeButton("0", (s, e) => this.WindowState = WindowState.Minimized);
            maximizeButton = MakeButton("1", (s, e) =>
                this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
            closeButton = MakeButton("r", (s, e) => this.Close());

            ApplyState(minimizeButton, minimizeButtonState);
            ApplyState(maximizeButton, maximizeButtonState);
            ApplyState(closeButton, closeButtonState);

            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(minimizeButton);
            panel.Children.Add(maximizeButton);
            panel.Children.Add(closeButton);
            placeholder.Child = panel;
        }

        private static Button MakeButton(string glyph, RoutedEventHandler click)
        {
            // Marlett glyphs: 0 minimize, 1 maximize, r close.
            Button button = new Button
            {
                Content = glyph,
                FontFamily = new System.Windows.Media.FontFamily("Marlett"),
                Width = 24,
                Height = 20,
                Focusable = false,
            };
            button.Click += click;
            return button;
        }

        private static void ApplyState(Button button, WindowButtonState state)
        {
            if (button == null)
            {
                return;
            }
            button.Visibility = state == WindowButtonState.Hidden ? Visibility.Collapsed : Visibility.Visible;
            button.IsEnabled = state == WindowButtonState.Normal;
        }
    }
}
