/*
 * Compiles C# script source at run time and instantiates the script class from it. CompileCode
 * builds an in-memory library against the assemblies GetReferencedAssemblies finds, showing a
 * message box and returning null on failure. The resulting Assembly then goes to
 * MakeTestScriptInterface or MakeAutoTestScriptInterface, which create an instance of the exported
 * type implementing ITestScript or IAutoTestScript.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.CSharp;
using System.CodeDom.Compiler;

using MelviRix.Test.Script.Parallel;

namespace MelviRix.Test.Script
{
    public class RunScriptTool
    {
        /// <summary>
        /// All strings in sources compile into one assembly, so several script files can share
        /// types.
        /// </summary>
        public static Assembly CompileCode(params string[] sources)
        {
            CSharpCodeProvider cscp = new CSharpCodeProvider();
            CompilerParameters cp = new CompilerParameters();
            cp.GenerateExecutable = false;
            // GenerateInMemory keeps no DLL on disk, and GenerateExecutable false makes a library
            // rather than a program.
            cp.GenerateInMemory = true;
            string self_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            List<string> referenced_assemblys = GetReferencedAssemblies();
            foreach (string path in referenced_assemblys)
            {
                cp.ReferencedAssemblies.Add(path);
            }

            CompilerResults cr = cscp.CompileAssemblyFromSource(cp, sources);
            if (cr.Errors.HasErrors)
            {
                string err_mes = "";
                // The Errors collection also holds warnings, so once any error exists the message
                // lists warnings too, each formatted as text, line: n, column: m.
                for (int i = 0; i < cr.Errors.Count; i++)
                {
                    err_mes += string.Format("{0}, line: {1}, column: {2}.\r\n", cr.Errors[i].ErrorText, cr.Errors[i].Line, cr.Errors[i].Column);
                }
                MessageBox.Show(string.Format("代码编译错误！\r\n{0}", err_mes));
                // A null return is the failure signal; callers must check it before building a
                // script instance.
                return null;
            }
            return cr.CompiledAssembly;
        }

        public static List<string> GetReferencedAssemblies()
        {
            List<string> referenced_assemblys = new List<string>();
            string self_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // System.Core and System come from the running framework's directory, the other four
            // from this library's own folder.
            string fx_path = RuntimeEnvironment.GetRuntimeDirectory();
            string track_repo_path = Path.Combine(self_path, "Newtonsoft.Json.dll");
            string test_script_path = Path.Combine(self_path, "LibTestScript.dll");
            string core_assembly_path = Path.Combine(fx_path, "System.Core.dll");
            string sys_assembly_path = Path.Combine(fx_path, "System.dll");
            string test_calc_repo_path = Path.Combine(self_path, "LibTestCalc.dll");
            string device_base_path = Path.Combine(self_path, "LibDriverBaseEx.dll");

            // Any missing file is skipped silently, so a script using it fails later as a compile
            // error instead.
            if (File.Exists(track_repo_path)) referenced_assemblys.Add(track_repo_path);
            if (File.Exists(test_script_path)) referenced_assemblys.Add(test_script_path);
            if (File.Exists(core_assembly_path)) referenced_assemblys.Add(core_assembly_path);
            if (File.Exists(sys_assembly_path)) referenced_assemblys.Add(sys_assembly_path);
            if (File.Exists(test_calc_repo_path)) referenced_assemblys.Add(test_calc_repo_path);
            if (File.Exists(device_base_path)) referenced_assemblys.Add(device_base_path);
            return referenced_assemblys;
        }

        public static ITestScript MakeTestScriptInterface(Assembly script)
        {
            ITestScript iTestScript = null;
            Type[] exp_types = script.GetExportedTypes();
            // Every exported type is checked and nothing breaks the loop, so with several
            // implementers the last one found wins; null is returned when none matches.
            foreach (Type t in exp_types) /// 对每一种类型
            {
                Type[] interf_types = t.GetInterfaces();
                foreach (Type inf in interf_types) /// 对每一个接口
                {
                    // Matching is by type identity, so the script must be compiled against the
                    // assembly that defines this ITestScript.
                    if (inf == typeof(ITestScript)) /// 如果接口等于扫描接口
                    {
                        ConstructorInfo find_ci = t.GetConstructor(Type.EmptyTypes);
                        if (find_ci != null && find_ci.IsPublic == true) /// 如果是有非空的Public构造函数
                        {
                            iTestScript = find_ci.Invoke(null) as ITestScript;
                        }
                    }
                }
            }
            return iTestScript;
        }

        public static IAutoTestScript MakeAutoTestScriptInterface(Assembly script)
        {
            IAutoTestScript iAutoTestScript = null;
            Type[] exp_types = script.GetExportedTypes();
            // Same scan as MakeTestScriptInterface, for IAutoTestScript: the last exported
            // implementer with a public parameterless constructor is instantiated, otherwise null
            // is returned.
            foreach (Type t in exp_types) /// 对每一种类型
            {
                Type[] interf_types = t.GetInterfaces();
                foreach (Type inf in interf_types) /// 对每一个接口
                {
                    if (inf == typeof(IAutoTestScript)) /// 如果接口等于扫描接口
                    {
                        ConstructorInfo find_ci = t.GetConstructor(Type.EmptyTypes);
                        if (find_ci != null && find_ci.IsPublic == true) /// 如果是有非空的Public构造函数
                        {
                            iAutoTestScript = find_ci.Invoke(null) as IAutoTestScript;
                        }
                    }
                }
            }
            return iAutoTestScript;
        }
    }
}
