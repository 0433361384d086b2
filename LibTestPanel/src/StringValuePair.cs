namespace MelviRix.Test.Panel
{
    /// <summary>
    /// A combo box item: StringValue is shown, DataValue is the selected value.
    /// </summary>
    public class StringValuePair
    {
        public int DataValue { get; set; }
        public string StringValue { get; set; }

        public StringValuePair()
        {
        }

        public StringValuePair(int dataValue, string stringValue)
        {
            DataValue = dataValue;
            StringValue = stringValue;
        }
    }
}
