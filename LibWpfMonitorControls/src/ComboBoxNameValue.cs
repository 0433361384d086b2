namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// A ComboBox item: Name is shown, Value is the selected value.
    /// </summary>
    public class ComboBoxNameValue
    {
        public string Name { get; set; }
        public int Value { get; set; }

        public ComboBoxNameValue(string name, int value)
        {
            Name = name;
            Value = value;
        }
    }
}
