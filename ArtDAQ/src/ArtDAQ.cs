/*
 * Declares the P/Invoke entry points of the native Art_DAQ.dll. CreateTask hands back a task
 * handle, which the other task calls take as their first argument. Each call returns an int status
 * code.
 */
using System;
using System.Runtime.InteropServices;

namespace ArtDAQ
{
    /// <summary>
    /// The functions of ART-Control's ART-DAQ library (Art_DAQ.dll, a Windows driver library in the
    /// style of NI-DAQmx) that USB313A calls. Return values: negative is an error code.
    /// </summary>
    public static class ArtDAQ
    {
        /// <summary>
        /// The library is loaded by the Windows DLL search on the first call to any of these
        /// functions.
        /// </summary>
        private const string DllName = "Art_DAQ.dll";

        /// <summary>
        /// CharSet.Ansi marshals the string arguments as single-byte ANSI text.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int ArtDAQ_CreateTask(string taskName, out IntPtr taskHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int ArtDAQ_CreateAIVoltageChan(IntPtr taskHandle, string physicalChannel, string nameToAssignToChannel,
            int terminalConfig, double minVal, double maxVal, int units, string customScaleName);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int ArtDAQ_CfgSampClkTiming(IntPtr taskHandle, string source, double rate, int activeEdge, int sampleMode, ulong sampsPerChanToAcquire);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ArtDAQ_StartTask(IntPtr taskHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ArtDAQ_StopTask(IntPtr taskHandle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ArtDAQ_ClearTask(IntPtr taskHandle);

        /// <summary>
        /// The library writes into readArray, and arraySizeInSamps gives its capacity.
        /// sampsPerChanRead returns how many samples per channel were actually read.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ArtDAQ_ReadAnalogF64(IntPtr taskHandle, int numSampsPerChan, double timeout, uint fillMode,
            double[] readArray, uint arraySizeInSamps, out int sampsPerChanRead, IntPtr reserved);

        /// <summary>
        /// The caller allocates errorString with bufferSize bytes, and the message comes back as
        /// raw bytes to decode.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ArtDAQ_GetExtendedErrorInfo(byte[] errorString, uint bufferSize);
    }
}
