 /*
  * Drives an oscilloscope simulator over a packet connection. Open connects to the given host on a
  * fixed port and Close drops that connection. The commands send one packet each, typed by a
  * PacketTypes value. All but ForceTrigger read a reply through SendAndRecvPacket and first check
  * that the reply carries the same type. Request bodies are UTF-8 JSON built by MakeJsonPacketData
  * from the nested parameter classes or plain values. Replies are a one-byte status, raw bytes or
  * JSON read back by ParseJsonResultPacket. Every exchange goes through the single _commConnection
  * field and returns false while no connection is open. The waveform readers stack: raw bytes,
  * then 16-bit samples, then physical values scaled with the channel's Y-axis parameters.
  */
 using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using MelviRix.Log;

namespace MelviRix.Osci
{
    /// <summary>
    /// オシロスコープシミュレータ通信制御クラス
    /// </summary>
    public class OscilloscopeSimulatorComm : IOscilloscopeComm
    {
        /// <summary>
        /// 通信ポートNo
        /// </summary>
        public static readonly UInt16 PortNo = 31001;
        /// <summary>
        /// 通信パケット送受信種別
        /// </summary>
        public enum PacketTypes
        {
            /* 0x00 : none
             */
            None            = 0x00,
            
            /* 0x01 : Force Trigger
             * 
             *[Request]
             *  なし
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            ForceTrigger    = 0x01,

            /* 0x02 : Get Acquisition State
             * 
             *[Request]
             *  なし
             *  
             *[Response]
             *  波形取得中か？    1byte       1:取得中/0:停止
             */
            GetAcqState     = 0x02,

            /* 0x03 : Get device image
             * 
             *[Request]
             *  なし
             *  
             *[Response]
             *  機器画像          バイナリデータ  JPG画像形式
             */
            GetDeviceImage      = 0x03,

            /* 0x04 : Get Waveform Channel List
             * 
             *[Request]
             *  なし
             *  
             *[Response]
             *  波形データチャンネルリスト(json) bynary
             */
            GetWaveformChList   = 0x04,

            /* 0x05 : Get Waveform Data
             * 
             *[Request]
             *  チャンネル、開始/終了ポイントのパラメータ(json) bynary
             *  
             *[Response]
             *  波形取得データ    バイナリ(波形取得分のデータをそのまま転送)
             */
            GetWaveformData     = 0x05,

            /* 0x06 : Get Waveform Data Length
             * 
             *[Request]
             *  チャンネル(json) bynary
             *  
             *[Response]
             *  波形データレングス   8byte   in64_t
             */
            GetWaveformDataLength     = 0x06,

            /* 0x07 : Get waveform x axis parameter
             * 
             *[Request]
             *  チャンネル(json) bynary
             *  
             *[Response]
             *  X軸パラメータ(json) bynary
             */
            GetWaveformXAxisParam     = 0x07,

            /* 0x08 : Get waveform y axis parameter
             * 
             *[Request]
             *  チャンネル(json) bynary
             *  
             *[Response]
             *  Y軸パラメータ(json) bynary
             */
            GetWaveformYAxisParam     = 0x08,

            /* 0x09 : Get waveform y axis unit
             * 
             *[Request]
             *  チャンネル(json) bynary
             *  
             *[Response]
             *  Y軸単位(json) bynary
             */
            GetWaveformYAxisUnit     = 0x09,
            
            /* 0x0A : Set channel coupling property
             * 
             *[Request]
             *  カップリングのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetChCoupling   = 0x0A,

            /* 0x0B : Set channel enable
             * 
             *[Request]
             *  チャンネルイネーブルのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetChEnable     = 0x0B,

            /* 0x0C : Set channel range device
             * 
             *[Request]
             *  レンジタイプのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetChRange      = 0x0C,

            /* 0x0D : Set channel trigger level
             * 
             *[Request]
             *  トリガーレベルのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetChTrigger    = 0x0D,

            /* 0x0E : Set edge trigger setting
             * 
             *[Request]
             *  エッジトリガー設定のパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetEdgeTrigger  = 0x0E,

            /* 0x0F : Set sampling rate
             * 
             *[Request]
             *  サンプリングレートのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetSampleRate   = 0x0F,

            /* 0x10 : Set trigger mode
             * 
             *[Request]
             *  トリガーモードのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetTriggereMode   = 0x10,

            /* 0x11 : Set trigger position
             * 
             *[Request]
             *  トリガーポジションのパラメータ(json) bynary
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            SetTriggerPosition   = 0x11,

            /* 0x12 : Start signle acquisition
             * 
             *[Request]
             *  なし
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            StartSingleAcq  = 0x12,

            /* 0x13 : Stop acquisition
             * 
             *[Request]
             *  なし
             *  
             *[Response]
             *  成功/失敗         1byte       1:OK/0:NG
             */
            StopAcq         = 0x13,

