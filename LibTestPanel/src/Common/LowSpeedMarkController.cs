/*
 * Keeps a per-pane local cache of test marks, which are labels tied to data numbers, and mirrors
 * mark changes to the test server through TestServiceExecutor. AddMark writes only to the server,
 * so a new mark reaches the cache when UpdateMarks pulls it back; ModifyMark and RemoveMark change
 * the cache first and then the server. UpdateMarks reads incrementally from the stored read
 * position and keeps only marks whose monitorGroupNo equals _intervalIndex + 1. After that it
 * raises OnMarkUpdated with a mark-number range. Server calls use the test id stored by
 * Initialize, which also resets the read position and the cache.
 */
using MelviRix.Data.Core;
using MelviRix.TestServer;
using MelviRix.Message;
using System.Collections.Generic;
using System.Linq;
using System;

namespace MelviRix.Test.Panel.Common
{
    public class LowSpeedMarkController
    {
        /// <summary>
        /// Set only by Initialize, so before that call every server request uses 0.
        /// </summary>
        private long _testId;
        /// <summary>
        /// Zero-based pane index; the matching monitor group number is one higher, e.g. index 0
        /// keeps marks with monitorGroupNo 1.
        /// </summary>
        private int _intervalIndex;
        /// <summary>
        /// Start index for the next server read; -1 until a non-empty read moves it to the returned
        /// endIndex + 1.
        /// </summary>
        private int _readMarkNo;
        private MarkContainer _markContainer;

        /// <summary>
        /// Public delegate field, called with this controller and a minimum and maximum mark number
        /// after UpdateMarks or LoadAllMarks fills the cache.
        /// </summary>
        public UpdateMarkHandler OnMarkUpdated;

        public LowSpeedMarkController(int intervalIndex = 0)
        {
            _intervalIndex = intervalIndex;
            _readMarkNo = -1;
            _markContainer = new MarkContainer();
        }


        /// <summary>
        /// Resets the read position to -1 and replaces the cache, so the next UpdateMarks reads
        /// from the start again for the new test.
        /// </summary>
        public void Initialize(long testId)
        {
            _testId = testId;
            _readMarkNo = -1;
            _markContainer = new MarkContainer();

        }

        /// <summary>
        /// Sends the new mark to the server only, with MarkNo -1; the local cache is untouched
        /// until UpdateMarks reads it back.
        /// </summary>
        public ErrorCode AddMark(IDataProvider dataProvider, long dataNo, int monitorGroupNo, string mark, out DataMark dataMark, long groupMask = -1)
        {
            // A negative dataNo marks the latest sample, NextNo - 1.
            long markNowDataNo = dataProvider.NextNo - 1;
            if (dataNo >= 0)
            {
                markNowDataNo = dataNo;
            }
            // Data time is origin plus Interval seconds per sample, e.g. Interval 0.5 at data
            // number 10 gives OriginTime + 5 s.
            DateTime time = dataProvider.OriginTime.AddSeconds(dataProvider.Interval * markNowDataNo);

            dataMark = new DataMark();
            dataMark.MarkNo = -1;
            dataMark.dataNo = markNowDataNo;
            dataMark.dataTime = time;
            dataMark.groupMask = groupMask;
            dataMark.time = DateTime.Now;
            dataMark.label = mark;
            dataMark.monitorGroupNo = monitorGroupNo;
            // An out parameter cannot be used inside a lambda, so the mark is copied to a local
            // first.
            var data = dataMark;
            return TestServiceExecutor.Execute(client => client.AppendTestMark(_testId, data));
        }

        public ErrorCode RemoveMark(int monitorGroupNo, long groupMask, long startDataNo, long endDataNo)
        {     
            // テストサーバのMarkをクリアするだけだと、こちらのパネルにすでに反映して
            // しまっている水位線が消えないので、サーバから読み込んだデータも消去する
            _markContainer.DeleteMarks(groupMask, startDataNo, endDataNo);

            // The local delete has already happened, so it stays even when this server call fails.
            return TestServiceExecutor.Execute(client => client.DeleteTestMark(_testId, monitorGroupNo, groupMask, startDataNo, endDataNo));
        }

        /// <summary>
        /// Recomputes dataTime from the mark's data number and stamps the edit time before storing
        /// the mark locally and on the server.
        /// </summary>
        public ErrorCode ModifyMark(DataMark mark, IDataProvider dataProvider)
        {
            DateTime dataTime = DateTime.MinValue;
            dataProvider.GetTime(mark.dataNo, out dataTime);
            mark.dataTime = dataTime;
            mark.time = DateTime.Now;

            // The cache is updated before the server call, so a server failure leaves the local
            // change in place.
            _markContainer.AppendOrUpdateMark(mark);  // すでに入っていれば更新、なければ追加する

            return TestServiceExecutor.Execute(client => client.AppendTestMark(_testId, mark));
        }

