/*
 * Holds the dual-interval test settings and packs them into, and back out of, the binary
 * ExtSetting blob of the wrapped Setting. StoreExtData writes a version number, DualInterval,
 * HasFormula and the two item lists as type-tagged JSON strings, and RestoreExtData reads them
 * back in the same order. ResetStatusInfo clears per-item results so the list is ready for a new
 * run.
 */
using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace MelviRix.Test.Logic
{
    /// <summary>
    /// 双区间试验设定对象
    /// </summary>
    public class DualIntervalTestSetting : TrendStatisticTestSetting
    {
        /// <summary>
        /// 双区间时间
        /// </summary>
        public Double DualInterval { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DualIntervalTestSetting()
            : base()
        {
            // Only the parameterless constructor gives DualInterval this default; the other two
            // constructors do not set it here.
            DualInterval = 1.0f;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="setting">设定</param>
        public DualIntervalTestSetting(MelviRix.Test.Base.TestSetting setting)
            : base(setting)
        {
            // Do nothing
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="initData">初始化数据</param>
        /// <param name="ext">扩展数据</param>
        public DualIntervalTestSetting(Newtonsoft.Json.Linq.JToken initData, byte[] ext)
            : base(initData, ext)
        {
            // Do nothing
        }

        #region 重载function
        /// <summary>
        /// 保存至扩展
        /// </summary>
        public override void StoreExtData()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            JsonSerializerSettings jsetting = new JsonSerializerSettings();
            jsetting.TypeNameHandling = TypeNameHandling.All;
            //
            bw.Write((int)0);
            // Field order must match RestoreExtData exactly: Int32 version 0, then this double, a
            // bool and two length-prefixed strings; TypeNameHandling.All embeds $type entries that
            // the reader's type binder checks.
            bw.Write(this.DualInterval);
            bw.Write(this.HasFormula);
            bw.Write(JsonConvert.SerializeObject(this.dataSource, jsetting));
            bw.Write(JsonConvert.SerializeObject(this.paramSource, jsetting));
            //
            stream.Close();
            Setting.ExtSetting = stream.ToArray();
        }
        /// <summary>
        /// 从扩展恢复
        /// </summary>
        public override void RestoreExtData()
        {
            // A null blob leaves every field at its current value.
            if (Setting.ExtSetting != null)
            {
                MemoryStream stream = new MemoryStream(Setting.ExtSetting);
                BinaryReader br = new BinaryReader(stream);
                //
                int version = br.ReadInt32();

                // Any other version number skips the payload, so the fields keep whatever values
                // they had.
                if (version == 0)
                {
                    this.DualInterval = br.ReadDouble();
                    this.HasFormula = br.ReadBoolean();
                    this.dataSource = SerializerHelper.DeserializeParamList<TestMetricItem>(br.ReadString());
                    this.paramSource = SerializerHelper.DeserializeParamList<TestParamItem>(br.ReadString());
                }
                //
                br.Close();
                stream.Close();
            }
        }
        /// <summary>
        /// 重置状态
        /// </summary>
        public override void ResetStatusInfo()
        {
            base.ResetStatusInfo();

            // Runs after the base reset; each item's measured value and result are emptied and the
            // item is enabled again.
            foreach (var item in dataSource)
            {
                item.MeasureValue = string.Empty;
                item.IsEnabled = true;
                item.TestResult = "";
            }
        }
        #endregion
    }
}