            /* 0x14 : Test send command
             * 
             *[Request]
             *  コマンド(json) bynary
             *  
             *[Response]
             *  成功/失敗            1byte   1:OK/0:NG
             */
            TestSendCommand = 0x14,

            /* 0x15 : Test command
             * 
             *[Request]
             *  コマンド(json) bynary
             *  
             *[Response]
             *  文字列(json) bynary
             */
            TestCommand     = 0x15,
        }

        #region 各パケットのパラメータクラス
        /// <summary>
        /// 波形データ取得パケットのパラメータ
        /// </summary>
        public class GetWaveFormParam
        {
            /// <summary>
            /// Json.NET writes the field names as the JSON keys ch, start and end, so renaming a
            /// field changes the request the simulator has to parse; start and end are passed
            /// through from GetWaveformData unchanged.
            /// </summary>
            public string ch;
            public long start;
            public long end;
        }
    
        /// <summary>
        /// 波形のX軸パラメータデータ
        /// </summary>
        public class WaveformXAxisParam
        {
            /// <summary>
            /// Filled by deserializing the GetWaveformXAxisParam reply; a key missing from the JSON
            /// leaves its field at the CLR default, null for unit and zero or default(DateTime) for
            /// the others.
            /// </summary>
            public DateTime startTime;
            public string unit;
            public double interval;
            public long triggerPos;
        }

        /// <summary>
        /// 波形のY軸パラメータデータ
        /// </summary>
        public class WaveformYAxisParam
        {
            /// <summary>
            /// Conversion factors used by the double overload of GetWaveformData: physical value =
            /// raw sample × scale + offset.
            /// </summary>
            public double offset;
            public double scale;
        }

        /// <summary>
        /// カップリング設定パケットのパラメータ
        /// </summary>
        public class ChCouplingParam
        {
            /// <summary>
            /// Request body for SetChCoupling; like the other request classes it is built fresh for
            /// each call and serialized with its field names as keys.
            /// </summary>
            public string ch;
            public CouplingMode mode;
        }

        /// <summary>
        /// チャンネルイネーブル設定パケットのパラメータ
        /// </summary>
        public class ChEnableParam
        {
            public string ch;
            public bool enable;
        }

        /// <summary>
        /// レンジ設定パケットのパラメータ
        /// </summary>
        public class ChRangeParam
        {
            public string ch;
            public RangeType rangeType;
        }

        /// <summary>
        /// Request body for SetChTrigger, written as the JSON keys ch and level.
        /// </summary>
        public class ChTriggerParam
        {
            public string ch;
            public double level;
        }

        /// <summary>
        /// Request body for SetEdgeTrigger, carrying the edge type, level and hysteresis for one
        /// channel in a single request.
        /// </summary>
        public class ChEdgeTriggerParam
        {
            public string ch;
            public EdgeTriggerType triggerType;
            public double level;
            public double hysteresis;
        }

        /// <summary>
        /// サンプリングレートパラメータ
        /// </summary>
        public class SampleRateParam
        {
            /// <summary>
            /// Holds the two 64-bit values of the sample rate request, serialized as the keys
            /// sampleRate and recordLength.
            /// </summary>
            public Int64 sampleRate;
            public Int64 recordLength;
        }

        #endregion

        /// <summary>
        /// 通信実体クラス
        /// </summary>
        private SimplenessComm.CommConnection _commConnection = null;

        /// <summary>
        /// 通信接続を閉じる
        /// </summary>
        public void Close()
        {            
            // Closes the connection and then nulls the field, so a later Open can create a fresh
            // connection, since Open connects only when the field is null; a second Close finds
            // null and does nothing.
            if (_commConnection != null)
            {
                _commConnection.Close();
                _commConnection = null;
            }
        }

