/*
 * Converts objects to and from JSON with DataContractJsonSerializer, either through a file or
 * through an in-memory string, always by way of a MemoryStream and UTF-8. Each of the four methods
 * catches every exception, writes its message to the error log and reports success as a bool, so
 * callers branch on the return value instead of handling exceptions. The two reading methods
 * require a parameterless constructor so that their out value is a fresh default object whenever
 * reading fails.
 */
using System;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using MelviRix.Log;


namespace MelviRix.Math
{
    public class JsonHelper
    {
        /// <summary>
        /// Serializes using the static type T, writes the UTF-8 text to filePath (replacing any
        /// existing file), and returns true only after the write has completed.
        /// </summary>
        public static bool SaveJson<T>(string filePath, T data)
        {
            bool succed = false;

            try
            {

                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));

                using (var stream = new MemoryStream())
                {
                    json.WriteObject(stream, data);
                    string szJson = Encoding.UTF8.GetString(stream.ToArray());
                    File.WriteAllText(filePath, szJson);
                    succed = true;
                }

            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Error happened in SaveJson(). Detail:{0}", ex.Message));
            }

            return (succed);
        }

        public static bool LoadJson<T>(string filePath, out T setting) where T : new()
        {
            bool succed = false;


            // Assigned before the try so the out parameter is set on every path; a missing file
            // returns false without a log entry, and a failed read also leaves this default in
            // place.
            setting = new T();
            try
            {
                if (File.Exists(filePath))
                {

                    string szJson = File.ReadAllText(filePath);
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(szJson)))
                    {

                        DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                        setting = (T)json.ReadObject(stream);
                        succed = true;
                    }
                }
            }
            catch (Exception ex)
            {

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Error happened in LoadJson(). Detail:{0}", ex.Message));
            }

            return (succed);
        }

        public static bool ObjectToJsonString<T>(T data, out string jsonStr)
        {
            bool succed = false;


            // Stays empty on failure, because it is only assigned after WriteObject has succeeded.
            jsonStr = "";
            try
            {
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));

                using (var stream = new MemoryStream())
                {
                    json.WriteObject(stream, data);
                    jsonStr = Encoding.UTF8.GetString(stream.ToArray());
                    succed = true;
                }
            }
            catch (Exception ex)
            {

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Error happened in ObjectToJsonString(). Detail:{0}", ex.Message));
            }

            return (succed);
        }

        public static bool JsonStringToObject<T>(string jsonStr, out T data) where T : new()
        {
            bool succed = false;


            // Follows the same default-first rule as LoadJson: on a parse error data stays a new
            // T(); a null jsonStr makes GetBytes throw, and that exception is caught and logged.
            data = new T();
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                {
                    DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                    data = (T)json.ReadObject(stream);
                    succed = true;
                }

            }
            catch (Exception ex)
            {

                LogWriter.Instance.WriteToLog(EventLogEntryType.Error,
                    String.Format("Error happened in JsonStringToObject(). Detail:{0}", ex.Message));
            }

            return (succed);
        }
    }
}
