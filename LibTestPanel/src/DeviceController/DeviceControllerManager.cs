/*
 * Gives test scripts proxy objects for the devices in a running test and passes their commands to
 * the test server. GetDeviceController picks a concrete proxy class from the requested interface
 * type. It first asks the server, through CheckDeviceFunctionType, whether the device supports
 * that interface. The proxies send each call back through ExecuteOnDeviceEx as command JSON.
 * ExecuteOnDeviceEx rebuilds the JSON reply into typed values, keyed by parameter name. Trigger
 * and oscilloscope controllers are not proxies: they are kept in fields and returned as they are.
 */
using MelviRix.DriverEx;
using MelviRix.DriverEx.OsciDevices;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.TestServer;
using MelviRix.Test.Script.Parallel;
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace MelviRix.Test.Panel.DeviceController
{
	/// <summary>
	/// Acts as both the channel that proxies send commands through and the factory that creates
	/// those proxies; each proxy it creates gets this instance as its channel.
	/// </summary>
	public class DeviceControllerManager : IRemoteDeviceControl, IDevControllerGetter
    {
		/// <summary>
		/// Passed as the first argument of every server call this class makes.
		/// </summary>
		private readonly long _testId;
		/// <summary>
		/// Returned as is by both GetDeviceController overloads without any server check; stays
		/// null unless given to the constructor or SetTriggerDeviceController.
		/// </summary>
		private ITriggerDeviceController _triggerDeviceController;
		private IOsciRecorderController _osciRecorderController;//由于示波器设备是独立出去的一个设备类别，所以它相当于一个独立的输入执行器

		/// <summary>
		/// Both controllers are optional here and can be supplied later through the setters.
		/// </summary>
		public DeviceControllerManager(long testId, ITriggerDeviceController triggerDeviceController = null, IOsciRecorderController osciRecorderController = null)
		{
			_testId = testId;
			_triggerDeviceController = triggerDeviceController;
			_osciRecorderController = osciRecorderController;
		}

        /// <summary>
		/// 设置触发设备
		/// </summary>
		/// <param name="triggerDeviceController"></param>
		public void SetTriggerDeviceController(ITriggerDeviceController triggerDeviceController)
		{
			_triggerDeviceController = triggerDeviceController;
		}

		/// <summary>
		/// 设置示波器设备
		/// </summary>
		/// <param name="osciRecorderController"></param>
		public void SetOsciRecorderController(IOsciRecorderController osciRecorderController)
		{
			_osciRecorderController = osciRecorderController;
		}

        /// <summary>
        /// 获取操作指定设备的控制器
        /// </summary>
        /// <typeparam name="DevInterface"></typeparam>
        /// <param name="devName"></param>
        /// <returns></returns>
        public virtual DevInterface GetDeviceController<DevInterface>(string devName) where DevInterface : class, IDevCommon
		{
			// Stays null when the interface has no branch below or when the server reports that
			// the device lacks the function.
			DevInterface devController = default(DevInterface);
			// The interface name passed to CheckDeviceFunctionType is written out by hand in each
			// branch and must match the requested interface.
			if (typeof(DevInterface) == typeof(IDevDCPower))
			{
				if (this.CheckDeviceFunctionType(devName, "IDevDCPower"))
				{
					devController = new DeviceDCPower(this, devName) as DevInterface;
				}
			}
			else if (typeof(DevInterface) == typeof(IDevCommon))
			{
				if (this.CheckDeviceFunctionType(devName, "IDevCommon"))
				{
					devController = new DeviceCommon(this, devName) as DevInterface;
				}
			}
			else if (typeof(DevInterface) == typeof(IDevTACPower))
			{
				if (this.CheckDeviceFunctionType(devName, "IDevTACPower"))
				{
					devController = new DeviceTACPower(this, devName) as DevInterface;
				}
			}
			else if (typeof(DevInterface) == typeof(IDevDCLoad))
			{
				if (this.CheckDeviceFunctionType(devName, "IDevDCLoad"))
				{
					// IDevDCLoad is served by DeviceBaseLoad, not by a class named after the
					// interface.
					devController = new DeviceBaseLoad(this, devName) as DevInterface;
				}
			}
			else if (typeof(DevInterface) == typeof(IDevSACPower))
			{
				if (this.CheckDeviceFunctionType(devName, "IDevSACPower"))
				{
					devController = new DeviceSACPower(this, devName) as DevInterface;
				}
			}
			else if (typeof(DevInterface) == typeof(IDevTACLoad))
			{
				if (this.CheckDeviceFunctionType(devName, "IDevTACLoad"))
				{
					devController = new DeviceTACLoad(this, devName) as DevInterface;
				}
			}
			else if (typeof(DevInterface) == typeof(ITriggerDeviceController))
			{
				devController = _triggerDeviceController as DevInterface;
			}
			else if (typeof(DevInterface) == typeof(IOsciRecorderController))
			{
				devController = _osciRecorderController as DevInterface;
			}
            return devController;
        }

        /// <summary>
        /// 执行设备命令，增加了输出值参数，用于返回命令执行结果
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="commandJson"></param>
        /// <returns></returns>
        public bool ExecuteOnDeviceEx(string devName, string commandJson, out Dictionary<string, object> outParam)
        {
            // Always non-null, even on failure, so callers can call ContainsKey without a null
            // check.
            outParam = new Dictionary<string, object>();
            bool retVal = false;
            string msg = "";
            ErrorCode errorCode;
            // The lambda also writes errorCode, but the value returned by Execute is assigned
            // last, and that is the value tested below.
            errorCode = TestServiceExecutor.Execute(client => errorCode = client.ExecuteOnDeviceEx(_testId, devName, commandJson, out msg));
            // Outputs are also parsed when the result is TestCompleted, although only NoError
            // makes this method return true; an empty or whitespace reply leaves outParam empty.
            if (errorCode == ErrorCode.NoError || errorCode == ErrorCode.TestCompleted)
            {
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    // The command JSON is parsed again only to recover the declared parameter
                    // types, so each returned value can be converted to its type.
                    var command = JsonConvert.DeserializeObject<DevExecuteInfo>(commandJson);
                    //转换特定类型的字符串ToString会丢失掉精度和对id类型的判断，因此通过判断这些类型后采用字符串来传递参数或返回值
                    //此处为了实现隔离库的独立性，所以没有采用直接从编译命令的类型来判断，而是使用了下面这种比较笨拙的方式来实现
                    var outObjs = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
                    foreach (var pair in outObjs)
                    {
                        var key = pair.Key; //参数名称
                        var str = pair.Value != null ? pair.Value.ToString() : ""; //参数对应的Json值字符串

                        // Output names are matched to parameter names; a name that matches no
                        // parameter, such as a return value, goes to the untyped branch further
                        // down.
                        var index = command.ParamNames.IndexOf(pair.Key);
                        if (index >= 0)
                        {
                            var type = command.Method.Parameters[index].Type;
                            // String parameters keep the original JSON value, so text that looks
                            // numeric is not turned into a number.
                            if (type == typeof(string)) //字符串类型，为避免对id类型的判断，直接返回原字符串
                            {
                                outParam[key] = pair.Value;
                            }
                            else if ((type == typeof(double) || type == typeof(double).MakeByRefType()) // double
                                && (str == "NaN" || str == "NegativeInfinity" || str == "PositiveInfinity"))
                            {
                                if (str == "NaN")
                                    outParam[key] = double.NaN;
                                else if (str == "NegativeInfinity")
                                    outParam[key] = double.NegativeInfinity;
                                else if (str == "PositiveInfinity")
                                    outParam[key] = double.PositiveInfinity;
                            }
                            else if ((type == typeof(float) || type == typeof(float).MakeByRefType()) // float
                                && (str == "NaN" || str == "NegativeInfinity" || str == "PositiveInfinity"))
                            {
                                if (str == "NaN")
                                    outParam[key] = float.NaN;
                                else if (str == "NegativeInfinity")
                                    outParam[key] = float.NegativeInfinity;
                                else if (str == "PositiveInfinity")
                                    outParam[key] = float.PositiveInfinity;
                            }
                            else if (type.IsEnum || (type.GetElementType() != null && type.GetElementType().IsEnum)) //枚举类型，转换成respond to enum
                            {
                                // For a ref or out enum the declared type is a by-ref type, so the
                                // element type is used for the conversion.
                                var enumType = type;
                                if (type.GetElementType() != null && type.GetElementType().IsEnum) //如果是ref/out类型，返回具体的枚举类型
                                    enumType = type.GetElementType();
                                int num = 0;
                                // A numeric value maps straight to the enum, for example 2 becomes
                                // the member with value 2; otherwise the member is found by its name.
                                if (Int32.TryParse(str, out num)) //先尝试转换成数值，如果是数值说明输入参数是通过数值传入的，此时直接输出数值
                                    outParam[key] = Enum.ToObject(enumType, num);
                                else //否则输出字符串的枚举参数值
                                    outParam[key] = Enum.Parse(enumType, str, true);
                            }
                            else if (type.IsByRef && type.GetElementType() != null) //ref/out类型，返回具体类型的参数
                            {
                                if (type.GetElementType() != typeof(string)) //非字符串类型转换成具体的数据向量
                                    outParam[key] = JsonConvert.DeserializeObject(str, type.GetElementType());
                                else //字符串类型，返回原字符串
                                    outParam[key] = str;
                            }
                            else
                            {
                                // Non-ref parameters are deserialized from the ToString text of
                                // the JSON value into the declared type.
                                outParam[key] = JsonConvert.DeserializeObject(str, type);
                            }
                        }
                        else
                        {
                            //处理json串的一些特殊返回值，此处不做类型判断，如果要获取返回值一定要指定命名为"Return"
                            var obj = pair.Value;
                            // Only sentinel strings are mapped to doubles; any other untyped value
                            // is stored exactly as the JSON deserializer produced it.
                            var value = obj;
                            if (obj?.ToString() == "NaN")
                                value = double.NaN;
                            else if (obj?.ToString() == double.MinValue.ToString())
                                value = double.MinValue;
                            else if (obj?.ToString() == double.MaxValue.ToString())
                                value = double.MaxValue;
                            else if (obj?.ToString() == "NegativeInfinity")
                                value = double.NegativeInfinity;
                            else if (obj?.ToString() == "PositiveInfinity")
                                value = double.PositiveInfinity;
                            outParam[key] = value;
                        }
                    }
                }
            }
            // Only NoError counts as success, so a TestCompleted reply may fill outParam and still
            // return false.
            if (errorCode == ErrorCode.NoError)
            {
                retVal = true;
                Console.WriteLine("设备命令输出成功, 设备名:{0}, 命令:{1}, 返回值：{2}", devName, commandJson, msg);
            }
            else
            {
                Console.WriteLine("设备命令输出失败, 设备名:{0}, 命令:{1}", devName, commandJson);
                // Failures go both to the console and to the error log.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to send commandJson to device in test. devName:{0}, commandJson:{1}", devName, commandJson));
            }
            return retVal;
        }

        /// <summary>
     	/// 执行设备命令
     	/// </summary>
     	/// <param name="devName"></param>
     	/// <param name="commandJson"></param>
     	/// <returns></returns>
        public bool ExecuteOnDeviceEx(string devName, string commandJson)
        {
            // Overload for commands whose outputs are not needed; the parsed outputs are
            // discarded.
            var outParam = new Dictionary<string, object>();
            return ExecuteOnDeviceEx(devName, commandJson, out outParam);
        }

        /// <summary>
        /// 检查接口功能类型
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="interfaceName"></param>
        /// <returns></returns>
        public bool CheckDeviceFunctionType(string devName, string interfaceName)
        {
			// Stays false if the client call never runs or reports an error, so any failure reads
			// as "not implemented".
			bool isImplemented = false;
			ErrorCode errorCode;
			errorCode = TestServiceExecutor.Execute(client =>
			{
				errorCode = client.CheckDeviceFunctionType(_testId, devName, interfaceName, out isImplemented);
				// An error result overrides whatever the server wrote into isImplemented.
				if (errorCode != ErrorCode.NoError)
				{
					isImplemented = false;
				}
			});
			return isImplemented;
		}

		/// <summary>
		/// 获取操作指定设备的控制器
		/// </summary>
		/// <typeparam name="DevInterface"></typeparam>
		/// <returns></returns>
		public virtual DevInterface GetDeviceController<DevInterface>() where DevInterface : class, IDevCommon
		{
			DevInterface devController = default(DevInterface);
			// The trigger and oscilloscope controllers are returned from fields, as in the named
			// overload.
			if (typeof(DevInterface) == typeof(ITriggerDeviceController))
			{
				devController = _triggerDeviceController as DevInterface;
			}
			else if (typeof(DevInterface) == typeof(IOsciRecorderController))
			{
				devController = _osciRecorderController as DevInterface;
			}
			else
			{
				//由于接口继承没法获取基接口类型名，需要另外通过功能接口来获取
				var interfaceName = typeof(DevInterface).Name.Split('.').Last();
				List<string> devList = null;
				ErrorCode errorCode;
				errorCode = TestServiceExecutor.Execute(client => errorCode = client.GetFunctionTypeDevices(_testId, interfaceName, out devList));
				// A failed call, a null list or an empty list all leave the result null.
				if (errorCode == ErrorCode.NoError && devList != null && devList.Count > 0)
				{
					// 遇到对象符合的情况下
					devController = GetDeviceController<DevInterface>(devList.First()); //仅选取第一个符合的设备
					// With more than one match, a warning is logged and the first device is still
					// used.
					if (devList.Count > 1)
						LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("More than one device is typeof {0}.", interfaceName));
				}
			}
			return devController;
		}
	}
}
