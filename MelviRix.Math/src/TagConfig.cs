/*
 * Holds one math tag's settings: display and range data, expression, TLOG window, prediction
 * settings and per-level alarm settings, with the array index as alarm priority. ParseSetting
 * reads these from a JSON token and also writes each alarm's type and value into the TagInfo's
 * channel data. MakeJsonObject writes the same keys back, mapping alarm codes to letters in the
 * reverse direction. Clone copies an instance by serializing it to JSON and reading it back.
 * MakeMathChNo derives a math tag's channel number from its index.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Data.Core;
using MelviRix.Math.Properties;


namespace MelviRix.Math
{
    /// <summary> タグ情報 </summary>
    public class TagConfig
    {
        /// <summary> タグ情報のパラメータを表す小クラス </summary>
        public TagInfo tagInfo;
        /// <summary> 演算式 </summary>
        public string expression;
        /// <summary>
        /// 演算式の有効性を取得します。
        /// </summary>
        public bool expressionValid;
        /// <summary>
        /// 予測の設定
        /// </summary>
        public string predictConfig;
        /// <summary> 演算タグの実チャンネル番号に付加する値です。 </summary>
        public const int CHNOTYPE_CharPrefix = 0x40000000;
        /// <summary>
        /// 警報レベル設定を取得します。(優先度 = 配列インデックス)
        /// </summary>
        public short[] alarmTypes = new short[AlarmLevelCount];
        /// <summary>
        /// 警報値を取得します。(優先度 = 配列インデックス)
        /// </summary>
        public double[] alarmValues = new double[AlarmLevelCount];
        /// <summary>
        /// 警報値のヒステリシスを取得します。(優先度 = 配列インデックス)
        /// </summary>
        public double[] alarmHysteresis = new double[AlarmLevelCount];
        /// <summary>
        /// 警報値の遅延を取得します。
        /// </summary>
        public int[] alarmDelays = new int[AlarmLevelCount];
        /// <summary>
        /// TLOG の集計期間[s]
        /// </summary>
        public int tlogTime = 3600;
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public TagConfig()
        {
            tagInfo = new TagInfo();
            expression = "";
            expressionValid = false;
            // The arrays were sized from AlarmLevelCount when the instance was built. Every level
            // starts with type 0, value 0, hysteresis 0 and an alarm delay of 10.
            for (int i = 0; i < AlarmLevelCount; i++)
            {
                alarmTypes[i] = 0;
                alarmValues[i] = 0;
                alarmHysteresis[i] = 0;
                alarmDelays[i] = 10;
            }
            tlogTime = 3600;
            predictConfig = null;
        }

        /// <summary>
        /// 演算子タグの実チャンネル番号を生成します。
        /// </summary>
        /// <param name="mathTagIndex">演算タグインデックス</param>
        /// <returns>演算子タグの実チャンネル番号</returns>
        public static int MakeMathChNo(int mathTagIndex)
        {
            // Example: math tag index 0 gives 0x40000001, and index 5 gives 0x40000006.
            return CHNOTYPE_CharPrefix + mathTagIndex + 1;
        }
        /// <summary>
        /// オブジェクトクローン
        /// </summary>
        /// <returns>クローンしたオブジェクトのコピー</returns>
        public TagConfig Clone()
        {
            // Copies through a JSON round trip, so the copy is a new TagConfig with its own
            // arrays.
            var str = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<TagConfig>(str);
        }
        /// <summary>
        /// JSONToken 型の入力値を解析し、メンバへ格納します。
        /// </summary>
        /// <param name="jsonChannel">解析対象</param>
        /// <returns>true:成功, false:失敗</returns>
        public bool ParseSetting(JToken jsonChannel)
        {
            // Any exception, such as a missing required key or a value of the wrong type, is
            // swallowed and yields false. Fields assigned before the failure keep their new
            // values.
            var result = false;
            try
            {
                // Parsed tags always get index 0 in their TagInfo.
                var tagIndex = 0;
                // TagNo, TagComment, DeciPos, Min, Max, Unit, Expression and TLOGTime are
                // required. PredictConfig and AlarmSetting may be missing.
                string tagNo = jsonChannel["TagNo"].ToObject<string>();    //< 平文
                string tagComment = jsonChannel["TagComment"].ToObject<string>();    //< 平文
                int deciPos = jsonChannel["DeciPos"].ToObject<int>();    //< 小数点以下の桁数
                double min = jsonChannel["Min"].ToObject<double>();
                double max = jsonChannel["Max"].ToObject<double>();
                string unit = jsonChannel["Unit"].ToObject<string>();    //< 単位(平文)
                // Replaces tagInfo with a new one whose channel alarm arrays are zeroed, so alarms
                // from an earlier parse do not stay in the channel data.
                tagInfo = MakeTagInfo(tagIndex, tagNo, tagComment, unit, deciPos, min, max);
                expression = jsonChannel["Expression"].ToObject<string>();
                // Expressions longer than 127 characters are cut to their first 127.
                if(127 < expression.Length) {
                    expression = expression.Substring(0, 127);
                }
                tlogTime = jsonChannel["TLOGTime"].ToObject<int>();
                predictConfig = null;
                // A missing PredictConfig leaves the setting null.
                var token = jsonChannel["PredictConfig"];
                if (token != null)
                {
                    predictConfig = token.ToObject<string>();
                }

                if (jsonChannel["AlarmSetting"] != null)
                {
                    var alarms = jsonChannel["AlarmSetting"].ToObject<JArray>();
                    // Entries fill the levels from 0 in array order. Levels without an entry keep
                    // their current values. An entry beyond the arrays' length throws, so the
                    // parse returns false.
                    int idx = 0;
                    foreach (var alarm in alarms)
                    {
                        string alarmType = alarm["Type"].ToObject<string>();
                        // Letters are case-sensitive: H gives 1, L 2, T 7, t 8, R 5 and r 6. Any
                        // other text, including OFF, gives 0.
                        if (alarmType == "H")
                        {
                            alarmTypes[idx] = 1;
                        }
                        else if (alarmType == "L")
                        {
                            alarmTypes[idx] = 2;
                        }
                        else if (alarmType == "T")
                        {
                            alarmTypes[idx] = 7;
                        }
                        else if (alarmType == "t")
                        {
                            alarmTypes[idx] = 8;
                        }
                        else if (alarmType == "R")
                        {
                            alarmTypes[idx] = 5;
                        }
                        else if (alarmType == "r")
                        {
                            alarmTypes[idx] = 6;
                        }
                        else
                        {
                            alarmTypes[idx] = 0;
                        }
                        // Value, Hysteresis and AlarmDelay are required in every entry.
                        alarmValues[idx] = alarm["Value"].ToObject<double>();
                        alarmHysteresis[idx] = alarm["Hysteresis"].ToObject<double>();
                        alarmDelays[idx] = alarm["AlarmDelay"].ToObject<int>();

                        // Only type and value are copied into the channel data; hysteresis and
                        // delay stay in this object.
                        if (idx < this.alarmTypes.Length)
                        {
                            this.tagInfo.channelInfo.alarmTypes[idx] = this.alarmTypes[idx];
                            this.tagInfo.channelInfo.alarmValues[idx] = this.alarmValues[idx];
                        }
                        idx = idx + 1;
                    }
                }
                result = true;
            }
            catch (Exception)
            {
            }

            return result;
        }
        /// <summary>
        /// JSON オブジェクトを生成します。
        /// </summary>
        /// <returns>JSON オブジェクト</returns>
        public JToken MakeJsonObject()
        {
            // Writes the keys that ParseSetting reads, so a written setting can be parsed back.
            JToken item = new JObject();
            item["TagNo"] = tagInfo.tagNo;
            item["TagComment"] = tagInfo.tagComment;
            item["DeciPos"] = tagInfo.channelInfo.decimalPoint;
            item["Unit"] = tagInfo.channelInfo.unit;
            item["Min"] = tagInfo.channelInfo.min;
            item["Max"] = tagInfo.channelInfo.max;
            // InitValue is always written as 0, and ParseSetting does not read it.
            item["InitValue"] = 0;
            item["Expression"] = expression;
            item["TLOGTime"] = tlogTime;
            item["PredictConfig"] = predictConfig;
            JArray alarmArray = new JArray();
            // Every level is written, including unused ones, so the array has one entry per
            // element of alarmTypes.
            for (int i = 0; i < this.alarmTypes.Length; i++)
            {
                string alarmType = "OFF";
                // A code with no letter is written as OFF, which ParseSetting reads back as 0, so
                // such a code becomes 0 after a round trip.
                if (this.alarmTypes[i] == 1)
                {
                    alarmType = "H";
                }
                else if (this.alarmTypes[i] == 2)
                {
                    alarmType = "L";
                }
                else if (this.alarmTypes[i] == 7)
                {
                    alarmType = "T";
                }
                else if (this.alarmTypes[i] == 8)
                {
                    alarmType = "t";
                }
                else if (this.alarmTypes[i] == 5)
                {
                    alarmType = "R";
                }
                else if (this.alarmTypes[i] == 6)
                {
                    alarmType = "r";
                }
                else
                {
                    alarmType = "OFF";
                }
                var alarm = new JObject();
                alarm["Type"] = alarmType;
                alarm["Value"] = this.alarmValues[i];
                alarm["Hysteresis"] = this.alarmHysteresis[i];
                alarm["AlarmDelay"] = this.alarmDelays[i];
                alarmArray.Add(alarm);
            }
            item["AlarmSetting"] = alarmArray;

            return item;
        }
        /// <summary>
        /// データベース登録用の TagInfo インスタンスを生成して返却します。
        /// </summary>
        /// <param name="tagIndex">タグインデックス</param>
        /// <param name="tagNo">タグNo 平文</param>
        /// <param name="tagComment">タグ名称 平文</param>
        /// <param name="unit">単位</param>
        /// <param name="deciPos">小数点以下第何位</param>
        /// <param name="min">最小値</param>
        /// <param name="max">最大値</param>
        /// <returns>データベース登録用の TagInfo インスタンス</returns>
        private static TagInfo MakeTagInfo(int tagIndex, string tagNo, string tagComment, string unit = "", int deciPos = 3, double min = -30000, double max = 30000)
        {
            // Channel number and device channel number both take the tag index, and the decimal
            // places go to both the TagInfo and its channel info. The short casts keep only the
            // low 16 bits of larger values.
            var info = new TagInfo()
            {
                index = (short)tagIndex,
                devIndex = 0,
                devChNo = tagIndex,
                dataType = 1028,
                decimalPoint = (short)deciPos,
                tagNo = tagNo,
                tagComment = tagComment,
                channelInfo = new ChannelInfo()
                {
                    no = tagIndex,
                    type = 260,
                    decimalPoint = deciPos,
                    min = min,
                    max = max,
                    origMin = 0,
                    origMax = 0,
                    rangeMin = 0,
                    rangeMax = 0,
                    tagNo = tagNo,
                    tagComment = tagComment,
                    unit = unit,
                    alarmTypes = new short[TagConfig.AlarmLevelCount],
                    alarmValues = new double[TagConfig.AlarmLevelCount],
                }
            };
            // The channel alarm arrays are sized from AlarmLevelCount and start at 0. ParseSetting
            // fills them afterwards.
            for (int i = 0; i < TagConfig.AlarmLevelCount; i++)
            {
                info.channelInfo.alarmTypes[i] = 0;
                info.channelInfo.alarmValues[i] = 0;
            }

            return info;
        }
        /// <summary> 警報レベル数を表す値を返却します。(優先度 = 配列インデックス) </summary>
        public static int AlarmLevelCount = 4;
    }
}
