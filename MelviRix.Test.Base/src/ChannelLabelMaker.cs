/*
 * Turns packed 32-bit channel or terminal numbers into text labels. The two top bits pick the
 * format (plain number, letter before the number, or letter after it), bits 24–29 give a letter
 * offset from 'A', and the low 24 bits hold the number. Both methods decode the same way and
 * differ only in the "CH" or "TE" prefix.
 */
using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 设备的通道号生成器
    /// </summary>
    public class ChannelLabelMaker
    {
        /// <summary>
        /// 通道号类型：纯数字
        /// </summary>
        private const UInt32 CHNOTYPE_Numeric = 0;

        /// <summary>
        /// 通道号类型：字符前缀
        /// </summary>
        private const UInt32 CHNOTYPE_CharPrefix = 0x40000000;

        /// <summary>
        /// 通道号类型：字符后缀
        /// </summary>
        private const UInt32 CHNOTYPE_CharPostfix = 0x80000000;

        /// <summary>
        /// 通道号的数字掩码
        /// </summary>
        private const UInt32 CHNOTYPE_NumericMask = 0x00FFFFFF;

        /// <summary>
        /// 通道号的字符掩码
        /// </summary>
        private const UInt32 CHNOTYPE_CharMask = 0x3F000000;

        /// <summary>
        /// 依据通道号生成对应的标签
        /// </summary>
        /// <param name="chNo">通道号</param>
        /// <returns>对应的标签</returns>
        static public string MakeDevChannelLabel(UInt32 chNo)
        {
            string chLabel = "";
            UInt32 chNoNum = chNo & CHNOTYPE_NumericMask;
            // Masking with 0xC0000000 keeps only the two top bits. The type is therefore one of
            // the three named constants or 0xC0000000, which has both bits set.
            UInt32 chNoType = chNo & 0xC0000000;

            if (chNoType == CHNOTYPE_Numeric)
            {
                // The 000 format pads to at least three digits: chNo 5 gives "CH005", and a number
                // of 1234 gives "CH1234".
                chLabel = String.Format("CH{0:000}", chNoNum);
            }
            else if (chNoType == CHNOTYPE_CharPrefix || chNoType == CHNOTYPE_CharPostfix)
            {
                // The six letter bits give an offset from 'A'. For example, 0x41000007 has type
                // CharPrefix, offset 1 and number 7, so it yields 'B' and the label "CHB007".
                char chNoChar = (char)(((chNo & CHNOTYPE_CharMask) >> 24) + (UInt32)'A');
                if (chNoType == CHNOTYPE_CharPrefix)
                {
                    chLabel = String.Format("CH{0}{1:000}", chNoChar, chNoNum);
                }
                else if (chNoType == CHNOTYPE_CharPostfix)
                {
                    // Swapping the placeholders puts the number first: 0x80000002, which has
                    // offset 0, yields "CH002A".
                    chLabel = String.Format("CH{1:000}{0}", chNoChar, chNoNum);
                }
            }
            // When both top bits are set, no branch matches and the empty string is returned.
            return chLabel;
        }

        /// <summary>
        /// 依据仪器终端号生成对应的标签
        /// </summary>
        /// <param name="terNo">仪器终端号</param>
        /// <returns>对应的标签</returns>
        static public string MakeBenchTerminalLabel(UInt32 terNo)
        {
            string chLabel = "";
            UInt32 chNoNum = terNo & CHNOTYPE_NumericMask;
            UInt32 chNoType = terNo & 0xC0000000;

            if (chNoType == CHNOTYPE_Numeric)
            {
                // Decoding matches MakeDevChannelLabel, only with the prefix "TE": terNo 12 gives
                // "TE012".
                chLabel = String.Format("TE{0:000}", chNoNum);
            }
            else if (chNoType == CHNOTYPE_CharPrefix || chNoType == CHNOTYPE_CharPostfix)
            {
                char chNoChar = (char)(((terNo & CHNOTYPE_CharMask) >> 24) + (UInt32)'A');

                if (chNoType == CHNOTYPE_CharPrefix)
                {
                    chLabel = String.Format("TE{0}{1:000}", chNoChar, chNoNum);
                }
                else if (chNoType == CHNOTYPE_CharPostfix)
                {
                    chLabel = String.Format("TE{1:000}{0}", chNoChar, chNoNum);
                }
            }
            return chLabel;
        }
    }
}