        /// <summary>
        /// 強制トリガを発行する
        /// </summary>
        /// <returns></returns>
        public bool ForceTrigger()
        {
            var res = false;

            // Every command repeats this guard: Open must have succeeded and the connection must
            // still report itself connected, otherwise nothing is sent and the result stays false.
            if (_commConnection != null && _commConnection.IsConnected())
            {
                // Uses SendPacket rather than SendAndRecvPacket, so no reply payload is read here
                // and the result is only what SendPacket returns.
                res = _commConnection.SendPacket((int)PacketTypes.ForceTrigger, null);
            }

            return res;
        }
        /// <summary>
        /// AcqState取得
        /// </summary>
        /// <param name="isAcqing"></param>
        /// <returns></returns>
        public bool GetAcqState(out bool isAcqing)
        {
            var res = false;
            // Preset so the out value is defined on every path, including when there is no
            // connection.
            isAcqing = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // No request body is sent; the reply's type and payload come back through the out
                // parameters for the checks below.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetAcqState,
                                            null, out packetType, out data);

                // 応答が正常かチェック
                if (res == true)
                {
                    // If the reply type differs or the payload is null, res keeps the transport's
                    // true while isAcqing keeps its false preset.
                    if (packetType == (int)PacketTypes.GetAcqState)
                    {
                        if (data != null)
                        {
                            // Only the first payload byte is read, and any nonzero value means
                            // acquisition is running: 0x01 gives true, 0x00 gives false.
                            if (data[0] != 0)
                                isAcqing = true;
                            else
                                isAcqing = false;
                        }
                    }
                }
                else
                {
                    // A failed exchange reports false both as the return value and as the state.
                    isAcqing = false;
                }
            }

