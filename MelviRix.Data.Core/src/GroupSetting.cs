/*
 * Keeps one display group: its on flag, name, two cursors, first shown data number, zone,
 * line-width and per-line modes, and a fixed array of WaveSetting entries. StoreData writes these
 * into a versioned byte array with each wave as a length-prefixed block, and RestoreData reads
 * version 0 or 1 back into the existing objects. Setup resets a group to numbered defaults and
 * fills every wave, drawing colours from a shared 16-entry palette.
 */
using System;
using System.Linq;
using System.IO;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// 表示グループ
    /// </summary>
    public class GroupSetting
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="waveNumPerGroup">１グループあたりの波形数</param>
        public GroupSetting(int waveNumPerGroup = 50)
        {
            // These are the same defaults as the field initialisers below and as Setup, so a new
            // group is unused, unnamed and has both cursors at -1.
            use = false;
            groupName = "";
            cursorA = -1;
            cursorB = -1;
            viewStartDataNo = 0;
            showCursorValue = true;
            zoneMode = 1;               // ゾーン表示モード
            lineWidth = 1;              // 線幅
            dataPerLine = 1;            // 単線1/2データ表示モード
            limitMode = false;

            // The wave count is fixed here; RestoreData reads exactly this many wave blocks, so a
            // group must be built with the count it was stored with.
            waves = new WaveSetting[waveNumPerGroup];
            for (int i = 0; i < waveNumPerGroup; i++)
            {
                waves[i] = new WaveSetting();
            }
        }
        /// <summary>
        /// 表示のデータ状態をbyte配列に格納する
        /// </summary>
        /// <returns></returns>
        public byte[] StoreData()
        {
            // バージョン大きいほうの処理に合わせる
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.IO.BinaryWriter w = new System.IO.BinaryWriter(stream);

            // Version 1 is written as a four-byte Int32; RestoreData also accepts version 0.
            w.Write(1);

            w.Write(use);
            w.Write(groupName);

            w.Write(cursorA);
            w.Write(cursorB);

            w.Write(viewStartDataNo);
            w.Write(showCursorValue);
            // zoneMode and lineWidth are stored as single bytes, so values above 255 keep only
            // their low byte: 300 is restored as 44.
            w.Write((byte)zoneMode);

            w.Write((byte)lineWidth);
            // dataPerLine goes out as a four-byte Int32; this width is what sets version 1 apart
            // from version 0, which used Int16.
            w.Write(dataPerLine);

            w.Write(limitMode);

            for (int i = 0; i < waves.Length; i++)
            {
                byte[] dt = waves[i].StoreData();

                // The length prefix lets the reader take exactly that many bytes per wave,
                // whatever the wave's own format.
                w.Write(dt.Length);
                w.Write(dt);
            }

            w.Close();
            stream.Close();

            return stream.ToArray();
        }

        /// <summary>
        /// バイト配列データから
        /// 表示の状態を復元するメソッド
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool RestoreData(byte[] data)
        {
            // This stays false for a version other than 0 or 1, in which case no field is changed.
            bool bRet = false;

            //バージョン番号の確認
            System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
            System.IO.BinaryReader r = new System.IO.BinaryReader(stream);

            int version = r.ReadInt32();
            if (version == 0)
            {
                bRet = true;
                use = r.ReadBoolean();
                groupName = r.ReadString();
                cursorA = r.ReadInt64();
                cursorB = r.ReadInt64();
                viewStartDataNo = r.ReadInt64();
                showCursorValue = r.ReadBoolean();
                zoneMode = r.ReadByte();
                lineWidth = (int)r.ReadByte();
                // Version 0 stored dataPerLine in two bytes; this is the only difference from the
                // version 1 branch.
                dataPerLine = (int)r.ReadInt16();

                limitMode = r.ReadBoolean();

                // One block is read per element of the existing waves array; a stream holding
                // fewer blocks throws EndOfStreamException at the missing length prefix.
                for (int i = 0; i < waves.Length; i++)
                {
                    int size = r.ReadInt32();
                    byte[] dt = r.ReadBytes(size);
                    waves[i].RestoreData(dt);
                }
            }
            else if (version == 1)
            {
                bRet = true;
                use = r.ReadBoolean();
                groupName = r.ReadString();
                cursorA = r.ReadInt64();
                cursorB = r.ReadInt64();
                viewStartDataNo = r.ReadInt64();
                showCursorValue = r.ReadBoolean();
                zoneMode = r.ReadByte();
                lineWidth = (int)r.ReadByte();
                dataPerLine = r.ReadInt32();

                limitMode = r.ReadBoolean();

                for (int i = 0; i < waves.Length; i++)
                {
                    int size = r.ReadInt32();
                    byte[] dt = r.ReadBytes(size);
                    waves[i].RestoreData(dt);
                }
            }

            r.Close();
            stream.Close();

            return bRet;
        }

        public void Setup(int groupNo, bool use)   //[in]グループNo。使用するか
        {
            // Only group numbers 0 to 49 are accepted; any other number returns with nothing
            // changed.
            if (groupNo < 0 || groupNo >= 50) return;

            //Wave資料
            this.use = use;

            // Names are one-based and two digits: groupNo 4 gives "Group 05".
            groupName = string.Format("Group {0:00}", groupNo + 1);
            cursorA = -1;
            cursorB = -1;
            viewStartDataNo = 0;
            showCursorValue = true;
            zoneMode = 1;               // ゾーン表示モード
            lineWidth = 1;              // 線幅
            dataPerLine = 1;            // 単線1/2データ表示モード
            limitMode = false;

            for (int waveNo = 0; waveNo < waves.Length; waveNo++)
            {
                WaveSetting w = waves[waveNo];
                w.index = (short)waveNo;
                // A used group maps each wave to the logical channel of the same number; an unused
                // one sets -1.
                w.logicalChNo = use ? waveNo : -1;
                w.use = use;
                w.scaleMin = -2;
                w.scaleMax = 2;
                w.zoneMin = 0;
                w.zoneMax = 100;
                w.format = DigitFormat.Float;
                w.meterType = MeterType.Bar;
                // Colours repeat every 16 waves: wave 17 gets palette entry 1.
                w.color = GetColor(waveNo);
                w.yAxis.no = (short)waveNo;
                w.yAxis.type = AxisType.Linear;
                w.yAxis.titleMode = TitleMode.Tag;
                w.yAxis.title = "";
                // Each wave's tripUse, tripValue and tripColor must hold at least four entries.
                for (int tripNo = 0; tripNo < 4; tripNo++)
                {
                    w.yAxis.tripUse[tripNo] = false;
                    w.yAxis.tripValue[tripNo] = 0;
                    w.yAxis.tripColor[tripNo] = GetColor(tripNo);
                }
                w.yAxis.frontChNo = -1;
                w.yAxis.gridUse = false;
                w.yAxis.gridValue = 1;
                w.monitorGroupNo = 1;
                w.tagID = string.Empty;
            }
        }

        static private ColorValue[] colorValues = new ColorValue[]{
                    new ColorValue(255,255,0,0),
                    new ColorValue(255,0,128,0),
                    new ColorValue(255,0,0,255),
                    new ColorValue(255,138,43,226),
                    new ColorValue(255,165,42,42),
                    new ColorValue(255,255,165,0),
                    new ColorValue(255,154,205,50),
                    new ColorValue(255,173,216,230),
                    new ColorValue(255,238,130,238),
                    new ColorValue(255,128,128,128),
                    new ColorValue(255,0,255,0),
                    new ColorValue(255,0,255,255),
                    new ColorValue(255,0,0,139),
                    new ColorValue(255,255,255,0),
                    new ColorValue(255,192,192,192),
                    new ColorValue(255,128,0,128),
                };
        /// <summary>
        /// The index wraps into the 16 entries, so 20 gives entry 4. A negative index leaves a
        /// negative remainder and throws IndexOutOfRangeException.
        /// </summary>
        static public ColorValue GetColor(int index)
        {
            return colorValues[index % colorValues.Length];
        }

        public int GetValidWaveNum()
        {
            // Wave項目がValidな数を返す
            return waves.Where(w => w.IsValid()).Count();
        }

        /// <summary>
        /// This counts waves that are both valid and in use, a subset of GetValidWaveNum.
        /// </summary>
        public int GetValidUsedWaveNum()
        {
            // 有効かつ使用しているWaveを対象にカウントを取る
            return waves.Where(w => w.IsValid() && w.use).Count();
        }

        public bool use;
        public string groupName;
        public long viewStartDataNo;
        public bool limitMode;
        public WaveSetting[] waves;

        public long cursorA = -1;
        public long cursorB = -1;
        public bool showCursorValue = true;
        public int zoneMode = 1;                // ゾーン表示モード
        public int lineWidth = 1;               // 線幅
        public int dataPerLine = 1;             // 単線1/2データ表示モード
    }
}
