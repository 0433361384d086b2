/*
 * Turns values from a device's query reply into display strings: the 7-bit packed serial number,
 * the MAC address, the version number and the option flags. Each method is static and works only
 * on its argument.
 */
namespace MelviRix.GXNetConfig
{
    public class GXDefineHelper
    {
        #region private Method
        // シリアル番号を文字列に変換する
        public static string MakeSerialNoString(long serialNo)
        {
            string strSerialNo = "";
            // Always produces 9 characters. Each one comes from 7 bits, taken from the lowest bits
            // upward and placed in front of the string built so far, so 63 bits are read. For
            // example, (0x41 << 7) | 0x42 gives seven NUL characters followed by "AB".
            for (int count = 0; count < 9; count++)
            {
                strSerialNo = ((char)((serialNo >> (count * 7)) & 0x7f)).ToString() + strSerialNo;
            }
            return strSerialNo;
        }
        // MACアドレスを文字列に変換する
        public static string MakeMACAddressString(byte[] macAddress)
        {
            string address = "";
            // Writes two-digit lowercase hex bytes joined by ':', with no ':' after the last byte.
            // For example, {0x00, 0x1A, 0xFF} gives "00:1a:ff". A null or empty array gives "".
            for (int count = 0; macAddress != null && count < macAddress.Length; count++)
            {
                address += macAddress[count].ToString("x2");
                if (count < macAddress.Length - 1)
                {
                    address += ":";
                }
            }
            return address;
        }
        // バージョンナンバーを文字列に変換する
        public static string MakeVersionString(int version)
        {
            // Uses the top three bytes and ignores the lowest one. The major part has no padding
            // and the other two are padded to two digits, so 0x01010100 gives "R1.01.01".
            string ver = "R";
            ver += ((version >> 24) & 0xff).ToString() + ".";
            ver += ((version >> 16) & 0xff).ToString("D2") + ".";
            ver += ((version >> 8) & 0xff).ToString("D2");
            return ver;
        }
        // オプションを文字列に変換する
        public static string MakeOptionString(GXUnitOptoin option)
        {
            // Adds "/NAME " for each flag set in option, in the fixed order below, so every entry
            // ends with a space. For example, C2 with C3 gives "/C2 /C3 ". No flags gives "".
            string optionString = "";
            if ((option & GXUnitOptoin.C2) == GXUnitOptoin.C2)
            {
                optionString = optionString + "/" + GXUnitOptoin.C2.ToString() + " ";
            }
            if ((option & GXUnitOptoin.C3) == GXUnitOptoin.C3)
            {
                optionString = optionString + "/" + GXUnitOptoin.C3.ToString() + " ";
            }
            if ((option & GXUnitOptoin.D5) == GXUnitOptoin.D5)
            {
                optionString = optionString + "/" + GXUnitOptoin.D5.ToString() + " ";
            }
            if ((option & GXUnitOptoin.FAIL) == GXUnitOptoin.FAIL)
            {
                // FAIL, M1 and MC1 are shown as the short forms FL, MT and MC rather than their
                // enum names.
                optionString += "/FL ";
            }
            if ((option & GXUnitOptoin.M1) == GXUnitOptoin.M1)
            {
                optionString += "/MT ";
            }
            if ((option & GXUnitOptoin.MC1) == GXUnitOptoin.MC1)
            {
                optionString += "/MC ";
            }
            if ((option & GXUnitOptoin.P1) == GXUnitOptoin.P1)
            {
                optionString = optionString + "/" + GXUnitOptoin.P1.ToString() + " ";
            }
            if ((option & GXUnitOptoin.UH) == GXUnitOptoin.UH)
            {
                optionString = optionString + "/" + GXUnitOptoin.UH.ToString() + " ";
            }
            if ((option & GXUnitOptoin.AS1) == GXUnitOptoin.AS1)
            {
                optionString = optionString + "/" + GXUnitOptoin.AS1.ToString() + " ";
            }

            if ((option & GXUnitOptoin.E1) == GXUnitOptoin.E1)
            {
                optionString = optionString + "/" + GXUnitOptoin.E1.ToString() + " ";
            }

            if ((option & GXUnitOptoin.E2) == GXUnitOptoin.E2)
            {
                optionString = optionString + "/" + GXUnitOptoin.E2.ToString() + " ";
            }

            if ((option & GXUnitOptoin.CD) == GXUnitOptoin.CD)
            {
                optionString = optionString + "/" + GXUnitOptoin.CD.ToString() + " ";
            }
            if ((option & GXUnitOptoin.LG) == GXUnitOptoin.LG)
            {
                optionString = optionString + "/" + GXUnitOptoin.LG.ToString() + " ";
            }
            if ((option & GXUnitOptoin.C8) == GXUnitOptoin.C8)
            {
                optionString = optionString + "/" + GXUnitOptoin.C8.ToString() + " ";
            }
            if ((option & GXUnitOptoin.AH) == GXUnitOptoin.AH)
            {
                optionString = optionString + "/" + GXUnitOptoin.AH.ToString() + " ";
            }
            if ((option & GXUnitOptoin.BT) == GXUnitOptoin.BT)
            {
                optionString = optionString + "/" + GXUnitOptoin.BT.ToString() + " ";
            }
            if ((option & GXUnitOptoin.E3) == GXUnitOptoin.E3)
            {
                optionString = optionString + "/" + GXUnitOptoin.E3.ToString() + " ";
            }
            if ((option & GXUnitOptoin.E4) == GXUnitOptoin.E4)
            {
                optionString = optionString + "/" + GXUnitOptoin.E4.ToString() + " ";
            }
            return optionString;
        }
        #endregion
    }
}
