/*
 * Provides the base description of a formula function. It holds a name, signature text,
 * description, category and an ordered list of parameters. Subclasses fill these in their
 * constructors. CompositeFunction joins the name and the current parameter values into call text.
 * Only the members marked DataMember are serialized, so OrderNo and Context are not kept.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;


namespace MelviRix.Math
{
    [DataContract]
    public class Function : IFunction, INotifyPropertyChanged
    {
        public int OrderNo { get; set; }
        /// <summary>
        /// Context gives access to the calculator, data access and function list that are shared
        /// through MathContext.
        /// </summary>
        public MathContext Context { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String InterfaceDesc { get; set; }
        [DataMember]
        public String Description { get; set; }
        [DataMember]
        public String Category { get; set; }
        [DataMember]
        public ObservableCollection<Parameter> Variables { get; set; }

        public Function()
        {
            Name = "";
            InterfaceDesc = "";
            Description = "";
            Category = "";
            // Variables starts empty, and subclass constructors append parameters in call order.
            Variables = new ObservableCollection<Parameter>();
        }

        public virtual void Initialize()
        {

        }
        public virtual void RegisteFunction()
        {
        }

        /// <summary>
        /// 현재 참고 Tag 정보
        /// Tag 의 시간 정보에 대한 Rollover or 새로운 Tag 으로 Reset 됨.
        /// Tag 의 index 빠진 경우에 Reset 된다. 
        /// </summary>
        public virtual void Reset()
        {
        }

        /// <summary>
        /// Builds call text from Name and each parameter's Value, in list order, separated by ", ".
        /// For example, IF with values 0, 0, 0 gives "IF(0, 0, 0)". With no parameters the loop
        /// never runs and the result is just Name followed by "(".
        /// </summary>
        public virtual String CompositeFunction()
        {
            String RetString = Name + "(";
            for (int index = 0; index < Variables.Count; index++)
            {
                // The last parameter closes the parenthesis instead of adding a separator.
                if (index == Variables.Count - 1)
                {
                    RetString = RetString + Variables[index].Value + ")";
                }
                else
                {
                    RetString = RetString + Variables[index].Value + ", ";
                }
            }
            return RetString;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property setters do not call Changed, so callers must raise it themselves after an
        /// edit. It does nothing when there are no subscribers.
        /// </summary>
        public void Changed(string PropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
