using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Log;

namespace MelviRix.Driver
{/// <summary>
/// Soloist pressure 2way(2SP) gauge device client driver.
/// </summary>
	public class MT300 : DeviceCommBase
	{
        /// <summary>
        /// Not read anywhere in this file; the channel reports five decimal places, not this value.
        /// </summary>
        public const int valueDeciPos = 4;

        private string devSerialNo = "";
        private IComm tmComm;
        /// <summary>
        /// Maps the upper-case unit token the gauge returns to the display spelling used on the
        /// channel, for example "KPA" to "kPa" and "MMH2O20" to "mmH2O@20C".
        /// </summary>
        private Dictionary<string, string> unitDict;


        //コンストラクタ
        public MT300()
        {
            // Runs before anything else so later calls can locate the helper assemblies.
            DriverHelper.SetupDllPath();

            unitDict = new Dictionary<string, string>();
            unitDict.Add("PA", "Pa");
            unitDict.Add("HPA", "hPa");
            unitDict.Add("KPA", "kPa");
            unitDict.Add("MPA", "MPa");
            unitDict.Add("MBAR", "mbar");
            unitDict.Add("BAR", "bar");
            unitDict.Add("ATM", "atm");
            unitDict.Add("MMH2O4", "mmH2O@4C");
            unitDict.Add("MMH2O20", "mmH2O@20C");
            unitDict.Add("INH2O4", "inH2O@4C");
            unitDict.Add("INH2O20", "inH2O@20C");
            unitDict.Add("FTH2O4", "ftH2O@4C");
            unitDict.Add("FTH2O20", "ftH2O@20C");
            unitDict.Add("MMHG", "mmHg");
            unitDict.Add("INHG", "inHg");
            unitDict.Add("GFCM2", "gf/cm2");
            unitDict.Add("KGFCM2", "kgf/cm2");
            unitDict.Add("PSI", "psi");
            unitDict.Add("TORR", "Torr");
        }


        /// <summary>Connect to device.</summary>
        /// <param name="comm">The comm object.</param>
        /// <param name="reconnect">Whether a reconnection or not.</param>
        /// <param name="configRecipe">The configRecipe byte data that assigned on recipe file, null if not assigned.</param>
        /// <returns>Succeed or not.</returns>
		public override bool Connect(IComm comm, bool reconnect, byte[] configRecipe = null)
		{
            // A fresh client is created on every connect; the comm argument is not used, so all
            // traffic goes through this field.
            tmComm = new SyncTMComm();

			bool success = false;

            if (_commParam != null)
            {
                //通信設定。
                _commParam.CommType = CommType.Ethernet_VXI11;
                // The VXI-11 address is taken from the Ethernet host entered in the data source
                // settings, so SetConfig must have run before Connect.
                _commParam.VXI11.Address = _commParam.Ethernet.Host;
                // Trims one trailing byte from each response, presumably the line terminator.
                _commParam.TMTrimTailSize = 1;
                (tmComm as SyncTMComm).Setup(_commParam, 5000);
                success = true;
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "_commParam is null.");
            }


			//デバイス接続
            if (success)
            {
                success = tmComm.Open();
            }

            if (success)
            {
                string response = "";
                // The identity reply is a comma-separated list; the second field must equal
                // "MT300" exactly, or the connection is refused.
                success = SendAndRecv(tmComm, "*IDN?", out response);

                if (success)
                {
                    //応答確認
                    string[] tokens = response.Split(new char[] { ',' });
                    // With two fields or fewer, success keeps the value from the query, so a short
                    // reply is accepted without a model check.
                    if (tokens.Length > 2)
                    {
                        success = tokens[1] == "MT300";
                    }
                    // The serial number is stored only when at least four fields come back;
                    // otherwise ReadBasicInfo reports an empty string.
                    if (tokens.Length > 3)
                    {
                        devSerialNo = tokens[2];
                    }
                }

                if (!success)
                {
                    // The session is closed on a failed identity check, so a rejected device is
                    // not left open.
                    tmComm.Close();
                }
                else
                {
                    //リモートコントロールON。
                    SendOneLineString(tmComm, ":COMMUNICATE:REMOTE ON");
                }
            }

