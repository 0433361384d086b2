/*
 * Keeps multi-channel sampled data in memory as a list of IChannel objects, one per tag, and
 * exposes it by data number (a running sample index) and by time. Channel 0 is the reference for
 * origin number, origin time, interval and count, so NextNo is OriginNo plus DataNum. Writes go
 * through AppendData, AppendLackData or UpdataData, which walk the channels in order with one
 * shared buffer position; most write paths then compress and trim each channel. A scan is the
 * per-channel scans concatenated in channel order. Barricades held through the barricade methods
 * cap how much can be appended, and the obsolete mark members keep a separate list.
 */
using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MelviRix.Data.Provider
{
	/// <summary>
	/// インメモリでデータを保存するデータプロバイダ
	/// </summary>
	[DataContract]
	[KnownType(typeof(ChannelData<byte>))]
	[KnownType(typeof(ChannelData<bool>))]
	[KnownType(typeof(ChannelData<short>))]
	[KnownType(typeof(ChannelData<ushort>))]
	[KnownType(typeof(ChannelData<int>))]
	[KnownType(typeof(ChannelData<uint>))]
	[KnownType(typeof(ChannelData<float>))]
	[KnownType(typeof(ChannelData<double>))]
	public class MemDataProvider : IDataProvider
	{
		/// <summary>
		/// 現在保持しているMarkの総数
		/// </summary>
		[Obsolete("MarkNum is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
		public int MarkNum
		{
			// Reports 0 when the mark list was never created, as happens after the parameterless
			// constructor.
			get
			{
				int num = 0;
				if (marks != null)
				{
					num = marks.Count;
				}
				return num;
			}
		}

		/// <summary>
		/// マークを追加する
		/// </summary>
		[Obsolete("AppendMark is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
		public void AppendMark(DataMark mark)
		{
			// Does nothing when the list is null; otherwise the first entry with the same MarkNo
			// is replaced in place, keeping the list length, and any other mark is appended at the
			// end.
			if (marks != null)
			{
				var sameMark = marks.Where(m => m.MarkNo == mark.MarkNo).FirstOrDefault();
				if (sameMark.MarkNo == mark.MarkNo)
				{
					// 同じMarkNoで触った場合は更新する
					var index = marks.IndexOf(sameMark);
					// The bounds test covers IndexOf returning -1 for no entry, in which case the
					// mark is appended instead.
					if (index >= 0 && index < marks.Count)
					{
						marks[index] = mark;
					}
					else
					{
						marks.Add(mark);
					}
				}
				else
				{
					marks.Add(mark);
				}
			}
		}

		/// <summary>
		/// 指定した位置にあるマークを返す
		/// </summary>
		[Obsolete("GetMark is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
		public bool GetMark(int markNo, out DataMark mark)
		{
			bool ret = false;
			// markNo here is a list position from 0 to MarkNum-1, not the MarkNo field AppendMark
			// matches on; with three marks, markNo 3 fails.
			if (marks != null && markNo >= 0 && markNo < this.MarkNum)
			{
				mark = marks[markNo];
				ret = true;
			}
			else
			{
				// On failure the out value is a fresh mark with dataNo -1, so callers still
				// receive a value to inspect.
				mark = new DataMark() { dataNo = -1 };
			}
			return ret;
		}

		/// <summary>
		/// 指定されたマスクに一致する部分のマークを一括削除する
		/// </summary>
		[Obsolete("DeleteMarks is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
		public void DeleteMarks(long groupMask, long startDataNo, long endDataNo)
		{
			// Matches are collected first and removed in a second pass, because removing from
			// marks while foreach enumerates it would throw.
			List<DataMark> deleteMarkList = new List<DataMark>();
			foreach (var mark in marks)
			{
				// groupMask must match exactly and the range is inclusive at both ends: with start
				// 10 and end 20, marks at dataNo 10 and 20 are both deleted.
				if (mark.groupMask == groupMask && mark.dataNo >= startDataNo && mark.dataNo <= endDataNo)
				{
					deleteMarkList.Add(mark);
				}
			}
			foreach (var mark in deleteMarkList)
			{
				marks.Remove(mark);
			}
		}

		/// <summary>
		/// データの平均を算出する 全データから
		/// </summary>
		public void GetAverage(int channelIndex, out int dataNum, out double average)
		{
			// Averaging is delegated to the channel; dataNum reports how many samples the channel
			// used.
			var chData = GetChannel(channelIndex);
			average = chData.GetAverage(out dataNum);
		}

		/// <summary>
		/// データの平均を算出する 範囲を指定
		/// </summary>
		public void GetAverage(int channelIndex, long startNo, long endNo, out int dataNum, out double average)
		{
			var chData = GetChannel(channelIndex);
			average = chData.GetAverage(startNo, endNo, out dataNum);
		}

		/// <summary>
		/// Passed to every created channel to decide whether each sample carries status/alarm
		/// bytes, and kept so GetData can build a copy with the same layout.
		/// </summary>
		[DataMember]
		protected bool dataStatusExist = true;

		/// <summary>
		/// マーク
		/// </summary>
		[DataMember]
		protected List<DataMark> marks;

		/// <summary>
		/// 現在保持しているMarkの一覧
		/// </summary>
		[Obsolete("Marks is obsolete(2024.5.8). Store mark in DisplaySetting instead.", false)]
		public List<DataMark> Marks
		{
			get { return marks; }
		}

		/// <summary>
		/// Creates only the barricade; tags, channels and marks stay null.
		/// </summary>
		public MemDataProvider()
		{
			barricade = new Barricade();
		}

		/// <summary>
		/// Origin number -1 and DateTime.MinValue leave the channels unplaced in time; the first
		/// AppendData(IDataProvider) then sees OriginNo &lt; 0 and adopts the source provider's
		/// origin and interval.
		/// </summary>
		public MemDataProvider(List<TagInfo> tags, int maxDataNum = 10000) : this(tags, -1, DateTime.MinValue, 0, maxDataNum)
		{
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="tags">仕様チャネルリスト</param>
		/// <param name="originNo">データ開始位置</param>
		/// <param name="originTime">最初のデータの時刻</param>
		/// <param name="interval">データ間隔 - sec</param>
		/// <param name="maxDataNum">保存可能な最大データ数</param>
		public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum = 10000, bool dataStatusExist = true, bool fastMode = false)
		{
			// maxDataNum is rounded up before the channels are built, so each channel receives the
			// adjusted capacity, and that adjusted value is what gets stored below.
			CheckMaxDataNum(ref maxDataNum, fastMode);

			// Channels are built through the virtual CreateChannels before the fields below are
			// assigned, so an override runs while tags, maxDataNum and fastMode are still unset on
			// this instance and must work from its arguments.
			CreateChannels(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode);

			this.marks = new List<DataMark>();

			this.tags = tags;
			this.maxDataNum = maxDataNum;
			this.dataStatusExist = dataStatusExist;
			this.fastMode = fastMode;

			barricade = new Barricade();
		}

		/// <summary>
		/// 既存のデータを上書きして、子クラスから外部でデータを構築する処理
		/// 外部チャンネルへの切り替えなどに使用想定
		/// </summary>
		/// <param name="chIndex">チャンネルインデックス</param>
		/// <param name="ch">外部チャンネルデータ</param>
		public virtual void SetChannel(int chIndex, IChannel ch)
		{
			// The replacement's scan size is what GetScanSize and GetScanData use afterwards, so
			// swapping a channel changes the scan layout.
			channels[chIndex] = ch;
		}

		#region プロパティ
		/// <summary>
		/// dataのサンプリング間隔を取得する
		/// </summary>
		public double Interval
		{
			get
			{
				// Interval, OriginTime and OriginNo read channel 0 only; with no channels they
				// fall back to 0, DateTime.MinValue and -1.
				double iv = 0.0;
				if (channels.Count > 0)
					iv = channels[0].GetInterval();
				return iv;
			}
		}

		/// <summary>
		/// 仕様チャネルの数
		/// </summary>
		public int TagNum
		{
			get { return channels.Count; }
		}
		/// <summary>
		/// 仕様チャネルのタグリスト
		/// </summary>
		public List<TagInfo> Tags
		{
			get { return tags; }
		}

		/// <summary>
		/// dataの数を取得する
		/// </summary>
		public int DataNum
		{
			get
			{
				int dataNum = 0;
				// DataNum also comes from channel 0, so outside fast mode all channels are taken
				// to hold the same count.
				if (channels != null && channels.Count > 0 && channels[0] != null)
				{
					dataNum = channels[0].GetDataNum();
				}
				return dataNum;
			}
		}

		/// <summary>
		/// データが最初に収集した時刻
		/// </summary>
		public DateTime OriginTime
		{
			get
			{
				DateTime ot = DateTime.MinValue;
				if (channels.Count > 0)
					ot = channels[0].GetOriginTime();
				return ot;
			}
		}

		/// <summary>
		/// dataの開始位置を取得する
		/// </summary>
		public long OriginNo
		{
			get
			{
				long ono = -1;
				if (channels.Count > 0)
					ono = channels[0].GetOriginNo();
				return ono;
			}
		}
		/// <summary>
		/// 次に作成するDataの番号を取得する(所有する最終DataNo+1)
		/// </summary>
		public long NextNo
		{
			// With no channels this is -1 + 0 = -1; with origin 100 and 50 samples it is 150, the
			// number the next appended scan gets.
			get { return OriginNo + DataNum; }
		}
		#endregion

		#region DataNoと時刻変換
		/// <summary>
		/// データの開始位置と末尾位置(NextNo-1)を取得
		/// 
		/// サンプリング情報が現存のProviderの場合は、全チャネルが保持するデータ範囲内に制限する
		/// </summary>
		public void GetDataRange(out long start, out long end)
		{
			// A negative OriginNo means no channels or channels not yet placed, reported as the
			// range -1..-1.
			if (OriginNo >= 0)
			{
				// Outside fast mode channels move in lockstep, so channel 0's range stands for all
				// of them.
				if (!fastMode)
				{
					start = OriginNo;
					end = NextNo - 1;
				}
				else
				{
					// チャネルごとに持っている範囲が異なる可能性があるため、
					// 最も外縁のチャネルに合わせて範囲制限する
					start = channels[0].GetOriginNo();
					end = channels[0].GetNextNo() - 1;
					// The result is the intersection of all channel ranges: channel 0 holding
					// 100..199 and channel 1 holding 120..179 give 120..179.
					for (int i = 1; i < channels.Count; i++)
					{
						start = Math.Max(start, channels[i].GetOriginNo());
						end = Math.Min(end, channels[i].GetNextNo() - 1);
					}
				}
			}
			else
			{
				start = -1;
				end = -1;
			}
		}


		/// <summary>
		/// データIndexから時刻を取得する
		/// </summary>
		public bool GetTime(long dataNo, out DateTime time)
		{
			bool ret = false;
			long start, end;
			// 実データ範囲からチェック
			GetDataRange(out start, out end);
			// time stays DateTime.MinValue and false is returned when dataNo lies outside
			// GetDataRange.
			time = DateTime.MinValue;
			// The sample offset from OriginNo is narrowed to int and handed to AddInterval; with
			// OriginNo 100 and dataNo 105, 5 intervals are added to OriginTime.
			if (dataNo >= start && dataNo <= end)
			{
				// プロバイダの原点と間隔から時刻を算出
				time = DataProviderHelper.AddInterval(OriginTime, Interval, (int)(dataNo - OriginNo));
				ret = true;
			}
			return ret;
		}
		/// <summary>
		/// 時刻から、近いDataNoを取得する
		/// データがないときは、-1が返る
		/// </summary>
		public long GetDataNo(DateTime time)
		{
			long dataNo = -1;
			// Without samples or with a zero interval there is no time axis, so -1 is returned.
			if (DataNum > 0 && Interval > 0)
			{
				// プロバイダの原点と間隔から時刻を算出
				dataNo = OriginNo + (long)Math.Round((time - OriginTime).TotalSeconds / Interval);

				long start, end;
				// 実データ範囲からチェック
				GetDataRange(out start, out end);
				// Math.Round picks the nearest sample: with interval 0.5 s, a time 1.3 s after
				// OriginTime gives 2.6, rounded to 3, i.e. OriginNo + 3, which is then checked
				// against the actual range.
				if (dataNo < start || dataNo > end)
				{
					// dataNを範囲外の場合、-1に戻す
					dataNo = -1;
				}
			}
			return dataNo;
		}
		#endregion

		/// <summary>
		/// 指定インデックスのチャネルを返す
		/// 範囲外の場合はnull
		/// </summary>
		public IChannel GetChannel(int index)
		{
			IChannel ch = null;
			// Only the upper bound is checked; indexes at or beyond the channel count give null.
			if (index < TagNum)
			{
				ch = channels[index];
			}
			return ch;
		}

		/// <summary>
		/// スキャンバイトサイズを取得
		/// </summary>
		public int GetScanSize()
		{
			// Scan size is the sum of per-channel sizes, matching how GetScanData concatenates
			// them.
			int size = 0;
			foreach (var ch in channels)
			{
				size += ch.GetScanSize();
			}
			return size;
		}

		/// <summary>
		/// dataNoのデータを返す
		/// </summary>
		public virtual byte[] GetScanData(long dataNo)
		{
			// Each channel's bytes are copied at the running offset pos in channel order, the same
			// layout AppendData(long, byte[]) and UpdataData consume through their shared
			// position.
			byte[] scanData = new byte[this.GetScanSize()];
			int pos = 0;
			foreach (var ch in channels)
			{
				var chData = ch.GetScanData(dataNo);
				Array.Copy(chData, 0, scanData, pos, chData.Length);
				pos += chData.Length;
			}
			return scanData;
		}

		/// <summary>
		/// 現在の容量から、追加可能なデータの個数
		/// </summary>
		protected int GetAvailableCapacity()
		{
			// int.MaxValue stands for unlimited when no barricade is held (GetBarricadeDataNo
			// below 0); otherwise room is computed from maxDataNum, the current count and the
			// barricade's offset from OriginNo.
			int space = int.MaxValue;
			long backNo = barricade.GetBarricadeDataNo();
			if (backNo >= 0)
			{
				// バリケードがある場合はそこまでの空き容量を算出する
				space = DataReleaseAlgorithm.CalcAvailableCapacity(this.maxDataNum, this.DataNum, (int)(backNo - OriginNo));
			}
			return space;
		}

		#region AppendData
		/// <summary>
		/// 最新部分にScanデータを追加する -> 複数に増えているData単位（全チャネル一括）
		/// 欠損がある場合は、自動的に補充する
		/// </summary>
		/// <param name="dataNo"></param>
		/// <param name="dataBuffer"></param>
		/// <returns>追加できた件数</returns>
		public virtual long AppendData(long dataNo, byte[] dataBuffer)
		{
			// A gap between NextNo and dataNo is filled with lack data first so the new scans land
			// contiguously; that fill is itself limited by capacity.
			if (dataNo > this.NextNo)
			{
				AppendLackData(dataNo);
			}

			long addedNum = 0;
			// Capacity is read once before the loop and counted down per appended scan.
			long space = GetAvailableCapacity();

			// 追加を行う
			for (int i = 0, p = dataBuffer.Length; i < p && space > 0; space--)
			{
				// One outer pass appends a single scan: each channel reads its part of dataBuffer
				// and advances i, so a buffer of three full scans yields three passes unless space
				// runs out first.
				for (int c = 0; c < this.TagNum; c++)
				{
					GetChannel(c).AppendData(dataNo, dataBuffer, ref i);
				}
				dataNo++;
				addedNum++;
			}

			// Channelごとに上限超過を削除する
			for (int c = 0; c < this.TagNum; c++)
			{
				// After appending, each channel compresses and trims itself to its maximum count,
				// which can move its origin forward.
				var chData = GetChannel(c);
				chData.CompressData();
				chData.LimitDataNum();
			}

			// 追加できた件数を返す
			return addedNum;
		}

		/// <summary>
		/// 複数追加用に、バリケード位置まで追加可能かを返す
		/// </summary>
		public virtual long AppendData(long dataNo, byte[] dataBuffer, ref int pos)
		{
			if (dataNo > this.NextNo)
			{
				AppendLackData(dataNo);
			}

			long addedNum = 0;
			// Appends exactly one scan at pos, or nothing, returning 0 and leaving pos untouched,
			// when the barricade leaves no room.
			if (GetAvailableCapacity() > 0)
			{
				for (int c = 0; c < this.TagNum; c++)
				{
					GetChannel(c).AppendData(dataNo, dataBuffer, ref pos);
				}

				// Channelごとに上限超過を削除する
				for (int c = 0; c < this.TagNum; c++)
				{
					var chData = GetChannel(c);
					chData.CompressData();
					chData.LimitDataNum();
				}

				addedNum = 1; // 1データ追加可能
			}

			return addedNum;
		}



		/// <summary>
		/// 指定された位置までのデータを、全チャネルに欠損データとして追加する
		/// </summary>
		/// <param name="dataNo">NextNoよりも大きい既存最新データ+1以上の番号</param>
		/// <returns>追加できた件数（スペース不足で追加できないことがある）</returns>
		public virtual long AppendLackData(long dataNo)
		{
			long addedNum = 0;
			// Example: NextNo 100, dataNo 150 and space 30 give required 50 and addedNum 30, and
			// the target is cut to 130 so only the room left is filled.
			if (dataNo > this.NextNo)
			{
				// 追加予定の欠損数（NextNoより大きくないと設定できない）
				long required = dataNo - this.NextNo;

				// 実際に追加する欠損数
				long space = GetAvailableCapacity();
				addedNum = Math.Min(required, space);
				if (addedNum < required)
				{
					dataNo = this.NextNo + addedNum;
				}
			}

			// When dataNo is not beyond NextNo or no space is free, no channel is touched and 0 is
			// returned.
			if (addedNum > 0)
			{
				for (int c = 0; c < this.TagNum; c++)
				{
					GetChannel(c).AppendLackData(dataNo);
				}

				// Channelごとに上限超過を削除する
				for (int c = 0; c < this.TagNum; c++)
				{
					var chData = GetChannel(c);
					chData.CompressData();
					chData.LimitDataNum();
				}
			}

			return addedNum;
		}

		#endregion
		/// <summary>
		/// データを更新する
		/// </summary>
		public virtual bool UpdataData(long dataNo, byte[] dataBuffer)
		{
			// Channels read one buffer through a shared position, one scan per outer pass; the
			// first channel that returns false ends both loops and sets the result.
			bool ret = true;
			int position = 0;
			int dataLength = dataBuffer.Length;

			long startNo = dataNo;
			while (position < dataLength & ret)
			{
				for (int c = 0; c < this.TagNum & ret; c++)
				{
					ret = GetChannel(c).UpdateData(dataNo, dataBuffer, ref position);
				}
				dataNo++;
			}
			// endNo is the last data number processed: a buffer of three scans starting at 50
			// gives startNo 50 and endNo 52, and only that range is recompressed.
			long endNo = dataNo - 1;

			// Channelごとに最大最小データを更新する
			for (int c = 0; c < this.TagNum; c++)
				GetChannel(c).CompressData(startNo, endNo);
			return ret;
		}

		/// <summary>
		/// 別のプロバイダのデータを末尾に追加する
		/// スキャンサイズが一致する場合のみ追加する
		/// </summary>
		/// <param name="provider">追加元プロバイダ</param>
		public virtual void AppendData(IDataProvider provider)
		{
			// OriginNo below 0 means this provider is not yet placed on a time axis, so its
			// channels take the source's origin number, time and interval before anything is
			// appended.
			if (OriginNo < 0)
			{
				// データ未構築の場合は、追加元に合わせてチャネル情報を作る
				ConstructProvider(provider.OriginNo, provider.OriginTime, provider.Interval);
			}

			int srcScanSize = provider.GetScanSize();
			int scanSize = GetScanSize();
			// On a scan-size mismatch nothing is appended, but the compress and trim pass below
			// still runs.
			if (srcScanSize == scanSize)
			{
				// A TransferDataProvider is copied scan by scan through GetScanData; any other
				// provider hands over each channel's whole data and status lists.
				if (!(provider is TransferDataProvider))
				{
					// チャネル単位でデータリストごと追加する
					for (int c = 0; c < provider.TagNum && c < this.TagNum; c++)
					{
						// Each source list is appended at the destination channel's own next
						// number, so it follows the existing data whatever the source's origin.
						var srcCh = provider.GetChannel(c);
						var dstCh = GetChannel(c);
						var dataList = srcCh.GetDataList();
						var statusList = srcCh.GetStatusList();
						long nextNo = dstCh.GetNextNo();
						dstCh.AppendData(nextNo, dataList, statusList);
					}
				}
				else
				{
					// スキャン単位で追加する
					for (long no = this.NextNo; no < provider.NextNo; no++)
					{
						// Only scans beyond this provider's NextNo up to the source NextNo are
						// copied, each through AppendData and so under the capacity limit.
						byte[] scanData = provider.GetScanData(no);
						AppendData(no, scanData);
					}
				}
			}

			// Channelごとに上限超過を削除する
			for (int c = 0; c < provider.TagNum && c < this.TagNum; c++)
			{
				var chData = GetChannel(c);
				chData.CompressData();
				chData.LimitDataNum();
			}
		}

		/// <summary>
		/// 指定チャネルにdataBytesのデータを追加する
		/// FastModeのみ
		/// </summary>
		/// <param name="channelIndex">チャネルインデックス</param>
		/// <param name="dataNo">追加開始データ番号</param>
		/// <param name="dataBytes">Int16の並び</param>
		public virtual void AppendData(int channelIndex, long dataNo, byte[] dataBytes)
		{
			if (fastMode)
			{
				// The channel at this index is expected to be a FastChannelData; bytes are decoded
				// as consecutive Int16 values in machine byte order, so 6 bytes give 3 values and
				// an odd trailing byte is ignored.
				var fastCh = GetChannel(channelIndex) as FastChannelData;
				var dataList = new List<Int16>();
				for (int i = 0; i < dataBytes.Length / sizeof(Int16); i++)
				{
					Int16 value = BitConverter.ToInt16(dataBytes, i * sizeof(Int16));
					dataList.Add(value);
				}
				fastCh.AppendData(dataNo, (object)dataList, null);
				fastCh.CompressData();
				fastCh.LimitDataNum();
			}
			else
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// データ範囲を切り出し、新規データプロバイダを作成する
		/// </summary>
		public void GetData(long startNo, long endNo, out IDataProvider provider)
		{
			// The requested range is clamped to what is held, and the copy's start time is
			// OriginTime plus the offset times Interval: origin 100, startNo 110 and interval 0.5
			// give 5 seconds.
			LimitDataRange(ref startNo, ref endNo);
			DateTime startTime = this.OriginTime.AddSeconds((startNo - this.OriginNo) * this.Interval);
			// The copy has the same tags, capacity, status flag and mode and starts at startNo, so
			// each appended scan arrives at its NextNo without gap filling.
			MemDataProvider provider2 = new MemDataProvider(this.tags, startNo, startTime, this.Interval, this.maxDataNum, this.dataStatusExist, this.fastMode);
			for (long no = startNo; no <= endNo; no++)
			{
				byte[] scanData = GetScanData(no);
				provider2.AppendData(no, scanData);
			}
			provider = provider2;
		}

		/// <summary>
		/// データを指定された範囲内に限定する
		/// </summary>
		void LimitDataRange(ref long startNo, ref long endNo)
		{
			// Both ends are clamped into OriginNo..NextNo-1: with origin 100 and 50 samples,
			// 90..200 becomes 100..149; a reversed range stays reversed.
			if (startNo < this.OriginNo)
				startNo = this.OriginNo;
			if (startNo > this.NextNo - 1)
				startNo = this.NextNo - 1;

			if (endNo < this.OriginNo)
				endNo = this.OriginNo;
			if (endNo > this.NextNo - 1)
				endNo = this.NextNo - 1;
		}

		#region GetData

		/// <summary>
		/// 指定位置のデータを取得する
		/// </summary>
		public void GetData(int channelIndex, long dataNo, out Double data, out DataStatus status, out byte alarm)
		{
			GetChannel(channelIndex).GetData(dataNo, out data, out status,out alarm);
		}
		/// <summary>
		/// 指定位置のデータを取得する statusとalarm見ていないとき
		/// </summary>
		public void GetData(int channelIndex, long dataNo, out Double data, out ushort status)
		{
			GetChannel(channelIndex).GetData(dataNo, out data, out status);
		}
		public void GetData(int channelIndex, out Double data, out DataStatus status, out byte alarm)
		{
			GetChannel(channelIndex).GetData(out data, out status, out alarm);
		}

		/// <summary>
		/// dataをdataBufferに取得する
		/// FastModeのみ
		/// </summary>
		public void GetData(int channelIndex, long startNo, long endNo, out byte[] dataBytes)
		{
			dataBytes = null;
			if (fastMode)
			{
				var fastCh = GetChannel(channelIndex) as FastChannelData;

				LimitDataRange(ref startNo, ref endNo);
				if (endNo >= startNo)
				{
					// Two bytes per sample, so 100..149 gives a 100-byte buffer; if the channel
					// does not return a List<Int16>, the buffer is left zero-filled.
					dataBytes = new byte[(endNo - startNo + 1) * sizeof(Int16)];
					var storedDataList = fastCh.GetDataList(startNo, endNo) as List<Int16>;
					if(storedDataList != null)
					{
						Buffer.BlockCopy(storedDataList.ToArray(), 0, dataBytes, 0, dataBytes.Length);
					}
				}
			}
			else
			{
				throw new NotSupportedException();
			}
		}
		#endregion

		#region アラーム
		/// <summary>
		/// 指定されたdatanoのアラーム情報を返す
		/// </summary>
		public void GetAlarm(int channelIndex, long dataNo, out byte alarm)
		{
			GetChannel(channelIndex).GetAlarm(dataNo, out alarm);
		}

		/// <summary>
		/// 全チャネルどれかのアラームホールドがtrueである - 時分割ので追加チャネルがあったときに対応
		/// </summary>
		public bool GetAlarmHold()
		{
			bool hold = false;
			// Stops at the first channel whose hold is set.
			for (int c = 0; !hold && c < this.TagNum; c++)
				hold = GetChannel(c).GetAlarmHold();
			return hold;
		}

		/// <summary>
		/// チャネルすべてのアラームホールド状態を解除する
		/// </summary>
		public void AckAlarm()
		{
			for (int c = 0; c < this.TagNum; c++)
				GetChannel(c).AckAlarm();
		}
		#endregion

		/// <summary>
		/// minmax
		/// </summary>
		public void GetMinMax(int channelIndex, long startNo, long endNo, out double min, out double max, out DataStatus status, out byte alarm)
		{
			GetChannel(channelIndex).GetMinMax(startNo, endNo, out min, out max, out status, out alarm);
		}


		/// <summary>
		/// 最大値を返す
		/// </summary>
		public void GetMax(int channelIndex, out long dataNo, out double max)
		{
			var ch = GetChannel(channelIndex);
			max = ch.GetMax(out dataNo);
		}

		/// <summary>
		/// 最小値を返す
		/// </summary>
		public void GetMin(int channelIndex, out long dataNo, out double min)
		{
			var ch = GetChannel(channelIndex);
			min = ch.GetMin(out dataNo);
		}

		#region protected
		/// <summary>
		/// チャネルを生成する
		/// 派生先が外部で作成したチャネルを利用する可能性があるため、メンバ変数へ直接生成しない
		/// </summary>
		protected virtual void CreateChannels(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum, bool dataStatusExist = true, bool fastMode = false)
		{
			channels = new List<IChannel>();
			foreach (var tag in tags)
			{
				// A tag whose channel could not be created is skipped, so TagNum can be smaller
				// than tags.Count and channel indexes then no longer line up with tag indexes.
				var ch = CreateChannel(tag, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode);
				if (ch != null)
					channels.Add(ch);
			}
		}



		/// <summary>
		/// ChannelDataオブジェクト生成のファクトリ
		/// </summary>
		/// <param name="tag">仕様チャネル情報</param>
		/// <param name="originNo">始まりのデータ番号</param>
		/// <param name="originTime">始まりのデータ時刻</param>
		/// <param name="interval">サンプリング間隔</param>
		/// <param name="maxDataNum">保持する最大データ数</param>
		/// <param name="dataStatusExist">ステータス情報をもつか</param>
		/// <param name="fastMode">高速モードか</param>
		protected IChannel CreateChannel(TagInfo tag, long originNo, DateTime originTime, double interval, int maxDataNum, bool dataStatusExist = true, bool fastMode = false)
		{
			IChannel newChannel = null;

			// Fast mode ignores the tag's data type and builds a FastChannelData for every tag.
			if (fastMode)
			{
				newChannel = new FastChannelData(tag, originNo, originTime, interval, maxDataNum);
			}
			else
			{
				var allocDataType = DataTypeHelper.GetAllocDataType((DataType)tag.dataType);
				// Tags with the DISPLAY bit in their channel type get ChannelDispData, the rest
				// ChannelData; in both, the element type follows the allocation data type, and a
				// type outside the seven listed leaves null, which CreateChannels drops.
				if ((tag.channelInfo.type & (int)ChannelType.DISPLAY) != (int)ChannelType.DISPLAY)
				{
					// データ種別で仕様チャネルを分ける
					if (allocDataType == DataType.BYTE)
						newChannel = new ChannelData<byte>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.WORD)
						newChannel = new ChannelData<Int16>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.UWORD)
						newChannel = new ChannelData<UInt16>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.DWORD)
						newChannel = new ChannelData<Int32>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.UDWORD)
						newChannel = new ChannelData<UInt32>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.FLOAT)
						newChannel = new ChannelData<float>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.DOUBLE)
						newChannel = new ChannelData<Double>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					return newChannel;
				}
				else
				{
					// データ種別で仕様チャネルを分ける
					if (allocDataType == DataType.BYTE)
						newChannel = new ChannelDispData<byte>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.WORD)
						newChannel = new ChannelDispData<Int16>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.UWORD)
						newChannel = new ChannelDispData<UInt16>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.DWORD)
						newChannel = new ChannelDispData<Int32>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.UDWORD)
						newChannel = new ChannelDispData<UInt32>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.FLOAT)
						newChannel = new ChannelDispData<float>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					else if (allocDataType == DataType.DOUBLE)
						newChannel = new ChannelDispData<Double>(tag, originNo, originTime, interval, maxDataNum, dataStatusExist);
					return newChannel;
				}
			}
			return newChannel;
		}

		/// <summary>
		/// 元となるProviderに合わせて、Channelの情報を作る
		/// </summary>
		protected virtual void ConstructProvider(long originNo, DateTime originTime, double interval)
		{
			// Re-bases every channel on the given origin number, time and interval;
			// AppendData(IDataProvider) calls it while this provider has no origin yet.
			foreach (var ch in channels)
			{
				ch.SetOriginNo(originNo);
				ch.SetOriginTime(originTime);
				ch.SetInterval(interval);
			}
		}
		#endregion

		#region バリケード
		/// <summary>
		/// Not a DataMember, so it is not serialized with the rest of the provider.
		/// </summary>
		Barricade barricade;
		/// <summary>
		/// バリケードを確保
		/// スキャンから呼ばれる
		/// 戻り値　bariacdeID
		/// </summary>
		public long CreateBarricade()
		{
			// Returns an id kept for later UpdateBarricade and RemoveBarricade calls; while held,
			// the barricade limits GetAvailableCapacity.
			return barricade.AddBarricade();
		}
		/// <summary>
		/// バリケードを解放、データ番号を変更
		/// スキャンから呼ばれる
		/// </summary>
		public void UpdateBarricade(long id, long dataNo)
		{
			barricade.UpdateBarricade(id, dataNo);
		}
		/// <summary>
		/// バリケードを削除
		/// Retrieveから呼ぶ
		/// </summary>
		public void RemoveBarricade(long id)
		{
			barricade.RemoveBarricade(id);
		}
		#endregion

		#region 内部変数
		/// <summary>
		/// 仕様チャネルリスト
		/// </summary>
		[DataMember]
		protected List<TagInfo> tags;
		/// <summary>
		/// 保持可能な最大データ数
		/// </summary>
		[DataMember]
		protected int maxDataNum;

		/// <summary>
		/// 高速モード
		/// </summary>
		[DataMember]
		protected bool fastMode;

		/// <summary>
		/// データを格納しているチャネルリスト
		/// </summary>
		[DataMember]
		protected List<IChannel> channels;
		#endregion

		/// <summary>
		/// 最大データ数が、チャネル分割単位の大きさと端数を考慮して、
		/// チャネルが最終的に保持するデータ数を全チャネルで等しくするように調整
		/// </summary>
		public static void CheckMaxDataNum(ref int dataNum, bool fastMode)
		{
			// Raises dataNum to at least one block and rounds it up to a whole number of blocks;
			// in fast mode the block is 10000, so 5000 becomes 10000 and 25000 becomes 30000, and
			// otherwise the block is ten times ChannelData<int>.dataNumToCompress.
			int timesToCompress = 1000;
			if (fastMode)
			{
				// fastModeにより、1000→10000
				timesToCompress = 10000;
			}
			else
			{
				timesToCompress = ChannelData<int>.dataNumToCompress * 10;
			}

			if (dataNum < timesToCompress)
				dataNum = timesToCompress;

			// Integer division detects a partial block: 25000 / 10000 * 10000 = 20000 < 25000, so
			// the value moves to 3 * 10000.
			if (dataNum / timesToCompress * timesToCompress < dataNum)
				dataNum = (dataNum / timesToCompress + 1) * timesToCompress;
		}
	}
}
