/*
 * Builds scan bytes for one tag from its tag information alone, storing no samples.
 * ConvertToDataBuffer clamps non-finite values to 0, packs status and alarm into one ushort,
 * rescales integer types by the decimal position and writes status then value into a buffer sized
 * by GetScanSize. Apart from the tag accessors (data type, decimal position, unit, alarm setting,
 * framing, scan size, status flag), the IChannel members throw NotSupportedException, so an
 * instance serves only to build buffers and read tag metadata.
 */
using System;
using System.Collections.Generic;
using System.Text;

using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
	/// <summary>
	/// データを保持しないチャネル
	/// 仕様チャネル情報のみから、スキャンデータを作成します
	/// </summary>
	internal class MetadataChannel<T> : IChannel where T : new()
	{
		/// <summary>
		/// The only source of this channel's type, size, decimal position, unit and alarm settings.
		/// </summary>
		private TagInfo tagInfo;
		/// <summary>
		/// ステータス/アラームの有無
		/// trueの場合、ステータス/アラーム情報が格納される
		/// falseの場合は、ステータス/アラーム情報は使用できない
		/// </summary>
		private bool statusExist;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MetadataChannel(TagInfo tagInfo, bool statusExist = true)
		{
			this.tagInfo = tagInfo;
			// statusExist decides both the 2-byte prefix counted in GetScanSize and whether
			// MakeScanData writes the status word.
			this.statusExist = statusExist;
		}

		/// <summary>
		/// ステータスデータの有無
		/// </summary>
		public bool DataStatusExist
		{
			get { return statusExist; }
		}

		#region 未実装
		/// <summary>
		/// アラーム確認
		/// </summary>
		public void AckAlarm()
		{
			// Alarm state, data, range and origin members throw, since no samples are stored.
			throw new NotSupportedException();
		}
		/// <summary>
		/// 遅延データを追加する
		/// </summary>
		public void AppendData(long dataNo, object dataList, List<ushort> statusList)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 遅延データを追加する
		/// </summary>
		public void AppendData(long dataNo, byte[] buffer, ref int pos)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 欠損データを追加する
		/// </summary>
		public void AppendLackData(long dataNo)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 上限数に近くなったら、圧縮を実施する
		/// 圧縮開始ポイントは、与えられたDataNo＞最上位
		/// </summary>
		public void CompressData()
		{
			throw new NotSupportedException();
		}
		public void CompressData(long startNo, long endNo)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 指定値からスキャンデータを作成（無効値は0）
		/// </summary>
		public byte[] ConvertToDataBuffer(double value, DataStatus status = DataStatus.Good, byte alarm = 0)
		{
			// Infinity and NaN become 0 before any conversion, so NaN with status Good yields a
			// zero value carrying the given status word.
			if (Double.IsInfinity(value) || Double.IsNaN(value))
				value = 0;

			ushort combineStatus = CombineStatus(status, alarm);
			return MakeScanData(value, combineStatus);
		}

		/// <summary>
		/// 指定データのアラーム情報を取得する
		/// </summary>
		public void GetAlarm(long no, out byte alarm)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// アラームホールド状態取得
		/// </summary>
		public bool GetAlarmHold()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// アラームタイプ設定取得
		/// </summary>
		public void GetAlarmSetting(int level, out AlarmSetting alarm)
		{
			alarm = new AlarmSetting();
			// level indexes the tag's alarm type and value arrays directly; a level outside them
			// throws from the array access.
			alarm.type = tagInfo.channelInfo.alarmTypes[level];
			alarm.value = tagInfo.channelInfo.alarmValues[level];
		}
		/// <summary>
		/// 平均を求める
		/// </summary>
		public double GetAverage( out int dataNum)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// の範囲内の平均を求める
		/// </summary>
		/// <param name="start">開始データ位置</param>
		/// <param name="end">終了データ位置</param>
		/// <param name="dataNum">平均に使用したデータ数</param>
		public double GetAverage(long start, long end, out int dataNum)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データを取得する
		/// </summary>
		public void GetData(out Double data, out DataStatus status, out byte alarm)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// 指定された位置のデータと状態を取得する
		/// </summary>
		public void GetData(long no, out Double data, out ushort status)
		{
			throw new NotSupportedException();
		}
		public void GetData(long no, out Double data, out DataStatus status, out byte alarm)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データリストを取得
		/// </summary>
		public object GetDataList()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データの数を取得する
		/// </summary>
		public int GetDataNum()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データの型を取得する
		/// </summary>
		public int GetDataType()
		{
			return tagInfo.dataType;
		}
		/// <summary>
		/// 小数点位置取得
		/// </summary>
		public int GetDeciPos()
		{
			return tagInfo.channelInfo.decimalPoint;
		}
		/// <summary>
		/// データ間隔を取得する
		/// </summary>
		public double GetInterval()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 最大値を取得する
		/// </summary>
		public double GetMax(out long dataNo)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 最小値を取得する
		/// </summary>
		public double GetMin(out long dataNo)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 指定された範囲の最小値/最大値を求める
		/// statusとalarmは、minかmaxの優先度の高い方
		/// </summary>
		public void GetMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
		{
			throw new NotSupportedException();
		}
		public long GetNextNo()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// 指定された範囲の最小値/最大値を求める - Normal Statusデータのみで判定する
		/// </summary>
		public void GetNormalMinMax(long start, long end, out double min, out double max, out DataStatus status, out byte alarm)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データ開始位置を取得する
		/// </summary>
		public long GetOriginNo()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データ開始時刻を取得する
		/// </summary>
		public DateTime GetOriginTime()
		{
			throw new NotSupportedException();
		}
		public byte[] GetScanData(long dataNo)
		{
			throw new NotSupportedException();
		}
		public int GetScanSize()
		{
			// The low 8 bits of dataType are taken as the value's byte width, plus 2 bytes when
			// status is present; MakeScanData allocates exactly this size.
			int size = tagInfo.dataType & 0xFF;
			if (DataStatusExist)
 				size += sizeof(ushort);
			
			return size;
		}
		public List<ushort> GetStatusList()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// 仕様チャネル情報を取得する
		/// </summary>
		public TagInfo GetTagInfo()
		{
			return tagInfo;
		}
		public bool IsFraming { get { return tagInfo.IsFraming(); } }
		/// <summary>
		/// 工業単位を取得する
		/// </summary>
		public string GetUnit()
		{
			string unit = tagInfo.channelInfo.unit;
			// A missing unit is returned as an empty string.
			return unit == null ? "" : unit;
		}

		/// <summary>
		/// データ数の上限を超えた分を削除し、originデータ位置を更新する
		/// </summary>
		public void LimitDataNum()
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// アラームホールド設定
		/// </summary>
		public void SetAlarmHold(bool hold)
		{
			throw new NotSupportedException();
		}
		public void SetInterval(double interval)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// dataの始まりを設定する
		/// </summary>
		public void SetOriginNo(long no)
		{
			throw new NotSupportedException();
		}
		/// <summary>
		/// データ開始時刻を設定する
		/// </summary>
		public void SetOriginTime(DateTime time)
		{
			throw new NotSupportedException();
		}
		public bool UpdateData(long dataNo, byte[] buffer, ref int pos)
		{
			throw new NotSupportedException();
		}
		#endregion

		/// <summary>
		/// Only WORD, UWORD, DWORD and UDWORD with a positive decimal position go through
		/// ChannelData&lt;T&gt;.RetransDeciPos; other types and deciPos 0 or less return the value
		/// unchanged. T matters only for this call.
		/// </summary>
		private double RetransDataByDeciPos(double data)
		{
			var deciPos = GetDeciPos();
			var dataType = DataTypeHelper.GetAllocDataType((DataType)tagInfo.dataType);
			double retData = data;

			if (dataType == DataType.WORD || dataType == DataType.UWORD || dataType == DataType.DWORD || dataType == DataType.UDWORD)
			{
				if (deciPos > 0)
					retData = ChannelData<T>.RetransDeciPos(data, deciPos);
			}
			return retData;
		}

		private byte[] MakeScanData(Double dvalue, ushort status)
		{
			dvalue = RetransDataByDeciPos(dvalue);
			// A data type none of the branches below handles leaves the value bytes zero.
			byte[] scanData = new byte[GetScanSize()];

			var dataType = DataTypeHelper.GetAllocDataType((DataType)tagInfo.dataType);

			var pos = 0;
			// The status word comes first, in BitConverter's machine byte order, and the value
			// starts right after it at offset 2; without status the value starts at offset 0.
			if (DataStatusExist)
			{
				var statusBuf = BitConverter.GetBytes(status);
				var statusLength = sizeof(ushort);
				Array.Copy(statusBuf, scanData, statusLength);
				pos += statusLength;
			}
			if (dataType == DataType.BYTE)
			{
				// Integer types are rounded with Math.Round before the narrowing cast, so 12.6 as
				// WORD writes 13; FLOAT is cast without rounding and DOUBLE is written as is.
				scanData[pos] = (Byte)Math.Round(dvalue);
			}
			else if (dataType == DataType.WORD)
			{
				var dvalueBuf = BitConverter.GetBytes((Int16)(Math.Round(dvalue)));
				Array.Copy(dvalueBuf, 0, scanData, pos, dvalueBuf.Length);
			}
			else if (dataType == DataType.UWORD)
			{
				var dvalueBuf = BitConverter.GetBytes((UInt16)(Math.Round(dvalue)));
				Array.Copy(dvalueBuf, 0, scanData, pos, dvalueBuf.Length);
			}
			else if (dataType == DataType.DWORD)
			{
				var dvalueBuf = BitConverter.GetBytes((Int32)(Math.Round(dvalue)));
				Array.Copy(dvalueBuf, 0, scanData, pos, dvalueBuf.Length);
			}
			else if (dataType == DataType.UDWORD)
			{
				var dvalueBuf = BitConverter.GetBytes((UInt32)(Math.Round(dvalue)));
				Array.Copy(dvalueBuf, 0, scanData, pos, dvalueBuf.Length);
			}
			else if (dataType == DataType.FLOAT)
			{
				var dvalueBuf = BitConverter.GetBytes((float)dvalue);
				Array.Copy(dvalueBuf, 0, scanData, pos, dvalueBuf.Length);
			}
			else if (dataType == DataType.DOUBLE)
			{
				var dvalueBuf = BitConverter.GetBytes(dvalue);
				Array.Copy(dvalueBuf, 0, scanData, pos, dvalueBuf.Length);
			}
			return scanData;
		}

		private ushort CombineStatus(DataStatus status, byte alarm)
		{
			// The status enum's byte goes into the high byte and the alarm into the low byte:
			// status byte 2 with alarm 5 gives 0x0205 = 517.
			var combineStatus = (ushort)(((byte)status << 8) + alarm);
			return combineStatus;
		}
	}
}
