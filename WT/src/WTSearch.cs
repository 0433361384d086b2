/*
 * Finds instruments on the network in the background and matches each to a model from the setting
 * files. StartBroadcastSearch stores the parallel name and port lists and launches a worker that
 * lists VXI11 hosts, queries each with *IDN? and adds matched devices under a lock.
 * GetSearchedDevices cancels the worker, waits up to three seconds for its finish event, and
 * returns a copy of what was found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using MelviRix.TMCTL;
using MelviRix.Data.Core;
using MelviRix.Log;


namespace MelviRix.Driver
{
	internal class WTSearch
	{
		#region Public methods

		/// <summary>
		/// Returns true as soon as the worker starts; results are only available through
		/// GetSearchedDevices.
		/// </summary>
		public bool StartBroadcastSearch(string[] driverNames, ushort[] driverPortNos)
		{
			driverNameList = driverNames.ToList();
			driverPortNoList = driverPortNos.ToList();
			devices.Clear();

			// use worker
			searchFinishEvent = new AutoResetEvent(false);
			searchWork = new BackgroundWorker();
			searchWork.WorkerSupportsCancellation = true;
			searchWork.DoWork += new DoWorkEventHandler(SearchWorkingThread);
			searchWork.RunWorkerAsync();

			LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start broadcast in WT.WTSearch.StartBroadcastSearch().");
			return true;
		}

		public List<DeviceBasicInfo> GetSearchedDevices()
		{
			// Stop searching
			this.StopBroadcastSearch();

			var retDev = new List<DeviceBasicInfo>();
			lock (lockObject)
			{
				devices.ForEach(d => retDev.Add(d));
			}

			return retDev;
		}

		private bool StopBroadcastSearch()
		{
			bool ret = false;

			if (searchWork != null)
			{
				searchWork.CancelAsync();
				// Waits at most 3000 ms; after that the list is copied with whatever the worker
				// has added so far.
				searchFinishEvent.WaitOne(3000);
				searchWork = null;
				ret = true;

				LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Start broadcast in WT.WTSearch.StopBroadcastSearch().");
			}

			return ret;
		}

		#endregion

		#region Private methods

		private bool TryReadDevInfo(TMCTLComm comm, int commType, string host, out DeviceBasicInfo dev)
		{
			dev = new DeviceBasicInfo();
			bool ret = false;
			if (comm.Open(host, commType, null))
			{
				string idnValue = "";
				// An empty *IDN? reply counts as failure; fields 1 and 2 are taken as model and
				// serial number, so at least three fields are required.
				ret = comm.QueryValue("*IDN?", out idnValue) && idnValue.Length > 0;
				if (ret)
				{
					var idnFields = idnValue.Split(new char[] { ',' });
					if (idnFields.Length > 2)
					{
						string devType = idnFields[1];
						string serialNo = idnFields[2];
						// Search matching driver
						string driverName = GetDriverName(devType);
						if (driverName.Length > 0)
						{
							dev.Name = driverName;
							dev.connection.host = host;
							dev.connection.port = GetDriverPortNo(driverName);
							dev.connection.extraInfo = serialNo;
							dev.connection.userName = "admin";
							dev.connection.userId = "";
							dev.connection.password = "";
						}
						else
						{
							ret = false;
						}
					}
					else
					{
						ret = false;
					}
				}
				// The connection is closed whenever it was opened, matched or not.
				comm.Close();
			}

			return ret;
		}


		#endregion


		#region Member variable

		/// <summary>
		/// Guards devices, which the worker appends to while GetSearchedDevices copies it.
		/// </summary>
		private object lockObject = new object();
		List<DeviceBasicInfo> devices = new List<DeviceBasicInfo>();

		private List<string> driverNameList = new List<string>();
		private List<UInt16> driverPortNoList = new List<UInt16>();

		BackgroundWorker searchWork;
		AutoResetEvent searchFinishEvent;

		#endregion

		private void SearchWorkingThread(object sender, DoWorkEventArgs args)
		{
			int commType = (int)CommType.VXI11;
			int addrIndex = 20;	// TCPIP::xxxxx
			TMCTLComm comm = new TMCTLComm();
			List<string> hostList = new List<string>();
			// A zero return from the host search is treated as success; cancellation is checked
			// between hosts.
			if (comm.SearchDevices(commType, addrIndex, out hostList) == 0)
			{
				for (int i = 0; i < hostList.Count && !searchWork.CancellationPending; i++)
				{
					string host = hostList[i];
					DeviceBasicInfo dev = new DeviceBasicInfo();
					if (TryReadDevInfo(comm, commType, host, out dev))
					{
						lock (lockObject)
						{
							devices.Add(dev);
						}
					}

				}
			}

			// Signalled at the end of every run so a waiting StopBroadcastSearch can return early.
			searchFinishEvent.Set();
		}

		/// <summary>
		/// The fixed prefix plus the exact model wins; otherwise series rules apply in order and a
		/// later match overwrites an earlier one. WT30 types are split by length, 6 characters for
		/// one entry and 7 for the other; a type matching nothing gives an empty name and the
		/// device is dropped.
		/// </summary>
		private string GetDriverName(string devType)
		{
			string ret = "";
			string defaultDriverName = "YOKOGAWA-";
			// Search matching Driver
			if (driverNameList.Contains(defaultDriverName + devType))
			{
				ret = defaultDriverName + devType;
			}
			else
			{
				if(devType.StartsWith("WT2") && driverNameList.Contains(defaultDriverName + "WT210"))
				{
					ret = defaultDriverName + "WT210";
				}
				if(devType.StartsWith("WT31") && driverNameList.Contains(defaultDriverName + "WT310"))
				{
					ret = defaultDriverName + "WT310";
				}
				if(devType.StartsWith("WT33") && driverNameList.Contains(defaultDriverName + "WT333"))
				{
					ret = defaultDriverName + "WT333";
				}
				if(devType.StartsWith("WT18") && driverNameList.Contains(defaultDriverName + "WT1800E"))
				{
					ret = defaultDriverName + "WT1800E";
				}
				if(devType.Length == 6 && devType.StartsWith("WT30") && driverNameList.Contains(defaultDriverName + "WT3000"))
				{
					ret = defaultDriverName + "WT3000";
				}
				if(devType.Length == 7 && devType.StartsWith("WT30") && driverNameList.Contains(defaultDriverName + "WT3000E"))
				{
					ret = defaultDriverName + "WT3000E";
				}
				if(devType.StartsWith("WT5") && driverNameList.Contains(defaultDriverName + "WT5000"))
				{
					ret = defaultDriverName + "WT5000";
				}
			}

			return ret;
		}

		private UInt16 GetDriverPortNo(string driverName)
		{
			UInt16 ret = 0;
			// Names and ports are parallel lists from GetDriverInfo; an unknown name gives port 0.
			int index = driverNameList.IndexOf(driverName);
			if (index >= 0)
			{
				ret = driverPortNoList[index];
			}

			return ret;
		}
	}

}
