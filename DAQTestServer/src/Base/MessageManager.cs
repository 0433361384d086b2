/*
 * Keeps an in-memory, numbered list of the server's instant messages and from time to time appends
 * new ones to a monthly text file. AppendMessage adds under the writer lock and trims the list to
 * the newest 2000 entries. GetMessage reads a range by message number or by time under the reader
 * lock. As an IExecutable, OnExecute is driven by a running counter and flushes every 600th call.
 * lastWriteMessageNo remembers the last message written, so each message is written once, provided
 * it is still in memory when the flush runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;

using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.Log;

namespace MelviRix.Server.Base
{
    public class MessageManager : MelviRix.Data.Engine.IExecutable
    {
        private static MessageManager messageManager;
        
        public static MessageManager Manager
        {
            get
            {
                if (messageManager == null)
                {
                    messageManager = new MessageManager();
                }

                return messageManager;
            }
        }

        /// <summary>
        /// Capacity of the in-memory list: adding the 2001st message drops the oldest, so readers
        /// can only reach the most recent 2000.
        /// </summary>
        private int maxMessageNum = 2000;
        private List<InstantMessage> messages = new List<InstantMessage>();

        private ReaderWriterLock rwLock = new ReaderWriterLock();

        /// <summary>
        /// A value of -1 means nothing has been written yet, so the first flush asks for numbers
        /// from 0, which GetMessage clamps up to the oldest stored message.
        /// </summary>
        private long lastWriteMessageNo = -1;

        private MessageManager()
        {
        }

        public void AppendMessage(InstantMessageCode code, params object[] args)
        {
            using (new WriterLockWrapper(this.rwLock, GlobalSetting.LockTimeout))
            {
                messages.Add(InstantMessage.Alloc(code, args));

                if (messages.Count > maxMessageNum)
                {
                    messages.RemoveAt(0);
                }
            }
        }

        public void AppendMessage(long objectID, InstantMessageCode code, params object[] args)
        {
            using (new WriterLockWrapper(this.rwLock, GlobalSetting.LockTimeout))
            {
                messages.Add(InstantMessage.Alloc(objectID, code, args));

                if (messages.Count > maxMessageNum)
                {
                    messages.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Clamps the requested numbers to those in memory and copies the inclusive range, where a
        /// negative start or end means the newest message. The index arithmetic relies on stored
        /// messages having consecutive numbers. Example: with stored numbers 100..2099, start 50
        /// and end -1 become 100 and 2099, giving indexes 0..1999. Start -1 with end -1 returns
        /// only message 2099.
        /// </summary>
        public void GetMessage(long start, long end, out List<InstantMessage> messageList)
        {
            using (new ReaderLockWrapper(this.rwLock, GlobalSetting.LockTimeout))
            {
                messageList = new List<InstantMessage>();

                if (this.messages.Count > 0)
                {
                    long startNo = this.messages[0].MessageNo;
                    long endNo = this.messages[this.messages.Count - 1].MessageNo;

                    if (start < 0)
                    {
                        start = endNo;
                    }
                    else if (start < startNo)
                    {
                        start = startNo;
                    }

                    if (end < 0)
                    {
                        end = endNo;
                    }
                    else if (end < startNo)
                    {
                        end = startNo;
                    }
                    else if (end > endNo)
                    {
                        end = endNo;
                    }

                    int index = (int)(start - startNo);
                    int maxIndex = index + (int)(end - start);

                    for (; index <= maxIndex; index++)
                    {
                        messageList.Add(this.messages[index]);
                    }
                }
            }
        }

        public void GetMessage(DateTime startTime, out List<InstantMessage> messageList)
        {
            using (new ReaderLockWrapper(this.rwLock, GlobalSetting.LockTimeout))
            {
                messageList = this.messages.Where(m => m.Time >= startTime).ToList();
            }
        }

        /// <summary>
        /// Holds the reader lock across both the read and the file write. The nested GetMessage
        /// takes the same reader lock again, which ReaderWriterLock allows on the same thread.
        /// </summary>
        public void WriteMessageToLogFile()
        {
            using (new ReaderLockWrapper(this.rwLock, GlobalSetting.LockTimeout))
            {
                List<InstantMessage> msgs;

                GetMessage(lastWriteMessageNo + 1, -1, out msgs);

                if (msgs.Count > 0)
                {
                    WriteMessageToLogFile(msgs);
                    lastWriteMessageNo = msgs[msgs.Count - 1].MessageNo;
                }
            }
                
        }

        /// <summary>
        /// Opens the file for the message's year and month in append mode once per message, so
        /// messages from different months go to different files. Any I/O error is printed to the
        /// console and ends the loop for this batch.
        /// </summary>
        private void WriteMessageToLogFile(List<InstantMessage> msgs)
        {
            try
            {
                // The program folder: under Mono the main module is the runtime, not this program.
                string logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log") + "/";

                foreach (InstantMessage msg in msgs)
                {
                    using (FileStream stream = File.Open(logFolder + "DAQTestServer_" + msg.Time.ToString("yyyy-MM") + "_Message.txt", FileMode.Append, FileAccess.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            string logMsg = MakeLogMessageString(msg);
                            writer.WriteLine(logMsg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Builds a tab-separated line of time, type and text, with the numeric code appended and
        /// padded to three digits; for example, code 7 gives "(007)".
        /// </summary>
        private string MakeLogMessageString(InstantMessage msg)
        {
            string ret = msg.Time.ToString("MM/dd HH:mm:ss") + "\t" + 
                msg.Type.ToString() + "\t" + 
                msg.Message +
                string.Format("({0:000})", (int)msg.Code);

            return ret;
        }

        /// <summary>
        /// Flushes on every count divisible by 600, including count 0.
        /// </summary>
        public void OnExecute(long count)
        {
            if (count % 600 == 0)
            {
                WriteMessageToLogFile();
            }
        }
    }
}
