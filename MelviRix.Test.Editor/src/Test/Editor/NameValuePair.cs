namespace MelviRix.Test.Editor
{
    /// <summary>
    /// A display name with its value, for combo box items (DisplayMemberPath "Name",
    /// SelectedValuePath "Value").
    /// </summary>
    public struct NameValuePair<T>
    {
        public string Name { get; set; }
        public T Value { get; set; }

        public NameValuePair(string name, T v)
            : this()
        {
            Name = name;
            Value = v;
        }
    }
}
