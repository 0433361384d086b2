/*
 * Wraps the native tmctl library for talking to devices. TMCTLProxy declares the C entry points
 * and adapts their buffers and return codes. TMCTLComm holds one connection handle and builds
 * send, receive and query calls on top of those entry points. TMCTLCommDelayWrapper forwards to a
 * TMCTLComm and sleeps after each command. A session starts with Open, which creates the proxy,
 * stores the handle in commID and can check the model from an *IDN? reply; later calls use that
 * handle until Close, while SearchDevices creates its own proxy and needs no Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using MelviRix.Log;
using System.Threading;

namespace MelviRix.TMCTL
{
    /// <summary>
    /// TMCTLのCのラッパーDLLをdllimportして使う。
    /// </summary>
    internal class TMCTLProxy
    {
        /// <summary>
        /// The connection handle comes back through the id pointer; Initialize below pins the
        /// caller's int so the DLL writes straight into it.
        /// </summary>
        [DllImport("tmctl.dll")]
        unsafe static extern int TmcInitialize(
            int wire,
            string comm,
            int* id);
        [DllImport("tmctl.dll")]
        static extern int TmcFinish(int id);
        [DllImport("tmctl.dll")]
        static extern int TmcSend(int id, string msg);
        [DllImport("tmctl.dll")]
        static extern int TmcReceive(int id, StringBuilder sbuff, int blen, ref int rlen);
        [DllImport("tmctl.dll")]
        static extern int TmcReceiveBlockHeader(int id, ref int length);
        /// <summary>
        /// Each call fills buff with at most blen bytes and reports the count in rlen;
        /// ReceiveBlockData calls it repeatedly after TmcReceiveBlockHeader has given the block
        /// length.
        /// </summary>
        [DllImport("tmctl.dll")]
        static extern int TmcReceiveBlockData(int id, [Out] byte[] buff, int blen, ref int rlen, ref int end);
        [DllImport("tmctl.dll")]
        static extern int TmcSetTimeout(int id, int tmo);
        [DllImport("tmctl.dll")]
        static extern int TmcDeviceClear(int id);
        [DllImport("tmctl.dll")]
        static extern int TmcGetLastError(int id);
        /// <summary>
        /// list must already hold max entries; num comes back as the number actually filled in.
        /// </summary>
        [DllImport("tmctl.dll")]
        static extern int TmcSearchDevices(int wire, [In, Out] TMCTLProxy.DEVICELIST[] list, int max, ref int num, string option);

        public unsafe int Initialize(int wire, string comm, ref int id)
        {
            int result;
            // fixed keeps id from moving while native code writes through p, so the handle lands
            // in the caller's ref variable.
            fixed (int* p = &id)
            {
                result = TmcInitialize(wire, comm, p);
            }
            return result;
        }
        /// <summary>
        /// This and the other int-returning wrappers pass the DLL code through unchanged, with 0
        /// meaning success; SetTimeout and DeviceClear reduce it to a bool.
        /// </summary>
        public int Finish(int id)
        {
            return TmcFinish(id);
        }
        public int Send(int id, string msg)
        {
            return TmcSend(id, msg);
        }
        public int Receive(int id, [Out] StringBuilder buff, int blen, ref int rlen)
        {
            int err = TmcReceive(id, buff, blen, ref rlen);
            if (err == 0)
            {
                // note) TmcReceive(C DLL)の処理の中で、返却バッファの長さをrlenに入 れる場合、\0の文字をrlenに含めてしまう。
                // 本来ならば、ATのEOSで文字列の終端を判断できるが、tmctlでは終端を判断する\0を含めてしまうので、
                // 受信したバッファの長さから、rlenの長さ分を削減して、本来の受信デー タの長さまで補正する。
                // これを行わないと、受信したデータの長さがrlen分の補正されていない値を長くなってしまう。
                int strlen = buff.Length;
                // strlen becomes the count of characters beyond rlen. For example, a 12-character
                // buffer with rlen 10 gives 2, and Remove(10, 2) leaves exactly rlen characters.
                strlen -= rlen;
                if (strlen > 0)
                {
                    buff.Remove(rlen, strlen);
                }
            }

            return err;
        }
        /// <summary>
        /// Returns true only when the whole block, including trimTailSize extra bytes, was read.
        /// buff stays null when the header fails or reports length 0.
        /// </summary>
        public bool ReceiveBlockData(int id, out byte[] buff, int trimTailSize = 0, int batchDataSize = 2048, bool allowEmptyBlock = false)
        {
            bool result = false;
            buff = null;

            int length = 0;

            // The header gives the payload length in bytes; if this call fails, the method returns
            // false without reading any data.
            if (TmcReceiveBlockHeader(id, ref length) == 0)
            {
                if (length > 0)
                {
                    buff = new byte[length];
                    int receivedBlockLen = 0;
                    int batchLen = batchDataSize; // 一度の受信の最大バイト数
                    byte[] recvBuff = new byte[batchLen];

                    // The loop reads trimTailSize bytes past the payload so they are consumed from
                    // the device, but the copy below never writes them into buff.
                    while (receivedBlockLen < length + trimTailSize)
                    {
                        int end = 0;
                        int rlen = 0;

                        // Each request is capped at batchLen and at what remains. With length
                        // 5000, trimTailSize 1 and batch 2048, the requests are 2048, 2048 and 905
                        // bytes.
                        int blen = Math.Min(batchLen, (length + trimTailSize - receivedBlockLen));
                        int err = TmcReceiveBlockData(id, recvBuff, blen, ref rlen, ref end);

                        // On a read error the loop stops; buff keeps the bytes copied so far, and
                        // the check below returns false.
                        if(err != 0)
                        {
                            break;
                        }

                        // The copy is capped at the space left in buff. In the 5000/1 example, the
                        // last read gives 905 bytes but only 904 are copied, dropping the tail
                        // byte.
                        Array.Copy(recvBuff, 0, buff, receivedBlockLen, Math.Min(rlen, (length - receivedBlockLen)));

                        receivedBlockLen += rlen;
                    }

                    result = receivedBlockLen >= length + trimTailSize;
                }
                else if(allowEmptyBlock)
                {
                    // An empty block counts as success only when the caller allows it, and buff is
                    // then still null.
                    result = true;
                }
            }

            return result;
        }
        public bool SetTimeout(int id, int timeout)
        {
            return TmcSetTimeout(id, timeout) == 0;
        }
        public bool DeviceClear(int id)
        {
            return TmcDeviceClear(id) == 0;
        }
        public int GetLastError(int id)
        {
            return TmcGetLastError(id);
        }
        public int SearchDevices(int wire, int maxNum, out List<string> foundAddressList)
        {
            foundAddressList = new List<string>();

            // Every entry is created with an empty adr so the marshaller has a 64-character fixed
            // string slot to fill for each one.
            DEVICELIST[] listArray = new DEVICELIST[maxNum];
            for(int i=0; i<maxNum; i++)
            {
                listArray[i] = new DEVICELIST() { adr = "" };
            }
            int num = 0;
            string option = "";
            int result = TmcSearchDevices(wire, listArray, maxNum, ref num, option);

            // On failure the returned list is empty; on success it holds only the first num
            // entries, not maxNum.
            if (result == 0)
            {
                for (int i = 0; i < num; i++)
                {
                    foundAddressList.Add(listArray[i].adr);
                }
            }

            return result;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICELIST
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string adr;
        };
    }

    /// <summary>
    /// TMC100/TMC200用の通信ラッパー。TMCTLをC#から利用できるようにする。
    /// </summary>
    public class TMCTLComm
    {
        /// <summary>
        /// Stays -1 until TmcInitialize writes the handle; every later DLL call passes this value.
        /// </summary>
        public int commID = -1;
        /// <summary>
        /// Set only by Open when verification succeeds, to the second comma-separated field of the
        /// *IDN? reply.
        /// </summary>
        public string model = "";
        private bool _enableVerboseLog;
        private string _host;
        /// <summary>
        /// Created only by Open or SearchDevices, so Send, Receive, Close and the other instance
        /// calls need one of those called first.
        /// </summary>
        private TMCTLProxy tmctl;
        /// <summary>
        /// Written only when TmcInitialize fails in Open, holding what GetLastError returned then.
        /// </summary>
        public int lastErrCode;

        /// <summary>
        /// for only use search devices.
        /// </summary>
        public TMCTLComm()
        {
            _enableVerboseLog = false;
        }

        /// <summary>
        /// for normal use
        /// </summary>
        /// <param name="enableVerboseLog"></param>
        public TMCTLComm(bool enableVerboseLog)
        {
            _enableVerboseLog = enableVerboseLog;
        }

        /// <summary>
        /// Open TMCTL communication.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="commType"></param>
        /// <returns>true iff success to open.</returns>
        public bool Open(string host, int commType = 8, VerifyModelFunc verifyFunc = null)
        {
            int err = 0;
            tmctl = new TMCTLProxy();
            if (tmctl != null)
            {
                // commType is passed as the wire argument and host as the address string; on
                // success commID holds the new handle.
                err = tmctl.Initialize(commType, host, ref commID);
                if (err == 0)
                {
                    _host = host;
                    // The result of setting the timeout is not checked, so Open can still succeed
                    // if this call fails.
                    tmctl.SetTimeout(commID, 30);

                    if (verifyFunc != null)
                    {
                        // Identification needs the device to answer *IDN?; the reply is read with
                        // a limit of 100 bytes.
                        err = Send("*IDN?") ? 0 : 1;

                        int len = 100;
                        string buf = "";
                        int blen = 0;

                        err = Receive(ref buf, len, ref blen);

                        if (err == 0)
                        {
                            // The reply is split on commas and field 1 is taken as the model. A
                            // reply of the form "A,B,C,D" gives model "B"; a reply with fewer than
                            // three fields fails.
                            var strInfoList = buf.Split(',');
                            if (strInfoList.Length > 2)
                            {
                                err = verifyFunc == null || verifyFunc(strInfoList[1]) ? 0 : 1;

                                if (err == 0)
                                {
                                    model = strInfoList[1];
                                }
                            }
                            else
                            {
                                err = 1;
                            }
                        }
                    }
                }
                else
                {
                    // マニュアルP.380でdll自体は動くがコネクションが張れなかった際、TmcGetLastErrorが457を返す。
                    lastErrCode = this.GetLastError();
                }

                // Verifyが失敗した場合はErrorとして扱い、通信は閉じる
                if (err != 0)
                {
                    // Any failure after a successful Initialize, including a rejected model,
                    // releases the handle through Close, and Open returns false.
                    Close();
                }
            }
            return err == 0;
        }


        public void Close()
        {
            tmctl.Finish(commID);    // tmctlの終了ハンドルコール
        }

        /// <summary>
        /// Send command to tmc process, and receive result and parse it as DataType.
        /// </summary>
        /// <typeparam name="DataType"></typeparam>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool QueryValue<DataType>(string command, ParseFun<DataType> parseFunc, ref DataType value)
        {
            // Lenient variant: if parseFunc rejects the text, value keeps its old content and the
            // call still returns true as long as the send and receive worked.
            return QueryAndParseValue(command, false, parseFunc, ref value);
        }
        public bool QueryAndParseValue<DataType>(string command, ParseFun<DataType> parseFunc, ref DataType value)
        {
            // Strict variant: a parse failure makes the call return false, and value is left
            // unchanged.
            return QueryAndParseValue(command, true, parseFunc, ref value);
        }
        private bool QueryAndParseValue<DataType>(string command, bool strictParseResult,  ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool result = Send(command);

            string recved = "";
            if (result)
            {
                result = Receive(out recved);
            }

            if (result)
            {
                if (recved.Length > 0)
                {
                    // A trailing "\r\n" or a lone "\n" is stripped before parsing, so "1.5\r\n"
                    // reaches parseFunc as "1.5".
                    if (recved.Length > 1 && recved[recved.Length - 2] == '\r' && recved[recved.Length - 1] == '\n')
                    {
                        // remove last 2 letters.
                        recved = recved.Substring(0, recved.Length - 2);
                    }
                    else if (recved[recved.Length - 1] == '\n')
                    {
                        // remove last letter.
                        recved = recved.Substring(0, recved.Length - 1);
                    }
                }

                DataType parsedValue;
                // parseFunc follows the TryParse pattern; value is assigned only when it returns
                // true.
                if (parseFunc(recved, out parsedValue))
                {
                    value = parsedValue;
                }
                else if(strictParseResult)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Send command to tmc process, and receive result as string.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool QueryValue(string command, out string value)
        {
            bool result = Send(command);

            string recved = "";
            if (result)
            {
                result = Receive(out recved);
            }

            if (result)
            {
                // Same line-end stripping as the generic query; on a failed send or receive value
                // is set to an empty string instead.
                if (recved.Length > 0)
                {
                    if (recved.Length > 1 && recved[recved.Length - 2] == '\r' && recved[recved.Length - 1] == '\n')
                    {
                        // remove last 2 letters.
                        recved = recved.Substring(0, recved.Length - 2);
                    }
                    else if (recved[recved.Length - 1] == '\n')
                    {
                        // remove last letter.
                        recved = recved.Substring(0, recved.Length - 1);
                    }
                }
                value = recved;
            }
            else
            {
                value = "";
            }
            return result;
        }

        /// <summary>
        /// Extract string data in param.
        /// Delete " at the both ends of param. 
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public static string ExtractString(string param)
        {
            // One trailing newline is dropped first, so "\"abc\"\n" becomes "\"abc\"" and then
            // abc.
            if (param.Length > 0 && param[param.Length - 1] == '\n')
            {
                param = param.Substring(0, param.Length - 1);
            }
            string result = param;
            // Quotes are removed only when the text is longer than two characters, so "\"\"" comes
            // back unchanged while "\"a\"" becomes a.
            if (param.Length > 2)
            {
                if (param[0] == '"' && param[param.Length - 1] == '"')
                {
                    result = param.Substring(1, param.Length - 2);
                }
            }

            return result;
        }

        /// <summary>
        /// make string data appropriate for parameter.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string MakeParamString(string str)
        {
            // Wraps str in double quotes so it can be sent as a string parameter; ExtractString
            // strips them again.
            return "\"" + str + "\"";
        }

        public bool Send(string msg)
        {
            int ret = tmctl.Send(commID, msg);
            
            // Both outcomes are logged at Information level, and only when verbose logging was
            // chosen in the constructor.
            if (_enableVerboseLog)
            {
                if (ret == 0)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, 
                                string.Format("TMCTL Send to {0} command OK: {1}", _host, msg));
                }
                else
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                string.Format("TMCTL Send to {0} command NG: {1}, error({2})", _host, msg, ret));
                }
            }            

            return ret == 0;
        }

        public int Receive(ref string buf, int blen, ref int rlen)
        {
            // blen, not the 20000 capacity, limits how much the DLL may write; the return value is
            // the raw DLL code, not a bool.
            StringBuilder sbuf = new StringBuilder(20000);
            int err = tmctl.Receive(commID, sbuf, blen, ref rlen);
            buf = sbuf.ToString();
            return err;
        }

        public bool Receive(out string buf)
        {
            // Replies longer than 2000 bytes are cut to that limit by the DLL call.
            int len = 2000;
            int blen = 0;
            StringBuilder sbuf = new StringBuilder(20000);
            int err = tmctl.Receive(commID, sbuf, len, ref blen);


            if (err == 0)
            {
                buf = sbuf.ToString();

                if (_enableVerboseLog)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                string.Format("TMCTL Receive from {0} OK: {1}", _host, buf));
                }
            }
            else
            {
                if (_enableVerboseLog)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                string.Format("TMCTL Receive from {0} NG, error({1})", _host, err));
                }

                buf = "";
            }
            return err == 0;
        }

        public bool ReceiveBlockData(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048, bool allowEmptyBlock = false)
        {
            return tmctl.ReceiveBlockData(commID, out buf, trimTailSize, batchDataSize, allowEmptyBlock);
        }

        public int GetLastError()
        {
            return tmctl.GetLastError(commID);
        }

        public void SetTimeout(int timeout)
        {
            // The DLL result is discarded here, so a failed timeout change goes unnoticed by
            // callers.
            tmctl.SetTimeout(commID, timeout);
        }

        public int SearchDevices(int commType, int maxNum, out List<string> foundAddressList)
        {
            // Replaces any proxy created by Open, so searching needs no open connection; the
            // stored commID is left as it was.
            this.tmctl = new TMCTLProxy();
            return tmctl.SearchDevices(commType, maxNum, out foundAddressList);
        }

        /// <summary>
        /// Matches the TryParse shape, so methods such as int.TryParse can be passed directly.
        /// </summary>
        public delegate bool ParseFun<DataType>(string s, out DataType value);
        /// <summary>
        /// Receives the model field of the *IDN? reply and returns true to accept the device.
        /// </summary>
        public delegate bool VerifyModelFunc(string modelStr);
    }

    /// <summary>
    /// TMCTLComm のラッパー。disposeの対象が存在しないので、sleepによる処理の遅延だけを行っている。
    /// </summary>
    public class TMCTLCommDelayWrapper
    {        
        TMCTLComm _comm;
        /// <summary>
        /// Milliseconds slept after each send or query call; the receive, block, timeout and search
        /// calls forward without sleeping.
        /// </summary>
        int _commandDelayMs;

        /// <summary>
        /// for only use search devices.(TMC200など)
        /// </summary>
        public TMCTLCommDelayWrapper(int commandDelayMs)
        {
            _comm = new TMCTLComm();
            _commandDelayMs = commandDelayMs;
        }

        /// <summary>
        /// for normal use
        /// </summary>
        /// <param name="enableVerboseLog"></param>
        public TMCTLCommDelayWrapper(int commandDelayMs, bool enableVerboseLog)
        {
            _comm = new TMCTLComm(enableVerboseLog);
            _commandDelayMs = commandDelayMs;
        }

        /// <summary>
        /// Open TMCTL communication.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="commType"></param>
        /// <returns>true iff success to open.</returns>
        public bool Open(string host, int commType = 8, TMCTLComm.VerifyModelFunc verifyFunc = null)
        {
            // Open is forwarded without a delay; only commands sent through the query and Send
            // methods are spaced out.
            return _comm.Open(host, commType, verifyFunc);
        }
        public void Close()
        {
            _comm.Close();    // tmctlの終了ハンドルコール
        }

        /// <summary>
        /// Send command to tmc process, and receive result and parse it as DataType.
        /// </summary>
        /// <typeparam name="DataType"></typeparam>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool QueryValue<DataType>(string command, TMCTLComm.ParseFun<DataType> parseFunc, ref DataType value)
        {
            // Calls the lenient TMCTLComm.QueryValue, so a parse failure still returns true, and
            // the sleep happens whether or not the query worked.
            bool result = _comm.QueryValue(command, parseFunc, ref value);
            Thread.Sleep(_commandDelayMs);

            return result;
        }
        public bool QueryAndParseValue<DataType>(string command, TMCTLComm.ParseFun<DataType> parseFunc, ref DataType value)
        {
            bool result = _comm.QueryAndParseValue(command, parseFunc, ref value);
            Thread.Sleep(_commandDelayMs);

            return result;
        }

        /// <summary>
        /// Send command to tmc process, and receive result as string.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool QueryValue(string command, out string value)
        {
            bool result = _comm.QueryValue(command, out value);
            Thread.Sleep(_commandDelayMs);

            return result;
        }

        public bool Send(string msg)
        {
            bool result = _comm.Send(msg);
            // The pause follows every send, so a Receive called right after this already waits
            // _commandDelayMs.
            Thread.Sleep(_commandDelayMs);

            return result;
        }

        public int Receive(ref string buf, int blen, ref int rlen)
        {
            return _comm.Receive(ref buf, blen, ref rlen);
        }

        public bool Receive(out string buf)
        {
            return _comm.Receive(out buf);
        }

        public bool ReceiveBlockData(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048, bool allowEmptyBlock = false)
        {
            return _comm.ReceiveBlockData(out buf, trimTailSize, batchDataSize, allowEmptyBlock);
        }

        public int GetLastError()
        {
            return _comm.GetLastError();
        }

        public void SetTimeout(int timeout)
        {
            _comm.SetTimeout(timeout);
        }

        public int SearchDevices(int commType, int maxNum, out List<string> foundAddressList)
        {
            return _comm.SearchDevices(commType, maxNum, out foundAddressList);
        }
    }

}
