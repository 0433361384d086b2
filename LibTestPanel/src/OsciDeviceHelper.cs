/*
 * Builds oscilloscope controller and config objects from a device type given as a DeviceSetting
 * string, an integer code or an OsciDeviceType value. The overloads chain: the string is parsed to
 * an int, the int is converted to the enum through DeviceHelper, and the enum selects the concrete
 * controller class. MakeOsciConfig gives trigger oscilloscopes a waveform controller, reuses the
 * controller factory for other oscilloscopes, and returns null for any other device.
 */
using MelviRix.Test.Base;
using MelviRix.Osci;

namespace MelviRix.Test.Panel
{
	public class OsciDeviceHelper
	{
		/// <summary>
		/// 创建一个示波器控制实例
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public static IOsciController MakeOsciController(DeviceSetting dev)
		{
			// int.Parse throws on a null or non-numeric DeviceType, and the exception reaches the
			// caller.
			int tmp = int.Parse(dev.DeviceType);
			return MakeOsciController(tmp);
		}

		/// <summary>
		/// 创建一个示波器控制实例
		/// </summary>
		/// <param name="devType"></param>
		/// <returns></returns>
		public static IOsciController MakeOsciController(int devType)
		{
			OsciDeviceType tmp = DeviceHelper.ConvertDevType(devType);
			return MakeOsciController(tmp);
		}

		/// <summary>
		/// 创建一个示波器控制实例
		/// </summary>
		/// <param name="deviceType"></param>
		/// <returns></returns>
		public static IOsciController MakeOsciController(OsciDeviceType deviceType)
		{
			IOsciController tmp = null;
			if (deviceType == OsciDeviceType.WT5000)
			{
				tmp = new WT5000Controller();
			}
			else if (deviceType == OsciDeviceType.GPConn4000)
			{
				tmp = new PQController();
			}
			else
			{
				// Every type other than the two above, including unrecognised ones, falls back to
				// the generic controller.
				tmp = new OsciController(null);
			}

			return tmp;
		}

		/// <summary>
		/// 创建一个示波器控制实例
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public static IOsciConfig MakeOsciConfig(DeviceSetting dev)
		{
			int tmp = int.Parse(dev.DeviceType);
			return MakeOsciConfig(tmp);
		}

		/// <summary>
		/// 创建一个示波器控制实例
		/// </summary>
		/// <param name="devType"></param>
		/// <returns></returns>
		public static IOsciConfig MakeOsciConfig(int devType)
		{
			IOsciConfig tmp = null;
			// The trigger check runs first, so a code that passes both checks gets the waveform
			// controller.
			if (DeviceHelper.IsTriggerOscilloscopeDevice(devType))
			{
				tmp = new WaveformOsciController();
			}
			else if (DeviceHelper.IsOscilloscopeDevice(devType))
			{
				// The as cast yields null when the chosen controller does not implement
				// IOsciConfig.
				tmp = MakeOsciController(devType) as IOsciConfig;
			}
			else
			{
				tmp = null;
			}

			return tmp;
		}
	}
}