			if (success)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to connect MT300 device.");
			}
			else
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Failed to connect MT300 device.");
			}

			return success;
		}


		/// <summary>Disconnect from device.</summary>
		/// <param name="comm">The comm object.</param>
		/// <returns>Succeed or not.</returns>
		public override bool Disconnect(IComm comm)
		{
            //リモートコントロールOFF。
            SendOneLineString(tmComm, ":COMMUNICATE:REMOTE OFF");

            //接続解除。
            tmComm.Close();

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Succeed to disconnect MT300 device.");
			return true;
		}


		/// <summary>Set the config data what recorded by PowerTrace.</summary>
		/// <param name="comm">The comm object.</param>
		/// <param name="param">The communication parameters what recorded in PowerTrace rcp file.</param>
		/// <param name="interval">The recording interval what recorded in PowerTrace rcp file.(unused)</param>
		/// <param name="channels">The recorded channel information.</param>
		/// <returns>Succeed or not.</returns>
		public override bool SetConfig(IComm comm, CommParam param, TimeSpan interval, List<ChannelInfo> channels)
		{
			// Only stores the values; the connection is not opened until Connect is called.
			_commParam = param;
			_channels = channels;

			return true;
		}


		/// <summary>Get driver information.</summary>
		/// <param name="devTypes">Explanatory text in the Type pull-down in DataSource tab in PowerTrace software.</param>
		/// <param name="portNos">Port number candidates list in Port pull-down in DataSource tab in PowerTrace software.</param>
		/// <param name="configUrl">The URL of the device web top page. "{0}" is replaced by the device IP address.</param>
		/// <param name="id">Driver Id registered in the registration number management table. If it is -1, assume it meant unused.</param>
		/// <returns>Succeed or not.</returns>
		public override bool GetDriverInfo(out string[] devTypes, out ushort[] portNos, out string configUrl, out int id)
		{
			devTypes = new string[] { "YOKOGAWA-MT300" };
			portNos = new ushort[1] { 0 };
			// "{0}" is replaced by the device address, giving the device's web page.
			configUrl = @"http://{0}";
			id = 40056;
			return true;
		}


		/// <summary>Read device hardware informations.</summary>
		/// <param name="comm">The comm object.</param>
		/// <param name="serialNo">The serial number of the device.</param>
		/// <param name="interval">The recording interval, assigned on the device.</param>
		/// <param name="fifoMode">FIFOMode.</param>
		/// <param name="timeCalib">Whether to use device internal time or not. set true to digital logger.</param>
		/// <returns>Succeed or not.</returns>
		public override bool ReadBasicInfo(IComm comm, out string serialNo, out TimeSpan interval, out bool fifoMode, out bool timeCalib)
		{
            serialNo = devSerialNo;
            // A fixed 100 ms recording interval is reported.
            interval = new TimeSpan(0, 0, 0, 0, 100);
            fifoMode = false;
            timeCalib = false;

			return true;
		}


		/// <summary>Read device channel setting informations.</summary>
		/// <param name="comm">The comm object.</param>
		/// <param name="channels">The channel setting informations.</param>
		/// <returns>Succeed or not.</returns>
		public override bool ReadChannelInfo(IComm comm, out List<ChannelInfo> channels)
		{
			// kPa is the default if the unit query fails.
			string unit = "kPa";
			string deviceUnit;
            if (SendAndRecv(tmComm, ":SENSe:UNIT?", out deviceUnit))
            {
                // The reply is expected as "<header> <unit>"; the token after the first space,
                // with any newline removed, is looked up. A reply without a space throws, and an
                // unknown unit leaves the channel unit empty.
                unit = ConvertUnit(deviceUnit.Split(' ')[1].Replace("\n", ""));
            }

            channels = new List<ChannelInfo>();

			ChannelInfo channel = new ChannelInfo()
			{
				no = 1,
				tagNo = "Pressure",
				tagComment = "Pressure",
				decimalPoint = 5,
				min = 0,
				max = 400,
				unit = unit,
				type = 264,
			};
			channels.Add(channel);
			return true;
		}


		/// <summary>Read data from the device.</summary>
		/// <param name="comm">The comm object.</param>
		/// <param name="dataTime">The time of dataDict.</param>
		/// <param name="dataDict">The read data. ex){CH1=>23.45}</param>
		/// <param name="configChanged">Whether the hardware setting has been changed or not on device.</param>
		/// <param name="sessionChanged">Whether the device session has been changed or not.</param>
		/// <returns>Succeed or not.</returns>
		public override bool ReadData(IComm comm, out DateTime dataTime, out Dictionary<int, List<double>> dataDict, out bool configChanged, out bool sessionChanged)
		{
            // The time is left at DateTime.MinValue, so the caller must timestamp the reading
            // itself.
            DateTime readTime = DateTime.MinValue;
            Dictionary<int, List<double>> readDataDict = new Dictionary<int, List<double>>();
            configChanged = false;
            sessionChanged = false;
            string value;
            double dvalue = 0d;
            bool success = SendAndRecv(tmComm, ":MEASURE:PRESSURE?", out value);
            if(success)
            {
                // Takes the token after the first space as the number. A reply without a space
                // throws here instead of returning false.
                success = double.TryParse(value.Split(' ')[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dvalue);
            }

            if (success)
            {
                // On failure, the dictionary is returned empty rather than null.
                readDataDict.Add(1, new List<double>() { dvalue });
            }

            if (!success)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "ReadData failed in MT300.ReadData()");
            }

            dataTime = readTime;
            dataDict = readDataDict;

            return success;
		}


		/// <summary>Write data to the device.</summary>
		/// <param name="comm">The comm object.</param>
		/// <param name="dataDict">The write data. ex){CH1=>23.45}</param>
		/// <returns>n/a</returns>
		public override int WriteData(IComm comm, Dictionary<int, double> dataDict)
		{
			// The gauge is read-only; this always writes nothing.
			return 0;
		}

        private bool SendAndRecv(IComm comm, string command, out string dataValue)
        {
            dataValue = "";
            bool success = SendOneLineString(comm, command);
            if (success)
            {
                success = RecvOneLineString(comm, out dataValue);
            }
            return success;
        }

        private bool SendOneLineString(IComm comm, string command)
        {
            return comm.SendString(command + "\n");
        }

        private bool RecvOneLineString(IComm comm, out string dataValue)
        {
            return comm.RecvString(out dataValue);
        }

        private string ConvertUnit(string biggerUnit)
        {
            // The lookup is case-sensitive, so the token must match the upper-case keys.
            if (unitDict.Keys.Contains(biggerUnit))
            {
                return unitDict[biggerUnit];
            }
            else
            {
                // An empty string means the unit was not recognised.
                return "";
            }
        }
    }
}
