/*
 * Turns a TestSetting into display strings for a test summary: name, category, product type,
 * sample number, and start and stop times. Values are read live on each get, from the setting
 * passed to the constructor or later swapped in with SetSetting.
 */
using MelviRix.Test.Base;
using MelviRix.Test.Logic;
using System;

namespace MelviRix.Test.Panel
{
  public class TestSummaryInfo
  {
    private TestSetting setting = null;

    public string TestName
    {
      get
      {
        return setting == null ? "" : setting.Name;
      }
    }

    public string TestCategory
    {
      get
      {
        // An empty category shows as "-", as a null setting does, while TestName gives an empty
        // string instead.
        return (setting == null || setting.Category.Length <= 0) ? "-" : setting.Category;
      }
    }

    public string TestProductType
    {
      get
      {
        return (setting == null || setting.ProductType.Length <= 0) ? "-" : setting.ProductType;
      }
    }

    public string TestSampleNo
    {
      get
      {
        return (setting == null || setting.SampleNo.Length <= 0) ? "-" : setting.SampleNo;
      }
    }

    public string TestStartTime
    {
      get
      {
        string value = "";
        // DateTime.MinValue marks an unset time and gives an empty string. Any other time is
        // written year-month-day with a 24-hour clock and seconds.
        if (setting != null && setting.StartTime != System.DateTime.MinValue)
        {
          value = setting.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        return value;
      }
    }

    public string TestStopTime
    {
      get
      {
        string value = "";
        if (setting != null && setting.EndTime != System.DateTime.MinValue)
        {
          value = setting.EndTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        return value;
      }
    }

    public TestSummaryInfo(TestSetting setting = null)
    {
      this.setting = setting;
    }

    public void SetSetting(TestSetting setting)
    {
      this.setting = setting;
    }
  }
}
