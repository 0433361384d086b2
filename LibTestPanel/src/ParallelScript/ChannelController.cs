/*
 * Writes values to channels of one test on the test server for parallel scripts, addressing a
 * channel either by index or by the tag comment found in the attached data provider. Setup may be
 * called at any time, including with null, and the lock guards the provider reference between
 * setup and lookups. Each write goes through TestServiceExecutor; a success is echoed to the
 * console, and a failure is both echoed and logged.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.TestServer;
using System;

namespace MelviRix.Test.Panel.ParallelScript
{
    public class ChannelController : Script.Parallel.Toolkits.IChannelController
    {
        private IDataProvider _dataProvider;
        private long _testId;
        private object _lockObject = new object();

        public ChannelController(long testId)
        {
            _testId = testId;
            _dataProvider = null;
        }

        public void Setup(IDataProvider dataProvider)
        {
            lock (_lockObject)
            {
                this._dataProvider = dataProvider;
            }
        }

        public bool OutputCh(string chName, double value)
        {
            bool ret = false;
            lock (_lockObject)
            {
                // Lookup and write both run inside the lock; the nested OutputCh takes the same
                // lock again, which a C# lock allows on the same thread.
                int chIndex = GetTagIndex(chName);
                if (chIndex >= 0)
                {
                    ret = OutputCh(chIndex, value);
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Can't find the output channel: {0}.", chName));
                }
            }
            return ret;
        }
        public bool OutputCh(int chIndex, double value)
        {
            ErrorCode err;
            bool ret = false;
            // Success below is judged by the return code of the executor call.
            var errWrite = TestServiceExecutor.Execute(
                    client =>
                    {
                        err = client.WriteTestData(_testId, chIndex, value);
                    });
            // The tag name only feeds the messages; it stays empty when no provider is set or the
            // index is outside Tags.
            string tagName = "";
            lock (_lockObject)
            {
                if (_dataProvider != null && chIndex < _dataProvider.Tags.Count && chIndex >= 0)
                {

                    tagName = _dataProvider.Tags[chIndex].tagComment;
                }
            }
            if (errWrite == ErrorCode.E_NONE)
            {
                ret = true;
                Console.WriteLine("通道输出成功, 通道序号:{0}, 通道名:{1}, 值:{2}",
                                          chIndex, tagName, value);
            }
            else
            {
                Console.WriteLine("通道输出失败, 通道序号:{0}, 通道名:{1}, 值:{2}",
                                          chIndex, tagName, value);

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                       string.Format("Failed to write data to test. chIndex:{0}, value:{1}", chIndex, value));
            }

            return ret;
        }



        /// <summary>
        /// Returns the first channel whose tagComment equals the name exactly (case-sensitive), or
        /// -1 when none matches or no provider is set; the loop stops as soon as ret is set.
        /// </summary>
        private int GetTagIndex(string tagName)
        {
            int ret = -1;
            if (_dataProvider != null)
            {
                for (int i = 0; ret < 0 && i < _dataProvider.TagNum; i++)
                {
                    if (tagName == _dataProvider.Tags[i].tagComment)
                    {
                        ret = i;
                    }
                }
            }
            return ret;
        }
    }
}
