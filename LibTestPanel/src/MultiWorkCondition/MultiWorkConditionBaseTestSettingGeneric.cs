/*
 * Holds the per-condition state of a multi-condition test as three parallel, index-aligned
 * collections: the condition configs, a common result per condition and a type-specific result per
 * condition. A null common result in a slot marks that condition as not run, and this drives the
 * finished count, the next-condition search and the validity check. StoreExtData packs all three
 * collections plus subclass data into TestSetting.ExtSetting, and RestoreExtData unpacks them in
 * the same order, so subclasses must keep StoreExtraData and RestoreExtraData symmetric. The
 * sealed overrides give the non-generic base class access without it knowing the concrete types.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    /// <summary>
    /// 多工况测试
    /// </summary>
    public abstract class MultiWorkConditionBaseTestSettingGeneric<ConditionConfigType, ConditionResultType> : MultiWorkConditionBaseTestSetting
        where ConditionConfigType : class, IConditionConfig
        where ConditionResultType : class, IConditionResult
    {
        /// <summary>
        /// 工况配置的集合
        /// </summary>
        public ObservableCollection<ConditionConfigType> ConditionConfigs = new ObservableCollection<ConditionConfigType>();
        /// <summary>
        /// 工况结果公共部分
        /// </summary>
        public ObservableCollection<WorkConditionCommonResult> ConditionCommonResults = new ObservableCollection<WorkConditionCommonResult>();
        /// <summary>
        /// 工况结果的集合
        /// </summary>
        public ObservableCollection<ConditionResultType> ConditionResults = new ObservableCollection<ConditionResultType>();

        /// <summary>
        /// Starts with a new empty TestSetting and empty collections; nothing is restored.
        /// </summary>
        public MultiWorkConditionBaseTestSettingGeneric()
        {
            this.Setting = new TestSetting();
        }

        public MultiWorkConditionBaseTestSettingGeneric(TestSetting testSetting)
             : base(testSetting)
        {
            this.Setting = testSetting;
            // Loads the collections from the setting's ext data; RestoreExtraData is an abstract
            // member called from here, so the subclass override runs before the derived
            // constructor body.
            RestoreExtData();
        }

        public MultiWorkConditionBaseTestSettingGeneric(Newtonsoft.Json.Linq.JToken initData, byte[] ext) 
            : base(initData, ext)
        {
            this.Setting = new TestSetting();
            try
            {
                // Any exception from the subclass factory is swallowed, and a null or empty list
                // keeps the empty ConditionConfigs, so the object is still usable with zero
                // conditions.
                var conditionConfigs = CreateInitConditionConfigs(initData);
                if (conditionConfigs != null && conditionConfigs.Any())
                {
                    ConditionConfigs = new ObservableCollection<ConditionConfigType>(conditionConfigs);
                }
            }
            catch
            {

            }
        }

        public override void ResetStatusInfo()
        {
            base.ResetStatusInfo();
            // Only results are cleared; ConditionConfigs survive a reset, so GetWorkConditionCount
            // is unchanged and GetNextUnexecuteConditionIndex returns 0 afterwards.
            ConditionCommonResults.Clear();
            ConditionResults.Clear();
        }

        public override void RestoreExtData()
        {
            if (Setting.ExtSetting != null)
            {
                MemoryStream inputData = new MemoryStream(Setting.ExtSetting);
                var reader = new BinaryReader(inputData);
                // The leading Int32 is the format version written by StoreExtData; any value other
                // than 0 skips all reads and leaves the current collections untouched.
                int version = reader.ReadInt32();

                if (version == 0)
                {
                    // Strings are read in the order they were written: configs, common results,
                    // specific results, then the subclass block.
                    ConditionConfigs = SerializerHelper.DeserializeParamList<ConditionConfigType>(reader.ReadString());
                    ConditionCommonResults = SerializerHelper.DeserializeParamList<WorkConditionCommonResult>(reader.ReadString());
                    ConditionResults = SerializerHelper.DeserializeParamList<ConditionResultType>(reader.ReadString());
                    RestoreExtraData(reader);
                }
                reader.Close();
                inputData.Close();
            }
        }

        public override void StoreExtData()
        {
            MemoryStream resultData = new MemoryStream();
            var writer = new BinaryWriter(resultData);
            // TypeNameHandling.All embeds .NET type names in the JSON so derived config and result
            // types can be rebuilt with their real types on restore.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All,
            };

            // Layout is Int32 version 0, then three length-prefixed JSON strings, then whatever
            // StoreExtraData appends.
            writer.Write(0);
            writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(ConditionConfigs, settings));
            writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(ConditionCommonResults, settings));
            writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(ConditionResults, settings));
            StoreExtraData(writer);
            // MemoryStream.ToArray still returns the written bytes after the stream is closed.
            resultData.Close();
            Setting.ExtSetting = resultData.ToArray();
        }

        protected abstract void RestoreExtraData(BinaryReader reader);
        protected abstract void StoreExtraData(BinaryWriter writer);

        /// <summary>
        /// Out-of-range or negative indexes yield null for the missing part; each collection is
        /// checked separately, so a common result can come back without a specific one when the two
        /// lists differ in length.
        /// </summary>
        public void GetConditionResult(int index, out WorkConditionCommonResult commonResult, out ConditionResultType conditionResult)
        {
            commonResult = null;
            conditionResult = default(ConditionResultType);
            if (index >= 0 && ConditionCommonResults != null && index < ConditionCommonResults.Count)
            {
                commonResult = ConditionCommonResults[index];
            }
            if (index >= 0 && ConditionResults != null && index < ConditionResults.Count)
            {
                conditionResult = ConditionResults[index];
            }
        }
        public sealed override void GetConditionResult(int index, out WorkConditionCommonResult commonResult, out IConditionResult conditionResult)
        {
            ConditionResultType conditionResultSpecial;
            GetConditionResult(index, out commonResult, out conditionResultSpecial);

            conditionResult = conditionResultSpecial;
        }

        /// <summary>
        /// Validity depends only on the common result; a null specific result in the same slot does
        /// not make the condition invalid.
        /// </summary>
        public sealed override bool IsConditionResultValid(int index)
        {
            bool ret = false;
            if (index >= 0 && ConditionCommonResults != null 
                && index < ConditionCommonResults.Count)
            {
                ret = ConditionCommonResults[index] != null;
            }
            return ret;
        }

        /// <summary>
        /// Slots are set to null rather than removed, so later indexes stay aligned with
        /// ConditionConfigs and the slot counts as unexecuted again.
        /// </summary>
        public sealed override void ResetConditionResult(int index)
        {
            if (index >= 0 && ConditionCommonResults != null 
                && index < ConditionCommonResults.Count)
            {
                ConditionCommonResults[index] = null;
            }
            if (index >= 0 && ConditionResults != null 
                && index < ConditionResults.Count)
            {
                ConditionResults[index] = null;
            }
        }

        public sealed override int GetWorkConditionCount()
        {
            if (ConditionConfigs == null)
            {
                return 0;
            }
            else
            {
                return ConditionConfigs.Count;
            }
        }

        public sealed override int GetFinishedWorkConditionCount()
        {
            int ret = 0;
            if (ConditionCommonResults != null)
            {
                ret = this.ConditionCommonResults.Count(r => r != null);
            }
            return ret;
        }
        /// <summary>
        /// Returns the first null slot, or Count when none is null: for example [r, null, r] gives
        /// 1 and [r, r] gives 2; -1 comes back only when ConditionCommonResults is null.
        /// </summary>
        public sealed override int GetNextUnexecuteConditionIndex()
        {
            int ret = -1;
            if (ConditionCommonResults != null)
            {
                for (int i = 0; i < ConditionCommonResults.Count; i++)
                {
                    if (ConditionCommonResults[i] == null)
                    {
                        ret = i;
                        break;
                    }
                }
                if (ret == -1)
                {
                    ret = ConditionCommonResults.Count;
                }
            }
            return ret;
        }
        /// <summary>
        /// An index at or beyond Count appends instead of placing the result at that index, so
        /// index 5 on a list of 2 lands at position 2; a result that is not a ConditionResultType
        /// is stored as null.
        /// </summary>
        public sealed override void AddOrUpdateConditionResult(int index, WorkConditionCommonResult commonResult, IConditionResult conditionResult)
        {
            if (index < this.ConditionCommonResults.Count)
            {
                ConditionCommonResults[index] = commonResult;
            }
            else
            {
                ConditionCommonResults.Add(commonResult);
            }
            if (index < this.ConditionResults.Count)
            {
                ConditionResults[index] = conditionResult as ConditionResultType;
            }
            else
            {
                ConditionResults.Add(conditionResult as ConditionResultType);
            }
        }

        public sealed override IConditionConfig GetConditionConfig(int index)
        {
            IConditionConfig ret = null;
            if (ConditionConfigs != null && index >= 0 && index < ConditionConfigs.Count)
            {
                ret = ConditionConfigs[index];
            }
            return ret;
        }
        /// <summary>
        /// Each list getter returns a new list, so changing it leaves the collections untouched; a
        /// null collection gives an empty list.
        /// </summary>
        public sealed override List<IConditionConfig> GetConditionConfigList()
        {
            List<IConditionConfig> ret = new List<IConditionConfig>();
            if (ConditionConfigs != null)
            {
                ret = ConditionConfigs.Select(c => c as IConditionConfig).ToList();
            }
            return ret;
        }
        public sealed override List<IConditionResult> GetConditionResultList()
        {
            List<IConditionResult> ret = new List<IConditionResult>();
            if (ConditionResults != null)
            {
                ret = ConditionResults.Select(c => c as IConditionResult).ToList();
            }
            return ret;
        }
        public sealed override List<WorkConditionCommonResult> GetWorkConditionCommonResults()
        {
            List<WorkConditionCommonResult> ret = new List<WorkConditionCommonResult>();
            if (ConditionCommonResults != null)
            {
                ret = ConditionCommonResults.ToList();
            }
            return ret;
        }

        protected abstract List<ConditionConfigType> CreateInitConditionConfigs(Newtonsoft.Json.Linq.JToken initData);
    }
}
