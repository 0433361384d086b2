/*
 * Serializes a call description to JSON with Newtonsoft.Json: method name, return type, parameter
 * metadata and names, and argument values. The device classes send this string to
 * ExecuteOnDeviceEx.
 */
using MelviRix.DriverEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
namespace MelviRix.Test.Panel.DeviceController
{
    public class DeviceTools
    {
        /// <summary>
        /// methodBase must be a MethodInfo, and v holds one value per parameter in declaration
        /// order, out parameters included.
        /// </summary>
        public static string GetMethodInfo(MethodBase methodBase, params object[] v)
        {
            MethodInfo meInfo = methodBase as MethodInfo;
            ParameterInfo[] paramsInfo = meInfo.GetParameters();
            var devEI = new DevExecuteInfo()
            {
                Method = new Method()
                {
                    Name = meInfo.Name,
                    ReturnType = meInfo.ReturnType.Name,
                    Parameters = paramsInfo.Select<ParameterInfo, Paramter>((t) =>
                    {
                        return new Paramter() { IsOut = t.IsOut, IsIn = t.IsIn, ParameterType = t.ParameterType.Name, Type = t.ParameterType };

                    }).ToList()
                },
                OutArgs = new System.Collections.Generic.Dictionary<string, object>(),
                ParamNames = paramsInfo.Select<ParameterInfo, string>((t) =>
                {
                    return t.Name;
                }).ToList(),
                Args = new List<object>()
            };
            devEI.Args.AddRange(v);
            // A count mismatch, for example 1 value for a 2-parameter method, throws an Exception
            // naming the method.
            if (v != null && v.Length != devEI.ParamNames.Count)
            {
                throw new Exception("methodName:" + meInfo.Name + "调用参数错误");
            }
            return JsonConvert.SerializeObject(devEI);
        }
    }
}
