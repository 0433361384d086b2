using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using Newtonsoft.Json;

namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// Waveform data provider backed by a file: a fast-mode MemDataProvider (Int16 samples with a
    /// per-channel scale and offset) that can also write what is appended to a file and load such a
    /// file again.
    /// A file is a JSON header (the path given to OpenWriter/ReadInfo) plus one raw Int16
    /// little-endian file per channel ("CH{index}.dat") in the data folder; sample n of a channel
    /// sits at byte (n - origin) * 2, origin being OriginNo when the writer was opened.
    /// </summary>
    public class WVFFileDataProvider : MemDataProvider
    {
        private const string ChannelFileFormat = "CH{0}.dat";

        private class Header
        {
            public List<TagInfo> Tags;
            public long OriginNo;
            public DateTime OriginTime;
            public double Interval;
            public List<double> Scales;
            public List<double> Offsets;
            public long DataNum;
            public string DataFolder;
            public string Comment;
        }

        private List<double> scales;
        private List<double> offsets;
        private string comment;

        private string headerFile;
        private string dataFolder;
        private FileStream[] writers;
        private long fileOriginNo;
        private DateTime fileOriginTime;
        private long fileDataNum;

        public WVFFileDataProvider()
        {
            this.scales = new List<double>();
            this.offsets = new List<double>();
            this.comment = "";
        }

        public WVFFileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum,
            List<double> scales, List<double> offsets, string comment = "")
            : base(tags, originNo, originTime, interval, maxDataNum, false, true)
        {
            this.scales = scales ?? new List<double>();
            this.offsets = offsets ?? new List<double>();
            this.comment = comment ?? "";
            ApplyScales();
        }

        /// <summary>
        /// Number of samples per channel in the file (written so far, or read by ReadInfo).
        /// </summary>
        public long FileDataNum
        {
            get { return fileDataNum; }
        }

        /// <summary>
        /// Opens the file for writing: later AppendData calls also go to the file; CloseWriter
        /// writes the header.
        /// </summary>
        public void OpenWriter(string file, string dataFolder)
        {
            CloseWriter();
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            this.headerFile = file;
            this.dataFolder = dataFolder;
            // The memory side keeps only maxDataNum samples and moves its origin on; the file
            // keeps the origin it was opened with.
            this.fileOriginNo = OriginNo;
            this.fileOriginTime = OriginTime;
            this.fileDataNum = 0;
            writers = new FileStream[TagNum];
            for (int i = 0; i < writers.Length; i++)
            {
                writers[i] = new FileStream(Path.Combine(dataFolder, string.Format(ChannelFileFormat, i)), FileMode.Create, FileAccess.Write);
            }
            WriteHeader();
        }

        public void CloseWriter()
        {
            if (writers == null)
            {
                return;
            }
            foreach (FileStream writer in writers)
            {
                writer.Dispose();
            }
            writers = null;
            WriteHeader();
        }

        /// <summary>
        /// Appends Int16 samples of one channel to memory and, while a writer is open, to the file.
        /// </summary>
        public override void AppendData(int channelIndex, long dataNo, byte[] dataBytes)
        {
            base.AppendData(channelIndex, dataNo, dataBytes);

            if (writers != null && channelIndex >= 0 && channelIndex < writers.Length)
            {
                int count = dataBytes.Length / sizeof(Int16);
                FileStream writer = writers[channelIndex];
                writer.Position = (dataNo - fileOriginNo) * sizeof(Int16);
                writer.Write(dataBytes, 0, count * sizeof(Int16));
                fileDataNum = System.Math.Max(fileDataNum, dataNo - fileOriginNo + count);
            }
        }

        /// <summary>
        /// Reads the header of a file and rebuilds the (empty) channels from it.
        /// </summary>
        public bool ReadInfo(string path)
        {
            try
            {
                Header header = JsonConvert.DeserializeObject<Header>(File.ReadAllText(path, Encoding.UTF8));
                if (header == null || header.Tags == null)
                {
                    return false;
                }
                this.headerFile = path;
                this.dataFolder = header.DataFolder;
                if (!Path.IsPathRooted(this.dataFolder))
                {
                    this.dataFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), this.dataFolder);
                }
                this.fileDataNum = header.DataNum;
                this.fileOriginNo = header.OriginNo;
                this.fileOriginTime = header.OriginTime;
                this.scales = header.Scales ?? new List<double>();
                this.offsets = header.Offsets ?? new List<double>();
                this.comment = header.Comment ?? "";

                int maxNum = (int)System.Math.Min(int.MaxValue, System.Math.Max(1, header.DataNum));
                CheckMaxDataNum(ref maxNum, true);
                this.tags = header.Tags;
                this.maxDataNum = maxNum;
                this.dataStatusExist = false;
                this.fastMode = true;
                this.marks = new List<DataMark>();
                CreateChannels(header.Tags, header.OriginNo, header.OriginTime, header.Interval, maxNum, false, true);
                ApplyScales();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads samples startNo..endNo (endNo -1: to the end of the file) of every channel in place
        /// of what was loaded before.
        /// </summary>
        public bool ReadData(long startNo, long endNo)
        {
            if (channels == null || dataFolder == null)
            {
                return false;
            }
            long lastNo = fileOriginNo + fileDataNum - 1;
            if (endNo < 0 || endNo > lastNo)
            {
                endNo = lastNo;
            }
            if (startNo < fileOriginNo)
            {
                startNo = fileOriginNo;
            }
            if (endNo < startNo)
            {
                return fileDataNum == 0;
            }
            try
            {
                // The memory holds the window alone, from startNo on.
                double interval = Interval;
                CreateChannels(tags, startNo, DataProviderHelper.AddInterval(fileOriginTime, interval, (int)(startNo - fileOriginNo)), interval, maxDataNum, false, true);
                ApplyScales();
                for (int i = 0; i < channels.Count; i++)
                {
                    byte[] buffer = new byte[(endNo - startNo + 1) * sizeof(Int16)];
                    using (FileStream reader = new FileStream(Path.Combine(dataFolder, string.Format(ChannelFileFormat, i)), FileMode.Open, FileAccess.Read))
                    {
                        reader.Position = (startNo - fileOriginNo) * sizeof(Int16);
                        int read = 0;
                        int n;
                        while (read < buffer.Length && (n = reader.Read(buffer, read, buffer.Length - read)) > 0)
                        {
                            read += n;
                        }
                    }
                    base.AppendData(i, startNo, buffer);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ApplyScales()
        {
            for (int i = 0; channels != null && i < channels.Count; i++)
            {
                FastChannelData ch = channels[i] as FastChannelData;
                if (ch != null)
                {
                    if (i < scales.Count)
                    {
                        ch.Scale = scales[i];
                    }
                    if (i < offsets.Count)
                    {
                        ch.Offset = offsets[i];
                    }
                }
            }
        }

        private void WriteHeader()
        {
            Header header = new Header()
            {
                Tags = Tags,
                OriginNo = fileOriginNo,
                OriginTime = fileOriginTime,
                Interval = Interval,
                Scales = scales,
                Offsets = offsets,
                DataNum = fileDataNum,
                DataFolder = dataFolder,
                Comment = comment,
            };
            File.WriteAllText(headerFile, JsonConvert.SerializeObject(header, Formatting.Indented), Encoding.UTF8);
        }
    }
}
