/*
 * Holds the list of math tag configurations and converts it to and from JSON shaped as
 * MathSetting, then MathChannel, then an array, with each entry parsed and serialized through
 * TagConfig. Loading from a file goes from file text to string to JToken. Each step catches its
 * own parse or I/O errors and reports them as false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelviRix.Math
{
    public class MathConfig
    {
        public List<TagConfig> TagList;

        public MathConfig() 
        {
            TagList = new List<TagConfig>();
        }

        // 演算設定を読み込む(Json)
        public bool LoadMathSetting(String jsonSetting)
        {
            // An empty string or a string that fails to load returns false.
            bool t = jsonSetting.Length > 0;
            // TagList is cleared before any parsing. A null jsonSetting throws from Length, which
            // runs before the try.
            TagList.Clear();
            if (t)
            {
                try
                {
                    JObject jasonObject = JObject.Parse(jsonSetting);
                    if (jasonObject != null)
                    {
                        t = LoadMathSetting(jasonObject);
                    }
                }
                catch (Exception)
                {
                    // 不正な形式
                    t = false;
                }
            }
            return t;
        }

        public bool LoadMathSetting(JToken json)
        {
            bool ret = false;
            TagList.Clear();

            if (json is JObject)
            {
                JObject settingObject = (JObject)json;
                try
                {
                    // A missing MathSetting or MathChannel still returns true, with an empty list.
                    // Only a token that isn't an object, or an exception while reading, returns
                    // false.
                    if(settingObject["MathSetting"] != null && settingObject["MathSetting"]["MathChannel"] != null)
                    {
                        JArray mathObject = settingObject["MathSetting"]["MathChannel"].ToObject<JArray>();

                        // Only entries that ParseSetting accepts get an index, so indexes stay
                        // dense. With three entries where the second fails, the kept entries get 0
                        // and 1.
                        short i = 0;
                        foreach (JToken tagObject in mathObject)
                        {
                            TagConfig config = new TagConfig();
                            if (config.ParseSetting(tagObject))
                            {
                                config.tagInfo.index = i++;
                                // The channel number is derived from the new index by
                                // TagConfig.MakeMathChNo.
                                config.tagInfo.channelInfo.no = TagConfig.MakeMathChNo(config.tagInfo.index);
                                TagList.Add(config);
                            }
                        }
                    }

                    ret = true;
                }
                catch (Exception)
                {
                    // 不正な形式
                }
            }
            return ret;
        }

        // 演算設定ファイルを読み込む
        public bool LoadMathFile(String configFile)
        {
            // A missing file returns false without clearing TagList.
            bool ret = File.Exists(configFile);
            if (ret)
            {
                try
                {
                    String jsonSetting = File.ReadAllText(configFile, Encoding.Default);
                    ret = LoadMathSetting(jsonSetting);
                }
                catch (Exception)
                {
                    // 不正な形式
                    ret = false;
                }
            }
            return ret;
        }

        // 演算設定ファイルを保存する
        public String SaveToJsonString(Func<TagConfig, bool> filterFunc = null)
        {
            String ret = "";
            try
            {
                // Any failure while serializing returns an empty string.
                ret = SaveToJson(filterFunc).ToString();
            }
            catch (Exception)
            {
            }
            return ret;
        }

        public JToken SaveToJson(Func<TagConfig, bool> filterFunc = null)
        {
            JArray configObjects = new JArray();
            // A null filter keeps every entry; otherwise, only the entries for which it returns
            // true are kept.
            if (TagList != null)
            {
                foreach (var conf in TagList)
                {
                    if (filterFunc == null || filterFunc(conf))
                    {
                        JToken token = conf.MakeJsonObject();
                        configObjects.Add(token);
                    }
                }
            }
            JObject object0 = new JObject
            {
                {"MathSetting",new JObject() }
            };
            // Builds the same MathSetting and MathChannel path that LoadMathSetting reads back.
            object0["MathSetting"]["MathChannel"] = configObjects;
            return object0;
        }

        public bool SaveToFile(String filePath, Func<TagConfig, bool> filterFunc = null)
        {
            String jsonText = SaveToJsonString(filterFunc);
            bool ret = false;
            try
            {
                // Writes whatever SaveToJsonString returned, including an empty string; only a
                // failed write returns false.
                File.WriteAllText(filePath, jsonText, Encoding.UTF8);
                ret = true;
            }
            catch (Exception)
            {

            }
            return ret;
        }
    }
}
