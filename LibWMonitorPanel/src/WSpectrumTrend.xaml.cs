/*
 * Shows one or more amplitude spectra on the embedded trend graph, with frequency on the X axis.
 * Setup converts each tag's amplitudes to decibels, stores them in an in-memory provider with one
 * channel per tag and the frequency interval as sample spacing, and configures the display for
 * frequency labels with alarms and trip lines off. The graph turns dB back into amplitude through
 * the callback registered in the constructor. PrintToImage renders the graph to a bitmap or to a
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Graph.Trend;
using MelviRix.Log;

namespace MelviRix.Monitor
{
    /// <summary>
    /// XAML による Monitor で使用
    /// XAML での表示を実現するための独自WPFコントロール
    /// </summary>
    public partial class WSpectrumTrend : UserControl
    {
        public WSpectrumTrend()
        {
            InitializeComponent();


            // Gives the graph the reverse of CalcValueToDB, so its values can be shown as
            // amplitudes again.
            this.freqMonitor.SetCalcDBtoValueFunc(this.CalcDBtoValue);
            // Default frequency range; the four-argument overload replaces it before setup.
            this.freqMonitor.SetXAxisMinMax(1.0, 100000.0);
        }

        public void SetupSpectrumMonitor(double freqInterval, SpectrumTagData tag)
        {
            this.SetupSpectrumMonitor(freqInterval, new List<SpectrumTagData>() { tag });
        }

        /// <summary>
        /// SetupSpectrumMonitor
        /// </summary>
        /// <param name="tags"></param>
        public void SetupSpectrumMonitor(double freqInterval, List<SpectrumTagData> tags, double freqRangeMin, double freqRangeMax)
        {
            // The range is set before the data is loaded so the first display uses it.
            this.freqMonitor.SetXAxisMinMax(freqRangeMin, freqRangeMax);
            this.SetupSpectrumMonitor(freqInterval, tags);
        }

        public void SetupSpectrumMonitor(double freqInterval, List<SpectrumTagData> tags)
        {
            // A null or empty list, or any tag without an amplitude list, leaves the graph
            // unchanged without an error.
            if (tags != null && tags.Any())
            {
                if (tags.All(t => t.AmpList != null))
                {
                    int lineCount = tags.First().AmpList.Count();
                    for (int i = 1; i < tags.Count(); i++)
                    {
                        // Every tag must have as many lines as the first: lengths 512 and 256
                        // throw, since one zone list is shared by all channels.
                        if (tags[i].AmpList.Count() != lineCount)
                        {
                            throw new Exception("Input spectrum datas count is not same!");
                        }
                    }

                    IDataProvider dataProvider = this.CreateFreqMemDataProvider(freqInterval, tags);

                    // The provider's tags become the display's waves; the settings below are then
                    // overridden for frequency display.
                    DisplaySetting displaySettingFreq = DisplaySettingHelper.ConstructDisplaySetting(dataProvider, 2000, 50, LabelMode.Freq, false, true);

                    displaySettingFreq.labelMode = LabelMode.Freq;
                    displaySettingFreq.showAlarm = false;
                    displaySettingFreq.groups[0].waves.ToList().ForEach((w) =>
                        {
                            // Both trip settings are turned off for every wave in the first group.
                            w.yAxis.tripUse[0] = false;
                            w.yAxis.tripUse[1] = false;
                        });

                    displaySettingFreq.groups[0].zoneMode = 1;

                    this.freqMonitor.Setup(dataProvider, displaySettingFreq, 0);
                }
            }
        }

        public System.Drawing.Bitmap PrintToImage(int bmWidth = 1200, int bmHeight = 720)
        {
            return this.freqMonitor.PrintToImage(bmWidth, bmHeight);
        }

        /// <summary>
        /// グラフをファイルに保存
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="imageFormat"></param>
        /// <param name="bmWidth"></param>
        /// <param name="bmHeight"></param>
        /// <returns></returns>
        public bool PrintToImage(string filePath, System.Drawing.Imaging.ImageFormat imageFormat, int bmWidth = 1200, int bmHeight = 720)
        {
            // Returns false both when rendering gives no bitmap and when saving fails; only a
            // failure is logged.
            bool ret = false;
            try
            {
                System.Drawing.Bitmap bm = this.PrintToImage(bmWidth, bmHeight);
                if (bm != null)
                {
                    bm.Save(filePath, imageFormat);

                    ret = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Spectrum trend save image failed.");
                LogWriter.Instance.WriteToLog(ex);
            }

            return ret;
        }

        /// <summary>
        /// Puts all spectra into one memory block at time zero, so a line's position times
        /// freqInterval gives its frequency.
        /// </summary>
        private IDataProvider CreateFreqMemDataProvider(double freqInterval, List<SpectrumTagData> spectrumTagDatas)
        {
            long memblockTime = 0; //必ず0で作成
            List<TagInfo> tags = new List<TagInfo>();
            for (int t = 0; t < spectrumTagDatas.Count; t++)
            {
                SpectrumTagData tagData = spectrumTagDatas[t];
                // The tag index is zero-based while the channel number starts at 1, so the first
                // tag is channel 1.
                tags.Add(new TagInfo()
                {
                    index = (short)t,
                    tagNo = tagData.TagNo,
                    tagComment = tagData.TagComment,
                    decimalPoint = 2,
                    dataType = 1028,
                    channelInfo = new ChannelInfo()
                    {
                        no = t + 1,
                        decimalPoint = 2,
                        unit = "dB",
                        type = 260,
                        min = -60.0,
                        max = 10.0
                    }
                });
            }


            IDataProvider provider = new MemDataProvider(tags, memblockTime, DateTime.Now, freqInterval, 5000000, true, false);

            List<List<float>> ampsDB = new List<List<float>>();
            for (int i = 0; i < spectrumTagDatas.Count(); i++)
            {
                SpectrumTagData tagData = spectrumTagDatas[i];
                List<float> ampDBList = new List<float>();
                for (int j = 0; j < tagData.AmpList.Count(); j++)
                {
                    // Each amplitude is stored as dB: 10 gives 20 dB, 0.1 gives -20 dB, and 0
                    // gives negative infinity.
                    ampDBList.Add((float)this.CalcValueToDB(tagData.TagComment, tagData.AmpList[j]));
                }
                ampsDB.Add(ampDBList);
            }

            List<UInt16> zones = new List<UInt16>();
            // One zone entry of 0 per line, sized from the first tag; Setup has already checked
            // that every tag has this length.
            for (int j = 0; j < spectrumTagDatas.First().AmpList.Count(); j++)
            {
                zones.Add(0);
            }

            for (int i = 0; i < spectrumTagDatas.Count(); i++)
            {
                // Channel i receives tag i's data, in the same order as the TagInfo list above.
                provider.GetChannel(i).AppendData(memblockTime, ampsDB[i], zones);
            }

            return provider;
        }

        private double CalcDBtoValue(string tagComment, double db)
        {
            // Rounded to five decimals: -6 dB gives 10^(-0.3) = 0.50119; tagComment is not used.
            return System.Math.Round(System.Math.Pow(10, db / 20.0), 5);
        }

        private double CalcValueToDB(string tagComment, double amp)
        {
            // A negative amplitude gives NaN; tagComment is not used.
            double db = System.Math.Log10(amp) * 20.0;

            return db;
        }


    }



}
