/*
 * Holds the tag configurations and named variables for math channels as a data contract, saved to
 * and loaded from JSON files through JsonHelper and copied by a JSON round trip. The constructor
 * fills in 50 default tags and 64 variables. DataContractJsonSerializer does not run that
 * constructor when reading, so a loaded setting carries exactly what the file holds, while a
 * failed Load still returns the constructor's defaults.
 */
using MelviRix.Data.Core;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace MelviRix.Math
{

    [DataContract]
    public class MathSetting
    {
        [DataMember]
        public List<TagConfig> Tags { get; set; }

        [DataMember]
        public List<Variable> Values { get; set; }

        public MathSetting()
        {
            Tags = new List<TagConfig>();

            for (int i = 0; i < 50; ++i)
            {
                var tagConfigSetting = new TagConfig();
                tagConfigSetting.tagInfo = MakeTagInfo(i);
                Tags.Add(tagConfigSetting);
            }

            Values = new List<Variable>();
            for (int i = 0; i < 64; ++i)
            {
                // Variables are named K1 to K64, and each starts at 1.0 with an empty third
                // argument.
                Values.Add(new Variable(string.Format("K{0}", i + 1), 1.0, ""));
            }
        }

        public bool Save(string path)
        {
            return (JsonHelper.SaveJson<MathSetting>(path, this));
        }

        public static bool Load(string path, out MathSetting setting)
        {
            return (JsonHelper.LoadJson<MathSetting>(path, out setting));
        }

        /// <summary>
        /// Makes a deep copy of the DataMember properties only, by serializing to a string and
        /// parsing it back; returns null if either step fails.
        /// </summary>
        public MathSetting Clone()
        {
            var json = "";
            MathSetting cloneObject = null;

            if (JsonHelper.ObjectToJsonString<MathSetting>(this, out json))
            {
                if (false == JsonHelper.JsonStringToObject<MathSetting>(json, out cloneObject))
                {
                    cloneObject = null;
                }
            }

            return (cloneObject);
        }

        private static TagInfo MakeTagInfo(int tagIndex)
        {
            // For tagIndex 0 this gives tagNo A1, comment CHA001 and channel number 1073741824 +
            // 1; the index counts from 0 while names and channel numbers count from 1, and every
            // tag gets three decimals and a -100 to 100 range.
            TagInfo tagInfo = new TagInfo()
            {
                index = (short)tagIndex,
                tagNo = string.Format("A{0}", tagIndex + 1),
                tagComment = string.Format("CHA{0:D3}", tagIndex + 1),
                decimalPoint = (short)3,
                dataType = 1028,
                devChNo = 1073741824 + tagIndex + 1,
                devIndex = 0,
                channelInfo = new ChannelInfo()
                {
                    no = 1073741824 + tagIndex + 1,
                    decimalPoint = 3,
                    unit = "",
                    type = 260,
                    min = -100, max = 100,
                    origMin = -100, origMax = 100,
                    rangeMin = -100, rangeMax = 100,
                    tagNo = string.Format("A{0}", tagIndex + 1),
                    tagComment = string.Format("CHA{0:D3}", tagIndex + 1),
                },
            };

            return (tagInfo);
        }

    }
}
