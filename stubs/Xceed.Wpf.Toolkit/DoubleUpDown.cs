// Stands in for Xceed.Wpf.Toolkit.DoubleUpDown (Extended WPF Toolkit, not served by any registry here):
// a text box holding a number between Minimum and Maximum, shown with FormatString, stepped by Increment
// with the Up/Down keys and the mouse wheel.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A plain TextBox with no spinner buttons, unlike the toolkit's DoubleUpDown, which shows up
    /// and down spin buttons; here the value changes only by typing, the Up/Down keys or the wheel.
    /// </summary>
    public class DoubleUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(DoubleUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DoubleUpDown)d).ShowValue(), (d, v) => ((DoubleUpDown)d).Clamp((double?)v)));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(DoubleUpDown), new PropertyMetadata(double.MinValue));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(DoubleUpDown), new PropertyMetadata(double.MaxValue));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(double), typeof(DoubleUpDown), new PropertyMetadata(1.0));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(DoubleUpDown),
            new PropertyMetadata(string.Empty, (d, e) => ((DoubleUpDown)d).ShowValue()));

        public double? Value { get { return (double?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double Increment { get { return (double)GetValue(IncrementProperty); } set { SetValue(IncrementProperty, value); } }
        public string FormatString { get { return (string)GetValue(FormatStringProperty); } set { SetValue(FormatStringProperty, value); } }

        private object Clamp(double? v)
        {
            return v.HasValue ? (double?)System.Math.Min(Maximum, System.Math.Max(Minimum, v.Value)) : null;
        }

        private void ShowValue()
        {
            Text = Value.HasValue ? Value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
        }

        private void Step(double sign)
        {
            Value = (Value ?? 0) + sign * Increment;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down) { Step(e.Key == Key.Up ? 1 : -1); e.Handled = true; }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Steps whenever the wheel turns, focused or not, while the toolkit control by default
        /// reacts to the wheel only when focused.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            Step(Math.Sign(e.Delta));
            e.Handled = true;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            double v;
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) Value = v; else if (Text.Length == 0) Value = null;
            ShowValue();
            base.OnLostFocus(e);
        }
    }
}
