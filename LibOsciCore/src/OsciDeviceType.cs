namespace MelviRix.Osci
{
    /// <summary>
    /// Oscilloscope, recorder and power analyser models the controllers open; 0 means none.
    /// DeviceHelper.ConvertDevType (MelviRix.Test.Base) maps its DeviceType to this enum by name, so
    /// each oscilloscope DeviceType name stands here as an alias of the model it opens (SL1000, DL350,
    /// DL950, PICO2000/4000, DPO4054B, DHO4804, DLSeries, iPQOsci, iPQRecord, OsciSimulator), and so do
    /// the names the test panels use (WT5000, GPConn4000, OSC_DEVICE_TYPE_*).
    /// eMeterAnalyser, ODT_PicoScope and TLC5000 are the monitor kinds the iPQ-Analyzer process is
    /// started with.
    /// </summary>
    public enum OsciDeviceType
    {
        // Where names share a value, ToString (and Json.NET's StringEnumConverter) gives the name a binary
        // search over the value-sorted members lands on. Members are declared in value order (Mono then
        // keeps that order) and each group is ordered so that this is the controllers' own name
        // (DTM_*, PICO2000_*, DPO4000B, OSCI_WT5000, ePQIA ...).
        None = 0,
        DTM_SL1000 = 1,
        SL1000 = DTM_SL1000,
        DTM_DL350 = 2,
        DL350 = DTM_DL350,
        OSC_DEVICE_TYPE_RIGOLDHO914 = DTM_DL350,
        DTM_DL850 = 3,
        OSC_DEVICE_TYPE_RIGOLDHO814 = DTM_DL850,
        DTM_DL950 = 4,
        DL950 = DTM_DL950,
        DTM_PC_OFFLINE = 5,
        PICO2000 = PICO2000_P210,
        OSC_DEVICE_TYPE_PICOSCOPE2408B = PICO2000_P210,
        PICO2000_P210 = 6,
        PICO4000 = PICO2000_P220,
        PICO2000_P220 = 7,
        OSC_DEVICE_TYPE_PICOSCOPE4227 = PICO2000_P220,
        DPO4054B = DPO4000B,
        DPO4000B = 8,
        DHO4804 = DPO4000ND,
        DPO4000ND = 9,
        DLSeries = DLMX,
        DLMX = 10,
        iPQOsci = PQNormal,
        PQNormal = 11,
        Simulator = 12,
        OsciSimulator = Simulator,
        OSCI_WT5000 = 13,
        WT5000 = OSCI_WT5000,
        OSC_DEVICE_TYPE_DYLM100 = OSCI_WT5000,
        ZLGPA5000 = 14,
        iPQRecord = ePQIA,
        ePQIA = 15,
        GPConn4000 = ePQIA,
        eMeterAnalyser = 16,
        ODT_PicoScope = 17,
        TLC5000 = 18,
    }
}
