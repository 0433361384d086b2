using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;

namespace MelviRix.Driver
{
	/// <summary>
	/// Runs the driver in the same order the recording software does: SetConfig, GetDriverInfo,
	/// Connect, basic and channel info, SetConfig again, then repeated reads and Disconnect.
	/// </summary>
	internal static class MT300SoloTest
	{
		internal static void TestMT300()
		{
            //Communication parameters what data source window set.
            CommParam cp = new CommParam();
            cp.CommType = CommType.Ethernet_VXI11;
            // A fixed address, so the gauge must be reachable at this host.
            cp.Ethernet.Host = "192.168.168.43";
            cp.ExtData = "";

            //When use the communicate library.
            IComm comm = null;

			//Create class instance.
			IDeviceComm driver = new MT300();

			//Set communication interface by calling SetConfig(except the driver creates socket objsect itself.).
			driver.SetConfig(comm, cp, new TimeSpan(0,0,1), null);

			//Get device infoemation(Casually assign to general variables)
			string[] devTypes;
			UInt16[] portNos;
			string configUrl;
			int id;
			driver.GetDriverInfo(out devTypes, out portNos, out configUrl, out id);

			//Connect.
			bool success = driver.Connect(comm, true, null);
			if (success)
			{
				//Get basic device information.
				string serialNo;
				TimeSpan interval;
				bool fifoMode, timeCalib;
				success = driver.ReadBasicInfo(comm, out serialNo, out interval, out fifoMode, out timeCalib);

				//Get channel information what the hardware has.
				List<ChannelInfo> channels = null;
				if (success)
				{
					success = driver.ReadChannelInfo(comm, out channels);
				}

				//Inform the channel information to IComm for internal processing.
				if (success)
				{
					// Calling SetConfig again hands the channel list to the driver, now with the
					// interval the device reported.
					driver.SetConfig(comm, cp, interval, channels);
				}

				//Loop reading data per the recording inteval.
				for (int i = 0; i < 1000; i++)
				{

					//Read data.
					DateTime dataTime; Dictionary<int, List<double>> dataDict; bool configChanged, sessionChanged;
					if (driver.ReadData(comm, out dataTime, out dataDict, out configChanged, out sessionChanged))
					{
						if (dataDict != null)
						{
							// FirstOrDefault().Value is null when the dictionary is empty, but a
							// successful read always adds channel 1.
							Console.Write("Time:{0}, ChNum:{1}, DataNum:{2},",
								System.DateTime.Now, dataDict.Count, dataDict.FirstOrDefault().Value.Count);

							//Write recorded data2.
							foreach (var item in dataDict)
							{
								// Channel numbers start at 1 while the list index starts at 0, so
								// channel 1 uses channels[0].
								int i1 = item.Key - 1;
								{
									double val = item.Value[0];
									// double.MaxValue and double.MinValue are treated as positive
									// and negative over-range markers.
									if (val == double.MaxValue)
									{
										Console.Write("{0}:+OVER,", channels[i1].tagNo);
									}
									else if (val == double.MinValue)
									{
										Console.Write("{0}:-OVER,", channels[i1].tagNo);
									}
									else
									{
										Console.Write("{0}:{1:F4},", channels[i1].tagNo, val);
									}
								}
							}
							Console.WriteLine("");

							Console.WriteLine("");
						}
					}

					//Wait.
					System.Threading.Thread.Sleep((int)interval.TotalMilliseconds);
				}

				//Disconnect.
				driver.Disconnect(comm);
			}
		}
	}
}
