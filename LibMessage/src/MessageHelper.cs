/*
 * Registers every value of an int-based enum as a message code, reading its text from the resource
 * named "IDS_" plus the member name. For example, member FileMissing = 7 is read from
 * IDS_FileMissing and stored under code 7.
 */
using System;
using System.Resources;
using System.Text;
using System.Xml.Serialization;

namespace MelviRix.Message
{
    public static class MessageHelper
    {
        public static void AddMessage(Type msgCodeEnum, System.Resources.ResourceManager rm)
        {
            foreach (int code in Enum.GetValues(msgCodeEnum))
            {
                string name = Enum.GetName(msgCodeEnum, code);

                string resName = string.Format("IDS_{0}", name);

                string resMsg = rm.GetString(resName);

                ResourceHelper.Helper.AddMessage(code, resMsg);
            }
        }
    }
}
