/*
 * Turns a DataStatus into a short text label for display. Only the low four bits of the status
 * pick the label, so any bits above them never change the result.
 */
namespace MelviRix.Data.Core
{
    public static class DataStatusHelper
    {
        public static string GetStatusLabel(this DataStatus status)
        {
            string sValue = "";
            // The cast to byte keeps the lowest eight bits, and the 0x0F mask then keeps four of
            // them. For example, a status whose byte value is 0x23 is matched as 0x03.
            switch ((DataStatus)(byte)((byte)status & 0x0F))
            {
                case DataStatus.STATUS_None:                    
                    sValue = "";
                    break;
                // STATUS_Error gets the same "Lack" text as STATUS_Lack, so the label alone can't
                // tell these two apart.
                case DataStatus.STATUS_Error:
                    sValue = "Lack";
                    break;
                case DataStatus.STATUS_NA:                    
                    sValue = "N/A";
                    break;
                case DataStatus.STATUS_NoData:
                    sValue = "- OFF -";
                    break;
                case DataStatus.STATUS_NoIsUnder:
                    sValue = "NoIsUnder";
                    break;
                case DataStatus.STATUS_NoIsOver:
                    sValue = "NoIsOver";
                    break;
                case DataStatus.STATUS_PlusOver:
                    sValue = "+Over";
                    break;
                case DataStatus.STATUS_MinusOver:
                    sValue = "-Over";
                    break;
                case DataStatus.STATUS_Skip:
                    sValue = "Skip";
                    break;
                case DataStatus.STATUS_Illegal:
                    sValue = "Illegal";
                    break;
                case DataStatus.STATUS_Lack:
                    sValue = "Lack";
                    break;
                case DataStatus.STATUS_Invalid:
                    sValue = "Invalid";
                    break;
                case DataStatus.STATUS_Burnout:
                    sValue = "Burnout";
                    break;
                // Any masked value that matches none of the cases above falls through to
                // "Unknown".
                default:
                    sValue = "Unknown";
                    break;
            }
            return sValue;
        }       
    }
}
