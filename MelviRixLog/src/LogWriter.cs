/*
 * Buffers timestamped, tab-separated lines and appends them to a daily file under LogFolder. The
 * buffer is written when it passes 4096 characters, on each Error entry, and at process exit. All
 * access to the buffer goes through the sync lock.
 */
using System;
using System.IO;
using System.Text;

namespace MelviRix.Log
{
    /// <summary>Writes the program's log to &lt;exe folder&gt;/log/&lt;program&gt;_yyyyMMdd.log.</summary>
    public class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();
        private readonly object sync = new object();
        private readonly StringBuilder pending = new StringBuilder();

        /// <summary>Called with each line that is appended to the log.</summary>
        public static Action<string> LogAppendedEvent { get; set; }

        public static LogWriter Instance => instance;

        private LogWriter()
        {
            // Writes out lines still buffered when the process ends normally.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Flush();
        }

        /// <summary>When set, WriteDebugLog lines are written too (AppSettings "DebugMode" = true).</summary>
        public bool DebugMode { get; set; } = string.Equals(System.Configuration.ConfigurationManager.AppSettings["DebugMode"], "true", StringComparison.OrdinalIgnoreCase);

        public string LogFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");

        public void WriteToLog(EventLogEntryType type, string message)
        {
            string line = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff}\t{type}\t{message}";
            lock (sync)
            {
                pending.AppendLine(line);
                // Flush takes the same lock again, which lock allows on the thread that already
                // holds it.
                if (pending.Length > 4096 || type == EventLogEntryType.Error)
                    Flush();
            }
            // Raised outside the lock on the caller's thread, so a slow handler does not block
            // other writers.
            LogAppendedEvent?.Invoke(line);
        }

        public void WriteToLog(Exception ex)
        {
            WriteToLog(EventLogEntryType.Error, ex?.ToString());
        }

        public void WriteDebugLog(EventLogEntryType type, string message)
        {
            if (DebugMode)
                WriteToLog(type, message);
        }

        public void Flush()
        {
            lock (sync)
            {
                if (pending.Length == 0)
                    return;
                try
                {
                    Directory.CreateDirectory(LogFolder);
                    // The date is taken at flush time, so lines buffered before midnight go into
                    // the next day's file.
                    string name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
                    File.AppendAllText(Path.Combine(LogFolder, $"{name}_{DateTime.Now:yyyyMMdd}.log"), pending.ToString());
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // Cleared even when the write failed, so those lines are dropped.
                pending.Clear();
            }
        }
    }
}
