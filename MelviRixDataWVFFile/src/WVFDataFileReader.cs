/*
 * Loads a recording split into an ASCII header and a binary sample file that share a base name.
 * ReadHeader must run first. It parses the header into a WVFDeviceInfo and keeps the byte order,
 * layout and data offset in fields. ReadData then uses those fields to locate samples and reorder
 * their bytes. SetPath clears the parsed info, so ReadData fails until the new path's header is
 * read. Samples are returned raw in little-endian order, with scaling left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// Reads a wave file: the ASCII header (".hdr" beside the ".wvf") with a "$PublicInfo" part
    /// (Endian, DataFormat, DataOffset) and "$GroupN" parts holding one column per trace
    /// (TraceName, BlockSize, VResolution, VOffset, VDataType, VUnit, HResolution, Date, Time),
    /// and the binary ".wvf" with 16-bit samples (value = sample * VResolution + VOffset), the
    /// traces one after another ("Trace") or sample by sample ("Block").
    /// </summary>
    public class WVFDataFileReader
    {
        private string wvfPath;
        private WVFDeviceInfo deviceInfo;
        private bool bigEndian;
        private bool interleaved;
        private long dataOffset;

        public WVFDataFileReader(string path)
        {
            SetPath(path);
        }

        public void SetPath(string path)
        {
            wvfPath = path;
            deviceInfo = null;
        }

        public bool ReadHeader()
        {
            deviceInfo = null;
            // A null path becomes an empty one so ChangeExtension gets a string; both files must
            // exist or nothing is parsed.
            string hdrPath = Path.ChangeExtension(wvfPath ?? "", ".hdr");
            if (!File.Exists(hdrPath) || !File.Exists(wvfPath)) return false;

            var info = new WVFDeviceInfo();
            var group = new Dictionary<string, string[]>();
            string date = null, time = null;
            foreach (var raw in File.ReadAllLines(hdrPath))
            {
                // Each line is a key followed by values separated by spaces or tabs; blank lines
                // and keys with no value are skipped.
                var items = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (items.Length < 2) continue;
                var values = items.Skip(1).ToArray();
                switch (items[0])
                {
                    // Byte order, layout and offset are fields written only when their key
                    // appears; the last such line wins. A DataOffset that is not an integer throws
                    // out of ReadHeader.
                    case "Endian": bigEndian = values[0].StartsWith("Big", StringComparison.OrdinalIgnoreCase); break;
                    case "DataFormat": interleaved = values[0].StartsWith("Block", StringComparison.OrdinalIgnoreCase); break;
                    case "DataOffset": dataOffset = long.Parse(values[0], CultureInfo.InvariantCulture); break;
                    // Only the first Date and first Time lines are kept, and only their first
                    // value.
                    case "Date": date = date ?? values[0]; break;
                    case "Time": time = time ?? values[0]; break;
                    default:
                        // Other keys keep their first line only, so with several groups the first
                        // group's columns are the ones used.
                        if (!group.ContainsKey(items[0])) group[items[0]] = values;
                        break;
                }
            }
            string[] names;
            // Without a TraceName line there are no traces, and deviceInfo stays null.
            if (!group.TryGetValue("TraceName", out names)) return false;
            for (int i = 0; i < names.Length; i++)
            {
                // Missing or unparsable columns fall back to defaults: resolution 1, offset and
                // block size 0, empty unit.
                double vRes = Number(group, "VResolution", i, 1);
                // vDecimalPoint counts the decimals the resolution needs: 0.001 gives 3, and 0.025
                // (-log10 about 1.6) gives 2. The tiny subtraction keeps 3.0000000001 from
                // rounding up to 4. A resolution of 1 or more, or one not above 0, gives 0.
                info.tagInfos.Add(new WVFTagInfo
                {
                    name = names[i],
                    blockSize = (int)Number(group, "BlockSize", i, 0),
                    vResolution = vRes,
                    vOffset = Number(group, "VOffset", i, 0),
                    vDecimalPoint = (short)(vRes > 0 && vRes < 1 ? System.Math.Ceiling(-System.Math.Log10(vRes) - 1e-9) : 0),
                    vUnit = Text(group, "VUnit", i),
                });
            }
            // The horizontal resolution is read from the first column only.
            info.hResolution = Number(group, "HResolution", 0, 1);
            DateTime trigger;
            // Slashes become dashes before parsing with the invariant culture; an unparsable date
            // or time leaves triggerTime at its default.
            if (date != null && time != null && DateTime.TryParse(date.Replace('/', '-') + " " + time, CultureInfo.InvariantCulture, DateTimeStyles.None, out trigger))
            {
                info.triggerTime = trigger;
            }
            deviceInfo = info;
            return true;
        }

        public bool GetDeviceInfo(out WVFDeviceInfo info)
        {
            info = deviceInfo;
            // True only after a ReadHeader that found at least one trace.
            return info != null && info.tagInfos.Count > 0;
        }

        /// <summary>
        /// Reads up to size samples of one trace from startNo as Int16 little-endian bytes;
        /// readSize gets the number read.
        /// </summary>
        public bool ReadData(int tagIndex, long startNo, int size, ref int readSize, ref byte[] data)
        {
            readSize = 0;
            if (deviceInfo == null || tagIndex < 0 || tagIndex >= deviceInfo.tagInfos.Count || startNo < 0) return false;
            int traceNum = deviceInfo.tagInfos.Count;
            long blockSize = deviceInfo.tagInfos[tagIndex].blockSize;
            // count is clipped to the samples left in the trace: block size 1000, startNo 990 and
            // size 50 give 10. A startNo past the end gives 0, an empty array and a successful
            // read.
            int count = (int)System.Math.Max(0, System.Math.Min(size, blockSize - startNo));
            data = new byte[count * 2];
            try
            {
                using (var stream = new FileStream(wvfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long traceStart = 0;
                    // In the trace layout, a trace starts after the block sizes of all earlier
                    // traces.
                    for (int i = 0; i < tagIndex; i++) traceStart += deviceInfo.tagInfos[i].blockSize;
                    var sample = new byte[2];
                    for (int n = 0; n < count; n++)
                    {
                        // In the block layout, one sample of each trace sits together, so 3
                        // traces, trace 1, sample 5 give index 16 and each sample needs a seek.
                        // The trace layout is contiguous, so one seek suffices.
                        long index = interleaved ? (startNo + n) * traceNum + tagIndex : traceStart + startNo + n;
                        if (n == 0 || interleaved) stream.Position = dataOffset + index * 2;
                        // A short file fails the whole read with readSize 0, even after some
                        // samples were copied.
                        if (stream.Read(sample, 0, 2) != 2) return false;
                        // Big-endian pairs are swapped so data always holds little-endian Int16
                        // values.
                        data[n * 2] = bigEndian ? sample[1] : sample[0];
                        data[n * 2 + 1] = bigEndian ? sample[0] : sample[1];
                    }
                }
            }
            catch (IOException)
            {
                // An I/O error while opening or reading returns false with readSize still 0.
                return false;
            }
            readSize = count;
            return true;
        }

        private static string Text(Dictionary<string, string[]> group, string key, int index)
        {
            string[] values;
            // An absent key, or a column past the end of its line, gives an empty string, which
            // Number then replaces by its default.
            return group.TryGetValue(key, out values) && index < values.Length ? values[index] : "";
        }

        private static double Number(Dictionary<string, string[]> group, string key, int index, double defaultValue)
        {
            double value;
            // Numbers parse with the invariant culture and float style, so "1.0E-3" and "-2.5"
            // read the same on any locale.
            return double.TryParse(Text(group, key, index), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
    }
}
