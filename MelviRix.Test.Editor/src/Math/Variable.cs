using System.Runtime.Serialization;

namespace MelviRix.Math
{
    /// <summary>
    /// A named constant of the math settings (K1 to K64), offered in the expression editor and
    /// saved with MathSetting.
    /// </summary>
    [DataContract]
    public class Variable
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public double Value { get; set; }
        [DataMember]
        public string Comment { get; set; }

        public Variable(string name, double value, string comment)
        {
            Name = name;
            Value = value;
            Comment = comment;
        }
    }
}
