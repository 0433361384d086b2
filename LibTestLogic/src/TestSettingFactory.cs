/*
 * Creates ITestExtendable test settings by class name, either from a saved TestSetting or from
 * JSON init data plus an extension byte array. Each public overload first scans the executing
 * assembly for a type with a matching simple name that implements an interface named
 * ITestExtendable, and constructs it with the matching arguments. If nothing is produced, its
 * private counterpart searches every DLL in a Panels folder beside the process executable. A
 * plugin DLL that fails to load is logged and the search moves on, and the result is null when no
 * match is found anywhere.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Logic {
    public class TestSettingFactory {
        public static ITestExtendable CreateTestSetting(TestSetting setting) {
            ITestExtendable testSetting = null;
            string settingName = setting.ClassName;
            var types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            for (int i = 0; i < types.Length; ++i) {
                // Activator needs a public constructor taking one TestSetting, so a matching type
                // must offer one; the first matching type ends the loop.
                if (types[i].GetInterface("ITestExtendable") != null && types[i].Name == settingName) {
                    testSetting = Activator.CreateInstance(types[i], setting) as ITestExtendable;
                    break;
                }
            }
            if (testSetting == null) { // try to find it in Panels' Dll
                testSetting = CreatePluginTestSetting(setting);
            }
            return testSetting;
        }
        public static ITestExtendable CreateTestSetting(string className, JToken initData, Byte[] ext) {
            ITestExtendable testSetting = null;
            var types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            for (int i = 0; i < types.Length; ++i) {
                if (types[i].GetInterface("ITestExtendable") != null && types[i].Name == className) {
                    // Here the matching type needs a constructor accepting a JToken and a Byte[].
                    testSetting = Activator.CreateInstance(types[i], initData, ext) as ITestExtendable;
                    break;
                }
            }
            if (testSetting == null) { // try to find it in Panels' Dll
                testSetting = CreatePluginTestSetting(className, initData, ext);
            }
            return testSetting;
        }

        static ITestExtendable CreatePluginTestSetting(TestSetting setting) {
            ITestExtendable testSetting = null;
            // The folder is resolved from the running executable's path, not the current
            // directory, and is joined with a backslash.
            string pluginDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + @"\Panels";
            try {
                if (Directory.Exists(pluginDir)) {
                    string[] files = Directory.GetFiles(pluginDir, "*.dll");
                    // The loop stops at the first DLL that yields an instance; files are tried in
                    // the order Directory.GetFiles returns them.
                    for (int i = 0; i < files.Length && testSetting == null; ++i) {
                        try {
                            Assembly ass = Assembly.LoadFile(files[i]);
                            if (ass != null) {
                                var types = ass.GetTypes();
                                for (int j = 0; j < types.Length && testSetting == null; ++j) {
                                    if (types[j].GetInterface("ITestExtendable") != null && types[j].Name == setting.ClassName) {
                                        testSetting = Activator.CreateInstance(types[j], setting) as ITestExtendable;
                                    }
                                }
                            }
                        }
                        catch (Exception ex) {
                            // A DLL that cannot be loaded, or whose types cannot be listed, is
                            // only logged, so one bad file does not stop the search of the
                            // remaining files.
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Got exception when process dll {0}.", files[i]));
                            LogWriter.Instance.WriteToLog(ex);
                        }
                    }
                }
            }
            catch (Exception e) {
                // Catches errors from enumerating the folder itself; the caller then receives
                // null.
                LogWriter.Instance.WriteToLog(e);
            }
            return testSetting;
        }

        static ITestExtendable CreatePluginTestSetting(string className, JToken initData, Byte[] ext) {
            ITestExtendable testSetting = null;
            string pluginDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + @"\Panels";
            try {
                if (Directory.Exists(pluginDir)) {
                    string[] files = Directory.GetFiles(pluginDir, "*.dll");
                    bool needBreak = false;
                    for (int i = 0; i < files.Length && testSetting == null; ++i) {
                        try {
                            Assembly ass = Assembly.LoadFile(files[i]);
                            if (ass != null) {
                                var types = ass.GetTypes();
                                for (int j = 0; j < types.Length && testSetting == null; ++j) {
                                    if (types[j].GetInterface("ITestExtendable") != null && types[j].Name == className) {
                                        // Set as soon as a type name matches, even if construction
                                        // then throws or yields null, so the log below reports
                                        // only a class name absent from every DLL.
                                        needBreak = true;
                                        testSetting = Activator.CreateInstance(types[j], initData, ext) as ITestExtendable;
                                        break;
                                    }
                                }
                            }                            
                        }
                        catch (Exception ex) {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Error happens while loading {0}.", files[i]));
                            LogWriter.Instance.WriteToLog(ex);
                        }
                    }
                    // Logged only when the Panels folder exists; a missing folder returns null
                    // without this entry.
                    if (!needBreak) {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.FailureAudit, string.Format("Can't find target TestSetting class: {0}.", className));
                    }
                }
            }
            catch (Exception e) {
                LogWriter.Instance.WriteToLog(e);
            }
            return testSetting;
        }
    }
}