            return res;
        }

        /// <summary>
        /// 機器画像を取得する
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool GetDeviceImage(string path)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // The reply payload is the whole JPG image as raw bytes, written to path as it is,
                // with no decoding.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetDeviceImage,
                                            null, out packetType, out data);
                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetDeviceImage)
                    {
                        if (data != null)
                        {
                            try
                            {
                                // File.WriteAllBytes creates the file, or overwrites one that
                                // already exists at path.
                                File.WriteAllBytes(path, data);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Save device image failed.");
                                LogWriter.Instance.WriteToLog(ex);
                                // A write failure turns a successful exchange into a false result
                                // after logging both the message and the exception.
                                res = false;
                            }
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// 波形データチャンネルリストを取得する
        /// </summary>
        /// <param name="chList"></param>
        /// <returns></returns>
        public bool GetWaveformChList(out List<String> chList)
        {
            var res = false;
            // Starts as an empty list, but ParseJsonResultPacket sets its out argument to default
            // first, so after a parse failure chList is null rather than empty.
            chList = new List<string>();

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetWaveformChList,
                                            null, out packetType, out data);
                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetWaveformChList)
                    {
                        if (data != null)
                        {
                            // The payload is a JSON array of strings; for example ["CH1","CH2"]
                            // yields a two-item list. The return value becomes the parse result.
                            res = ParseJsonResultPacket<List<String>>(data, out chList);
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Lowest of the three GetWaveformData overloads: it hands back the reply payload without
        /// interpreting its byte layout, and the short and double overloads build on it.
        /// </summary>
        public bool GetWaveformData(String ch, long start, long end, out byte[] rawData)
        {
            var res = false;
            rawData = null;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // The channel and the point range travel as one JSON object, e.g.
                // {"ch":"CH1","start":0,"end":999}.
                GetWaveFormParam param = new GetWaveFormParam(){ch = ch, start = start, end = end};

                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetWaveformData,
                                            MakeJsonPacketData(param), out packetType, out data);
                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetWaveformData)
                    {
                        if (data != null)
                        {
                            // The payload array is returned directly. rawData stays null when the
                            // reply type differs or no payload came back, even though res can
                            // still be true.
                            rawData = data;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// 波形データ(2byteで1点)を符号付き整数で取得する
        /// </summary>
        public bool GetWaveformData(String ch, long start, long end, out short[] datas)
        {
            // Stays null on every false path; it is set only once conversion begins.
            datas = null;
            byte[] rawData;
            // Requires a non-null payload as well as a true result, because the raw overload can
            // return true with null bytes.
            var res = GetWaveformData(ch, start, end, out rawData) && rawData != null;

            if (res == true)
            {
                // Two bytes form one sample, and integer division drops an odd trailing byte: 7
                // bytes give 3 samples, covering bytes 0 to 5.
                datas = new short[rawData.Length / 2];
                for (int i = 0; i < datas.Length; i++)
                {
                    // BitConverter reads each pair in the host's byte order, so samples decode as
                    // intended only if the simulator writes them in that same order.
                    datas[i] = BitConverter.ToInt16(rawData, i * 2);
                }
            }

            return res;
        }

        /// <summary>
        /// 波形データをY軸パラメータ(scale, offset)で物理値に換算して取得する
        /// </summary>
        public bool GetWaveformData(String ch, long start, long end, out double[] datas)
        {
            // The zero presets only satisfy definite assignment; offset and scale are used only
            // after both exchanges have returned true.
            datas = null;
            short[] rawData;
            double offset = 0;
            double scale = 0;
            // Two round trips: first the samples, then the channel's Y-axis parameters. The &&
            // skips the axis request when the sample read failed.
            var res = GetWaveformData(ch, start, end, out rawData)
                      && GetWaveformYAxisParam(ch, out offset, out scale);

            if (res == true)
            {
                datas = new double[rawData.Length];
                for (int i = 0; i < datas.Length; i++)
                {
                    // Linear conversion of each sample, e.g. raw 200 with scale 0.005 and offset
                    // -0.5 gives 200 × 0.005 − 0.5 = 0.5.
                    datas[i] = rawData[i] * scale + offset;
                }
            }

            return res;
        }

        /// <summary>
        /// 波形データチャンネルリストにチャンネルがあるか
        /// </summary>
        public bool IsChWaveformExist(String ch, out bool exist)
        {
            List<String> chList;
            // The return value says only whether the list was fetched. exist is false on any
            // failure, when the list is null, or when no entry equals ch under case-sensitive
            // string comparison.
            var res = GetWaveformChList(out chList);
            exist = res && chList != null && chList.Contains(ch);

            return res;
        }

        /// <summary>
        /// Reads the channel's data length as one Int64 taken from the reply payload.
        /// </summary>
        public bool GetWaveformDataLength(String ch, out long length)
        {
            var res = false;
            length = 0;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // A bare string serializes to a JSON string literal, so for channel CH1 the
                // request body is the five bytes "CH1", quotes included; the X-axis, Y-axis and
                // unit requests send the channel the same way.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetWaveformDataLength,
                                                    MakeJsonPacketData(ch), out packetType, out data);

                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetWaveformDataLength)
                    {
                        if (data != null)
                        {
                            // Only a payload of exactly 8 bytes is decoded, in host byte order;
                            // any other length leaves length at 0 while res can still be true.
                            if (data.Length == 8)
                            {
                                length = BitConverter.ToInt64(data, 0);
                            }
                        }
                    }
                }
            }

            return res;
        }

        public bool GetWaveformXAxisParam(String ch, out DateTime startTime, 
                                          out string unit, out double interval, out Int64 triggerPos)
        {
            var res = false;
            // These defaults are what callers get whenever the exchange or the parse does not
            // supply values.
            startTime = DateTime.MinValue;
            unit = "";
            interval = 0;
            triggerPos = 0;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetWaveformXAxisParam,
                                            MakeJsonPacketData(ch), out packetType, out data);
                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetWaveformXAxisParam)
                    {
                        if (data != null)
                        {
                            WaveformXAxisParam resultParam = null;
                            // The JSON text null parses without error to a null object, so
                            // resultParam is checked as well as res before any field is copied
                            // out.
                            res = ParseJsonResultPacket<WaveformXAxisParam>(data, out resultParam);
                            if (res == true && resultParam != null)
                            {
                                // Copied field by field, so the out parameters keep their defaults
                                // unless a whole object was parsed.
                                startTime = resultParam.startTime;
                                unit = resultParam.unit;
                                interval = resultParam.interval;
                                triggerPos = resultParam.triggerPos;
                            }
                        }
                    }
                }
            }

            return res;
        }

        public bool GetWaveformYAxisParam(String ch, out double offset, out double scale)
        {
            var res = false;
            offset = 0;
            scale = 0;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // The reply is a JSON object whose offset and scale keys match WaveformYAxisParam.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetWaveformYAxisParam,
                                            MakeJsonPacketData(ch), out packetType, out data);
                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetWaveformYAxisParam)
                    {
                        if (data != null)
                        {
                            WaveformYAxisParam resultParam = null;
                            // Same guard as the X-axis reader. A reply of JSON null gives true
                            // with scale and offset both 0, and the double GetWaveformData
                            // overload then turns every sample into 0.
                            res = ParseJsonResultPacket<WaveformYAxisParam>(data, out resultParam);
                            if (res == true && resultParam != null)
                            {
                                offset = resultParam.offset;
                                scale = resultParam.scale;
                            }
                        }
                    }
                }
            }

            return res;
        }

        public bool GetWaveformYAxisUnit(String ch, out String unit)
        {
            var res = false;
            unit = "";

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.GetWaveformYAxisUnit,
                                            MakeJsonPacketData(ch), out packetType, out data);
                // 応答が正常かチェック
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.GetWaveformYAxisUnit)
                    {
                        if (data != null)
                        {
                            // The reply is a JSON string literal. On a parse failure unit becomes
                            // null rather than the empty preset, because the out argument is reset
                            // to default first.
                            res = ParseJsonResultPacket<String>(data, out unit);
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// 通信接続を開く
        /// </summary>
        public bool Open(string host)
        {
            bool res = false;

            // Connects only when no connection is held; calling Open again while connected returns
            // false and keeps the existing connection to its first host.
            if (_commConnection == null)
            {
                _commConnection = new SimplenessComm.CommConnection();
                // Always targets PortNo; only the host name comes from the caller.
                res = _commConnection.Connect(host, PortNo);
                if (res == false)
                {
                    // A failed Connect drops the object, so the null guard above lets a later Open
                    // retry with a new instance.
                    _commConnection = null;
                }
            }

            return res;
        }
        /// <summary>
        /// Setting Channel Coupling
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="coupling"></param>
        /// <returns></returns>
        public bool SetChCoupling(String ch, CouplingMode coupling)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // Each setter follows this shape: build the request object, send it as JSON, and
                // read a one-byte status reply.
                ChCouplingParam param = new ChCouplingParam(){ch=ch, mode=coupling};
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetChCoupling,
                                            MakeJsonPacketData(param), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetChCoupling)
                    {
                        if (data != null)
                        {
                            // A nonzero first byte means the simulator accepted the setting, and
                            // zero turns the transport's success into false; if the reply type
                            // differs or the payload is null, res stays as the transport returned
                            // it.
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Same exchange as SetChCoupling, with the body {ch, enable}, where enable serializes as
        /// JSON true or false.
        /// </summary>
        public bool SetChEnable(String ch, bool enable)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                ChEnableParam param = new ChEnableParam(){ch = ch, enable = enable};
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetChEnable,
                                            MakeJsonPacketData(param), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetChEnable)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Same status exchange, with a ChRangeParam body pairing the channel with its RangeType.
        /// </summary>
        public bool SetChRange(String ch, RangeType range)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                ChRangeParam param = new ChRangeParam(){ch=ch, rangeType=range};
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetChRange,
                                            MakeJsonPacketData(param), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetChRange)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Sends the channel and trigger level as {ch, level} and reads the one-byte status reply.
        /// </summary>
        public bool SetChTrigger(String ch, double level)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                ChTriggerParam param = new ChTriggerParam(){ch=ch, level=level};
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetChTrigger,
                                            MakeJsonPacketData(param), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetChTrigger)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The edge type, level and hysteresis go out together in one ChEdgeTriggerParam body, so a
        /// single status byte answers for all three.
        /// </summary>
        public bool SetEdgeTrigger(String ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                ChEdgeTriggerParam param = new ChEdgeTriggerParam(){ch=ch, triggerType=triggerType, level=level, hysteresis=hysteresis};
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetEdgeTrigger,
                                            MakeJsonPacketData(param), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetEdgeTrigger)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// recordLength defaults to 1000000 when omitted; both values are sent as JSON integers.
        /// </summary>
        public bool SetSampleRate(Int64 sampleRate, Int64 recordLength=1000000)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                SampleRateParam param = new SampleRateParam();
                param.sampleRate = sampleRate;
                param.recordLength = recordLength;
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetSampleRate,
                                            MakeJsonPacketData(param), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetSampleRate)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        public bool GetSampleRate(out Int64 sampleRate, out Int64 recordLength)
        {
            sampleRate = 100000;
            recordLength = 100000;

            return false;
        }
        /// <summary>
        /// Set trigger mode
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool SetTriggereMode(String mode = "Simple")
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // The mode is sent as a bare JSON string; the default produces the body "Simple"
                // with its quotes.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetTriggereMode,
                                            MakeJsonPacketData(mode), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetTriggereMode)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// トリガーポジション設定
        /// </summary>
        /// <param name="percent"></param>
        /// <returns></returns>
        public bool SetTriggerPosition(double percent)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // percent is sent as a bare JSON number rather than as an object, so the body
                // holds only the number's text.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.SetTriggerPosition,
                                            MakeJsonPacketData(percent), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.SetTriggerPosition)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// 波形取得開始を要求する
        /// </summary>
        /// <returns></returns>
        public bool StartSingleAcq()
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // Sends a null body and treats the first reply byte as OK or NG, the same way the
                // setters do.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.StartSingleAcq,
                                            null, out packetType, out data);
                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.StartSingleAcq)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// 波形取得停止を要求する
        /// </summary>
        /// <returns></returns>
        public bool StopAcq()
        {
            bool res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                // Same null-body request and one-byte status check as StartSingleAcq.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.StopAcq,
                                            null, out packetType, out data);
                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.StopAcq)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }

        public bool TestCommand(String cmd, out String buf)
        {
            bool res = false;
            buf = "";

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;
                
                // The command text goes out as a JSON string and the reply is parsed back as a
                // JSON string into buf; a failed parse leaves buf null.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.TestCommand,
                                                        MakeJsonPacketData(cmd), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.TestCommand)
                    {
                        if (data != null)
                        {
                            res = ParseJsonResultPacket<String>(data, out buf);
                        }
                    }
                }
            }

            return res;
        }

        public bool TestSendCommand(String cmd)
        {
            var res = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                int packetType = 0;
                byte[] data;

                // Like TestCommand, except that the reply is a one-byte status rather than text.
                res = _commConnection.SendAndRecvPacket((int)PacketTypes.TestSendCommand,
                                                        MakeJsonPacketData(cmd), out packetType, out data);

                // 応答が正常か
                if (res == true)
                {
                    if (packetType == (int)PacketTypes.TestSendCommand)
                    {
                        if (data != null)
                        {
                            if (data[0] != 0)
                                res = true; // OK
                            else
                                res = false; // NG
                        }
                    }
                }
            }

            return res;
        }


        /// <summary>
        /// jsonの結果受信パケットをパースする
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="resultPacket"></param>
        /// <returns></returns>
        private bool ParseJsonResultPacket<T>(byte[] data, out T resultPacket)
        {
            bool res = false;
            // Assigned before the try so the out value is defined even when decoding or
            // deserialization throws.
            resultPacket = default(T);

            // Any exception from UTF-8 decoding or Json.NET is swallowed, so callers see only
            // false, with nothing logged.
            try
            {
                // バイト配列をjsonストリングへ変換
                string json = Encoding.UTF8.GetString(data);
                // jsonパケットをオブジェクトへデシリアライズ
                resultPacket = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings());
                // Reached only when deserialization did not throw; the JSON text null still counts
                // as success, with a null or default result.
                res = true;
            }
            catch (Exception)
            {
            }

            return res;
        }

        /// <summary>
        /// オブジェクトをバイトコードのjsonに変換
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private byte[] MakeJsonPacketData(object obj)
        {
            // Stays null if serialization throws, and that null is then handed to
            // SendAndRecvPacket as the request body.
            byte[] res = null;

            try
            {
                // jsonストリングへシリアライズ
                var json = JsonConvert.SerializeObject(obj);
                // バイトコードへ変換
                res = Encoding.UTF8.GetBytes(json);
            }
            catch (Exception)
            {
            }

            return res;
        }
    }
}