        /// <summary>
        /// Fetches all marks from _readMarkNo onward, with end -1, and merges this pane's marks
        /// into the cache.
        /// </summary>
        public ErrorCode UpdateMarks()
        {
            ErrorCode errorCode = ErrorCode.Success;
            List<DataMark> markList;
            int startIndex = _readMarkNo;
            int endIndex = -1;
            errorCode = GetTestMark(_testId, ref startIndex, ref endIndex, out markList);
            if (errorCode == ErrorCode.Success)
            {
                if (markList != null && markList.Count > 0)
                {
                    // The position advances even if none of the marks belong to this pane, so they
                    // are not fetched again; e.g. start 5 and returned endIndex 9 make the next
                    // read begin at 10.
                    _readMarkNo = endIndex + 1;  // GetTestMark()で変更された値を用いて更新し、endIndexの次から読み込むように記録しておく

                    markList = markList.Where(m => m.monitorGroupNo == _intervalIndex + 1).ToList();  // このペインの監視番号
                    if (markList.Any())
                    {
                        for (int i = 0; i < markList.Count; i++)
                        {
                            _markContainer.AppendOrUpdateMark(markList[i]);
                        }

                        // The range covers only the marks just read, not the whole cache.
                        var min = markList.Select(m => m.MarkNo).Min();
                        var max = markList.Select(m => m.MarkNo).Max();
                        if (OnMarkUpdated != null)
                        {
                            OnMarkUpdated(this, min, max);
                        }
                    }
                }
            }
            return errorCode;
        }

        /// <summary>
        /// Copies the ref values into locals for the lambda and writes the outputs back only on
        /// success; on failure startIndex and endIndex keep their values and marks stays null.
        /// </summary>
        private ErrorCode GetTestMark(long testId, ref int startIndex, ref int endIndex, out List<DataMark> marks)
        {
            marks = null;
            List<DataMark> markList = null;
            int s = startIndex;
            int e = endIndex;

            var result = TestServiceExecutor.Execute(client => client.GetTestMark(testId, ref s, ref e, out markList));  // ref引数はラムダ式内で使用できないのでローカル変数を経由する
            if (result == ErrorCode.Success)
            {
                startIndex = s;
                endIndex = e;
                marks = markList;
            }
            return result;
        }

        /// <summary>
        /// Merges this pane's marks from a saved display setting into the cache.
        /// </summary>
        public void LoadAllMarks(DisplaySetting displaySetting)
        {
            if (displaySetting != null)
            {
                foreach (DataMark mark in displaySetting.dataMarks.Values)
                {
                    if (mark.monitorGroupNo == _intervalIndex + 1)  // このペインの監視番号
                    {
                        _markContainer.AppendOrUpdateMark(mark);
                    }
                }
            }

            // Fires whenever the cache holds marks, even when the setting was null and nothing was
            // added.
            if (_markContainer.MarkNum > 0 && OnMarkUpdated != null)
            {
                OnMarkUpdated(this, _markContainer.MinMarkNo, _markContainer.MaxMarkNo);
            }

        }

        public List<DataMark> GetAllMarks()
        {
            return _markContainer.GetAllMarks();
        }

        public bool GetMark(int markNo, out DataMark dataMark)
        {
            return _markContainer.GetMark(markNo, out dataMark);
        }

        public int GetMinMarkNo()
        {
            return _markContainer.MinMarkNo;
        }

        public int GetMaxMarkNo()
        {
            return _markContainer.MaxMarkNo;
        }

        /// <summary>
        /// Uses a DisplaySetting as the store for marks keyed by mark number.
        /// </summary>
        class MarkContainer
        {
            private DisplaySetting _displaySetting;

            public int MarkNum
            {
                get
                {
                    if (_displaySetting == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return _displaySetting.GetMarkNum();
                    }
                }
            }

            /// <summary>
            /// Returns the first key of dataMarks, or -1 when there are none; this is the smallest
            /// number only if dataMarks enumerates in key order, and MaxMarkNo takes the last key
            /// in the same way.
            /// </summary>
            public int MinMarkNo
            {
                get
                {
                    if (_displaySetting == null || !_displaySetting.dataMarks.Any())
                    {
                        return -1;
                    }
                    else
                    {
                        return _displaySetting.dataMarks.First().Key;
                    }
                }
            }

            public int MaxMarkNo
            {
                get
                {
                    if (_displaySetting == null || !_displaySetting.dataMarks.Any())
                    {
                        return -1;
                    }
                    else
                    {
                        return _displaySetting.dataMarks.Last().Key;
                    }
                }
            }

            public MarkContainer()
            {
                _displaySetting = new DisplaySetting(1, 1);
            }

            // 読み込んだマークを既存の記録に追加または更新する
            public void AppendOrUpdateMark(DataMark mark)
            {
                if (_displaySetting.GetMark(mark.MarkNo).MarkNo >= 0)  // 現在の記録に対象マーク番号が記録されていれば
                {
                    _displaySetting.AddMark(mark);
                }
                else                                                   // そうでなければ
                {
                    _displaySetting.SetMark(mark);
                }
            }


            public void DeleteMarks(long groupMask, long startDataNo, long endDataNo)
            {
                _displaySetting.DeleteMark(groupMask, startDataNo, endDataNo);
            }

            public List<DataMark> GetAllMarks()
            {
                return _displaySetting.dataMarks.Values.ToList<DataMark>();
            }

            /// <summary>
            /// dataMark is always assigned; the result is true only when the returned mark carries
            /// the requested number.
            /// </summary>
            public bool GetMark(int markNo, out DataMark dataMark)
            {
                dataMark = _displaySetting.GetMark(markNo);
                return dataMark.MarkNo == markNo;
            }
        }
    }
}
