/*
 * Keeps a static registry of device drivers. LoadDrivers scans the Drivers folder beside the entry
 * assembly and instantiates each IDeviceComm type it finds. It records the ones whose
 * GetDriverInfo succeeds and whose id passes IsValid. CreateDeviceComm then builds a fresh driver
 * by registered name. Setup must run before LoadDrivers, because IsValid reads ProductInfo and
 * EndUserName, and with the static constructor's empty defaults no driver passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using MelviRix.Log;
using System.Runtime.InteropServices;
using System.ComponentModel;


namespace MelviRix.Driver
{
    public class DriverHelper
    {
        static DriverHelper()
        {
            DriverDict = new Dictionary<string, DriverInfo>();
            ProductInfo = new byte[0];
            EndUserName = "";
        }

        public static void Setup(string endUserName, byte[] productInfo)
        {
            EndUserName = endUserName;
            ProductInfo = productInfo;
        }

        public static Dictionary<string, DriverInfo> DriverDict { get; set; }
        public static byte[] ProductInfo { get; set; }
        public static string EndUserName { get; set; }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        public static IDeviceComm CreateDeviceComm(string name)
        {
            IDeviceComm value = null;
            // Unknown names return null. A registered name gets a new instance on each call.
            if (DriverDict.ContainsKey(name))
            {
                value = CreateDeviceComm(DriverDict[name].Type);
            }
            return value;
        }

        public static IDeviceComm CreateDeviceComm(Type type)
        {
            IDeviceComm dc = null;
            try
            {
                // Needs a public parameterless constructor. A type that is not an IDeviceComm
                // yields null, and a constructor that throws is logged and also yields null.
                dc = Activator.CreateInstance(type) as IDeviceComm;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex);
            }
            return dc;
        }

        public static void LoadDrivers()
        {
            string driverFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Drivers");
            try
            {
                if (Directory.Exists(driverFolder))
                {
                    var driverDlls = Directory.GetFiles(driverFolder, "*.dll").ToList();
                    // MODBUS.dll is ordered last and the rest by file name. The first class
                    // registered under a name wins, so a same-named class in another DLL takes
                    // precedence over the one in MODBUS.
                    driverDlls.Sort( ((a,b)=>
                    {
                        string n1 = Path.GetFileNameWithoutExtension(a);
                        string n2 = Path.GetFileNameWithoutExtension(b);
                        int i = 0;
                        if(n1 == "MODBUS")
                        {
                            i = 1;
                        }
                        else if ( n2 == "MODBUS")
                        {
                            i = -1;
                        }
                        else
                        {
                            i = n1.CompareTo(n2);
                        }
                        return i;
                    }));

                    foreach (var item in driverDlls)
                    {
                        try
                        {
                            Assembly assembly = Assembly.LoadFrom(item);
                            if (assembly != null)
                            {
                                Type[] types = assembly.GetTypes();
                                for (int i = 0; i < types.Length ; i++)
                                {
                                    if (types[i].GetInterface("IDeviceComm") != null)
                                    {
                                        string name = types[i].Name;
                                        // Registry keys are simple class names, so a later class
                                        // with the same name is skipped even if it lives in
                                        // another namespace or DLL.
                                        if (!DriverDict.ContainsKey(name))
                                        {
                                            IDeviceComm dc = CreateDeviceComm(types[i]);
                                            if (dc != null)
                                            {
                                                string[] portTypes;
                                                ushort[] portNos;
                                                string configUrl;
                                                int id;
                                                // The driver object is created only to query its
                                                // info and is then dropped. Null port lists or a
                                                // failed id check leave the type unregistered.
                                                if (dc.GetDriverInfo(out portTypes, out portNos, out configUrl, out id)
                                                    && portTypes != null && portNos != null
                                                    && IsValid(id))
                                                {
                                                    DriverInfo drvInfo = new DriverInfo();
                                                    drvInfo.Name = name;
                                                    drvInfo.SupportedDevicePortNoList = portNos.ToList();
                                                    drvInfo.SupportedDeviceTypeList = portTypes.ToList();
                                                    drvInfo.Type = types[i];
                                                    drvInfo.Url = configUrl;
                                                    DriverDict.Add(name, drvInfo);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (ReflectionTypeLoadException rtle)
                        {
                            // GetTypes throws this when some types in the DLL cannot load. The
                            // rest of that DLL is skipped, its loader errors are logged, and the
                            // loop goes on with the next file.
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("{0} load failed.", item));
                            LogWriter.Instance.WriteToLog(rtle);
                            if (rtle.LoaderExceptions != null)
                            {
                                foreach (Exception exSub in rtle.LoaderExceptions)
                                {
                                    LogWriter.Instance.WriteToLog(exSub);
                                }
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(rtle.InnerException);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Instance.WriteToLog(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors reading the folder are logged, and the registry keeps what was filled so
                // far. A missing folder loads nothing without logging.
                LogWriter.Instance.WriteToLog(ex);
            }
        }

        public static void SetupDllPath()
        {
            // Native DLLs are looked up in the x64 or x86 folder, chosen by the pointer size of
            // this process. SetDllDirectory is a Windows call; elsewhere there is nothing to set.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            string path = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

            string subPath = "";
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
            int size = IntPtr.Size;
            if (size == 8)
            {
                subPath = Path.Combine(path, "x64");
            }
            else
            {
                subPath = Path.Combine(path, "x86");
            }

            // The import sets SetLastError, so the parameterless Win32Exception carries the
            // Windows error code of the failed call.
            if (!DriverHelper.SetDllDirectory(subPath))
                throw new Win32Exception();
        }

        // ====================================================================
        // internals

        private static bool IsValid(int id)
        {
            bool ret = false;
            // The id maps to index id minus 40001, and only indexes from 30 up to the end of
            // ProductInfo are accepted. For example, id 40035 gives index 34, which needs at least
            // 35 bytes. The driver then passes if that byte is above zero, or if EndUserName is
            // empty or equals DebugUser.
            int posi = id - 40000 - 1;
            if (ProductInfo != null && posi > 29 && posi < ProductInfo.Length)
            {
                ret = (ProductInfo[posi] > 0 || EndUserName.Length <= 0 || EndUserName == "DebugUser");
            }

            return ret;
        }


    }
}
