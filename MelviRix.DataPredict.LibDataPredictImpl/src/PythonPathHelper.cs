using System;
using System.Collections.Generic;
using System.IO;

namespace MelviRix.DataPredict.LibDataPredictImpl
{
    /// <summary>
    /// Class to find python.
    /// </summary>
    public static class PythonPathHelper
    {
        /// <summary>
        /// Get python dll path. 
        /// </summary>
        /// <returns>Full path of python3*.dll (libpython3.*.so on Linux) if found, or empty string if failed.</returns>
        public static string FindPythonDllPath()
        {
            // Stays null when nothing is found. Callers test with IsNullOrEmpty, so null and empty
            // both mean not found.
            string pythonDllPath = null;
            try
            {
                // First try to find in env vars 'PythonHome' 
                string pythonDir = FindPythonHomeVariable();
                // PythonHome is checked first, so a DLL there wins over any DLL on Path.
                if (!string.IsNullOrEmpty(pythonDir))
                {
                    pythonDllPath = FindPythonDllPathInDir(pythonDir);
                    // On Linux PythonHome is a prefix and the shared library sits under its lib folder.
                    if (string.IsNullOrEmpty(pythonDllPath))
                    {
                        pythonDllPath = FindPythonDllPathInPrefix(pythonDir);
                    }
                }

                // If not found, then try to find python in 'Path'
                if (string.IsNullOrEmpty(pythonDllPath))
                {
                    string path = FindCombinedPathVariable();
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Directories are searched in Path order and the first one with a match
                        // wins. Empty entries, such as from ";;", give empty and are skipped.
                        string[] splits = path.Split(';', Path.PathSeparator);
                        foreach (string split in splits)
                        {
                            pythonDllPath = FindPythonDllPathInDir(split);
                            if (!string.IsNullOrEmpty(pythonDllPath))
                            {
                                break;
                            }
                        }
                    }
                }

                // If still not found, then try the standard library folders of Linux, where Path
                // holds only program folders.
                if (string.IsNullOrEmpty(pythonDllPath))
                {
                    foreach (string prefix in new string[] { "/usr/local", "/usr" })
                    {
                        pythonDllPath = FindPythonDllPathInPrefix(prefix);
                        if (!string.IsNullOrEmpty(pythonDllPath))
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return pythonDllPath;
        }

        /// <summary>
        /// Try to find the python shared library in the lib folders of an install prefix:
        /// 'lib/*-linux-gnu' (Debian multiarch), then 'lib'. Empty when not found or not on Linux.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        private static string FindPythonDllPathInPrefix(string prefix)
        {
            string pythonDllPath = "";
            try
            {
                string libDir = Path.Combine(prefix, "lib");
                if (Path.DirectorySeparatorChar == '/' && Directory.Exists(libDir))
                {
                    List<string> dirs = new List<string>(Directory.EnumerateDirectories(libDir, "*-linux-gnu"));
                    dirs.Add(libDir);
                    foreach (string dir in dirs)
                    {
                        pythonDllPath = FindPythonDllPathInDir(dir);
                        if (!string.IsNullOrEmpty(pythonDllPath))
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return pythonDllPath;
        }

        /// <summary>
        /// Find env var named 'PythonHome'.
        /// </summary>
        /// <returns></returns>
        private static string FindPythonHomeVariable()
        {
            string pythonHome = "";
            try
            {
                foreach (System.Collections.DictionaryEntry envVar in System.Environment.GetEnvironmentVariables())
                {
                    // The name comparison ignores case, so "PythonHome" and "PYTHONHOME" both
                    // match. The first match found is used.
                    if (envVar.Key.ToString().ToUpper() == "PYTHONHOME")
                    {
                        pythonHome = envVar.Value.ToString();
                        break;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return pythonHome;
        }

        /// <summary>
        /// Combine all values of variable named 'path'.
        /// </summary>
        /// <returns></returns>
        private static string FindCombinedPathVariable()
        {
            string path = "";
            try
            {
                foreach (System.Collections.DictionaryEntry envVar in System.Environment.GetEnvironmentVariables())
                {
                    // There is no break here, so every key spelling PATH in any case is joined.
                    // For example, "Path"="C:\a" and "PATH"="C:\b" give "C:\a;C:\b".
                    if (envVar.Key.ToString().ToUpper() == "PATH")
                    {
                        string curPath = envVar.Value.ToString();
                        if (string.IsNullOrEmpty(path))
                        {
                            path = curPath;
                        }
                        else
                        {
                            path = path + ";" + curPath;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return path;
        }

        /// <summary>
        /// Try to get python dll file by get all files in specified dir with 'python3XXX.dll' (or 'libpython3.XX.so' on Linux).
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        private static string FindPythonDllPathInDir(string dir)
        {
            string pythonDllPath = "";
            // A missing or unreadable directory throws inside this block. The exception is
            // swallowed and empty is returned.
            try
            {
                if (!string.IsNullOrEmpty(dir))
                {
                    // The wildcard match is loose, so the suffix is checked again below.
                    IEnumerable<string> files = Directory.EnumerateFiles(dir, "python3?*.dll");
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            string fileName = Path.GetFileNameWithoutExtension(file);
                            if (fileName.StartsWith("python3"))
                            {
                                // The text after "python3" must parse as an int. "python310" gives
                                // "10" and is accepted, while "python3" alone or "python3_d" is
                                // rejected.
                                string number = fileName.Substring(7);
                                int num;
                                if (!string.IsNullOrEmpty(number) && int.TryParse(number, out num))
                                {
                                    // The first accepted file in enumeration order is taken. That
                                    // order is not sorted, so when several versions sit in one
                                    // directory, any of them may be picked.
                                    pythonDllPath = file;
                                    break;
                                }
                            }
                        }
                    } 

                    // On Linux the library is 'libpython3.XX.so' (or with a version suffix). The
                    // text between "libpython3." and ".so" must parse as an int, so the stable-ABI
                    // 'libpython3.so' is rejected.
                    if (string.IsNullOrEmpty(pythonDllPath))
                    {
                        foreach (string file in Directory.EnumerateFiles(dir, "libpython3.*.so*"))
                        {
                            string fileName = Path.GetFileName(file);
                            int soPos = fileName.IndexOf(".so");
                            int num;
                            if (soPos > 11 && int.TryParse(fileName.Substring(11, soPos - 11), out num))
                            {
                                pythonDllPath = file;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            return pythonDllPath;
        }
    }
}
