using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRix.Data.Provider
{
	/// <summary>
	/// Trend data file provider: the scans of a MemDataProvider kept in a file.
	///
	/// File layout (little endian):
	///   header      176 bytes: "MRXTREND", version, tag number, origin number and time, interval,
	///               scan size, status flag, start and file GUID, next number, info offset, block number
	///   tag table   16 bytes per tag: index, decimal point, device index, 0, device channel, data type
	///   blocks      each a 32-byte block head then its scans (the provider's scan bytes, in order);
	///               a block whose padding_1[0] is 1 stands for missing scans and holds none
	///   info        header text, the tag texts and channel settings, the marks
	/// WriteMark keeps the marks in "file.mark" beside the file, which readers take over the info
	/// section's marks; WriteInfo, WriteData and MergeMarkFile write them into the info section, and
	/// MergeMarkFile deletes the mark file.
	/// </summary>
	public class FileDataProvider : MemDataProvider, IDataFileOperator
	{
		#region file structures
		public class BlockHeader
		{
			/// <summary>Block size in bytes, block head included</summary>
			public long size;
		}

		public class DataInfoBlock
		{
			public long startSerial;
			public int dataNum;
			/// <summary>[0] = 1: a block of missing scans (no scan stored)</summary>
			public byte[] padding_1 = new byte[4];
		}

		public class ScanInfoBlock
		{
			public uint dataSize;
		}

		public class ComDataBlock
		{
			public const int HeadSize = 32;
			public long offset;
			public BlockHeader blockHeader = new BlockHeader();
			public DataInfoBlock dataInfoBlock = new DataInfoBlock();
			public ScanInfoBlock scanInfoBlock = new ScanInfoBlock();

			public bool IsLack
			{
				get { return dataInfoBlock.padding_1[0] == 1; }
			}

			public void Write(BinaryWriter w)
			{
				w.Write(blockHeader.size);
				w.Write(dataInfoBlock.startSerial);
				w.Write(dataInfoBlock.dataNum);
				w.Write(dataInfoBlock.padding_1, 0, 4);
				w.Write(scanInfoBlock.dataSize);
				w.Write(0);
			}

			public static ComDataBlock Read(BinaryReader r, long offset)
			{
				var block = new ComDataBlock() { offset = offset };
				block.blockHeader.size = r.ReadInt64();
				block.dataInfoBlock.startSerial = r.ReadInt64();
				block.dataInfoBlock.dataNum = r.ReadInt32();
				block.dataInfoBlock.padding_1 = r.ReadBytes(4);
				block.scanInfoBlock.dataSize = r.ReadUInt32();
				r.ReadInt32();
				return block;
			}
		}

		/// <summary>
		/// Reads scans of the data file
		/// </summary>
		public class BinaryFileReader : IDisposable
		{
			private FileStream stream;
			public BinaryReader Reader { get; private set; }

			public BinaryFileReader(string path)
			{
				stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				Reader = new BinaryReader(stream);
			}

			/// <summary>
			/// Reads num scans of dataSize bytes from position blockPos of the block at blockOffset
			/// </summary>
			public void ReadScanDatas(long blockPos, out byte[] data, int dataSize, int num, long blockOffset)
			{
				stream.Seek(blockOffset + ComDataBlock.HeadSize + blockPos * dataSize, SeekOrigin.Begin);
				data = Reader.ReadBytes(dataSize * num);
				if (data.Length != dataSize * num)
				{
					throw new EndOfStreamException("Scan data is shorter than its block says.");
				}
			}

			public void Dispose()
			{
				Reader.Dispose();
			}
		}
		#endregion

		public const int FileHeaderSize = 176;
		public const int TagEntrySize = 16;
		private const string Magic = "MRXTREND";
		private const int FormatVersion = 1;
		private const ushort LackStatus = 0x0a00;

		/// <summary>
		/// Marks are read and written only when enabled
		/// </summary>
		protected bool markEnabled = true;
		protected List<ComDataBlock> comDataBlockList = new List<ComDataBlock>();
		protected BinaryFileReader binaryFileReader;

		private FileStream writeStream;
		private string filePath;
		private bool fileStarted;
		private DisplaySetting displaySetting;
		private long fileOriginNo = -1;
		private DateTime fileOriginTime = DateTime.MinValue;
		private long fileNextNo = -1;
		private long infoOffset;
		private List<DataMark> writtenMarks = new List<DataMark>();

		public Guid StartGuid { get; set; }
		public Guid FileGuid { get; set; }
		public string FileHeaderStr { get; set; } = "";

		public FileDataProvider()
		{
		}

		/// <param name="markEnabled">marks are written with the data</param>
		/// <param name="displaySetting">holder of the marks; without it the provider's own marks are written</param>
		public FileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum,
			bool dataStatusExist, bool fastMode, bool markEnabled, DisplaySetting displaySetting = null)
			: base(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, fastMode)
		{
			this.markEnabled = markEnabled;
			this.displaySetting = displaySetting;
			this.fileOriginNo = originNo;
			this.fileOriginTime = originTime;
			this.fileNextNo = originNo;
		}

		/// <summary>
		/// Number of scans in the file (missing scans included)
		/// </summary>
		public long FileDataNum
		{
			get { return (fileOriginNo < 0) ? 0 : fileNextNo - fileOriginNo; }
		}

		/// <summary>
		/// Scans or marks not written to the file yet
		/// </summary>
		public bool NewDataOrMarkAdded
		{
			get
			{
				EnsureFileOrigin();
				bool dataAdded = channels != null && channels.Count > 0 && OriginNo >= 0 && NextNo > fileNextNo;
				return dataAdded || (markEnabled && !CurrentMarks().SequenceEqual(writtenMarks));
			}
		}

		#region writer
		/// <summary>
		/// Opens the file for writing. A provider that has not written this file yet starts it anew;
		/// one that has goes on after what it wrote.
		/// </summary>
		public bool OpenWriter(string path)
		{
			bool result = false;
			try
			{
				CloseWriter();
				if (!fileStarted || filePath != path)
				{
					fileStarted = false;
					comDataBlockList.Clear();
					writtenMarks = new List<DataMark>();
				}
				writeStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
				if (!fileStarted)
				{
					writeStream.SetLength(0);
				}
				filePath = path;
				result = true;
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
			return result;
		}

		/// <summary>
		/// Opens an existing file to go on writing after its last scan. The provider then holds no
		/// data and starts at the file's next number.
		/// </summary>
		public bool OpenContinueWriter(string path, int maxDataNum)
		{
			bool result = OpenReader(path);
			if (result)
			{
				result = ReadMainInfo(false, maxDataNum);
				CloseReader();
			}
			if (result)
			{
				DateTime nextTime = DataProviderHelper.AddInterval(fileOriginTime, Interval, (int)(fileNextNo - fileOriginNo));
				CreateChannels(tags, fileNextNo, nextTime, Interval, this.maxDataNum, dataStatusExist, fastMode);
				writtenMarks = CurrentMarks();
				fileStarted = true;
				result = OpenWriter(path);
			}
			return result;
		}

		/// <summary>
		/// Moves the provider on to start at nextNo, empty, holding up to maxDataNum scans. The
		/// numbers between the file's last scan and nextNo are written as missing.
		/// </summary>
		public void ExtendProvider(long nextNo, int maxDataNum)
		{
			CheckMaxDataNum(ref maxDataNum, fastMode);
			DateTime nextTime = DataProviderHelper.AddInterval(OriginTime, Interval, (int)(nextNo - OriginNo));
			CreateChannels(tags, nextNo, nextTime, Interval, maxDataNum, dataStatusExist, fastMode);
			this.maxDataNum = maxDataNum;
		}

		public void CloseWriter()
		{
			if (writeStream != null)
			{
				writeStream.Flush();
				writeStream.Dispose();
				writeStream = null;
			}
		}

		/// <summary>
		/// Writes the header, the tag table and the info section
		/// </summary>
		public bool WriteInfo()
		{
			bool result = false;
			try
			{
				EnsureFileOrigin();
				if (!fileStarted)
				{
					infoOffset = FileHeaderSize + TagNum * TagEntrySize;
					fileStarted = true;
				}
				WriteTail(writeStream, LoadedOrCurrentMarks());
				result = true;
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
			return result;
		}

		/// <summary>
		/// Writes the scans added since the last write. Scans the provider no longer holds are
		/// written as missing.
		/// </summary>
		public bool WriteData()
		{
			bool result = false;
			try
			{
				if (!fileStarted)
				{
					WriteInfo();
				}
				long start, end;
				GetDataRange(out start, out end);
				if (start >= 0 && end >= fileNextNo)
				{
					if (start > fileNextNo)
					{
						AddBlock(fileNextNo, (int)(start - fileNextNo), true);
						fileNextNo = start;
					}
					int scanSize = GetScanSize();
					var buffer = new MemoryStream();
					for (long no = fileNextNo; no <= end; no++)
					{
						buffer.Write(GetScanData(no), 0, scanSize);
					}
					ComDataBlock last = comDataBlockList.LastOrDefault();
					if (last == null || last.IsLack || last.dataInfoBlock.startSerial + last.dataInfoBlock.dataNum != fileNextNo)
					{
						last = AddBlock(fileNextNo, 0, false);
					}
					writeStream.Seek(last.offset + last.blockHeader.size, SeekOrigin.Begin);
					buffer.WriteTo(writeStream);
					last.dataInfoBlock.dataNum += (int)(end - fileNextNo + 1);
					last.blockHeader.size += buffer.Length;
					writeStream.Seek(last.offset, SeekOrigin.Begin);
					last.Write(new BinaryWriter(writeStream));
					infoOffset = last.offset + last.blockHeader.size;
					fileNextNo = end + 1;
				}
				WriteTail(writeStream, LoadedOrCurrentMarks());
				result = true;
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
			return result;
		}

		/// <summary>
		/// Writes the marks to the mark file beside the data file
		/// </summary>
		public bool WriteMark()
		{
			bool result = true;
			if (markEnabled)
			{
				try
				{
					var marks = CurrentMarks();
					using (var w = new BinaryWriter(File.Create(MarkFilePath)))
					{
						WriteMarks(w, marks);
					}
					writtenMarks = marks;
				}
				catch (Exception ex)
				{
					MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Writes the marks into the data file's info section and deletes the mark file
		/// </summary>
		public void MergeMarkFile()
		{
			if (filePath == null || !fileStarted)
			{
				return;
			}
			try
			{
				List<DataMark> marks = LoadedOrCurrentMarks();
				using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
				{
					WriteTail(stream, marks);
				}
				if (File.Exists(MarkFilePath))
				{
					File.Delete(MarkFilePath);
				}
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
		}
		#endregion

		#region reader
		public bool OpenReader(string path)
		{
			bool result = false;
			try
			{
				CloseReader();
				binaryFileReader = new BinaryFileReader(path);
				filePath = path;
				result = true;
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
			return result;
		}

		public void CloseReader()
		{
			if (binaryFileReader != null)
			{
				binaryFileReader.Dispose();
				binaryFileReader = null;
			}
		}

		public bool ReadInfo()
		{
			return ReadMainInfo(false);
		}

		/// <summary>
		/// Reads the header, tags, blocks and marks of the file opened by OpenReader and sets the
		/// provider up on them.
		/// </summary>
		/// <param name="readData">also read all scans into the provider</param>
		/// <param name="maxDataNum">scans the provider holds; -1: as many as the file has</param>
		public bool ReadMainInfo(bool readData, int maxDataNum = -1)
		{
			bool result = false;
			try
			{
				BinaryReader r = binaryFileReader.Reader;
				r.BaseStream.Seek(0, SeekOrigin.Begin);
				if (Encoding.ASCII.GetString(r.ReadBytes(8)) != Magic || r.ReadInt32() != FormatVersion)
				{
					return false;
				}
				int tagNum = r.ReadInt32();
				fileOriginNo = r.ReadInt64();
				fileOriginTime = DateTime.FromBinary(r.ReadInt64());
				double interval = r.ReadDouble();
				r.ReadInt32();
				bool statusExist = r.ReadInt32() != 0;
				StartGuid = new Guid(r.ReadBytes(16));
				FileGuid = new Guid(r.ReadBytes(16));
				fileNextNo = r.ReadInt64();
				infoOffset = r.ReadInt64();
				int blockNum = r.ReadInt32();

				var fileTags = new List<TagInfo>();
				r.BaseStream.Seek(FileHeaderSize, SeekOrigin.Begin);
				for (int i = 0; i < tagNum; i++)
				{
					var tag = new TagInfo();
					tag.index = r.ReadInt16();
					tag.decimalPoint = r.ReadInt16();
					tag.devIndex = r.ReadInt16();
					r.ReadInt16();
					tag.devChNo = r.ReadInt32();
					tag.dataType = r.ReadInt32();
					fileTags.Add(tag);
				}
				comDataBlockList.Clear();
				long offset = FileHeaderSize + tagNum * TagEntrySize;
				for (int i = 0; i < blockNum; i++)
				{
					r.BaseStream.Seek(offset, SeekOrigin.Begin);
					var block = ComDataBlock.Read(r, offset);
					comDataBlockList.Add(block);
					offset += block.blockHeader.size;
				}
				r.BaseStream.Seek(infoOffset, SeekOrigin.Begin);
				FileHeaderStr = r.ReadString();
				foreach (var tag in fileTags)
				{
					ReadTagText(r, tag);
				}
				List<DataMark> fileMarks = ReadMarks(r);

				if (maxDataNum <= 0)
				{
					maxDataNum = (int)Math.Max(1, fileNextNo - fileOriginNo);
				}
				CheckMaxDataNum(ref maxDataNum, false);
				this.tags = fileTags;
				this.maxDataNum = maxDataNum;
				this.dataStatusExist = statusExist;
				this.fastMode = false;
				CreateChannels(fileTags, fileOriginNo, fileOriginTime, interval, maxDataNum, statusExist, false);

				this.marks = new List<DataMark>();
				if (markEnabled)
				{
					this.marks = ReadMarkFile() ?? fileMarks;
					if (displaySetting != null)
					{
						this.marks.ForEach(m => displaySetting.SetMark(m));
					}
				}
				fileStarted = true;
				result = true;
				if (readData)
				{
					result = ReadData(fileOriginNo, -1);
				}
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
			return result;
		}

		/// <summary>
		/// Keeps the marks from position startNo on (markNum of them; -1: all)
		/// </summary>
		public bool ReadMark(int startNo, int markNum = -1)
		{
			if (marks == null || startNo < 0 || startNo > marks.Count)
			{
				return false;
			}
			int num = (markNum < 0) ? marks.Count - startNo : Math.Min(markNum, marks.Count - startNo);
			marks = marks.GetRange(startNo, num);
			return true;
		}

		public bool ReadMark(out List<DataMark> marks)
		{
			marks = (this.marks != null) ? new List<DataMark>(this.marks) : new List<DataMark>();
			return this.marks != null;
		}

		/// <summary>
		/// Reads dataNum scans (-1: to the end) from startNo into the provider
		/// </summary>
		public bool ReadData(long startNo, int dataNum = -1)
		{
			long endNo = (dataNum < 0) ? -1 : startNo + dataNum - 1;
			byte[] data;
			bool result = ReadData(ref startNo, ref endNo, out data);
			if (result)
			{
				DateTime startTime = DataProviderHelper.AddInterval(fileOriginTime, Interval, (int)(startNo - fileOriginNo));
				CreateChannels(tags, startNo, startTime, Interval, maxDataNum, dataStatusExist, fastMode);
				if (data != null)
				{
					AppendData(startNo, data);
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the scans startNo to endNo of the file as bytes; the range is limited to the file
		/// (-1: from the first, to the last). Missing scans come with the status "lack".
		/// </summary>
		public bool ReadData(ref long startNo, ref long endNo, out byte[] data)
		{
			data = null;
			bool result = false;
			try
			{
				if (startNo < fileOriginNo)
				{
					startNo = fileOriginNo;
				}
				if (endNo < 0 || endNo >= fileNextNo)
				{
					endNo = fileNextNo - 1;
				}
				int scanSize = GetScanSize();
				var buffer = new MemoryStream();
				foreach (var block in comDataBlockList)
				{
					long first = Math.Max(startNo, block.dataInfoBlock.startSerial);
					long last = Math.Min(endNo, block.dataInfoBlock.startSerial + block.dataInfoBlock.dataNum - 1);
					for (long no = first; no <= last && block.IsLack; no++)
					{
						buffer.Write(MakeLackScan(), 0, scanSize);
					}
					if (first <= last && !block.IsLack)
					{
						byte[] scans;
						binaryFileReader.ReadScanDatas(first - block.dataInfoBlock.startSerial, out scans, scanSize, (int)(last - first + 1), block.offset);
						buffer.Write(scans, 0, scans.Length);
					}
				}
				if (buffer.Length > 0)
				{
					data = buffer.ToArray();
				}
				result = true;
			}
			catch (Exception ex)
			{
				MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
			}
			return result;
		}
		#endregion

		#region helpers
		private string MarkFilePath
		{
			get { return filePath + ".mark"; }
		}

		private void EnsureFileOrigin()
		{
			if (fileOriginNo < 0 && channels != null && OriginNo >= 0)
			{
				fileOriginNo = OriginNo;
				fileOriginTime = OriginTime;
				fileNextNo = OriginNo;
			}
		}

		private List<DataMark> CurrentMarks()
		{
			if (displaySetting != null)
			{
				return displaySetting.dataMarks.Values.ToList();
			}
			return (marks != null) ? new List<DataMark>(marks) : new List<DataMark>();
		}

		private List<DataMark> LoadedOrCurrentMarks()
		{
			return markEnabled ? CurrentMarks() : new List<DataMark>();
		}

		private List<DataMark> ReadMarkFile()
		{
			if (!markEnabled || filePath == null || !File.Exists(MarkFilePath))
			{
				return null;
			}
			using (var r = new BinaryReader(new FileStream(MarkFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
			{
				return ReadMarks(r);
			}
		}

		private ComDataBlock AddBlock(long startNo, int dataNum, bool lack)
		{
			var block = new ComDataBlock() { offset = infoOffset };
			block.blockHeader.size = ComDataBlock.HeadSize;
			block.dataInfoBlock.startSerial = startNo;
			block.dataInfoBlock.dataNum = dataNum;
			block.dataInfoBlock.padding_1[0] = (byte)(lack ? 1 : 0);
			block.scanInfoBlock.dataSize = (uint)GetScanSize();
			writeStream.Seek(block.offset, SeekOrigin.Begin);
			block.Write(new BinaryWriter(writeStream));
			comDataBlockList.Add(block);
			infoOffset = block.offset + block.blockHeader.size;
			return block;
		}

		private byte[] MakeLackScan()
		{
			byte[] scan = new byte[GetScanSize()];
			int pos = 0;
			foreach (var ch in channels)
			{
				if (ch.DataStatusExist)
				{
					Array.Copy(BitConverter.GetBytes(LackStatus), 0, scan, pos, sizeof(ushort));
				}
				pos += ch.GetScanSize();
			}
			return scan;
		}

		/// <summary>
		/// Writes the header, the tag table and the info section at infoOffset, and cuts the file
		/// after it
		/// </summary>
		private void WriteTail(FileStream stream, List<DataMark> marks)
		{
			var w = new BinaryWriter(stream);
			stream.Seek(0, SeekOrigin.Begin);
			w.Write(Encoding.ASCII.GetBytes(Magic));
			w.Write(FormatVersion);
			w.Write(TagNum);
			w.Write(fileOriginNo);
			w.Write(fileOriginTime.ToBinary());
			w.Write(Interval);
			w.Write(GetScanSize());
			w.Write(dataStatusExist ? 1 : 0);
			w.Write(StartGuid.ToByteArray());
			w.Write(FileGuid.ToByteArray());
			w.Write(fileNextNo);
			w.Write(infoOffset);
			w.Write(comDataBlockList.Count);
			w.Write(new byte[FileHeaderSize - stream.Position]);
			foreach (var tag in tags)
			{
				w.Write(tag.index);
				w.Write(tag.decimalPoint);
				w.Write(tag.devIndex);
				w.Write((short)0);
				w.Write(tag.devChNo);
				w.Write(tag.dataType);
			}

			stream.Seek(infoOffset, SeekOrigin.Begin);
			w.Write(FileHeaderStr ?? "");
			foreach (var tag in tags)
			{
				WriteTagText(w, tag);
			}
			WriteMarks(w, marks);
			w.Flush();
			stream.SetLength(stream.Position);
			stream.Flush();
		}

		private static void WriteTagText(BinaryWriter w, TagInfo tag)
		{
			ChannelInfo ch = tag.channelInfo ?? new ChannelInfo();
			w.Write(tag.tagNo ?? "");
			w.Write(tag.tagComment ?? "");
			w.Write(ch.no);
			w.Write(ch.type);
			w.Write(ch.unit ?? "");
			w.Write(ch.tagNo ?? "");
			w.Write(ch.tagComment ?? "");
			w.Write(ch.decimalPoint);
			w.Write(ch.pad);
			short[] alarmTypes = ch.alarmTypes ?? new short[0];
			w.Write(alarmTypes.Length);
			Array.ForEach(alarmTypes, w.Write);
			double[] alarmValues = ch.alarmValues ?? new double[0];
			w.Write(alarmValues.Length);
			Array.ForEach(alarmValues, w.Write);
			w.Write(ch.origMin);
			w.Write(ch.origMax);
			w.Write(ch.min);
			w.Write(ch.max);
			w.Write(ch.rangeMin);
			w.Write(ch.rangeMax);
		}

		private static void ReadTagText(BinaryReader r, TagInfo tag)
		{
			ChannelInfo ch = new ChannelInfo();
			tag.tagNo = r.ReadString();
			tag.tagComment = r.ReadString();
			ch.no = r.ReadInt32();
			ch.type = r.ReadInt32();
			ch.unit = r.ReadString();
			ch.tagNo = r.ReadString();
			ch.tagComment = r.ReadString();
			ch.decimalPoint = r.ReadInt32();
			ch.pad = r.ReadInt32();
			ch.alarmTypes = new short[r.ReadInt32()];
			for (int i = 0; i < ch.alarmTypes.Length; i++)
			{
				ch.alarmTypes[i] = r.ReadInt16();
			}
			ch.alarmValues = new double[r.ReadInt32()];
			for (int i = 0; i < ch.alarmValues.Length; i++)
			{
				ch.alarmValues[i] = r.ReadDouble();
			}
			ch.origMin = r.ReadDouble();
			ch.origMax = r.ReadDouble();
			ch.min = r.ReadDouble();
			ch.max = r.ReadDouble();
			ch.rangeMin = r.ReadDouble();
			ch.rangeMax = r.ReadDouble();
			tag.channelInfo = ch;
		}

		private static void WriteMarks(BinaryWriter w, List<DataMark> marks)
		{
			w.Write(marks.Count);
			foreach (var m in marks)
			{
				w.Write(m.time.ToBinary());
				w.Write(m.dataTime.ToBinary());
				w.Write(m.dataNo);
				w.Write(m.groupMask);
				w.Write(m.label ?? "");
				w.Write(m.MarkNo);
				w.Write(m.monitorGroupNo);
			}
		}

		private static List<DataMark> ReadMarks(BinaryReader r)
		{
			var marks = new List<DataMark>();
			int num = r.ReadInt32();
			for (int i = 0; i < num; i++)
			{
				marks.Add(new DataMark()
				{
					time = DateTime.FromBinary(r.ReadInt64()),
					dataTime = DateTime.FromBinary(r.ReadInt64()),
					dataNo = r.ReadInt64(),
					groupMask = r.ReadInt64(),
					label = r.ReadString(),
					MarkNo = r.ReadInt32(),
					monitorGroupNo = r.ReadInt32()
				});
			}
			return marks;
		}
		#endregion
	}
}
