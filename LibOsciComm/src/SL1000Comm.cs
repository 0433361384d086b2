/*
 * Drives one instrument family over a TMCTLComm text-command session. It opens the link, reads
 * acquisition and per-slot channel settings into Device, writes Device back, starts and stops
 * acquisition and recording, and reads latched raw data blocks. The comm field and Device are
 * shared by all methods: comm is null until Open and again after Close. Only Close, the start/stop
 * methods and the LCD methods check comm for null, so Open has to succeed before the others are
 * called. The usual round trip is Open, ReceiveSetting, edit Device, SendSetting.
 */
namespace MelviRix.Osci
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using TMCTL;
    using static MelviRix.Osci.InvariantNumber;

    public class SL1000Comm : IOsciDeviceComm
    {
        /*-----------------------------------------------------------
         * member param
         */
        private TMCTLComm comm;
        /// <summary>
        /// Filled by ReceiveSetting and read by SendInitSetting and SendSetting. The constructor's
        /// defaults are what gets sent if SendSetting runs before any read.
        /// </summary>
        public OsciDevice Device { get; set; }

        /*-----------------------------------------------------------
         * ex. public function
         */
        public SL1000Comm()
        {
            // Stays null until Open creates a session. The null checks in the start/stop and LCD
            // methods rely on this.
            comm = null;
            Device = new OsciDevice();
            // 100 * 1000 gives 100000. SendInitSetting passes it as the :timebase:srate argument
            // exactly as stored.
            Device.SampleRate = 100 * 1000;
            Device.RecordTime = (long)CommonDevParams.RecordTime850;
            Device.PreTrigger = 10.0; // 10%
            Device.LogicType = MultiLogicType.OR;
            // Starts empty, so SendSetting sends only the global settings until ReceiveSetting
            // fills the list.
            Device.Channels = new List<OsciChannel>();
        }

        // Open device communication
        public bool Open(string host)
        {
            // Makes a fresh session. The predicate handed to TMCTLComm.Open returns true only for
            // strings that start with the same prefix that later sets DevModel.
            comm = new TMCTLComm();
            bool ret = comm.Open(host, 8, (string modelStr) => {
                return modelStr.StartsWith("720120");
            });
            if (ret)
            {
                // With headers off, query replies come back as bare values, which the parsing in
                // this class depends on (for example, comparing the module? reply with NOMODULE).
                // These three Send results are not checked, so they never change ret.
                comm.Send("communicate:header off");
                comm.Send("communicate:verbose on");
                // Halts acquisition as soon as the session opens.
                comm.Send(":STOP");

                // get serial no
                ret = comm.Send("*IDN?");
                if (ret)
                {
                    string ans = "";
                    ret = comm.Receive(out ans);
                    // The identity reply is split on commas after the newline is removed. For
                    // "MAKER,720120X,SN01,F2.10\n", sp[1] sets DevModel, SerialNo becomes "SN01",
                    // and FirmVersion becomes "2.10" because Substring(1) drops the first
                    // character.
                    string[] sp = ans.Replace("\n", "").Split(',');
                    // A reply with fewer than four fields leaves model, serial and firmware
                    // untouched, yet Open can still return true.
                    if (sp.Length >= 4)
                    {
                        // Check model no
                        if (sp[1].StartsWith("720120"))
                        {
                            Device.DevModel = "SL1000";
                        }
                        Device.SerialNo = sp[2];
                        Device.FirmVersion = sp[3].Substring(1);
                    }
                }
            }
            // False if connecting, sending *IDN? or receiving its reply failed. True otherwise,
            // even when the reply could not be split into fields.
            return ret;
        }

        // Close device communication
        public void Close()
        {
            if (comm != null)
            {
                // Restores the header setting that Open switched off, then drops comm so the
                // null-checking methods return false afterwards.
                comm.Send("communicate:header on");
                comm.Send("communicate:verbose on");
                comm.Close();
                comm = null;
            }
        }

        // Get device time
        public DateTime GetDeviceTime()
        {
            // Each step runs only if the one before it succeeded. If any send or receive fails,
            // the host's current local time is returned. If all succeed but TryParse rejects the
            // text, the out argument becomes DateTime.MinValue and that value is returned.
            DateTime devTime = DateTime.Now;
            string date = "";
            string time = "";
            bool ret = comm.Send(":system:clock:date?");
            if (ret)
            {
                ret = comm.Receive(out date);
            }
            if (ret)
            {
                ret = comm.Send(":system:clock:time?");
            }
            if (ret)
            {
                ret = comm.Receive(out time);
            }
            if (ret)
            {
                // Date and time replies are joined with a space and parsed with the current
                // culture's formats.
                DateTime.TryParse(TMCTLComm.ExtractString(date) + " " + TMCTLComm.ExtractString(time), out devTime);
            }
            return devTime;
        }

        // Save the waveform data
        public bool SaveData()
        {
            // *WAI makes the instrument finish the save before it handles any later command.
            return comm.Send(":FILE:SAVE:binary;*WAI;");
        }

        public bool SetRecordToHD()
        {
            // Set HD output mode
            return comm.Send(":ACQuire:RTOut:MODE HD");
        }

        // Setting channel display mode
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            // Never reassigned, so the method returns true whatever the Send calls return.
            bool ret = true;
            foreach (OsciChannel ch in showCHannels)
            {
                string header;
                // A positive SubChNo addresses a sub-channel: ChNo 3 with SubChNo 2 sends
                // ":channel3:schannel2:DISPlay 1", while SubChNo 0 sends ":channel3:DISPlay 1".
                if (ch.SubChNo > 0)
                {
                    header = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    header = string.Format(":channel{0}:", ch.ChNo);
                }

                comm.Send(header + "DISPlay 1");
            }

            // The hide list is sent after the show list, so a channel that appears in both ends up
            // hidden.
            foreach (OsciChannel ch in hideCHannels)
            {
                string header;
                if (ch.SubChNo > 0)
                {
                    header = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    header = string.Format(":channel{0}:", ch.ChNo);
                }

                comm.Send(header + "DISPlay 0");
            }
            return ret;
        }

        // Settings receive
        public bool ReceiveSetting()
        {
            // Every query below is gated on ret. The first failure skips the remaining queries and
            // ends the slot loop, leaving Device partly updated.
            bool ret = true;

            AcquisitionModeType mode = AcquisitionModeType.TRIGGER;
            // Enum.TryParse with two arguments is case-sensitive, so the reply must spell an
            // AcquisitionModeType member name exactly.
            if (ret && comm.QueryValue<AcquisitionModeType>(":acquire:mmode?", Enum.TryParse<AcquisitionModeType>, ref mode))
            {
                Device.AcquisitionMode = mode;
            }
            else
            {
                ret = false;
            }

            double recordLength = 1.0;
            if (ret && comm.QueryValue<double>(":acquire:rlength?", ParseInvariant, ref recordLength))
            {
                // Both record length and sample rate arrive as doubles and are truncated to long
                // when stored.
                Device.RecordTime = (long)recordLength;
            }
            else
            {
                ret = false;
            }

            double sampleRate = 1.0;
            if (ret && comm.QueryValue<double>(":timebase:srate?", ParseInvariant, ref sampleRate))
            {
                Device.SampleRate = (long)sampleRate;
            }
            else
            {
                ret = false;
            }

            double trigPosition = 10; // 10%
            // Unlike the three queries above, a failure here does not clear ret. PreTrigger just
            // keeps its previous value.
            if (ret && comm.QueryValue<double>(":TRIGGER:POSITION?", ParseInvariant, ref trigPosition))
            {
                Device.PreTrigger = trigPosition;
            }

            // Cleared before polling, so the list holds only what this call reads.
            Device.Channels.Clear();
            // Polls slots 1 to 16 and stops early once ret turns false.
            for (int i = 1; i <= 16 && ret; i++)
            {
                string buf = "";
                string header = string.Format(":channel{0}:", i);
                ret = comm.QueryValue(header + "module?", out buf);
                // A NOMODULE reply marks an empty slot, which is skipped. Any other reply becomes
                // a channel with its SubChNo left at the default.
                if (ret && buf != "NOMODULE")
                {
                    // Setup current channel
                    OsciChannel ch = new OsciChannel();
                    ch.ChNo = i;
                    ch.Module = buf;
                    ret = comm.QueryValue(header + "label?", out buf);
                    if (ret)
                    {
                        ch.ChLabel = TMCTLComm.ExtractString(buf);
                    }

                    if (ret)
                    {
                        int disp = 1;
                        ret = comm.QueryValue<int>(header + "display?", int.TryParse, ref disp);
                        if (ret)
                        {
                            // Only a parsed 1 counts as visible. Any other integer hides the
                            // channel.
                            ch.Visible = (disp == 1);
                        }
                    }

                    if (ret)
                    {
                        CouplingMode cmode = CouplingMode.DC;
                        // query coupling parameter for each channel
                        ret = comm.QueryValue<CouplingMode>(header + "coupling?", Enum.TryParse<CouplingMode>, ref cmode);
                        if (ret)
                        {
                            ch.Coupling = cmode;
                        }
                    }


                    if (ret)
                    {
                        // query probe parameter for each channel
                        ret = comm.QueryValue(header + "probe?", out buf);
                        if (ret)
                        {
                            ch.Probe = ConvertParamToProbe(buf);
                        }
                    }

                    if (ret)
                    {
                        // query vdiv parameter for each channel
                        double vdiv = 1.0;
                        ret = comm.QueryValue<double>(header + "vdiv?", ParseInvariant, ref vdiv);
                        if (ret)
                        {
                            // For example, a vdiv of 0.5 becomes range value 5000. CalcDiv
                            // reverses this when the setting is sent back.
                            ch.Range = CalcRange(vdiv, ch.Probe);
                        }
                    }

                    if (ret)
                    {
                        // query aximb off mode parameter for each channel
                        string offSetModeParam = "OFF";
                        ret = comm.QueryValue(header + "LScale:MODE?", out offSetModeParam);
                        if (ret)
                        {
                            // Only the exact reply "AXB" turns scaling on. A, B and Unit are
                            // queried only when it is on, so otherwise they keep their defaults.
                            ch.ABModeOn = (offSetModeParam == "AXB");
                        }
                    }

                    if (ret && ch.ABModeOn)
                    {
                        double sAparam = 1.0;
                        ret = comm.QueryValue<double>(header + "LScale:AValue?", ParseInvariant, ref sAparam);
                        if (ret)
                        {
                            ch.A = sAparam;
                        }
                    }

                    if (ret && ch.ABModeOn)
                    {
                        double sBparam = 1.0;
                        ret = comm.QueryValue<double>(header + "LScale:BValue?", ParseInvariant, ref sBparam);
                        if (ret)
                        {
                            ch.B = sBparam;
                        }
                    }

                    if (ret && ch.ABModeOn)
                    {
                        string dispUnit = "";
                        ret = comm.QueryValue(header + "LScale:Unit?", out dispUnit);
                        if (ret)
                        {
                            // Strips the surrounding quote characters: a reply of "\"mV\"" (4
                            // characters) becomes "mV". A reply of 2 characters or fewer leaves
                            // Unit unchanged.
                            if (dispUnit.Length > 2)
                            {
                                ch.Unit = dispUnit.Substring(1, dispUnit.Length - 2); // remove ""
                            }
                        }
                    }

                    if (ret)
                    {
                        // Get V gain (need when get analyzed data)
                        double gain = 1.0;
                        // Gain and offset are read per slot number through the monitor command
                        // tree rather than the channel header.
                        ret = comm.QueryValue<double>(string.Format(":MONITOR:GAIN:CHANNEL{0}?", i), ParseInvariant, ref gain);
                        if (ret)
                        {
                            ch.Scale = gain;
                        }
                    }

                    if (ret)
                    {
                        // Get V offset (need when get analyzed data)
                        double offset = 0.0;
                        ret = comm.QueryValue<double>(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", i), ParseInvariant, ref offset);
                        if (ret)
                        {
                            ch.Offset = offset;
                        }
                    }

                    // The trigger type is a single device-wide value, but it is queried again for
                    // each installed channel in trigger mode. The last successful read wins.
                    if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                    {
                        MultiLogicType lt = MultiLogicType.OR;
                        ret = comm.QueryValue<MultiLogicType>(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref lt);
                        if (ret)
                        {
                            Device.LogicType = lt;
                        }
                    }

                    // Added even when a query above failed, so the channel that was being read at
                    // the moment of failure stays in the list with only some fields set. The loop
                    // then stops.
                    Device.Channels.Add(ch);
                }
            }
            return ret;
        }

        // Settings receive(Specify the model to allow)
        public bool ReceiveSetting(string[] allowedModel)
        {
            // Same reads as the parameterless overload, with two additions. Only modules listed in
            // allowedModel are read in full, and per-channel OR/AND conditions plus trigger level
            // and width are also queried in trigger mode.
            bool ret = true;

            AcquisitionModeType mode = AcquisitionModeType.TRIGGER;
            if (ret && comm.QueryValue<AcquisitionModeType>(":acquire:mmode?", Enum.TryParse<AcquisitionModeType>, ref mode))
            {
                Device.AcquisitionMode = mode;
            }
            else
            {
                ret = false;
            }

            double recordLength = 1.0;
            if (ret && comm.QueryValue<double>(":acquire:rlength?", ParseInvariant, ref recordLength))
            {
                Device.RecordTime = (long)recordLength;
            }
            else
            {
                ret = false;
            }

            double sampleRate = 1.0;
            if (ret && comm.QueryValue<double>(":timebase:srate?", ParseInvariant, ref sampleRate))
            {
                Device.SampleRate = (long)sampleRate;
            }
            else
            {
                ret = false;
            }

            double trigPosition = 10; // 10%
            if (ret && comm.QueryValue<double>(":TRIGGER:POSITION?", ParseInvariant, ref trigPosition))
            {
                Device.PreTrigger = trigPosition;
            }

            Device.Channels.Clear();
            for (int i = 1; i <= 16 && ret; i++)
            {
                string buf = "";
                string header = string.Format(":channel{0}:", i);
                ret = comm.QueryValue(header + "module?", out buf);
                if (ret && buf != "NOMODULE")
                {
                    // Whether investigation
                    bool allowed = false;
                    // Uses exact, case-sensitive string equality. An empty allowedModel sends
                    // every installed module to NotAllowedChannels.
                    foreach (string model in allowedModel)
                    {
                        if (model == buf)
                        {
                            allowed = true;
                            break;
                        }
                    }

                    // Rejected modules go to NotAllowedChannels, which this method appends to and
                    // never clears, so repeated calls accumulate entries.
                    if (allowed)
                    {
                        // Setup current channel
                        OsciChannel ch = new OsciChannel();
                        ch.ChNo = i;
                        ch.Module = buf;
                        ret = comm.QueryValue(header + "label?", out buf);
                        if (ret)
                        {
                            ch.ChLabel = TMCTLComm.ExtractString(buf);
                        }

                        if (ret)
                        {
                            int disp = 1;
                            ret = comm.QueryValue<int>(header + "display?", int.TryParse, ref disp);
                            if (ret)
                            {
                                ch.Visible = (disp == 1);
                            }
                        }

                        if (ret)
                        {
                            CouplingMode cmode = CouplingMode.DC;
                            // query coupling parameter for each channel
                            ret = comm.QueryValue<CouplingMode>(header + "coupling?", Enum.TryParse<CouplingMode>, ref cmode);
                            if (ret)
                            {
                                ch.Coupling = cmode;
                            }
                        }


                        if (ret)
                        {
                            // query probe parameter for each channel
                            ret = comm.QueryValue(header + "probe?", out buf);
                            if (ret)
                            {
                                ch.Probe = ConvertParamToProbe(buf);
                            }
                        }

                        if (ret)
                        {
                            // query vdiv parameter for each channel
                            double vdiv = 1.0;
                            ret = comm.QueryValue<double>(header + "vdiv?", ParseInvariant, ref vdiv);
                            if (ret)
                            {
                                ch.Range = CalcRange(vdiv, ch.Probe);
                            }
                        }

                        if (ret)
                        {
                            // query aximb off mode parameter for each channel
                            string offSetModeParam = "OFF";
                            ret = comm.QueryValue(header + "LScale:MODE?", out offSetModeParam);
                            if (ret)
                            {
                                ch.ABModeOn = (offSetModeParam == "AXB");
                            }
                        }

                        if (ret && ch.ABModeOn)
                        {
                            double sAparam = 1.0;
                            ret = comm.QueryValue<double>(header + "LScale:AValue?", ParseInvariant, ref sAparam);
                            if (ret)
                            {
                                ch.A = sAparam;
                            }
                        }

                        if (ret && ch.ABModeOn)
                        {
                            double sBparam = 1.0;
                            ret = comm.QueryValue<double>(header + "LScale:BValue?", ParseInvariant, ref sBparam);
                            if (ret)
                            {
                                ch.B = sBparam;
                            }
                        }

                        if (ret && ch.ABModeOn)
                        {
                            string dispUnit = "";
                            ret = comm.QueryValue(header + "LScale:Unit?", out dispUnit);
                            if (ret)
                            {
                                if (dispUnit.Length > 2)
                                {
                                    ch.Unit = dispUnit.Substring(1, dispUnit.Length - 2); // remove ""
                                }
                            }
                        }

                        if (ret)
                        {
                            // Get V gain (need when get analyzed data)
                            double gain = 1.0;
                            ret = comm.QueryValue<double>(string.Format(":MONITOR:GAIN:CHANNEL{0}?", i), ParseInvariant, ref gain);
                            if (ret)
                            {
                                ch.Scale = gain;
                            }
                        }

                        if (ret)
                        {
                            // Get V offset (need when get analyzed data)
                            double offset = 0.0;
                            ret = comm.QueryValue<double>(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", i), ParseInvariant, ref offset);
                            if (ret)
                            {
                                ch.Offset = offset;
                            }
                        }

                        if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                        {
                            MultiLogicType lt = MultiLogicType.OR;
                            ret = comm.QueryValue<MultiLogicType>(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref lt);
                            if (ret)
                            {
                                Device.LogicType = lt;
                            }
                        }

                        if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                        {
                            OrTriggerType ot = OrTriggerType.INVALID;
                            // The header is spliced into the trigger path: slot 3 gives
                            // ":TRIGGER:OR:channel3:condition?". The AND, level and width queries
                            // are built the same way.
                            ret = comm.QueryValue<OrTriggerType>(":TRIGGER:OR" + header + "condition?", Enum.TryParse<OrTriggerType>, ref ot);
                            if (ret)
                            {
                                ch.OrTrigger = ot;
                            }
                        }

                        if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                        {
                            AndTriggerType at = AndTriggerType.INVALID;
                            ret = comm.QueryValue<AndTriggerType>(":TRIGGER:AND" + header + "condition?", Enum.TryParse<AndTriggerType>, ref at);
                            if (ret)
                            {
                                ch.AndTrigger = at;
                            }
                        }

                        if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                        {
                            double threshold = 0;
                            ret = comm.QueryValue<double>(":TRIGger:source" + header + "level?", ParseInvariant, ref threshold);
                            if (ret)
                            {
                                ch.TriggerLevel = threshold;
                            }
                        }

                        if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                        {
                            double upper = 0;
                            // The reply to the width query is stored in TriggerWin.
                            ret = comm.QueryValue<double>(":TRIGger:source" + header + "width?", ParseInvariant, ref upper);
                            if (ret)
                            {
                                ch.TriggerWin = upper;
                            }
                        }

                        Device.Channels.Add(ch);
                    }
                    else
                    {
                        // Carries only slot number and module name. No other setting is read for
                        // rejected modules.
                        OsciChannel ch = new OsciChannel();
                        ch.ChNo = i;
                        ch.SubChNo = 0;
                        ch.Module = buf;
                        Device.NotAllowedChannels.Add(ch);
                    }
                }
            }
            return ret;
        }

        // Transmission of settings(Initial parameters)
        public bool SendInitSetting()
        {
            // Set record mode
            bool ret = comm.Send(":acquire:mmode " + AcquisitionModeType.NORMAL.ToString());

            // Acquisition mode is sent as NORMAL whatever Device.AcquisitionMode holds. The
            // trigger commands below still depend on Device.AcquisitionMode being TRIGGER.
            if (ret)
            {
                ret = comm.Send(":acquire:rlength " + Device.RecordTime.ToString());
            }

            if (ret)
            {
                ret = comm.Send(":timebase:srate " + Device.SampleRate.ToString());
            }

            // Sets the byte order for the :DATa binary output that GetRawData requests.
            if (ret)
            {
                // Set little-endian (binary output mode)
                ret = comm.Send(":DATa:BYTeorder LSBFirst;");
            }

            if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
            {
                ret = comm.Send(":TRIGger:TYPE " + Device.LogicType.ToString());
            }

            // The "F1" invariant format gives one decimal with a dot in any locale: 12.34 is sent
            // as "12.3".
            if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
            {
                // Pre-Trigger
                ret = comm.Send(":TRIGGER:POSITION " + Device.PreTrigger.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
            }
            return ret;
        }

        // Transmission of settings
        public bool SendSetting()
        {
            // Global settings go first, then each channel in list order. The first failed send
            // stops everything after it.
            bool ret = SendInitSetting();

            for (int i = 0; i < Device.Channels.Count && ret; i++)
            {
                OsciChannel ch = Device.Channels[i];
                // Only ChNo is used, so sub-channel numbers do not reach these commands.
                string header = string.Format(":channel{0}:", ch.ChNo);
                if (ret)
                {
                    ret = comm.Send(header + "label " + TMCTLComm.MakeParamString(ch.ChLabel));
                }

                if (ret)
                {
                    int vis = (ch.Visible ? 1 : 0);
                    ret = comm.Send(header + "display " + vis.ToString());
                }

                if (ret)
                {
                    // Coupling mode
                    ret = comm.Send(header + "coupling " + ch.Coupling.ToString());
                }

                if (ret)
                {
                    // Probe
                    string buf = ConvertProbeToParam(ch.Probe);
                    ret = comm.Send(header + "probe " + buf);
                }

                if (ret)
                {
                    // vdiv
                    double div = CalcDiv(ch.Range, ch.Probe);
                    // For example, range value 5000 gives 0.5, sent as "0.500". Quotients with
                    // more than three decimals are rounded by the F3 format.
                    ret = comm.Send(header + "vdiv " + div.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                }

                if (ret)
                {
                    if (ch.ABModeOn)
                    {
                        ret = comm.Send(header + "LScale:MODE AXB");
                    }
                    else
                    {
                        ret = comm.Send(header + "LScale:MODE OFF");
                    }
                }

                if (ret && ch.ABModeOn)
                {
                    ret = comm.Send(header + "LScale:AValue " + ch.A.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                }

                if (ret && ch.ABModeOn)
                {
                    ret = comm.Send(header + "LScale:BValue " + ch.B.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                }

                if (ret && ch.ABModeOn)
                {
                    // Wraps the unit in quotes, matching the quote stripping done when the unit is
                    // read.
                    ret = comm.Send(header + "LScale:Unit \"" + ch.Unit + "\"");
                }

                if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                {
                    ret = comm.Send(":TRIGGER:OR" + header + "condition " + ch.OrTrigger.ToString());
                }

                if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                {
                    ret = comm.Send(":TRIGGER:AND" + header + "condition " + ch.AndTrigger.ToString());
                }

                if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                {
                    // Without a format string, the invariant culture gives the shortest round-trip
                    // text with a dot decimal.
                    ret = comm.Send(":TRIGger:source" + header + "level " + ch.TriggerLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                if (ret && Device.AcquisitionMode == AcquisitionModeType.TRIGGER)
                {
                    ret = comm.Send(":TRIGger:source" + header + "width " + ch.TriggerWin.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return ret;
        }

        // Debug for command 
        public bool TestCommand(string cmd, out string buf)
        {
            // "*IDN?"
            buf = "";
            // Sends any text and reads one reply. If the send fails, buf stays empty.
            bool ret = comm.Send(cmd);
            if (ret)
            {
                ret = comm.Receive(out buf);
            }
            return ret;
        }

        // Debug for send command 
        public bool TestSendCommand(string cmd)
        {
            return comm.Send(cmd);
        }

        // Get device status
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;
            bool ret = false;
            ushort code = 0;
            if (GetDevStatusCode(out code))
            {
                // Bit 0 of the condition word means acquiring and bit 1 means recording: a code of
                // 3 sets both, and 2 sets only isRec.
                isAcq = (code & 0x0001) == 0x0001;
                isRec = (code & 0x0002) == 0x0002;
                ret = true;
            }
            return ret;
        }

        // Start acquisition
        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            // The isReadDevSampleRate argument is not used.
            return (comm != null ? comm.Send(":STARt") : false);
            
        }

        // Stop acquisition
        public bool StopAcq()
        {
            return (comm != null ? comm.Send(":STOP") : false);
        }

        // Start recording now measurement
        public bool StartRec()
        {
            return (comm != null ? comm.Send(":MRECord:STARt") : false);
        }

        // Stop recording now measurement
        public bool StopRec()
        {
            return (comm != null ? comm.Send(":MRECord:STOP") : false);
        }

        /// <summary>
        /// Turn on LCD
        /// </summary>
        public bool TurnLcdOn(string host)
        {
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 1");
            }
            else
            {
                // When no session is open, opens a temporary one with the same model check, sends
                // the LCD command and closes it again. The class's own comm stays null. Close is
                // called even if Open failed.
                TMCTLComm comm2 = new TMCTLComm();
                bool ret = comm2.Open(host, 8, (string modelStr) => {
                    return modelStr.StartsWith("720120");
                });
                if (ret)
                {
                    ret = comm2.Send(":SYSTem:LCD:MODE 1");
                }

                comm2.Close();
                return ret;
            }
        }

        /// <summary>
        /// Turn off LCD
        /// </summary>
        public bool TurnLcdOff(string host)
        {
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 0");
            }
            else
            {
                TMCTLComm comm2 = new TMCTLComm();
                bool ret = comm2.Open(host, 8, (string modelStr) => {
                    return modelStr.StartsWith("720120");
                });
                if (ret)
                {
                    ret = comm2.Send(":SYSTem:LCD:MODE 0");
                }

                comm2.Close();
                return ret;
            }
        }

        /// <summary>
        /// Get measurement start date time
        /// </summary>
        /// <param name="startTime">Measurement start time</param>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = DateTime.MinValue;
            return comm.QueryValue<DateTime>(":CONTrol:FREE:STIMe?",
                (string s, out DateTime result) =>
                {
                    // The reply is seven comma-separated fields matching the pattern below. The
                    // last field, microseconds, is left-padded to six digits ("1234" becomes
                    // "001234") because ffffff needs exactly six. Fewer than seven fields makes
                    // the exact parse fail.
                    List<string> arrStr = s.Split(',').ToList();
                    if (arrStr.Count >= 7)
                    {
                        string mffffff = arrStr[6].PadLeft(6, '0');
                        arrStr[6] = mffffff;
                    }
                    // A null provider means the current culture is used for parsing.
                    return DateTime.TryParseExact(String.Join(",", arrStr), "yyyy,M,d,H,m,s,ffffff", null, System.Globalization.DateTimeStyles.None, out result);
                }
                , ref startTime);
        }

        /// <summary>
        /// Latch execution
        /// </summary>
        public bool ExecLatch()
        {
            return comm.Send(":CONTrol:FREE:LATCh");
        }

        /// <summary>
        /// Get total number of data
        /// </summary>
        public long GetFileDataNum()
        {
            return 0;
        }

        /// <summary>
        /// Latch count acquisition
        /// </summary>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            // reachEnd is never set to true here. Only count comes from the device.
            count = 0;
            reachEnd = false;
            return comm.QueryValue<long>(":CONTrol:FREE:LCOunt?", long.TryParse, ref count);
        }

        /// <summary>
        /// Raw data acquisition
        /// </summary>
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            bool ret = false;
            // Requests the samples between two latch counts: channel 3, last count 1000 and count
            // 1500 sends ":DATa:FRAW? 3, 1000, 500". subChNo and sampleRateRatio are not used.
            ret = comm.Send(string.Format(":DATa:FRAW? {0}, {1}, {2}", chNo, lastLatchCount, (latchCount - lastLatchCount)));
            if (ret)
            {
                ret = comm.ReceiveBlockData(out data, 1, 204800, false);
                if (ret)
                {
                    // Set only after the block arrives, to the same difference that was requested
                    // (500 in the example above).
                    dataCount = latchCount - lastLatchCount;
                }
            }
            return ret;
        }

        /*-----------------------------------------------------------
         * ex. public function for Setup mode
         */
        public bool SetupMode()
        {
            // Nothing to do.
            return true;
        }

        // Transmission of range select setting
        public bool SetRange(List<OsciChannel> newRanges)
        {
            // Nothing to do.
            return true;
        }

        // Get device status condition
        public int GetStatusCondition()
        {
            int ret = 0;
            // The query's success flag is not checked, so a failed query returns 0.
            comm.QueryValue<int>(":Status:condition?", int.TryParse, ref ret);
            return ret;
        }

        // Get device status run or stop
        public bool IsRunning()
        {
            // Nothing to do.
            return true;
        }

        // Get device status condition's bit
        private bool GetConditionBit(int condition, int i)
        {
            // Nothing to do.
            return false;
        }

        // Send channel command
        public bool SendChCmd(int chIndex, CalibProperty func, string value)
        {
            // Nothing to do.
            return false;
        }

        // Send all command
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            bool ret = false;

            for(int i = 0; i < cmdList.Count; i++)
            {
                // Send channel command
                if((i == 0) | ret)
                {
                    SendChCmd(cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                }
            }

            return ret;
        }

        // Set analyzed data from calcurated value
        public void SetAnalyzedDataNo(long dataNo)
        {
            // Nothing to do.
        }

        /*-----------------------------------------------------------
         * Local function
         */
        // Convert probe from param
        private static string ConvertProbeToParam(ProbeType probe)
        {
            string buf = "";

            // Positive probe values are sent as plain numbers, for example 10 as "10". Other
            // values are matched against the ATC members, and any remaining value, including 0, is
            // sent as "C100".
            if (probe > 0)
            {
                buf = ((int)probe).ToString();
            }
            else if (probe == ProbeType.ATCX1)
            {
                buf = "C1";
            }
            else if (probe == ProbeType.ATCX10)
            {
                buf = "C10";
            }
            else // ProbeType.ATCX100
            {
                buf = "C100";
            }
            return buf;
        }

        // Convert param from probe
        private static ProbeType ConvertParamToProbe(string param)
        {
            int val = 0;

            // A leading C marks an ATC probe: "C10" gives -10, while "10" gives 10. Unparsable
            // text gives 0, because int.TryParse sets its out value to 0 on failure.
            if (param.StartsWith("C"))
            {
                if (int.TryParse(param.Substring(1, param.Length - 1), out val))
                {
                    // Minus -> ATC probe
                    val = -val;
                }
            }
            else
            {
                int.TryParse(param, out val);
            }
            return (ProbeType)val;
        }

        // Check trigger-mode, trigger setting ready
        private bool CheckTriggerSettingReady()
        {
            bool ret = false;

            // Returns true as soon as any channel has a non-INVALID condition for the current
            // logic type (OR or AND). An empty channel list returns false.
            for (int i = 0; i < Device.Channels.Count && ret == false; i++ )
            {
                if (Device.LogicType == MultiLogicType.OR)
                {
                    ret = Device.Channels[i].OrTrigger != OrTriggerType.INVALID;
                }
                else
                {
                    ret = Device.Channels[i].AndTrigger != AndTriggerType.INVALID;
                }
            }

            return ret;
        }

        // Get device status condition
        private bool GetDevStatusCode(out ushort statusCondCode)
        {
            statusCondCode = 0;
            // Parsed as an unsigned 16-bit value. GetDevStatus tests only its two lowest bits.
            return comm.QueryValue<ushort>(":STATus:CONDition?", ushort.TryParse, ref statusCondCode);
        }

        // Convert vdiv to ja 2chars range value
        private RangeType CalcRange(double div, ProbeType probe)
        {
            // Scales by 10000 and truncates toward zero, so 0.5 gives 5000 and 0.00005 gives 0.
            // The probe argument does not affect the result.
            return (RangeType)(int)(div * 10000);
        }

        // Convert 2chars range value to vdiv
        private double CalcDiv(RangeType range, ProbeType probe)
        {
            // Exact inverse of the scaling in CalcRange, with no truncation on this side.
            return (int)range / 10000.0;
        }
    }
}
