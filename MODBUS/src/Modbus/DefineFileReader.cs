using System;
using System.IO;
using System.Xml.Serialization;
using MelviRix.Log;

namespace MelviRix.Modbus
{
    /// <summary>
    /// Reads a MODBUS device define file (Drivers\Modbus\&lt;name&gt;.xml): an SMRDevice written as XML,
    /// one element per field.
    /// </summary>
    public class DefineFileReader
    {
        public bool LoadDefineFile(string path, ref SMRDevice device)
        {
            try
            {
                using (var reader = File.OpenRead(path))
                {
                    device = (SMRDevice)new XmlSerializer(typeof(SMRDevice)).Deserialize(reader);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("Failed to load define file {0}: {1}", path, ex.Message));
                return false;
            }
        }
    }
}
