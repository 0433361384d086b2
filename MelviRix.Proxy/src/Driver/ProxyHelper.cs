/*
 * Launches and retires the ProxyProcess.exe helper kept under the entry assembly's folder, each
 * running helper listening on a port leased from ProxyPort. StartProxy leases a port and starts
 * the helper with that port as its argument. It counts success only when the helper's first stdout
 * line begins "Proxy is running"; on any failure it frees the port and returns portNo as 0.
 * StopProxy ends the helper politely and KillProxy forcibly, and both hand the port back to the
 * pool. ProxyPort keeps the shared lease table behind a single lock.
 */
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Driver
{
    public class ProxyHelper
    {
        // Built with the system's separator: a child process started by a path holding '\' gets
        // the wrong program folder under Mono and cannot find its assemblies.
        private static readonly string proxyRelativePath = Path.Combine("Drivers", "Proxy", "ProxyProcess.exe");

        /// <summary>
        /// Returns true only when the helper reported ready; then portNo lies in 6100..6399 and p
        /// is the running process.
        /// </summary>
        public static bool StartProxy(out ushort portNo, out Process p)
        {
            // The helper is looked for beside the host executable, not in the current working
            // directory.
            string proxyProgram = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            proxyProgram = Path.Combine(proxyProgram, proxyRelativePath);
            bool result = File.Exists(proxyProgram);
            portNo = 0;
            p = null;

            if (result)
            {
                // Passing 0 asks for the lowest free pooled port; a 0 back means all 300 are
                // leased.
                portNo = ProxyPort.AllocPort(0);
                result = false;
                
                if (portNo > 0)
                {
                   
                    ProcessStartInfo psInfo = new ProcessStartInfo(proxyProgram, portNo.ToString());
                    // Shell execute must be off for stream redirection to be allowed.
                    psInfo.UseShellExecute = false;
                    // Stdout carries the ready line and stdin carries the Exit command used to
                    // stop the helper.
                    psInfo.RedirectStandardOutput = true;
                    psInfo.RedirectStandardInput = true;
                    psInfo.CreateNoWindow = true;
                    psInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    try
                    {
                        p = Process.Start(psInfo);
                        if (p != null)
                        {
                            // Up to five one-second waits give the helper about 5 seconds to print
                            // its ready line; a failed read or closed output counts as not started.
                            var readLine = p.StandardOutput.ReadLineAsync();
                            for (int i = 0; i < 5; ++i)
                            {
                                try
                                {
                                    // A timed-out Wait moves on to the next second and waits on
                                    // the same pending read again.
                                    if (!readLine.Wait(1000))
                                    {
                                        continue;
                                    }
                                    // Any other first line counts as failure.
                                    result = readLine.Result.StartsWith("Proxy is running");
                                    break;
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }
                        if ( ! result )
                        {
                            // A helper that never reported ready is told to exit and waited for
                            // with no time limit before p is dropped.
                            p.StandardInput.WriteLine("Exit");
                            p.WaitForExit();
                            p = null;
                        }

                        if (p != null)
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Start Proxy, path:{0}, portNo: {1}, pid: {2}.",
                                proxyProgram, portNo, p.Id));
                        }
                        else
                        {
                            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to StartProxy. Path:{0}, portNo: {1}.",
                                proxyProgram, portNo));
                        }
                    }
                    catch (Exception e)
                    {
                        result = false;
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to StartProxy, path:{0}. Exception:{1}",
                            proxyProgram, e.Message));
                    }
                    finally
                    {
                        // Runs on every path, including exceptions, so a failed start does not
                        // leave its port leased.
                        if ( ! result )
                        {
                            ProxyPort.FreePort(portNo);
                            portNo = 0;
                        }
                    }
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("No proxy port No availiable."));
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to StartProxy because can't find ProxyProcess.exe. Path:{0}",
                           proxyProgram));
            }
            return result;
        }

        /// <summary>
        /// Sends Exit after a one-second pause and gives the helper three seconds to quit; the
        /// result says whether it exited in time. The finally block frees the port whatever
        /// happens, and an exception before WaitForExit returns yields false.
        /// </summary>
        public static bool StopProxy(ushort portNo, Process p)
        {
            bool result = false;

            try
            {
                Thread.Sleep(1000);
                p.StandardInput.WriteLine("Exit");
                result = p.WaitForExit(3000);
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Stop Proxy, result:{0}, portNo: {1}.",
                            result, portNo));
                try
                {
                    if (!result)
                    {
                        // Tried only when the helper did not exit in time; Close then releases the
                        // Process object's resources.
                        p.CloseMainWindow();
                    }
                    p.Close();
                }
                catch (Exception e)
                {
                    result = true;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Stop Proxy. Exception:{0}, portNo: {1}.",
                        e.Message, portNo));
                }
            } 
            catch (Exception) 
            {
            }
            finally
            {
                ProxyPort.FreePort(portNo);
            }
            return result;
        }

        /// <summary>
        /// True only if a process named ProxyProcess exists with the same Id as proxy; any
        /// exception, such as a null proxy, yields false.
        /// </summary>
        public static bool IsProxyRunning(Process proxy)
        {
            bool result = false;
            try
            {
                Process[] plist = Process.GetProcessesByName("ProxyProcess");
                result = (plist != null && plist.Length > 0 && plist.Where(p=>p.Id == proxy.Id).Count() > 0);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Up to three rounds of check, Kill and a two-second pause, stopping early once the helper
        /// is gone; an exception ends the loop silently and the port is freed afterwards in every
        /// case.
        /// </summary>
        public static void KillProxy(ushort portNo, Process proxy)
        {
            int retry = 3;
            try
            {
                for (int i = 0; i < retry; ++i)
                {
                    if ( ! IsProxyRunning(proxy) )
                    {
                        break;
                    }
                    proxy.Kill();
                    Thread.Sleep(2000);
                }
            }
            catch
            {
            }
            ProxyPort.FreePort(portNo);
        }
    }

    /// <summary>
    /// Slot i of portUsedList stands for port 6100 + i, true meaning leased; every read and write
    /// happens under lockObject.
    /// </summary>
    public class ProxyPort
    {
        /// <summary>
        /// (最大300)ポートを予約する
        /// 全てのポート番号は絶対に外部要因に依らずこのクラスを使用して払い出す
        /// </summary>
        private const ushort startPortNo = 6100;
        private const int stockPortNum = 300;
        private static List<bool> portUsedList = new List<bool>();
        static private object lockObject = new object();

        static ProxyPort()
        {
            lock (lockObject)
            {
                portUsedList.Clear();
                for (int i = 0; i < stockPortNum; ++i)
                {
                    portUsedList.Add(false);
                }
            }
        }

        /// <summary>
        /// An in-range port is marked used and returned as given; a nonzero port outside the range
        /// is returned unchanged with nothing leased; 0 scans from slot 0 and leases the first free
        /// slot. Example: with slots 0 and 1 leased, AllocPort(0) returns 6102. Returns 0 when no
        /// slot is free.
        /// </summary>
        public static ushort AllocPort(ushort portNo=0 )
        {
            lock (lockObject)
            {
                if ( portNo >= startPortNo && portNo < (startPortNo + stockPortNum) )
                {
                    SetPortUsed(portNo, true);
                }
                else
                {
                    // The portNo <= 0 test ends the scan as soon as a slot has been taken.
                    for (int i = 0; i < stockPortNum && portNo <= 0; ++i)
                    {
                        if (!portUsedList[i])
                        {
                            portNo = (ushort)(startPortNo + i);
                            portUsedList[i] = true;
                        }
                    }
                }
            }
            return portNo;
        }

        public static void FreePort(ushort portNo)
        {
            lock (lockObject)
            {
                SetPortUsed(portNo, false);
            }
        }

        private static void SetPortUsed(ushort portNo, bool used)
        {
            // A port outside 6100..6399 gives an index out of range and has no effect, so freeing
            // 0 after a failed allocation changes nothing; FreePort(6105) clears slot 5.
            int i = portNo - startPortNo;
            if (0 <= i && i < stockPortNum)
            {
                portUsedList[i] = used;
            }
        }
    }
}
