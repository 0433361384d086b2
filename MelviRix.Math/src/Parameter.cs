/*
 * Holds one function argument: its name, its value text, a descriptive comment and its kind. All
 * four are serialized members. Function.CompositeFunction reads Value to build call text, and UI
 * bindings are notified only through Changed.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;


namespace MelviRix.Math
{
    [DataContract]
    public class Parameter : INotifyPropertyChanged
    {
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String Value { get; set; }
        [DataMember]
        public String Comment { get; set; }
        [DataMember]
        public ParamTypes Type { get; set; }
        /// <summary>
        /// Value and Comment default to empty strings, and the type defaults to ParamTypes.Value.
        /// </summary>
        public Parameter(String name, String value = "", String comment = "", ParamTypes type = ParamTypes.Value)
        {
            Name = name;
            Value = value;
            Comment = comment;
            Type = type;
        }

        // UI 바인딩을 위한 이벤트 델리게이트
        public event PropertyChangedEventHandler PropertyChanged;

        // PropertyChanged 이벤트에 바인딩된 메소드들을 순차적으로 호출
        public void Changed(string PropertyName)
        {
            // The setters do not raise this event, so after changing a property the caller must
            // call Changed with that property's name.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
