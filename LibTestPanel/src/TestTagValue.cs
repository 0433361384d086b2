/*
 * Collects one tag's samples over a fixed time window that starts at the provider's latest sample,
 * then reports their average, maximum and minimum. Setup locates the tag and fixes the window;
 * UpdateData is polled until the provider has passed the window's end, reads valid samples once
 * and closes the window; the Get methods then read the collected list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Test.Panel
{
    class TestTagValue
    {
        #region TagIndex

        public string TagName { get; private set; }
        public int TagIndex { get; private set; }
        #endregion

        #region Fields
        
		private IDataProvider dataProvider;
		/// <summary>
		/// Window bounds as sample numbers; -1 means no open window, either before Setup or after
		/// UpdateData has harvested it.
		/// </summary>
		private long calcStartNo;
		private long calcEndNo;
		/// <summary>
		/// Window length in the provider's time unit, turned into a sample count by Setup.
		/// </summary>
		private double calcTimeSpan;
		private List<double> valueList;

        #endregion
        #region Constructors

        /// <summary>
        /// Default window of 5.0; TagIndex starts at 0 until Setup looks the tag up.
        /// </summary>
        public TestTagValue(string tagName, double calcTime = 5.0)
        {
            this.TagName = tagName;
			this.calcTimeSpan = calcTime;
			this.dataProvider = null;
			this.calcStartNo = -1;
			this.calcEndNo = -1;
			this.TagIndex = 0;
			this.valueList = new List<double>();
        }

        #endregion

        #region Methods

        public bool Setup(IDataProvider provider)
		{
			this.dataProvider = provider;
            this.TagIndex = GetTagIndex(provider, this.TagName);
			this.calcStartNo = provider.NextNo - 1;
			// The sample count is rounded up: a 5.0 window at interval 0.5 gives 10, so with
			// NextNo 100 the window runs from 99 to 109, eleven samples inclusive.
			this.calcEndNo = this.calcStartNo + (int)System.Math.Ceiling(this.calcTimeSpan / provider.Interval);
			this.valueList.Clear();

			// False when no tag has this name; the window is still set.
			return this.TagIndex >= 0;
		}

		public bool UpdateData()
		{
			bool ret = false;

			// Waits until NextNo exceeds calcEndNo, i.e. the last sample in the window has been
			// produced.
			if (this.dataProvider != null && this.calcStartNo >= 0 && this.calcEndNo >= 0 && this.dataProvider.NextNo > this.calcEndNo)
			{
				var chObj = this.dataProvider.GetChannel(this.TagIndex);
				if (chObj != null)
				{
					double val;
					DataStatus status;
					byte qf;
					for (long dataNo = this.calcStartNo; dataNo <= this.calcEndNo; dataNo++)
					{
						chObj.GetData(dataNo, out val, out status, out qf);
						// Samples whose status is not Valid are left out, so the list may hold
						// fewer values than the window spans.
						if (status == DataStatus.Valid)
						{
							this.valueList.Add(val);
						}
					}
				}

				// Closes the window so later calls return false until Setup opens a new one.
				this.calcStartNo = -1;
				this.calcEndNo = -1;
				ret = true;
			}

			return ret;
		}

		public bool GetTagAvgValue(out double avg)
		{
			var ret = false;

			avg = 0;
			// Each Get method returns false and 0 when no valid sample was collected.
			if (this.valueList.Count > 0)
			{
				avg = this.valueList.Average();
				ret = true;
			}

			return ret;
		}

		public bool GetTagMaxValue(out double max)
		{
			var ret = false;

			max = 0;
			if (this.valueList.Count > 0)
			{
				max = this.valueList.Max();
				ret = true;
			}

			return ret;
		}

		public bool GetTagMinValue(out double min)
		{
			var ret = false;

			min = 0;
			if (this.valueList.Count > 0)
			{
				min = this.valueList.Min();
				ret = true;
			}

			return ret;
		}

        #endregion

        #region Privates
        private static int GetTagIndex(IDataProvider provider, string tagName)
        {
            int index = -1;
            if (provider != null)
            {
                // The first tag whose tagComment equals the name wins; -1 when none matches or
                // provider is null.
                for (int i = 0; index < 0 && i < provider.TagNum; ++i)
                {
                    if (provider.Tags[i].tagComment == tagName)
                    {
                        index = i;
                    }
                }
            }

            return index;
        }
        #endregion
    }
}
